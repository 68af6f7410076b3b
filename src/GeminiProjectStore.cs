/*
 * Keeps the approved reference images of a project. Each project has a folder under the root named
 * by its key (KeyFromModel hashes the model's path, title and id). Every saved reference gets a
 * folder of its own under "project_references" (where the window reads its notes), holding the
 * image, its notes, its prompt and a JSON record; a pointer file in the project folder names the
 * active one. Load follows that pointer, LoadReference reads any archived reference by id, and
 * Deactivate removes the pointer while the archived references stay.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyteVan;

public static class GeminiProjectStore
{
    /// <summary>The file of the project folder holding the prompt and its paint history.</summary>
    public const string PromptFileName = "prompt.json";

    const string ProjectsFolderName = "projects";
    const string ReferencesFolderName = "project_references";
    const string ReferenceFileName = "reference.json";
    const string NotesFileName = "notes.txt";
    const string ReferencePromptFileName = "prompt.txt";
    const string ImageName = "image";
    const string KeyPattern = "^[0-9a-f]{32}$";
    const string ReferenceIdPattern = "^[0-9a-f]{32}$";

    /// <summary>Opens the request when the approved reference travels with it.</summary>
    public const string ReferenceRules = "A segunda imagem é a referência aprovada do projeto: siga fielmente seus " +
        "materiais, cores, texturas, acabamentos e iluminação, sem inventar outros.";

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    sealed record StoredReference(string ReferenceId, string ProjectKey, string Project, string ImageFile,
        string ImageSha256, string SourceSha, string CreatedUtc);

    sealed record CurrentReference(string ProjectKey, string ReferenceId);

    /// <summary>
    /// The same model always gives the same key: the lowercase hex of the first 16 bytes of the
    /// SHA-256 of its path, title and id.
    /// </summary>
    public static string KeyFromModel(string path, string title, string id) =>
        RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(
            System.Text.Encoding.UTF8.GetBytes((path ?? "") + "\n" + (title ?? "") + "\n" + (id ?? ""))))
            .ToLowerInvariant()[..32];

    /// <summary>The key is checked before it becomes a path segment; the root is made absolute and
    /// the folder exists on return, since callers write their files straight into it.</summary>
    public static string Folder(string root, string key)
    {
        if (key is null || !Regex.IsMatch(key, KeyPattern)) throw new IOException("Chave de projeto inválida.");
        return Directory.CreateDirectory(Path.Combine(Path.GetFullPath(root), ProjectsFolderName, key)).FullName;
    }

    public static string PromptPath(string root, string key, string project) =>
        Path.Combine(Folder(root, key), PromptFileName);

    static string ReferenceFolder(string root, string key, string referenceId)
    {
        if (referenceId is null || !Regex.IsMatch(referenceId, ReferenceIdPattern))
            throw new IOException("Identificador de referência inválido.");
        return Path.Combine(Folder(root, key), ReferencesFolderName, referenceId);
    }

    /// <summary>
    /// Archives the image with its notes and prompt under a new id and makes it the active
    /// reference. The pointer is written last, so it only names a complete reference.
    /// </summary>
    public static GeminiProjectReference Save(string root, string key, string project, byte[] image,
        string notes, string prompt, string? sourceHash = null)
    {
        string imageFile = ImageName + GeminiSessionStore.ImageExtension(image);
        string id = Guid.NewGuid().ToString(Constants.GuidFormat);
        string folder = ReferenceFolder(root, key, id);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, imageFile), image);
        File.WriteAllText(Path.Combine(folder, NotesFileName), notes ?? "");
        File.WriteAllText(Path.Combine(folder, ReferencePromptFileName), prompt ?? "");
        var stored = new StoredReference(id, key, project ?? "", imageFile,
            RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(image)), sourceHash ?? "", DateTime.UtcNow.ToString("o"));
        GeminiSessionStore.WriteJson(Path.Combine(folder, ReferenceFileName), stored);
        GeminiSessionStore.WriteJson(Path.Combine(Folder(root, key), GeminiSessionStore.CurrentReferenceFile),
            new { projectKey = key, referenceId = id });
        return new GeminiProjectReference(id, image, imageFile, stored.SourceSha, notes ?? "");
    }

    /// <summary>The active reference of the project, or null when none is active.</summary>
    public static GeminiProjectReference? Load(string root, string key)
    {
        string pointer = Path.Combine(Folder(root, key), GeminiSessionStore.CurrentReferenceFile);
        if (!File.Exists(pointer)) return null;
        var current = JsonSerializer.Deserialize<CurrentReference>(File.ReadAllText(pointer), Json)
            ?? throw new IOException("A referência ativa do projeto está vazia.");
        if (current.ProjectKey != key) throw new IOException("A referência ativa pertence a outro projeto.");
        return LoadReference(root, key, current.ReferenceId);
    }

    /// <summary>
    /// Reads an archived reference by id. Its record must belong to this project and its image
    /// must still hash to the stored value.
    /// </summary>
    public static GeminiProjectReference LoadReference(string root, string key, string referenceId)
    {
        string folder = ReferenceFolder(root, key, referenceId);
        var stored = JsonSerializer.Deserialize<StoredReference>(File.ReadAllText(Path.Combine(folder, ReferenceFileName)), Json)
            ?? throw new IOException("O registro da referência está vazio.");
        if (stored.ReferenceId != referenceId || stored.ProjectKey != key)
            throw new IOException("O registro da referência não corresponde ao projeto.");
        if (stored.ImageFile != ImageName + Constants.PngExtension && stored.ImageFile != ImageName + Constants.JpegExtension)
            throw new IOException("Nome de imagem de referência inválido.");
        byte[] image = File.ReadAllBytes(Path.Combine(folder, stored.ImageFile));
        if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(image)) != stored.ImageSha256)
            throw new IOException("A imagem da referência foi alterada.");
        string notesPath = Path.Combine(folder, NotesFileName);
        string notes = File.Exists(notesPath) ? File.ReadAllText(notesPath) : "";
        return new GeminiProjectReference(referenceId, image, stored.ImageFile, stored.SourceSha ?? "", notes);
    }

    /// <summary>Stops using the active reference; the archived reference stays for history.</summary>
    public static void Deactivate(string root, string key)
    {
        string pointer = Path.Combine(Folder(root, key), GeminiSessionStore.CurrentReferenceFile);
        if (File.Exists(pointer)) File.Delete(pointer);
    }

    /// <summary>
    /// Clears the finishes the project's prompt file records (the paints picked from the catalogue),
    /// so the prompt forgets what it had applied; returns the status line telling what was done.
    /// </summary>
    public static string ClearPromptAppliedFinishes(string root, string key, string project)
    {
        string path = PromptPath(root, key, project);
        if (!File.Exists(path)) return "Nenhum acabamento no prompt de " + project + ".";
        File.Delete(path);
        return "Acabamentos do prompt de " + project + " limpos.";
    }

    /// <summary>Adds the original capture after the matrix, labelled, when there is one.</summary>
    public static void AppendOriginal(List<object> parts, byte[]? originalCapture)
    {
        if (originalCapture is null) return;
        parts.Add(new { text = "Captura original do ângulo aprovado:" });
        parts.Add(new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(originalCapture) } });
    }
}
