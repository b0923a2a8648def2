using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using Microsoft.Data.Sqlite;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System.IO.Compression;

namespace Elvavex.ProjectsLib.Services
{
    /// <summary>
    /// Backs up and restores databases: the local repository database, and the hostings' databases
    /// through their backup links.
    /// </summary>
    public class DatabaseDeployService
    {
        /// <summary>Address of a site by its domain; the site serves RemoteDbBackupMiddleware's /db-backup.</summary>
        public static string InternalUrl { get; set; } = "https://{0}";

        /// <summary>Aspone's control panel.</summary>
        public static string AsponeUrl { get; set; } = "https://admin.aspone.cz";

        /// <summary>Forpsi's control panel, used through a browser.</summary>
        public static string ForpsiUrl { get; set; } = "https://admin.forpsi.com";

        /// <summary>The browser and its driver for Forpsi's panel (Debian's chromium and chromium-driver).</summary>
        public static string ChromePath { get; set; } = "/usr/bin/chromium";
        public static string ChromeDriverPath { get; set; } = "/usr/bin/chromedriver";

        /// <summary>Zips a consistent copy of the repository's database into zipPath, as the entry dbName.bak.</summary>
        public void BackupLocalDb(string repository, string dbName, string zipPath)
        {
            var bakPath = zipPath + ".bak";
            copy(RepositoryDbContext.GetDatabasePath(repository), bakPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(bakPath, dbName + ".bak");
            File.Delete(bakPath);
        }

        /// <summary>Makes the backup the local database dbName (a SQLite file has no password to set).</summary>
        public void RestoreLocalDb(string dbName, string dbPassword, string bakPath) =>
            copy(bakPath, RepositoryDbContext.GetDatabasePath(dbName));

        private static void copy(string sourcePath, string targetPath)
        {
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Pooling = false }.ToString());
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetPath, Pooling = false }.ToString());
            source.Open();
            source.BackupDatabase(target);
        }

        /// <summary>The site's /db-backup address with a hash valid for 30 s, when the site answers its check; else null.</summary>
        public string? GetInternalBackupUrl(string user, string password, string dbName, string domain)
        {
            var url = string.Format(InternalUrl, domain) + "/db-backup";
            using var client = new HttpClient();
            using var response = client.GetAsync(url + "?checkOnly=true").AsyncResult();
            if (!response.IsSuccessStatusCode || response.Content.ReadAsStringAsync().AsyncResult() != "Ok")
                return null;
            var time = (long)(DateTime.UtcNow - new DateTime(2023, 1, 1)).TotalMilliseconds;
            return url + "?hash=" + ((time + 1586954) * 756).ToString("x");
        }

        /// <summary>Asks Aspone's panel, with the hosting's login, for the database's backup link; null when refused.</summary>
        public string? GetAsponeBackupUrl(string user, string password, string dbName, string domain)
        {
            using var client = new HttpClient();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = user, ["password"] = password, ["database"] = dbName });
            using var response = client.PostAsync(AsponeUrl + "/backup", form).AsyncResult();
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().AsyncResult() : null;
        }

        /// <summary>
        /// Logs into Forpsi's panel in a headless browser and finds the database's backup link; the browser
        /// stays open (its cookies go with the download) and the caller quits it. (null, null) when not found.
        /// </summary>
        public (WebDriver?, string?) GetForpsiBackupUrl(Hosting hosting)
        {
            var service = ChromeDriverService.CreateDefaultService(Path.GetDirectoryName(ChromeDriverPath), Path.GetFileName(ChromeDriverPath));
            var options = new ChromeOptions { BinaryLocation = ChromePath };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--no-first-run", "--user-data-dir=" + Directory.CreateTempSubdirectory("forpsi-chrome-").FullName);
            var driver = new ChromeDriver(service, options);
            driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(10);
            driver.Navigate().GoToUrl(ForpsiUrl + "/login");
            driver.FindElement(By.Name("user")).SendKeys(hosting.AdminUser);
            var password = driver.FindElement(By.Name("password"));
            password.SendKeys(hosting.AdminPassword);
            password.Submit();
            var url = driver.FindElements(By.LinkText(hosting.DBName)).FirstOrDefault()?.GetDomProperty("href");
            if (url != null)
                return (driver, url);
            driver.Quit();
            return (null, null);
        }
    }
}
