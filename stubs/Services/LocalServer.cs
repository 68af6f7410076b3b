// Part of the web-service stand-ins: a small HTTP server on 127.0.0.1 (HttpListener) that hands each request to a handler.
using System.Net;

namespace CyteVan.StandIns;

public sealed class LocalServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly Func<HttpListenerContext, Task> handler;

    // Listens on a free port of this machine; BaseUrl ends with a slash.
    public LocalServer(Func<HttpListenerContext, Task> handler)
    {
        this.handler = handler;
        for (int attempt = 0; ; attempt++)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Clear(); listener.Prefixes.Add(BaseUrl);
            try { listener.Start(); break; } catch (HttpListenerException) when (attempt < 5) { }
        }
        _ = Task.Run(Loop);
    }

    public string BaseUrl { get; private set; }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try { await handler(context); }
                catch (Exception e) { try { await Reply(context, 500, "text/plain", System.Text.Encoding.UTF8.GetBytes(e.Message)); } catch { } }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    public static async Task Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public static async Task<byte[]> Body(HttpListenerContext context)
    {
        using var memory = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(memory);
        return memory.ToArray();
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}
