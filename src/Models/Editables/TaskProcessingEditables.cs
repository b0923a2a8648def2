/*
 * Builds the edit form for task-processing records. Title, date and time fields are always shown,
 * and project and contract lookups are added only when editable data is reached through direct
 * SQL. The contract lookup is filtered by the project currently set on the edited record, so its
 * choices depend on the project picked first. After a save, the record is handed to the Google
 * import service to update its event.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Models;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public class TaskProcessingEditables : ProjectsEditableBase<TaskProcessing>
    {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            yield return this.Field(it => it.Title);

            yield return this.Field(it => it.Date)
                .WithEditor(EditFieldType.DatePicker);

            yield return this.Field(it => it.Time)
                .WithEditor(EditFieldType.Wijmo_FlexGrid);

            // In Api mode this block is skipped, so the form shows only the three fields above.
            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                yield return this
                    .Field(it => it.ProjectUUID)
                    .WithTitle("Projekt")
                    .WithProjectsLookupEditor<Project>(o =>
                    {
                        o.RepositoryName = "projects";
                        o.AllowNull = true;
                        o.LookupType = LookupType.Default;
                        o.LookupKey = "UUID";
                        o.LookupFields = new List<string> { "Name" };
                        o.Order = "Name";
                        o.AllowTargetEdit = true;

                        return o;
                    });

                yield return this
                    .Field(it => it.ContractUUID)
                    .WithTitle("Zakázka")
                    .WithProjectsLookupEditor<Contract>(o =>
                    {
                        o.RepositoryName = "projects";
                        o.AllowNull = true;
                        o.LookupType = LookupType.Default;
                        o.LookupKey = "UUID";
                        o.LookupFields = new List<string> { "Description" };
                        o.Order = "Description";
                        o.AllowTargetEdit = true;
                        // Reads the record being edited from the context when the contract list is
                        // filtered and keeps contracts whose ParentUUID equals its ProjectUUID. If
                        // there is no record or no project, the comparison is against null.
                        o.OnFilter = (e) =>
                        {
                            TaskProcessing instance = context.GetTarget<TaskProcessing>();
                            string? projectUUID = instance?.ProjectUUID;
                            return e.Where(it => it.ParentUUID == projectUUID);
                        };
                        return o;
                    });
            }
        }

        public override async Task OnEvent(EditableEventArgs e)
        {
            // Base handling runs first, before the save-specific update.
            await base.OnEvent(e);

            // Only Saved events trigger the Google update; other event types end after the base
            // call.
            if (e.EventType == EditableEventType.Saved)
            {
                GoogleImportService? service = Environment.GetService<GoogleImportService>();
                await service.UpdateEvent(e.Context.GetTarget<TaskProcessing>());
            }
        }
    }
}
