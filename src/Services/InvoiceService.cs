/*
 * Handles recurring billing for projects. GetProjectsToInvoice finds contracts that are due, and
 * CreatePeriodicPayment turns one into a payment with a proforma PDF. CheckBankFromMail reads bank
 * notification e-mails over POP3 and matches each one to an unpaid payment by variable symbol; a
 * match marks it paid and, if no invoice exists yet, issues an invoice PDF and mails it.
 * CheckUnpayed sends up to two reminders and then flags the payment as overdue, using the
 * SendedInvoices text log on each payment to know what was sent and when. Separately,
 * GetAresAddress and UpdateAddressFromAres fill a billing address from the ARES company register.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using Elvavex.Sites;
using Elvavex.Web.Config;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenPop.Mime;
using OpenPop.Pop3;

namespace Elvavex.ProjectsLib.Services
{
    /// <summary>
    /// Every database step opens its own short-lived "projects" context, so entities loaded in one
    /// call are saved through a fresh context in another.
    /// </summary>
    public class InvoiceService
    {
        /// <summary>
        /// These settings are public static fields, so one change applies to every instance in the
        /// process.
        /// </summary>
        public static string Pop3Host = "pop3.forpsi.com";
        public static int Pop3Port = 995;
        public static bool Pop3UseSsl = true;
        public static string Pop3User = "bank@company.example";
        public static string Pop3Password = "<pop3-password>";
        public static string[] BankMailSenders = new[] { "owner@company.example", "kbinfo.cz" };
        public static string ReminderAdminEmail = "owner@company.example";
        /// <summary>
        /// Days to wait after a reminder before the next step of escalation.
        /// </summary>
        public static int ReminderDays = 5;
        /// <summary>
        /// Days from creation until a payment's PurgeDate; CheckUnpayed only looks at payments
        /// whose PurgeDate is more than a day in the past.
        /// </summary>
        public static int PaymentPurgeDays = 14;
        /// <summary>
        /// Given as a percentage; CreatePeriodicPayment adds it to the amount and stores it as a
        /// fraction, so 21 becomes a VatRate of 0.21.
        /// </summary>
        public static decimal VatPercent = 21m;
        public static string AresUrl = "https://ares.gov.cz/ekonomicke-subjekty-v-be/rest/";

        /// <summary>
        /// One static client serves every ARES lookup across all instances.
        /// </summary>
        private static readonly HttpClient aresClient = new HttpClient();

        private ILogger<InvoiceService> logger;
        public ILogger<InvoiceService> Logger { get => logger; set => logger = value; }
        private ReportService reportService;
        private MessageService messageService;

        public InvoiceService(ILogger<InvoiceService> logger, ReportService reportService, MessageService messageService)
        {
            this.logger = logger;
            this.reportService = reportService;
            this.messageService = messageService;
        }

        /// <summary>
        /// Returns one row for each due recurring contract and one row for each named project that
        /// has no recurring contract. Contract rows come first, ordered by next date and then by
        /// project name; rows without a contract follow.
        /// </summary>
        public List<ProjectToInvoiceItem> GetProjectsToInvoice()
        {
            using (var ctx = RepositoryDbContext.Create("projects"))
            {
                var projects = ctx.Set<Project>().Where(it => !string.IsNullOrEmpty(it.Name)).AsNoTracking().ToList();
                var contracts = ctx.Set<Contract>().Where(it => it.Type == (int)ContractType.Recurring).AsNoTracking().ToList();
                var contractUuids = contracts.Select(it => it.UUID).ToList();
                // Finds the latest payment date for each recurring contract in a single grouped
                // query, so the loop below needs no further database calls.
                var maxPaymentDates = ctx.Set<Payment>()
                    .Where(it => contractUuids.Contains(it.ContractUUID) && it.Date != null)
                    .GroupBy(it => it.ContractUUID)
                    .Select(it => new { it.Key, Date = it.Max(p => p.Date) })
                    .ToDictionary(it => it.Key, it => it.Date);
                // A contract is listed when its next date falls within the coming week.
                var limitDate = System.DateTime.Today.AddDays(7);
                var result = new List<ProjectToInvoiceItem>();
                foreach (var project in projects)
                {
                    var projectContracts = contracts.Where(it => it.ParentUUID == project.UUID).ToList();
                    if (projectContracts.Count == 0) result.Add(new ProjectToInvoiceItem { Project = project });
                    else foreach (var contract in projectContracts)
                    {
                        System.DateTime? lastDate = maxPaymentDates.GetValueOrDefault(contract.UUID);
                        // The next date is the last payment plus the billing period in months;
                        // with no payment yet it is the contract start, or today if that is
                        // missing. For example, a last payment on the 10th of January with a
                        // 3-month period gives the 10th of April.
                        System.DateTime nextDate = lastDate?.AddMonths(contract.BillingPeriod) ?? contract.DateFrom ?? System.DateTime.Today;
                        // Contracts with a zero period or no positive price are never listed, even
                        // when their date is due.
                        if (nextDate < limitDate && contract.BillingPeriod > 0 && contract.Price.GetValueOrDefault() > 0)
                            result.Add(new ProjectToInvoiceItem { Project = project, Contract = contract, LastDate = lastDate, NextDate = nextDate });
                    }
                }
                // OrderBy on a bool puts false first, so rows that have a contract sort ahead of
                // rows that don't.
                return result.OrderBy(it => it.Contract == null).ThenBy(it => it.NextDate).ThenBy(it => it.Project.Name).ToList();
            }
        }

        /// <summary>
        /// Builds an unsaved payment for one billing period and passes it to CreateReport, which
        /// assigns the variable symbol, saves the payment and renders the proforma.
        /// </summary>
        public async Task<Payment> CreatePeriodicPayment(Project project, Contract contract, System.DateTime date)
        {
            var payment = new Payment
            {
                ProjectUUID = project.UUID,
                ContractUUID = contract.UUID,
                Date = date,
                PurgeDate = System.DateTime.Today.AddDays(PaymentPurgeDays),
                Amount = System.Math.Ceiling(contract.Price.GetValueOrDefault() * contract.BillingPeriod * (100m + VatPercent) / 100m),
                VatRate = VatPercent / 100m,
                Description = $"Údržba webové prezentace {project.Name} \nza období {date:dd.MM.yyyy} - {date.AddMonths(contract.BillingPeriod):dd.MM.yyyy}"
            };
            await CreateReport(payment);
            return payment;
        }

        private class BankPayment
        {
            public string VariableSymbol { get; set; }
            public decimal Amount { get; set; }
            public System.DateTime PayDate { get; set; }
            public string Account { get; set; }
        }

        /// <summary>
        /// Errors are handled per payment: a failure on one payment is logged and the loop goes on
        /// to the next. The return value counts only payments that processBankPayment accepted.
        /// </summary>
        public async Task<int> CheckBankFromMail()
        {
            var bankPayments = await readBankPayments();
            logger.LogInformation($"Načteno {bankPayments.Count} bankovních plateb.");
            int processed = 0;
            foreach (var bank in bankPayments)
            {
                try
                {
                    if (await processBankPayment(bank)) processed++;
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, $"Chyba zpracování platby vs. {bank.VariableSymbol} na {bank.Amount:N0} Kč: {ex.Message}");
                }
            }
            logger.LogInformation($"Zpracováno {processed} plateb.");
            return processed;
        }

        private async Task<List<BankPayment>> readBankPayments()
        {
            // The plain-text pattern runs without Singleline, so every line break is turned into
            // '#' beforehand; that lets '.*' span the whole message and lets the '[#\s]*' gaps
            // absorb the breaks.
            var regex = new Regex(".*Přijali jsme platbu[#\\s]*(?<amount>[\\d , ]*).*Splatnost: [#\\s]*(?<date>[\\d\\. ]*)[#\\s]*Z účtu[#\\s]*(?<from>.*)[#\\s]*Na účet(?<to>.*)Zpráva.*Variabilní symbol[#\\s]*(?<vs>\\d*).*");
            // This fallback matches the English field labels in the text taken from the HTML
            // version, and uses Singleline instead.
            var regexHtml = new Regex("Amount and currency:\\s*(?<amount>[\\d ,]*).*Your account number:\\s*(?<to>[\\d -\\/]*).*Counteraccount number:\\s*(?<from>[\\d -\\/]*).*Due date:\\s*(?<date>[\\d\\.]*).*Variable symbol:\\s*(?<vs>\\d*)", RegexOptions.Singleline);
            var cz = CultureInfo.GetCultureInfo("cs-CZ");
            var result = new List<BankPayment>();
            using (var pop = await connectPop3())
            {
                // When the connection fails after all retries, an empty list is returned and no
                // mail is read.
                if (pop == null) return result;
                pop.Authenticate(Pop3User, Pop3Password);
                logger.LogInformation($"Ve schránce je {pop.GetMessageCount()} e-mailů.");
                // POP3 message numbers are 1-based.
                for (int i = 1; i <= pop.GetMessageCount(); i++)
                {
                    string uidl = pop.GetMessageUid(i);
                    try
                    {
                        var msg = pop.GetMessage(i);
                        var from = msg.Headers.From.Address.ToLower();
                        // A sender is accepted when it equals a listed entry exactly or ends with
                        // "@" plus that entry, so an entry can name either one address or a whole
                        // domain.
                        if (!BankMailSenders.Any(it => from == it || from.EndsWith("@" + it))) continue;
                        var part = msg.FindFirstPlainTextVersion();
                        var text = part != null ? part.GetBodyAsText() : StringHelper.RemoveHtml(msg.FindFirstHtmlVersion().GetBodyAsText());
                        text = text.Replace("\n", "#").Replace("\r", "#");
                        var match = regex.Match(text);
                        if (!match.Success) match = regexHtml.Match(text);
                        if (!match.Success) continue;
                        var bank = new BankPayment
                        {
                            VariableSymbol = match.Groups["vs"].Value.Trim().TrimStart('0'),
                            Amount = decimal.Parse(Regex.Replace(match.Groups["amount"].Value, "\\s", "").Trim(','), cz),
                            PayDate = System.DateTime.ParseExact(Regex.Replace(match.Groups["date"].Value, "\\s", ""), "d.M.yyyy", cz),
                            Account = match.Groups["from"].Value.Trim(new[] { '#', ' ' }).Split(new[] { '#', ' ' }).LastOrDefault()
                        };
                        // Mail for a payment that is already recorded is deleted rather than
                        // returned. POP3 applies deletions when the session ends, which happens at
                        // Disconnect.
                        if (isBankPaymentProcessed(bank))
                        {
                            pop.DeleteMessage(i);
                            logger.LogInformation($"Smazán e-mail zpracované platby vs. {bank.VariableSymbol} ze dne {bank.PayDate:dd.MM.yyyy}.");
                            continue;
                        }
                        result.Add(bank);
                    }
                    catch (System.Exception ex)
                    {
                        logger.LogError(ex, $"Chyba zpracování pop3 zprávy uidl: {uidl} index: {i}: {ex.Message}");
                    }
                }
                pop.Disconnect();
                return result;
            }
        }

        /// <summary>
        /// Treats a bank payment as processed when a stored payment has the same variable symbol
        /// and the same pay date. A payment with an empty symbol never counts as processed.
        /// </summary>
        private static bool isBankPaymentProcessed(BankPayment bank)
        {
            if (string.IsNullOrEmpty(bank.VariableSymbol)) return false;
            using (var ctx = RepositoryDbContext.Create("projects"))
                return ctx.Set<Payment>().Any(it => it.VariableSymbol == bank.VariableSymbol && it.PayDate == bank.PayDate);
        }

        /// <summary>
        /// Makes up to six connection attempts with five seconds between them, and returns null
        /// once the last one fails. Each failed client is disposed before the next try.
        /// </summary>
        private async Task<Pop3Client> connectPop3()
        {
            int retry = 0;
            while (true)
            {
                var pop = new Pop3Client();
                try
                {
                    pop.Connect(Pop3Host, Pop3Port, Pop3UseSsl);
                    return pop;
                }
                catch (System.Exception ex)
                {
                    pop.Dispose();
                    if (retry >= 5)
                    {
                        logger.LogError(ex, "Chyba komunikace POP3: " + ex.Message);
                        return null;
                    }
                    await Task.Delay(5000);
                }
                retry++;
            }
        }

        /// <summary>
        /// Matches the bank payment to the first unpaid payment with the same variable symbol. If
        /// there is no such payment, or the amount is off, it returns false and changes nothing.
        /// </summary>
        private async Task<bool> processBankPayment(BankPayment bank)
        {
            Payment payment;
            using (var ctx = RepositoryDbContext.Create("projects"))
                payment = ctx.Set<Payment>().Include(it => it.Project).ThenInclude(project => project.InvoiceAddress)
                    .FirstOrDefault(it => it.VariableSymbol == bank.VariableSymbol && it.PayDate == null);
            if (payment == null) return false;
            // The amount must lie strictly within 1 % of the expected total: for 1815 the accepted
            // range is above 1796.85 and below 1833.15.
            if (bank.Amount <= payment.Amount * 0.99m || bank.Amount >= payment.Amount * 1.01m)
            {
                logger.LogWarning($"Platba vs. {bank.VariableSymbol} nesouhlasí částka: banka {bank.Amount:N2}, platba {payment.Amount:N2}.");
                return false;
            }
            bool invoiceExists = !string.IsNullOrEmpty(payment.InvoiceNumber);
            payment.PayDate = bank.PayDate;
            // When no invoice exists yet, the payment date also becomes the tax date, because the
            // invoice is issued below.
            if (!invoiceExists) payment.TaxDate = bank.PayDate;
            using (var ctx = RepositoryDbContext.Create("projects"))
                ctx.Save(payment);
            // A payment that was already invoiced is only marked paid; no new document or mail is
            // produced.
            if (invoiceExists)
            {
                logger.LogInformation($"Zaplacena fa. č. {payment.InvoiceNumber} vs. {bank.VariableSymbol} na {bank.Amount:N0} Kč.");
                return true;
            }
            // The pay date is saved before the invoice is created, so a later failure here does
            // not leave the payment unpaid.
            await CreateReport(payment, "Invoice");
            string email = payment.Project?.InvoiceAddress?.Email;
            if (!string.IsNullOrEmpty(email)) await SendMail(payment, "Mail.Invoice", email);
            logger.LogInformation($"Zpracována platba vs. {bank.VariableSymbol} na {bank.Amount:N0} Kč, vystavena fa. č. {payment.InvoiceNumber}.");
            return true;
        }

        /// <summary>
        /// Works on unpaid payments that have a variable symbol, are not yet flagged overdue, and
        /// whose PurgeDate passed more than a day ago. Related project and address data are loaded
        /// eagerly because the context is disposed before the loop.
        /// </summary>
        public async Task<int> CheckUnpayed()
        {
            List<Payment> payments;
            using (var ctx = RepositoryDbContext.Create("projects"))
            {
                var purgeLimit = System.DateTime.Now.AddDays(-1);
                payments = ctx.Set<Payment>()
                    .Include(it => it.Project).ThenInclude(project => project.InvoiceAddress)
                    .Where(it => it.PayDate == null && it.PurgeDate < purgeLimit && it.Overdue != true && !string.IsNullOrEmpty(it.VariableSymbol))
                    .ToList();
            }
            int count = 0;
            foreach (var payment in payments)
            {
                try
                {
                    if (await checkUnpayedPayment(payment)) count++;
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, "Chyba kontroly nezaplacené platby vs. " + payment.VariableSymbol + ": " + ex.Message);
                }
            }
            logger.LogInformation($"Kontrola nezaplacených: zpracováno {count} plateb.");
            return count;
        }

        /// <summary>
        /// Escalates one step per run: the first reminder, then after ReminderDays the second, then
        /// after ReminderDays more the overdue flag and a mail to the admin address. If the address
        /// is missing, sendReminder logs nothing in SendedInvoices, so the same step is tried again
        /// on the next run.
        /// </summary>
        private async Task<bool> checkUnpayedPayment(Payment payment)
        {
            System.DateTime? reminder1 = getSendedInvoiceDate(payment, "UpominkaI");
            if (!reminder1.HasValue) return await sendReminder(payment, "Mail.Reminder1");
            // Logged dates have no time of day, so with 5 days a reminder sent on the 1st allows
            // the next step from the start of the 6th.
            if (reminder1.Value.AddDays(ReminderDays) >= System.DateTime.Now) return false;
            System.DateTime? reminder2 = getSendedInvoiceDate(payment, "UpominkaII");
            if (!reminder2.HasValue) return await sendReminder(payment, "Mail.Reminder2");
            if (reminder2.Value.AddDays(ReminderDays) >= System.DateTime.Now) return false;
            payment.Overdue = true;
            using (var ctx = RepositoryDbContext.Create("projects"))
                ctx.Save(payment);
            await SendMail(payment, "Mail.Overdue", ReminderAdminEmail);
            logger.LogInformation($"Platba vs. {payment.VariableSymbol} projekt {payment.Project?.Name} je po splatnosti.");
            return true;
        }

        private async Task<bool> sendReminder(Payment payment, string mailId)
        {
            string email = payment.Project?.InvoiceAddress?.Email;
            if (string.IsNullOrEmpty(email))
            {
                logger.LogWarning($"Platba vs. {payment.VariableSymbol} nemá fakturační email, upomínka {mailId} neodeslána.");
                return false;
            }
            await SendMail(payment, mailId, email);
            logger.LogInformation($"Odeslána {mailId} na vs. {payment.VariableSymbol} ({email}).");
            return true;
        }

        /// <summary>
        /// Reads the latest date logged for a template in SendedInvoices. Entries look like
        /// "Template: number datum: dd.MM.yyyy to: address" and are separated by ", ". The result
        /// is null when nothing matches.
        /// </summary>
        private static System.DateTime? getSendedInvoiceDate(Payment payment, string template)
        {
            // The entry must start the string or follow ", ", and the template must be followed by
            // ": ", so "UpominkaI" never matches an "UpominkaII" entry.
            var regex = new Regex("(^|, )" + template + ": [^,]* datum: (?<date>\\d{1,2}\\.\\d{1,2}\\.\\d{4})");
            return regex.Matches(payment.SendedInvoices ?? "")
                .Select(it => (System.DateTime?)System.DateTime.ParseExact(it.Groups["date"].Value, "d.M.yyyy", CultureInfo.InvariantCulture))
                .Max();
        }

        /// <summary>
        /// Appends one entry in the format that getSendedInvoiceDate parses and saves the payment
        /// right away.
        /// </summary>
        private static void addSendedInvoice(Payment payment, string sendedInvoice, string email)
        {
            string item = $"{sendedInvoice} datum: {System.DateTime.Now:dd.MM.yyyy} to: {email}";
            payment.SendedInvoices = string.IsNullOrEmpty(payment.SendedInvoices) ? item : payment.SendedInvoices + ", " + item;
            using (var ctx = RepositoryDbContext.Create("projects"))
                ctx.Save(payment);
        }

        /// <summary>
        /// Gives the payment a variable symbol (for "Proforma") or an invoice number (for
        /// "Invoice") if it has none, and saves it. It then renders the PDF and returns its virtual
        /// path; any other report id throws.
        /// </summary>
        public async Task<string> CreateReport(Payment payment, string reportId = "Proforma", bool recreate = true)
        {
            using (var ctx = RepositoryDbContext.Create("projects"))
            {
                string path;
                switch (reportId)
                {
                    case "Proforma":
                        if (string.IsNullOrEmpty(payment.VariableSymbol))
                        {
                            payment.Date = payment.Date ?? System.DateTime.Now;
                            // The sequence prefix is the two-digit year of the payment date
                            // followed by "8", so a date in 2024 gives "248". Invoice numbers use
                            // "7" in the same position.
                            payment.VariableSymbol = ctx.GetNextSequence<Payment>($"{payment.Date.Value:yy}8", "", 3, p => p.VariableSymbol);
                            ctx.Save(payment);
                        }
                        path = $"/files/{reportId.ToLower()}/{payment.VariableSymbol}.pdf";
                        break;
                    case "Invoice":
                        if (string.IsNullOrEmpty(payment.InvoiceNumber))
                        {
                            payment.InvoiceDate = payment.InvoiceDate ?? System.DateTime.Now;
                            payment.InvoiceNumber = ctx.GetNextSequence<Payment>($"{payment.InvoiceDate.Value:yy}7", "", 3, p => p.InvoiceNumber);
                            ctx.Save(payment);
                        }
                        path = $"/files/{reportId.ToLower()}/{payment.InvoiceNumber}.pdf";
                        break;
                    default:
                        throw new System.Exception("Report not found: " + reportId);
                }
                // With recreate set to false, an existing file is reused; SendMail relies on this
                // to attach documents that were already rendered.
                if (!recreate && File.Exists(Environment.Current.MapVirtualPath(path))) return path;
                // The payment is reloaded with its project and invoice address so the report model
                // has related data. The reload only replaces the local variable; the caller's
                // object is not changed.
                payment = ctx.Set<Payment>().Include(it => it.Project).ThenInclude(project => project.InvoiceAddress)
                    .FirstOrDefault(it => it.UUID == payment.UUID);
                var model = new PrintPaymentModel { Payment = payment };
                var report = new ReportConfig(new Site("base"), reportId).AsActual();
                return await reportService.GetAsPdfFile(report, model, false, path);
            }
        }

        /// <summary>
        /// Sends one configured mail to the given address and attaches the matching PDF: reminders
        /// carry the proforma and the invoice mail carries the invoice. Every mail except the
        /// overdue notice is then logged in SendedInvoices under the label that checkUnpayedPayment
        /// looks for.
        /// </summary>
        public async Task SendMail(Payment payment, string mailId, string email)
        {
            var mail = PersistableHelper.AsActual<MailConfig>(new MailConfig { SiteName = "base", UUID = mailId }).Clone();
            mail.RecipientAddresses = email + ";cc=billing@vendor.example";
            string report = mailId switch
            {
                "Mail.Proforma" or "Mail.Reminder1" or "Mail.Reminder2" => await CreateReport(payment, "Proforma", false),
                "Mail.Invoice" => await CreateReport(payment, "Invoice", false),
                "Mail.Overdue" => null,
                _ => throw new System.Exception("Mail report not found: " + mailId),
            };
            // Only the overdue mail goes out without an attachment.
            mail.AttachmentFiles = report == null ? null : new[] { report };
            await messageService.SendMessage(mail, payment, payment);
            string sendedInvoice = mailId switch
            {
                "Mail.Proforma" => "Proforma: " + payment.VariableSymbol,
                "Mail.Invoice" => "Faktura: " + payment.InvoiceNumber,
                "Mail.Reminder1" => "UpominkaI: " + payment.VariableSymbol,
                "Mail.Reminder2" => "UpominkaII: " + payment.VariableSymbol,
                _ => null
            };
            if (sendedInvoice != null) addSendedInvoice(payment, sendedInvoice, email);
        }

        private class AresSubject
        {
            public string Ico { get; set; }
            public string ObchodniJmeno { get; set; }
            public string Dic { get; set; }
            public AresSeat Sidlo { get; set; }
            public List<AresOtherData> DalsiUdaje { get; set; }
        }
        private class AresOtherData { public List<AresSeatRecord> Sidlo { get; set; } }
        private class AresSeatRecord { public AresSeat Sidlo { get; set; } }
        private class AresSeat
        {
            public string NazevUlice { get; set; }
            public string NazevCastiObce { get; set; }
            public string NazevObce { get; set; }
            public int CisloDomovni { get; set; }
            public int CisloOrientacni { get; set; }
            public string CisloOrientacniPismeno { get; set; }
            public int Psc { get; set; }
            public string PscTxt { get; set; }
            public bool StandardizaceAdresy { get; set; }
        }

        /// <summary>
        /// Looks up a company by ID in ARES and turns the chosen seat into an Address. A
        /// non-success HTTP status gives null.
        /// </summary>
        public async Task<Address> GetAresAddress(string companyId)
        {
            var response = await aresClient.GetAsync(AresUrl + "ekonomicke-subjekty/" + companyId.Trim());
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning($"ARES nevrátil subjekt pro IČ {companyId}: {response.StatusCode}");
                return null;
            }
            var subject = await response.Content.ReadFromJsonAsync<AresSubject>();
            var seat = pickSeat(subject);
            // Falls back to the name of the part of the municipality when the seat has no street.
            string street = seat.NazevUlice ?? seat.NazevCastiObce;
            string number = seat.CisloDomovni > 0 ? seat.CisloDomovni.ToString() : "";
            // The house number and orientation number are joined with "/": 1234, 5 and "a" give
            // "1234/5a". An orientation number alone gives "/5".
            if (seat.CisloOrientacni > 0) number += $"/{seat.CisloOrientacni}{seat.CisloOrientacniPismeno}";
            return new Address
            {
                Company = subject.ObchodniJmeno,
                CompanyId = subject.Ico,
                CompanyVatNumber = subject.Dic,
                Street = (street + " " + number).Trim(),
                City = seat.NazevObce,
                PostNumber = seat.Psc > 0 ? seat.Psc.ToString() : (seat.PscTxt ?? "")
            };
        }

        /// <summary>
        /// Uses the main seat when it has a city name. Otherwise it takes the first seat listed
        /// under other data that has a city, with standardized addresses first, and falls back to
        /// an empty seat so callers never get null.
        /// </summary>
        private static AresSeat pickSeat(AresSubject subject)
        {
            if (!string.IsNullOrEmpty(subject.Sidlo?.NazevObce)) return subject.Sidlo;
            return subject.DalsiUdaje?
                .SelectMany(it => it.Sidlo ?? new List<AresSeatRecord>())
                .Select(it => it.Sidlo)
                .Where(it => !string.IsNullOrEmpty(it?.NazevObce))
                .OrderByDescending(it => it.StandardizaceAdresy)
                .FirstOrDefault() ?? new AresSeat();
        }

        /// <summary>
        /// Overwrites the company, VAT number, street, city and postcode with the ARES values and
        /// saves the address. When the stored address has no company name, the ARES name goes into
        /// Name and Company stays empty.
        /// </summary>
        public void UpdateAddressFromAres(Address address, Address ares)
        {
            if (string.IsNullOrEmpty(address.Company)) address.Name = ares.Company; else address.Company = ares.Company;
            address.CompanyVatNumber = ares.CompanyVatNumber;
            address.Street = ares.Street;
            address.City = ares.City;
            address.PostNumber = ares.PostNumber;
            using (var ctx = RepositoryDbContext.Create("projects"))
                ctx.Save(address);
        }
    }
}
