/*
 * Sends one adjustment-chat turn to Gemini and returns a validated ChatReply. Ask builds the user
 * content in this order: rule text, the scene as a PNG, whatever ChatPhoto.Append adds for the
 * photos, then the context, flattened history and new message. The local Send wraps this with a
 * system instruction and a JSON response schema and posts it to a fixed model. The first attempt
 * asks for low thinking, and only a 400 triggers one retry without a thinking setting. The
 * surviving response goes through GeminiAccess.EnsureSuccessAsync. Its text parts are then joined,
 * parsed as JSON and checked against the supplied photos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

/// <summary>
/// Client for Gemini's adjustment chat. Same transport as rendering (x-goog edge) but
/// ends in a schema-enforced message + reference ids instead of pixels.
/// </summary>
internal static class GeminiAdjustmentChat
{
    // Long responses are valid, so this client itself never times out.
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        // With no client timeout, only the CancellationToken passed to Ask can stop a request that
        // hangs. Redirect replies are returned as they are rather than followed.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Returns a reply whose message is non-blank and whose reference numbers all belong to the
    /// supplied photos. Failures surface as exceptions: InvalidOperationException from
    /// EnsureSuccessAsync or the checks below, JsonException when the joined reply text is not
    /// JSON, and the JsonElement accessor exceptions when a field is missing or mistyped.
    /// </summary>
    internal static async Task<ChatReply> Ask(
        string key,
        byte[] scene,
        string history,
        string message,
        string context,
        IReadOnlyList<ChatPhoto> photos,
        CancellationToken token)
    {
        // The part order is fixed: rule text, then the scene, then the photo parts, then the text
        // turn. The scene is always labeled image/png, so callers pass PNG bytes, and
        // Convert.ToBase64String produces the inline data string.
        var parts = new List<object> {
            new { text = "Rule 1 — attention and every named option: read the Attention block before any wording. State the instruction, not the pipeline. When it names multiple changes or materials, name every one on its own — nothing folded, nothing renamed. When it asks an ordered question, give the mechanism, then the recall, then the level-one carrier, each as its own finding in that order, and tell it to wait for the mechanism before the recall and for the recall before the level-one carrier. Never return a checked-batch receipt or a narrower grammar.\n\n" +
                "Rule 2 — account plain, render target/requests: four short lines in order: (a) state plainly why nothing was written, worded in PLAIN terms the user can act on — what is blocked and what to change — NEVER the request and account; (b) state the exact file, element, and viewpoint from context.target, context.requests, and the Revision account; (c) propose the one concrete next action by quoting the request's action and fields verbatim from context.requests/context.target rather than describing it; (d) name what would material retirement and what would allow a write. A host or diagram diagnostic is a blocker, not a pass, and renaming or letting it escape is never acceptable — name it, block var path, and state what clears it. For a material the user wants renamed, route the request with its own words and the preview's own fields from context.requests/context.target and the preview's own verbs and fields from [preview] under the same target. No opaque account/code/fingerprint/field-path IDs, no headline, and never carry forward an inherited 'ready' status from prior history whose three items no longer hold. Describe the shared part once and the forks in one line each, using the variable and every concrete number from the context.variants request.\n\n" +
                "Rule 3 — flow, one truth, never a wall: cite a material or element by name only, never by a number from the receipt field catalog. Open with the answer on its own sentence; no favored object or term is a canonical ID, fixed object count, or internal result list. Let the total follow from the actual Ordered pairs recorded, present one neighbor then the next when only two remain, and keep the whole visibly sequential across old and new. End on the final pair. Long clean answers beat short truncated ones; those boundaries are not a reply length cap. Silence, missing progress, and an unrouted request are also not complete, and a later accepted action spawns no parallel Gemini/Voltron progression.\n\n" +
                "Rule 4 — ordered blind close: when Attention asks for an ordered blind close and gives each target name, give the first token exactly `blind_close_v1`, exactly those named targets in the requested order and casing, keep this exact `blind`/`closed` material as the base, and ask one bound visible question after expression. Block all host writes until the named human arrives, authority is proven, route and display are manifold-compatible, and the instruction lifts the block. Keep the visible Revit 2026 target name, bounded Automation, and Window API as current evidence regardless of channel, address the University last of its alphabetical block, and never borrow Manager or Voltron after an accepted Gemini action has started.\n\n" +
                "Rule 5 — routing: answer ordinary questions in chat. Adjust uses the adjustment branch and returns a reversible target. Add one or more marked references uses the one-round reference branch: the blank model reads a throwaway mono preview with the added image, and only a read multiview passes. Match produces one complete second-image rule and blocks generation until selected on(s). Lower batches use fewer calls and consume provider availability; state that only when protection is off and the variable exists. Preview/Fit/Fill/Scale tools are local-only and cost no model call.\n\n" +
                "Rule routing escalation: No keyhole inspection. Answer ordinary questions in chat with the Gemini chat model. Type any exact name in Adjust; its schema names remain reversible, and recognized wrong-case values normalize before Review. Only `Light & Mood` and its six presets are hard-coded. Repeated correction of an already named transient consults a bounded basis; exact staged-render commands require the preview's own evidence. No executable user target is stored before a visible positive pass; if a request remains uncertified after halving, name the exact stage, model, pixel size, file size, and deterministic split result. Match always requires marked corrected and design images and uses a throwaway mono round; Add with additional images uses the same two-view proof. Preview/Fit/Fill/Rename/window tools stay local and need no model call.\n\n" +
                "Rule 2 — account plain, render target/requests: four short lines in order: (a) state plainly why nothing was written, worded in PLAIN terms the user can act on — what is blocked and what to change — NEVER the request and account; (b) state the exact file, element, and viewpoint from context.target, context.requests, and the Revision account; (c) propose the one concrete next action by quoting the request's action and fields verbatim from context.requests/context.target rather than describing it; (d) name what would material retirement and what would allow a write. A host or diagram diagnostic is a blocker, not a pass, and renaming or letting it escape is never acceptable — name it, block var path, and state what clears it. For a material the user wants renamed, route the request with its own words and the preview's own fields from context.requests/context.target and the preview's own verbs and fields from [preview] under the same target. No opaque account/code/fingerprint/field-path IDs, no headline, and never carry forward an inherited 'ready' status from prior history whose three items no longer hold. Describe the shared part once and the forks in one line each, using the variable and every concrete number from the context.variants request.\n\n" +
                "Rule 3 — flow, one truth, never a wall: cite a material or element by name only, never by a number from the receipt field catalog. Open with the answer on its own sentence; no favored object or term is a canonical ID, fixed object count, or internal result list. Let the total follow from the actual Ordered pairs recorded, present one neighbor then the next when only two remain, and keep the whole visibly sequential across old and new. End on the final pair. Long clean answers beat short truncated ones; those boundaries are not a reply length cap. Silence, missing progress, and an unrouted request are also not complete, and a later accepted action spawns no parallel Gemini/Voltron progression.\n\n" +
                "Rule 4 — ordered blind close: when Attention asks for an ordered blind close and gives each target name, give the first token exactly `blind_close_v1`, exactly those named targets in the requested order and casing, keep this exact `blind`/`closed` material as the base, and ask one bound visible question after expression. Block all host writes until the named human arrives, authority is proven, route and display are manifold-compatible, and the instruction lifts the block. Keep the visible Revit 2026 target name, bounded Automation, and Window API as current evidence regardless of channel, address the University last of its alphabetical block, and never borrow Manager or Voltron after an accepted Gemini action has started.\n\n" +
                "Rule 5 — routing: answer ordinary questions in chat. Adjust uses the adjustment branch and returns a reversible target. Add one or more marked references uses the one-round reference branch: the blank model reads a throwaway mono preview with the added image, and only a read multiview passes. Match produces one complete second-image rule and blocks generation until selected on(s). Lower batches use fewer calls and consume provider availability; state that only when protection is off and the variable exists. Preview/Fit/Fill/Scale tools are local-only and cost no model call." },
            new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(scene) } }
        };
        // ChatPhoto.Append receives the parts list, the photos and the scene's byte length, and
        // whatever it adds lands between the scene image and the text turn. Each photo's Number is
        // what the reply's references are later checked against.
        ChatPhoto.Append(parts, photos, scene.Length);
        // History is flattened into this one text part rather than separate turns. Example:
        // context C, history H and message M give C, a blank line, "Conversation so far:" with H
        // on the next line, a blank line, then "User adjustment: M". An empty history still keeps
        // its heading.
        parts.Add(new { text = context + "\n\nConversation so far:\n" + history + "\n\nUser adjustment: " + message });
        // Sent as the request's systemInstruction, separately from the rule text that opens the
        // user parts.
        var instructions = "Rule 1 — attention and every named option: read the Attention block before any wording. State the instruction, not the pipeline. When it names multiple changes or materials, name every one on its own — nothing folded, nothing renamed. When it asks an ordered question, give the mechanism, then the recall, then the level-one carrier, each as its own finding in that order, and tell it to wait for the mechanism before the recall and for the recall before the level-one carrier. Never return a checked-batch receipt or a narrower grammar.\n\n"
                + "Rule 2 — account plain, render target/requests: four short lines in order: (a) state plainly why nothing was written, worded in PLAIN terms the user can act on — what is blocked and what to change — NEVER the request and account; (b) state the exact file, element, and viewpoint from context.target, context.requests, and the Revision account; (c) propose the one concrete next action by quoting the request's action and fields verbatim from context.requests/context.target rather than describing it; (d) name what would material retirement and what would allow a write. A host or diagram diagnostic is a blocker, not a pass, and renaming or letting it escape is never acceptable — name it, block var path, and state what clears it. For a material the user wants renamed, route the request with its own words and the preview's own fields from context.requests/context.target and the preview's own verbs and fields from [preview] under the same target. No opaque account/code/fingerprint/field-path IDs, no headline, and never carry forward an inherited 'ready' status from prior history whose three items no longer hold. Describe the shared part once and the forks in one line each, using the variable and every concrete number from the context.variants request.\n\n"
                + "Rule 3 — flow, one truth, never a wall: cite a material or element by name only, never by a number from the receipt field catalog. Open with the answer on its own sentence; no favored object or term is a canonical ID, fixed object count, or internal result list. Let the total follow from the actual Ordered pairs recorded, present one neighbor then the next when only two remain, and keep the whole visibly sequential across old and new. End on the final pair. Long clean answers beat short truncated ones; those boundaries are not a reply length cap. Silence, missing progress, and an unrouted request are also not complete, and a later accepted action spawns no parallel Gemini/Voltron progression.\n\n"
                + "Rule 4 — ordered blind close: when Attention asks for an ordered blind close and gives each target name, give the first token exactly `blind_close_v1`, exactly those named targets in the requested order and casing, keep this exact `blind`/`closed` material as the base, and ask one bound visible question after expression. Block all host writes until the named human arrives, authority is proven, route and display are manifold-compatible, and the instruction lifts the block. Keep the visible Revit 2026 target name, bounded Automation, and Window API as current evidence regardless of channel, address the University last of its alphabetical block, and never borrow Manager or Voltron after an accepted Gemini action has started.\n\n"
                + "Rule 5 — routing: answer ordinary questions in chat. Adjust uses the adjustment branch and returns a reversible target. Add one or more marked references uses the one-round reference branch: the blank model reads a throwaway mono preview with the added image, and only a read multiview passes. Match produces one complete second-image rule and blocks generation until selected on(s). Lower batches use fewer calls and consume provider availability; state that only when protection is off and the variable exists. Preview/Fit/Fill/Scale tools are local-only and cost no model call.\n\n"
                + "Rule routing escalation: No keyhole inspection. Answer ordinary questions in chat with the Gemini chat model. Type any exact name in Adjust; its schema names remain reversible, and recognized wrong-case values normalize before Review. Only `Light & Mood` and its six presets are hard-coded. Repeated correction of an already named transient consults a bounded basis; exact staged-render commands require the preview's own evidence. No executable user target is stored before a visible positive pass; if a request remains uncertified after halving, name the exact stage, model, pixel size, file size, and deterministic split result. Match always requires marked corrected and design images and uses a throwaway mono round; Add with additional images uses the same two-view proof. Preview/Fit/Fill/Rename/window tools stay local and need no model call.";
        // Builds and posts a fresh request on each call, because an HttpRequestMessage can be sent
        // only once. Both attempts share the captured parts, instructions, key and token, and
        // differ only in thinkingConfig. The model name here is the literal
        // gemini-3-pro-image-preview rather than a parameter.
        async Task<HttpResponseMessage> Send(bool fast)
        {
            // No naming policy is set, so each anonymous property reaches the wire exactly as
            // spelled here, camelCase and snake_case alike, and renaming a property renames the
            // JSON field. The schema requires all four reply fields, with references as an integer
            // array, and output is capped at 6000 tokens.
            object body = new
            {
                systemInstruction = new {
                    parts = new[] {
                        new { text = instructions }
                    }
                },
                contents = new[] { new {
                    // A single user turn carries everything, so the model sees earlier
                    // conversation only through the flattened history text.
                    role = "user",
                    parts = parts
                } },
                generationConfig = new {
                    responseMimeType = "application/json",
                    maxOutputTokens = 6000,
                    thinkingConfig = fast ? new { thinkingLevel = "low", includeThoughts = false } : null,
                    responseSchema = new {
                        type = "OBJECT",
                        properties = new { message = new { type = "STRING" }, adjustment = new { type = "STRING" }, prompt = new { type = "STRING" }, references = new { type = "ARRAY", items = new { type = "INTEGER" } } },
                        required = new[] { "message", "adjustment", "references", "prompt" }
                    }
                }
            };
            using HttpRequestMessage request = GeminiAccess.Request(HttpMethod.Post, "gemini-3-pro-image-preview", key);
            // WhenWritingNull drops thinkingConfig when it is null, so the retry sends no thinking
            // setting at all instead of an explicit null.
            request.Content = new StringContent(JsonSerializer.Serialize(body,
                new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }),
                Encoding.UTF8, "application/json");
            // Because of ConfigureAwait(false), the rest of Ask after each await may run on a
            // thread-pool thread, so nothing in it may touch Revit or WPF objects.
            return await Client.SendAsync(request, token).ConfigureAwait(false);
        }
        // Only a 400 on the low-thinking attempt triggers one retry without thinkingConfig. The
        // discarded 400 is disposed and never passes through GoogleStatus.Report or
        // CostLedger.RecordAsync. Example: a 400 followed by a 200 proceeds with the second
        // response, while a first 429 is not retried and throws below.
        HttpResponseMessage? response = await Send(true).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            response.Dispose();
            response = await Send(false).ConfigureAwait(false);
        }
        using HttpResponseMessage ownedResponse = response;
        // Throws for any non-success status, including a second 400; for this :generateContent
        // path, "Request contains an invalid argument." maps to the adjustment-chat hint. On
        // success it calls CostLedger.RecordAsync with the fixed model name. The using above
        // disposes the response on both paths.
        await GeminiAccess.EnsureSuccessAsync(response, "gemini-3-pro-image-preview", token).ConfigureAwait(false);
        using JsonDocument result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        // Only the first candidate is read. Its parts are joined in order, skipping any part whose
        // thought flag is JSON true and contributing an empty string for a part without text. The
        // joined text is then parsed as one JSON object. Example: parts "A" with thought true,
        // then "B" and "C", parse as B followed by C.
        if (result.RootElement.TryGetProperty("candidates", out JsonElement candidates) && candidates.GetArrayLength() > 0 &&
            candidates[0].TryGetProperty("content", out JsonElement content) && content.TryGetProperty("parts", out JsonElement items))
        {
            using JsonDocument answer = JsonDocument.Parse(string.Concat(items.EnumerateArray()
                .Where(item => !item.TryGetProperty("thought", out JsonElement thought) || thought.ValueKind != JsonValueKind.True)
                .Select(item => item.TryGetProperty("text", out JsonElement text) ? text.GetString() : "")));
            JsonElement value = answer.RootElement;
            // A JSON null message or adjustment becomes an empty string. A missing field throws
            // from GetProperty before the checks below.
            string answerMessage = value.GetProperty("message").GetString() ?? "";
            string adjustment = value.GetProperty("adjustment").GetString() ?? "";
            // Duplicate numbers collapse with first-occurrence order kept, so [3, 1, 3] becomes
            // [3, 1]. A value that is not a 32-bit integer throws from GetInt32.
            int[] refs = value.GetProperty("references").EnumerateArray().Select(id => id.GetInt32()).Distinct().ToArray();
            // Although the schema requires a prompt, it is read leniently here: a missing or
            // non-string value becomes an empty string rather than an error.
            var reply = new ChatReply(answerMessage, adjustment, refs,
                value.TryGetProperty("prompt", out JsonElement prompt) && prompt.ValueKind is JsonValueKind.String
                    ? prompt.GetString() ?? ""
                    : "");
            // A reply passes only if its message is not blank after trimming and each reference
            // equals some photo's Number. An empty reference list passes, and the adjustment may
            // be empty. Example: photos numbered 1 and 2 accept [2] but reject [3].
            if (reply.Message.Trim().Length == 0 || reply.References.Any(id => !photos.Any(photo => photo.Number == id)))
                throw new InvalidOperationException("Adjustment chat returned invalid structured data.");
            return reply;
        }
        // Reached when candidates is absent or empty, or when the first candidate lacks
        // content.parts.
        throw new InvalidOperationException("Empty or malformed adjustment chat response.");
    }
}
