/*
 * Builds a per-project gallery of saved render results for the post panel, and turns the panel's
 * AI requests into Gemini calls. PostHost.ForProject reads the recent history entries and skips
 * deleted ones. For each remaining entry it picks the fidelity-logo variant when that file exists
 * and the saved logo is enabled, then records an id-to-file mapping and a gallery item with a
 * small JPEG thumbnail. LoadImage later reads the full file through that mapping. PostAi.AskAsync
 * builds a prompt and a response schema chosen by the request's Mode, sends them, and returns the
 * model's JSON text as a detached JsonElement.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyteVan;

/// <summary>One Gemini question from the left (post) panel: the post board or an Instagram caption.</summary>
internal sealed record PostAiRequest(string Mode, string Goal, string Tone, string Caption, string Project, string View, int Slides, byte[] Image);

/// <summary>Everything the left (post) panel needs from the plugin that a web page cannot do: real
/// image bytes from saved results, full-size on demand, and the per-project gallery (a result with
/// the logo switched on shows its fidelity-logo variant).</summary>
internal sealed class PostHost
{
    /// <summary>
    /// Maps a history entry id to the file picked for it, either the plain result or the logo
    /// variant. Only ForProject fills it and only LoadImage reads it, with ordinal keys, so ids
    /// must match exactly.
    /// </summary>
    private readonly Dictionary<string, string> paths = new(StringComparer.Ordinal);

    /// <summary>
    /// Items appear in the order RenderHistoryStore.Recent returned the entries, and each Id is
    /// also a key in paths.
    /// </summary>
    public List<PostGalleryItem> Gallery { get; } = new();

    /// <summary>The one Gemini call of the post brain.</summary>
    public Func<PostAiRequest, CancellationToken, Task<JsonElement>>? Ai { get; init; }

    /// <summary>Expands an image for the post frame.</summary>
    public Func<byte[], string, CancellationToken, Task<byte[]>>? Expand { get; init; }

    /// <summary>The original frame behind the expand toggle.</summary>
    public byte[]? Original { get; init; }

    /// <summary>The picked image in full size (the frame, the post board, the caption).</summary>
    public (byte[] Bytes, string Name)? LoadImage(string id)
        => paths.TryGetValue(id, out var file) && File.Exists(file)
            ? (File.ReadAllBytes(file), Gallery.FirstOrDefault(g => g.Id == id)?.Name ?? "Render")
            : null;

    /// <summary>The project's gallery: every non-deleted result with a thumbnail, the fidelity-logo
    /// variant in place of the plain result when its logo is on. Unreadable history leaves the
    /// gallery empty.</summary>
    internal static PostHost ForProject(string root, string projectKey,
        Func<PostAiRequest, CancellationToken, Task<JsonElement>>? ai,
        Func<byte[], string, CancellationToken, Task<byte[]>>? expand = null, byte[]? original = null, int limit = 36)
    {
        // The host is created first so the early return on an unreadable history still carries the
        // AI, expand and original-frame values.
        var host = new PostHost { Ai = ai, Expand = expand, Original = original };
        List<RenderHistoryEntry> recent;
        // Only these three exception types yield an empty gallery; any other exception from the
        // history read propagates to the caller.
        try { recent = RenderHistoryStore.Recent(root, projectKey, limit, 0); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return host; }

        foreach (var entry in recent)
        {
            // The per-entry try means one broken session drops only that entry, and the loop goes
            // on with the rest.
            try
            {
                if (RenderHistoryStore.IsDeleted(root, entry.Id)) continue;
                var session = RenderHistoryStore.ReadSession(root, entry.Id);
                var folder = GeminiSessionStore.Folder(root, session.Id);
                // The plain result path is the default; the variant replaces it only after both
                // checks below pass.
                var file = GeminiSessionStore.ResultPath(root, session);
                var variant = Path.Combine(folder, GeminiSessionStore.FidelityVariantFile);
                try
                {
                    // The variant needs both its file on disk and an enabled logo in the session's
                    // logo folder, so a leftover variant with the logo switched off is ignored.
                    if (File.Exists(variant) && LogoSnapshot.LoadFolder(Path.Combine(folder, GeminiSessionStore.LogoFolderName)).Settings.Enabled)
                        file = variant;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or JsonException) { /* variant unreadable: the plain result stays */ }
                // Checked after the variant choice, so an entry whose plain result is gone and has
                // no usable variant is left out.
                if (!File.Exists(file)) continue;
                // An unparseable CreatedUtc gives an empty string, and the label below then drops
                // the " · " separator, leaving just "AI render" or the prefix.
                var when = DateTimeOffset.TryParse(entry.CreatedUtc, out var created)
                    ? created.ToLocalTime().ToString("yyyy. MMM d. HH:mm", System.Globalization.CultureInfo.CurrentCulture)
                    : "";
                // View names that start with the prefix, in any letter case, are labelled with the
                // prefix itself instead of "AI render".
                var isFrame = entry.ViewName.StartsWith(RenderHistory.GaldetraSourcePrefix, StringComparison.OrdinalIgnoreCase);
                // The path is stored before Thumb runs, so if decoding fails, the id stays
                // loadable but gets no gallery item, and LoadImage then falls back to the name
                // "Render".
                host.paths[entry.Id] = file;
                host.Gallery.Add(new PostGalleryItem(entry.Id, entry.ViewName,
                    (isFrame ? RenderHistory.GaldetraSourcePrefix : "AI render") + (when.Length > 0 ? " · " + when : ""), Thumb(file)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or JsonException or InvalidOperationException)
            { /* one missing session does not hide the rest */ }
        }
        return host;
    }

    /// <summary>A decoded 260-px-wide JPEG of the file: the gallery strip never ships a full-size
    /// result through the page.</summary>
    private static byte[] Thumb(string path)
    {
        // The stream lives until the method returns; OnLoad caching decodes everything during
        // EndInit, so the bitmap no longer needs the stream afterwards.
        using var stream = File.OpenRead(path);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Only the width is set, so WPF keeps the aspect ratio: a 2600×1300 render decodes to
        // 260×130.
        image.DecodePixelWidth = 260;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the decoded bitmap read-only and usable from other threads before it is
        // re-encoded.
        image.Freeze();
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        return memory.ToArray();
    }
}

/// <summary>The post brain's one Gemini call: the post board designs or an Instagram caption. The
/// plugin builds the request and returns the model's JSON answer.</summary>
internal static class PostAi
{
    /// <summary>
    /// One client serves every call; redirects are not followed, and a request still running after
    /// two minutes is cancelled by the timeout.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };

    private static readonly string PostRules = "You design Instagram posts that present an architectural render. Answer only with JSON that follows the given schema.";

    private static readonly string CaptionRules = "You write Instagram captions for architectural renders. Answer only with JSON that follows the given schema.";

    internal static async Task<JsonElement> AskAsync(string key, PostAiRequest request, CancellationToken token)
    {
        // The comparison is exact and case-sensitive, so any Mode other than "board" takes the
        // caption path.
        var boardAsk = request.Mode == "board";
        var user = new StringBuilder();
        // The tone line is always sent and falls back to a default feeling when none is given.
        user.Append("Desired feeling: ").AppendLine(string.IsNullOrWhiteSpace(request.Tone) ? "premium and inviting" : request.Tone.Trim());
        if (!string.IsNullOrWhiteSpace(request.Project)) user.Append("Project: ").AppendLine(request.Project.Trim());
        if (!string.IsNullOrWhiteSpace(request.View)) user.Append("Picked image: ").AppendLine(request.View.Trim());
        // A slide count of 0 or 1 adds nothing, so only counts above one ask for a swipe post.
        if (request.Slides > 1) user.Append("Make this a swipe post of ").Append(request.Slides).AppendLine(" slides that tell one story.");
        if (!string.IsNullOrWhiteSpace(request.Goal)) user.Append("Designer's note: ").AppendLine(request.Goal.Trim());
        // In caption mode, the Caption field is sent untrimmed under the layout label, giving the
        // model the chosen layout to write about.
        if (!boardAsk) user.Append("The post image layout for this caption: ").AppendLine(request.Caption);

        // The text part goes first, and the optional image is added after it.
        var parts = new List<object> { new { text = user.ToString() } };
        // An empty byte array sends a text-only request; any bytes that are sent are labelled as
        // JPEG.
        if (request.Image.Length > 0) parts.Add(new { inlineData = new { mimeType = GeminiAccess.Jpeg, data = Convert.ToBase64String(request.Image) } });

        // Every text field except tracking is required, so the model may leave tracking out of a
        // text item.
        var textItem = new
        {
            type = GeminiAccess.Object,
            properties = new
            {
                text = new { type = GeminiAccess.String },
                role = new { type = GeminiAccess.String, @enum = new[] { "headline", "subhead", "body", "tag" } },
                font = new { type = GeminiAccess.String, @enum = new[] { "serif", "sans", "display", "script", "mono", "condensed", "rounded", "slab", "didone", "grotesk", "humanist", "geometric", "handwritten", "stencil" } },
                weight = new { type = GeminiAccess.String, @enum = new[] { "Light", "Regular", "Bold", "Heavy" } },
                size = new { type = GeminiAccess.Number },
                upper = new { type = GeminiAccess.Boolean },
                tracking = new { type = GeminiAccess.Number },
                x = new { type = GeminiAccess.Number },
                y = new { type = GeminiAccess.Number },
                align = new { type = GeminiAccess.String, @enum = new[] { "left", "center", "right" } },
                effect = new { type = GeminiAccess.String, @enum = new[] { "none", "shadow", "outline", "glow", "box", "underline", "highlight" } },
                ink = new { type = GeminiAccess.String },
                effectColor = new { type = GeminiAccess.String }
            },
            required = new[] { "text", "role", "font", "weight", "size", "upper", "x", "y", "align", "effect", "ink", "effectColor" }
        };

        // All eight shape fields are required.
        var shapeItem = new
        {
            type = GeminiAccess.Object,
            properties = new
            {
                kind = new { type = GeminiAccess.String, @enum = new[] { "rect", "line", "circle", "band", "frame" } },
                x = new { type = GeminiAccess.Number },
                y = new { type = GeminiAccess.Number },
                w = new { type = GeminiAccess.Number },
                h = new { type = GeminiAccess.Number },
                color = new { type = GeminiAccess.String },
                fill = new { type = GeminiAccess.Boolean },
                opacity = new { type = GeminiAccess.Number }
            },
            required = new[] { "kind", "x", "y", "w", "h", "color", "fill", "opacity" }
        };

        object schema;
        if (!boardAsk)
        {
            // The caption mode accepts a single caption string and nothing else.
            schema = new
            {
                type = GeminiAccess.Object,
                properties = new { caption = new { type = GeminiAccess.String } },
                required = new[] { "caption" }
            };
        }
        else
        {
            // The board mode also asks for hashtags, a post format and a list of designs, each
            // built from the text and shape items above.
            schema = new
            {
                type = GeminiAccess.Object,
                properties = new
                {
                    caption = new { type = GeminiAccess.String },
                    hashtags = new { type = GeminiAccess.Array, items = new { type = GeminiAccess.String } },
                    format = new { type = GeminiAccess.String, @enum = new[] { "single", "carousel", "story" } },
                    designs = new
                    {
                        type = GeminiAccess.Array,
                        items = new
                        {
                            type = GeminiAccess.Object,
                            properties = new
                            {
                                name = new { type = GeminiAccess.String },
                                concept = new { type = GeminiAccess.String },
                                texts = new { type = GeminiAccess.Array, items = textItem },
                                shapes = new { type = GeminiAccess.Array, items = shapeItem }
                            },
                            required = new[] { "name", "concept", "texts", "shapes" }
                        }
                    }
                },
                required = new[] { "caption", "hashtags", "format", "designs" }
            };
        }

        using var message = GeminiAccess.Request(HttpMethod.Post, GeminiAccess.TextModel, key);
        // The board call runs at a higher temperature (1.1) than the caption call (0.7), which
        // gives more varied layouts and steadier captions.
        var payload = new
        {
            systemInstruction = new { parts = new[] { new { text = boardAsk ? PostRules : CaptionRules } } },
            contents = new[] { new { role = "user", parts = parts.ToArray() } },
            generationConfig = new { responseMimeType = GeminiAccess.Json, responseSchema = schema, temperature = boardAsk ? 1.1 : 0.7 }
        };
        // Default serializer options keep the property names as written, and the @enum identifiers
        // are written as "enum".
        message.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, GeminiAccess.Json);
        CostLedger.Feature = "Post board AI";
        using var response = await Client.SendAsync(message, token);
        // A failed status is handled here, before any parsing is attempted.
        await GeminiAccess.EnsureSuccessAsync(response, GeminiAccess.TextModel, token);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // A reply missing candidates, content or parts throws InvalidOperationException, in either
        // mode.
        if (!document.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0
            || !candidates[0].TryGetProperty("content", out var content) || !content.TryGetProperty("parts", out var answerParts))
            throw new InvalidOperationException("Gemini sent no answer for the post board.");
        // Parts flagged thought:true are dropped, and the remaining text parts are joined in
        // order. For example, {"text":"{\"capt"} followed by {"text":"ion\":\"Hi\"}"} becomes
        // {"caption":"Hi"}. Parts without text add nothing, and text that is not valid JSON throws
        // JsonException.
        using var answer = JsonDocument.Parse(string.Concat(answerParts.EnumerateArray().Where(p => !p.TryGetProperty("thought", out var thought) || thought.ValueKind != JsonValueKind.True).Select(p => p.TryGetProperty("text", out var text) ? text.GetString() : null)));
        // Cloning detaches the result from the document, which is disposed when the method
        // returns.
        return answer.RootElement.Clone();
    }
}
