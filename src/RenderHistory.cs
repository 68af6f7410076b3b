/*
 * Describes the output formats for renders and turns saved render history into display cards.
 * RenderFormats keeps a fixed list of formats whose first entry has no aspect ratio and stands for
 * the viewport's own shape. It also appends and strips aspect-ratio wording in prompts and sizes
 * the preview areas. RenderHistoryCard checks that an entry is not deleted, reads its session and
 * picks the logo image if that is enabled. It then loads a 240-pixel thumbnail from a cached JPEG
 * or builds that cache. Load and LoadFavorites build card lists and silently drop entries whose
 * card construction throws one of the listed exception types.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace CyteVan;

public sealed record MaterialReferenceCard(
    MaterialReference Item,
    System.Windows.Media.ImageSource Thumbnail);

public sealed record RenderFormat(
    string Id,
    string Label,
    string? AspectRatio,
    int Width,
    int Height)
{
    /// <summary>
    /// Yields the Portuguese viewport label when there is no ratio, otherwise text such as
    /// "1080x1350 · 4:5".
    /// </summary>
    public string Description => AspectRatio is null
        ? "Forma atual do viewport"
        : Width + "x" + Height + " · " + AspectRatio;

    /// <summary>
    /// The file type the preview's save button asks for, as the save menu's tags name it; every
    /// format is saved as PNG.
    /// </summary>
    public string Extension => "png";
}

public static partial class RenderFormats
{
    /// <summary>
    /// Unknown ids fall back to All[0], the ratio-less "view" entry, so that entry must stay first.
    /// </summary>
    public static RenderFormat Get(string id)
        => All.FirstOrDefault(f => f.Id == id) ?? All[0];

    internal static RenderFormat ClosestToCapture(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Captura inválida.");
        // Distance is the absolute log of the ratio of ratios, so being twice too wide weighs the
        // same as twice too tall. A 1920x1000 capture (1.92) scores about 0.077 against 16:9
        // (1.778) and about 0.195 against 21:9 (2.333), giving "landscape". OrderBy is stable, so
        // ties keep the earlier entry in All.
        var ratio = (double)width / height;
        return All.Where(format => format.AspectRatio is not null)
            .OrderBy(format => Math.Abs(Math.Log(
                ratio / ((double)format.Width / format.Height))))
            .First();
    }

    public static void ValidateAspect(string? ratio)
    {
        // Null means the viewport shape and is accepted; any other value must equal a listed ratio
        // label exactly, case-sensitive.
        if (ratio is not null &&
            !All.Any(f => f.AspectRatio == ratio))
            throw new ArgumentException("Relação de aspeto inválida.");
    }

    /// <summary>
    /// The view format adds nothing, so its prompts stay unchanged.
    /// </summary>
    public static string Instructions(RenderFormat format)
        => format.AspectRatio is null
            ? ""
            : "\n\nAdapt the same view, camera and composition to " +
              format.AspectRatio + " aspect ratio. Extend or refine the image naturally without changing or cropping the capture.";

    public static string WithoutInstructions(string prompt)
    {
        // Only one trailing suffix is removed, matched ordinally; formats sharing a label produce
        // identical suffixes, so either match gives the same result.
        foreach (var format in All.Where(f => f.AspectRatio is not null))
        {
            var suffix = Instructions(format);
            if (prompt.EndsWith(suffix, StringComparison.Ordinal))
                return prompt[..^suffix.Length];
        }
        return prompt;
    }

    public static (double Width, double Height) PreviewCanvas(
        double availableWidth, double availableHeight,
        double sourceRatio, RenderFormat? format)
    {
        // NaN, infinite or negative space throws; zero is allowed and yields a 0x0 canvas.
        if (!RuntimeCompatibility.IsFinite(availableWidth) ||
            !RuntimeCompatibility.IsFinite(availableHeight) ||
            availableWidth < 0 || availableHeight < 0)
            throw new ArgumentException("Area de preview invalida.");
        var ratio = format?.AspectRatio is null
            ? sourceRatio
            : (double)format.Width / format.Height;
        // An unusable source ratio falls back to 3:2 so the division below stays finite.
        if (!RuntimeCompatibility.IsFinite(ratio) || ratio <= 0) ratio = 3.0 / 2.0;
        // Takes the largest width that fits both limits: 800x400 space at 16:9 gives 711.1x400,
        // while 600x600 gives 600x337.5.
        var width = Math.Min(availableWidth, availableHeight * ratio);
        return (width, width / ratio);
    }

    public static (double X, double Y, double Width, double Height) Fit(
        int imageWidth, int imageHeight, int canvasWidth, int canvasHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0 ||
            canvasWidth <= 0 || canvasHeight <= 0)
            throw new ArgumentException("Dimensões inválidas.");

        // Uniform scale with centred letterboxing: a 1920x1080 image in a 1000x1000 canvas scales
        // by 0.5208 to 1000x562.5 at offset (0, 218.75).
        var scale = Math.Min((double)canvasWidth / imageWidth,
            (double)canvasHeight / imageHeight);
        var width = imageWidth * scale;
        var height = imageHeight * scale;
        return ((canvasWidth - width) / 2, (canvasHeight - height) / 2,
            width, height);
    }

    public static IReadOnlyList<RenderFormat> All { get; } = Array.AsReadOnly(new[]
    {
        new RenderFormat("view", "View", null, 0, 0),
        new RenderFormat("square", "1:1", "1:1", 1080, 1080),
        new RenderFormat("feed", "4:5", "4:5", 1080, 1350),
        new RenderFormat("revit-classic", "3:4", "3:4", 1080, 1440),
        new RenderFormat("story", "9:16", "9:16", 1080, 1920),
        new RenderFormat("landscape", "16:9", "16:9", 1920, 1080),
        new RenderFormat("pinterest", "2:3", "2:3", 1000, 1500),
        new RenderFormat("classic", "3:2", "3:2", 1800, 1200),
        new RenderFormat("traditional", "4:3", "4:3", 1600, 1200),
        new RenderFormat("horizontal", "5:4", "5:4", 1350, 1080),
        new RenderFormat("banner", "21:9", "21:9", 2520, 1080)
    });
}

public sealed class RenderHistoryCard
{
    /// <summary>
    /// Shared by every card and compared ordinally; an id in this set makes the card show the green
    /// "NOVO" badge.
    /// </summary>
    internal static readonly HashSet<string> RecentlyRestored = new(StringComparer.Ordinal);

    public RenderHistoryEntry Entry { get; }
    public string Title => Entry.ViewName;
    /// <summary>
    /// Parsed dates are shown in local time in the current culture's short format; an unparseable
    /// CreatedUtc is shown as stored.
    /// </summary>
    public string Detail =>
        Entry.ProjectName + " · " +
        (DateTimeOffset.TryParse(Entry.CreatedUtc, out var created)
            ? created.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : Entry.CreatedUtc);
    public string ShortDate => DateTimeOffset.TryParse(Entry.CreatedUtc, out var created)
        ? created.ToLocalTime().ToString("dd/MM", CultureInfo.CurrentCulture)
        : Entry.CreatedUtc;
    public string Settings => Entry.Model + (Entry.Resolution.Length == 0
        ? "" : " · " + Entry.Resolution);
    /// <summary>
    /// "NOVO" wins over "ATUAL"; other models get no badge, which BadgeVisibility then collapses.
    /// </summary>
    public string Badge => RecentlyRestored.Contains(Entry.Id)
        ? "NOVO"
        : Entry.Model == "nano-banana-2" ? "ATUAL" : "";
    public string BadgeColor => RecentlyRestored.Contains(Entry.Id)
        ? "#059669" : "#F97316";
    public Visibility BadgeVisibility => Badge.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string FavoriteAction => IsFavorite ? "Remover favorito" : "Favoritar";
    public System.Windows.Media.Imaging.BitmapImage Thumbnail { get; }
    /// <summary>
    /// Init-only, so only object initializers such as the one in LoadFavorites can mark a card as
    /// favourite.
    /// </summary>
    public bool IsFavorite { get; init; }

    public RenderHistoryCard(string root, RenderHistoryEntry entry)
    {
        Entry = entry;
        // Throwing lets Load and LoadFavorites skip deleted entries through their exception
        // filters.
        if (RenderHistoryStore.IsDeleted(root, entry.Id))
            throw new IOException("Render excluído.");
        var session = RenderHistoryStore.ReadSession(root, entry.Id);
        var folder = GeminiSessionStore.Folder(root, session.Id);
        var logoPath = Path.Combine(folder, GeminiSessionStore.FidelityVariantFile);
        var path = GeminiSessionStore.ResultPath(root, session);
        // Any failure while reading the logo settings keeps the plain result image.
        try
        {
            if (File.Exists(logoPath) && LogoSnapshot.LoadFolder(
                    Path.Combine(folder, LogoSnapshot.DefaultFolderName))
                .Settings.Enabled)
                path = logoPath;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or
            JsonException) { }
        // Errors reading or decoding the chosen image are not caught here and abort the card.
        Thumbnail = LoadThumbnail(folder, path);
    }

    private static System.Windows.Media.Imaging.BitmapImage LoadThumbnail(string folder, string path)
    {
        // The cache name follows the image name, so the logo and plain results get separate
        // thumbnails.
        var cache = Path.Combine(folder,
            "thumb-" + Path.GetFileNameWithoutExtension(path) + ".jpg");
        try
        {
            // The cache is reused only if it is not older than the source image; any read or
            // decode failure falls through to rebuilding it.
            if (File.Exists(cache) &&
                File.GetLastWriteTimeUtc(cache) >= File.GetLastWriteTimeUtc(path))
                return Decode(File.ReadAllBytes(cache), 0);
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or NotSupportedException or
            ArgumentException or InvalidOperationException) { }

        // Decoding at 240 pixels wide keeps memory small; the cached JPEG already has that width,
        // so it is decoded at full size above.
        var full = Decode(File.ReadAllBytes(path), 240);
        try
        {
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder
            { QualityLevel = 88 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(full));
            // Writing to a temporary file and then replacing the cache keeps a half-written file
            // from being taken as a valid cache. Failed writes are ignored and the decoded image
            // is still returned.
            var temporary = cache + ".tmp";
            using (var stream = File.Create(temporary)) encoder.Save(stream);
            RuntimeCompatibility.ReplaceFile(temporary, cache);
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or NotSupportedException or
            ArgumentException or InvalidOperationException) { }
        return full;
    }

    private static System.Windows.Media.Imaging.BitmapImage Decode(byte[] bytes, int width)
    {
        using var memory = new MemoryStream(bytes);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the MemoryStream can be disposed; Freeze lets
        // the image be used from other threads.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        if (width > 0) image.DecodePixelWidth = width;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public static List<RenderHistoryCard> Load(string root, string projectKey,
        int limit, int offset = 0, ICollection<string>? exclude = null)
    {
        var result = new List<RenderHistoryCard>();
        // Excluded ids may occur in the page, so up to that many extra entries are requested:
        // limit 20 with 5 excluded asks for 25, capped at 100.
        var inspected = exclude?.Count ?? 0;
        foreach (var entry in RenderHistoryStore.Recent(
            root, projectKey, Math.Min(100, limit + inspected), offset))
        {
            if (result.Count >= limit) break;
            if (exclude?.Contains(entry.Id) == true) continue;
            // Unreadable entries are skipped, so the list can be shorter than limit even when more
            // history exists.
            try { result.Add(new RenderHistoryCard(root, entry)); }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or NotSupportedException or
                ArgumentException or JsonException or
                InvalidOperationException) { }
        }
        return result;
    }

    public static List<RenderHistoryCard> LoadFavorites(
        string root, string projectKey, IReadOnlyList<string> ids)
    {
        var result = new List<RenderHistoryCard>();
        // Cards keep the order ByIds returns, and entries that fail to load are dropped.
        foreach (var entry in RenderHistoryStore.ByIds(root, ids))
        {
            try { result.Add(new RenderHistoryCard(root, entry) { IsFavorite = true }); }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or NotSupportedException or
                ArgumentException or JsonException or
                InvalidOperationException) { }
        }
        return result;
    }
}

public static class RenderHistory
{
    /// <summary>The start of the view name a post frame is saved under in the history.</summary>
    public const string GaldetraSourcePrefix = "Frame";
}
