/*
 * Handles a project's source and local copy: it finds the local folder, locates a version control
 * repository that answers, clones from git, and reads and rewrites the CSS version stamped in
 * web.config and the site setting file. It also sets up a local site through IISService and
 * restores a hosting's database locally. The repository probes catch every exception and report
 * false. GetCssVersion produces the VersionInfo that SetVersion takes as input.
 */
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using LibGit2Sharp;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Version = System.Version;
using System.IO;


namespace Elvavex.ProjectsLib.Services
{
    public class ProjectService 
    {
        /// <summary>
        /// Supplies the backup URLs and the local restore that RestoreDB uses.
        /// </summary>
        DatabaseDeployService databaseDeployService;

        public ProjectService(DatabaseDeployService databaseDeployService)
        {
            this.databaseDeployService = databaseDeployService;
        }

        public string GetLocalDir(Project prj) 
        {            
            // The roots are tried in this order and the first existing folder named after the
            // project wins; when none exists the method returns null.
            string[] prefixes = [
                @"c:\Elvavex\Projects\",
                @"c:\Elvavex\Storm\",
            ];

            foreach (var prefix in prefixes)
            {
                var serverPath = Path.Combine(prefix, prj.Name);
                if (Directory.Exists(serverPath))
                    return serverPath;
            }
            return null;
        }

        /// <summary>
        /// Keeps the project's own URL when it matches a known host type and still answers.
        /// Otherwise it tries derived URLs in order: git, then the SVN trunk path, then the second
        /// SVN path. It returns null when none of them answers.
        /// </summary>
        public string CheckCvs(Project project, Hosting? hosting)
        {
            var cvsType = GetVersionControlType(project.VersionControlUrl);
            switch (cvsType)
            {
                case VersionControlType.SvnElvavex:
                case VersionControlType.SvnStorm:
                    if(checkSvn(project.VersionControlUrl))
                        return project.VersionControlUrl;
                    break;
                case VersionControlType.GitElvavex:
                    if (checkGit(project.VersionControlUrl))
                        return project.VersionControlUrl;
                    break;
            }

            var domain = (hosting?.DomainName).NullOrEmpty(project.Name);
            var gitUrl = $"https://git.devhost.example/client-projects/{domain}";
            var svnUrlTrunk = $"https://svn.devhost.example/svn/WebProjects/{domain}/trunk";
            var svnUrlStorm = $"https://svn.devhost.example/svn/StormCMS/{domain}";

            return
                checkGit(gitUrl) ? gitUrl :
                checkSvn(svnUrlTrunk) ? svnUrlTrunk :
                checkSvn(svnUrlStorm) ? svnUrlStorm :
                null;

        }

        /// <summary>
        /// Lower-cases the URL and tests substrings in order, so the first match wins; a null,
        /// empty or unrecognised URL gives None.
        /// </summary>
        public static VersionControlType GetVersionControlType(string url) 
        {
            if (string.IsNullOrEmpty(url))
                return VersionControlType.None;

            return
                url.ToLower().Contains("git.devhost.example/client-projects") ? VersionControlType.GitElvavex :
                url.ToLower().Contains("svn.devhost.example/svn/webprojects") ? VersionControlType.SvnElvavex :
                url.ToLower().Contains("svn.devhost.example/svn/stormcms") ? VersionControlType.SvnStorm :
                VersionControlType.None;
        }

        /// <summary>
        /// Credentials callback for LibGit2Sharp that ignores its arguments and returns the same
        /// user name and password on every call.
        /// </summary>
        LibGit2Sharp.Credentials gitCredentialHandler(string _url, string _user, SupportedCredentialTypes _cred)
        {
            return new UsernamePasswordCredentials()
            {
                Username = "projects",
                Password = "<git-password>",
            };
        }

        /// <summary>
        /// A repository counts as present only when listing remote references succeeds and returns
        /// at least one. An empty repository or any error gives false.
        /// </summary>
        bool checkGit(string url)
        {
            try
            {
                var tags = Repository.ListRemoteReferences(url, gitCredentialHandler);
                return tags?.Any() == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one GET with Basic authorization through a new HttpClient. Status 200 or 301
        /// counts as present; any other status or any exception gives false.
        /// </summary>
        bool checkSvn(string url)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", "<svn-basic-credentials>");
                    var result = client.GetAsync(url).AsyncResult();
                    return result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.Moved;
                }
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Only git URLs on the recognised host are cloned; SVN and None types return without doing
        /// anything or raising an error.
        /// </summary>
        public void Checkout(Project prj, string localDir) 
        {
            var cvsType = GetVersionControlType(prj.VersionControlUrl);
            switch (cvsType)
            {
                case VersionControlType.GitElvavex:
                    GitCheckout(prj.VersionControlUrl, localDir);
                    break;
            }
        }

        private void GitCheckout(string versionControlUrl, string localDir)
        {
            var opt = new CloneOptions();
            opt.FetchOptions.CredentialsProvider = gitCredentialHandler;
            Repository.Clone(versionControlUrl, localDir, opt);
        }

        /// <summary>
        /// Uses the web subfolder when it exists and reads web.config for a single version comment
        /// that names a site and a version. It then reads the Version element from that site's
        /// setting.config. It returns null when there is no web.config or no comment, and throws
        /// when there are several comments. Unknown is set when the setting file or its Version
        /// element is missing.
        /// </summary>
        public VersionInfo GetCssVersion(Project project, string localDir)
        {
            var web = localDir;
            if (Directory.Exists(Path.Combine(web, "web")))
                web = Path.Combine(web, "web");

            if (File.Exists(Path.Combine(web,"web.config")))
            {
                var path = Path.Combine(web, "web.config");
                var regex = new Regex(@"<!-- version (?<site>[^ ]+) (?<version>[\d|\.]+) -->");
                var matches = File.ReadAllLines(path).Select(it => regex.Match(it)).Where(it => it.Success);
                if (matches.Count() > 1)
                    throw new Exception("Projekt " + project.Name + " má více CSS verzí.");
                else if (matches.Count() == 0)
                    return null;
                else {
                    var match = matches.First();
                    // For example, the line <!-- version main 3.2 --> gives site main and version
                    // 3.2; the site name cannot contain spaces.
                    var version = new Version(match.Groups["version"].Value);
                    var rst = new VersionInfo() { WebconfigVersion = version, WebConfigPath = path };
                    var sites = Path.Combine(web, "Cms_Data", "Sites");
                    if (File.Exists(Path.Combine(sites, match.Groups["site"].Value, "setting.config")))
                    {
                        rst.SitePath = Path.Combine(sites, match.Groups["site"].Value, "setting.config");
                        rst.SiteName = match.Groups["site"].Value;
                        regex = new Regex(@"<Version>(?<version>[\d|\.]+)</Version>");
                        matches = File.ReadAllLines(rst.SitePath).Select(it => regex.Match(it)).Where(it => it.Success);
                        if (matches.Any())
                            rst.SiteVersion = new Version(matches.First().Groups["version"].Value);
                        else
                            rst.Unknown = true;
                    }
                    else
                        rst.Unknown = true;
                    return rst;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Does nothing for null or Unknown input. Otherwise it rewrites the Version element in the
        /// site file and the matching comment in web.config, each only if the file exists. Each
        /// file is read whole before it is truncated and rewritten. The new version keeps two
        /// components, so 3.2.1 is written as 3.2.
        /// </summary>
        public void SetVersion(VersionInfo currentVersion, Version newVersion)
        {
            if (currentVersion == null || currentVersion.Unknown)
                return;

            if (File.Exists(currentVersion.SitePath))
            {
                var lines = File.ReadAllLines(currentVersion.SitePath);
                var regex = new Regex(@"<Version>(?<version>[\d|\.]+)</Version>");
                var insert = $"<Version>{newVersion.ToString(2)}</Version>";

                using (var stream = new StreamWriter(currentVersion.SitePath, false))
                {
                    foreach (var line in lines)
                    {
                        if (regex.IsMatch(line))
                            stream.WriteLine(regex.Replace(line, insert));
                        else
                            stream.WriteLine(line);
                    }
                    stream.Flush();
                    stream.Close();
                }
            }

            if (File.Exists(currentVersion.WebConfigPath))
            {
                var lines = File.ReadAllLines(currentVersion.WebConfigPath);
                var regex = new Regex($@"<!-- version {currentVersion.SiteName} (?<version>[\d|\.]+) -->");
                var insert = $"<!-- version {currentVersion.SiteName} {newVersion.ToString(2)} -->";

                using (var stream = new StreamWriter(currentVersion.WebConfigPath, false))
                {
                    foreach (var line in lines)
                    {
                        if (regex.IsMatch(line))
                            stream.WriteLine(regex.Replace(line, insert));
                        else
                            stream.WriteLine(line);
                    }
                    stream.Flush();
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Throws when no local folder exists. It picks a local host name from the version control
        /// type, with one for each of the two named types and a default for the rest. It serves the
        /// web subfolder when present and returns the host name in an already completed task.
        /// </summary>
        public Task<string> DebugOnLocal(Project project)
        {
            var localPath = GetLocalDir(project);
            if (string.IsNullOrEmpty(localPath))
                throw new Exception("Projekt " + project.Name + " nemá lokální cestu.");

            var domain = project.VersionControlType switch
            {
                VersionControlType.SvnStorm => "dev.local",
                VersionControlType.GitElvavex => "core.local",
                _ => "kb.local",
            };

            if (Directory.Exists(Path.Combine(localPath, "web")))
                localPath = Path.Combine(localPath, "web");

            var iisService = new IISService();
            iisService.CreateSiteLocal(localPath, domain);

            return Task.FromResult(domain);
        }

        /// <summary>
        /// Gets a backup URL for the hosting type and falls back to the internal backup URL when
        /// that yields nothing, throwing NotImplementedException if both are empty. The file is
        /// downloaded under _backup next to the running assembly and then restored with DBName and
        /// PathPassword.
        /// </summary>
        public async Task RestoreDB(Hosting hosting, Web.IProgressControl progress) 
        {
            string userName = hosting.AdminUser;
            string password = hosting.AdminPassword;
            string dbName = hosting.DBName;
            string dbPassword = hosting.PathPassword;
            string domain = hosting.DomainName;
            OpenQA.Selenium.WebDriver? driver = null;
            string? url = null;
            // Stays true unless the browser-driven case below matched, and that case still expects
            // a plain .bak even if the internal fallback URL is then used.
            bool isZip = true;

            switch (hosting.HostingType)
            {
                case HostingType.Aspone:
                    url = databaseDeployService.GetAsponeBackupUrl(userName, password, dbName, domain);
                    break;
                // The returned driver holds the browser session whose cookies are added to the
                // download request; it is quit once the download is written.
                case HostingType.Forpsi:
                    (driver, url) = databaseDeployService.GetForpsiBackupUrl(hosting);
                    isZip = false;
                    break;
            }

            if (string.IsNullOrEmpty(url))
                url = databaseDeployService.GetInternalBackupUrl(userName, password, dbName, domain);

            if (string.IsNullOrEmpty(url))
                throw new NotImplementedException($"Obnova dtabáze pro {hosting.HostingType} u domény {domain} není implementována.");

            FileInfo finfo = new FileInfo(GetType().Assembly.Location);
            // For example, database shop saved at 14:05:09 becomes shop_<yyMMdd>-140509.bak, with
            // .zip appended when the download is zipped.
            var path = Path.Combine(finfo.Directory.FullName, "_backup", $"{dbName}_{DateTime.Now:yyMMdd-HHmmss}.bak");
            finfo = isZip ?  new FileInfo(path + ".zip") : new FileInfo(path);
            finfo.Directory.Create();

            using (var f = finfo.Create())
            {
                // Progress starts at 0 of 0 and is set to the real total on the first callback,
                // while MainCount is still 0. A position beyond the total is reported as -1.
                await progress.Init(0, 0);
                await WebHelper.RecieveUrlWithProgressAsync(url, f, 
                    onProgress: async (status, total) => {
                        if(progress.MainCount == 0)
                            await progress.Init((int)total, 0);

                        await progress.SetProgress(status > total ? -1 : (int)status, null);
                    },
                    updateRequest: (req, a) => {
                        if(driver != null)
                        {
                            var cols = driver.Manage().Cookies.AllCookies;
                            var cookies = string.Join("; ", cols.Select(c => c.Name + "=" + c.Value));
                            req.Headers.Add("Cookie", cookies);
                        }
                        return req;
                    });
                await f.FlushAsync();
                f.Close();
            }

            if(driver != null) 
            {
                driver.Quit();
                driver.Dispose();
            }

            if (isZip) 
            {                
                // Extracts the archive's first entry to the .bak path. If the file cannot be
                // opened as a zip or has no entries, the download itself is renamed to that path
                // instead.
                try
                {
                    using (ZipArchive zip = ZipFile.Open(finfo.FullName, ZipArchiveMode.Read))
                    {
                        zip.Entries.FirstOrDefault()
                            .ExtractToFile(path);
                    }
                }
                catch 
                {
                    finfo.MoveTo(path);
                }
            }

            // path names the .bak file here in every case: extracted, renamed or downloaded
            // directly.
            databaseDeployService.RestoreLocalDb(dbName, dbPassword, path);
        }
    }
}
