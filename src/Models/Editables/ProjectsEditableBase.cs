/*
 * Base class for the projects library's editables, switching between EF Core database access and a
 * remote API according to ProjectsLibHelper.EditableType. In Api mode, GetFields first fetches the
 * field schema from IProjectsApiData and caches it, then defers to the base. getGridData serves
 * child lists for either mode. GetCustomActions passes the base actions through in DirectSql mode
 * and builds its own delete action in Api mode.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public abstract class ProjectsEditableBase<T> : ContentEditable<T> where T : ContentBase
    {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            // The schema is requested by the type name of T only while _schema is null, so the API
            // is called once and the result is reused.
            if (_schema is null && ProjectsLibHelper.EditableType == EditableType.Api)
            {
                var projectsApiData = Environment.GetService<IProjectsApiData>();
                _schema = projectsApiData.GetSchema(typeof(T).Name);
            }

            return base.GetFields(context);
        }

        /// <summary>
        /// Both modes take the filter as a Dynamic LINQ string and the sort as a single property
        /// name. Any other EditableType throws NotSupportedException.
        /// </summary>
        protected virtual async Task<IEnumerable<C>> getGridData<C>(string filtr, string sortProperty, bool ascending = true) where C : ContentBase
        {
            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                // The DirectSql branch always opens the "projects" repository.
                using var ctx = RepositoryDbContext.Create("projects");
                var q = ctx.Set<C>().AsQueryable();

                if (!string.IsNullOrEmpty(filtr))
                    q = q.Where(filtr);
                if (!string.IsNullOrEmpty(sortProperty))
                    q = q.OrderBy(sortProperty + " " + (ascending ? "asc" : "desc"));

                return await q.ToListAsync();
            }
            else if (ProjectsLibHelper.EditableType == EditableType.Api)
            {
                var api = Environment.GetService<IProjectsApiData>();
                return await api.ListAsync<C>(filtr, sortProperty, ascending);
            }
            else
                throw new NotSupportedException($"EditableType {ProjectsLibHelper.EditableType} není podporován.");
        }
        public override IEnumerable<IEditableAction> GetCustomActions(EditableContext context)
        {
            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                foreach (var action in base.GetCustomActions(context))
                    yield return action;
            }
            if (ProjectsLibHelper.EditableType == EditableType.Api)
            {
                // The delete action appears only if the options allow deleting. Its confirmation
                // text comes from OnGetDeleteConfirm when that is set, otherwise from
                // DeleteConfirm.
                var opts = this.GetOptions(context);
                if (opts.AllowDelete)
                {
                    yield return new EditableAction()
                    {
                        Title = "Smazat záznam",
                        Confirm = opts.OnGetDeleteConfirm?.Invoke(context) ?? opts.DeleteConfirm,
                        Action = async t =>
                        {
                            var api = Environment.GetService<IProjectsApiData>();
                            await api.DeleteAsync<T>(context.Target.UUID);
                            // After the API delete, clearing Target and returning ModalResult
                            // Delete tells the caller the record is gone.
                            t.Target = null;
                            t.ModalResult = Web.ModalButtonType.Delete;
                        }
                    };
                }
            }
        }
    }
}
