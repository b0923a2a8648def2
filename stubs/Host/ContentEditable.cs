// Stand-in for the host CMS's editable of a content type: its fields, the host's save and delete flows
// with their events, and the custom actions of the form.
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web.Models;

namespace Elvavex.Web.Components.Editable
{
    public enum LookupType { Default, Uuid }

    public class EditableAction : IEditableAction
    {
        public string Title { get; set; } = null!;
        public string? Confirm { get; set; }
        public Func<EditableContext, Task> Action { get; set; } = null!;
    }

    public class ContentEditable<T> where T : ContentBase
    {
        private static readonly string[] systemFields = { nameof(ContentBase.UUID), nameof(ContentBase.FolderName) };

        /// <summary>The content type's schema when it comes from the content API; else the stored properties of T.</summary>
        protected Schema? _schema;

        /// <summary>The plug-in's editable class of T, or the plain one when it has none; looked up once.</summary>
        private static readonly Lazy<Type> editableType = new(() =>
            HostTypes.All.FirstOrDefault(t => !t.IsAbstract && t.IsSubclassOf(typeof(ContentEditable<T>))) ?? typeof(ContentEditable<T>));

        public static ContentEditable<T> Create() => (ContentEditable<T>)Activator.CreateInstance(editableType.Value)!;

        protected EditableFieldInfo<T> Field(Expression<Func<T, object?>> expression) => new EditableFieldInfo<T>(EditableHelpers.GetName(expression));

        public virtual IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            var names = _schema != null
                ? _schema.Fields.Select(f => f.Name)
                : typeof(T).GetProperties().Where(p => p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null
                    && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))).Select(p => p.Name);
            return names.Except(systemFields).Select(name => new EditableFieldInfo<T>(name));
        }

        /// <summary>The fields that the grid shows, in their grid order.</summary>
        public virtual IEnumerable<EditableFieldInfo> ListFields(EditableContext context) =>
            GetFields(context).Where(f => f.ShowInGrid).OrderBy(f => f.GridOrder);

        public virtual EditableOptions GetOptions(EditableContext context) => new EditableOptions();

        public virtual void RefreshTarget(EditableContext context) { }

        public virtual IEnumerable<IEditableAction> GetCustomActions(EditableContext context) => Enumerable.Empty<IEditableAction>();

        /// <summary>DbUpdate writes the target's row, DbDelete removes it.</summary>
        public virtual Task OnEvent(EditableEventArgs e)
        {
            var target = e.Context.GetTarget<T>();
            if (target == null || (e.EventType != EditableEventType.DbUpdate && e.EventType != EditableEventType.DbDelete))
                return Task.CompletedTask;
            using var db = RepositoryDbContext.Create(target.Repository);
            if (e.EventType == EditableEventType.DbUpdate)
                db.Save(target);
            else if (db.Set<T>().Find(target.UUID) is T stored)
            {
                db.Remove(stored);
                db.SaveChanges();
            }
            return Task.CompletedTask;
        }

        /// <summary>The host's save: refuses empty required fields, then raises DbUpdate and Saved.</summary>
        public async Task Save(EditableContext context)
        {
            var target = context.GetTarget<T>() ?? throw new InvalidOperationException("Nothing to save.");
            var empty = GetFields(context).FirstOrDefault(f => f.NotNullMessage != null && string.IsNullOrEmpty(f.GetValue(target)?.ToString()));
            if (empty != null)
                throw new InvalidOperationException(empty.NotNullMessage);
            await OnEvent(new EditableEventArgs { EventType = EditableEventType.DbUpdate, Context = context });
            target.IsDummy = false;
            context.ForCreate = false;
            await OnEvent(new EditableEventArgs { EventType = EditableEventType.Saved, Context = context });
        }

        /// <summary>The host's delete: raises BeforeDelete, Delete and DbDelete, then clears the target.</summary>
        public async Task Delete(EditableContext context)
        {
            foreach (var type in new[] { EditableEventType.BeforeDelete, EditableEventType.Delete, EditableEventType.DbDelete })
                await OnEvent(new EditableEventArgs { EventType = type, Context = context });
            context.Target = null;
            context.ModalResult = ModalButtonType.Delete;
        }
    }
}
