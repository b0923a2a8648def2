/*
 * Writes bank mails as .eml files into a folder served by Pop3Server and runs
 * InvoiceService.CheckBankFromMail twice over the same mailbox. The first run should pay only the
 * payments whose variable symbol and amount match a mail from a sender it accepts. It should also
 * invoice the paid payment that had no invoice number, mail that invoice to the project's invoice
 * address and delete nothing. The second run finds nothing new and removes the two handled mails.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using MimeKit;
using Stubs.Servers;

namespace Elvavex.ProjectsLib.Tests;

public class BankMailTests
{
    [Fact]
    public async Task Bank_mails_pay_and_invoice_matching_payments_and_a_later_run_deletes_them()
    {
        await using var host = await TestHost.StartAsync();
        var mailbox = Directory.CreateDirectory(Path.Combine(host.DataPath, "mailbox")).FullName;
        void mail(string name, string from, string subtype, string body)
        {
            var message = new MimeMessage { Body = new TextPart(subtype) { Text = body } };
            message.From.Add(MailboxAddress.Parse(from));
            message.WriteTo(Path.Combine(mailbox, name + ".eml"));
        }
        string plain(string amount, string symbol) =>
            $"Dobrý den,\nPřijali jsme platbu\n{amount} CZK\nSplatnost: 5.3.2025\nZ účtu\nJan Novák\n123456789/0100\nNa účet 987654321/0100\nZpráva pro příjemce: web\nVariabilní symbol {symbol}\n";
        // Of the five mails only the first two should count. The third and fifth match payment
        // 258003 but come from other senders, the fifth even from the accepted sender's domain.
        // The fourth says 1 000,00 where the payment expects 1210.
        mail("1-plain", "info@kbinfo.cz", "plain", plain("1 210,00", "258001"));
        // Mixed case in the sender and the leading zeros in variable symbol 000258002 must still
        // match payment 258002.
        mail("2-html", "Owner@Company.example", "html", "<table><tr><td>Amount and currency:</td><td>605,00 CZK</td></tr>\n<tr><td>Your account number:</td><td>987654321/0100</td></tr>\n"
            + "<tr><td>Counteraccount number:</td><td>123456789/0100</td></tr>\n<tr><td>Due date:</td><td>6.3.2025</td></tr>\n<tr><td>Variable symbol:</td><td>000258002</td></tr></table>");
        mail("3-other", "someone@other.example", "plain", plain("100,00", "258003"));
        mail("4-wrong", "info@kbinfo.cz", "plain", plain("1 000,00", "258004"));
        mail("5-colleague", "co-owner@company.example", "plain", plain("100,00", "258003"));

        var address = new Address { Email = "client@client.example" };
        var project = new Project { Name = "Web", InvoiceAddressUUID = address.UUID };
        Payment payment(string symbol, decimal amount, string? invoiceNumber = null) =>
            new() { ProjectUUID = project.UUID, VariableSymbol = symbol, Amount = amount, InvoiceNumber = invoiceNumber! };
        var payments = new[] { payment("258001", 1210m), payment("258002", 605m, "INV-1"), payment("258003", 100m), payment("258004", 1210m) };
        TestHost.Store(address);
        TestHost.Store(project);
        foreach (var item in payments) TestHost.Store(item);
        Payment stored(int index) => TestHost.Find<Payment>(payments[index].UUID);

        using var server = new Pop3Server(mailbox, "bank", "secret");
        (InvoiceService.Pop3Host, InvoiceService.Pop3Port, InvoiceService.Pop3UseSsl, InvoiceService.Pop3User, InvoiceService.Pop3Password) =
            ("127.0.0.1", server.Port, false, "bank", "secret");
        var service = host.Get<InvoiceService>();

        Assert.Equal(2, await service.CheckBankFromMail());
        var invoiced = stored(0);
        // PayDate comes from the mail's due-date line. Only the payment invoiced in this run also
        // gets it as TaxDate; the one already holding INV-1 keeps a null TaxDate.
        Assert.Equal(new DateTime(2025, 3, 5), invoiced.PayDate);
        Assert.Equal(invoiced.PayDate, invoiced.TaxDate);
        Assert.Equal($"{DateTime.Now:yy}7001", invoiced.InvoiceNumber);
        Assert.True(File.Exists(Environment.Current.MapVirtualPath($"/files/invoice/{invoiced.InvoiceNumber}.pdf")));
        var paid = stored(1);
        Assert.Equal((new DateTime(2025, 3, 6), null, "INV-1"), (paid.PayDate, paid.TaxDate, paid.InvoiceNumber));
        Assert.Null(stored(2).PayDate);
        Assert.Null(stored(3).PayDate);
        var sent = MimeMessage.Load(Assert.Single(Directory.GetFiles(Environment.Current.MapDataPath("/outbox"))));
        Assert.Equal("client@client.example", sent.To.Mailboxes.Single().Address);
        Assert.Equal(invoiced.InvoiceNumber + ".pdf", sent.Attachments.Single().ContentDisposition!.FileName);
        Assert.Equal(5, Directory.GetFiles(mailbox).Length);

        // All five mails survive the first run. The second pays nothing and deletes only the two
        // mails the first run handled.
        Assert.Equal(0, await service.CheckBankFromMail());
        Assert.Equal(new[] { "3-other.eml", "4-wrong.eml", "5-colleague.eml" }, Directory.GetFiles(mailbox).Select(Path.GetFileName).Order());
    }
}
