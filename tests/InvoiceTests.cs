/*
 * Exercises InvoiceService on a fresh TestHost. It covers picking projects to invoice, creating
 * periodic payments with proforma PDFs, numbering and rendering reports, sending mail and
 * escalating unpaid payments, and the print model's QR code. Rows are written and read through the
 * static TestHost.Store and Find helpers. Sent mail is checked by loading the messages the service
 * leaves in the data folder's outbox. Each test starts its own host on a new data folder.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using Elvavex.Shop.Services;
using MimeKit;
using static Elvavex.ProjectsLib.Tests.TestHost;

namespace Elvavex.ProjectsLib.Tests;

public class InvoiceTests
{
    /// <summary>
    /// Loads every file in the outbox folder as a message, ordered by file name, which the
    /// assertions below take as sending order; before any mail exists the folder is absent and the
    /// list is empty.
    /// </summary>
    private static List<MimeMessage> Outbox() =>
        Directory.Exists(Environment.Current.MapDataPath("outbox"))
            ? Directory.GetFiles(Environment.Current.MapDataPath("outbox")).Order().Select(f => MimeMessage.Load(f)).ToList()
            : [];

    /// <summary>
    /// Stores an address named after the project plus " s.r.o." and links it as the project's
    /// invoice address. A null email is passed through so a project that cannot be mailed can be
    /// built.
    /// </summary>
    private static Project StoreProjectWithAddress(string name, string? email)
    {
        var address = Store(new Address { Name = name + " s.r.o.", Email = email! });
        return Store(new Project { Name = name, InvoiceAddressUUID = address.UUID });
    }

    [Fact]
    public async Task Projects_to_invoice_lists_due_recurring_contracts_first_then_projects_without_one()
    {
        await using var host = await TestHost.StartAsync();
        var today = DateTime.Today;
        var alone = Store(new Project { Name = "Alone" });
        // A project with an empty name is stored but is not expected among the results.
        Store(new Project { Name = "" });
        var due = Store(new Project { Name = "Due" });
        // Due's latest payment was 3 months minus 5 days ago, so on a 3-month period its next date
        // is today plus 5 days.
        var dueContract = Store(new Contract { ParentUUID = due.UUID, Type = 10, BillingPeriod = 3, Price = 1000 });
        Store(new Payment { ContractUUID = dueContract.UUID, Date = today.AddMonths(-4) });
        Store(new Payment { ContractUUID = dueContract.UUID, Date = today.AddMonths(-3).AddDays(5) });
        var fresh = Store(new Project { Name = "Fresh" });
        // Fresh has no payment, so its last date is null and its next date is the contract's
        // DateFrom, which is yesterday.
        var freshContract = Store(new Contract { ParentUUID = fresh.UUID, Type = 10, BillingPeriod = 1, Price = 500, DateFrom = today.AddDays(-1) });
        var notDue = Store(new Project { Name = "NotDue" });
        // NotDue was paid today on a 3-month period, and Free's contract has no Price; neither
        // project is expected in the list.
        Store(new Payment { ContractUUID = Store(new Contract { ParentUUID = notDue.UUID, Type = 10, BillingPeriod = 3, Price = 1 }).UUID, Date = today });
        var free = Store(new Project { Name = "Free" });
        Store(new Contract { ParentUUID = free.UUID, Type = 10, BillingPeriod = 3 });

        var items = host.Get<InvoiceService>().GetProjectsToInvoice();

        // Both projects with a contract come before Alone, which has no contract and so carries a
        // null Contract.
        Assert.Equal(["Fresh", "Due", "Alone"], items.Select(i => i.Project.Name));
        Assert.Equal((freshContract.UUID, (DateTime?)null, today.AddDays(-1)), (items[0].Contract.UUID, items[0].LastDate, items[0].NextDate!.Value));
        Assert.Equal((today.AddMonths(-3).AddDays(5), today.AddDays(5)), (items[1].LastDate!.Value, items[1].NextDate!.Value));
        Assert.Null(items[2].Contract);
    }

    [Fact]
    public async Task Periodic_payment_is_stored_with_its_amount_symbol_and_proforma()
    {
        await using var host = await TestHost.StartAsync();
        var yy = DateTime.Today.ToString("yy");
        // Two symbols already carry this year's two-digit prefix. The new payment is expected to
        // take the next number after the highest one, 8041 to 8042, and 7099 is lower so it does
        // not count.
        Store(new Payment { VariableSymbol = yy + "8041" });
        Store(new Payment { VariableSymbol = yy + "7099" });
        var project = Store(new Project { Name = "Web" });
        var contract = Store(new Contract { ParentUUID = project.UUID, BillingPeriod = 3, Price = 999.99m });

        // The expected 3630 matches 3 × 999.99 = 2999.97 plus 21 % VAT (3629.96), rounded to a
        // whole amount. The described period runs three months from the given start, and the purge
        // date falls 14 days from today.
        var payment = await host.Get<InvoiceService>().CreatePeriodicPayment(project, contract, new DateTime(2026, 1, 1));

        var stored = Find<Payment>(payment.UUID);
        Assert.Equal((3630m, 0.21m, yy + "8042", DateTime.Today.AddDays(14)), (stored.Amount!.Value, stored.VatRate!.Value, stored.VariableSymbol, stored.PurgeDate!.Value));
        Assert.Contains("za období 01.01.2026 - 01.04.2026", stored.Description);
        // The proforma PDF is written under /files/proforma/ and named by the variable symbol.
        Assert.True(File.Exists(Environment.Current.MapVirtualPath($"/files/proforma/{yy}8042.pdf")));
    }

    [Fact]
    public async Task Invoice_report_gets_its_number_and_is_recreated_only_when_asked()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<InvoiceService>();
        var payment = Store(new Payment { VariableSymbol = "1", Date = DateTime.Today, InvoiceDate = new DateTime(2025, 6, 1) });

        // The first call assigns the invoice number for the 2025 invoice date, stores it on the
        // payment and writes a PDF named after it.
        var path = await service.CreateReport(payment, "Invoice");

        Assert.Equal("/files/invoice/257001.pdf", path);
        Assert.Equal("257001", Find<Payment>(payment.UUID).InvoiceNumber);
        // Overwriting the file shows whether the later calls render again. Passing false returns
        // the existing path and leaves the file untouched, while the default call rewrites it.
        File.WriteAllText(Environment.Current.MapVirtualPath(path), "kept");
        Assert.Equal(path, await service.CreateReport(payment, "Invoice", false));
        Assert.Equal("kept", File.ReadAllText(Environment.Current.MapVirtualPath(path)));
        await service.CreateReport(payment, "Invoice");
        Assert.NotEqual("kept", File.ReadAllText(Environment.Current.MapVirtualPath(path)));
        // An unknown report name makes the call throw.
        await Assert.ThrowsAsync<Exception>(() => service.CreateReport(payment, "Unknown"));
    }

    [Fact]
    public async Task Mail_attaches_its_report_and_is_recorded_on_the_payment()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<InvoiceService>();
        var payment = Store(new Payment { VariableSymbol = "268001", Date = DateTime.Today, InvoiceNumber = "267001", InvoiceDate = DateTime.Today });

        // The proforma mail attaches the PDF named by the variable symbol and the invoice mail the
        // one named by the invoice number; the overdue mail carries no attachment.
        await service.SendMail(payment, "Mail.Proforma", "client@example.com");
        await service.SendMail(payment, "Mail.Invoice", "client@example.com");
        await service.SendMail(payment, "Mail.Overdue", "owner@example.com");
        // The unknown template throws without sending, so the outbox holds only the three mails
        // above.
        await Assert.ThrowsAsync<Exception>(() => service.SendMail(payment, "Mail.Unknown", "client@example.com"));

        var mails = Outbox();
        Assert.Equal(["client@example.com", "client@example.com", "owner@example.com"], mails.Select(m => m.To.Mailboxes.Single().Address));
        // Every mail also copies the billing address.
        Assert.All(mails, m => Assert.Equal("billing@vendor.example", m.Cc.Mailboxes.Single().Address));
        Assert.Equal(["268001.pdf", "267001.pdf", null], mails.Select(m => m.Attachments.SingleOrDefault()?.ContentDisposition.FileName));
        var date = DateTime.Today.ToString("dd.MM.yyyy");
        // Only the proforma and invoice sends are logged in SendedInvoices. Entries are
        // comma-separated, each with its kind, number, date and recipient. The overdue mail leaves
        // no entry.
        Assert.Equal($"Proforma: 268001 datum: {date} to: client@example.com, Faktura: 267001 datum: {date} to: client@example.com", Find<Payment>(payment.UUID).SendedInvoices);
    }

    [Fact]
    public async Task Unpaid_payment_gets_two_reminders_five_days_apart_then_is_overdue()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<InvoiceService>();
        var project = StoreProjectWithAddress("Web", "client@example.com");
        // The due date passed 16 days ago. The second unpaid payment belongs to a project without
        // an email and is never counted below.
        var payment = Store(new Payment { ProjectUUID = project.UUID, VariableSymbol = "268001", Date = DateTime.Today.AddDays(-30), PurgeDate = DateTime.Today.AddDays(-16) });
        Store(new Payment { ProjectUUID = StoreProjectWithAddress("NoMail", null).UUID, VariableSymbol = "268002", PurgeDate = DateTime.Today.AddDays(-16) });
        var sixDaysAgo = DateTime.Today.AddDays(-6).ToString("dd.MM.yyyy");

        // The first check sends the first reminder and logs it with today's date. Another check on
        // the same day finds nothing to send.
        Assert.Equal(1, await service.CheckUnpayed());
        Assert.StartsWith("UpominkaI: 268001 datum: " + DateTime.Today.ToString("dd.MM.yyyy"), Find<Payment>(payment.UUID).SendedInvoices);
        Assert.Equal(0, await service.CheckUnpayed());
        // Backdating the logged first reminder by six days lets the next check send the second
        // reminder.
        payment.SendedInvoices = $"UpominkaI: 268001 datum: {sixDaysAgo} to: client@example.com";
        Store(payment);
        Assert.Equal(1, await service.CheckUnpayed());
        Assert.Contains(", UpominkaII: 268001 datum: ", Find<Payment>(payment.UUID).SendedInvoices);
        Assert.Equal(0, await service.CheckUnpayed());
        // Once both reminders are backdated, the third check marks the payment Overdue and mails
        // ReminderAdminEmail instead of the client.
        payment.SendedInvoices += $", UpominkaII: 268001 datum: {sixDaysAgo} to: client@example.com";
        Store(payment);
        Assert.Equal(1, await service.CheckUnpayed());
        Assert.True(Find<Payment>(payment.UUID).Overdue);
        Assert.Equal(0, await service.CheckUnpayed());
        Assert.Equal(["client@example.com", "client@example.com", InvoiceService.ReminderAdminEmail], Outbox().Select(m => m.To.Mailboxes.Single().Address));
    }

    [Fact]
    public async Task Print_model_loads_the_payment_and_draws_its_qr_payment()
    {
        await using var host = await TestHost.StartAsync();
        var project = StoreProjectWithAddress("Web", "client@example.com");
        var payment = Store(new Payment { ProjectUUID = project.UUID, VariableSymbol = "268001", Amount = 1210 });
        var model = new PrintPaymentModel { PreviewUUID = payment.UUID };

        // PreparePreview is called with null arguments and loads the payment named by PreviewUUID,
        // together with its project and invoice address.
        model.PreparePreview(null!, null!);

        Assert.Equal("Web s.r.o.", model.Payment.Project.InvoiceAddress.Name);
        // The expected image is made by calling QRService directly with the payment's amount, its
        // symbol, CZK and 4 pixels per module, so the model must pass the same parameters.
        var expected = new QRService().GenerateBasicQRPayment(new QRParams("CZ6500000000001234567890", 1210m, "CZK") { VariableSymbol = "268001", PixelPerModule = 4 }, true);
        Assert.Equal(expected, model.GetQrCode());
        // An unknown UUID leaves Payment null rather than throwing.
        model.PreviewUUID = "missing";
        model.PreparePreview(null!, null!);
        Assert.Null(model.Payment);
    }
}
