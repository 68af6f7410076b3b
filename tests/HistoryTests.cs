/*
 * Checks the SQLite-backed render history and linked-scene stores, each test working in its own
 * temporary root that Dispose removes. The history test builds sessions through
 * GeminiSessionStore, lets RenderHistoryStore.Reconcile index them, then checks newest-first
 * order, the project filter with a limit, and that a deletion outlasts both an explicit Add and a
 * second Reconcile.
 */
using CyteVan;
using Xunit;

namespace CyteVan.Tests;

public sealed class HistoryTests : IDisposable
{
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4];
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 0xFF, 0xD9];
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder and no
    /// files leak between tests.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "cytevan-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    // Gallery/history: finished renders are indexed in SQLite, read back newest first, and a deleted one never returns.
    [Fact]
    public void RenderHistory_IndexesFinishedSessionsAndKeepsDeletedOnesOut()
    {
        var first = GeminiSessionStore.Import(root, GeminiSessionStore.Create(root, Png, "One", "Casa", "3D A"), Jpeg);
        // Gives the second import a later time than the first, so the newest-first order asserted
        // below does not hang on timing.
        Thread.Sleep(20);
        var second = GeminiSessionStore.Import(root, GeminiSessionStore.Create(root, Png, "Two", "Casa", "3D B"), Jpeg);
        // Created but never imported, so it must stay out of the indexed history: the expected
        // list holds only the two imported ids.
        GeminiSessionStore.Create(root, Png, "Unfinished", "Casa", "3D C");
        RenderHistoryStore.Reconcile(root);
        var recent = RenderHistoryStore.Recent(root, null);
        Assert.Equal([second.Id, first.Id], recent.Select(e => e.Id));
        Assert.Equal(["3D B"], RenderHistoryStore.Recent(root, recent[0].ProjectKey, 1).Select(e => e.ViewName));

        Assert.Equal("", RenderHistoryStore.Delete(root, second.Id));
        Assert.True(RenderHistoryStore.IsDeleted(root, second.Id));
        // Neither this Add nor the Reconcile after it brings the deleted id back.
        RenderHistoryStore.Add(root, second, "model", "2K");
        RenderHistoryStore.Reconcile(root);
        Assert.Equal([first.Id], RenderHistoryStore.Recent(root, null).Select(e => e.Id));
    }

    // Linked scenes: a capture is stored once per image in SQLite with the linked project's configuration, Add answers whether it created the scene, and it is read back checked.
    [Fact]
    public void LinkedScenes_AddListReadAndRemoveThroughSqlite()
    {
        var store = new LinkedScenesStore(root, GeminiProjectStore.KeyFromModel("", "Casa", "id"));
        Assert.Empty(store.List());
        var configuration = new LinkedConfiguration("Render", "Norte", "16:9", null, null, true);
        var (scene, created) = store.Add(new LinkedCapture("3D Sala", Png, "Piso: Madeira"), configuration);
        Assert.True(created);
        // The same view, image and finishes give back the existing scene number with Created
        // false.
        var again = store.Add(new LinkedCapture("3D Sala", Png, "Piso: Madeira"), configuration);
        Assert.Equal((scene.Number, false), (again.Scene.Number, again.Created));
        Assert.Contains(store.List(), s => s.Hash == scene.Hash && s.View == "3D Sala");
        var read = store.Read(scene);
        Assert.Equal(Png, read.Image);
        Assert.Equal("Piso: Madeira", read.Finishes);
        Assert.Equal(configuration, store.Configuration());
        Assert.Throws<IOException>(() => store.Add(new LinkedCapture("3D Sala", Jpeg, ""), configuration));

        store.Remove(scene);
        Assert.DoesNotContain(store.List(), s => s.Hash == scene.Hash);
        Assert.Throws<IOException>(() => store.Read(scene));
    }
}
