/*
 * Loads the pen list from indented JSON under the root's _SketchAgent folder and returns defaults
 * when the file is absent, deserializes to null or raises a caught exception. On a load with no
 * seed flag file, it drops pens matching a factory pen, saves the list, then writes the flag so
 * later loads keep edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

namespace CyteVan;

internal static class SketchPalette
{
    internal static string Folder(string root) => Path.Combine(root, "_SketchAgent", "refs");
    private static string FilePath(string root) => Path.Combine(root, "_SketchAgent", "sketch_pens.json");

    internal static List<SketchPen> Load(string root)
    {
        try
        {
            string path = FilePath(root);
            if (File.Exists(path))
            {
                var pens = JsonSerializer.Deserialize<List<SketchPen>>(File.ReadAllText(path));
                if (pens != null)
                {
                    // Any caught exception raised here discards the whole file in favour of
                    // defaults.
                    foreach (var p in pens) _ = p.Rgb; // force conversion throw for invalid hex

                    string seedFlag = Path.Combine(root, "_SketchAgent", "pen_seed_ver");
                    if (!File.Exists(seedFlag))
                    {
                        var factory = SketchPen.Factory();
                        // Id, Name and Meaning must match exactly and Color case-insensitively, so
                        // any edited field keeps the pen.
                        pens.RemoveAll(p => factory.Any(f =>
                            f.Id == p.Id
                            && f.Color.Equals(p.Color, StringComparison.OrdinalIgnoreCase)
                            && f.Name == p.Name
                            && f.Meaning == p.Meaning));

                        Save(root, pens);
                        // If this write fails, cleanup reruns next load, finding nothing left to
                        // remove.
                        try { File.WriteAllText(seedFlag, "2"); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                    return pens;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or NotSupportedException or NullReferenceException) { }
        return SketchPen.Defaults();
    }

    internal static void Save(string root, List<SketchPen> pens)
    {
        try
        {
            // Failures are only logged, so callers carry on with their in-memory list.
            Directory.CreateDirectory(Path.Combine(root, "_SketchAgent"));
            File.WriteAllText(FilePath(root), JsonSerializer.Serialize(pens, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("sketch_pens.json kaydedilemedi: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Alpha is ignored; black to white gives sqrt(3·255²) ≈ 441.7, pure red to black gives 255.
    /// </summary>
    internal static double Distance(Color a, Color b) =>
        Math.Sqrt(Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2));
}
