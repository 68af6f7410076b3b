/*
 * Reloads the render history of the window: the recent strip, the project's photo lineage and the
 * history drawer's status line. Callers pass true to open the history drawer afterwards.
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
}
