/*
 * Checks how specification values move between the settings form and a scene's free-text notes,
 * and how presets store and classify those note lines. Lines such as "Interno | Piso: value" hold
 * form values; SceneSpecificationNotes merges the form into them, reads them back per area, and
 * filters them for an indoor or outdoor scene.
 */
using CyteVan;
using Xunit;

namespace CyteVan.Tests;

public class SpecificationTests
{
    static readonly string Nl = Environment.NewLine;

    // Specifications: the form's values replace the managed note lines, the user's own lines stay, and each scene reads its side.
    [Fact]
    public void SceneNotes_MergeReplacesManagedLinesAndEachSceneKeepsItsSide()
    {
        // "Minha nota" survives as the user's own line, while both the old "Interno | Piso" line
        // and the unprefixed "Sky: Noite" line are gone from the result checked below.
        string notes = SceneSpecificationNotes.Merge("Minha nota" + Nl + "Interno | Piso: Liso" + Nl + "Sky: Noite", new Dictionary<string, string>
        {
            [SceneSpecificationNotes.Key(SpecArea.Interior, "Piso")] = "Madeira\r\n clara ",
            [SceneSpecificationNotes.Key(SpecArea.Exterior, "Sky")] = "Nublado",
            [SceneSpecificationNotes.Key(SpecArea.Exterior, "Horizon")] = "Na garagem",
            [SceneSpecificationNotes.Key(SpecArea.Interior, "Iluminação")] = " ",
        });
        // The multi-line value collapses to "Madeira clara", and the blank "Iluminação" value
        // writes no line at all.
        Assert.Equal(["Minha nota", "Interno | Piso: Madeira clara", "Externo | Sky: Nublado", "Externo | Horizon: Na garagem"], SceneSpecificationNotes.Lines(notes));

        string[] lines = SceneSpecificationNotes.Lines(notes + Nl + "Cor do carro: Verde");
        // A line without an area prefix is found by an Interior lookup, while "Sky", stored only
        // under Externo, reads as empty for Interior.
        Assert.Equal("Verde", SceneSpecificationNotes.Value(lines, SpecArea.Interior, "Cor do carro"));
        Assert.Equal("", SceneSpecificationNotes.Value(lines, SpecArea.Interior, "Sky"));
        // "Mármore" is not one of the allowed choices, so the given default comes back.
        Assert.Equal("Padrão", SceneSpecificationNotes.ChoiceValue(["Interno | Piso: Mármore"], SpecArea.Interior, "Piso", "Padrão", ["Liso", "Madeira"]));

        // The indoor scene keeps the Interno lines, drops the Externo ones and ends with a blank
        // line and the garage car line.
        Assert.Equal(["Minha nota", "Interno | Piso: Madeira clara", "", SceneGenerator.GarageCarLine], SceneSpecificationNotes.Lines(SceneSpecificationNotes.ForScene(notes, RenderSceneOptions.IndoorScene)));
        var exterior = SceneSpecificationNotes.Lines(SceneSpecificationNotes.ForScene(notes, RenderSceneOptions.OutdoorScene));
        Assert.Equal(["Minha nota", "Externo | Sky: Nublado", ""], exterior.Take(3));
        Assert.StartsWith("ECTE", exterior[3]);
    }
}

public sealed class PresetTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "cytevan-presets-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    // Presets: saved in full and loaded back; a corrupt file reads as none; note lines sort into the parts a preset covers.
    [Fact]
    public void Presets_SaveLoadAndSortNoteLinesIntoParts()
    {
        SettingsPresetStore.Save(root, [new SettingsPreset { Name = "Noite", Included = [SettingsKeys.Lights], Lines = ["Externo | Sky: Noite"] }]);
        var preset = Assert.Single(SettingsPresetStore.Load(root));
        Assert.Equal(("Noite", true), (preset.Name, preset.Has(SettingsKeys.Lights)));
        Assert.Equal(SettingsKeys.Lights, SettingsPresetStore.LineCategory(preset.Lines[0]));
        Assert.Equal(SettingsKeys.Specs, SettingsPresetStore.LineCategory("Interno | Piso: Liso"));
        Assert.Equal(SettingsKeys.Atmosphere, SettingsPresetStore.LineCategory("Externo | Horizon: Fachada"));
        Assert.Null(SettingsPresetStore.LineCategory("Piso: Liso"));

        // Replacing the saved file with truncated JSON makes Load return an empty list instead of
        // throwing.
        File.WriteAllText(Directory.GetFiles(root, "settings-presets.json", SearchOption.AllDirectories)[0], "{");
        Assert.Empty(SettingsPresetStore.Load(root));
    }
}
