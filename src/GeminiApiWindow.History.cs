/*
 * Reloads the render history of the window: the recent strip, the project's photo lineage, the
 * approved folder and the history drawer's status line. Callers pass true to open the history drawer afterwards.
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
        // LoadHistory reads the store off the UI thread: the recent cards, the project's photo
        // lineage and the approved folder's count and cover; opening the drawer also reconciles.
        var (cards, sequence, approved, cover) = await Task.Run(() => LoadHistory(open, key));
        if (closed) return;
        RecentImages.ItemsSource = cards;
        // The rows belong to the key they were read for; UpdatePhotoSequence shows them only while
        // that is still the open project.
        sequenceRows = sequence; sequenceProject = key;
        PaintApprovedFolder(approved, cover);
        HistoryStatus.Text = cards.Count == 0 ? "No images in the history yet." : cards.Count + (cards.Count == 1 ? " recent image." : " recent images.");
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
