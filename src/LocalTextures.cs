/*
 * Keeps texture images and their maker, size and rotation details in a SQLite file under the given
 * root folder. Save checks the details and PNG signature, stores the image under its SHA-256 hash
 * and upserts a row keyed by a hash of image and details. List reads back rows whose stored image
 * still begins as PNG, and Load fetches the bytes and rechecks them. Each call opens its own
 * database and ensures the schema first.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CyteVan;

internal sealed record LocalTexture(string Name, string Maker, string Brand, string Model, double Width, double Height, int Rotation)
{
    /// <summary>
    /// Drops empty maker, brand and model values and repeats among them, then adds size and
    /// rotation; maker and brand both "Oak" with no model, 600 by 300 at 90 gives "Oak · 600 × 300
    /// mm · 90°".
    /// </summary>
    public string Details => string.Join(" · ", new[] { Maker, Brand, Model }.Where(s => s.Length > 0).Distinct()
        .Append($"{Width} × {Height} mm").Append($"{Rotation}°"));

    /// <summary>
    /// Maker, brand and model are not checked; the name must be non-blank, sizes finite and within
    /// (0, 100000] mm, and rotation a quarter turn.
    /// </summary>
    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || !ValidDimension(Width) || !ValidDimension(Height) ||
            Rotation is not (0 or 90 or 180 or 270)) throw new ArgumentException("Invalid local texture metadata");
    }

    private static bool ValidDimension(double value) => RuntimeCompatibility.IsFinite(value) && value > 0 && value <= 100000;
}

internal sealed record LibraryTexture(string Key, string ImageHash, LocalTexture Texture)
{
    public string Name => Texture.Name;
    public string Details => Texture.Details;
}

internal sealed class LocalTextureLibrary(string root)
{
    /// <summary>
    /// Runs on every call so a new folder gets its table and indexes; the database is disposed if
    /// schema setup throws.
    /// </summary>
    private LocalDatabase Open()
    {
        Directory.CreateDirectory(root);
        var db = new LocalDatabase(Path.Combine(root, "food-studio.sqlite"));
        try
        {
            db.Run("""
CREATE TABLE IF NOT EXISTS local_textures (
key TEXT PRIMARY KEY, image_hash TEXT NOT NULL REFERENCES blobs(hash), name TEXT NOT NULL, maker TEXT NOT NULL, brand TEXT NOT NULL,
model TEXT NOT NULL, width REAL NOT NULL CHECK (width>0), height REAL NOT NULL CHECK (height>0),
rotation INTEGER NOT NULL CHECK (rotation IN (0,90,180,270)), position INTEGER NOT NULL DEFAULT 0,
created_at_unix_ms INTEGER NOT NULL DEFAULT (unixepoch() * 1000));
""");
            db.Run("CREATE INDEX IF NOT EXISTS idx_local_textures_image ON local_textures(image_hash)");
            db.Run("CREATE INDEX IF NOT EXISTS idx_local_textures_order ON local_textures(position, created_at_unix_ms, key)");
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    public bool Save(LocalTexture texture, byte[] png)
    {
        texture.Validate();
        // Rejects data not starting with the eight-byte PNG file signature.
        if (!png.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new IOException("The submitted file is not a PNG image");
        string imageHash = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(png));
        string width = texture.Width.ToString("0.###", CultureInfo.InvariantCulture), height = texture.Height.ToString("0.###", CultureInfo.InvariantCulture);
        string rotation = texture.Rotation.ToString(CultureInfo.InvariantCulture);
        string[] metadata = [imageHash, texture.Name, texture.Maker, texture.Brand, texture.Model, width, height, rotation];
        // The same image with the same details always maps to one key; sizes are rounded to three
        // decimals first, so 12.0004 and 12.0001 both become "12" and share a key.
        string key = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(JsonSerializer.SerializeToUtf8Bytes(metadata)));
        using var db = Open();
        // The savepoint ties the image write to the row write, so a failure in either undoes both.
        db.Run("SAVEPOINT food_studio_local_texture");
        try
        {
            db.WriteBlob("image/png", imageHash, png);
            bool existed = db.Query("SELECT 1 FROM local_textures WHERE key=?", key).Count > 0;
            // A new row goes after the highest position, or at 0 in an empty table; an existing
            // key keeps its position.
            db.Run("""
INSERT INTO local_textures(key,image_hash,name,maker,brand,model,width,height,rotation,position)
VALUES (?,?,?,?,?,?,?,?,?,COALESCE((SELECT MAX(position)+1 FROM local_textures),0))
ON CONFLICT(key) DO UPDATE SET image_hash=excluded.image_hash,name=excluded.name,maker=excluded.maker,brand=excluded.brand,
model=excluded.model,width=excluded.width,height=excluded.height,rotation=excluded.rotation
""", [key, .. metadata]);
            db.Run("RELEASE SAVEPOINT food_studio_local_texture");
            return existed;
        }
        catch { db.Run("ROLLBACK TO SAVEPOINT food_studio_local_texture"); throw; }
    }

    public List<LibraryTexture> List()
    {
        using var db = Open();
        // Filtering on blob contents after the left join drops rows whose image is missing or not
        // PNG; ties in position fall back to creation time, then key.
        return db.Query("""
SELECT t.key,t.image_hash,t.name,t.maker,t.brand,t.model,t.width,t.height,t.rotation
FROM local_textures t LEFT JOIN blobs b ON b.hash=t.image_hash
WHERE substr(b.data,1,8)=X'89504E470D0A1A0A' ORDER BY t.position,t.created_at_unix_ms,t.key
""").Select(row => new LibraryTexture(row[0], row[1], new LocalTexture(row[2], row[3], row[4], row[5],
double.Parse(row[6], CultureInfo.InvariantCulture), double.Parse(row[7], CultureInfo.InvariantCulture), int.Parse(row[8], CultureInfo.InvariantCulture)))).ToList();
    }

    public byte[] Load(LibraryTexture entry)
    {
        using var db = Open();
        byte[] bytes = db.ReadBlob("image/png", entry.ImageHash);
        // Catches stored bytes that no longer match their hash, and revalidates details because
        // List builds entries without checking them.
        if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes)) != entry.ImageHash) throw new IOException("Saved local texture is invalid");
        entry.Texture.Validate();
        return bytes;
    }
}
