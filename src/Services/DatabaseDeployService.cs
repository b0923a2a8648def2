using Elvavex.ProjectsLib.Models;
using OpenQA.Selenium;

namespace Elvavex.ProjectsLib.Services
{
    /// <summary>
    /// Backs up and restores databases: the local repository database, and the hostings' databases
    /// through their backup links.
    /// </summary>
    public class DatabaseDeployService
    {
        private const string pending = "Hosting database backup and restore: not written yet.";

        public void BackupLocalDb(string repository, string dbName, string zipPath) => throw new NotImplementedException(pending);

        public void RestoreLocalDb(string dbName, string dbPassword, string bakPath) => throw new NotImplementedException(pending);

        public string? GetInternalBackupUrl(string user, string password, string dbName, string domain) => throw new NotImplementedException(pending);

        public string? GetAsponeBackupUrl(string user, string password, string dbName, string domain) => throw new NotImplementedException(pending);

        public (WebDriver?, string?) GetForpsiBackupUrl(Hosting hosting) => throw new NotImplementedException(pending);
    }
}
