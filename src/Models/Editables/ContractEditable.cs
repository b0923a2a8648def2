/*
 * Defines the edit form for Contract records, with a dialog title that changes between create and
 * edit. In DirectSql mode it adds a required lookup to the parent project and, for an existing
 * contract, nested calendar (TaskProcessing) and Payment editors. Their rows are filtered by
 * ContractUUID, and newly created rows inherit the contract's UUID and its parent project UUID.
 * The same mode guards deletion, refusing it while payments or task processings still point at the
 * contract.
 */
using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Contents;
using Elvavex.ProjectsLib;
using Elvavex.Web.Services.Editable;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public class ContractEditable : ProjectsEditableBase<Contract>
    {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {             
            // The project lookup appears only in DirectSql mode, so in other modes ParentUUID
            // cannot be edited from this form.
            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                yield return Field(c => c.ParentUUID).WithTitle("Projekt").WithLookupEditor<Project>(o =>
                {
                    o.RepositoryName = "projects";
                    // AllowNull false makes choosing a project mandatory; lookup rows come from
                    // the projects repository and are shown by their Name column.
                    o.AllowNull = false;
                    o.LookupFields = new string[] { "Name" };
                    return o;
                });
            }

            yield return Field(c => c.Description).WithGrid(1, GridFieldType.Text).WithTitle("Popis");
            // The enum is picked from a dictionary-style list and may be left empty; the grid
            // column renders ContractType as text.
            yield return Field(c => c.Type).WithEnumEditor<ContractType>(o =>
            {
                o.AllowNull = true;
                o.EnumSelectType = EnumSelectType.Dictionary;
                return o;
            }).WithGrid(2, GridFieldType.Text).WithGridTemplate<Contract>(it => it.ContractType.ToString()).WithTitle("Typ zakázky");
            yield return Field(c => c.DateFrom).WithGrid(3, GridFieldType.Text).WithTitle("Od").WithEditor(EditFieldType.Date);
            yield return Field(c => c.DateTo).WithGrid(4, GridFieldType.Text).WithTitle("Do").WithEditor(EditFieldType.Date);
            // Billing period is entered as a plain number, counted in months per its Czech label.
            yield return Field(c => c.BillingPeriod).WithTitle("Fakturační období (měsíce)").WithEditor(EditFieldType.Number);
            yield return Field(c => c.Price).WithGrid(5, GridFieldType.Text).WithTitle("Cena").WithEditor(EditFieldType.Currency);
            // The long contract text sits without a label in its own Popis group, apart from the
            // short Description at the top.
            yield return Field(c => c.Text).WithEditor(EditFieldType.Memo).WithoutLabel().WithGroup("Popis");

            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                if (context.Target is Contract content)
                {
                    yield return Field(c => c.TaskProcessings).WithGroup("Kalendář").WithMultiObjectEditor<TaskProcessing>(o =>
                    {
                        o.OnGetFields = (e) => e.GetFields(context).Where(it => it.Name != "ContractUUID");
                        // A new calendar entry gets the contract's project as ProjectUUID, the
                        // contract's UUID, the TaskProcessings folder and the current local time
                        // as its date, so the user fills only the remaining fields.
                        o.OnNewItem = (e, a) => { a.ProjectUUID = content.ParentUUID; a.ContractUUID = content.UUID; a.FolderName = "TaskProcessings";  a.Date = System.DateTime.Now; return a; };
                        o.OnGetData = (e) => getGridData<TaskProcessing>(@"ContractUUID == """ + content.UUID + @"""", "Date", false);
                    });
                    yield return Field(c => c.Payments).WithGroup("Platby").WithMultiObjectEditor<Payment>(o =>
                    {
                        // Unlike the calendar editor, payment fields come from ListFields rather
                        // than GetFields, with ContractUUID removed because OnNewItem sets it.
                        o.OnGetFields = (e) => e.ListFields(context).Where(it => it.Name != "ContractUUID");
                        o.OnNewItem = (e, a) => { a.ProjectUUID = content.ParentUUID; a.ContractUUID = content.UUID; a.FolderName = "Payments";  return a; };
                        o.OnGetData = (e) => getGridData<Payment>(@"ContractUUID == """ + content.UUID + @"""", "Date", false);
                    });
                }
            }
        }

        public override EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions()
            {
                EditTitle = context.ForCreate ? "Vytvořit zakázku" : "Upravit zakázku",
                AllowDelete = true,
                AllowPopupCreate = true,
                AllowPopupEdit = true,
                AllowAutosave = false
            };
        }

        public override void RefreshTarget(EditableContext context)
        {
            if (context.Target != null)
            {
                var o = (Contract)context.Target;
                if (context.ForCreate && o.IsDummy)
                {
                }
                else
                {

                }
            }

            return;
        }

        public override Task OnEvent(EditableEventArgs e)
        {           
            switch (e.EventType)
            {
                case EditableEventType.BeforeDelete:
                    var contract = e.Context.GetTarget<Contract>();
                    if (contract != null)
                    {
                        if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
                        {
                            using (RepositoryDbContext db = RepositoryDbContext.Create(contract.Repository))
                            {
                                // Payments are checked first, so a contract with both payments and
                                // task processings reports payments; either exception cancels the
                                // delete before base.OnEvent runs.
                                if (db.Set<Payment>().Any(it => it.ContractUUID == contract.UUID))
                                {
                                    throw new System.Exception($"Nelze smazat zakázku {contract.Description} ({contract.UUID}), protože obsahuje platby.");
                                }
                                if (db.Set<TaskProcessing>().Any(it => it.ContractUUID == contract.UUID))
                                {
                                    throw new System.Exception($"Nelze smazat zakázku {contract.Description} ({contract.UUID}), protože obsahuje zpracování úkolů.");
                                }
                            }
                        }
                    }
                    break;
            }

            return base.OnEvent(e);
        }
    }
}
