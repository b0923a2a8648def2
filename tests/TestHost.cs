/*
 * Starts a real web application for each test on a new temporary data folder and a free local
 * port. It registers the report and message services, AddProjectsLib and the remote database
 * backup middleware. The data folder and the service provider go into the static Environment. Test
 * parallelization is therefore switched off for the assembly, because hosts running at once would
 * overwrite each other's Environment.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavex.ProjectsLib.Tests;

/// <summary>
/// The host as the example builds it, on a data folder of its own, listening on 127.0.0.1.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Url { get; }
    public string DataPath => Environment.Current.DataPath;
    public HttpClient Http { get; }

    private TestHost(WebApplication app)
    {
        App = app;
        // The trailing slash is trimmed so relative paths such as /db-backup join the base address
        // cleanly.
        Url = app.Urls.First().TrimEnd('/');
        Http = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public static async Task<TestHost> StartAsync(Action<WebApplication>? configure = null)
    {
        // Each start replaces the shared Environment with a new temporary folder, so data from
        // earlier tests is not seen.
        Environment.Current = new Environment(Directory.CreateTempSubdirectory("projects-tests-").FullName);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<ReportService>().AddSingleton<MessageService>().AddProjectsLib();
        var app = builder.Build();
        // Assigned right after Build, so static code that reaches services through Environment
        // uses this host's provider.
        Environment.Services = app.Services;
        app.UseMiddleware<RemoteDbBackupMiddleware>();
        // The optional callback runs after the backup middleware is added, so anything it adds
        // comes later in the pipeline.
        configure?.Invoke(app);
        // Port 0 lets the server pick a free port, and the constructor reads the bound address
        // back after start.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        return new TestHost(app);
    }

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>Stores the item in the "projects" database.</summary>
    public static T Store<T>(T item) where T : ContentBase
    {
        using var db = RepositoryDbContext.Create("projects");
        db.Save(item);
        return item;
    }

    /// <summary>The stored row of the "projects" database.</summary>
    public static T Find<T>(string uuid) where T : ContentBase
    {
        using var db = RepositoryDbContext.Create("projects");
        return db.Set<T>().Find(uuid)!;
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the application is stopped and disposed.
        Http.Dispose();
        await App.DisposeAsync();
    }
}
