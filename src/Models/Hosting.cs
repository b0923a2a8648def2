/*
 * Hosting content record with domain, admin, path and database connection data, plus helpers
 * derived from those fields. The database user, server and password are looked up in the parsed
 * RemoteDBConnection, with PathUser, DomainName and PathPassword as fallbacks. Both link builders
 * append the UUID and a hash that changes every second.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Cryptography;

namespace Elvavex.ProjectsLib.Models
{
    public class Hosting : ContentBase
    {

        public string FtpString => string.IsNullOrEmpty(Path) ? string.Empty : 
            Path.Replace("//", $"//{PathUser}:{PathPassword}@");

        public string GetApiHash() => $"{UUID}_{DateTime.Now:ddMMyyyy-HHmmss}".Encrypt();

        public string GetDbUser() =>
            ParseConnectionString().GetValueOrDefault("uid", PathUser);

        public Dictionary<string, string?> ParseConnectionString()
        {
            // Splits on ';' and then on the first '=' only, so pwd=a=b keeps a=b as the value. A
            // segment without '=', such as an empty trailing one, gets a null value. For repeated
            // keys only the first is kept, and keys keep their case. RemoteDBConnection must not
            // be null.
            return RemoteDBConnection.Split(';')
                .Select(s => new { key = s.Split('=', 2).FirstOrDefault(), value = s.Split('=', 2).Skip(1).FirstOrDefault() })
                .DistinctBy(it => it.key)
                .ToDictionary(it => it.key, it => it.value);
        }

        public string GetDbServer() =>
            ParseConnectionString().GetValueOrDefault("server", DomainName);

        public string GetDbPassword() =>
            ParseConnectionString().GetValueOrDefault("pwd", PathPassword);

        [NotMapped]
        public HostingType HostingType => (HostingType)Type;

        public string GetProjectsDbManagerUrl() =>
            "https://projects.devhost.example/projects/forpsi-mssql?hostingId=" + UUID + "&hash=" + GetApiHash().UrlEncode();

        public string GetProjectsAdminUrl() =>
            "https://projects.devhost.example/projects/admin-login?hostingId=" + UUID + "&hash=" + GetApiHash().UrlEncode();

        public override int Priority => 2;

        public Hosting() : base("Hosting") { Repository = "projects"; }

        public virtual string DomainName { get; set; } = null!;
        public virtual int Type { get; set; }
        public virtual string AdminUser { get; set; } = null!;
        public virtual string AdminPassword { get; set; } = null!;
        public virtual string Path { get; set; } = null!;
        public virtual string PathUser { get; set; } = null!;
        public virtual string PathPassword { get; set; } = null!;
        public virtual string DBName { get; set; } = null!;
        public virtual string RemoteDBConnection { get; set; } = null!;
        public virtual string LocalDBConnection { get; set; } = null!;
    }
}
