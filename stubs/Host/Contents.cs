// Stand-in for the host CMS's content layer: the base class of stored content, the schema of a content
// type and the SQL helper the plug-ins call.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents
{
    public abstract class ContentBase
    {
        protected ContentBase(string schemaName) { SchemaName = schemaName; }

        [NotMapped]
        public string SchemaName { get; }

        [Key]
        public virtual string UUID { get; set; } = Guid.NewGuid().ToString();
        public virtual string? ParentUUID { get; set; }
        public virtual string? FolderName { get; set; }

        /// <summary>The database (one per repository) that holds this content.</summary>
        [NotMapped]
        public string Repository { get; set; } = null!;

        /// <summary>Set on a new item that the host made for a create form and has not stored yet.</summary>
        [NotMapped]
        public bool IsDummy { get; set; }

        public virtual int Priority => 0;
    }

    /// <summary>The fields of a content type, as the host's content API describes it.</summary>
    public class Schema
    {
        public string Name { get; set; } = null!;
        public List<SchemaField> Fields { get; set; } = new();
    }

    public class SchemaField
    {
        public string Name { get; set; } = null!;
        public string Type { get; set; } = null!;
    }

    public static class SqlHelpers
    {
        /// <summary>The SQL that the query sends to the database.</summary>
        public static string GetSql<T>(this IQueryable<T> query) => query.ToQueryString();
    }
}

namespace Elvavex.Contents
{
    /// <summary>The types of the loaded assemblies that plug into the host.</summary>
    internal static class HostTypes
    {
        public static IEnumerable<Type> All
        {
            get
            {
                var host = typeof(ContentBase).Assembly.GetName().Name;
                return AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == host))
                    .SelectMany(a => a.GetTypes());
            }
        }
    }
}
