// Replacement for OpenPop.NET (not served by any registry): the members of its POP3 client and MIME
// message that the plug-ins call, handing on to MailKit's POP3 client and MimeKit. Message numbers are
// 1-based, as in OpenPop.
using MailKit.Security;
using MimeKit;

namespace OpenPop.Pop3
{
    /// <summary>
    /// Maps OpenPop's POP3 calls onto MailKit's client by lowering each 1-based message number by
    /// one for MailKit's 0-based index. A fetched MimeMessage is wrapped so that its first From
    /// mailbox and the text of its first non-attachment plain or HTML part can be read.
    /// </summary>
    public class Pop3Client : IDisposable
    {
        private readonly MailKit.Net.Pop3.Pop3Client client = new();

        public void Connect(string hostname, int port, bool useSsl) =>
            client.Connect(hostname, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);

        public void Authenticate(string username, string password) => client.Authenticate(username, password);

        public int GetMessageCount() => client.Count;

        public string GetMessageUid(int messageNumber) => client.GetMessageUid(messageNumber - 1);

        public Mime.Message GetMessage(int messageNumber) => new Mime.Message(client.GetMessage(messageNumber - 1));

        /// <summary>Marks the message; the server deletes it when the session ends with Disconnect.</summary>
        public void DeleteMessage(int messageNumber) => client.DeleteMessage(messageNumber - 1);

        public void Disconnect() => client.Disconnect(true);

        public void Dispose() => client.Dispose();
    }
}

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage message;

        public Message(MimeMessage message)
        {
            this.message = message;
            Headers = new Header.MessageHeader(message);
        }

        public Header.MessageHeader Headers { get; }

        public MessagePart? FindFirstPlainTextVersion() => find(p => p.IsPlain);

        public MessagePart? FindFirstHtmlVersion() => find(p => p.IsHtml);

        private MessagePart? find(Func<TextPart, bool> match)
        {
            var part = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment && match(p));
            return part == null ? null : new MessagePart(part);
        }
    }

    public class MessagePart
    {
        private readonly TextPart part;

        public MessagePart(TextPart part) { this.part = part; }

        public string GetBodyAsText() => part.Text;
    }
}

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        public MessageHeader(MimeMessage message)
        {
            var from = message.From.Mailboxes.FirstOrDefault();
            From = new RfcMailAddress(from?.Address ?? "", from?.Name);
        }

        public RfcMailAddress From { get; }
    }

    public class RfcMailAddress
    {
        public RfcMailAddress(string address, string? displayName) { Address = address; DisplayName = displayName; }
        public string Address { get; }
        public string? DisplayName { get; }
    }
}
