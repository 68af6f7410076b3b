// Stand-in for plain download servers (the paint vendor's colour script, catalogue pages) on 127.0.0.1:
// PUT keeps the body under its path, GET returns what was kept there, or 404.
using System.Collections.Concurrent;

namespace CyteVan.StandIns;

public sealed class StoreServer : IDisposable
{
    readonly LocalServer server;
    readonly ConcurrentDictionary<string, (string Type, byte[] Body)> files = new();

    public StoreServer() => server = new LocalServer(async context =>
    {
        string path = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod == "PUT")
        {
            files[path] = (context.Request.ContentType ?? "application/octet-stream", await LocalServer.Body(context));
            await LocalServer.Reply(context, 201, "text/plain", []);
        }
        else if (context.Request.HttpMethod == "GET" && files.TryGetValue(path, out var file))
            await LocalServer.Reply(context, 200, file.Type, file.Body);
        else
            await LocalServer.Reply(context, 404, "text/plain", []);
    });

    public string BaseUrl => server.BaseUrl;

    public void Dispose() => server.Dispose();
}
