// Stand-in of the licence server: listens on 127.0.0.1 and refuses every activation (403), recording who asked.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace CyteVan.StandIns;

public sealed class LicenseServer : IDisposable
{
    readonly LocalServer server;

    public LicenseServer() => server = new LocalServer(async context =>
    {
        if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/activate"))
        {
            using var request = JsonDocument.Parse(await LocalServer.Body(context));
            Refused.Enqueue(request.RootElement.GetProperty("machine").GetString());
            await LocalServer.Reply(context, 403, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"no licence for this machine\"}"));
        }
        else await LocalServer.Reply(context, 404, "text/plain", []);
    });

    public string BaseUrl => server.BaseUrl;
    public ConcurrentQueue<string> Refused { get; } = new();

    public void Dispose() => server.Dispose();
}
