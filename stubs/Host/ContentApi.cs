// Stand-in for the host CMS's content API over HTTP, over the repository database: the schema of a content
// type, its rows by a Dynamic LINQ filter and sort, and the delete of one row.
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents
{
    public static class ContentApi
    {
        public static IEndpointRouteBuilder MapContentApi(this IEndpointRouteBuilder app)
        {
            app.MapGet("/api/contents/{repository}/{schema}/schema", (string repository, string schema) =>
                withSet(repository, schema, (db, type, rows) => Results.Json(new Schema
                {
                    Name = schema,
                    Fields = db.Model.FindEntityType(type)!.GetProperties().Select(p => new SchemaField { Name = p.Name, Type = p.ClrType.Name }).ToList()
                })));
            app.MapGet("/api/contents/{repository}/{schema}", (string repository, string schema, string? filter, string? sort, bool? ascending) =>
                withSet(repository, schema, (db, type, rows) =>
                {
                    if (!string.IsNullOrEmpty(filter))
                        rows = rows.Where(filter);
                    if (!string.IsNullOrEmpty(sort))
                        rows = rows.OrderBy(sort + (ascending == false ? " desc" : " asc"));
                    return Results.Json(rows.ToDynamicList());
                }));
            app.MapDelete("/api/contents/{repository}/{schema}/{uuid}", (string repository, string schema, string uuid) =>
                withSet(repository, schema, (db, type, rows) =>
                {
                    var row = db.Find(type, uuid);
                    if (row == null)
                        return Results.NotFound();
                    db.Remove(row);
                    db.SaveChanges();
                    return Results.NoContent();
                }));
            return app;
        }

        private static IResult withSet(string repository, string schema, Func<DbContext, Type, IQueryable, IResult> action)
        {
            using var db = RepositoryDbContext.Create(repository);
            var type = db.Model.GetEntityTypes().FirstOrDefault(e => e.ClrType.Name == schema)?.ClrType;
            if (type == null)
                return Results.NotFound();
            var rows = (IQueryable)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!.MakeGenericMethod(type).Invoke(db, null)!;
            return action(db, type, rows);
        }
    }
}
