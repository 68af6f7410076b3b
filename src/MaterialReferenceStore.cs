/*
 * Keeps each material reference as a JSON file named by its id in a per-key folder under the root,
 * with uploaded pictures in an image subfolder under random names. Save validates an item and then
 * swaps a temporary file into place. List reads every file back and validates it again, drops
 * deleted items and sorts the rest, and Active narrows that list for a scene. Snapshot copies
 * prepared references and their image bytes into a render folder with position-numbered names and
 * hashes. LoadSnapshot reads that folder back, checking order, count, names, total size and
 * hashes, then passes the result to MaterialReferencePayload.Validate.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyteVan;

public static class MaterialReferenceStore
{
    /// <summary>The scopes a reference is stored under, as the reference panel's scenes name them.</summary>
    public const string Architecture = ModeCatalog.Architecture;
    public const string Interiors = ModeCatalog.Interior;

    /// <summary>The category filter entry that stands for every category.</summary>
    public const string All = "all";

    /// <summary>Category ids the reference panel gives shortcut chips.</summary>
    public const string Context = "context";
    public const string Materials = "materials";
    public const string Landscape = "landscape";
    public const string Elements = "elements";
    public const string Wood = "wood";
    public const string OtherCategory = "other";
    public const string Colors = "colors";
    public const string Lighting = "lighting";
    public const string Furniture = "furniture";

    /// <summary>
    /// Fixed category tables for each scope. Validate accepts a CategoryId only if it occurs in the
    /// table for the item's own Scope, so the same id can be valid in one scope and rejected in the
    /// other.
    /// </summary>
    static readonly IReadOnlyList<MaterialCategory> Interior =
    [
        new(akx.bhk.LR(), akx.bhk.dm()), new(akx.bhk.Lr(), akx.bhk.LS()), new(akx.bhk.kl(), akx.bhk.Ls()),
        new(akx.bhk.cU(), akx.bhk.LT()), new(akx.bhk.Lt(), akx.bhk.LU()), new(akx.bhk.Lu(), akx.bhk.LV()),
        new(akx.bhk.Lv(), akx.bhk.LW()), new(akx.bhk.Lw(), akx.bhk.LX()), new(akx.bhk.Cn(), akx.bhk.Lx()),
        new(akx.bhk.Ch(), akx.bhk.CR()), new(akx.bhk.LY(), akx.bhk.Ly()), new(akx.bhk.CO(), akx.bhk.LZ())
    ];

    static readonly IReadOnlyList<MaterialCategory> Exterior =
    [
        new(akx.bhk.Lr(), akx.bhk.Lz()), new(akx.bhk.kl(), akx.bhk.dO()), new(akx.bhk.lA(), akx.bhk.CP()),
        new(akx.bhk.Lu(), akx.bhk.la()), new(akx.bhk.Lw(), akx.bhk.lB()), new(akx.bhk.Lv(), akx.bhk.lb()),
        new(akx.bhk.LR(), akx.bhk.lC()), new(akx.bhk.lc(), akx.bhk.lD()), new(akx.bhk.ld(), akx.bhk.lE()),
        new(akx.bhk.CN(), akx.bhk.Cs()), new(akx.bhk.le(), akx.bhk.lF()), new(akx.bhk.Ch(), akx.bhk.lf()),
        new(akx.bhk.Cn(), akx.bhk.Lx())
    ];

    /// <summary>
    /// Any scope other than the two recognised values throws, so items with an unknown Scope fail
    /// Validate before the category lookup.
    /// </summary>
    public static IReadOnlyList<MaterialCategory> Categories(string scope) =>
        scope == akx.bhk.dZ() ? Interior
        : scope == akx.bhk.dz() ? Exterior
        : throw new ArgumentException(akx.bhk.Lc());

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// The key is checked against a pattern before it becomes a path segment, and the root is made
    /// absolute, giving root/&lt;segment&gt;/key/&lt;segment&gt;.
    /// </summary>
    public static string Folder(string root, string key)
    {
        if (!Regex.IsMatch(key, akx.bhk.gq())) throw new IOException(akx.bhk.LD());
        return Path.Combine(Path.GetFullPath(root), akx.bhk.bf(), key, akx.bhk.Ld());
    }
    static void ValidateId(string id)
    {
        if (!Regex.IsMatch(id, akx.bhk.LE())) throw new IOException(akx.bhk.Le());
    }
    /// <summary>
    /// The id is checked against the same pattern that List uses to pick files, so every stored
    /// file name maps back to one id.
    /// </summary>
    static string MetadataPath(string root, string key, string id)
    {
        ValidateId(id);
        return Path.Combine(Folder(root, key), id + akx.bhk.bg());
    }

    /// <summary>
    /// Structural faults (bad id, null text fields, bad image name, hash without image, catalog
    /// mismatch) raise IOException. Unknown categories, overlong fields and a blank name or
    /// location on a live item raise ArgumentException.
    /// </summary>
    public static void Validate(MaterialReference item)
    {
        ValidateId(item.Id);
        if (item.Name is null || item.BrandCode is null || item.Color is null ||
            item.Where is null || item.Scale is null || item.Notes is null || item.UpdatedUtc is null)
            throw new IOException(akx.bhk.LF());
        if (!Categories(item.Scope).Any(c => c.Id == item.CategoryId))
            throw new ArgumentException(akx.bhk.Lf());
        if (item.Name.Length > 160 || item.BrandCode.Length > 240 || item.Color.Length > 120 ||
            item.Where.Length > 600 || item.Scale.Length > 240 || item.Notes.Length > 3000)
            throw new ArgumentException(akx.bhk.LG());
        // Drafts and deleted items may keep a blank Name and Where; the length limits above still
        // apply to them.
        if (!item.Draft && !item.Deleted && (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Where)))
            throw new ArgumentException(akx.bhk.Lg());
        if (item.ImageFile is not null && !Regex.IsMatch(item.ImageFile, akx.bhk.LH()))
            throw new IOException(akx.bhk.Lh());
        if (item.ImageFile is null && item.ImageSha256 is not null) throw new IOException(akx.bhk.LI());
        // The stored Color must equal the catalog colour's Hex, differing at most in letter case,
        // so the two cannot drift apart.
        if (item.CatalogColor is not null)
        {
            item.CatalogColor.Validate();
            if (!string.Equals(item.Color, item.CatalogColor.Hex, StringComparison.OrdinalIgnoreCase))
                throw new IOException(akx.bhk.Li());
        }
    }

    /// <summary>
    /// A missing folder gives an empty list, and files whose names fail the id pattern are skipped.
    /// Any matching file that does not parse, fails Validate, or holds an Id different from its
    /// file name aborts the whole listing.
    /// </summary>
    public static List<MaterialReference> List(string root, string key)
    {
        var folder = Folder(root, key);
        if (!Directory.Exists(folder)) return [];
        var result = new List<MaterialReference>();
        foreach (var file in Directory.EnumerateFiles(folder, akx.bhk.db()))
        {
            if (!Regex.IsMatch(Path.GetFileNameWithoutExtension(file)!, akx.bhk.LE())) continue;
            var item = JsonSerializer.Deserialize<MaterialReference>(File.ReadAllText(file), Json)
                ?? throw new IOException(akx.bhk.LJ());
            Validate(item);
            if (Path.GetFileNameWithoutExtension(file) != item.Id) throw new IOException(akx.bhk.Lj());
            if (!item.Deleted) result.Add(item);
        }
        // UpdatedUtc is compared as a string with ordinal order, newest first, and ties are broken
        // by Id.
        return result.OrderByDescending(i => i.UpdatedUtc, StringComparer.Ordinal)
            .ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Each temporary file gets a fresh GUID, so concurrent saves of one id never write into the
    /// same temporary file before RuntimeCompatibility.ReplaceFile moves it onto the target.
    /// </summary>
    public static void Save(string root, string key, MaterialReference item)
    {
        Validate(item);
        Directory.CreateDirectory(Folder(root, key));
        var path = MetadataPath(root, key, item.Id);
        var temporary = path + akx.bhk.aw() + Guid.NewGuid().ToString(akx.bhk.aX()) + akx.bhk.ax();
        File.WriteAllText(temporary, JsonSerializer.Serialize(item, Json));
        RuntimeCompatibility.ReplaceFile(temporary, path);
    }

    /// <summary>
    /// The limit is 25 MiB (26,214,400 bytes). The returned name and hex SHA-256 are meant for
    /// ImageFile and ImageSha256; nothing links the picture to a reference until the caller saves
    /// one.
    /// </summary>
    public static (string FileName, string Hash) AddImage(string root, string key, byte[] bytes)
    {
        if (bytes.Length > 25 * 1024 * 1024) throw new IOException(akx.bhk.LK());
        var extension = GeminiSessionStore.ImageExtension(bytes);
        var file = Guid.NewGuid().ToString(akx.bhk.aX()) + extension;
        var directory = Path.Combine(Folder(root, key), akx.bhk.Lk());
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, file), bytes);
        return (file, RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes)));
    }

    public static byte[] ReadImage(string root, string key, MaterialReference item)
    {
        Validate(item);
        if (item.ImageFile is null) throw new IOException(akx.bhk.LL());
        var path = Path.Combine(Folder(root, key), akx.bhk.Lk(), item.ImageFile);
        // The size is read from file info before the bytes are loaded, and the bytes must then
        // hash to the stored ImageSha256.
        if (new FileInfo(path).Length > 25L * 1024 * 1024) throw new IOException(akx.bhk.Ll());
        var bytes = File.ReadAllBytes(path);
        if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes)) != item.ImageSha256)
            throw new IOException(akx.bhk.LM());
        return bytes;
    }

    /// <summary>
    /// When the scene equals either scope value, only items of that scope are kept. Any other scene
    /// value keeps enabled, non-draft items of both scopes.
    /// </summary>
    public static List<MaterialReference> Active(string root, string key, string scene) =>
        List(root, key).Where(i => i.Enabled && !i.Draft && (!(scene == akx.bhk.dZ() || scene == akx.bhk.dz()) || i.Scope == scene)).ToList();

    public static void Snapshot(string folder, IReadOnlyList<PreparedMaterialReference> items)
    {
        // An empty list writes nothing, not even the directory, and LoadSnapshot then returns an
        // empty list when no ids are given.
        if (items.Count == 0) return;
        var directory = Path.Combine(folder, akx.bhk.Lm());
        Directory.CreateDirectory(directory);
        var records = new List<MaterialSnapshot>();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            string? file = null;
            string? hash = null;
            if (item.Image is not null)
            {
                // Names are a prefix plus the 1-based position, so the third item becomes prefix +
                // "3" + extension; LoadSnapshot expects exactly this numbering.
                file = akx.bhk.LN() + (index + 1) + GeminiSessionStore.ImageExtension(item.Image);
                File.WriteAllBytes(Path.Combine(directory, file), item.Image);
                hash = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(item.Image));
            }
            records.Add(new(item.Reference, file, hash));
        }
        File.WriteAllText(Path.Combine(directory, akx.bhk.Ln()), JsonSerializer.Serialize(records, Json));
    }

    internal static IReadOnlyList<PreparedMaterialReference> LoadSnapshot(string folder, string[]? ids)
    {
        var directory = Path.Combine(folder, akx.bhk.Lm());
        var metadata = Path.Combine(directory, akx.bhk.Ln());
        // An empty list comes back only when the metadata file is missing and ids is null or
        // empty. If ids are given, a missing file makes the read below throw.
        if (!File.Exists(metadata) && ids?.Length is not > 0) return [];
        var snapshots = JsonSerializer.Deserialize<MaterialSnapshot[]>(File.ReadAllText(metadata), Json)
            ?? throw new IOException(akx.bhk.LO());
        // At most 30 records are allowed and none may be null. When ids are given, the reference
        // ids must match them in the same order.
        if (snapshots.Length > 30 || snapshots.Any(s => s?.Reference is null) ||
            ids is not null &&
            !snapshots.Select(s => s.Reference.Id).SequenceEqual(ids))
            throw new IOException(akx.bhk.Lo());
        var result = new List<PreparedMaterialReference>();
        long imageBytes = 0;
        foreach (var snapshot in snapshots)
        {
            byte[]? bytes = null;
            // A record without an image must also carry no hash, and its reference must have no
            // ImageFile.
            if (snapshot.ImageFile is not null)
            {
                // result.Count + 1 equals the record's position because every record is appended,
                // so the second record must be prefix + "2" with one of two extensions.
                var expected = akx.bhk.LN() + (result.Count + 1);
                if (snapshot.ImageFile != expected + akx.bhk.DD() && snapshot.ImageFile != expected + akx.bhk.Dd())
                    throw new IOException(akx.bhk.LP());
                var path = Path.Combine(directory, snapshot.ImageFile);
                // The running total across all images is capped at 70 MiB and is checked before
                // each file is read.
                imageBytes += new FileInfo(path).Length;
                if (imageBytes > 70L * 1024 * 1024)
                    throw new IOException(akx.bhk.Lp());
                bytes = File.ReadAllBytes(path);
                if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes)) != snapshot.ImageSha256)
                    throw new IOException(akx.bhk.LQ());
            }
            else if (snapshot.ImageSha256 is not null || snapshot.Reference.ImageFile is not null)
                throw new IOException(akx.bhk.Lq());
            result.Add(new PreparedMaterialReference(snapshot.Reference, bytes));
        }
        MaterialReferencePayload.Validate(result, 0);
        return result;
    }
}
