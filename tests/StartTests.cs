/*
 * Checks that the db-backup route answers Ok to a checkOnly request and refuses a plain request
 * that carries no hash.
 */
namespace Elvavex.ProjectsLib.Tests;

public class StartTests
{
    [Fact]
    public async Task Registration_serves_db_backup_check_and_refuses_a_request_without_hash()
    {
        await using var host = await TestHost.StartAsync();

        Assert.Equal("Ok", await host.Http.GetStringAsync("/db-backup?checkOnly=true"));
        var response = await host.Http.GetAsync("/db-backup");
        Assert.False(response.IsSuccessStatusCode);
    }
}
