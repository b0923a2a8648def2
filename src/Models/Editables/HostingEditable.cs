/*
 * Defines how a Hosting record is edited and listed. It yields the fields for the domain, the
 * parent project, the hosting type, FTP access and the database and hosting admin logins. The form
 * options allow popup create and edit but turn off delete and autosave.
 */
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using Elvavex.Web.Models;
using static Elvavex.Helpers.EditableHelpers;

namespace Elvavex.ProjectsLib.Models.Editables;

public class HostingEditable : ProjectsEditableBase<Hosting>
{
    public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
    {
        yield return Field(it => it.DomainName).WithGrid(1, GridFieldType.Not_editable).WithTitle("Doména");
        // The parent project is required because AllowNull is false. It is picked from the
        // "projects" repository and shown by its Name.
        yield return Field(it => it.ParentUUID).WithTitle("Projekt").WithProjectsLookupEditor<Project>(o =>
        {
            o.RepositoryName = "projects"; o.AllowNull = false; o.LookupFields = ["Name"];
            return o;
        });
        // The grid cell for this column renders the HostingType property as text, while the editor
        // is a HostingType enum editor bound to Type.
        yield return Field(it => it.Type).WithEnumEditor<HostingType>().WithGrid(2, GridFieldType.Not_editable)
          .WithTitle("Typ hostingu").WithGridTemplate(it => it.HostingType.ToString());
        
        yield return Field(it => it.FtpString).WithTitle("Ftp").WithEditor(EditFieldType.Textarea);
        
        yield return Field(it => it.Path).WithTitle("Ftp cesta");
        yield return Field(it => it.PathUser).WithTitle("Uživatel ftp");
        yield return Field(it => it.PathPassword).WithTitle("Heslo ftp");
        
        yield return Field(it => it.DBName).WithTitle("Název databáze");
        yield return Field(it => it.RemoteDBConnection).WithTitle("Connection string");
        yield return Field(it => it.AdminUser).WithTitle("Uživatel hostingu");
        yield return Field(it => it.AdminPassword).WithTitle("Heslo hostingu");
    }
    public override EditableOptions GetOptions(EditableContext context)
    {
        // Hosting records cannot be deleted from this editor, and changes are only kept when
        // explicitly saved because autosave is off.
        return new EditableOptions() { AllowDelete = false, AllowPopupCreate = true, AllowPopupEdit = true, AllowAutosave = false };
    }

}
