// Stand-in for the svn web server (svn.devhost.example, which can't be had here): on 127.0.0.1 it answers
// a GET of a repository path it was given with 200 (301 without the trailing slash, plain, as a real
// svn web server does for directories) and anything else with 404.
using System.Net;
using System.Net.Sockets;

namespace Stubs.Servers;

public sealed class SvnServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly string[] paths;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public SvnServer(params string[] repositoryPaths)
    {
        paths = repositoryPaths.Select(p => "/" + p.Trim('/') + "/").ToArray();
        listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var path = ((await reader.ReadLineAsync()) ?? "").Split(' ').ElementAtOrDefault(1) ?? "";
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            var status = paths.Contains(path) ? "200 OK" : paths.Contains(path + "/") ? "301 Moved Permanently" : "404 Not Found";
            var writer = new StreamWriter(stream);
            await writer.WriteAsync($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await writer.FlushAsync();
        }
    }

    public void Dispose() => listener.Stop();
}
