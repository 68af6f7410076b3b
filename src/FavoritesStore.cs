/*
 * Stores each project's favourite render ids as a JSON string array in a file named from a hash of
 * the project key. Add and Remove both load the whole list, change it and write it back. Load
 * treats a missing, unreadable or corrupt file as an empty list, while write errors from Save
 * reach the caller.
 */
namespace CyteVan;

using System.IO;
using System.Text.Json;

/// <summary>
/// Keeps favourited renders per project under the plugin's AppData folder, as a list of image ids,
/// newest first.
/// </summary>
internal static class FavoritesStore
{
    private static string FilePath(string root, string projectKey)
    {
        // Uses the first 24 lowercase hex characters of the SHA-256 of the UTF-8 key, so any
        // project key gives a safe file name; a null key is hashed as "untitled".
        var hash = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(
            System.Text.Encoding.UTF8.GetBytes(projectKey ?? "untitled")))[..24].ToLowerInvariant();
        return Path.Combine(root, "favorites", "gallery", hash + ".json");
    }

    internal static List<string> Load(string root, string projectKey)
    {
        try
        {
            var file = FilePath(root, projectKey);
            // A file holding JSON null also yields an empty list.
            return File.Exists(file) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    private static void Save(string root, string projectKey, List<string> ids)
    {
        var file = FilePath(root, projectKey);
        // Creates the favorites/gallery folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(ids));
    }

    internal static bool Add(string root, string projectKey, string id)
    {
        var ids = Load(root, projectKey);
        // A duplicate id returns false without writing, so each id appears once.
        if (ids.Contains(id))
        {
            return false;
        }
        // Inserting at index 0 keeps the list newest first.
        ids.Insert(0, id);
        Save(root, projectKey, ids);
        return true;
    }

    internal static bool Remove(string root, string projectKey, string id)
    {
        var ids = Load(root, projectKey);
        // Removes the first matching id; an absent id returns false and nothing is written.
        if (!ids.Remove(id))
        {
            return false;
        }
        Save(root, projectKey, ids);
        return true;
    }
}
