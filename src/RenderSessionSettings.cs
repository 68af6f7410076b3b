/*
 * Stores and recovers the render settings of a session folder, and finds which session in a chain
 * of generated adjustments holds the original inputs. Settings are written to settings.json;
 * loading prefers that file and otherwise rebuilds a partial record from result.json or
 * photo-overrides.json. InputSession follows previousSessionId links in photo-overrides.json back
 * to the first session with its own settings or result.
 */
using System.IO;
using System.Text.Json;

namespace CyteVan;

internal sealed record RenderSessionSettings(
    string? Model,
    string? Resolution,
    string? MatrixId,
    string[]? Specifications,
    int? CaptureMode,
    int? AnalysisDepth,
    string? SpecificationTab = null,
    string? OriginalHash = null,
    bool FullAnglePhoto = false)
{
    internal void Save(string folder) =>
        GeminiSessionStore.WriteJson(Path.Combine(folder, "settings.json"), this);

    internal static RenderSessionSettings Load(string folder)
    {
        var path = Path.Combine(folder, "settings.json");
        // Property names match case-insensitively; a file holding JSON null raises IOException
        // rather than returning null.
        if (File.Exists(path))
        {
            return JsonSerializer.Deserialize<RenderSessionSettings>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                throw new IOException("Configuração de sessão inválida.");
        }
        var resultPath = Path.Combine(folder, "result.json");
        var overrides = Path.Combine(folder, "photo-overrides.json");
        // A folder with none of the three files yields a record whose fields are all null or
        // default.
        if (!File.Exists(resultPath) && !File.Exists(overrides))
            return new RenderSessionSettings(null, null, null, null, null, null);
        // result.json wins when both exist; only model, resolution (or imageSize when resolution
        // is absent) and matrixId are recovered.
        var json = JsonDocument.Parse(File.ReadAllText(
            File.Exists(resultPath) ? resultPath : overrides));
        try
        {
            string? Value(string key) =>
                json.RootElement.TryGetProperty(key, out var value)
                    ? value.GetString()
                    : null;
            return new RenderSessionSettings(
                Value("model"),
                Value("resolution") ?? Value("imageSize"),
                Value("matrixId"),
                null,
                null,
                null);
        }
        finally
        {
            // The local function reads from this document, so disposal waits until the record is
            // built.
            json.Dispose();
        }
    }

    internal static GeminiSession InputSession(string root, GeminiSession session)
    {
        // Ids already walked; meeting one twice means the links loop.
        var visited = new HashSet<string> { session.Id };
        var current = session;
        while (true)
        {
            var folder = GeminiSessionStore.Folder(root, current.Id);
            var manifestPath = Path.Combine(folder, "photo-overrides.json");
            // Stops at the first session with its own settings or result, or with no manifest to
            // follow.
            if (File.Exists(Path.Combine(folder, "settings.json")) ||
                File.Exists(Path.Combine(folder, "result.json")) ||
                !File.Exists(manifestPath))
            {
                return current;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var manifest = document.RootElement;
            if (!manifest.TryGetProperty("previousSessionId", out var previousElement) ||
                previousElement.GetString() is not { } previousId)
            {
                return current;
            }
            if (!visited.Add(previousId))
                throw new IOException("A cadeia de ajustes gerados contém um ciclo.");
            current = RenderHistoryStore.ReadSession(root, previousId);
            // Every predecessor must share the starting session's project key and source hash, so
            // a chain cannot take inputs from another capture.
            if (current.ProjectKey != session.ProjectKey ||
                current.SourceSha256 != session.SourceSha256)
            {
                throw new IOException("A cadeia de ajustes aponta para outro projeto ou captura.");
            }
        }
    }
}
