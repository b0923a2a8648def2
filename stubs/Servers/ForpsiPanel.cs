// Stand-in for the Forpsi hosting control panel (the real one can't be had and its protocol is unknown),
// on 127.0.0.1 at a free port, as HTML pages for a browser. Its plainest protocol: GET /login is a form with
// the fields user and password; posting the login it was started with sets the cookie "session" and leads to
// /databases, a page with a link named by the database to /backup/{database}, which serves the backup file it
// was given (the database file itself, not zipped) only with that cookie; a wrong login gets 401.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers;

public static class ForpsiPanel
{
    public static Task<WebApplication> StartAsync(string user, string password, string database, string backupPath)
    {
        var session = Guid.NewGuid().ToString("N");
        return LocalWebServer.StartAsync(app =>
        {
            app.MapGet("/login", () => Results.Content("<form method=post><input name=user><input name=password type=password><button>Login</button></form>", "text/html"));
            app.MapPost("/login", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                if (form["user"] != user || form["password"] != password)
                    return Results.Unauthorized();
                context.Response.Cookies.Append("session", session);
                return Results.Redirect("/databases");
            });
            app.MapGet("/databases", (HttpRequest request) => request.Cookies["session"] == session
                ? Results.Content($"<a href=\"/backup/{database}\">{database}</a>", "text/html") : Results.Redirect("/login"));
            app.MapGet("/backup/{name}", (HttpRequest request, string name) => request.Cookies["session"] == session && name == database
                ? Results.File(backupPath, "application/octet-stream") : Results.Unauthorized());
        });
    }
}
