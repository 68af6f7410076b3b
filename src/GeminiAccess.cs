/*
 * Validates a Gemini API key, builds authenticated model requests, checks a configured model, and
 * turns failed responses into user-facing errors. Request runs ReadKey before building each
 * request and sends the key in a header. CheckModelAsync sends a metadata GET and hands the
 * response to EnsureSuccessAsync, which the chat client also calls after its POST.
 * EnsureSuccessAsync passes each status to GoogleStatus.Report and calls CostLedger.RecordAsync on
 * success. Otherwise it throws with a message taken from the error body or the status code.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

/// <summary>Gemini access rules shared by check and rendering.</summary>
internal static partial class GeminiAccess
{
    // The models address; the setting CYTEVAN_GEMINI_URL replaces it (the tests point it at a stand-in).
    private static readonly string Models = Environment.GetEnvironmentVariable("CYTEVAN_GEMINI_URL") ?? "https://generativelanguage.googleapis.com/v1beta/models/";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches EnsureSuccessAsync as a failure instead
    /// of being chased to another location.
    /// </summary>
    private static readonly HttpClient MetadataClient = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Returns the trimmed key or throws ArgumentException. Every check runs on the trimmed value,
    /// so "  abc  " yields "abc" while "a bc" fails the character test. Any value Guid.TryParse
    /// accepts is also refused.
    /// </summary>
    internal static string ReadKey(string input)
    {
        string key = input.Trim();
        if (key.Length is 0)
            throw new ArgumentException("Main API key is empty. Open Settings and paste your Gemini API key.");
        if (Guid.TryParse(key, out _))
            throw new ArgumentException("Main API key is a Revit document ID. Open Settings and paste your Gemini API key.");
        // Allowed keys are at most 4096 printable ASCII characters from '!' to '~', excluding both
        // quote marks and the backslash.
        if (key.Length > 4096 || key.Any(c => c is <= ' ' or >= (char)127 or '"' or '\'') || key.Contains(new string((char)92, 1), StringComparison.Ordinal))
            throw new ArgumentException("Main API key contains invalid characters. Open Settings and paste the key exactly.");
        return key;
    }

    /// <summary>
    /// POST addresses the model's generateContent method, and any other method addresses the model
    /// resource itself. The caller owns and disposes the returned message.
    /// </summary>
    internal static HttpRequestMessage Request(HttpMethod method, string model, string key)
    {
        string checkedKey = ReadKey(key);
        string suffix = method == HttpMethod.Post ? ":generateContent" : "";
        // The model comes from the user's own settings; percent-encoding keeps a pasted value on
        // its own path segment instead of letting characters like '#' or '?' turn into a query.
        string url = Models + Uri.EscapeDataString(model) + suffix;
        return new HttpRequestMessage(method, url) { Headers = { { "x-goog-api-key", checkedKey } } };
    }

    /// <summary>
    /// HTTP failures throw, and so does any name other than "models/" plus the exact model. A model
    /// lacking generateContent is reported in the returned text instead.
    /// </summary>
    internal static async Task<string> CheckModelAsync(string model, string key, CancellationToken token)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get, model, key);
        using HttpResponseMessage response = await MetadataClient.SendAsync(request, token);
        await EnsureSuccessAsync(response, model, token);
        using JsonDocument metadata = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        JsonElement result = metadata.RootElement;
        if (result.ValueKind is not JsonValueKind.Object || !result.TryGetProperty("name", out JsonElement name) ||
            name.ValueKind is not JsonValueKind.String || name.GetString() != "models/" + model)
            throw new InvalidOperationException("Model metadata did not match the configured model. Check the key and model name.");
        // supportedGenerationMethods can be absent, in which case support is unknown rather than absent.
        if (result.TryGetProperty("supportedGenerationMethods", out JsonElement methods) && methods.ValueKind is JsonValueKind.Array &&
            !methods.EnumerateArray().Any(item => item.ValueKind is JsonValueKind.String && item.GetString() == "generateContent"))
            return $"'{model}' exists but does not support generateContent. Pick a Gemini image model, e.g. gemini-3-pro-image-preview.";
        return $"'{model}' is reachable. Image rendering and adjustment chat will use this model on the next request.";
    }

    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, string model, CancellationToken token)
    {
        int status = (int)response.StatusCode;
        // The flag is true for every status below 500 except 429: 200 and 404 pass true, while 429
        // and 503 pass false.
        GoogleStatus.Report(model, status is < 500 and not 429, status);
        if (response.IsSuccessStatusCode)
        {
            await CostLedger.RecordAsync(response, model, token);
            return;
        }
        // The value is 2 for a path ending in :generateContent and 1 otherwise, including a
        // response with no request URI. The message cases below depend on it.
        int endpoint = response.RequestMessage?.RequestUri?.AbsolutePath is string { Length: > 0 } path &&
            path.EndsWith(":generateContent", StringComparison.Ordinal) ? 2 : 1;
        // Stays null unless the body holds a matching error.message. An unparsable body's
        // JsonException is swallowed so the status fallback still applies.
        string? detail = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (doc.RootElement.ValueKind is JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out JsonElement err) && err.ValueKind is JsonValueKind.Object &&
                err.TryGetProperty("message", out JsonElement msg) && msg.ValueKind is JsonValueKind.String)
                detail = endpoint switch {
                    2 when msg.GetString() is "Invalid value at 'image.mime_type' (type.googleapis.com/google.protobuf.StringValue), \"image/webp\"" or "Invalid value at 'image.mime_type' (type.googleapis.com/google.protobuf.StringValue), \"image/png\"" => "Image rendering only accepts PNG or JPEG. Save this image as PNG or JPG and select that local file, or choose 1024 PNG and rerun to let Revit write the capture.",
                    2 when msg.GetString() == "Generation of images (modality: IMAGE) is not supported for model '" + model + "'" => "'" + model + "' is a text model and cannot create images. Use gemini-3-pro-image-preview or gemini-2.5-flash-image.",
                    1 or 2 when msg.GetString()?.StartsWith("[429 ", StringComparison.Ordinal) is true => ProviderProtection.Text,
                    1 or 2 when msg.GetString()?.StartsWith("[503 ", StringComparison.Ordinal) is true => "Google rate-limited this model. Wait and retry; lower batches use fewer calls when provider protection is off.",
                    2 when msg.GetString() == "Request contains an invalid argument." => "Adjustment chat was rejected. Retry or switch the chat model under Settings > AI.",
                    _ => null
                };
        }
        catch (JsonException) { }
        // Example: a 404 whose body matches no case throws "Gemini HTTP 404: Model 'x' was not
        // found. Check the exact Gemini model name."
        detail ??= status switch {
            400 => "Model metadata request was rejected. Check key and model name.",
            401 => "Gemini rejected the API key. Check it in Settings.",
            403 => "Gemini refused model metadata on the chosen API tier.",
            404 => $"Model '{model}' was not found. Check the exact Gemini model name.",
            429 => "Google rate-limited this model. Wait and retry.",
            _ => "Gemini model metadata request failed."
        };
        throw new InvalidOperationException($"Gemini HTTP {(int)response.StatusCode}: {detail}");
    }
}
