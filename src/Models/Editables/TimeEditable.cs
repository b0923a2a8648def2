/*
 * Configures the edit form for time records: a project lookup, date, total time, rate and an HTML
 * description, with autosave off and popup creation allowed.
 */
using Elvavex.Helpers;
using Elvavex.Web.Models;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public class TimeEditable : ProjectsEditableBase<Time>
    {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            yield return this.Field(it => it.ProjectUUID)
                .WithProjectsLookupEditor<Project>(o =>
                {
                    o.RepositoryName = "projects";
                    o.LookupFields = new string[] { "Name" };
                    return o;
                });

            yield return this.Field(it => it.Date)
                .WithEditor(EditFieldType.DatePicker);

            yield return this.Field(it => it.TotalTime)
                .WithEditor(EditFieldType.Wijmo_FlexGrid);

            yield return this.Field(it => it.Rate)
                .WithEditor(EditFieldType.Wijmo_FlexGrid);

            yield return this.Field(it => it.Description)
                .WithEditor(EditFieldType.Wijmo_Html);
        }

        public override EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions
            {
                AllowAutosave = false,
                AllowPopupCreate = true
            };
        }
    }
}
