// Stand-in for the host CMS's editable framework: the field descriptions, options, events and actions of
// its admin forms, as the plug-ins' editables build and read them.
using Elvavex.Contents;
using Elvavex.Web.Components.Editable;

namespace Elvavex.Web
{
    public enum ModalButtonType { None, Ok, Cancel, Delete }
}

namespace Elvavex.Web.Models
{
    public enum GridFieldType { Text, Not_editable }

    public enum EditFieldType { Text, Memo, Textarea, Html, Date, DatePicker, Number, Currency, Lookup, Enum, MultiObject, Wijmo_FlexGrid, Wijmo_Html }

    public enum EnumSelectType { Select, Dictionary, Radios }

    public enum EditableEventType { BeforeDelete, Delete, DbDelete, DbUpdate, Saved }

    /// <summary>One field of a form: its editor, and its column when the grid shows it.</summary>
    public class EditableFieldInfo
    {
        public EditableFieldInfo(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }
        public string? Group { get; set; }
        public bool ShowLabel { get; set; } = true;
        public bool ShowInGrid { get; set; }
        public int GridOrder { get; set; }
        public GridFieldType GridType { get; set; }
        public string? GridWidth { get; set; }
        public bool GridSortable { get; set; } = true;
        public Func<object, object?>? GridTemplate { get; set; }
        public EditFieldType Editor { get; set; }
        /// <summary>EnumEditorOptions, a lookup's options or MultiObjectEditorOptions, by Editor.</summary>
        public object? EditorOptions { get; set; }
        /// <summary>The message with which a save is refused while the field is empty.</summary>
        public string? NotNullMessage { get; set; }

        public object? GetValue(object target) => target.GetType().GetProperty(Name)?.GetValue(target);

        /// <summary>The text of the field's grid cell for one row.</summary>
        public string? GetGridText(object target) => (GridTemplate != null ? GridTemplate(target) : GetValue(target))?.ToString();
    }

    public class EditableFieldInfo<T> : EditableFieldInfo
    {
        public EditableFieldInfo(string name) : base(name) { }

        public EditableFieldInfo<T> WithEnumEditor<E>(Func<EnumEditorOptions, EnumEditorOptions>? setup = null) where E : struct, Enum
        {
            var options = new EnumEditorOptions { EnumType = typeof(E) };
            Editor = EditFieldType.Enum;
            EditorOptions = setup != null ? setup(options) : options;
            return this;
        }
    }

    public class EnumEditorOptions
    {
        public Type EnumType { get; set; } = null!;
        public bool AllowNull { get; set; }
        public EnumSelectType EnumSelectType { get; set; }
    }

    /// <summary>A grid of related rows inside a form, edited through the rows' own editable.</summary>
    public class MultiObjectEditorOptions<C> where C : ContentBase
    {
        public ContentEditable<C> Editable { get; } = ContentEditable<C>.Create();
        public Func<ContentEditable<C>, IEnumerable<EditableFieldInfo>>? OnGetFields { get; set; }
        public Func<ContentEditable<C>, C, C>? OnNewItem { get; set; }
        public Func<ContentEditable<C>, Task<IEnumerable<C>>>? OnGetData { get; set; }
    }

    public class EditableContext
    {
        public ContentBase? Target { get; set; }
        public bool ForCreate { get; set; }
        public ModalButtonType ModalResult { get; set; }

        public T? GetTarget<T>() where T : class => Target as T;
    }

    public class EditableOptions
    {
        public string? EditTitle { get; set; }
        public bool AllowDelete { get; set; } = true;
        public bool AllowPopupCreate { get; set; }
        public bool AllowPopupEdit { get; set; }
        public bool AllowAutosave { get; set; }
        public string DeleteConfirm { get; set; } = "Opravdu smazat záznam?";
        public Func<EditableContext, string?>? OnGetDeleteConfirm { get; set; }
    }

    public class EditableEventArgs
    {
        public EditableEventType EventType { get; set; }
        public EditableContext Context { get; set; } = null!;
    }

    public interface IEditableAction
    {
        string Title { get; }
    }
}

namespace Elvavex.Web.Services.Editable
{
    public class EditableLinkAction : Elvavex.Web.Models.IEditableAction
    {
        public string Title { get; set; } = null!;
        public string Url { get; set; } = null!;
        public string? Target { get; set; }
    }
}
