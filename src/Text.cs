/*
 * The SQL and texts of the linked-scenes store (LinkedScenes.cs). Every value enters a statement
 * as a parameter, bound in the order LinkedScenesStore passes them; a numbered placeholder (?1)
 * used twice takes one argument. The setup statements only create what is missing, so they run on
 * every open. Steps are the scenes of the linked project: number, view, image hash and finishes,
 * the number of the original they follow (NULL when none) and whether the approved photo is used.
 */
namespace CyteVan;

internal static class Text
{
    // Database file, texts and the image type a capture must have.
    internal const string LinkedDatabaseFile = "linked.sqlite";
    internal const string LinkedSceneNumberFormat = "00";
    internal const string LinkedSceneOriginalSuffix = " (original)";
    internal const string LinkedSceneUsesOriginalSuffix = " (usa a original)";
    internal const string SessionImageExtension = Constants.PngExtension;
    internal const string LinkedCaptureInvalid = "A cena ligada precisa de uma vista e de uma imagem PNG.";
    internal const string LinkedConfigMissing = "As configurações do projeto ligado não foram encontradas.";
    internal const string LinkedConfigInvalid = "As configurações do projeto ligado são inválidas.";
    internal const string LinkedSceneMissing = "A cena ligada não existe mais ou foi substituída.";
    internal const string LinkedImageChanged = "A imagem da cena ligada foi alterada.";
    internal const string LinkedSceneUnknown = "Cena ligada desconhecida.";
    internal const string LinkedOriginalVersion = "A cena original não pode usar a si mesma.";

    // Media type under which scene images are kept in the blobs table.
    internal const string LinkedSceneBlobSql = "image/png";
    internal const string LinkedReadBlobSql = "image/png";

    // Transactions.
    internal const string TransactionBegin = "BEGIN IMMEDIATE";
    internal const string TransactionBeginSnapshot = "BEGIN DEFERRED";
    internal const string TransactionCommit = "COMMIT";
    internal const string TransactionRollback = "ROLLBACK";

    // Setup, run on each open.
    internal const string LinkedSchemaSql =
        "CREATE TABLE IF NOT EXISTS linked_sessions(project TEXT PRIMARY KEY, configuration TEXT NOT NULL)";
    internal const string LinkedSessionSql =
        "CREATE TABLE IF NOT EXISTS linked_steps(project TEXT NOT NULL, number INTEGER NOT NULL, view TEXT NOT NULL, " +
        "hash TEXT NOT NULL, finishes TEXT NOT NULL, original INTEGER, photo INTEGER NOT NULL DEFAULT 0, " +
        "added INTEGER NOT NULL DEFAULT 1, touched INTEGER NOT NULL DEFAULT 0, " +
        "PRIMARY KEY(project, number), UNIQUE(project, view))";
    internal const string LinkedSessionStepsSql =
        "CREATE INDEX IF NOT EXISTS linked_steps_hash ON linked_steps(hash)";
    internal const string LinkedHistorySql =
        "CREATE TABLE IF NOT EXISTS linked_chats(project TEXT NOT NULL, number INTEGER NOT NULL, actor TEXT NOT NULL, " +
        "text TEXT NOT NULL, created TEXT NOT NULL)";
    internal const string LinkedStepActorSql =
        "CREATE INDEX IF NOT EXISTS linked_chats_step ON linked_chats(project, number, actor)";
    internal const string LinkedHistorySceneSql =
        "CREATE TABLE IF NOT EXISTS linked_photos(project TEXT NOT NULL, id TEXT NOT NULL, PRIMARY KEY(project, id))";
    internal const string LinkedSceneOriginalSql =
        "CREATE TABLE IF NOT EXISTS linked_original(project TEXT PRIMARY KEY, number INTEGER NOT NULL)";
    internal const string LinkedSceneAddedSql =
        "CREATE INDEX IF NOT EXISTS linked_steps_touched ON linked_steps(touched)";
    // (project) The first step becomes the original when the project has none yet.
    internal const string LinkedEnsureOriginalSql =
        "INSERT OR IGNORE INTO linked_original(project, number) " +
        "SELECT ?1, MIN(number) FROM linked_steps WHERE project = ?1 HAVING COUNT(*) > 0";

    // (project) number, view, hash, is original, uses original, uses the approved photo.
    internal const string LinkedListSql =
        "SELECT s.number, s.view, s.hash, s.number = o.number, s.original IS NOT NULL, s.photo " +
        "FROM linked_steps s LEFT JOIN linked_original o ON o.project = s.project " +
        "WHERE s.project = ?1 ORDER BY s.number";

    // (project, configuration JSON) Overwrites the stored configuration.
    internal const string LinkedSessionConfigSql =
        "INSERT INTO linked_sessions(project, configuration) VALUES(?1, ?2) " +
        "ON CONFLICT(project) DO UPDATE SET configuration = excluded.configuration";
    // (project)
    internal const string LinkedSessionConfigSelectSql =
        "SELECT configuration FROM linked_sessions WHERE project = ?1";
    // (configuration JSON, project)
    internal const string LinkedSessionUpdateSql =
        "UPDATE linked_sessions SET configuration = ?1 WHERE project = ?2";

    // (project, view, hash, finishes) A new view gets the next number and is marked added; a view
    // already linked gets the new image and finishes and is marked not added.
    internal const string LinkedSceneInsertSql =
        "INSERT INTO linked_steps(project, number, view, hash, finishes, added, touched) VALUES(?1, " +
        "(SELECT COALESCE(MAX(number), 0) + 1 FROM linked_steps WHERE project = ?1), ?2, ?3, ?4, 1, " +
        "(SELECT COALESCE(MAX(touched), 0) + 1 FROM linked_steps)) " +
        "ON CONFLICT(project, view) DO UPDATE SET hash = excluded.hash, finishes = excluded.finishes, added = 0, " +
        "touched = excluded.touched";
    // () "1" when the last written step was new.
    internal const string LinkedSceneOutputChangedSql =
        "SELECT added FROM linked_steps ORDER BY touched DESC LIMIT 1";
    // (project, view, hash)
    internal const string LinkedSceneNumberSql =
        "SELECT number FROM linked_steps WHERE project = ?1 AND view = ?2 AND hash = ?3";
    // (project, number) view, hash, finishes.
    internal const string LinkedReadSceneSql =
        "SELECT view, hash, finishes FROM linked_steps WHERE project = ?1 AND number = CAST(?2 AS INTEGER)";
    // (project, number, hash) The number of the project's original.
    internal const string LinkedOriginalNumberSql =
        "SELECT COALESCE(o.number, s.number) FROM linked_steps s LEFT JOIN linked_original o ON o.project = s.project " +
        "WHERE s.project = ?1 AND s.number = CAST(?2 AS INTEGER) AND s.hash = ?3";
    // (project, number, hash) "1" when the scene follows the original.
    internal const string LinkedSceneSnapshotSql =
        "SELECT original IS NOT NULL FROM linked_steps WHERE project = ?1 AND number = CAST(?2 AS INTEGER) AND hash = ?3";
    // (project, number, hash) The image hash of the original the scene follows, or "".
    internal const string LinkedOriginalBlobSql =
        "SELECT COALESCE((SELECT o.hash FROM linked_steps o WHERE o.project = s.project AND o.number = s.original), '') " +
        "FROM linked_steps s WHERE s.project = ?1 AND s.number = CAST(?2 AS INTEGER) AND s.hash = ?3";

    // (number, original)
    internal const string LinkedOriginalLinkSql =
        "UPDATE linked_steps SET original = CAST(?2 AS INTEGER) WHERE number = CAST(?1 AS INTEGER)";
    // (number)
    internal const string LinkedOriginalUnlinkSql =
        "UPDATE linked_steps SET original = NULL WHERE number = CAST(?1 AS INTEGER)";
    // (number)
    internal const string LinkedOriginalPhotoOnSql =
        "UPDATE linked_steps SET photo = 1 WHERE number = CAST(?1 AS INTEGER)";
    internal const string LinkedOriginalPhotoOffSql =
        "UPDATE linked_steps SET photo = 0 WHERE number = CAST(?1 AS INTEGER)";
    // (number, previous original) Scenes that followed the previous original follow the new one.
    internal const string LinkedOriginalPromoteSql =
        "UPDATE linked_steps SET original = CAST(?1 AS INTEGER) " +
        "WHERE original = CAST(?2 AS INTEGER) AND number <> CAST(?1 AS INTEGER)";
    // (number, project)
    internal const string LinkedOriginalSetSql =
        "INSERT INTO linked_original(project, number) VALUES(?2, CAST(?1 AS INTEGER)) " +
        "ON CONFLICT(project) DO UPDATE SET number = excluded.number";

    // (project) Ids of detached photos.
    internal const string LinkedPhotoDetachedSql =
        "SELECT id FROM linked_photos WHERE project = ?1";
    // (project, id)
    internal const string LinkedPhotoIncludeSql =
        "DELETE FROM linked_photos WHERE project = ?1 AND id = ?2";
    // (project, id)
    internal const string LinkedPhotoReleaseSql =
        "INSERT OR IGNORE INTO linked_photos(project, id) VALUES(?1, ?2)";

    // (project, number, hash)
    internal const string LinkedSceneDeleteSql =
        "DELETE FROM linked_steps WHERE project = ?1 AND number = CAST(?2 AS INTEGER) AND hash = ?3";
    // (hash, hash) The image goes when no step shows it any more.
    internal const string LinkedBlobOrphanDeleteSql =
        "DELETE FROM blobs WHERE hash = ? AND NOT EXISTS(SELECT 1 FROM linked_steps WHERE hash = ?)";
    // (project, project) Chats of steps that no longer exist.
    internal const string LinkedChatOrphanDeleteSql =
        "DELETE FROM linked_chats WHERE project = ? AND number NOT IN (SELECT number FROM linked_steps WHERE project = ?)";
}
