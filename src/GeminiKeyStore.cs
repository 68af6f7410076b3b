/*
 * Keeps the user's Gemini API key in one file under the storage root. Save writes the key to a
 * temporary sibling and moves it into place; Load gives null when no key is saved and checks a
 * stored key with GeminiAccess.ReadKey; Delete removes the file.
 */
namespace CyteVan;

internal sealed class GeminiKeyStore(string root)
{
    readonly string path = Path.Combine(root, "gemini-key.txt");

    internal string? Load() => File.Exists(path) ? GeminiAccess.ReadKey(File.ReadAllText(path)) : null;

    internal void Save(string key)
    {
        Directory.CreateDirectory(root);
        string temp = path + Constants.DotSeparator + Guid.NewGuid().ToString(Constants.GuidFormat) + Constants.TempSuffix;
        File.WriteAllText(temp, GeminiAccess.ReadKey(key));
        RuntimeCompatibility.ReplaceFile(temp, path);
    }

    internal void Delete()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
