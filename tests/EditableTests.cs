/*
 * Exercises the projects library's editable forms, each test against a fresh TestHost, with
 * records put in through Store. Tests take a form's fields and pull a grid's or lookup's options
 * out of one named field with Options. They then check which fields show, how OnNewItem links a
 * new row to the record being edited, and how grid rows are filtered and sorted. They also check
 * which related records make Delete throw, with a Czech message naming them.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Models.Editables;
using Elvavex.Web.Components.Editable.LookupProvider;
using Elvavex.Web.Models;
using Elvavex.Web.Services.Editable;
using static Elvavex.ProjectsLib.Tests.TestHost;

namespace Elvavex.ProjectsLib.Tests;

public class EditableTests
{
    /// <summary>
    /// Single throws when no field, or more than one, has the name, and the cast throws when the
    /// options are of another type, so a test fails at the lookup itself.
    /// </summary>
    private static O Options<O>(IEnumerable<EditableFieldInfo> fields, string name) => (O)fields.Single(f => f.Name == name).EditorOptions!;

    [Fact]
    public async Task Client_form_lists_its_projects_and_addresses_and_refuses_delete_while_it_has_them()
    {
        await using var host = await TestHost.StartAsync();
        var client = Store(new Client { Title = "Acme" });
        var context = new EditableContext { Target = client };
        var fields = new ClientEditable().GetFields(context).ToList();
        Assert.Equal(new[] { "Title", "Description", "Projects", "Addresses" }, fields.Select(f => f.Name));

        var projects = Options<MultiObjectEditorOptions<Project>>(fields, "Projects");
        Assert.IsType<ProjectEditable>(projects.Editable);
        // A project in the client's grid has no ParentUUID field. OnNewItem links the new project
        // to the client, so after Save it is listed, while Cizí, under another parent, is not.
        Assert.DoesNotContain(projects.OnGetFields!(projects.Editable), f => f.Name == "ParentUUID");
        var project = projects.OnNewItem!(projects.Editable, new Project { Name = "Web" });
        await projects.Editable.Save(new EditableContext { Target = project });
        var addresses = Options<MultiObjectEditorOptions<Address>>(fields, "Addresses");
        Store(addresses.OnNewItem!(addresses.Editable, new Address { Name = "Sídlo" }));
        Store(new Project { Name = "Cizí", ParentUUID = "other" });
        Assert.Equal(new[] { "Web" }, (await projects.OnGetData!(projects.Editable)).Select(p => p.Name));
        Assert.Equal(new[] { "Sídlo" }, (await addresses.OnGetData!(addresses.Editable)).Select(a => a.Name));

        // The client still has the project and the address added above, so Delete throws a plain
        // Exception instead of removing it.
        var error = await Assert.ThrowsAsync<Exception>(() => new ClientEditable().Delete(context));
        Assert.Contains("obsahuje projekty", error.Message);
    }

    [Fact]
    public async Task Project_form_requires_name_and_client_and_shows_its_related_grids()
    {
        await using var host = await TestHost.StartAsync();
        // The rate set on the options is what a new Time takes, together with a total of 1 and the
        // current time.
        host.Get<Microsoft.Extensions.Options.IOptions<TimeProcessingOptions>>().Value.Rate = 850;
        var editable = new ProjectEditable();
        var project = new Project { Name = "Web", IsDummy = true };
        // Saving a new project without ParentUUID fails with a Czech message saying the project's
        // client is required.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => editable.Save(new EditableContext { Target = project, ForCreate = true }));
        Assert.Equal("Klient u projektu je povinný", error.Message);

        var acme = Store(new Client { Title = "Acme" });
        Store(new Client { Title = "Beta" });
        project.ParentUUID = acme.UUID;
        await editable.Save(new EditableContext { Target = project });
        var context = new EditableContext { Target = project };
        editable.RefreshTarget(context);
        var fields = editable.GetFields(context).ToList();
        // After RefreshTarget the ParentUUID column shows the client's title. The client lookup
        // then lists a null entry followed by both clients in title order.
        Assert.Equal("Acme", fields.Single(f => f.Name == "ParentUUID").GetGridText(context.Target!));
        var clients = Options<ProjectsLookupOptions<Client>>(fields, "ParentUUID");
        Assert.Equal(new[] { null, "Acme", "Beta" }, (await clients.GetData("")).Cast<Client?>().Select(c => c?.Title));
        Assert.Equal("Acme", await clients.GetSelectedText(acme.UUID));

        var times = Options<MultiObjectEditorOptions<Time>>(fields, "Times");
        var time = times.OnNewItem!(times.Editable, new Time());
        Assert.Equal((project.UUID, 1m, 850m), (time.ProjectUUID, time.TotalTime!.Value, time.Rate!.Value));
        Assert.True(DateTime.Now - time.Date < TimeSpan.FromMinutes(1));
        Store(time);
        // The older Time is stored second yet still comes after the new one, so times are listed
        // newest first. The hostings below sort by domain name ascending, while payments and
        // contracts come newest first by Date and DateFrom.
        Store(new Time { ProjectUUID = project.UUID, Date = DateTime.Now.AddDays(-3) });
        Assert.Equal(time.UUID, (await times.OnGetData!(times.Editable)).First().UUID);

        var hostings = Options<MultiObjectEditorOptions<Hosting>>(fields, "Hostings");
        Store(hostings.OnNewItem!(hostings.Editable, new Hosting { DomainName = "b.cz" }));
        Store(hostings.OnNewItem!(hostings.Editable, new Hosting { DomainName = "a.cz" }));
        Assert.Equal(new[] { "a.cz", "b.cz" }, (await hostings.OnGetData!(hostings.Editable)).Select(h => h.DomainName));

        var payments = Options<MultiObjectEditorOptions<Payment>>(fields, "Payments");
        Store(payments.OnNewItem!(payments.Editable, new Payment { VariableSymbol = "1", Date = DateTime.Today.AddDays(-9) }));
        Store(payments.OnNewItem!(payments.Editable, new Payment { VariableSymbol = "2", Date = DateTime.Today }));
        Assert.Equal(new[] { "2", "1" }, (await payments.OnGetData!(payments.Editable)).Select(p => p.VariableSymbol));

        var contracts = Options<MultiObjectEditorOptions<Contract>>(fields, "Contracts");
        Store(contracts.OnNewItem!(contracts.Editable, new Contract { Description = "old", DateFrom = new DateTime(2020, 1, 1) }));
        Store(contracts.OnNewItem!(contracts.Editable, new Contract { Description = "new", DateFrom = new DateTime(2024, 1, 1) }));
        Assert.Equal(new[] { "new", "old" }, (await contracts.OnGetData!(contracts.Editable)).Select(c => c.Description));

        Store(new Address { Name = "Sídlo", Street = "Dlouhá 1", City = "Praha", ParentUUID = acme.UUID });
        Store(new Address { Name = "Cizí", ParentUUID = "other" });
        // The invoice address lookup lists only addresses of the project's client. Its selected
        // text joins Name, Street and City with spaces.
        var addresses = Options<ProjectsLookupOptions<Address>>(fields, "InvoiceAddressUUID");
        var address = Assert.Single((await addresses.GetData("")).Cast<Address>());
        Assert.Equal("Sídlo Dlouhá 1 Praha", await addresses.GetSelectedText(address.UUID));
    }

    [Fact]
    public async Task Project_delete_is_refused_while_anything_points_to_it_in_order()
    {
        await using var host = await TestHost.StartAsync();
        var project = Store(new Project { Name = "Web" });
        // Each pass expects Delete to fail, records the message, then removes one related record.
        // The messages therefore show the order of the checks: Contract, Time, Hosting, Payment,
        // then TaskProcessing.
        ContentBase[] related =
        [
            Store(new Contract { ParentUUID = project.UUID }), Store(new Time { ProjectUUID = project.UUID }),
            Store(new Hosting { ParentUUID = project.UUID }), Store(new Payment { ProjectUUID = project.UUID }),
            Store(new TaskProcessing { ProjectUUID = project.UUID }),
        ];
        var messages = new List<string>();
        foreach (var item in related)
        {
            messages.Add((await Assert.ThrowsAsync<Exception>(() => new ProjectEditable().Delete(new EditableContext { Target = project }))).Message);
            using var db = RepositoryDbContext.Create("projects");
            db.Remove(item);
            db.SaveChanges();
        }
        Assert.Equal(new[] { "zakázky.", "časy.", "hostings.", "platby.", "časy kalendáře." }, messages.Select(m => m.Split("obsahuje ")[1]));
        var context = new EditableContext { Target = project };
        await new ProjectEditable().Delete(context);
        // Once the project is deleted, refreshing it throws an Exception whose message contains
        // SELECT. A dummy project refreshed for create keeps the very same instance.
        Assert.Contains("SELECT", Assert.Throws<Exception>(() => new ProjectEditable().RefreshTarget(new EditableContext { Target = project })).Message);
        var dummy = new Project { IsDummy = true };
        var create = new EditableContext { Target = dummy, ForCreate = true };
        new ProjectEditable().RefreshTarget(create);
        Assert.Same(dummy, create.Target);
    }

    [Fact]
    public async Task Contract_form_shows_its_type_by_name_and_grids_and_refuses_delete_while_it_has_payments_or_tasks()
    {
        await using var host = await TestHost.StartAsync();
        var contract = Store(new Contract { ParentUUID = "project", FolderName = "Contracts", Type = 10, Description = "Údržba" });
        var context = new EditableContext { Target = contract };
        var fields = new ContractEditable().GetFields(context).ToList();
        Assert.Equal("Recurring", fields.Single(f => f.Name == "Type").GetGridText(contract));
        var tasks = Options<MultiObjectEditorOptions<TaskProcessing>>(fields, "TaskProcessings");
        // A task made from the contract grid takes its ProjectUUID from the contract's ParentUUID,
        // plus the contract's UUID and the folder TaskProcessings. A payment made there gets the
        // same two links and has no ContractUUID field.
        var task = Store(tasks.OnNewItem!(tasks.Editable, new TaskProcessing()));
        Assert.Equal(("project", contract.UUID, "TaskProcessings"), (task.ProjectUUID, task.ContractUUID, task.FolderName));
        var payments = Options<MultiObjectEditorOptions<Payment>>(fields, "Payments");
        Assert.DoesNotContain(payments.OnGetFields!(payments.Editable), f => f.Name == "ContractUUID");
        var payment = Store(payments.OnNewItem!(payments.Editable, new Payment()));
        Assert.Equal(("project", contract.UUID), (payment.ProjectUUID, payment.ContractUUID));
        Assert.Equal(task.UUID, Assert.Single(await tasks.OnGetData!(tasks.Editable)).UUID);

        // Delete refuses first because of the payment and, once the payment is gone, because of
        // the task, so payments are checked before tasks.
        var error = await Assert.ThrowsAsync<Exception>(() => new ContractEditable().Delete(context));
        Assert.Contains("obsahuje platby", error.Message);
        await new PaymentEditable().Delete(new EditableContext { Target = payment });
        error = await Assert.ThrowsAsync<Exception>(() => new ContractEditable().Delete(context));
        Assert.Contains("obsahuje zpracování úkolů", error.Message);
    }

    [Fact]
    public async Task Payment_form_limits_contracts_to_its_project_and_refuses_delete_while_it_has_times()
    {
        await using var host = await TestHost.StartAsync();
        Store(new Contract { ParentUUID = "a", Description = "A" });
        Store(new Contract { ParentUUID = "b", Description = "B" });
        var payment = Store(new Payment { ProjectUUID = "a", InvoicedBy = 10 });
        var context = new EditableContext { Target = payment };
        var editable = new PaymentEditable();
        var fields = editable.GetFields(context).ToList();
        // The contract lookup reads the payment's ProjectUUID each time GetData runs. Changing it
        // from a to b therefore switches the listed contract from A to B without fetching the
        // fields again.
        var contracts = Options<ContentLookupOptions<Contract>>(fields, "ContractUUID");
        Assert.Equal(new[] { null, "A" }, (await contracts.GetData("")).Cast<Contract?>().Select(c => c?.Description));
        payment.ProjectUUID = "b";
        Assert.Equal("B", (await contracts.GetData("")).Cast<Contract?>().Last()!.Description);
        Assert.Equal("Bramerio", fields.Single(f => f.Name == "InvoicedBy").GetGridText(payment));
        // The payment form's only custom action is a link to its print-invoice page, ending with
        // the payment's UUID.
        var link = Assert.IsType<EditableLinkAction>(Assert.Single(editable.GetCustomActions(context)));
        Assert.Equal("/admin/page/print-invoice/" + payment.UUID, link.Url);

        var times = Options<MultiObjectEditorOptions<Time>>(fields, "Times");
        // The new Time takes the payment's current project b, the payment link and the Times
        // folder. Its Price is 1.5 × 1000 = 1500.
        var time = Store(times.OnNewItem!(times.Editable, new Time { TotalTime = 1.5m, Rate = 1000 }));
        Assert.Equal(("b", payment.UUID, "Times", 1500m), (time.ProjectUUID, time.PaymentUUID, time.FolderName, time.Price));
        Assert.Contains("obsahuje časy", (await Assert.ThrowsAsync<Exception>(() => editable.Delete(context))).Message);
        // Refreshing a payment that was never stored throws, with SELECT in the message.
        Assert.Contains("SELECT", Assert.Throws<Exception>(() => editable.RefreshTarget(new EditableContext { Target = new Payment() })).Message);
    }

    [Fact]
    public async Task Hosting_time_task_and_address_forms_show_their_fields_and_lookups()
    {
        await using var host = await TestHost.StartAsync();
        var project = Store(new Project { Name = "Web" });
        Store(new Contract { ParentUUID = project.UUID, Description = "Údržba" });
        Store(new Contract { ParentUUID = "other", Description = "Cizí" });
        var hosting = new Hosting { Type = 50, Path = "ftp://ftp.web.cz", PathUser = "u", PathPassword = "p", RemoteDBConnection = "server=db.cz;uid=dbu;pwd=dbp" };
        var fields = new HostingEditable().GetFields(new EditableContext { Target = hosting }).ToList();
        // Type 50 shows as Forpsi, and FtpString puts PathUser and PathPassword into the Path URL
        // as u:p@. The server, user and password come from the server, uid and pwd keys of
        // RemoteDBConnection.
        Assert.Equal("Forpsi", fields.Single(f => f.Name == "Type").GetGridText(hosting));
        Assert.Equal("ftp://u:p@ftp.web.cz", fields.Single(f => f.Name == "FtpString").GetValue(hosting));
        Assert.Equal(("db.cz", "dbu", "dbp"), (hosting.GetDbServer(), hosting.GetDbUser(), hosting.GetDbPassword()));
        // Without those keys the server falls back to DomainName, and the user and password to
        // PathUser and PathPassword.
        var bare = new Hosting { DomainName = "web.cz", PathUser = "u", PathPassword = "p", RemoteDBConnection = "database=web" };
        Assert.Equal(("web.cz", "u", "p"), (bare.GetDbServer(), bare.GetDbUser(), bare.GetDbPassword()));
        // The admin URL carries the hosting's UUID and a hash; the hash's value is not checked.
        Assert.StartsWith("https://projects.devhost.example/projects/admin-login?hostingId=" + hosting.UUID + "&hash=", hosting.GetProjectsAdminUrl());
        Assert.False(new HostingEditable().GetOptions(new EditableContext()).AllowDelete);
        Assert.False(new AddressEditable().GetOptions(new EditableContext()).AllowDelete);
        Assert.Contains(new AddressEditable().GetFields(new EditableContext()), f => f.Name == "CompanyId");

        var projects = Options<ProjectsLookupOptions<Project>>(new TimeEditable().GetFields(new EditableContext()), "ProjectUUID");
        // Searching "we" finds Web, so the project lookup ignores case.
        Assert.Equal("Web", Assert.Single((await projects.GetData("we")).Cast<Project>()).Name);
        var task = new TaskProcessing();
        var contracts = Options<ProjectsLookupOptions<Contract>>(new TaskProcessingEditables().GetFields(new EditableContext { Target = task }), "ContractUUID");
        // With no ProjectUUID the task's contract lookup gives only the null entry. Once it is
        // set, the lookup lists that project's contract and not the one under another parent.
        Assert.Equal(new string?[] { null }, (await contracts.GetData("")).Cast<Contract?>().Select(c => c?.Description));
        task.ProjectUUID = project.UUID;
        Assert.Equal(new[] { null, "Údržba" }, (await contracts.GetData("")).Cast<Contract?>().Select(c => c?.Description));
    }
}
