// Stand-in for the host CMS's services that the plug-ins call: progress of a long job, report rendering
// (a plain stand-in of the PDF renderer: it writes the report's data as JSON to the asked path), stored
// mail and report definitions, the mailer (writes each message as an .eml file into an outbox folder),
// and the Czech QR payment image.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Elvavex.Web.Config;
using Elvavex.Web.Models;
using MimeKit;
using QRCoder;

namespace Elvavex.Web
{
    public interface IProgressControl
    {
        int MainCount { get; }
        Task Init(int mainCount, int subCount);
        Task IncrementMain(int step);
        Task SetProgress(int main, int? sub);
        Task LogMessage(string message);
        Task Finish();
    }

    /// <summary>The host's plain progress control: keeps the counts and the messages of one job.</summary>
    public class ProgressControl : IProgressControl
    {
        public int MainCount { get; private set; }
        public int MainPosition { get; private set; }
        public bool Finished { get; private set; }
        public List<string> Messages { get; } = new();

        public Task Init(int mainCount, int subCount) { MainCount = mainCount; return Task.CompletedTask; }
        public Task IncrementMain(int step) { MainPosition += step; return Task.CompletedTask; }
        public Task SetProgress(int main, int? sub) { MainPosition = main; return Task.CompletedTask; }
        public Task LogMessage(string message) { lock (Messages) Messages.Add(message); return Task.CompletedTask; }
        public Task Finish() { Finished = true; return Task.CompletedTask; }
    }
}

namespace Elvavex.Sites
{
    public class Site
    {
        public Site(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Elvavex.Web.Models
{
    public interface IReportConfig : IPersistable
    {
    }

    public interface IReportDatasource
    {
        void Init(Elvavex.Web.Services.ReportService reportManager, IReportConfig reportDefinition, object modelRef);
        void PreparePreview(IReportConfig cfg, Elvavex.Web.Services.ReportService reportManager);
    }
}

namespace Elvavex.Web.Config
{
    /// <summary>A definition the host keeps per site under an id.</summary>
    public interface IPersistable
    {
        string SiteName { get; }
        string UUID { get; }
    }

    public class ReportConfig : IReportConfig
    {
        public ReportConfig() { }
        public ReportConfig(Sites.Site site, string id) { SiteName = site.Name; UUID = id; }
        public string SiteName { get; set; } = null!;
        public string UUID { get; set; } = null!;
        public string? Title { get; set; }
    }

    public class MailConfig : IPersistable
    {
        public string SiteName { get; set; } = null!;
        public string UUID { get; set; } = null!;
        /// <summary>Subject and body may hold {Property} placeholders of the message's model.</summary>
        public string? Subject { get; set; }
        public string? Body { get; set; }
        /// <summary>Addresses separated by ';', a copy as "cc=address", a blind copy as "bcc=address".</summary>
        public string? RecipientAddresses { get; set; }
        /// <summary>Virtual paths of the attached files.</summary>
        public string[]? AttachmentFiles { get; set; }

        public MailConfig Clone() => (MailConfig)MemberwiseClone();
    }

    public static class PersistableHelper
    {
        /// <summary>The stored definition of the item (data folder config/Type/site/id.json), or the item when none is stored.</summary>
        public static T AsActual<T>(this T item) where T : IPersistable
        {
            var path = Environment.Current.MapDataPath($"config/{item.GetType().Name}/{item.SiteName}/{item.UUID}.json");
            return File.Exists(path) ? (T)JsonSerializer.Deserialize(File.ReadAllText(path), item.GetType())! : item;
        }
    }
}

namespace Elvavex.Web.Services
{
    public class ReportService
    {
        /// <summary>Renders the report of the model to the virtual path and gives that path back.</summary>
        public async Task<string> GetAsPdfFile(IReportConfig report, IReportDatasource model, bool preview, string path)
        {
            model.Init(this, report, model);
            var file = Environment.Current.MapVirtualPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new { Report = report.UUID, report.SiteName, Data = (object)model },
                new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.IgnoreCycles, WriteIndented = true }));
            return path;
        }
    }

    public class MessageService
    {
        public static string SenderAddress { get; set; } = "noreply@localhost";

        /// <summary>The folder, in the data folder, that the messages are written to.</summary>
        public static string OutboxVirtualPath { get; set; } = "/outbox";

        public async Task SendMessage(MailConfig mail, object model, object context)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(SenderAddress));
            foreach (var address in (mail.RecipientAddresses ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (address.StartsWith("cc=")) message.Cc.Add(MailboxAddress.Parse(address[3..]));
                else if (address.StartsWith("bcc=")) message.Bcc.Add(MailboxAddress.Parse(address[4..]));
                else message.To.Add(MailboxAddress.Parse(address));
            }
            message.Subject = fill(mail.Subject ?? mail.UUID, model);
            var body = new BodyBuilder { TextBody = fill(mail.Body ?? "", model) };
            foreach (var file in mail.AttachmentFiles ?? Array.Empty<string>())
                await body.Attachments.AddAsync(Environment.Current.MapVirtualPath(file));
            message.Body = body.ToMessageBody();
            var outbox = Environment.Current.MapDataPath(OutboxVirtualPath);
            Directory.CreateDirectory(outbox);
            await message.WriteToAsync(Path.Combine(outbox, $"{DateTime.Now:yyyyMMdd-HHmmss-fffffff}-{Guid.NewGuid():N}.eml"));
        }

        private static string fill(string template, object model) =>
            Regex.Replace(template, @"\{(\w+)\}", m => model.GetType().GetProperty(m.Groups[1].Value)?.GetValue(model)?.ToString() ?? m.Value);
    }
}

namespace Elvavex.Shop.Services
{
    public class QRParams
    {
        public QRParams(string iban, decimal amount, string currency) { Iban = iban; Amount = amount; Currency = currency; }
        public string Iban { get; }
        public decimal Amount { get; }
        public string Currency { get; }
        public string? VariableSymbol { get; set; }
        public int PixelPerModule { get; set; } = 10;
    }

    public class QRService
    {
        /// <summary>The Czech QR payment string (SPD) of the payment.</summary>
        public string GetPaymentString(QRParams par) =>
            $"SPD*1.0*ACC:{par.Iban}*AM:{par.Amount.ToString("0.00", CultureInfo.InvariantCulture)}*CC:{par.Currency}"
            + (string.IsNullOrEmpty(par.VariableSymbol) ? "" : $"*X-VS:{par.VariableSymbol}");

        /// <summary>The PNG image of the payment's QR code, in Base64, as a data URL when asked.</summary>
        public string GenerateBasicQRPayment(QRParams par, bool asDataUrl)
        {
            using var data = QRCodeGenerator.GenerateQrCode(GetPaymentString(par), QRCodeGenerator.ECCLevel.M);
            var png = Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(par.PixelPerModule));
            return asDataUrl ? "data:image/png;base64," + png : png;
        }
    }
}
