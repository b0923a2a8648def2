// Stand-in for the host CMS's repository database: EF Core over one SQLite file per repository in the
// data folder, created on first use. The model is every ContentBase class of that repository, related by
// the ForeignKey attributes; like the host's tables, every column is nullable and no relationship required.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Elvavex.Contents
{
    public class RepositoryDbContext : DbContext
    {
        private static readonly HashSet<string> created = new();

        public string RepositoryName { get; }

        public RepositoryDbContext(string repositoryName) { RepositoryName = repositoryName; }

        public static RepositoryDbContext Create(string repositoryName)
        {
            var ctx = new RepositoryDbContext(repositoryName);
            var path = GetDatabasePath(repositoryName);
            lock (created)
            {
                if (created.Add(path) || !File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    ctx.Database.EnsureCreated();
                }
            }
            return ctx;
        }

        public static string GetDatabasePath(string repositoryName) => Environment.Current.MapDataPath(repositoryName + ".db");

        /// <summary>The stored content classes of a repository, from the loaded assemblies that use the host.</summary>
        public static IEnumerable<Type> GetContentTypes(string repositoryName)
        {
            return HostTypes.All.Where(t => t.IsSubclassOf(typeof(ContentBase)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Where(t => ((ContentBase)Activator.CreateInstance(t)!).Repository == repositoryName);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder
                .UseSqlite($"Data Source={GetDatabasePath(RepositoryName)};Foreign Keys=False;Pooling=False")
                .ReplaceService<IModelCacheKeyFactory, RepositoryModelCacheKeyFactory>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var types = GetContentTypes(RepositoryName).ToList();
            foreach (var type in types)
                modelBuilder.Entity(type).ToTable(type.Name);
            foreach (var type in types)
            {
                foreach (var property in type.GetProperties())
                {
                    var foreignKey = property.GetCustomAttribute<ForeignKeyAttribute>();
                    if (foreignKey == null)
                        continue;
                    if (foreignKey.IsSingle)
                        modelBuilder.Entity(type).HasOne(property.PropertyType, property.Name)
                            .WithMany(foreignKey.BackPropertyName).HasForeignKey(foreignKey.Name).IsRequired(false);
                    else
                        modelBuilder.Entity(type).HasMany(property.PropertyType.GetGenericArguments()[0], property.Name)
                            .WithOne(foreignKey.BackPropertyName).HasForeignKey(foreignKey.Name).IsRequired(false);
                }
            }
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
                foreach (var property in entity.GetProperties().Where(p => !p.IsKey() && (!p.ClrType.IsValueType || Nullable.GetUnderlyingType(p.ClrType) != null)))
                    property.IsNullable = true;
        }

        /// <summary>Inserts the entity or updates its stored row, and writes at once.</summary>
        public void Save<T>(T entity) where T : ContentBase
        {
            var stored = Set<T>().Find(entity.UUID);
            if (stored == null)
                Entry(entity).State = EntityState.Added;
            else if (!ReferenceEquals(stored, entity))
                Entry(stored).CurrentValues.SetValues(entity);
            SaveChanges();
        }

        /// <summary>
        /// The next number of a sequence stored in one column: prefix, the number with the given count of
        /// digits, suffix; the number follows the highest one stored with the same prefix and suffix.
        /// </summary>
        public string GetNextSequence<T>(string prefix, string suffix, int digits, Expression<Func<T, string>> selector) where T : class
        {
            var last = Set<T>().AsNoTracking().Select(selector).Where(v => v != null && v.StartsWith(prefix)).ToList()
                .Where(v => v.Length == prefix.Length + digits + suffix.Length && v.EndsWith(suffix))
                .Select(v => int.TryParse(v.AsSpan(prefix.Length, digits), out var number) ? number : 0)
                .DefaultIfEmpty(0).Max();
            return prefix + (last + 1).ToString("D" + digits) + suffix;
        }

        private class RepositoryModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime) => (((RepositoryDbContext)context).RepositoryName, designTime);
        }
    }
}
