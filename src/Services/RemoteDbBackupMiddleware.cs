/*
 * Serves a zipped backup of a configured local database over HTTP. Requests under /db-backup get
 * Ok when checkOnly=true; otherwise they must carry a hex hash that decodes to within 30 seconds
 * of the current clock. The database is then backed up to a temporary zip, streamed to the
 * response and deleted on close. All other requests go to the next middleware.
 */
using Elvavex.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Elvavex.ProjectsLib.Services
{
    /// <summary>
    /// TmpAbsolutePath, when set, overrides TmpVirtualPath, which is otherwise mapped through the
    /// environment's data path. RepositoryName can be set only within this assembly.
    /// </summary>
    public class RemoteDbBackupOptions
    {
        public string DbName { get; set; } = null!;
        public string TmpVirtualPath { get; set; } = "/tmp";
        public string TmpAbsolutePath { get; set; } = null!;
        public string RepositoryName { get; internal set; } = null!;
    }

    public class RemoteDbBackupMiddleware : IMiddleware
    {
        DatabaseDeployService databaseDeployService;
        RemoteDbBackupOptions options;

        public RemoteDbBackupMiddleware(
            DatabaseDeployService dbDeployService,
            IOptions<RemoteDbBackupOptions> options)
        {
            this.databaseDeployService = dbDeployService;
            this.options = options.Value;
        }

        /// <summary>
        /// Milliseconds since a fixed UTC epoch; it is virtual, so a subclass can supply another
        /// clock.
        /// </summary>
        protected virtual long currentTime()
        {
            return (long)(DateTime.UtcNow - new DateTime(2023, 1, 1)).TotalMilliseconds;
        }

        public virtual void ValidateBackupHash(string hash)
        {
            // The hash is parsed as hexadecimal, integer-divided by 756 and reduced by 1586954.
            // With a clock of 1000000 ms, 74922E88 is accepted: 1955737224 / 756 = 2586954, and
            // subtracting 1586954 gives 1000000. Input that is not hex throws FormatException.
            var dec = Convert.ToInt64(hash, 16);

            dec = dec / 756 - 1586954;
            if (Math.Abs(currentTime() - dec) > 30 * 1000)
                throw new Exception("Invalid hash");
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            if (context.Request.Path.StartsWithSegments("/db-backup"))
            {
                // Answered before any hash check, so this probe needs no hash.
                if(context.Request.Query["checkOnly"] == "true")
                {
                    await context.Response.WriteAsync("Ok");
                    return;
                }

                var hash = context.Request.Query["hash"];
                if (string.IsNullOrEmpty(hash))
                    throw new Exception("Token is required");

                ValidateBackupHash(hash);

                try
                {
                    var filePath = string.IsNullOrEmpty(options.TmpAbsolutePath) ? Environment.Current.MapDataPath(options.TmpVirtualPath) : options.TmpAbsolutePath;

                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);

                    filePath = Path.Combine(filePath, $"{options.DbName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

                    this.LogMessage(LogLevel.Information, $"RemoteDbBackupMiddleware: Backup database {options.DbName} to {filePath}");
                    databaseDeployService.BackupLocalDb(options.RepositoryName, options.DbName, filePath);

                    context.Response.ContentType = "application/zip";
                    context.Response.StatusCode = 200;

                    // The temporary zip is opened without sharing and deleted when the stream
                    // closes after the copy. Any error in this block is rethrown wrapped, with the
                    // original as the inner exception.
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose);
                    await fs.CopyToAsync(context.Response.Body);
                }
                catch (Exception ex)
                {
                    throw new Exception("Backup error: " + ex.Message, ex);
                }
            }
            else
               await next.Invoke(context);
        }
    }
}
