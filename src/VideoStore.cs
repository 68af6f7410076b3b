/*
 * Stores the video studio's clips in one folder: each clip is an id.mp4 with its metadata in
 * id.json (camelCase). Ids are the UTC time and a fresh GUID, like the session ids.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyteVan;

internal static class VideoStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    internal static bool IsId(string id) => id != null && Regex.IsMatch(id, Constants.SessionIdPattern);

    /// <summary>Null when the id is not a clip id or its metadata file is missing or unreadable.</summary>
    internal static VideoMeta? Read(string folder, string id)
    {
        if (!IsId(id)) return null;
        string path = Path.Combine(folder, id + ".json");
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<VideoMeta>(File.ReadAllText(path), Json); }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes the clip and its metadata under a new id and returns the stored metadata.</summary>
    internal static VideoMeta Save(string folder, byte[] video, VideoMeta meta)
    {
        DateTime now = DateTime.UtcNow;
        meta.Id = now.ToString(Constants.SessionIdDateFormat) + Constants.SessionIdSeparator + Guid.NewGuid().ToString(Constants.GuidFormat);
        meta.CreatedUtc = now.ToString("o");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, meta.Id + ".mp4"), video);
        File.WriteAllText(Path.Combine(folder, meta.Id + ".json"), JsonSerializer.Serialize(meta, Json));
        return meta;
    }
}
