/*
 * Runs the projects editables in API mode against a test host that serves the content API.
 * ProjectsApiData.ApiUrl and ProjectsLibHelper.EditableType are static, so each test sets them
 * after its host has started and puts DirectSql back before the host is disposed. One test checks
 * a form's field list, a client's project grid and its delete action; the other checks lookup
 * search, filtering and the selected text.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Models.Editables;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Models;
using static Elvavex.ProjectsLib.Tests.TestHost;

namespace Elvavex.ProjectsLib.Tests;

public class ApiModeTests : IAsyncLifetime
{
    private TestHost host = null!;

    public async Task InitializeAsync()
    {
        host = await TestHost.StartAsync(app => app.MapContentApi());
        ProjectsApiData.ApiUrl = host.Url + "/api/contents/projects/";
        ProjectsLibHelper.EditableType = EditableType.Api;
    }

    public async Task DisposeAsync()
    {
        ProjectsLibHelper.EditableType = EditableType.DirectSql;
        await host.DisposeAsync();
    }

    [Fact]
    public async Task Form_takes_fields_from_schema_grid_rows_from_api_and_deletes_through_it()
    {
        // The schema lists the stored columns in the database's order, not in the class's.
        Assert.Equal(["City", "Company", "CompanyId", "CompanyVatNumber", "Email", "Name", "Number", "ParentUUID", "Phone", "PostNumber", "Street", "Type"],
            new AddressEditable().GetFields(new EditableContext()).Select(f => f.Name));

        // The projects are stored B before A, and C belongs to another parent, so the expected
        // ["A", "B"] shows that only this client's projects come back, sorted by name.
        var client = Store(new Client { Title = "Acme" });
        Store(new Project { Name = "B", ParentUUID = client.UUID });
        Store(new Project { Name = "A", ParentUUID = client.UUID });
        Store(new Project { Name = "C", ParentUUID = "other" });
        var context = new EditableContext { Target = client };
        var editable = new ClientEditable();
        var projects = (MultiObjectEditorOptions<Project>)editable.GetFields(context).Single(f => f.Name == "Projects").EditorOptions!;
        Assert.Equal(["A", "B"], (await projects.OnGetData!(projects.Editable)).Select(p => p.Name));

        // The client form has exactly one custom action. Running it must clear the target, report
        // Delete and remove the row, which a fresh context then fails to find.
        var delete = Assert.IsType<EditableAction>(Assert.Single(editable.GetCustomActions(context)));
        await delete.Action(context);
        Assert.Null(context.Target);
        Assert.Equal(ModalButtonType.Delete, context.ModalResult);
        using var db = RepositoryDbContext.Create("projects");
        Assert.Null(db.Set<Client>().Find(client.UUID));
    }

    [Fact]
    public async Task Lookup_searches_first_field_in_any_case_and_filters_after_the_call()
    {
        var quoted = Store(new Project { Name = "Say \"Hi\" \\ Co" });
        Store(new Project { Name = "Shop" });
        Store(new Project { Name = "Shopping" });
        var lookup = new ProjectsLookupOptions<Project>
        {
            LookupFields = ["Name"], AllowNull = true, OnFilter = q => q.Where(p => p.Name != "Shopping"),
        };
        // "SHOP" matches Shop and Shopping regardless of case, OnFilter then drops Shopping, and
        // AllowNull adds the leading null entry.
        Assert.Equal([null, "Shop"], (await lookup.GetData("SHOP")).Cast<Project?>().Select(p => p?.Name));
        Assert.Equal([null, quoted.Name], (await lookup.GetData("\"hi\" \\")).Cast<Project?>().Select(p => p?.Name));
        Assert.Equal(quoted.Name, await lookup.GetSelectedText(quoted.UUID));
        Assert.Equal(lookup.NullText, await lookup.GetSelectedText("missing"));
        Assert.Equal(lookup.NullText, await lookup.GetSelectedText(""));
    }
}
