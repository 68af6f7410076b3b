/*
 * Sends a finished render and a real photo of the same room to a Gemini model, with a fixed
 * instruction and a JSON response schema, and turns the reply into a ReviewResult. ReviewAsync
 * builds and posts the request, then joins the non-thought text parts of the first candidate and
 * hands that text to Parse. Parse clamps the score, keeps only well-formed boxes, ranks findings
 * by severity and supplies a verdict when none came back. ToJson writes a result back out under
 * the same field names.
 */
using System.Net.Http;
using System.Text.Json;

namespace CyteVan;

/// <summary>One finding of the second AI reading pass: what is off, why it hurts the realism
/// verdict, how to fix it, and — when it points at somewhere — where it is.</summary>
internal sealed record ReviewItem(int Number, string Severity, string Category, string Title,
                                  string Detail, string Fix, int[] Box);

internal sealed record ReviewResult(double Score, string Verdict, IReadOnlyList<ReviewItem> Items);

/// <summary>
/// The second reading pass over a FINISHED image: the camera render together with a real
/// photograph of the same room.  The model looks for the details that still give the work
/// away and returns a score, a verdict and a ranked list of findings.
/// </summary>
internal static class ImageReview
{
    /// <summary>
    /// Every review shares this client. It does not follow redirects, and it cancels a call that is
    /// still running after three minutes.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>Coordinates are 0–1000 against the width and height of the FIRST image sent.</summary>
    private static readonly string Instructions = """
        You are reading a finished architectural image a second time, looking ONLY for what is
        still off — the artist already made it look realistic, and must not undo that work.

        The image you receive is, in this order: [1] the CAMERA RENDER and then [2] a REAL
        PHOTOGRAPH of the same room; either may be missing.  Every image that follows is a material
        reference, not your work: its label gives its class (for example "cerâmica — azulejo
        branco" or "taco de madeira") — compare each surface in your work against the class it
        belongs to, not against the reference picture itself.  Your coordinates are 0–1000 against
        the width and height of image [1].

        Look for things like: a surface that should be something else (a slab where there should be
        clay tile, a white cube where a staircase should be), a grain or rhythm or space done by
        hand instead of repeated, values that say metal where wood is, a wall or slope that ended
        too early, a reflection that belongs to another room, a seam that marks a second canvas.

        Judge DESIGN too, not only surfaces: an adjacent structure joined as one plain triangular
        roof with no framing; an opening clipped mid-wall through its framing or a hole left
        through a ceiling; a curved element drawn as a skewed polygon or a patch; claddings that
        change without a joint or a frame; a compound roof still drawn as two sheets of differing
        hue; a vegetation surface that never leaves its page or is scattered too evenly — and a
        level of detail out of balance with the rest of the scene.

        IGNORE the photographic noise and grain the render deliberately carries — it is not a flaw.
        Do not comment on the camera, framing, exposure or lens: those are fixed by the assistant.
        Name only what you can see. 4 to 8 findings, the worst first, each with where it is, why it
        hurts the verdict, and how to fix it. If the image justifies none beyond 3, return fewer.

        SCORE is how convincing the image is to a practising architect: 10 is "I would put my name
        on this board", 7 is a good render, 5 is a competent render that shows it is a render,
        below 4 is a failure. Be honest — a flattering number is worthless here.

        Write every title, detail and fix in PORTUGUESE (pt-BR), as a person addresses a person,
        naming things in the words the professions use — taco, azulejo, cimalha, rodapé,
        peitoril, esquadria, fachada, brise. Keep technical names (e.g. sRGB) as they are.
        """;

    /// <summary>
    /// Each stage here can throw: through the token, EnsureSuccessAsync, an
    /// InvalidOperationException for a reply with no candidate content, or a JsonException from
    /// Parse when the joined text is not JSON.
    /// </summary>
    internal static async Task<ReviewResult> ReviewAsync(string key, byte[] capture, byte[] photo,
                                                         string notes, CancellationToken token)
    {
        using var request = GeminiAccess.Request(HttpMethod.Post, GeminiAccess.Images, key);
        // Each text label comes before the image it names, which ties the instruction's [1] and
        // [2] to the capture and the photo. Box coordinates refer to the image after the [1]
        // label.
        var parts = new List<object>
        {
            new { text = "[1] RENDERIZAÇÃO DA CÂMERA" },
            new { inlineData = new { mimeType = "image/jpeg",
                                     data = Convert.ToBase64String(MaterialReferenceImages.ForRequest(capture)) } },
            new { text = "[2] FOTO REAL DO MESMO COMODO" },
            new { inlineData = new { mimeType = "image/jpeg",
                                     data = Convert.ToBase64String(MaterialReferenceImages.ForRequest(photo)) } },
        };
        // Notes are trimmed and cut to their first 3000 characters, and a whitespace-only string
        // adds no part. Because they are the last part, they follow both images.
        notes = notes.Trim();
        if (notes.Length > 0)
            parts.Add(new { text = "Instruções de quem é dono do projeto, por cima do anterior: "
                                   + (notes.Length > 3000 ? notes[..3000] : notes) });

        // At the top level, score, verdict and issues are required. Each issue needs severity,
        // title, detail and fix, while category and box_2d may be left out. Severity is limited to
        // the three values that Rank orders, and the C# name @enum is serialised as the key enum.
        var schema = new
        {
            type = "object",
            properties = new
            {
                score = new { type = "number" },
                verdict = new { type = "string" },
                issues = new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            severity = new { type = "string", @enum = new[] { "blocker", "warning", "observation" } },
                            category = new { type = "string" },
                            title = new { type = "string" },
                            detail = new { type = "string" },
                            fix = new { type = "string" },
                            box_2d = new
                            {
                                type = "array",
                                items = new { type = "number" },
                            },
                        },
                        required = new[] { "severity", "title", "detail", "fix" },
                    },
                },
            },
            required = new[] { "score", "verdict", "issues" },
        };

        // responseMimeType together with responseSchema asks the model to answer with JSON text
        // that matches the schema above.
        request.Content = new StringContent(JsonSerializer.Serialize(new
        {
            systemInstruction = new { parts = new[] { new { text = Instructions } } },
            contents = new[] { new { role = "user", parts = parts.ToArray() } },
            generationConfig = new
            {
                responseMimeType = "application/json",
                responseSchema = schema,
            },
        }), System.Text.Encoding.UTF8, "application/json");

        using var response = await Client.SendAsync(request, token);
        await GeminiAccess.EnsureSuccessAsync(response, GeminiAccess.Images, token);

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        if (!doc.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0
            || !candidates[0].TryGetProperty("content", out var content)
            || !content.TryGetProperty("parts", out var replyParts))
            throw new InvalidOperationException("A IA respondeu sem leitura da imagem.");

        // A reply may be split across several parts, so their text is joined in order. Parts
        // flagged thought:true are skipped so their text does not mix into the JSON. A part with
        // no text yields null, which string.Concat treats as empty.
        return Parse(string.Concat(replyParts.EnumerateArray()
                              .Where(p => !p.TryGetProperty("thought", out var t) || t.ValueKind != JsonValueKind.True)
                              .Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : null)));
    }

    /// <summary>The reply, read defensively: a malformed box is dropped rather than drawn
    /// somewhere wrong, and a missing score is treated as 0 rather than as a pass — an image
    /// nobody could read is the one thing this check must never wave through.</summary>
    internal static ReviewResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The score must be a JSON number, so a string such as "7" counts as missing and gives 0.
        // Otherwise it is clamped: 11.3 becomes 10.
        double score = root.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number
                       ? Math.Max(0, Math.Min(10, s.GetDouble())) : 0;
        string verdict = Str(root, "verdict") ?? "";

        var items = new List<ReviewItem>();
        // Every issue is read; the six worst are kept after ranking below.
        if (root.TryGetProperty("issues", out var its) && its.ValueKind == JsonValueKind.Array)
            foreach (var it in its.EnumerateArray())
            {
                int[] box = null;
                // A box survives only with exactly four integer entries, and values above 1000 are
                // clamped to 1000. A fractional entry such as 12.5 maps to -1, which drops the
                // whole box. The third entry must exceed the first and the fourth the second, so
                // [100, 200, 50, 300] is dropped. The item itself is still added, with Box null.
                if (it.TryGetProperty("box_2d", out var b) && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() == 4)
                {
                    var c = b.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var v)
                                ? Math.Max(0, Math.Min(1000, v)) : -1).ToArray();
                    if (c.All(x => x >= 0) && c[2] > c[0] && c[3] > c[1]) box = c;
                }
                // A missing severity becomes warning, and lowercasing lets BLOCKER rank as blocker.
                // Any other string is kept as written and ranks with warning.
                string sev = (Str(it, "severity") ?? "warning").ToLowerInvariant();
                items.Add(new ReviewItem(0, sev, Str(it, "category") ?? "", Str(it, "title") ?? "",
                                         Str(it, "detail") ?? "", Str(it, "fix") ?? "", box));
            }

        // Worst first, then number them in that order.
        var ranked = items.OrderBy(x => Rank(x.Severity)).Take(6)
                          .Select((x, i) => x with { Number = i + 1 }).ToList();

        // The thresholds use the unrounded score, so 6.0 gives the middle text and 5.99 gives the
        // last.
        if (verdict.Length == 0)
            verdict = score >= 8 ? "Entregaria"
                    : score >= 6 ? "Aceitável, mas dá para melhorar"
                    : "Ainda denuncia a renderização";
        // The score is rounded to one decimal here, so 7.46 becomes 7.5.
        return new ReviewResult(Math.Round(score, 1), verdict, ranked);
    }

    /// <summary>The result as JSON.</summary>
    internal static string ToJson(ReviewResult review) => JsonSerializer.Serialize(new
    {
        score = review.Score,
        verdict = review.Verdict,
        issues = review.Items.Select(i => new
        {
            severity = i.Severity,
            category = i.Category,
            title = i.Title,
            detail = i.Detail,
            fix = i.Fix,
            box_2d = i.Box,
        }),
    });

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so a number in a text
    /// field falls back to the caller's default. Strings come back trimmed.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;

    /// <summary>
    /// A lower rank sorts first. OrderBy is stable, so findings of equal severity keep the model's
    /// order.
    /// </summary>
    internal static int Rank(string sev) => sev switch { "blocker" => 0, "observation" => 2, _ => 1 };
}
