/*
 * Configures the editor for payments by adjusting the fields from the base class and adding an
 * invoice print link. Project and contract are optional lookups, and the contract choices depend
 * on the payment's project. In DirectSql mode, a payment that already exists as the target gains a
 * nested editor for its Time entries. In that mode, RefreshTarget reloads the payment from the
 * database, and OnEvent blocks deleting a payment while any Time entry points to it.
 */
using System.ComponentModel;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Web.Services.Editable;
using static Elvavex.Helpers.EditableHelpers;

namespace Elvavex.ProjectsLib.Models.Editables;

public class PaymentEditable : ProjectsEditableBase<Payment>
{
    public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
    {
        // The base fields are copied into a list so that entries can be adjusted in place with
        // GetField and extra fields can be appended.
        var fields = base.GetFields(context).ToList();

        fields.GetField<Payment>(it => it.ProjectUUID).WithLookupEditor<Project>(o =>
        {
            o.RepositoryName = "projects"; o.AllowNull = true; o.LookupFields = ["Name"];
            return o;
        });
        fields.GetField<Payment>(it => it.ContractUUID).WithLookupEditor<Contract>(o =>
        {
            // Contracts are shown by Description rather than Name.
            o.RepositoryName = "projects"; o.AllowNull = true; o.LookupFields = ["Description"];
            o.OnFilter = e =>
            {
                // The contract list is filtered by the project currently set on the payment; with
                // no project, projectUUID is null and the filter compares against null.
                var projectUUID = context.GetTarget<Payment>()?.ProjectUUID;
                return e.Where(it => it.ParentUUID == projectUUID);
            };
            return o;
        });
        // These columns are shown in the grid but cannot be edited there.
        fields.GetField<Payment>(it => it.Date).WithGrid(1, GridFieldType.Not_editable);
        fields.GetField<Payment>(it => it.VariableSymbol).WithGrid(1, GridFieldType.Not_editable);
        fields.GetField<Payment>(it => it.Amount).WithGrid(1, GridFieldType.Not_editable);
        fields.GetField<Payment>(it => it.PayDate).WithGrid(1, GridFieldType.Not_editable);
        fields.GetField<Payment>(it => it.PurgeDate).WithGrid(1, GridFieldType.Not_editable);
        fields.GetField<Payment>(it => it.InvoiceNumber).WithGrid(1, GridFieldType.Not_editable);
        // InvoicedBy is edited as radio buttons and may stay empty. The grid shows the text of
        // InvoicedByPerson instead of the raw value.
        fields.GetField<Payment>(it => it.InvoicedBy).WithTitle("Fakturuje").WithGrid(1, GridFieldType.Not_editable, null, false).WithGridTemplate(it => it.InvoicedByPerson.ToString()).WithEnumEditor<InvoicedByEnum>(o =>
        {
            o.AllowNull = true; o.EnumSelectType = EnumSelectType.Radios;
            return o;
        });
        // The Times field exists only in DirectSql mode and only when the target is a Payment,
        // because new items need the payment's UUID and ProjectUUID.
        if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
        {
            if (context.Target is Payment content)
            {
                fields.Add(Field(it => it.Times).WithGroup("Časy").WithMultiObjectEditor<Time>(o =>
                {
                    // PaymentUUID is hidden in the nested form because OnNewItem fills it in.
                    o.OnGetFields = it => it.GetFields(context).Where(it => it.Name != "PaymentUUID");
                    // A new Time entry inherits the payment's project and UUID, goes into the
                    // "Times" folder and is stamped with the current local time.
                    o.OnNewItem = (c, e) =>
                    {
                        e.ProjectUUID = content.ProjectUUID;
                        e.PaymentUUID = content.UUID;
                        e.FolderName = "Times";
                        e.Date = DateTime.Now;
                        return e;
                    };
                    o.OnGetData = async e =>
                     {
                         // The filter expression is built by string concatenation from the payment
                         // UUID, so only times of this payment are loaded, ordered by Date.
                         return await getGridData<Time>("PaymentUUID == \"" + content.UUID + "\"", "Date", false);
                     };
                }));
            }
        }
        return fields;
    }
    public override EditableOptions GetOptions(EditableContext context)
    {
        return new EditableOptions() { AllowAutosave = false, AllowPopupCreate = true, AllowPopupEdit = true };
    }
    public override IEnumerable<IEditableAction> GetCustomActions(EditableContext context)
    {
        if (context.Target is not Payment content) yield break;
        // Opens the invoice print page for this payment in a window named "invoice".
        yield return new EditableLinkAction { Title = "Tisk faktury", Url = "/admin/page/print-invoice/" + content.UUID, Target = "invoice" };
    }
    public override void RefreshTarget(EditableContext context)
    {
        if (context.Target == null) return;
        var content = (Payment)context.Target;
        // A placeholder payment created for a new record has no database row yet, so it is not
        // reloaded.
        if (context.ForCreate && content.IsDummy) return;
        if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
        {
            using (var db = RepositoryDbContext.Create(content.Repository))
            {
                var q = db.Set<Payment>().Where(it => it.UUID == content.UUID);
                // Checking with Any first means a missing row fails with the generated SQL in the
                // message instead of leaving a null target.
                if (!q.Any()) throw new Exception("Nenalezena platba " + content.UUID + " sql: " + q.GetSql());
                content = q.FirstOrDefault();
                // The freshly loaded instance replaces the target, so unsaved values on the
                // previous object are dropped.
                context.Target = content;
            }
        }
        
    }
    public override async Task OnEvent(EditableEventArgs e)
    {
        switch (e.EventType)
        {
            case EditableEventType.DbUpdate:
                break;
            case EditableEventType.DbDelete:
                var content = e.Context.GetTarget<Payment>();
                if (content != null)
                {
                    if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
                    {
                        using (var db = RepositoryDbContext.Create(content.Repository))
                        {
                            // Deletion is refused with an exception while any Time entry still
                            // references this payment. This check runs only in DirectSql mode.
                            if (db.Set<Time>().Any(it => it.PaymentUUID == content.UUID)) throw new Exception("Nelze smazat platbu " + content.UUID + ", protože obsahuje časy.");
                        }
                    }
                }
                break;
        }
        // The base handler runs after the checks for every event type. If the delete check throws,
        // it is never reached.
        await base.OnEvent(e);
    }
}
