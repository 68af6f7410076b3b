/*
 * The finishes painted on the model, as the text block a prompt carries. Read lists the paint
 * materials of the elements a 3D view shows; the block sits at the end of the prompt between two
 * marker lines, so it can be found again in a saved prompt, replaced with the current finishes or
 * taken out.
 */
using Autodesk.Revit.DB;

namespace CyteVan;

internal static class AppliedFinishes
{
    const string Start = "[Acabamentos aplicados no Revit]";
    const string End = "[/Acabamentos aplicados no Revit]";
    /// <summary>What TexturePainter puts between the typed tile name and its settings in a material name.</summary>
    const string PainterMark = " - mrv3-";

    /// <summary>
    /// One line per paint material found on the elements of view, the most used first. Example: a
    /// material "Brick red - mrv3-a7-60-30.5-0" painted on 2 walls gives
    /// "- Brick red (60 × 30.5 cm): 2 elementos".
    /// </summary>
    public static string Read(Document document, View3D view, string root, string key, CancellationToken token)
    {
        var uses = new Dictionary<ElementId, int>();
        foreach (var element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
        {
            token.ThrowIfCancellationRequested();
            // True asks for the paint materials only, not those of the element's own layers.
            foreach (var material in element.GetMaterialIds(true)) uses[material] = uses.GetValueOrDefault(material) + 1;
        }
        var lines = uses.Where(u => document.GetElement(u.Key) is Material)
            .OrderByDescending(u => u.Value)
            .Select(u => $"- {Label(document.GetElement(u.Key).Name)}: {u.Value} {(u.Value == 1 ? "elemento" : "elementos")}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The typed tile name with its size for a painter's material; other materials keep their name.
    /// </summary>
    static string Label(string material)
    {
        int mark = material.LastIndexOf(PainterMark, StringComparison.Ordinal);
        if (mark < 0) return material;
        // The settings end with width, height and rotation; the tile id before them may hold dashes.
        var settings = material[(mark + PainterMark.Length)..].Split('-');
        return settings.Length >= 4 ? $"{material[..mark]} ({settings[^3]} × {settings[^2]} cm)" : material[..mark];
    }

    /// <summary>The finishes block of a saved prompt, or null when it has none.</summary>
    public static string? FromSavedPrompt(string? prompt)
    {
        if (prompt is null) return null;
        int start = prompt.LastIndexOf(Start, StringComparison.Ordinal);
        if (start < 0) return null;
        int from = start + Start.Length;
        int end = prompt.IndexOf(End, from, StringComparison.Ordinal);
        return end < 0 ? null : prompt[from..end].Trim();
    }

    /// <summary>The prompt with every finishes block taken out.</summary>
    public static string WithoutCurrent(string prompt)
    {
        for (int start = prompt.IndexOf(Start, StringComparison.Ordinal); start >= 0; start = prompt.IndexOf(Start, StringComparison.Ordinal))
        {
            int end = prompt.IndexOf(End, start, StringComparison.Ordinal);
            prompt = end < 0 ? prompt[..start] : prompt[..start] + prompt[(end + End.Length)..];
        }
        return prompt.TrimEnd();
    }

    /// <summary>
    /// The prompt with its finishes block replaced by finishes; blank finishes leave no block.
    /// </summary>
    public static string WithCurrent(string prompt, string? finishes)
    {
        var rest = WithoutCurrent(prompt);
        if (string.IsNullOrWhiteSpace(finishes)) return rest;
        return (rest.Length > 0 ? rest + "\n\n" : "") + Start + "\n" + finishes.Trim() + "\n" + End;
    }
}
