/*
 * Reloads the render history of the window: the recent strip, the project's photo lineage and the
 * history drawer's status line. Callers pass true to open the history drawer afterwards.
 * ImportFilesAsync adds image files as history sessions of the open project: each file is the
 * result of a session whose source is its own PNG copy, named after the file.
 */
using System.Threading.Tasks;

namespace CyteVan;

public partial class GeminiApiWindow
{
    private async Task RefreshHistoryAsync(bool open = false)
    {
        var key = projectKey;
        // The database scan runs off the UI thread; the cards and the lineage are built after it.
        var recent = await Task.Run(() => { RenderHistoryStore.Reconcile(root); return RenderHistoryStore.Recent(root, key); });
        if (closed) return;
        RecentImages.ItemsSource = recent.Select(entry => new RenderHistoryCard(root, entry)).ToList();
        sequenceRows = key == null ? [] : ReadPhotoSequence(key);
        HistoryStatus.Text = recent.Count == 0 ? "No images in the history yet." : recent.Count + (recent.Count == 1 ? " image in the history." : " images in the history.");
        UpdatePhotoSequence();
        HighlightRecentSoon();
        if (open) ShowDrawer(RecentPage);
    }

    private async Task ImportFilesAsync(string[] files)
    {
        if (files.Length == 0 || closed || importingFiles) return;
        importingFiles = true;
        var key = projectKey;
        var name = project;
        int imported = 0;
        var failures = new List<string>();
        try
        {
            foreach (var file in files)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        var bytes = File.ReadAllBytes(file);
                        var view = Path.GetFileNameWithoutExtension(file);
                        var session = GeminiSessionStore.Create(root, HistoryImport.Png(bytes), RenderText.ImportRecent + ": " + Path.GetFileName(file), name, view, key);
                        session = GeminiSessionStore.Import(root, session, bytes);
                        RenderHistoryStore.Add(root, session, "", "");
                    });
                    imported++;
                }
                catch (Exception error) when (IsExpected(error) || error is NotSupportedException)
                {
                    failures.Add(Path.GetFileName(file) + ": " + error.Message);
                }
            }
        }
        finally { importingFiles = false; }
        if (closed) return;
        Status.Text = imported + (imported == 1 ? " image imported." : " images imported.") + (failures.Count > 0 ? " " + string.Join("; ", failures) : "");
        await RefreshHistoryAsync(false);
    }
}
