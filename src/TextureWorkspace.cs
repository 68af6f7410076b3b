/*
 * Loads a product catalogue from an embedded JSON resource and narrows it three ways: by
 * manufacturer, by three filter boxes whose fields depend on the chosen category, and by a
 * free-text query. It can also build a tiled floor sample from a product's downloaded images.
 * FillFilters rebuilds the boxes from the current items and records in each box's Tag whether it
 * offers a real choice. Passes and Matching then read those boxes, and CatalogFilterChanged reruns
 * Matching whenever a selection changes. BuildPortinariFloor fetches the product record and its
 * images, checks the sizes and joint, and hands the pieces to ComposeFloor, which renders them
 * into a PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class TextureWorkspace : UserControl
{
    /// <summary>
    /// When the category box shows this value, FilterFields offers style, line and finish instead
    /// of format, finish and style.
    /// </summary>
    const string MdfCategory = "MDF e marcenaria";
    /// <summary>
    /// Set only while FillFilters refills the boxes, and cleared in a finally block even if filling
    /// throws; CatalogFilterChanged checks it first and ignores events while it is set.
    /// </summary>
    bool fillingFilters;
    /// <summary>
    /// Inserted at index 0 of every filter box; when it is selected, Passes skips that box.
    /// </summary>
    const string AllValues = "Todos";
    int displayedCards;
    CancellationTokenSource? thumbJobs;
    const int BatchSize = 24;
    const int ChipLimit = 12;

    LocalTextureLibrary? localLibrary;
    /// <summary>
    /// Each element of the resource is itself an array read by position, and a missing or wrongly
    /// typed slot becomes "" or 0 instead of throwing. Slot 1 is passed before slot 0, and slots 6
    /// and 5 are passed in that order, with empty strings turned into null.
    /// </summary>
    static CatalogItem[] LoadLibrary()
    {
        using var stream = typeof(TextureWorkspace).Assembly
            .GetManifestResourceStream("CyteVan.resources.catalogo_materiais.json")!;
        using var doc = JsonDocument.Parse(stream);
        var items = new List<CatalogItem>();
        foreach (var r in doc.RootElement.EnumerateArray())
        {
            string S(int i) => r.GetArrayLength() > i && r[i].ValueKind == JsonValueKind.String
                ? r[i].GetString() ?? "" : "";
            double D(int i) => r.GetArrayLength() > i && r[i].ValueKind == JsonValueKind.Number
                ? r[i].GetDouble() : 0;
            items.Add(new CatalogItem(S(1), S(0), S(2), S(3), S(4),
                S(6).Length > 0 ? S(6) : null, S(5).Length > 0 ? S(5) : null,
                S(7), S(8), S(9), S(10), D(11), D(12)));
        }
        return items.ToArray();
    }
    bool syncingScale;
    byte[]? photo;
    byte[]? image;
    string? current;
    CancellationTokenSource? pending;
    ITexturePainter? painter;
    bool closed;
    Tile? savedFloor;
    CatalogItem? savedProduct;
    int savedJoint;
    BitmapSource? previewSource;
    (int Cols,int Rows)? pieceGrid;
    /// <summary>
    /// When this is set and Portinari is the selected manufacturer, CatalogSource returns it
    /// instead of filtering Library.
    /// </summary>
    CatalogItem[]? currentPortinari;

    /// <summary>
    /// Multiplies the first two numbers found, reading a comma as a decimal point, so "30x60" gives
    /// 1800 and "60 x 60" gives 3600. Text without two numbers returns double.MaxValue and so sorts
    /// after every real size in FillFilters.
    /// </summary>
    static double FormatArea(string format)
    {
        static double N(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        var m = Regex.Match(format, @"(\d+(?:[,.]\d+)?)\D+(\d+(?:[,.]\d+)?)");
        return m.Success ? N(m.Groups[1].Value) * N(m.Groups[2].Value) : double.MaxValue;
    }

    /// <summary>
    /// Gives a sample's size in centimetres from an image's pixel aspect ratio. The item's own
    /// dimensions win when the ratio is within 8% in either orientation, truncated to whole
    /// centimetres. For MDF items, a 185 × 275 sheet is then tried within 4% in both orientations.
    /// </summary>
    static (int Cols,int Rows) SampleSize(CatalogItem item,int pixelWidth,int pixelHeight)
    {
        double ratio=(double)pixelWidth/pixelHeight;
        if(item.WidthCm>0 && item.HeightCm>0)
        {
            if(Math.Abs(ratio/(item.WidthCm/item.HeightCm)-1)<.08)return((int)item.WidthCm,(int)item.HeightCm);
            if(Math.Abs(ratio/(item.HeightCm/item.WidthCm)-1)<.08)return((int)item.HeightCm,(int)item.WidthCm);
        }
        if(item.IsMdf&&Math.Abs(ratio/(185.0/275)-1)<.04)return(185,275);
        if(item.IsMdf&&Math.Abs(ratio/(275.0/185)-1)<.04)return(275,185);
        // Otherwise the width is fixed at 100 and the height follows the ratio, with a minimum of
        // 1: a 2000 × 1000 px image gives (100, 50).
        return(100,Math.Max(1,(int)Math.Round(100/ratio)));
    }

    /// <summary>
    /// Rewrites a "width x height" text with pt-BR numbers and at most one decimal, so "30.5x60"
    /// becomes "30,5 × 60 cm" and "60,0x120" becomes "60 × 120 cm". Unmatched input comes back
    /// trimmed, and null gives "".
    /// </summary>
    internal static string FormatCm(string raw)
    {
        static string N(string s)
            => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture)
                .ToString("0.#", new CultureInfo("pt-BR"));
        var m = Regex.Match(raw ?? "", @"(\d+(?:[,.]\d+)?)\s*[x×]\s*(\d+(?:[,.]\d+)?)");
        return m.Success ? N(m.Groups[1].Value) + " × " + N(m.Groups[2].Value) + " cm"
                         : (raw ?? "").Trim();
    }

    // Short all-caps words such as codes are kept as they are.
    internal static string TitleCase(string text)
    {
        // Connector words are lowercased except in first position, but the all-caps check runs
        // before it, so "PISO madeira de lei HD" becomes "PISO Madeira de Lei HD".
        var small = new HashSet<string>(StringComparer.Ordinal)
            {"de", "da", "do", "e", "a", "o", "dos", "das", "em"};
        var words = (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Select((w, i) =>
            w.Length <= 4 && w.ToUpperInvariant() == w && w.Any(char.IsLetter) ? w :
            i > 0 && small.Contains(w.ToLowerInvariant()) ? w.ToLowerInvariant() :
            char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    // The first matching rule wins; anything else is "Outro".
    static string CatalogStyle(string name)
    {
        // StyleRules are matched against the folded, lowercased name, and their order decides
        // which label wins.
        string f = Fold(name).ToLowerInvariant();
        foreach (var (label, rx) in StyleRules)
            if (rx.IsMatch(f)) return label;
        return "Outro";
    }

    /// <summary>
    /// Outside the Portinari case, Library is filtered by an exact, case-sensitive match on the
    /// selected manufacturer name.
    /// </summary>
    CatalogItem[] CatalogSource => (ManufacturerFilter.SelectedItem as string)=="Portinari"
        && currentPortinari!=null ? currentPortinari
        : Library.Where(x=>x.Manufacturer==(ManufacturerFilter.SelectedItem as string)).ToArray();

    (string Label, Func<CatalogItem, string> Field)[] FilterFields =>
        CategoryFilter.SelectedItem as string == MdfCategory
            ? new (string, Func<CatalogItem, string>)[] {
                ("Estilo", x => x.Style),
                ("Linha", x => x.Line),
                ("Acabamento", x => x.Line == x.Finish ? "" : x.Finish)}
            : new (string, Func<CatalogItem, string>)[] {
                ("Formato", x => x.Format),
                ("Acabamento", x => x.Finish),
                ("Estilo", x => x.Style)};

    (TextBlock Label, ComboBox Box)[] FilterControls =>
        new (TextBlock, ComboBox)[] { (FilterALabel, FilterA), (FilterBLabel, FilterB), (FilterCLabel, FilterC) };

    void FillFilters(IEnumerable<CatalogItem> items)
    {
        if (FilterA == null) return;
        var all = items.ToList();
        var fields = FilterFields;
        // Raised before any box changes, so the SelectionChanged events fired by the ItemsSource
        // and SelectedItem assignments below are ignored.
        fillingFilters = true;
        try
        {
            var controls = FilterControls;
            for (int i = 0; i < controls.Length; i++)
            {
                var (label, box) = controls[i];
                var previous = box.SelectedItem as string;
                // Boxes beyond the field list are emptied and tagged false, so Passes ignores
                // them.
                if (i >= fields.Length) { box.ItemsSource = null; box.Tag = false; continue; }
                // Blank values are dropped and case variants merge, keeping the first spelling
                // met; the MDF finish field returns "" when it equals the line, so such finishes
                // never appear.
                var values = all.Select(fields[i].Field).Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Formats sort by area, for example "30x60", then "60x60", then unparsable ones
                // such as "Ripado"; other fields sort in culture order with "Outro" moved last.
                values = fields[i].Label == "Formato"
                    ? values.OrderBy(FormatArea).ThenBy(v => v, StringComparer.CurrentCulture).ToList()
                    // "Outro" goes last, the rest in culture order.
                    : values.OrderBy(v => v == "Outro" ? 1 : 0).ThenBy(v => v, StringComparer.CurrentCulture).ToList();
                bool real = values.Count > 1;  // a single value adds nothing to filter on
                values.Insert(0, AllValues);
                label.Text = fields[i].Label;
                box.ItemsSource = values;
                box.SelectedItem = previous != null && values.Contains(previous) ? previous : AllValues;
                // Passes only honours a box whose Tag is true, so a box holding a single value
                // never filters, whatever is selected.
                box.Tag = real;
            }
        }
        finally { fillingFilters = false; }
        BuildFilterChips(all);
    }

    bool Passes(CatalogItem item)
    {
        var fields = FilterFields;
        var controls = FilterControls;
        // All active boxes must agree, each compared case-insensitively with the item's field.
        for (int i = 0; i < fields.Length && i < controls.Length; i++)
        {
            var box = controls[i].Box;
            if (box.Tag is not true) continue;  // no real distinction, no real choice
            if (box.SelectedItem is not string value || value == AllValues) continue;
            if (!string.Equals(fields[i].Field(item), value, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    CatalogItem[] Matching(IEnumerable<CatalogItem> source, bool useQuery = true)
    {
        // Each space-separated term of the folded query must appear in the item's folded
        // SearchText. An empty query, or useQuery false, yields no terms, and All over no terms is
        // true, so only the filter boxes then apply.
        var terms = useQuery
            ? Fold(ProductQuery.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        return source.Where(x => Passes(x) &&
            terms.All(Fold(x.SearchText).Contains)).ToArray();
    }

    void CatalogFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while FillFilters runs, and any that arrive while the list or the
        // manufacturer selection is missing.
        if (fillingFilters || ProductMatches == null || ManufacturerFilter.SelectedItem == null) return;
        ShowMatches("Nenhum item com esse filtro.");
    }

    /// <summary>
    /// True only for these four manufacturer names, compared exactly.
    /// </summary>
    static bool FloorGallery(CatalogItem item) =>
        item.Manufacturer is "Portinari" or "Eternit" or "Cimentina" or "Itapecuru";

    // Lays the piece images out on a near-square grid over the grout colour, at most 3072 px on the long side.
    static FloorResult ComposeFloor(List<BitmapSource> maps, double w, double h, double gap, Color grout)
    {
        // n pieces give ceil(√n) columns and enough rows to hold them: 5 pieces make 3 × 2, and
        // because cells cycle through maps by index, the sixth cell repeats the first image. The
        // list must not be empty, since the row count would divide by zero; BuildPortinariFloor
        // throws before that happens.
        int cols = (int)Math.Ceiling(Math.Sqrt(maps.Count));
        int rows = (maps.Count + cols - 1) / cols;
        // Each cell is a piece plus one joint, with half a joint at every edge, so joints between
        // pieces are a full gap wide. For example, 2 × 2 pieces of 600 with gap 3 give a total of
        // 1206, scaled to 3072 × 3072 px.
        double totalW = cols * (w + gap), totalH = rows * (h + gap);
        double scale = 3072 / Math.Max(totalW, totalH);
        int pixelW = Math.Max(1, (int)Math.Round(totalW * scale));
        int pixelH = Math.Max(1, (int)Math.Round(totalH * scale));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(grout), null, new Rect(0, 0, pixelW, pixelH));
            // Positions are worked out in piece units and mapped through pixelW / totalW, so
            // rounding the bitmap size does not accumulate across cells.
            for (int n = 0; n < cols * rows; n++)
                dc.DrawImage(maps[n % maps.Count], new Rect(
                    (n % cols * (w + gap) + gap / 2) * pixelW / totalW,
                    (n / cols * (h + gap) + gap / 2) * pixelH / totalH,
                    w * pixelW / totalW, h * pixelH / totalH));
        }
        // At 96 DPI one drawing unit is one pixel, so the drawing fills exactly pixelW × pixelH.
        var bitmap = new RenderTargetBitmap(pixelW, pixelH, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        // The sizes and label treat w, h and gap as millimetres, dividing by 10 for centimetres,
        // so the example above reports 120.6 cm square.
        return new FloorResult(png.ToArray(), totalW / 10, totalH / 10,
            $"{w / 10:0.#} × {h / 10:0.#} cm · junta {gap:0.#} mm · {maps.Count} faces", cols, rows);
    }

    static async Task<FloorResult> BuildPortinariFloor(CatalogItem item, int gap, Color grout, CancellationToken token)
    {
        // Takes the last path segment of the product page without its slash, so a path ending
        // "/piso-x/" gives "piso-x".
        string slug = new Uri(item.Page).Segments.Last().Trim('/');
        string url = "https://api.catalogo.example/produtos/" + Uri.EscapeDataString(slug) + "?populate=*";
        string json = await CatalogHttp.GetStringAsync(url, token);
        using var doc = JsonDocument.Parse(json);
        // First throws if no record satisfies SameProduct, which ends the build.
        var product = doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(r => r.GetProperty("attributes"))
            .First(p => SameProduct(p, item));
        // Only the first "A x B" pair in the dimension text is used, read as width then height.
        var size = Regex.Match(product.GetProperty("dimensoes").ToString(),
            @"(\d+(?:[,.]\d+)?)\s*[x×]\s*(\d+(?:[,.]\d+)?)", RegexOptions.IgnoreCase);
        if (!size.Success) throw new IOException("Produto sem medidas no catálogo.");
        double w = ParseNumber(size.Groups[1].Value), h = ParseNumber(size.Groups[2].Value);
        // The joint must be narrower than the shorter side, so a 4 × 4 piece with joint 5 is
        // rejected.
        if (w <= 0 || h <= 0 || gap >= Math.Min(w, h))
            throw new IOException("Medidas do produto inválidas para esta junta.");
        var maps = new List<BitmapSource>();
        // "textura" is tried before "imagem". A key is skipped when its data is not an object, or
        // when its URL is not an absolute https address on the catalogue media host.
        foreach (string key in new[] { "textura", "imagem" })
        {
            var media = product.GetProperty(key).GetProperty("data");
            if (media.ValueKind != JsonValueKind.Object) continue;
            if (!Uri.TryCreate(media.GetProperty("attributes").GetProperty("url").GetString(), UriKind.Absolute, out var uri)
                || uri.Scheme != "https" || uri.Host != "midia.catalogo.example") continue;
            using (var stream = await FloorDownload.OpenAsync(CatalogHttp, uri, token))
            {
                if (uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = new ZipArchive(stream);
                    // Up to 64 entries with an image extension are read, in archive order; all
                    // other entries are ignored.
                    foreach (var entry in zip.Entries
                        .Where(e => Regex.IsMatch(e.FullName, @"\.(jpe?g|png|tiff?)$", RegexOptions.IgnoreCase))
                        .Take(64))
                    {
                        token.ThrowIfCancellationRequested();
                        using var input = entry.Open();
                        // Each entry is copied to a temporary file that is deleted on close,
                        // giving ReadMap a seekable stream rewound to the start, which a
                        // compressed entry stream is not.
                        using var copy = new FileStream(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()),
                            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
                        await input.CopyToAsync(copy, 81920, token);
                        copy.Position = 0;
                        ReadMap(maps, copy, w, h);
                    }
                }
                else if (Regex.IsMatch(uri.AbsolutePath, @"\.(jpe?g|png|tiff?)$", RegexOptions.IgnoreCase))
                    ReadMap(maps, stream, w, h);
            }
            // Stops at the first key that yielded any image, so "imagem" is only used when
            // "textura" gave none.
            if (maps.Count > 0) break;
        }
        // This check guarantees ComposeFloor a non-empty list.
        if (maps.Count == 0) throw new IOException("Nenhuma imagem do produto pôde ser lida.");
        return ComposeFloor(maps, w, h, gap, grout);
    }
}
