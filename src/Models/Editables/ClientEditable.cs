/*
 * Defines the edit form for Client records: a title shown in the grid, a description memo, and,
 * when the target is a Client, nested editors for its projects and addresses. Child grids are
 * filtered by ParentUUID equal to the client's UUID, and new children get that UUID stamped in, so
 * the link field is hidden from their forms. In DirectSql mode, deletion is refused while any
 * project or address still points at the client.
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
    public class ClientEditable : ProjectsEditableBase<Client>
    {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        { 
            yield return Field(c => c.Title).WithTitle("Název").WithGrid(1, GridFieldType.Text);
            yield return Field(c => c.Description).WithEditor(EditFieldType.Memo).WithoutGrid().WithTitle("Popis");

            // The nested editors need the client's UUID, so when the target is not a Client only
            // the two basic fields are yielded.
            if (context.Target is Client content)
            {            
                yield return Field(c => c.Projects).WithGroup("Projekty").WithMultiObjectEditor<Project>(o =>
                {
                    // Hides ParentUUID from the project form because OnNewItem below fills it from
                    // the client.
                    o.OnGetFields = (e) =>  e.GetFields(context).Where(it => it.Name != "ParentUUID");
                    o.OnNewItem = (e, a) => { a.ParentUUID = content.UUID; return a; };                             
                    o.OnGetData = (e) => getGridData<Project>(@"ParentUUID == """ + content.UUID + @"""", "Name", true);
                });

                yield return Field(c => c.Addresses).WithGroup("Adresy").WithMultiObjectEditor<Address>(o =>
                {
                    o.OnGetFields = (e) => e.GetFields(context).Where(it => it.Name != "ParentUUID");
                    o.OnNewItem = (e, a) => { a.ParentUUID = content.UUID; return a; };
                    o.OnGetData = (e) => getGridData<Address>(@"ParentUUID == """ + content.UUID + @"""" , "Name", true);
                });
            }
        }

        public override EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions()
            {
                AllowPopupCreate = true,
                AllowPopupEdit = true,
                AllowDelete = true,
                AllowAutosave = ProjectsLibHelper.AutoSave
            };
        }
        public override Task OnEvent(EditableEventArgs e)
        {           
            switch(e.EventType)
            {
                case EditableEventType.BeforeDelete:
                    var content = e.Context.GetTarget<Client>();
                    if (content != null)
                    {
                        // The child check runs only in DirectSql mode; in other modes deletion
                        // passes straight to the base handler without it.
                        if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
                        {
                            using (RepositoryDbContext db = RepositoryDbContext.Create(content.Repository))
                            {
                                if (db.Set<Project>().Any(it => it.ParentUUID == content.UUID))
                                {
                                    // Throwing aborts the delete; the Czech message names the
                                    // client and says it still has projects, and the address check
                                    // below is not reached.
                                    throw new System.Exception($"Nelze smazat klienta {content.Title} ({content.UUID}), protože obsahuje projekty.");
                                }

                                if (db.Set<Address>().Any(it => it.ParentUUID == content.UUID))
                                {
                                    throw new System.Exception($"Nelze smazat klienta {content.Title} ({content.UUID}), protože obsahuje adresy.");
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
