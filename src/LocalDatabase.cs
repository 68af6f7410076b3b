/*
 * One connection to a local SQLite file, opened by path and closed by Dispose. Run executes SQL
 * and Query returns every row as strings (NULL reads as ""). Arguments are always bound as
 * parameters, one per placeholder in the order the placeholders appear, across every statement
 * of the text; "?" and named forms alike. The constructor creates the shared blobs table, where
 * WriteBlob and ReadBlob keep bytes under their content hash with the media type recorded.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace CyteVan;

internal sealed class LocalDatabase : IDisposable
{
    private readonly SqliteConnection connection;

    public LocalDatabase(string path)
    {
        // No pooling, so Dispose really closes the file.
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        try
        {
            connection.Open();
            Run("PRAGMA busy_timeout = 5000");
            Run("PRAGMA foreign_keys = ON");
            Run("CREATE TABLE IF NOT EXISTS blobs(hash TEXT PRIMARY KEY, media_type TEXT NOT NULL, data BLOB NOT NULL)");
        }
        catch { connection.Dispose(); throw; }
    }

    public void Run(string sql, params string[] args) => Execute(sql, args, null);

    public List<string[]> Query(string sql, params string[] args)
    {
        var rows = new List<string[]>();
        Execute(sql, args, s =>
        {
            var row = new string[raw.sqlite3_column_count(s)];
            for (var i = 0; i < row.Length; i++)
                row[i] = raw.sqlite3_column_type(s, i) == raw.SQLITE_NULL ? "" : raw.sqlite3_column_text(s, i).utf8_to_string();
            rows.Add(row);
        });
        return rows;
    }

    // A hash already stored gets the new bytes and type, which also repairs damaged data.
    public void WriteBlob(string mediaType, string hash, byte[] data)
        => Execute("INSERT INTO blobs(hash, media_type, data) VALUES(?, ?, ?) "
                   + "ON CONFLICT(hash) DO UPDATE SET media_type = excluded.media_type, data = excluded.data",
            [hash, mediaType, data], null);

    // Blobs are addressed by content, so the lookup goes by hash; a missing one throws.
    public byte[] ReadBlob(string mediaType, string hash)
    {
        byte[] data = null;
        Execute("SELECT data FROM blobs WHERE hash = ?", [hash], s => data = raw.sqlite3_column_blob(s, 0).ToArray());
        return data ?? throw new IOException($"No stored {mediaType} blob for {hash}.");
    }

    public void Dispose() => connection.Dispose();

    private void Execute(string sql, object[] args, Action<sqlite3_stmt> row)
    {
        var db = connection.Handle;
        var next = 0;
        while (!string.IsNullOrWhiteSpace(sql))
        {
            Check(raw.sqlite3_prepare_v2(db, sql, out var stmt, out var tail));
            using (stmt)
            {
                sql = tail;
                if (stmt == null || stmt.IsInvalid) continue; // comment or bare ';'
                for (var i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++, next++)
                {
                    if (next >= args.Length) throw new ArgumentException("Too few SQL arguments.", nameof(args));
                    Check(args[next] switch
                    {
                        null => raw.sqlite3_bind_null(stmt, i),
                        byte[] bytes => raw.sqlite3_bind_blob(stmt, i, bytes),
                        var value => raw.sqlite3_bind_text(stmt, i, (string)value),
                    });
                }
                // Checked before the last statement runs, so a surplus argument changes nothing there.
                if (string.IsNullOrWhiteSpace(sql) && next != args.Length) throw new ArgumentException("Too many SQL arguments.", nameof(args));
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW) row?.Invoke(stmt);
                if (rc != raw.SQLITE_DONE) Check(rc);
            }
        }
        if (next != args.Length) throw new ArgumentException("Too many SQL arguments.", nameof(args));
    }

    private void Check(int rc)
    {
        if (rc != raw.SQLITE_OK) SqliteException.ThrowExceptionForRC(rc, connection.Handle);
    }
}
