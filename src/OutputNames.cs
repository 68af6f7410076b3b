/*
 * Builds dated output names from project, view, local time and an optional detail, skipping blank
 * parts, joining the rest with " - " and cutting the result at 150 characters.
 */
using System.IO;

namespace CyteVan;

internal static class OutputNames
{
    internal static string For(string project, string view, string? detail = null)
    {
        string text = string.Join(
            " - ",
            new[] { project, view, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), detail }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Clean(p!)));
        return text.Length <= 150 ? text : text[..150].TrimEnd();
    }

    private static string Clean(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become spaces, then runs of spaces collapse to one and
        // trailing dots are removed.
        var cleaned = new string(text.Trim().Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        return string.Join(" ", cleaned.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
    }
}
