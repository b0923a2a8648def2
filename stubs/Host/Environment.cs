// Stand-in for the host CMS: its environment (the service container the host sets, its data and web root
// folders) and its ForeignKey attribute, both in namespace Elvavex so that they win over System.Environment
// and over the DataAnnotations attribute in the host's plug-ins.
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex
{
    public class Environment
    {
        /// <summary>The host's service container; the host sets it once it is built.</summary>
        public static IServiceProvider? Services { get; set; }

        public static Environment Current { get; set; } = new Environment(Path.Combine(Path.GetTempPath(), "elvavex-data"));

        public string DataPath { get; }
        public string WebRootPath { get; }

        public Environment(string dataPath, string? webRootPath = null)
        {
            DataPath = Path.GetFullPath(dataPath);
            WebRootPath = Path.GetFullPath(webRootPath ?? Path.Combine(dataPath, "wwwroot"));
        }

        public static T? GetService<T>() => Services is null ? default : Services.GetService<T>();

        /// <summary>Maps a virtual path ("/tmp", "~/x") into the data folder.</summary>
        public string MapDataPath(string virtualPath) => map(DataPath, virtualPath);

        /// <summary>Maps a virtual path ("/files/a.pdf") into the web root folder.</summary>
        public string MapVirtualPath(string virtualPath) => map(WebRootPath, virtualPath);

        private static string map(string root, string virtualPath) =>
            Path.Combine(root, virtualPath.TrimStart('~').TrimStart('/', '\\').Replace('\\', '/'));
    }

    /// <summary>
    /// Relationship of a content type: on a single navigation the named property of this class holds the
    /// key; with IsSingle false the navigation is a collection and the named property sits on the other class.
    /// BackPropertyName names the navigation on the other side.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(string name) { Name = name; }
        public string Name { get; }
        public bool IsSingle { get; set; } = true;
        public string? BackPropertyName { get; set; }
    }
}
