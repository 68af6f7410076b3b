/*
 * Stores a root folder's settings presets as one indented JSON list and sorts scoped note lines
 * into the window parts a preset covers. Callers load the whole list, change it and save it back
 * in full. LineCategory maps a line to a part through its label and that label's group.
 */
using System.IO;
using System.Text.Json;

namespace CyteVan;

/// <summary>
/// A saved settings preset: which parts of the window it covers and the values stored for them.
/// </summary>
internal sealed class SettingsPreset
{
    /// <summary>
    /// A new preset gets a 32-digit hexadecimal id without hyphens and a UTC creation time;
    /// deserialization replaces these with the values present in the JSON.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Project { get; set; }
    public string ProjectName { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public bool IsDefault { get; set; }
    public string[] Included { get; set; } = Array.Empty<string>();
    public string? Model { get; set; }
    public string? Resolution { get; set; }
    public string[] Specs { get; set; } = Array.Empty<string>();
    public string? Scene { get; set; }
    public string? Atmosphere { get; set; }
    public string? Lights { get; set; }
    public string? Text { get; set; }
    public List<string> Lines { get; set; } = new();

    /// <summary>
    /// Membership is an exact, case-sensitive match against the stored part keys.
    /// </summary>
    internal bool Has(string part) => Included.Contains(part);

    /// <summary>The labels of the parts the preset covers, in the order of Parts.</summary>
    internal string Summary => string.Join(", ", Parts.Where(p => Has(p.Key)).Select(p => p.Label));

    /// <summary>Window parts a preset can cover: key, label and description.</summary>
    internal static readonly (string Key, string Label, string Description)[] Parts =
    [
        (SettingsKeys.Diffusions, "Diffusões selecionadas", "Presets"),
        (SettingsKeys.Controls, "Modelo e resolução", "Horizontes"),
        (SettingsKeys.Lights, "Carro", "Presets"),
        (SettingsKeys.Atmosphere, "Atmosfera", "Presets"),
        (SettingsKeys.Palette, "Cenário", "Especificações"),
        (SettingsKeys.Specs, "Especificações", "Especificações"),
        (SettingsKeys.Note, "Texto", ""),
    ];
}

internal static class SettingsPresetStore
{
    static string FilePath(string root) => Path.Combine(root, NamingText.AppData, "settings-presets.json");

    internal static List<SettingsPreset> Load(string root)
    {
        try
        {
            string path = FilePath(root);
            // A file holding JSON null deserializes to null and becomes an empty list.
            if (File.Exists(path)) return JsonSerializer.Deserialize<List<SettingsPreset>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Log.Warn(Log.RevitWarning + ex.GetType().Name); }
        // IO, access and JSON errors are logged by exception type and end here with an empty list;
        // other exceptions propagate.
        return new();
    }

    internal static void Save(string root, List<SettingsPreset> presets)
    {
        // The folder is created first so a new root can be written. The file is overwritten whole,
        // and failures reach the caller.
        Directory.CreateDirectory(Path.Combine(root, NamingText.AppData));
        File.WriteAllText(FilePath(root), JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static readonly string[] SpecCategory = [SettingsKeys.Specs, SettingsKeys.Specs, SettingsKeys.Atmosphere, SettingsKeys.Palette, SettingsKeys.Atmosphere];

    /// <summary>Which preset part an environment note line belongs to.</summary>
    internal static string? LineCategory(string line)
    {
        string label;
        // Only scoped lines have a category. The label runs up to the first ": ", and a missing or
        // empty label gives null.
        if (line.StartsWith("Interno | ", StringComparison.Ordinal)) label = line["Interno | ".Length..];
        else if (line.StartsWith("Externo | ", StringComparison.Ordinal)) label = line["Externo | ".Length..];
        else return null;
        int colon = label.IndexOf(": ", StringComparison.Ordinal);
        if (colon <= 0) return null;
        label = label[..colon];
        // These labels have no field in Groups, so they are settled before the lookup.
        if (label is "Horizonte" or "Horizon" or "Carro no Horizon" or "Entorno do carro" or "Contexto" or "Conectado") return SettingsKeys.Atmosphere;
        if (label is "Entrada de luz" or "Distância da câmera") return SettingsKeys.Specs;
        // A label found in no group gives a null title and falls to Specs. For example, "Externo |
        // Sky: Noite" maps through group Sky to Lights, while "Interno | Piso: Liso" maps through
        // group Piso to Specs.
        string? group = SceneSpecificationNotes.Groups.FirstOrDefault(g => g.Fields.Any(f => f.Label == label))?.Title;
        return group switch
        {
            "Carro" or "Iluminação" or "Sky" => SettingsKeys.Lights,
            "Cenário" or "Cenário solo" or "Iluminação do Skybox" or "Rua" => SettingsKeys.Palette,
            "Ator" or "Câmera (Exterior)" or "Personagem 2 (Modo ator)" or "Contexto da rua" => SettingsKeys.Atmosphere,
            _ => SettingsKeys.Specs,
        };
    }
}
