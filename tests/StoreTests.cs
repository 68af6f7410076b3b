/*
 * Checks the file-backed project stores and the small helpers that shape a render request, each
 * test using its own temporary root. References, rooms, favorites, textures and prompt finishes
 * are written through the store API, then read back, altered on disk or looked up under the wrong
 * project to see what is refused or reset. The workflow, format, timing and crop tests check pure
 * rules with fixed numbers.
 */
using CyteVan;
using Xunit;

namespace CyteVan.Tests;

public sealed class StoreTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "cytevan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, which would make the recursive
        // delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3];

    // References: the saved reference becomes the active one, an altered image or a foreign id is refused, and deactivating keeps the archive.
    [Fact]
    public void ProjectReference_SaveLoadGuardAndDeactivate()
    {
        string key = GeminiProjectStore.KeyFromModel("casa.rvt", "Casa", "id-1"), other = GeminiProjectStore.KeyFromModel("loja.rvt", "Loja", "id-2");
        var saved = GeminiProjectStore.Save(root, key, "Casa", Png, "oak floor", "Render it", "abc");
        var active = GeminiProjectStore.Load(root, key);
        Assert.Equal((saved.ReferenceId, "oak floor"), (active.ReferenceId, active.Notes));
        Assert.Equal(Png, active.Image);
        // An id that climbs out of the references folder with "../" is refused.
        Assert.Throws<IOException>(() => GeminiProjectStore.LoadReference(root, key, "../" + saved.ReferenceId));
        // ThrowsAny accepts any IOException subclass here, unlike the exact-type Throws above.
        Assert.ThrowsAny<IOException>(() => GeminiProjectStore.LoadReference(root, other, saved.ReferenceId));
        GeminiProjectStore.Deactivate(root, key);
        Assert.Null(GeminiProjectStore.Load(root, key));
        // Deactivating only clears the active reference: the saved image still sits under
        // project_references and its id.
        string image = Directory.GetFiles(Path.Combine(GeminiProjectStore.Folder(root, key), "project_references", saved.ReferenceId), "image.*").Single();
        // Appending one byte changes the stored image, and loading it is then refused.
        File.WriteAllBytes(image, [.. Png, 0]);
        Assert.Throws<IOException>(() => GeminiProjectStore.LoadReference(root, key, saved.ReferenceId));
    }

    // Render workflow: every mode but independent needs a reference, a new angle may not be the reference's own capture, an unknown saved mode falls back, and the appended instructions come off again.
    [Fact]
    public void Workflow_ReferenceRulesAndInstructions()
    {
        var newAngle = new ProjectRenderWorkflow(ProjectRenderWorkflow.Modes[1], false);
        byte[] capture = [1, 2, 3];
        // The reference carries the SHA-256 hex of capture, so those same bytes count as the
        // reference's own capture.
        var reference = new GeminiProjectReference("r", Png, "image.png", RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(capture)), "");
        Assert.Throws<ArgumentException>(() => newAngle.ValidateCapture(null, capture));
        Assert.Throws<ArgumentException>(() => newAngle.ValidateCapture(reference, capture));
        newAngle.ValidateCapture(reference, [1, 2, 4]);
        // The default workflow accepts a capture with no reference at all.
        new ProjectRenderWorkflow().ValidateCapture(null, capture);
        Assert.Equal("Sala clara", ProjectRenderWorkflow.WithoutInstructions("Sala clara" + newAngle.Instructions));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "workflow.json"), """{"Mode":"gone","LockMaterials":false}""");
        // An unknown saved mode makes Load fall back to the default workflow instead of failing.
        Assert.Equal(new ProjectRenderWorkflow(), ProjectRenderWorkflow.Load(root));
    }

    // Render request text: a capture's closest format asks for that format's own proportions, and a list block becomes one sentence.
    [Fact]
    public void RenderText_FormatRatioAndListProse()
    {
        var portrait = RenderFormats.ClosestToCapture(1080, 1440);
        var sides = portrait.AspectRatio.Split(':').Select(double.Parse).ToArray();
        // For a 1080 × 1440 capture, the chosen format's "w:h" string must match its own
        // width-to-height ratio to three decimals.
        Assert.Equal((double)portrait.Width / portrait.Height, sides[0] / sides[1], 3);
        Assert.Contains(" " + portrait.AspectRatio + " aspect ratio", RenderFormats.Instructions(portrait));
        Assert.Equal("Regras: piso, parede\n", PhotographicStyle.AsProse("Regras:\n- piso\n- parede\n"));
    }

    // Render timing: the estimate starts at the default range, then follows the recorded durations (clamped to 600 s, the last nine kept, unreadable lines dropped).
    [Fact]
    public void Timing_EstimateFollowsRecordedDurations()
    {
        var profile = TimingProfile.ForImage("gemini-image", "1K");
        // With no samples recorded, the estimate is the default 25 to 75 s range.
        Assert.Equal(new TimeEstimate(25, 75, 0), profile.Estimate(root));
        profile.Record(root, TimeSpan.FromSeconds(39.2));
        Assert.Equal(new TimeEstimate(30, 54, 1), profile.Estimate(root));
        // One hour counts as 600 s, so the estimate becomes 30 to 810 s over two samples.
        profile.Record(root, TimeSpan.FromHours(1));
        Assert.Equal(new TimeEstimate(30, 810, 2), profile.Estimate(root));
        string file = Directory.GetFiles(root, "*", SearchOption.AllDirectories).MinBy(f => f.Length); // the samples, not their lock file
        // Neither the text line nor the zero is counted, so the sample count stays at two.
        File.AppendAllLines(file, ["not a number", "0"]);
        Assert.Equal(2, profile.Estimate(root).Samples);
        // Nine more samples of 10 to 90 s push out the two older ones, since only the last nine
        // are kept.
        for (int seconds = 10; seconds <= 90; seconds += 10) profile.Record(root, TimeSpan.FromSeconds(seconds));
        Assert.Equal(new TimeEstimate(22, 95, 9), profile.Estimate(root));
    }

    // Rooms of the history: names match trimmed and in any case, a session sits in one room at most, and a damaged file reads as no rooms.
    [Fact]
    public void Rooms_AssignMovesASessionAndLoadNormalizes()
    {
        string key = GeminiProjectStore.KeyFromModel("casa.rvt", "Casa", "id-1");
        var rooms = ProjectRooms.Load(root, key);
        rooms.Assign("s1", "Sala");
        // " sala " matches the existing "Sala" after trimming and ignoring case, so no second room
        // is made.
        rooms.Assign("s1", " sala ");
        // Assigning to another room moves the session, as RoomOf shows after the reload.
        rooms.Assign("s1", "Cozinha");
        // This blank-named room with null Roots is gone after the reload, and Sala's roots read
        // back as empty.
        rooms.Rooms.Add(new ProjectRooms.Room { Name = " ", Roots = null });
        rooms.Save(root, key);
        var read = ProjectRooms.Load(root, key);
        Assert.Equal(["Sala", "Cozinha"], read.Rooms.Select(r => r.Name));
        Assert.Equal("Cozinha", read.RoomOf("s1").Name);
        Assert.Empty(read.Rooms[0].Roots);
        File.WriteAllText(Path.Combine(GeminiProjectStore.Folder(root, key), "rooms.json"), "{ broken");
        Assert.Empty(ProjectRooms.Load(root, key).Rooms);
    }

    [Fact]
    public void Favorites_KeepNewestFirstOncePerIdAndSurviveCorruptFiles()
    {
        Assert.True(FavoritesStore.Add(root, "Casa", "a"));
        Assert.True(FavoritesStore.Add(root, "Casa", "b"));
        // Adding an id that is already present returns false and keeps a single entry.
        Assert.False(FavoritesStore.Add(root, "Casa", "a"));
        Assert.Equal(["b", "a"], FavoritesStore.Load(root, "Casa"));
        Assert.Empty(FavoritesStore.Load(root, "Other"));
        Assert.True(FavoritesStore.Remove(root, "Casa", "b"));
        Assert.False(FavoritesStore.Remove(root, "Casa", "b"));
        Assert.Equal(["a"], FavoritesStore.Load(root, "Casa"));
        // The only file under favorites/gallery holds the Casa list; corrupting it makes Load
        // return nothing.
        string file = Directory.GetFiles(Path.Combine(root, "favorites", "gallery")).Single();
        File.WriteAllText(file, "{ not json");
        Assert.Empty(FavoritesStore.Load(root, "Casa"));
    }

    [Fact]
    public void LocalTextures_SaveReportsExistingListAndLoadBackFromSqlite()
    {
        var library = new LocalTextureLibrary(root);
        var oak = new LocalTexture("Oak", "Maker", "Maker", "", 600, 300, 90);
        // Save returns false for a texture not stored before and true when it matches an existing
        // one.
        Assert.False(library.Save(oak, Png));
        // A width just 0.0001 mm off still counts as the existing Oak, so List below holds two
        // entries, not three.
        Assert.True(library.Save(oak with { Width = 600.0001 }, Png));
        Assert.False(library.Save(oak with { Name = "Oak 2" }, Png));
        var listed = library.List();
        Assert.Equal(["Oak", "Oak 2"], listed.Select(t => t.Name));
        Assert.Equal("Maker · 600 × 300 mm · 90°", listed[0].Details);
        Assert.Equal(Png, library.Load(listed[0]));
    }

    [Fact]
    public void LocalTextures_RejectBadDetailsAndNonPngWithoutSaving()
    {
        var library = new LocalTextureLibrary(root);
        // A 45° angle is refused, as are a blank name, a NaN size and bytes that are not PNG; the
        // last of these throws IOException.
        Assert.Throws<ArgumentException>(() => library.Save(new LocalTexture("Tile", "", "", "", 100, 100, 45), Png));
        Assert.Throws<ArgumentException>(() => library.Save(new LocalTexture(" ", "", "", "", 100, 100, 0), Png));
        Assert.Throws<ArgumentException>(() => library.Save(new LocalTexture("Tile", "", "", "", double.NaN, 100, 0), Png));
        Assert.Throws<IOException>(() => library.Save(new LocalTexture("Tile", "", "", "", 100, 100, 0), [1, 2, 3]));
        Assert.Empty(library.List());
    }

    [Fact]
    public void CropFrame_GrowsOnlyTheShortSideAroundTheCentre()
    {
        // 200 × 100 at ratio 1: the height grows to 200 around its centre, from -50 to 150, while
        // the width stays the same.
        Assert.Equal((0, -50, 200, 150), CropFrameMath.Expand(0, 0, 200, 100, 1));
        // 100 × 100 at ratio 2: the width grows to 200, from -50 to 150.
        Assert.Equal((-50, 0, 150, 100), CropFrameMath.Expand(0, 0, 100, 100, 2));
        Assert.Throws<ArgumentException>(() => CropFrameMath.Expand(0, 0, 0, 100, 1));
        Assert.Throws<ArgumentException>(() => CropFrameMath.Expand(0, 0, 100, 100, 0));
    }

    // Textures, 'Limpar acabamentos do prompt': the paints the project's prompt file recorded are cleared, and the status line says so instead of showing the file.
    [Fact]
    public void PromptFinishes_ClearForgetsThePicks()
    {
        string key = GeminiProjectStore.KeyFromModel("casa.rvt", "Casa", "id-1");
        string path = GeminiProjectStore.PromptPath(root, key, "Casa");
        File.WriteAllText(path, """[{"Brand":"Coral","Code":"1234"}]""");
        // Clearing deletes the prompt file and returns a status that does not name the picked
        // paint.
        string cleared = GeminiProjectStore.ClearPromptAppliedFinishes(root, key, "Casa");
        Assert.False(File.Exists(path));
        Assert.DoesNotContain("Coral", cleared);
        // A second clear, with nothing left to clear, returns a different status.
        Assert.NotEqual(cleared, GeminiProjectStore.ClearPromptAppliedFinishes(root, key, "Casa"));
    }
}
