/*
 * The rest of GeminiPromptClient: the prompt analysis. It sends the analysis instructions, the
 * user's directions, the capture, the original capture, the approved project image and the
 * material references to the analysis model, and reads the JSON answer (prompt, analysis, scene
 * type) from the joined non-thought text parts of the first candidate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan
{
    public sealed partial class GeminiPromptClient
    {
        /// <summary>
        /// Builds the request parts in a fixed order: the instructions and directions, the capture,
        /// the original capture, the project image's notes with that image, then the material
        /// references. It posts them with a JSON response schema and returns the parsed suggestion,
        /// or throws when the reply is unusable.
        /// </summary>
        public async Task<GeminiPromptSuggestion> AnalyzeWithProgressAsync(string key, byte[] source,
            string directions, CancellationToken token, GeminiProjectReference? matrix,
            IReadOnlyList<PreparedMaterialReference>? materials, byte[]? originalCapture,
            IProgress<string>? progress)
        {
            // Validate receives the combined size of the other images going into the same request.
            // For example, a 2,000,000-byte capture, a 500,000-byte original and a 1,000,000-byte
            // project image pass 3,500,000. A missing original or project image counts as 0.
            MaterialReferencePayload.Validate(materials, source.Length + (originalCapture?.Length ?? 0) + (matrix?.Image.Length ?? 0));
            // The text part comes first: the fixed instructions, a newline, then the user's
            // directions.
            var parts = new List<object> { new { text = Instructions + "\n" + directions } };
            AddImage(parts, source);
            if (originalCapture != null) AddImage(parts, originalCapture);
            // The notes go in as text just before the project image they describe. Null notes
            // become an empty text part.
            if (matrix != null)
            {
                parts.Add(new { text = matrix.Notes ?? "" });
                AddImage(parts, matrix.Image);
            }
            MaterialReferencePayload.Append(parts, materials);
            string depth = NormalizeDepth(analysisDepth?.Invoke());
            // One string-type schema object is shared by all three required properties, so the
            // model must return prompt, analysis and sceneType as strings.
            object text = new { type = GeminiAccess.String };
            object payload = new
            {
                contents = new[] { new { role = PhotographicStyle.UserRole, parts } },
                generationConfig = new
                {
                    responseMimeType = RuntimeCompatibility.JsonMediaType,
                    responseSchema = new
                    {
                        type = GeminiAccess.Object,
                        properties = new { prompt = text, analysis = text, sceneType = text },
                        required = new[] { "prompt", "analysis", "sceneType" }
                    },
                    thinkingConfig = new { thinkingLevel = depth == GeminiAnalysisDepth.Fast ? "low" : "high" }
                }
            };
            using var request = GeminiAccess.Request(HttpMethod.Post, AnalysisModel, key);
            request.Content = new AnalysisContent(JsonSerializer.SerializeToUtf8Bytes(payload), token, progress);
            using var response = await http.SendAsync(request, token).ConfigureAwait(false);
            // The status is checked before anything is parsed, so an error response is handled
            // there and never read as a reply.
            await GeminiAccess.EnsureSuccessAsync(response, AnalysisModel, token).ConfigureAwait(false);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            string reply = ReplyText(json);
            // Errors raised while reading the reply become one InvalidOperationException that
            // carries the localized failure text. A missing "prompt" property makes GetProperty
            // throw KeyNotFoundException, which is wrapped here too.
            try
            {
                using var result = JsonDocument.Parse(reply);
                string prompt = result.RootElement.GetProperty("prompt").GetString()?.Trim() ?? "";
                // A prompt that is empty or only whitespace after Trim counts as a failed
                // analysis. This exception does not match the catch filter, so it leaves the
                // method as it is.
                if (prompt.Length == 0) throw new InvalidOperationException(LocalizationText.GeminiAnalyzeFailedText());
                // A missing analysis or sceneType becomes "". The usage JSON comes from the outer
                // response, not from the reply, and is null when Gemini sent none.
                return new GeminiPromptSuggestion(prompt,
                    result.RootElement.TryGetProperty("analysis", out var analysis) ? analysis.GetString() ?? "" : "",
                    result.RootElement.TryGetProperty("sceneType", out var scene) ? scene.GetString() ?? "" : "",
                    json.RootElement.TryGetProperty("usageMetadata", out var usage) ? usage.GetRawText() : null);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException)
            {
                throw new InvalidOperationException(LocalizationText.GeminiAnalyzeFailedText(), ex);
            }
        }

        /// <summary>
        /// Each image becomes an inline_data part whose MIME type GeminiImageClient.MimeOf picks
        /// from the bytes and whose data is the Base64 text of the image.
        /// </summary>
        private static void AddImage(List<object> parts, byte[] image) => parts.Add(new
        {
            inline_data = new
            {
                mime_type = GeminiImageClient.MimeOf(image),
                data = Convert.ToBase64String(image)
            }
        });
    }
}
