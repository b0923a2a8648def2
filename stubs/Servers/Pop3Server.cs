// Stand-in for the bank mailbox's POP3 server (which can't be had here): on 127.0.0.1 it serves the .eml
// files of a folder as one mailbox to the user and password it was given; DELE marks a message and QUIT
// deletes the marked files.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Servers;

public sealed class Pop3Server : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly string folder, user, password;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public Pop3Server(string folder, string user, string password)
    {
        (this.folder, this.user, this.password) = (folder, user, password);
        listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        // The folder is read at connect time and never locked, so two sessions can both delete the
        // same files; a standard POP3 server locks the maildrop after sign-in.
        var files = Directory.GetFiles(folder, "*.eml").Order().ToArray();
        var texts = files.Select(f => File.ReadAllText(f, Encoding.Latin1).TrimEnd('\r', '\n').Replace("\r\n", "\n").Replace("\n", "\r\n")).ToArray();
        var deleted = new HashSet<int>();
        string? name = null;
        bool signedIn = false;
        await writer.WriteLineAsync("+OK POP3 ready");
        while (await reader.ReadLineAsync() is string line)
        {
            var command = line.Split(' ', 2);
            var argument = command.Length > 1 ? command[1] : "";
            var numbers = Enumerable.Range(1, files.Length).Where(i => !deleted.Contains(i)).ToList();
            var number = int.TryParse(argument, out var n) && numbers.Contains(n) ? n : 0;
            string list(Func<int, object> value) => argument == "" ? "+OK\r\n" + string.Concat(numbers.Select(i => $"{i} {value(i)}\r\n")) + "."
                : number > 0 ? $"+OK {number} {value(number)}" : "-ERR no such message";
            string ok(Action action) { action(); return "+OK"; }
            // USER and PASS still work after sign-in, and a wrong PASS then signs the session out;
            // standard POP3 takes them only before sign-in.
            string reply = command[0].ToUpperInvariant() switch
            {
                "CAPA" => "+OK\r\nUSER\r\nUIDL\r\n.",
                "USER" => ok(() => name = argument),
                "PASS" => (signedIn = name == user && argument == password) ? "+OK" : "-ERR wrong user or password",
                "QUIT" => ok(() => { foreach (var i in deleted) File.Delete(files[i - 1]); }),
                _ when !signedIn => "-ERR sign in first",
                "NOOP" => "+OK",
                "RSET" => ok(deleted.Clear),
                "STAT" => $"+OK {numbers.Count} {numbers.Sum(i => texts[i - 1].Length)}",
                "LIST" => list(i => texts[i - 1].Length),
                "UIDL" => list(i => Path.GetFileNameWithoutExtension(files[i - 1])),
                "RETR" when number > 0 => "+OK\r\n" + string.Join("\r\n", texts[number - 1].Split("\r\n").Select(l => l.StartsWith('.') ? "." + l : l)) + "\r\n.",
                "DELE" when number > 0 => ok(() => deleted.Add(number)),
                _ => "-ERR"
            };
            await writer.WriteLineAsync(reply);
            if (command[0].Equals("QUIT", StringComparison.OrdinalIgnoreCase)) return;
        }
    }

    public void Dispose() => listener.Stop();
}
