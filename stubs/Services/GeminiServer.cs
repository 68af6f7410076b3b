// Stand-in of the Gemini HTTP API on 127.0.0.1. It answers from each request: model metadata names the asked model,
// generateContent returns text made from the prompt's text parts, JSON filled in from the request's responseSchema,
// and, when images are asked for, the request's last image back. The interactions route (video) answers a finished
// interaction whose clip is the request's input images and prompt joined; GET interactions/{id} reads it back.
// Requests are kept for the tests to read.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyteVan.StandIns;

public sealed class GeminiServer : IDisposable
{
    readonly LocalServer server;

    public GeminiServer() => server = new LocalServer(async context =>
    {
        string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        int at = path.IndexOf("/models/", StringComparison.Ordinal);
        int interaction = path.IndexOf("/interactions", StringComparison.Ordinal);
        if (interaction >= 0 && !string.IsNullOrEmpty(context.Request.Headers["x-goog-api-key"]))
        {
            string id = path[(interaction + "/interactions".Length)..].Trim('/');
            if (context.Request.HttpMethod == "POST")
            {
                string body = Encoding.UTF8.GetString(await LocalServer.Body(context));
                Requests.Enqueue(("interactions", body));
                var stored = Interaction(JsonNode.Parse(body));
                Interactions[stored["id"].GetValue<string>()] = stored.ToJsonString();
                await Json(context, 200, stored);
            }
            else if (Interactions.TryGetValue(id, out var found)) await Json(context, 200, JsonNode.Parse(found));
            else await Json(context, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = "No interaction " + id } });
            return;
        }
        if (at < 0 || string.IsNullOrEmpty(context.Request.Headers["x-goog-api-key"]))
        {
            await Json(context, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = "Not found: " + path } });
            return;
        }
        string model = path[(at + "/models/".Length)..];
        if (context.Request.HttpMethod == "GET")
        {
            // Real model metadata has more fields; here the name echoes the asked path and
            // generateContent is the only method listed.
            await Json(context, 200, new JsonObject { ["name"] = "models/" + model, ["supportedGenerationMethods"] = new JsonArray("generateContent") });
            return;
        }
        JsonNode request = JsonNode.Parse(await LocalServer.Body(context));
        Requests.Enqueue((model, request.ToJsonString()));
        await Json(context, 200, Answer(request));
    });

    public string BaseUrl => server.BaseUrl;
    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();
    readonly ConcurrentDictionary<string, string> Interactions = new();

    // A finished interaction: the clip's bytes are the input images followed by the prompt text, in request order.
    static JsonObject Interaction(JsonNode request)
    {
        var clip = new MemoryStream();
        JsonNode input = request["input"];
        foreach (JsonNode part in input is JsonArray parts ? parts : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = input.GetValue<string>() }))
        {
            byte[] bytes = part["type"].GetValue<string>() == "image" ? Convert.FromBase64String(part["data"].GetValue<string>()) : Encoding.UTF8.GetBytes(part["text"].GetValue<string>());
            clip.Write(bytes);
        }
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"),
            ["status"] = "completed",
            ["outputs"] = new JsonArray(new JsonObject { ["type"] = "model_output", ["content"] = new JsonArray(new JsonObject { ["type"] = "video", ["mime_type"] = "video/mp4", ["data"] = Convert.ToBase64String(clip.ToArray()) }) })
        };
    }

    static JsonObject Answer(JsonNode request)
    {
        var texts = new List<string>();
        string image = null, mime = null;
        foreach (JsonNode content in request["contents"]?.AsArray() ?? [])
            foreach (JsonNode part in content["parts"]?.AsArray() ?? [])
            {
                if (part["text"] is JsonNode text) texts.Add(text.GetValue<string>());
                if ((part["inline_data"] ?? part["inlineData"]) is JsonNode data)
                {
                    image = data["data"].GetValue<string>();
                    mime = (data["mime_type"] ?? data["mimeType"]).GetValue<string>();
                }
            }
        string prompt = string.Join(" ", texts);
        JsonNode config = request["generationConfig"];
        var parts = new JsonArray();
        // Where the real API has the model produce JSON matching responseSchema, this stub builds
        // a fixed value of the schema's shape with Fill; without a schema it answers "Reply to: "
        // plus the prompt.
        if (config?["responseSchema"] is JsonNode schema)
            parts.Add(new JsonObject { ["text"] = Fill(schema, prompt).ToJsonString() });
        else
            parts.Add(new JsonObject { ["text"] = "Reply to: " + prompt });
        bool wantsImage = config?["responseModalities"]?.AsArray().Any(m => m.GetValue<string>() == "IMAGE") == true;
        // The real API generates a new image; here the request's last inline image is sent back,
        // and none when the request had no image.
        if (wantsImage && image != null)
            parts.Add(new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = mime, ["data"] = image } });
        // Token counts are prompt words and reply parts, not real tokenizer counts: a two-word
        // prompt with one reply part gives 2, 1 and 3.
        int words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts } }),
            ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = words, ["candidatesTokenCount"] = parts.Count, ["totalTokenCount"] = words + parts.Count }
        };
    }

    // A value of the schema's shape: strings quote the prompt, enums take their first value, arrays hold one item.
    static JsonNode Fill(JsonNode schema, string prompt)
    {
        string type = schema["type"]?.GetValue<string>()?.ToLowerInvariant();
        if (schema["enum"] is JsonArray choices && choices.Count > 0) return JsonValue.Create(choices[0].GetValue<string>());
        switch (type)
        {
            case "object":
                var result = new JsonObject();
                foreach (var (name, property) in schema["properties"]?.AsObject() ?? [])
                    result[name] = Fill(property, name + ": " + prompt);
                return result;
            case "array": return schema["items"] is JsonNode items ? new JsonArray(Fill(items, prompt)) : new JsonArray();
            case "integer": return JsonValue.Create(1);
            case "number": return JsonValue.Create(0.5);
            case "boolean": return JsonValue.Create(true);
            default: return JsonValue.Create(prompt);
        }
    }

    static Task Json(System.Net.HttpListenerContext context, int status, JsonNode body) =>
        LocalServer.Reply(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()));

    public void Dispose() => server.Dispose();
}
