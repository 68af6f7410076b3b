/*
 * Checks an HTTPS update server for a newer build of the plug-in, downloads its installer into
 * local app data and starts it once the host process exits. Settings reads the endpoint and access
 * token from assembly metadata. CheckAsync sends the token as a request header, reads the first
 * row of the JSON array it gets back, and returns an Available record only for a higher version
 * whose URL is on the same host under the expected path. DownloadAsync turns that record into a
 * verified file path, and ApplyAsync launches that path. Both requests go through one shared
 * HttpClient.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CyteVan;

internal static class PluginUpdates
{
    /// <summary>
    /// With redirects off, a 3xx answer counts as a non-success status, so the check returns null
    /// and the download throws. The ten-minute timeout covers the whole installer download.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// When set, ApplyAsync passes the installer path to this delegate instead of starting
    /// PowerShell.
    /// </summary>
    internal static Func<string, Task<string>>? ApplyOverride { get; set; }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any published version above that
    /// counts as newer.
    /// </summary>
    internal static Version Current => typeof(PluginUpdates).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Any host other than Revit gets the AutoCAD product name in the manifest path.
    /// </summary>
    private static string Product => HostApp.Name == string.Concat("Rev", "it") ? "Galdetra-for-Revit" : "Galdetra-for-AutoCAD";

    /// <summary>
    /// Returns null, which turns off update checks, unless the endpoint is an absolute https URI
    /// and the token is non-blank and starts with MQBV-.
    /// </summary>
    private static (Uri Endpoint, string Token)? Settings()
    {
        // ToDictionary throws if two metadata entries share a key.
        var values = typeof(PluginUpdates).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(x => x.Key, x => x.Value);
        string endpoint = values.GetValueOrDefault(string.Concat("Galdetra", "Update", "Endpoint")) ?? string.Empty;
        string token = values.GetValueOrDefault("UPDATE_TOKEN_KEY_PLACEHOLDER") ?? string.Empty;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(token) || !token.StartsWith("MQBV-"))
        {
            return null;
        }
        return (uri, token);
    }

    internal static async Task<Available?> CheckAsync(CancellationToken token)
    {
        if (Settings() is not { } settings)
        {
            return null;
        }
        (Uri endpoint, string tokenValue) = settings;
        Uri manifest = new(endpoint, string.Concat("/updates/v1/", Product));
        using HttpRequestMessage request = new(HttpMethod.Get, manifest);
        request.Headers.Add(string.Concat("MQ", "BV"), tokenValue);
        using HttpResponseMessage response = await Client.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        // A body that is not an array, or an empty array, means nothing is published.
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
        {
            return null;
        }
        JsonElement row = document.RootElement[0];
        if (!Version.TryParse(row.GetProperty(string.Concat("mque", "rsion", "mj", "gx")).GetString(), out Version? remote))
        {
            return null;
        }
        Version local = Current;
        Version left = new(remote.Major, remote.Minor, Math.Max(0, remote.Build));
        Version right = new(local.Major, local.Minor, Math.Max(0, local.Build));
        if (left <= right)
        {
            return null;
        }
        string url = row.GetProperty(string.Concat("menor", "Url", "kjke")).GetString() ?? string.Empty;
        // Any download URL that is not https, is on another host or sits outside
        // /galdetra-deploy-bvite/ drops the update.
        if (!IsOwnBucket(endpoint, url))
        {
            return null;
        }
        // The hash and the notes are optional string properties: a missing or non-string value
        // gives null, and the notes default to empty.
        return new(remote, url, Optional(row, "MQsha256"), Optional(row, "MQnotes") ?? string.Empty);
    }

    private static bool IsOwnBucket(Uri endpoint, string url)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == endpoint.Host
            && uri.AbsolutePath.StartsWith("/galdetra-deploy-bvite/", StringComparison.Ordinal);

    internal static async Task<string> DownloadAsync(Available update, CancellationToken token)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galdetra", "Updates");
        Directory.CreateDirectory(folder);
        // The file name is the last segment of the URL path; a URL ending in / gives an empty name
        // and is rejected.
        string name = Path.GetFileName(new Uri(update.Url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidOperationException("Nome do atualizador inválido.");
        }
        string target = Path.Combine(folder, name);
        // The data goes to a .download sibling first, so the target is replaced only after the
        // copy finishes and the hash check passes.
        string temporary = target + ".download";
        using (HttpResponseMessage response = await Client.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(string.Concat("Download indisponível ", $"{(int)response.StatusCode}", "."));
            }
            using Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using FileStream output = File.Create(temporary);
            await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
        }
        // The check runs when the record carries a 64-character hash. It compares the hex SHA-256
        // of the file ignoring case, and on a mismatch it deletes the temporary file before
        // throwing.
        if (update.Sha256 is { Length: 64 } expected && !string.Equals(RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(File.ReadAllBytes(temporary))), expected, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(temporary); } catch (IOException) { }
            throw new InvalidOperationException("Integridade do atualizador inválida.");
        }
        RuntimeCompatibility.ReplaceFile(temporary, target);
        return target;
    }

    internal static Task<string> ApplyAsync(string path)
    {
        if (ApplyOverride is { } apply)
        {
            return apply(path);
        }
        int pid = Environment.ProcessId;
        // The script waits up to 90 seconds for this process to exit, then runs the installer
        // silently with close-and-restart-applications switches and passes on any nonzero exit
        // code. Single quotes in the path are doubled to keep it one literal.
        string script = string.Concat("$ErrorActionPreference = 'Stop'\nWait-Process -Id ", pid.ToString(), " -Timeout 90 -ErrorAction SilentlyContinue\n$p = Start-Process -FilePath '", path.Replace("'", "''"), "' -ArgumentList '/SILENT', '/NORESTART', '/CLOSEAPPLICATIONS', '/RESTARTAPPLICATIONS' -WindowStyle Normal -Wait -PassThru\nif ($p.ExitCode -ne 0) { exit $p.ExitCode }");
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // Returns at once after the launch, so the message does not reflect how the installer
        // ends.
        return Task.FromResult("Atualização iniciada. Revit e AutoCAD serão fechados para concluir a instalação; documentos salvos serão reabertos, demais sessões serão encerradas.");
    }

    private static string? Optional(JsonElement row, string name)
        => row.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal sealed record Available(Version Version, string Url, string? Sha256, string Notes);
}
