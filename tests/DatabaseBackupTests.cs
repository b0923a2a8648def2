/*
 * Tests ProjectService.RestoreDB for each hosting type, reading the restored client titles
 * straight from the SQLite file named after the type. The internal type pulls the host's own
 * backup through InternalUrl, Aspone and Forpsi fetch the file a stub control panel links, and
 * None throws. A further check refuses bad hashes on /db-backup.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using Stubs.Servers;
using Elvavex.Web;
using Microsoft.Data.Sqlite;

namespace Elvavex.ProjectsLib.Tests;

public class DatabaseBackupTests
{
    static void storeClients(params string[] titles)
    {
        foreach (var title in titles)
            TestHost.Store(new Client { Title = title });
    }

    static List<string> clientTitles(string dbName)
    {
        // Pooling=False keeps no pooled connection holding the database file open once the check
        // is done.
        using var connection = new SqliteConnection($"Data Source={RepositoryDbContext.GetDatabasePath(dbName)};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Title FROM Client ORDER BY Title";
        using var reader = command.ExecuteReader();
        var titles = new List<string>();
        while (reader.Read())
            titles.Add(reader.GetString(0));
        return titles;
    }

    static Task restore(TestHost host, HostingType type, string domain)
    {
        // The template is only a scheme and a {0} placeholder, and the domain passed in is the
        // running test host's authority.
        DatabaseDeployService.InternalUrl = "http://{0}";
        var hosting = new Hosting { Type = (int)type, AdminUser = "admin", AdminPassword = "secret", DBName = type.ToString(), DomainName = domain };
        return host.Get<ProjectService>().RestoreDB(hosting, new ProgressControl());
    }

    [Fact]
    public async Task RestoreDB_of_an_internal_hosting_restores_the_sites_database_and_leaves_no_temporary_file()
    {
        await using var host = await TestHost.StartAsync();
        storeClients("Alfa", "Beta");

        await restore(host, HostingType.Elvavex, new Uri(host.Url).Authority);

        Assert.Equal(["Alfa", "Beta"], clientTitles("Elvavex"));
        Assert.Empty(Directory.GetFiles(Path.Combine(host.DataPath, "tmp")));
    }

    [Theory]
    [InlineData(HostingType.Aspone)]
    [InlineData(HostingType.Forpsi)]
    public async Task RestoreDB_restores_the_backup_that_the_hosting_control_panel_links(HostingType type)
    {
        await using var host = await TestHost.StartAsync();
        storeClients("Alfa", "Beta");
        var backup = Path.Combine(host.DataPath, "backup");
        if (type == HostingType.Aspone)
            host.Get<DatabaseDeployService>().BackupLocalDb("projects", "shop", backup);
        else
            File.Copy(RepositoryDbContext.GetDatabasePath("projects"), backup);
        // The backup is taken before Gama is added, so the expected ["Alfa", "Beta"] shows that
        // the restore used the panel's file, not the live database.
        storeClients("Gama");
        await using var panel = await (type == HostingType.Aspone ? AsponePanel.StartAsync("admin", "secret", "Aspone", backup) : ForpsiPanel.StartAsync("admin", "secret", "Forpsi", backup));
        DatabaseDeployService.AsponeUrl = DatabaseDeployService.ForpsiUrl = panel.Urls.First();

        await restore(host, type, new Uri(host.Url).Authority);

        Assert.Equal(["Alfa", "Beta"], clientTitles(type.ToString()));
    }

    [Fact]
    public async Task Db_backup_refuses_a_stale_future_or_foreign_hash_and_a_site_without_it_cannot_be_restored()
    {
        await using var host = await TestHost.StartAsync();
        // The first hash is built from the time one minute back and the second from an hour after
        // that, in the same scaled form. Neither is accepted, and neither is text that isn't hex.
        var stale = ((long)(DateTime.UtcNow - new DateTime(2023, 1, 1)).TotalMilliseconds - 60_000 + 1586954) * 756;

        foreach (var hash in new[] { stale.ToString("x"), (stale + 3_600_000L * 756).ToString("x"), "foreign" })
            Assert.False((await host.Http.GetAsync("/db-backup?hash=" + hash)).IsSuccessStatusCode);
        await Assert.ThrowsAsync<NotImplementedException>(() => restore(host, HostingType.None, new Uri(host.Url).Authority + "/elsewhere"));
    }
}
