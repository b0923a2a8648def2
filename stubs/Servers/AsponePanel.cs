// Stand-in for the Aspone hosting control panel (the real one can't be had and its protocol is unknown),
// on 127.0.0.1 at a free port. Its plainest protocol: POST /backup with the form fields user, password and
// database answers, for the login and database it was started with, the text of a download link of that
// database's backup, else 401; GET /download/{token} serves the backup file it was given (the token is the key).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers;

public static class AsponePanel
{
    public static Task<WebApplication> StartAsync(string user, string password, string database, string backupPath)
    {
        var token = Guid.NewGuid().ToString("N");
        return LocalWebServer.StartAsync(app =>
        {
            app.MapPost("/backup", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return form["user"] == user && form["password"] == password && form["database"] == database
                    ? Results.Text($"{request.Scheme}://{request.Host}/download/{token}") : Results.Unauthorized();
            });
            app.MapGet("/download/{key}", (string key) => key == token ? Results.File(backupPath, "application/zip") : Results.NotFound());
        });
    }
}
