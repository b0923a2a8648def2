// Starts the small web servers in this folder that stand in for outside services, on 127.0.0.1 at a free port.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Stubs.Servers;

public static class LocalWebServer
{
    public static async Task<WebApplication> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        return app;
    }
}
