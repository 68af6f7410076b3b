/*
 * Saves a post carousel the page hands over: each frame is a base64 image (or a data URL), written
 * as <name>-1.png, <name>-2.png, … beside the file the user picks. Frames that do not decode are
 * left out; nothing is written when the dialog is cancelled.
 */
using System.Text.Json;
using System.Windows;
using Path = System.IO.Path;

namespace CyteVan;

internal sealed partial class PostEditorWindow
{
    private void SaveCarousel(JsonElement root)
    {
        if (!root.TryGetProperty(MarqueApp.PostSaveFrames, out var frames) || frames.ValueKind != JsonValueKind.Array) return;
        var images = new List<byte[]>();
        foreach (var frame in frames.EnumerateArray())
        {
            if (frame.ValueKind != JsonValueKind.String) continue;
            var text = frame.GetString() ?? string.Empty;
            // A data URL keeps its base64 payload after the first comma.
            var comma = text.StartsWith("data:", StringComparison.Ordinal) ? text.IndexOf(',') : -1;
            try { images.Add(Convert.FromBase64String(comma >= 0 ? text[(comma + 1)..] : text)); }
            catch (FormatException) { }
        }
        if (images.Count == 0) return;
        var name = Text(root, MarqueApp.PostSaveName, 120);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = (name.Length > 0 ? name : "post") + ".png",
            Filter = MarqueApp.PostPngFilter,
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        var folder = Path.GetDirectoryName(dialog.FileName)!;
        var stem = Path.GetFileNameWithoutExtension(dialog.FileName);
        try
        {
            for (int i = 0; i < images.Count; i++)
            {
                var extension = GeminiSessionStore.ImageExtension(images[i]) == ".png" ? ".png" : ".jpg";
                File.WriteAllBytes(Path.Combine(folder, stem + "-" + (i + 1) + extension), images[i]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Não foi possível salvar o carrossel: " + ex.Message, MarqueApp.PostLogoCaption,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
