/*
 * Stores a linked project's scenes, their images and one render configuration in a local database
 * file inside that project's folder. Every public call opens its own connection through Open,
 * which creates the folder, applies the schema statements and ensures the original step before any
 * work is done. Calls that change data run between begin and commit and roll back on any
 * exception. A scene is addressed by its number together with its image hash, so a record whose
 * hash no longer matches is refused. List, DetachedPhotos and IncludePhoto return early when the
 * file is missing, so they never create it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyteVan;

// Cenas do projeto ligado, guardadas num banco local fora do modelo. Cada
// captura (vista + imagem + a notação dos acabamentos) entra com o hash da
// imagem como chave estável (ADR-026). O ligado tem a sua configuração (prompt,
// direções, formato, cena e render), guardada como JSON (ADR-031); uma cena
// pode ser a original ou referenciar a original (ADR-028, ADR-029).
sealed record LinkedConfiguration(
    string Prompt, string Directions, string Format,
    RenderSceneOptions Scene, RenderSessionSettings Render, bool LockMaterials);

/// <summary>
/// Number and Hash together identify a stored scene, and every query below passes both.
/// UseApprovedPhoto defaults to true, but List always sets it from the stored row.
/// </summary>
sealed record LinkedScene(int Number, string View, string Hash)
{
    public bool IsOriginal { get; init; }
    public bool UsesOriginal { get; init; }
    public bool UseApprovedPhoto { get; init; } = true;

    /// <summary>
    /// IsOriginal wins over UsesOriginal, so a scene flagged as both gets only the original suffix.
    /// </summary>
    public string Description => IsOriginal ? Label + Text.LinkedSceneOriginalSuffix
        : UsesOriginal ? Label + Text.LinkedSceneUsesOriginalSuffix : Label;
    public string Label => $"{Number.ToString(Text.LinkedSceneNumberFormat)} - {View}";
}

sealed record LinkedCapture(string View, byte[] Image, string Finishes);

sealed class LinkedScenesStore(string root, string project)
{
    /// <summary>
    /// Computed once at construction from the root, the project and the database file name.
    /// </summary>
    readonly string path = Path.Combine(GeminiProjectStore.Folder(root, project), Text.LinkedDatabaseFile);
    /// <summary>
    /// The caller owns the returned connection and must dispose it. If any setup statement throws,
    /// the connection is disposed here before the exception is rethrown, so a failed open leaves
    /// nothing open.
    /// </summary>
    LocalDatabase Open()
    {
        // The project folder may not exist yet. CreateDirectory does nothing when it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var database = new LocalDatabase(path);
        try
        {
            database.Run(Text.LinkedSchemaSql);
            database.Run(Text.LinkedSessionSql);
            database.Run(Text.LinkedSessionStepsSql);
            database.Run(Text.LinkedHistorySql);
            database.Run(Text.LinkedStepActorSql);
            database.Run(Text.LinkedHistorySceneSql);
            database.Run(Text.LinkedSceneOriginalSql);
            database.Run(Text.LinkedSceneAddedSql);
            // Runs after every setup statement, on each open, before any caller query sees the
            // data.
            EnsureOriginal(database);
            return database;
        }
        catch
        {
            database.Dispose();
            throw;
        }
    }

    // Todo ligado tem o seu passo zero: a cena 1 é sempre a mídia original da
    // integração, sem instrução que a tenha gerado. Bancos anteriores ao ADR-029
    // recebem as suas cenas existentes como adições, antes do passo zero.
    void EnsureOriginal(LocalDatabase database)
        => database.Run(Text.LinkedEnsureOriginalSql, project);

    internal List<LinkedScene> List()
    {
        // Checking for the file first avoids Open creating an empty database just to list nothing.
        if (!File.Exists(path)) return [];
        using var db = Open();
        // Columns are number, view, hash, then the three flags. A flag is true only for the exact
        // text "1", so "0" or empty reads as false. A non-numeric number makes int.Parse throw.
        return db.Query(Text.LinkedListSql, project).Select(r => new LinkedScene(
            int.Parse(r[0], CultureInfo.InvariantCulture), r[1], r[2])
        { IsOriginal = r[3] == "1", UsesOriginal = r[4] == "1", UseApprovedPhoto = r[5] == "1" }).ToList();
    }

    // Sobrescreve a configuração guardada (JSON versionado, ADR-031) e o passo
    // amarrado à cena, na mesma transação — adicionar registra, refazer atualiza.
    internal (LinkedScene Scene, bool Created) Add(LinkedCapture capture, LinkedConfiguration initial)
    {
        // Validation happens before hashing or opening, so a blank view or an image of another
        // type writes nothing.
        if (string.IsNullOrWhiteSpace(capture.View) || GeminiSessionStore.ImageExtension(capture.Image) != Text.SessionImageExtension)
            throw new IOException(Text.LinkedCaptureInvalid);
        // The key is the hex SHA-256 of the image bytes, so identical images share one hash and
        // one blob key.
        string hash = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(capture.Image));
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            db.Run(Text.LinkedSessionConfigSql, project, JsonSerializer.Serialize(initial));
            db.WriteBlob(Text.LinkedSceneBlobSql, hash, capture.Image);
            db.Run(Text.LinkedSceneInsertSql, project, capture.View, hash, capture.Finishes);
            // Read right after the insert, inside the same transaction, and true only when the
            // first cell is "1".
            bool materialsChanged = db.Query(Text.LinkedSceneOutputChangedSql)[0][0] == "1";
            // Single throws on zero or several matching rows. That throw rolls back the
            // configuration, the blob and the insert.
            LinkedScene scene = new(int.Parse(db.Query(Text.LinkedSceneNumberSql, project, capture.View, hash).Single()[0], CultureInfo.InvariantCulture), capture.View, hash);
            // Repeated inside the transaction so the original step is in place before the commit.
            EnsureOriginal(db);
            db.Run(Text.TransactionCommit);
            return (scene, materialsChanged);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    internal LinkedConfiguration Configuration()
    {
        using var db = Open();
        return ReadConfiguration(db);
    }

    // O ligado tem sempre as suas configurações (o passo zero, ADR-029).
    LinkedConfiguration ReadConfiguration(LocalDatabase db)
    {
        var rows = db.Query(Text.LinkedSessionConfigSelectSql, project);
        // Exactly one configuration row is required. A JSON value of null deserializes to null and
        // is rejected here, while malformed JSON throws JsonException from the deserializer.
        if (rows.Count != 1) throw new IOException(Text.LinkedConfigMissing);
        return JsonSerializer.Deserialize<LinkedConfiguration>(rows[0][0])
            ?? throw new IOException(Text.LinkedConfigInvalid);
    }

    internal LinkedCapture Read(LinkedScene scene)
    {
        using var db = Open();
        // Row columns are view, hash and finishes. A row whose hash differs from scene.Hash means
        // the caller holds a stale scene.
        var rows = db.Query(Text.LinkedReadSceneSql, project, scene.Number.ToString(CultureInfo.InvariantCulture));
        if (rows.Count != 1 || rows[0][1] != scene.Hash) throw new IOException(Text.LinkedSceneMissing);
        byte[] image = db.ReadBlob(Text.LinkedReadBlobSql, scene.Hash);
        // The blob is hashed again, so bytes that no longer match their key are refused instead of
        // returned.
        if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(image)) != scene.Hash) throw new IOException(Text.LinkedImageChanged);
        return new(rows[0][0], image, rows[0][2]);
    }

    /// <summary>
    /// Returns the original's number as text. SetPhotoEnabled ignores the value and uses the call
    /// only to confirm the scene exists.
    /// </summary>
    string OriginalNumber(LocalDatabase db, LinkedScene scene)
    {
        var rows = db.Query(Text.LinkedOriginalNumberSql, project, scene.Number.ToString(CultureInfo.InvariantCulture), scene.Hash);
        if (rows.Count != 1) throw new IOException(Text.LinkedSceneUnknown);
        return rows[0][0];
    }

    // O que a chamada externa consome (ADR-025), num instante: a matriz do
    // render, se a cena usa a original e a mídia original verificada do disco.
    internal (string Matrix, bool OriginalUsed, OriginalCapture? Original) RenderInputs(LinkedScene scene)
    {
        using var db = Open();
        // One snapshot transaction makes the scene flag, the configuration and the original image
        // come from the same state. It is committed even though nothing is written.
        db.Run(Text.TransactionBeginSnapshot);
        try
        {
            var sceneRows = db.Query(Text.LinkedSceneSnapshotSql, project, scene.Number.ToString(CultureInfo.InvariantCulture), scene.Hash);
            if (sceneRows.Count != 1) throw new IOException(Text.LinkedSceneUnknown);
            var configuration = ReadConfiguration(db);
            var original = ReadOriginal(db, scene);
            db.Run(Text.TransactionCommit);
            return (configuration.Render.MatrixId, sceneRows[0][0] == "1", original);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    /// <summary>
    /// Opens its own connection. The overload below is the one reused inside transactions.
    /// </summary>
    internal OriginalCapture? ReadOriginal(LinkedScene scene)
    {
        using var db = Open();
        return ReadOriginal(db, scene);
    }

    OriginalCapture? ReadOriginal(LocalDatabase db, LinkedScene scene)
    {
        var rows = db.Query(Text.LinkedOriginalBlobSql, project, scene.Number.ToString(CultureInfo.InvariantCulture), scene.Hash);
        if (rows.Count != 1) throw new IOException(Text.LinkedSceneUnknown);
        string hash = rows[0][0];
        // An empty hash means no original is available and yields null. Otherwise the blob is
        // passed to Verified together with the hash it is expected to match.
        return hash.Length == 0 ? null : OriginalCapture.Verified(hash, db.ReadBlob(Text.LinkedReadBlobSql, hash));
    }

    internal OriginalCapture? SetLink(LinkedScene scene, bool enabled)
    {
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            string original = OriginalNumber(db, scene);
            string number = scene.Number.ToString(CultureInfo.InvariantCulture);
            // A scene cannot link to itself. If the original is "1", enabling scene 1 throws,
            // while enabling scene 4 links 4 to 1.
            if (enabled && original == number) throw new IOException(Text.LinkedOriginalVersion);
            if (enabled) db.Run(Text.LinkedOriginalLinkSql, number, original);
            else db.Run(Text.LinkedOriginalUnlinkSql, number);
            // Read after the link change and before the commit, so the returned capture reflects
            // the new state.
            OriginalCapture? capture = ReadOriginal(db, scene);
            db.Run(Text.TransactionCommit);
            return capture;
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    internal void SetPhotoEnabled(LinkedScene scene, bool enabled)
    {
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            // The result is discarded, but an unknown scene throws before any flag is written.
            OriginalNumber(db, scene);
            string number = scene.Number.ToString(CultureInfo.InvariantCulture);
            if (enabled) db.Run(Text.LinkedOriginalPhotoOnSql, number);
            else db.Run(Text.LinkedOriginalPhotoOffSql, number);
            db.Run(Text.TransactionCommit);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    internal void SetOriginal(LinkedScene scene)
    {
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            string original = OriginalNumber(db, scene);
            string number = scene.Number.ToString(CultureInfo.InvariantCulture);
            // The current original's number is read before any change because the promote
            // statement needs it. All three statements commit together or not at all.
            db.Run(Text.LinkedOriginalUnlinkSql, number);
            db.Run(Text.LinkedOriginalPromoteSql, number, original);
            db.Run(Text.LinkedOriginalSetSql, number, project);
            db.Run(Text.TransactionCommit);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    // Uma mudança da configuração, lida e regravada na mesma transação.
    internal void Update(Func<LinkedConfiguration, LinkedConfiguration> change)
    {
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            // The caller's function runs inside the open transaction. If it throws, nothing is
            // written.
            LinkedConfiguration configuration = change(ReadConfiguration(db));
            db.Run(Text.LinkedSessionUpdateSql, JsonSerializer.Serialize(configuration), project);
            db.Run(Text.TransactionCommit);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }

    // Identificadores das fotos desvinculadas: a permissão (ou a omissão) dada a
    // esta foto sobrevive ao spool até o motor confirmar a transferência.
    internal HashSet<string> DetachedPhotos()
    {
        if (!File.Exists(path)) return [];
        using var db = Open();
        // Builds a set from the first column, so duplicate ids collapse to one entry.
        return new(db.Query(Text.LinkedPhotoDetachedSql, project).Select(row => row[0]));
    }

    internal void IncludePhoto(string id)
    {
        // No database file means nothing to include, and returning here keeps the file from being
        // created.
        if (!File.Exists(path)) return;
        using var db = Open();
        db.Run(Text.LinkedPhotoIncludeSql, project, id);
    }

    // Com cena: remove o passo, a imagem e as conversas que ficaram órfãs. Os
    // identificadores das fotos abandonadas liberam o spool do Addin.
    internal void Remove(LinkedScene? scene, IReadOnlyCollection<string>? photos = null)
    {
        using var db = Open();
        db.Run(Text.TransactionBegin);
        try
        {
            // Photo ids are released one statement each, in the same transaction as the scene
            // removal. A null collection skips this step.
            if (photos is not null) foreach (string id in photos) db.Run(Text.LinkedPhotoReleaseSql, project, id);
            // With a null scene, only the photo releases run. With both arguments null, an empty
            // transaction commits.
            if (scene is not null)
            {
                db.Run(Text.LinkedSceneDeleteSql, project, scene.Number.ToString(CultureInfo.InvariantCulture), scene.Hash);
                // The hash fills both parameters of the orphan statement, just as the project
                // fills both parameters of the chat cleanup below.
                db.Run(Text.LinkedBlobOrphanDeleteSql, scene.Hash, scene.Hash);
                db.Run(Text.LinkedChatOrphanDeleteSql, project, project);
            }
            db.Run(Text.TransactionCommit);
        }
        catch { db.Run(Text.TransactionRollback); throw; }
    }
}
