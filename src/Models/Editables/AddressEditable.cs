/*
 * Configures the edit form for Address records, reusing the base field list unchanged and allowing
 * popup create and edit while turning off delete and autosave.
 */
using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Contents;
using Elvavex.ProjectsLib;
using Elvavex.Web.Services.Editable;
using System.Collections.Generic;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public class AddressEditable : ProjectsEditableBase<Address>
    {
        /// <summary>
        /// Adds no fields of its own, so the form shows whatever the base class yields.
        /// </summary>
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {           
            return base.GetFields(context);
        }

        public override EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions()
            {
                AllowDelete = false,
                AllowPopupCreate = true,
                AllowPopupEdit = true,
                AllowAutosave = false
            };
        }
    }
}
