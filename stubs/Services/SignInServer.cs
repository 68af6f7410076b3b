// Stand-in of the sign-in service EmailLogin uses (e-mail one-time codes) on 127.0.0.1: auth/v1/otp sends a fresh code
// to a known account's mailbox (kept here in Mailbox), auth/v1/verify exchanges that e-mail and code for an access token.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyteVan.StandIns;

public sealed class SignInServer : IDisposable
{
    readonly LocalServer server;

    public SignInServer(string apiKey, params string[] accounts) => server = new LocalServer(async context =>
    {
        string path = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod != "POST" || context.Request.Headers["apikey"] != apiKey)
        {
            await Json(context, 401, new JsonObject { ["msg"] = "Invalid API key" });
            return;
        }
        using var body = JsonDocument.Parse(await LocalServer.Body(context));
        string email = body.RootElement.GetProperty("email").GetString();
        if (path.EndsWith("/auth/v1/otp") && accounts.Contains(email))
        {
            Mailbox[email] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            await Json(context, 200, new JsonObject());
        }
        else if (path.EndsWith("/auth/v1/otp"))
            await Json(context, 422, new JsonObject { ["msg"] = "Signups not allowed for otp" });
        else if (path.EndsWith("/auth/v1/verify") && Mailbox.TryRemove(new(email, body.RootElement.GetProperty("token").GetString())))
            await Json(context, 200, new JsonObject { ["access_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ["token_type"] = "bearer", ["user"] = new JsonObject { ["email"] = email } });
        else
            await Json(context, 403, new JsonObject { ["msg"] = "Token has expired or is invalid" });
    });

    public string BaseUrl => server.BaseUrl;
    // The last code sent to each account, as its mail would carry it.
    public ConcurrentDictionary<string, string> Mailbox { get; } = new();

    static Task Json(System.Net.HttpListenerContext context, int status, JsonNode body) =>
        LocalServer.Reply(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()));

    public void Dispose() => server.Dispose();
}
