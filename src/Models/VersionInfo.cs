/*
 * Describes a site's name, paths and versions.
 */
using System;

namespace Elvavex.ProjectsLib.Models
{
    public class VersionInfo
    {
        public string SiteName { get; set; }
        public Version WebconfigVersion { get; set; }
        public bool Unknown { get; set; } = false;
        public string SitePath { get; set; }
        public Version SiteVersion { get; set; }
        /// <summary>
        /// Prefers SiteVersion and falls back to WebconfigVersion; null when both are null.
        /// </summary>
        public Version Version { get => SiteVersion ?? WebconfigVersion; }
        public string WebConfigPath { get; set; }  
    }
}
