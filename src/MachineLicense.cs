/*
 * Holds this machine's licence. Authorize asks the licence server to activate this machine and
 * grants use only when the server answers with a licence id; any other answer, or no answer, is a
 * refusal. TraceId names this machine without showing its name; rendered images are marked with it.
 */
namespace CyteVan;

using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.UI;

internal static class MachineLicense
{
    // The licence server's address; the setting CYTEVAN_LICENSE_URL replaces the placeholder.
    static readonly string Server = Environment.GetEnvironmentVariable("CYTEVAN_LICENSE_URL") ?? "https://YOUR_LICENSE_SERVER/";

    // The licence granted in this session; null until Authorize succeeds.
    internal static Guid? Active { get; private set; }

    internal static string TraceId { get; } =
        RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];

    internal static bool Authorize(IntPtr owner)
    {
        Active = null;
        try
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            using var response = client.PostAsJsonAsync(new Uri(new Uri(Server), "activate"), new { machine = TraceId })
                .GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                using var answer = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                if (answer.RootElement.TryGetProperty("license", out var id) && Guid.TryParse(id.GetString(), out var license))
                {
                    Active = license;
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException
            or UriFormatException or InvalidOperationException)
        {
        }
        TaskDialog.Show("Licence", "This computer has no active licence.");
        return false;
    }
}
