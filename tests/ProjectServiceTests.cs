/*
 * Covers ProjectService and IISService using local resources. These are a bare git repository
 * built with LibGit2Sharp, an SvnServer on a local port, and temporary folders holding web.config
 * and site settings. IIS configuration is redirected to a JSON file through
 * ServerManager.ConfigPath. Each test makes its own temporary folders, so repositories, settings
 * and IIS files are not shared between tests. Root reads back where a site's root directory points
 * after the service has changed it.
 */
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using LibGit2Sharp;
using Microsoft.Web.Administration;
using Stubs.Servers;

namespace Elvavex.ProjectsLib.Tests;

public class ProjectServiceTests
{
    /// <summary>
    /// Each call creates a new, uniquely named temporary folder and returns its full path.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("projects-dev-").FullName;
    static Project Project(string name, string url = "") => new() { Name = name, VersionControlUrl = url };
    /// <summary>
    /// Reads the physical path of the root virtual directory of the site's first application.
    /// </summary>
    static string? Root(string site) => new ServerManager().Sites[site]!.Applications[0].VirtualDirectories["/"]!.PhysicalPath;

    static string GitRepository(string name)
    {
        var work = Temp();
        File.WriteAllText(Path.Combine(work, "readme.txt"), "hello");
        using (var repository = new Repository(Repository.Init(work)))
        {
            Commands.Stage(repository, "*");
            var signature = new Signature("t", "t@example.com", DateTimeOffset.Now);
            repository.Commit("first", signature, signature);
        }
        // The bare clone's local path contains the same host and group segments as the GitElvavex
        // URL in the theory below, and Clone returns that path for use as the project URL.
        return Repository.Clone(work, Path.Combine(Temp(), "git.devhost.example/client-projects", name), new CloneOptions { IsBare = true });
    }

    [Theory]
    [InlineData("git.devhost.example/client-projects/w", VersionControlType.GitElvavex)]
    [InlineData("SVN.devhost.example/svn/WebProjects/w", VersionControlType.SvnElvavex)]
    [InlineData("svn.devhost.example/svn/StormCMS/w", VersionControlType.SvnStorm)]
    [InlineData("github.com/w", VersionControlType.None)]
    [InlineData(null, VersionControlType.None)]
    public void Version_control_type_follows_the_url(string? url, VersionControlType type)
    {
        // The static classifier and the Project property are expected to agree for every URL.
        Assert.Equal(type, ProjectService.GetVersionControlType(url!));
        Assert.Equal(type, Project("web", url!).VersionControlType);
    }

    [Fact]
    public async Task CheckCvs_returns_the_project_url_when_it_answers_else_null()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<ProjectService>();
        // The server answers only for the web/trunk path, so the same server accepts web and fails
        // for other.
        using var svn = new SvnServer("svn.devhost.example/svn/WebProjects/web/trunk");
        var svnUrl = $"http://127.0.0.1:{svn.Port}/svn.devhost.example/svn/WebProjects/";
        var git = GitRepository("web");

        Assert.Equal(git, service.CheckCvs(Project("web", git), null));
        Assert.Equal(svnUrl + "web/trunk", service.CheckCvs(Project("web", svnUrl + "web/trunk"), null));
        // A path the server does not have, or a suffix appended to the git path, gives null rather
        // than an exception.
        Assert.Null(service.CheckCvs(Project("other", svnUrl + "other/trunk"), null));
        Assert.Null(service.CheckCvs(Project("other", git + "other"), null));
    }

    [Fact]
    public async Task Checkout_clones_a_git_project_and_leaves_other_kinds()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<ProjectService>();
        var target = Temp() + "/web";

        // A StormCMS SVN project is left alone, and the target folder is not even created.
        service.Checkout(Project("web", "svn.devhost.example/svn/StormCMS/w"), target);
        Assert.False(Directory.Exists(target));
        service.Checkout(Project("web", GitRepository("web")), target);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "readme.txt")));
    }

    [Fact]
    public async Task Site_version_is_read_and_rewritten()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<ProjectService>();
        // Lays out <dir>/<web>/web.config and <dir>/<web>/Cms_Data/Sites/SITE/setting.config,
        // skips the setting when it is null, and reads the version from dir.
        VersionInfo? Read(string webConfig, string? setting, string web = "web")
        {
            var dir = Temp();
            var sites = Directory.CreateDirectory(Path.Combine(dir, web, "Cms_Data/Sites/SITE")).FullName;
            File.WriteAllText(Path.Combine(dir, web, "web.config"), webConfig);
            if (setting != null)
                File.WriteAllText(Path.Combine(sites, "setting.config"), setting);
            return service.GetCssVersion(Project("web"), dir);
        }

        const string Comment = "<!-- version SITE 1.2 -->";
        // The web.config comment gives 1.2 and the setting gives 1.3. The setting's value becomes
        // Version, and the result is known.
        var info = Read(Comment, "<Version>1.3</Version>")!;
        Assert.Equal("1.2 1.3 1.3 False", $"{info.WebconfigVersion} {info.SiteVersion} {info.Version} {info.Unknown}");
        // Only major and minor are written, so 2.0.5 becomes 2.0 in both files.
        service.SetVersion(info, new(2, 0, 5));
        Assert.Contains("<!-- version SITE 2.0 -->", File.ReadAllText(info.WebConfigPath));
        Assert.Contains("<Version>2.0</Version>", File.ReadAllText(info.SitePath));

        // Two version comments throw, and a web.config with no version comment gives null.
        Assert.Throws<Exception>(() => Read("<!-- version A 1.2 -->\n<!-- version B 1.0 -->", null));
        Assert.Null(Read("<!-- -->", null));
        // Two cases give an Unknown result: web.config directly in dir with no setting, or a
        // setting without a Version element. Version falls back to the comment's 1.2, and
        // SetVersion then leaves 1.2 in web.config.
        foreach (var unknown in new[] { Read(Comment, null, "")!, Read(Comment, "<Name/>")! })
        {
            Assert.True(unknown.Unknown);
            Assert.Equal("1.2", unknown.Version.ToString());
            service.SetVersion(unknown, new(2, 0));
            Assert.Contains("1.2", File.ReadAllText(unknown.WebConfigPath));
        }
    }

    [Fact]
    public async Task DebugOnLocal_points_the_local_site_at_the_project_folder()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Get<ProjectService>();
        // Points IIS configuration at a new JSON file in this test's own folder.
        ServerManager.ConfigPath = Path.Combine(Temp(), "iis.json");
        // On Linux each Windows prefix is one folder so named in the current directory.
        string[] prefixes = [@"c:\Elvavex\Projects\", @"c:\Elvavex\Storm\"];
        try
        {
            var web = Directory.CreateDirectory(Path.Combine(prefixes[0], "web", "web")).ToString();
            var storm = Directory.CreateDirectory(Path.Combine(prefixes[1], "storm")).ToString();
            // A git project is served as core.local from the Projects prefix's web/web folder, and
            // a StormCMS project as dev.local from the Storm prefix's storm folder. A project with
            // no URL throws.
            Assert.Equal("core.local", await service.DebugOnLocal(Project("web", "git.devhost.example/client-projects/w")));
            Assert.Equal("dev.local", await service.DebugOnLocal(Project("storm", "svn.devhost.example/svn/StormCMS/w")));
            Assert.Equal(web, Root("core.local"));
            Assert.Equal(storm, Root("dev.local"));
            await Assert.ThrowsAsync<Exception>(() => service.DebugOnLocal(Project("none")));
        }
        finally
        {
            // The prefix folders lie outside the temporary area, so they are removed here even
            // when an assertion fails.
            foreach (var prefix in prefixes)
                Directory.Delete(prefix, true);
        }
    }

    [Fact]
    public void IIS_site_gets_both_bindings_and_a_pool_is_kept_and_repointed()
    {
        ServerManager.ConfigPath = Path.Combine(Temp(), "iis.json");
        var iis = new IISService();
        // An empty pool name gives the site its own <site>_pool with the given runtime. The second
        // call for web.test keeps that pool and the /srv/web root.
        iis.CreateSite("web.test", "/srv/web", "", "v4.0");
        iis.CreateSite("web.test", "/srv/other", "shared");
        iis.CreateSite("shop.test", "/srv/shop", "shared");
        var manager = new ServerManager();
        var site = manager.Sites["web.test"]!;
        Assert.Equal(["*:80:web.test", "*:80:www.web.test"], site.Bindings.Select(b => b.BindingInformation));
        Assert.Equal(("web.test_pool", "/srv/web"), (site.Applications[0].ApplicationPoolName, Root("web.test")));
        Assert.Equal("v4.0", manager.ApplicationPools["web.test_pool"]!.ManagedRuntimeVersion);
        Assert.Equal("shared", manager.Sites["shop.test"]!.Applications[0].ApplicationPoolName);

        // CreateSiteLocal repoints an existing site's root. For a new site it creates the site
        // with a pool that exists in the configuration.
        iis.CreateSiteLocal("/home/web", "web.test");
        Assert.Equal("/home/web", Root("web.test"));
        iis.CreateSiteLocal("/home/blog", "blog.test");
        manager = new ServerManager();
        Assert.NotNull(manager.ApplicationPools[manager.Sites["blog.test"]!.Applications[0].ApplicationPoolName!]);
    }
}
