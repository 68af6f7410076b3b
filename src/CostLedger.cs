/*
 * Holds the local cost ledger's building blocks: a folder under the session store's data root, an
 * ambient Feature label, per-model rates and default feature labels, and a reader for usage
 * counters in JSON. Feature lives in an AsyncLocal, so each asynchronous flow sees its own value.
 * Price and DefaultFeature match model names by lower-cased substrings in a fixed order.
 */
namespace CyteVan;

using System.IO;
using System.Net.Http;
using System.Text.Json;

/// <summary>
/// Local accounting for model usage, kept in a folder under the plugin's data root.
/// </summary>
internal static class CostLedger
{
    internal static string Folder => Path.Combine(GeminiSessionStore.DefaultRoot, "costs");

    /// <summary>Set by a feature around its model call so the ledger knows who spent. Ambient, not
    /// threaded through every call: an AsyncLocal flows with the calling task and never leaks
    /// between features running on different tasks.</summary>
    internal static string? Feature
    {
        get => CurrentFeature.Value;
        set => CurrentFeature.Value = value;
    }

    /// <summary>
    /// A value set inside an async flow is seen by code it awaits, but changes made in a child flow
    /// do not return to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentFeature = new();

    private static readonly object Gate = new();

    /// <summary>Rates for a model, matched against its lower-cased name.</summary>
    private static (double Input, double Output, double Image, double Video) Price(string model)
    {
        // The first match wins, so order matters: "gemini-2.5-flash-lite" contains "flash-lite"
        // and gets (0.25, 1.50, 0, 0) before the "2.5-flash" test is reached.
        var m = model.ToLowerInvariant();
        if (m.Contains("3.1-pro")) return (2, 12, 120, 00);
        if (m.Contains("3-flash")) return (0.50, 3, 60, 00);
        if (m.Contains("2.5-pro")) return (1.5, 7.50, 30, 00);
        if (m.Contains("imagen")) return (1.5, 9, 00, 12);
        if (m.Contains("flash-lite")) return (0.25, 1.50, 00, 00);
        if (m.Contains("2.5-flash")) return (0.75, 3.75, 00, 00);
        if (m.Contains("veo-3.1-fast")) return (4, 20, 00, 00);
        if (m.Contains("embedding")) return (2, 12, 00, 00);
        // Any model name that matches nothing gets these rates.
        return (0.50, 3, 00, 00);
    }

    private static string DefaultFeature(string model)
    {
        var m = model.ToLowerInvariant();
        // The exact embedding id is checked before the substring tests.
        if (m == "gemini-embedding-001") return "ImageEmbedding";
        if (m.Contains("imagen")) return "Imagen";
        // Any name containing "veo" or "2.5-pro" is labelled Video.
        if (m.Contains("veo") || m.Contains("2.5-pro")) return "Video";
        return "PromptRequest";
    }

    /// <summary>
    /// Returns 0 when the property is missing or does not hold a whole number that fits in a long.
    /// </summary>
    private static long Count(string name, ref JsonElement usage)
        => usage.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Reads the usage counters of a successful reply and appends one line (time, feature, model,
    /// tokens and the cost at the model's rates per million tokens) to this month's ledger file.
    /// A reply without usageMetadata records nothing.
    /// </summary>
    internal static async Task RecordAsync(HttpResponseMessage response, string model, CancellationToken token)
    {
        string body = await response.Content.ReadAsStringAsync(token);
        JsonElement usage;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("usageMetadata", out usage)) return;
            usage = usage.Clone();
        }
        catch (JsonException) { return; }
        long input = Count("promptTokenCount", ref usage);
        long output = Count("candidatesTokenCount", ref usage) + Count("thoughtsTokenCount", ref usage);
        long image = 0;
        if (usage.TryGetProperty("candidatesTokensDetails", out var details) && details.ValueKind == JsonValueKind.Array)
            foreach (var element in details.EnumerateArray())
            {
                var detail = element;
                if (detail.TryGetProperty("modality", out var modality) && modality.GetString() == "IMAGE")
                    image += Count("tokenCount", ref detail);
            }
        var rate = Price(model);
        double cost = (input * rate.Input + (output - image) * rate.Output + image * rate.Image) / 1_000_000;
        string line = JsonSerializer.Serialize(new
        {
            utc = DateTime.UtcNow.ToString("O"), feature = Feature ?? DefaultFeature(model), model,
            inputTokens = input, outputTokens = output, imageTokens = image, usd = cost
        });
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, DateTime.UtcNow.ToString("yyyy-MM") + ".jsonl"), line + Environment.NewLine);
        }
    }
}
