/*
 * Manages IIS sites through Microsoft.Web.Administration. CreateSite adds a port-80 site with host
 * bindings and an application pool if the site is missing, then commits and restarts it.
 * CreateSiteLocal makes sure the site exists and then points every application's root virtual
 * directory at the given path.
 */
using Elvavex.ProjectsLib.Models;
using Microsoft.Web.Administration;

namespace Elvavex.ProjectsLib.Services;

public class IISService
{
  public IISService()
  {
  }

  public void CreateSite(string domain, string projectPath, string appPoolName = "", string netVersion = "")
  {
    ServerManager serverManager = new ServerManager();
    Site site = null;
    try
    {
      // Any exception from this lookup is ignored and treated as a missing site.
      site = serverManager.Sites[domain];
    }
    catch { }
    if (site == null)
    {
      site = serverManager.Sites.Add(domain, projectPath, 80);
      site.ServerAutoStart = true;
      site.Bindings.Clear();
      site.Bindings.Add("*:80:" + domain, "http");
      site.Bindings.Add("*:80:www." + domain, "http");
      if (!string.IsNullOrEmpty(appPoolName))
        site.Applications[0].ApplicationPoolName = appPoolName;
      else
      {
        var poolName = domain + "_pool";
        var pool = serverManager.ApplicationPools[poolName];
        // An existing pool with this name is reused unchanged, so netVersion applies only to a new
        // pool.
        if (pool == null)
        {
          pool = serverManager.ApplicationPools.Add(poolName);
          if (!string.IsNullOrEmpty(netVersion))
            pool.ManagedRuntimeVersion = netVersion;
        }
        site.Applications[0].ApplicationPoolName = poolName;
      }
    }
    serverManager.CommitChanges();
    try
    {
      // A new manager loads the committed configuration for the restart; failures there are
      // ignored.
      serverManager = new ServerManager();
      site = serverManager.Sites[domain];
      site.Stop();
      site.Start();
    }
    catch { }
  }
  public void CreateSiteLocal(string path, string domain)
  {

    ServerManager serverManager = new ServerManager();
    Site site = serverManager.Sites[domain];
    if (site == null)
    {
      // A missing site is created with its own "<domain>_pool" pool, then reloaded through a new
      // manager so the loop sees it.
      CreateSite(domain, path, "", "");
      serverManager = new ServerManager();
      site = serverManager.Sites[domain];
    }
    foreach (Microsoft.Web.Administration.Application container in site.Applications)
      container.VirtualDirectories["/"].PhysicalPath = path;
    serverManager.CommitChanges();
  }
}
