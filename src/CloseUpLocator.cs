/*
 * Asks Gemini to find the user's described close-up inside a material's sales document and returns
 * its box. The trimmed description is sent as user text, and the document bytes are sent as inline
 * PDF data under a fixed system instruction. A response schema forces a JSON object with found and
 * box_2d. The reply's first candidate has its non-thought text parts joined and parsed. The result
 * is null whenever the model reports no match or the box is malformed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan
{
    // Localiza, no PDF do fabricante, a vista aplicada em close descrita pelo usuário
    // (uma placa, o veio ou o relevo), sem que ele forneça coordenadas.
    internal static class CloseUpLocator
    {
        /// <summary>
        /// Returns four integers, each from 0 to 1000, or null. It throws for a bad description or
        /// a reply with no candidate content.
        /// </summary>
        internal static async Task<int[]?> LocateAsync(string key, byte[] image, string description,
            CancellationToken token)
        {
            description = description.Trim();
            // Trimming first means a whitespace-only description has length 0 and throws, just as
            // one over 400 characters does.
            if (description.Length is > 400 or 0) throw new ArgumentException(
                "Use uma descrição curta da vista.");
            using HttpRequestMessage request = GeminiAccess.Request(
                HttpMethod.Post, GeminiAccess.Images, key);
            // The bytes sent are those ForRequest returns for the image, labelled as
            // application/pdf below.
            byte[] source = MaterialReferenceImages.ForRequest(image);
            const string instruction = "You are given the sales PDF of an architectural material.\n"
                + "Find the native PDF image panel that is the user's described close-up: the exact\n"
                + "visual field of the photo (the piece field, polished blocks etc.), not a whole\n"
                + "sales panel with a white margin or captions, and not a group spread.\n"
                + "- If that distinctive close-up exists ANYWHERE in the document, wherever it is, the\n"
                + "  description alone suffices for its location; select that panel and return\n"
                + "  found=true with its box_2d.\n"
                + "- If the only matching close-up is, elsewhere in the document or on this page, a distinctly\n"
                + "  different field, return found=false.\n"
                + "Statements whose figure is not present on this page (such as another finish, another\n"
                + "piece family or another applied-collection panel) are absent, never to be adjusted.";
            // JsonSerializer writes property names exactly as declared, so these anonymous members
            // must already match the API's field names, including box_2d.
            var payload = new
            {
                systemInstruction = new { parts = new[] { new { text = instruction } } },
                contents = new[] { new { role = "user", parts = new object[] {
                    new { text = description }, new { inlineData = new { mimeType = "application/pdf",
                        data = Convert.ToBase64String(source) } } } } },
                generationConfig = new
                {
                    responseMimeType = "application/json",
                    responseSchema = new
                    {
                        type = "OBJECT",
                        properties = new
                        {
                            found = new { type = "BOOLEAN" },
                            box_2d = new { type = "ARRAY", items = new { type = "INTEGER" } }
                        },
                        required = new[] { "found", "box_2d" }
                    }
                }
            };
            request.Content = new StringContent(JsonSerializer.Serialize(payload),
                Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Client.SendAsync(request, token);
            await GeminiAccess.EnsureSuccessAsync(response, GeminiAccess.Images, token);
            using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // Only the first candidate is read; a missing or empty candidates array throws.
            if (!reply.RootElement.TryGetProperty("candidates", out JsonElement candidates) || candidates.GetArrayLength() == 0
                || !candidates[0].TryGetProperty("content", out JsonElement content)
                || !content.TryGetProperty("parts", out JsonElement parts))
                throw new InvalidOperationException("Gemini não retornou localização.");
            // A resposta pode vir particionada; emendam-se os textos, descartando as partes
            // de raciocínio.
            using JsonDocument part = JsonDocument.Parse(string.Concat(parts.EnumerateArray()
                .Where(p => !p.TryGetProperty("thought", out JsonElement thought)
                         || thought.ValueKind != JsonValueKind.True)
                .Select(p => p.TryGetProperty("text", out JsonElement text) ? text.GetString() : null)));
            JsonElement decoded = part.RootElement;
            // GetProperty throws if found is absent. Otherwise found=false ends with null rather
            // than an exception.
            if (!decoded.GetProperty("found").GetBoolean()) return null;
            JsonElement box = decoded.GetProperty("box_2d");
            // The box must be an array of exactly four entries.
            if (box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 4) return null;
            var result = new int[4];
            for (int i = 0; i < result.Length; i++)
            {
                // Each entry must be an integer that fits Int32 and lies in 0..1000, so 12.5 or
                // 1001 yields null.
                if (box[i].ValueKind != JsonValueKind.Number || !box[i].TryGetInt32(out result[i])
                    || result[i] is < 0 or > 1000) return null;
            }
            // The third value must exceed the first and the fourth the second: [100,200,300,400]
            // is returned, while [300,200,100,400] gives null.
            return result[2] > result[0] && result[3] > result[1] ? result : null;
        }

        /// <summary>
        /// One shared client is reused across calls. With redirects disabled, a 3xx reply reaches
        /// the success check instead of being followed.
        /// </summary>
        static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false });
    }
}
