// Stand-in for the host CMS's content lookup: the rows a lookup editor offers, read straight from the
// repository database, and the text of the selected row.
using System.Collections;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using Elvavex.Contents;
using Elvavex.Web.Components.Editable;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Web.Components.Editable.LookupProvider
{
    public class ContentLookupOptions<C> where C : ContentBase
    {
        public string RepositoryName { get; set; } = null!;
        public string? FolderName { get; set; }
        public LookupType LookupType { get; set; }
        /// <summary>The property whose value the field stores.</summary>
        public string LookupKey { get; set; } = nameof(ContentBase.UUID);
        /// <summary>The properties shown; the first one is searched.</summary>
        public IEnumerable<string>? LookupFields { get; set; }
        /// <summary>The shown text with {Property} placeholders; without it the LookupFields are joined.</summary>
        public string? LookupFormat { get; set; }
        /// <summary>"Property [asc|desc]".</summary>
        public string? Order { get; set; }
        public bool AllowNull { get; set; }
        public bool AllowTargetEdit { get; set; }
        public string NullText { get; set; } = "-";
        public Func<IQueryable<C>, IQueryable<C>>? OnFilter { get; set; }

        /// <summary>The rows whose first lookup field holds the search text, the empty row first when AllowNull.</summary>
        public virtual async Task<IEnumerable> GetData(string search)
        {
            using var db = RepositoryDbContext.Create(RepositoryName);
            IQueryable<C> query = db.Set<C>().AsNoTracking();
            if (!string.IsNullOrEmpty(FolderName))
                query = query.Where(it => it.FolderName == FolderName);
            if (!string.IsNullOrEmpty(search) && LookupFields?.Any() == true)
                query = query.Where($"{LookupFields.First()}.ToLower().Contains(@0)", search.ToLower());
            if (OnFilter != null)
                query = OnFilter(query);
            var order = string.IsNullOrEmpty(Order) ? LookupFields?.FirstOrDefault() : Order;
            if (!string.IsNullOrEmpty(order))
                query = query.OrderBy(order);
            var list = await query.ToListAsync();
            if (AllowNull)
                list.Insert(0, default!);
            return list;
        }

        public virtual async Task<string> GetSelectedText(object selectedValue)
        {
            if (string.IsNullOrEmpty(selectedValue?.ToString()))
                return NullText;
            using var db = RepositoryDbContext.Create(RepositoryName);
            var item = await db.Set<C>().AsNoTracking().Where($"{LookupKey} == @0", selectedValue.ToString()).FirstOrDefaultAsync();
            return item == null ? NullText : GetLookupText(item);
        }

        public virtual string GetLookupText(C item)
        {
            string value(string property) => typeof(C).GetProperty(property)?.GetValue(item)?.ToString() ?? "";
            if (!string.IsNullOrEmpty(LookupFormat))
                return Regex.Replace(LookupFormat, @"\{(\w+)\}", m => value(m.Groups[1].Value));
            return string.Join(" ", (LookupFields ?? new[] { LookupKey }).Select(value));
        }
    }
}
