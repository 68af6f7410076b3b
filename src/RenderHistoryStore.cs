/*
 * Keeps a database index of render sessions in step with per-session folders under a root, where
 * each folder's session.json holds the record and a deleted.json file marks it as removed.
 * Reconcile rebuilds rows from the folders, Add and Upsert write one row, and Recent, ByIds,
 * ProjectSequence and ForCapture read rows back. Delete writes the tombstone and drops the row in
 * one transaction, then removes the artifact files and schedules a delayed Purge pass. Background
 * passes share static flags, so overlapping requests fold into one running loop. Each entry point
 * opens its own connection through Open, which creates the schema first.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace CyteVan;

/// <summary>
/// Mirrors one sessions row in the column order every SELECT here uses; CreatedUtc stays a string,
/// so queries order it as text.
/// </summary>
public sealed record RenderHistoryEntry(
    string Id, string ProjectKey, string ProjectName, string ViewName,
    string CreatedUtc, string Model, string Resolution);

public static partial class RenderHistoryStore
{
    private static readonly Regex SessionIdPattern = new(@"^[a-f0-9]{64}$", RegexOptions.Compiled);

    public static string DatabasePath(string root) => Path.Combine(root, "render-history.sqlite");

    /// <summary>
    /// A folder whose session has no result file on disk is skipped, and any row it already has is
    /// left in place, not removed.
    /// </summary>
    public static void Reconcile(string root)
    {
        Directory.CreateDirectory(root);
        using var db = Open(root);
        // Taking the write lock at the start makes the whole scan commit or roll back as one unit.
        db.Run("BEGIN IMMEDIATE TRANSACTION");
        try
        {
            foreach (var full in Directory.EnumerateDirectories(root))
            {
                try
                {
                    var id = Path.GetFileName(full);
                    // The tombstone check comes before reading session.json, so a deleted folder
                    // whose files remain is never indexed again.
                    if (IsDeleted(root, id))
                    {
                        db.Run("DELETE FROM sessions WHERE id = @id", id);
                        continue;
                    }
                    var session = ReadSession(root, id);
                    if (session.ResultFile == null
                        || !File.Exists(GeminiSessionStore.ResultPath(root, session))) continue;
                    // The columns are NOT NULL, so a missing metadata.json or missing property
                    // stores empty strings rather than nulls.
                    var model = "";
                    var size = "";
                    var metadata = Path.Combine(full, "metadata.json");
                    if (File.Exists(metadata))
                    {
                        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(metadata));
                        if (document.RootElement.TryGetProperty("ImageModel", out var imageModel))
                            model = imageModel.GetString() ?? "";
                        if (document.RootElement.TryGetProperty("ImageSize", out var imageSize))
                            size = imageSize.GetString() ?? "";
                    }
                    Upsert(db, session, model, size);
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException
                    || ex is System.Text.Json.JsonException || ex is InvalidOperationException
                    || ex is ArgumentException)
                {
                    // Gemini-owned metadata can be partially written or remain locked while the
                    // publisher is still live. Skip that folder and reconcile it next launch.
                }
            }
            // Only exceptions outside the per-folder filter reach the outer catch, and they roll
            // back every upsert from this run.
            db.Run("COMMIT");
        }
        catch
        {
            db.Run("ROLLBACK");
            throw;
        }
    }

    public static void Add(string root, GeminiSession session, string model, string size)
    {
        // A session with no result, or one already tombstoned, is ignored, so a late Add cannot
        // bring back a deleted render.
        if (session.ResultFile == null || IsDeleted(root, session.Id)) return;
        using var db = Open(root);
        Upsert(db, session, model, size);
    }

    /// <summary>
    /// On an existing id every column is overwritten; a null ProjectKey falls back to the same
    /// derived key that ForCapture computes, so both agree.
    /// </summary>
    private static void Upsert(LocalDatabase db, GeminiSession s, string model, string size)
        => db.Run("""
            INSERT INTO sessions(id, project_key, project_name, view_name, created_utc, model, resolution)
            VALUES(@id,@key,@project,@view,@utc,@model,@size)
            ON CONFLICT(id) DO UPDATE SET
                project_key=excluded.project_key, project_name=excluded.project_name,
                view_name=excluded.view_name, created_utc=excluded.created_utc,
                model=excluded.model, resolution=excluded.resolution
            """, s.Id, s.ProjectKey ?? GeminiProjectStore.KeyFromModel("", s.ProjectName, GeminiModels.Default), s.ProjectName, s.ViewName, s.CreatedUtc,
            model, size);

    public static List<RenderHistoryEntry> Recent(string root, string? projectKey, int limit = 50, int offset = 0)
    {
        using var db = Open(root);
        // The key argument goes in only when the WHERE clause is present, keeping the arguments in
        // the order the placeholders appear.
        var sql = "SELECT id, project_key, project_name, view_name, created_utc, model, resolution FROM sessions"
                  + (projectKey == null ? "" : " WHERE project_key=@key")
                  + " ORDER BY created_utc DESC, id DESC LIMIT @limit OFFSET @offset";
        var args = new List<string>();
        if (projectKey != null) args.Add(projectKey);
        args.Add(RuntimeCompatibility.Clamp(limit, 1, 100).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A negative offset becomes 0; both numbers are formatted with the invariant culture so
        // they stay plain digits.
        args.Add(Math.Max(0, offset).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return db.Query(sql, args.ToArray())
            .Select(row => new RenderHistoryEntry(row[0], row[1], row[2], row[3], row[4], row[5], row[6])).ToList();
    }

    // Looks the ids up in chunks of 50 and keeps the caller's order.
    internal static List<RenderHistoryEntry> ByIds(string root, IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) return new List<RenderHistoryEntry>();
        using var db = Open(root);
        var found = new Dictionary<string, RenderHistoryEntry>(StringComparer.Ordinal);
        // Items are grouped by position divided by 50: 120 ids give three queries of 50, 50 and 20
        // placeholders.
        foreach (var chunk in ids.Select((id, i) => (id, i)).GroupBy(x => x.i / 50))
        {
            var chunkIds = chunk.Select(x => x.id).ToArray();
            var sql = "SELECT id, project_key, project_name, view_name, created_utc, model, resolution FROM sessions WHERE id IN ("
                      + string.Join(", ", chunkIds.Select(_ => "?")) + ")";
            foreach (var row in db.Query(sql, chunkIds))
                found[row[0]] = new RenderHistoryEntry(row[0], row[1], row[2], row[3], row[4], row[5], row[6]);
        }
        // Ids with no row are dropped, and an id given twice appears twice, since the output
        // follows the input list.
        return ids.Where(found.ContainsKey).Select(id => found[id]).ToList();
    }

    // Oldest first within one project. Plain scan, no LIMIT.
    internal static List<RenderHistoryEntry> ProjectSequence(string root, string projectKey)
    {
        using var db = Open(root);
        return (from row in db.Query("""
            SELECT id, project_key, project_name, view_name, created_utc, model, resolution
            FROM sessions
            WHERE project_key=@key ORDER BY created_utc ASC, id ASC
            """, projectKey)
            select new RenderHistoryEntry(row[0], row[1], row[2], row[3], row[4], row[5], row[6])).ToList();
    }

    // The project's newest render of each view, by view name in any case; ProjectSequence is
    // oldest first, so a later row replaces an earlier one.
    internal static Dictionary<string, RenderHistoryEntry> LatestPerName(string root, string projectKey)
    {
        var latest = new Dictionary<string, RenderHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ProjectSequence(root, projectKey)) latest[entry.ViewName] = entry;
        return latest;
    }

    // The newest attempt for the exact project, view, and capture hash wins.
    internal static GeminiSession? LatestForCapture(
        string root, string projectKey, string view, string sourceHash)
        => ForCapture(root, projectKey, view, sourceHash).FirstOrDefault();

    /// <summary>
    /// Runs lazily, so the connection stays open until enumeration finishes or the enumerator is
    /// disposed.
    /// </summary>
    internal static IEnumerable<GeminiSession> ForCapture(
        string root, string projectKey, string view, string sourceHash)
    {
        // Returns nothing when no database file exists yet, instead of letting Open create an
        // empty one.
        if (!File.Exists(DatabasePath(root))) yield break;
        using var db = Open(root);
        // Newest first: a caller that can only take one session needs the latest attempt.
        foreach (var row in db.Query(
            "SELECT id FROM sessions WHERE project_key=@key AND view_name=@view "
            + "ORDER BY created_utc DESC, id DESC", projectKey, view))
        {
            if (IsDeleted(root, row[0])) continue;
            GeminiSession s;
            try { s = ReadSession(root, row[0]); }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException
                                       || ex is System.Text.Json.JsonException) { continue; } // purge won the race
            // The row is matched only on key and view, so the hash, the result file and a fresh
            // key are checked against session.json, which may differ from the row.
            if ((s.ProjectKey ?? GeminiProjectStore.KeyFromModel("", s.ProjectName, GeminiModels.Default)) != projectKey
                || s.ViewName != view || s.SourceSha256 != sourceHash || s.ResultFile == null
                || !File.Exists(GeminiSessionStore.ResultPath(root, s))) continue;
            yield return s;
        }
    }

    /// <summary>
    /// Only the presence of deleted.json counts; its contents are never read.
    /// </summary>
    public static bool IsDeleted(string root, string id) => File.Exists(Path.Combine(GeminiSessionStore.Folder(root, id), "deleted.json"));

    // Returns a conflict message after a durable tombstone, never a rollback.
    public static string? Delete(string root, string id)
    {
        var folder = GeminiSessionStore.Folder(root, id);
        var tombstone = Path.Combine(folder, "deleted.json");
        // GetAttributes throws if the folder is missing, so deleting an unknown id fails before
        // anything changes.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Render folder is a link.");
        // Reading the record checks that session.json exists and names this id, and throws before
        // any change is made.
        ReadSession(root, id);
        // Windows can replace a link between this check and deletion; keep deleting the validated
        // direct children rather than following it into someone else's file.
        var cleanup = new[] { "result.png", "metadata.json", "source.json" }
            .Select(name => Path.Combine(folder, name)).ToArray();
        foreach (var path in cleanup)
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Render artifact is a link.");
        using var db = Open(root);
        // When a tombstone already exists, a repeat delete neither rewrites it nor removes it on
        // failure.
        var existingTombstone = IsDeleted(root, id);
        var tombstoneCreated = false;
        db.Run("BEGIN IMMEDIATE TRANSACTION");
        try
        {
            if (!existingTombstone)
            {
                // The tombstone is written before the row is deleted; if either step fails, the
                // rollback also removes a tombstone this call created.
                GeminiSessionStore.WriteJson(tombstone, new { id, deletedUtc = DateTime.UtcNow.ToString("O") });
                tombstoneCreated = true;
            }
            db.Run("DELETE FROM sessions WHERE id = @id", id);
            db.Run("COMMIT");
        }
        catch
        {
            try { db.Run("ROLLBACK"); }
            finally { if (tombstoneCreated) File.Delete(tombstone); }
            throw;
        }
        // Artifact deletion happens after the commit, so a locked file only raises the conflict
        // flag while the tombstone keeps the render hidden.
        var conflict = false;
        foreach (var path in cleanup)
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { conflict = true; }
        SchedulePurge(root);
        // Success returns an empty string, not null.
        return conflict ? "Galdetra could not remove Gemini's render files. It will retry while Revit is open." : "";
    }

    /// <summary>
    /// purgeGate guards purgeRunning and purgeAgain, which together allow at most one background
    /// loop.
    /// </summary>
    private static readonly object purgeGate = new();
    private static bool purgeRunning, purgeAgain;

    /// <summary>
    /// A call made while a loop runs only sets purgeAgain, so three calls during one pass cause a
    /// single extra pass, using the root the loop started with.
    /// </summary>
    public static void SchedulePurge(string root)
    {
        lock (purgeGate)
        {
            if (purgeRunning) { purgeAgain = true; return; }
            purgeRunning = true;
        }
        _ = Task.Run(async () =>
        {
            // The delay applies only before the first pass, not before reruns.
            await Task.Delay(1500);
            for (;;)
            {
                try { Purge(root); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Text.Json.JsonException or ArgumentException
                                           or InvalidOperationException)
                { Log.Warn("History blocklist cleanup: " + ex.GetType().Name); }
                lock (purgeGate)
                {
                    // Checking and clearing the flag under the lock means a request that arrives
                    // after this check starts a new loop rather than being lost.
                    if (!purgeAgain) { purgeRunning = false; break; }
                    purgeAgain = false;
                }
            }
        });
    }

    /// <summary>
    /// One cleanup pass: every tombstoned session folder is put on the blocklist, loses its row and
    /// any artifact file Delete could not remove. Folders whose names are not session ids are left
    /// alone; a file still locked waits for the next pass.
    /// </summary>
    private static void Purge(string root)
    {
        if (!Directory.Exists(root)) return;
        using var db = Open(root);
        foreach (var full in Directory.EnumerateDirectories(root))
        {
            var id = Path.GetFileName(full);
            if (!Regex.IsMatch(id, Constants.SessionIdPattern) || !IsDeleted(root, id)) continue;
            db.Run("INSERT OR IGNORE INTO deleted_sessions(id) VALUES(@id)", id);
            db.Run("DELETE FROM sessions WHERE id = @id", id);
            foreach (var name in new[] { "result.png", "metadata.json", "source.json" })
            {
                var path = Path.Combine(full, name);
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    try { File.Delete(path); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    public static GeminiSession ReadSession(string root, string id)
    {
        var full = GeminiSessionStore.Folder(root, id);
        var path = Path.Combine(full, "session.json");
        // Property names match case-insensitively; a JSON null becomes an IOException.
        var session = System.Text.Json.JsonSerializer.Deserialize<GeminiSession>(File.ReadAllText(path),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("Render record is empty.");
        // An id mismatch means a copied or renamed folder cannot pass as another session.
        if (session.Id != id) throw new IOException("Render record does not match its folder.");
        return session;
    }

    /// <summary>
    /// The schema statements are idempotent and run on every open; a failure disposes the
    /// connection before rethrowing.
    /// </summary>
    private static LocalDatabase Open(string root)
    {
        Directory.CreateDirectory(root);
        var db = new LocalDatabase(DatabasePath(root));
        try
        {
            db.Run("""
                CREATE TABLE IF NOT EXISTS sessions(
                    id TEXT PRIMARY KEY, project_key TEXT NOT NULL, project_name TEXT NOT NULL,
                    view_name TEXT NOT NULL, created_utc TEXT NOT NULL, model TEXT NOT NULL, resolution TEXT NOT NULL
                )
                """);
            db.Run("CREATE INDEX IF NOT EXISTS sessions_recent ON sessions(created_utc DESC, id DESC)");
            db.Run("CREATE TABLE IF NOT EXISTS deleted_sessions(id TEXT PRIMARY KEY)");
            return db;
        }
        catch { db.Dispose(); throw; }
    }
}
