// Replacement for Microsoft.Web.Administration (not served; IIS can't run here): IIS's sites, bindings,
// applications and application pools, with the members the plug-ins call, kept by the stand-in in one
// JSON file (ServerManager.ConfigPath) that CommitChanges writes and a new ServerManager reads.
using System.Text.Json;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Unlike the library's ServerManager, this one is not IDisposable.
    /// </summary>
    public class ServerManager
    {
        /// <summary>Where the configuration is kept; by default iis/applicationHost.json in the host's data folder.</summary>
        public static string? ConfigPath { get; set; }

        private static string path => ConfigPath ?? Elvavex.Environment.Current.MapDataPath("iis/applicationHost.json");

        public ServerManager()
        {
            var stored = File.Exists(path) ? JsonSerializer.Deserialize<Configuration>(File.ReadAllText(path))! : new Configuration();
            Sites = stored.Sites;
            ApplicationPools = stored.ApplicationPools;
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new Configuration { Sites = Sites, ApplicationPools = ApplicationPools },
                new JsonSerializerOptions { WriteIndented = true }));
        }

        private class Configuration
        {
            public SiteCollection Sites { get; set; } = new();
            public ApplicationPoolCollection ApplicationPools { get; set; } = new();
        }
    }

    public class SiteCollection : List<Site>
    {
        public Site? this[string name] => this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A site with an http binding on the port and a root application in physicalPath.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            var site = new Site { Name = name, Id = Count == 0 ? 1 : this.Max(s => s.Id) + 1 };
            site.Bindings.Add($"*:{port}:", "http");
            var application = new Application { Path = "/" };
            application.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            site.Applications.Add(application);
            Add(site);
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; } = null!;
        public long Id { get; set; }
        public bool ServerAutoStart { get; set; }
        public string State { get; set; } = "Stopped";
        public BindingCollection Bindings { get; set; } = new();
        public List<Application> Applications { get; set; } = new();

        /// <summary>
        /// Start and Stop only set the State text here. The library's methods start or stop the
        /// site in IIS and return an ObjectState, and its State is an ObjectState value, not a
        /// string.
        /// </summary>
        public void Start() => State = "Started";
        public void Stop() => State = "Stopped";
    }

    public class BindingCollection : List<Binding>
    {
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding { BindingInformation = bindingInformation, Protocol = bindingProtocol };
            Add(binding);
            return binding;
        }
    }

    public class Binding
    {
        public string BindingInformation { get; set; } = null!;
        public string Protocol { get; set; } = null!;
    }

    public class Application
    {
        public string Path { get; set; } = null!;
        public string? ApplicationPoolName { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; set; } = new();
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        public VirtualDirectory? this[string path] => this.FirstOrDefault(d => d.Path == path);
    }

    public class VirtualDirectory
    {
        public string Path { get; set; } = null!;
        public string PhysicalPath { get; set; } = null!;
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool? this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; } = null!;
        public string? ManagedRuntimeVersion { get; set; }
    }
}
