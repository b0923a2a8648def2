/*
 * Lookup options that use the base lookup in DirectSql mode and, in Api mode, build Dynamic LINQ
 * filter strings for IProjectsApiData. GetData fetches the selectable items and GetSelectedText
 * resolves one key to display text. Every value placed inside a quoted literal passes through
 * escape first.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Components.Editable.LookupProvider;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elvavex.ProjectsLib.Models.Editables
{
	public class ProjectsLookupOptions<C> : ContentLookupOptions<C> where C : ContentBase
	{

		public override async Task<IEnumerable> GetData(string search)
		{
            if(ProjectsLibHelper.EditableType == EditableType.DirectSql)
                return await base.GetData(search);

            // Filters are joined with " and " and only the first lookup field is searched. For
            // example, folder Clients, search "Ab" and lookup field Title give FolderName ==
            // "Clients" and Title.ToLower().Contains("ab").
            var filters = new List<string>();

            if(!string.IsNullOrEmpty(this.FolderName))
                filters.Add($"FolderName == \"{escape(this.FolderName)}\"");

            if (string.IsNullOrEmpty(search) is false && LookupFields?.Any() == true)
                filters.Add($"{LookupFields.First()}.ToLower().Contains(\"{escape(search.ToLower())}\")");
            var sortProperty = this.LookupFields?.FirstOrDefault();
            var ascending = true;

            // Order is split on spaces: "Title desc" gives Title descending, while a bare "Title"
            // sorts ascending.
            if (string.IsNullOrEmpty(this.Order) is false)
			{
				var order = this.Order.Split(' ');
				sortProperty = order[0];
				ascending = order.Length <= 1 || order[1].ToLower() == "asc";
			}

            IProjectsApiData api = Environment.GetService<IProjectsApiData>();
            List<C> list = (await api.ListAsync<C>(string.Join(" and ", filters), sortProperty, ascending)).ToList();
            // OnFilter runs in memory on the list already fetched from the API.
            if (this.OnFilter is not null)
				list = this.OnFilter(list.AsQueryable()).ToList();
			// A default (null) entry is placed first so the user can choose no value.
			if (this.AllowNull)
				list.Insert(0, default(C));

			return list;
		}
		public override async Task<string> GetSelectedText(object selectedValue)
		{
			if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
				return await base.GetSelectedText(selectedValue);

			// An empty selection returns NullText without calling the API.
			if (string.IsNullOrEmpty(selectedValue?.ToString()))
				return NullText;

            IProjectsApiData api = Environment.GetService<IProjectsApiData>();
            var items = await api.ListAsync<C>($"{LookupKey} == \"{escape(selectedValue.ToString())}\"", null, true);
			var item = items.FirstOrDefault();
			return item == null ? NullText : GetLookupText(item);
		}

        private static string escape(string value)
        {
			// Backslashes are doubled before quotes are escaped, so the backslashes added for
			// quotes are not doubled again. For example, a"b becomes a\"b.
			return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
