/*
 * Loads and saves a per-project list of map entries as JSON, and turns those entries into painted
 * masks on a capture. Apply drives the work. It keeps the entries whose reference is active for
 * the scene and decodes the capture at full size and at a working width of at most 1000 pixels.
 * Texture entries get a tile mask from Analyze and Match, and plane entries get a pixel mask from
 * Edges and Planes. Each mask is scaled up to full size and painted in the entry's key colour.
 * Planes are painted before textures, so a texture colour ends on top where both cover a pixel,
 * and any caught failure returns the capture unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public static class MaterialMap
{
    /// <summary>
    /// Shared by Load and Save: property names match regardless of case on read, and output is
    /// indented on write.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Side of a square tile in pixels. A 1000x750 work image gives (1000+7)/8 = 125 by (750+7)/8 =
    /// 94 tiles. Match also uses this value as the expected seed vector length.
    /// </summary>
    private const int Tile = 8;
    /// <summary>
    /// Captures wider than this are scaled down before analysis.
    /// </summary>
    public const int WorkWidth = 1000;
    private const int Window = 2;
    private const int MinTiles = 40;
    // feature vector: luma mean, |dx|>18, |dy|>18, diag>36, means R G B, min(dx,dy)/(max(dx,dy)+0.01)
    private static readonly double[] Scale = { 30, 0.05, 0.05, 0.05, 30, 30, 30, 0.25 };

    /// <summary>
    /// Eight key colours in "#RRGGBB" form, the same form that Hex writes and ParseHex reads.
    /// </summary>
    public static readonly string[] KeyColors =
    {
        "#36C5F0", // cyan
        "#FF6E40", // orange
        "#E040FB", // magenta
        "#FFD600", // yellow
        "#00E676", // green
        "#448AFF", // blue
        "#FF4081", // pink
        "#76FF03", // lime
    };

    /// <summary>
    /// BGRA32 bytes, four per pixel, packed with a stride of Width*4, so pixel (x,y) starts at byte
    /// (y*Width+x)*4.
    /// </summary>
    public sealed record Pixels(byte[] Bgra, int Width, int Height);

    /// <summary>
    /// One eight-value feature vector per tile, stored row-major at index ty*TilesX+tx.
    /// </summary>
    public sealed record Texture(int TilesX, int TilesY, double[][] Features);

    /// <summary>
    /// Save writes only here, while Load falls back to LegacyPath when this file is missing.
    /// </summary>
    private static string FilePath(string root, string key) =>
        Path.Combine(MaterialReferenceStore.Folder(root, key), Constants.Catalog.Subfolder, Constants.Catalog.File);

    // Older layout kept the map directly in the reference folder.
    private static string LegacyPath(string root, string key) =>
        Path.Combine(MaterialReferenceStore.Folder(root, key), Constants.Catalog.File);

    /// <summary>
    /// Returns an empty list when neither file exists, when the JSON is null, or on the listed
    /// exceptions.
    /// </summary>
    public static List<MaterialMapEntry> Load(string root, string key)
    {
        try
        {
            var f = FilePath(root, key);
            if (!File.Exists(f)) f = LegacyPath(root, key);
            if (!File.Exists(f)) return new();
            var list = JsonSerializer.Deserialize<List<MaterialMapEntry>>(File.ReadAllText(f), Json) ?? new();
            // Keeps an entry only if ReferenceId has exactly 32 characters, Rgb has exactly three
            // values and Kind is one of the three map kinds; a null ReferenceId or Rgb fails the
            // pattern and drops the entry.
            return list
                .Where(e => e is { ReferenceId.Length: 32, Rgb.Length: 3 } &&
                            e.Kind is Constants.Map.Room or Constants.Map.Texture or Constants.Map.Plane)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        { return new(); }
    }

    /// <summary>
    /// Unlike Load, this catches nothing, so write or serialization errors reach the caller.
    /// </summary>
    public static void Save(string root, string key, IReadOnlyList<MaterialMapEntry> entries)
    {
        var p = FilePath(root, key);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Unique per writer, so two saves running at once never share a temp file.
        var tmp = p + ".tmp" + Guid.NewGuid().ToString("N") + ".tmp";
        // The full text is written to the temp file before the target path is touched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, Json));
        RuntimeCompatibility.ReplaceFile(tmp, p);
    }

    /// <summary>
    /// Writes two uppercase hex digits per channel, so {54,197,240} becomes "#36C5F0".
    /// </summary>
    public static string Hex(int[] rgb) => $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";

    public static int[] ParseHex(string hex)
    {
        // WPF's ColorConverter parses the string; any alpha it carries is dropped from the result.
        var c = (Color)ColorConverter.ConvertFromString(hex);
        return new int[] { c.R, c.G, c.B };
    }

    // ---------------------------------------------------------- pixels

    public static Pixels Decode(byte[] image, int maxWidth = WorkWidth)
    {
        using var ms = new MemoryStream(image);
        // Only the first frame is read. OnLoad caches the pixels, so disposing the stream
        // afterwards is fine.
        BitmapSource frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // A maxWidth of zero or less keeps the full size. The scale is uniform, so 2000x1500 with
        // a limit of 1000 gives s = 0.5 and 1000x750.
        if (maxWidth > 0 && frame.PixelWidth > maxWidth)
        {
            double s = (double)maxWidth / frame.PixelWidth;
            frame = new TransformedBitmap(frame, new ScaleTransform(s, s));
        }

        return ToPixels(frame);
    }

    public static Pixels ToPixels(BitmapSource bitmap)
    {
        // Every format is converted to Bgra32, because all later indexing assumes four bytes per
        // pixel.
        var conv = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        var px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
        return new Pixels(px, w, h);
    }

    public static BitmapSource ToBitmap(Pixels p)
    {
        var b = BitmapSource.Create(p.Width, p.Height, 96, 96, PixelFormats.Bgra32, null, p.Bgra, p.Width * 4);
        // Freezing makes the bitmap immutable, so WPF can use it across threads.
        b.Freeze();
        return b;
    }

    // luminance from BGRA bytes
    private static float Luma(byte[] bgra, int i) => 0.114f * bgra[i] + 0.587f * bgra[i + 1] + 0.299f * bgra[i + 2];

    // ---------------------------------------------------------- analyse

    public static Texture Analyze(Pixels p)
    {
        // Builds per-tile texture statistics from luma and colour, then smooths them over each
        // tile's 5x5 tile neighbourhood.
        int w = p.Width, h = p.Height;
        int tx = (w + Tile - 1) / Tile, ty = (h + Tile - 1) / Tile;
        var luma = new float[w * h];
        for (int i = 0; i < w * h; i++) luma[i] = Luma(p.Bgra, i * 4);

        var raw = new double[tx * ty][];
        for (int tyi = 0; tyi < ty; tyi++)
            for (int txi = 0; txi < tx; txi++)
            {
                // m counts pixels, n sums luma, dx/dy/diag count edge-crossing neighbours, and
                // sb/sg/sr sum the channels.
                double m = 0, n = 0, dx = 0, dy = 0, diag = 0, sb = 0, sg = 0, sr = 0;
                // The loops stop before the last row and column and skip the first column, so the
                // i+1, i+w and i+w±1 reads stay inside the image. Those border pixels are never
                // counted.
                for (int y = tyi * Tile; y < Math.Min(h - 1, tyi * Tile + Tile); y++)
                    for (int x = Math.Max(1, txi * Tile); x < Math.Min(w - 1, txi * Tile + Tile); x++)
                    {
                        int i = y * w + x;
                        float L = luma[i];
                        m++; n += L;
                        sb += p.Bgra[i * 4]; sg += p.Bgra[i * 4 + 1]; sr += p.Bgra[i * 4 + 2];
                        if (Math.Abs(luma[i + 1] - L) > 18) dx++;
                        if (Math.Abs(luma[i + w] - L) > 18) dy++;
                        if (Math.Abs(luma[i + w + 1] - L) + Math.Abs(luma[i + w - 1] - L) > 36) diag++;
                    }
                // A tile with no counted pixels divides by one, which gives zeros instead of NaN.
                m = Math.Max(m, 1);
                // The channels are summed as B,G,R but stored as R,G,B, which matches the order in
                // Scale.
                raw[tyi * tx + txi] = new[] { n / m, dx / m, dy / m, diag / m, sr / m, sg / m, sb / m };
            }

        // 5x5 average of the tile features, plus the balance of horizontal and vertical edges.
        var features = new double[tx * ty][];
        // Border tiles average fewer neighbours, as few as nine in a corner. count is never zero
        // because the tile itself is always in range.
        for (int ty0 = 0; ty0 < ty; ty0++)
            for (int tx0 = 0; tx0 < tx; tx0++)
            {
                var a = new double[7];
                int count = 0;
                for (int dyy = -2; dyy <= 2; dyy++)
                    for (int dxx = -2; dxx <= 2; dxx++)
                    {
                        int nx = tx0 + dxx, ny = ty0 + dyy;
                        if (nx < 0 || ny < 0 || nx >= tx || ny >= ty) continue;
                        var o = raw[ny * tx + nx];
                        for (int k = 0; k < 7; k++) a[k] += o[k];
                        count++;
                    }
                for (int k = 0; k < 7; k++) a[k] /= count;
                // The eighth value is the smaller edge fraction over the larger one. With a[1]=0.2
                // and a[2]=0.1 it is 0.1/0.21 ≈ 0.48, and it is 0 when both are zero.
                features[ty0 * tx + tx0] = a.Append(Math.Min(a[1], a[2]) / (Math.Max(a[1], a[2]) + 0.01)).ToArray();
            }

        return new Texture(tx, ty, features);
    }

    /// <summary>
    /// Maps work-image coordinates to their tile, clamping to the edge tiles, so pixel (17,3) reads
    /// tile (2,0).
    /// </summary>
    public static double[] FeatureAt(Texture t, Pixels p, int x, int y) =>
        t.Features[RuntimeCompatibility.Clamp(y / Tile, 0, t.TilesY - 1) * t.TilesX + RuntimeCompatibility.Clamp(x / Tile, 0, t.TilesX - 1)];

    public static bool[] Match(Texture t, IReadOnlyList<double[]> seeds, int tolerance)
    {
        // A tile hits when the RMS of its scaled differences from any seed is below tolerance/20.
        // With tolerance 20 the limit is 1, so being exactly one Scale unit off on every component
        // is a miss.
        double tol = tolerance / 20.0;
        int n = t.TilesX * t.TilesY;
        var hit = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var f = t.Features[i];
            foreach (var s in seeds)
            {
                // Seeds of any other length are skipped.
                if (s.Length != Tile) continue;
                double d = 0;
                // Dividing by Scale puts the components in comparable units before squaring.
                for (int k = 0; k < Tile; k++) { double z = (f[k] - s[k]) / Scale[k]; d += z * z; }
                if (Math.Sqrt(d / Tile) < tol) { hit[i] = true; break; }
            }
        }
        // Only connected regions of at least MinTiles tiles are kept: scattered hits should not claim a wall.
        var mask = new bool[n];
        var seen = new bool[n];
        var stack = new Stack<int>();

        // Marking a tile as seen when it is pushed keeps it from being stacked twice.
        void Visit(int X, int Y)
        {
            if (X < 0 || Y < 0 || X >= t.TilesX || Y >= t.TilesY) return;
            int id = Y * t.TilesX + X;
            if (!hit[id] || seen[id]) return;
            seen[id] = true;
            stack.Push(id);
        }

        var stash = new List<int>();
        // Depth-first search over 4-connected hit tiles, with stash collecting each component.
        for (int i = 0; i < n; i++)
        {
            if (!hit[i] || seen[i]) continue;
            stash.Clear(); stack.Push(i); seen[i] = true;
            while (stack.Count > 0)
            {
                int id = stack.Pop(); stash.Add(id);
                int cx = id % t.TilesX, cy = id / t.TilesX;
                Visit(cx + 1, cy); Visit(cx - 1, cy); Visit(cx, cy + 1); Visit(cx, cy - 1);
            }
            // For example, a 6x6 block of 36 tiles is dropped and a 5x8 block of 40 is kept.
            if (stash.Count < MinTiles) continue;
            foreach (int id in stash) mask[id] = true;
        }
        return mask;
    }

    // ---------------------------------------------------------- apply

    public static string CaptureHash(byte[] capture) => RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(capture));

    // Luminance edges: pixels whose neighbours differ by more than the tolerance allows.
    public static bool[] Edges(Pixels p, int tolerance)
    {
        // Border pixels are never marked, because each test reads both neighbours on each axis.
        int w = p.Width, h = p.Height;
        var luma = new float[w * h];
        for (int i = 0; i < w * h; i++) luma[i] = Luma(p.Bgra, i * 4);
        var edge = new bool[w * h];
        // With tolerance 30 the threshold is 66, summed over the horizontal and vertical central
        // differences.
        float threshold = tolerance * 2.2f;
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                if (Math.Abs(luma[i + 1] - luma[i - 1]) + Math.Abs(luma[i + w] - luma[i - w]) > threshold)
                    edge[i] = true;
            }
        return edge;
    }

    // Each point floods its region up to the edges; '-' points clear the regions they flood.
    public static bool[] Planes(Pixels p, bool[] edges, IReadOnlyList<double[]> points,
        IReadOnlyList<double[]>? minus, int tolerance)
    {
        // All floods share one mask, so regions add up. Minus floods run after every plus flood,
        // so their clears win.
        var mask = new bool[p.Width * p.Height];
        foreach (var pt in points) Flood(p, edges, pt, tolerance, mask, true);
        if (minus != null) foreach (var pt in minus) Flood(p, edges, pt, tolerance, mask, false);
        return mask;
    }

    private static void Flood(
        Pixels p, bool[] edges, double[] point, int tolerance, bool[] mask, bool value)
    {
        // A point is a fraction of width and height. Points with any other length are ignored.
        if (point.Length != 2) return;
        int w = p.Width, h = p.Height;
        // Clamping to 1..w-2 keeps the seed off the border; 0.5 on a width of 1000 gives x = 500.
        int sx = RuntimeCompatibility.Clamp((int)(point[0] * w), 1, w - 2);
        int sy = RuntimeCompatibility.Clamp((int)(point[1] * h), 1, h - 2);
        int seed = sy * w + sx;
        // A seed on an edge pixel is moved to the nearest non-edge pixel.
        for (int r = 1; r < 6 && edges[seed]; r++)
            for (int dy = -r; dy <= r && edges[seed]; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int nx = sx + dx, ny = sy + dy;
                    if (nx < 1 || ny < 1 || nx >= w - 1 || ny >= h - 1 || edges[ny * w + nx]) continue;
                    // Searching covers rings up to radius 5 and takes the first non-edge pixel in
                    // scan order; if none is found, the seed stays on the edge. This break leaves
                    // the dx loop, and the edges[seed] checks then end the outer loops.
                    seed = ny * w + nx; break;
                }
        var bgra = p.Bgra;
        int lr = bgra[seed * 4 + 2], lg = bgra[seed * 4 + 1], lb = bgra[seed * 4];
        // Visited flags are local to this flood, so a minus flood can re-enter pixels an earlier
        // flood set.
        var vis = new bool[w * h];
        var stack = new Stack<int>();
        stack.Push(seed); vis[seed] = true; mask[seed] = value;
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            int x = i % w;
            foreach (int j in new[] { i + 1, i - 1, i + w, i - w })
            {
                // The column check rejects i±1 steps that wrap rows. At x = w-1, i+1 lands at
                // column 0, which differs by w-1.
                if (j < 0 || j >= w * h || vis[j] || edges[j] || Math.Abs(j % w - x) > 1) continue;
                // Each step may change the summed channel difference from the current pixel by at
                // most the tolerance.
                if (Math.Abs(bgra[j * 4] - bgra[i * 4]) + Math.Abs(bgra[j * 4 + 1] - bgra[i * 4 + 1]) + Math.Abs(bgra[j * 4 + 2] - bgra[i * 4 + 2]) > tolerance) continue;
                // Also bounded by the seed's colour, so gradual drift cannot carry the fill away.
                if (Math.Abs(bgra[j * 4 + 2] - lr) + Math.Abs(bgra[j * 4 + 1] - lg) + Math.Abs(bgra[j * 4] - lb) > tolerance * 6) continue;
                vis[j] = true; mask[j] = value; stack.Push(j);
            }
        }
    }

    /// <summary>
    /// Compares BGRA bytes at offset i against R,G,B values. The summed difference may reach three
    /// times the tolerance.
    /// </summary>
    public static bool ColorMatch(byte[] bgra, int i, int[] rgb, int tolerance) =>
        Math.Abs(bgra[i + 2] - rgb[0]) + Math.Abs(bgra[i + 1] - rgb[1]) + Math.Abs(bgra[i] - rgb[2]) <= tolerance * 3;

    // Paints the key colour of every active mapped reference over the capture and returns it as PNG.
    public static byte[] Apply(string root, string key, string scene, byte[] capture)
    {
        try
        {
            // An empty key leaves the capture as it is.
            if (string.IsNullOrEmpty(key)) return capture;
            var active = MaterialReferenceStore.Active(root, key, scene).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            var entries = Load(root, key).Where(e => active.Contains(e.ReferenceId)).ToList();
            var textures = entries.Where(e => e.Kind == Constants.Map.Texture && e.Seeds is { Length: > 0 }).ToList();
            // The hash is taken over the raw capture bytes, so re-encoding an identical image
            // changes it.
            var hash = CaptureHash(capture);
            // Plane points are only valid on the capture they were picked on.
            var planes = entries.Where(e => e.Kind == Constants.Map.Plane && e.Planes is { Length: > 0 } && e.CaptureHash == hash).ToList();
            // When there is nothing to paint, the original bytes come back without re-encoding.
            if (textures.Count == 0 && planes.Count == 0) return capture;

            var full = Decode(capture, 0);
            // When the capture is already narrow enough, work is the same object as full and the
            // scale is 1.
            var work = full.Width > WorkWidth ? Decode(capture, WorkWidth) : full;
            var texture = textures.Count > 0 ? Analyze(work) : null;
            // A 2000-pixel capture gives 0.5, so full pixel (x,y) reads the mask at (x/2, y/2).
            double scale = (double)work.Width / full.Width;
            // Painting into a copy keeps work's pixels unchanged, since work may share full's
            // buffer. Later plane floods and Edges therefore read the original colours.
            var px = (byte[])full.Bgra.Clone();

            foreach (var e in planes)
            {
                // Edges are recomputed for each entry, because the threshold depends on that
                // entry's tolerance.
                var mask = Planes(work, Edges(work, e.Tolerance), e.Planes!, e.Minus, e.Tolerance);
                var rgb = ParseHex(e.KeyHex);
                for (int y = 0; y < full.Height; y++)
                {
                    int wy = Math.Min(work.Height - 1, (int)(y * scale));
                    for (int x = 0; x < full.Width; x++)
                    {
                        if (!mask[wy * work.Width + Math.Min(work.Width - 1, (int)(x * scale))]) continue;
                        int i = (y * full.Width + x) * 4;
                        // Bytes are written in B,G,R order with an opaque alpha.
                        px[i] = (byte)rgb[2]; px[i + 1] = (byte)rgb[1]; px[i + 2] = (byte)rgb[0];
                        px[i + 3] = 255;
                    }
                }
            }

            foreach (var e in textures)
            {
                var mask = Match(texture!, e.Seeds!, e.Tolerance);
                var rgb = ParseHex(e.KeyHex);
                for (int y = 0; y < full.Height; y++)
                {
                    // Maps a full row to a work row and then to a tile row, clamped to the last
                    // tile row.
                    int ty = Math.Min(texture!.TilesY - 1, (int)(y * scale) / Tile);
                    for (int x = 0; x < full.Width; x++)
                    {
                        int tx = Math.Min(texture.TilesX - 1, (int)(x * scale) / Tile);
                        if (!mask[ty * texture.TilesX + tx]) continue;
                        int i = (y * full.Width + x) * 4;
                        px[i] = (byte)rgb[2]; px[i + 1] = (byte)rgb[1]; px[i + 2] = (byte)rgb[0];
                        px[i + 3] = 255;
                    }
                }
            }

            var encoder = new PngBitmapEncoder();
            // The with expression copies the record with the painted buffer, keeping full's width
            // and height.
            encoder.Frames.Add(BitmapFrame.Create(ToBitmap(full with { Bgra = px })));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or InvalidOperationException
                                       or FileFormatException or UnauthorizedAccessException)
        { return capture; }
    }
}
