/*
 * Holds paint colours per brand and lets callers load and search them. Bundled colours come from
 * an embedded JSON resource keyed by brand, parsed once and kept in a static dictionary. Coral
 * colours can also be loaded through LoadAsync, which reads a disk cache or downloads the vendor
 * script, extracts colours with ParseCoral and rewrites the cache. Each colour passes Validate
 * before it is kept. Search ranks matches using accent- and punctuation-free keys from SearchKey,
 * and PaintCatalogCard pairs a colour with a WPF brush for display.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace CyteVan;

public sealed record PaintCatalogColor(
    string Brand,
    string Name,
    string Code,
    string FanCode,
    string Hex,
    string Source,
    string RetrievedUtc)
{
    /// <summary>
    /// Reads two hex digits per channel after the leading #, relying on Validate's #RRGGBB form;
    /// e.g. Hex #1A2B3C gives Red 26, Green 43, Blue 60.
    /// </summary>
    public int Red => Convert.ToInt32(Hex.Substring(1, 2), 16);
    public int Green => Convert.ToInt32(Hex.Substring(3, 2), 16);
    public int Blue => Convert.ToInt32(Hex.Substring(5, 2), 16);
    /// <summary>
    /// Coral shows its fan code with an RCG prefix, e.g. Code 123 and FanCode 45 give N123 / RCG45;
    /// other brands leave out the fan part when it is empty.
    /// </summary>
    public string Codes => Brand == "Coral" ? "N" + Code + " / RCG" + FanCode :
        FanCode.Length == 0 ? "N" + Code : "N" + Code + " / " + FanCode;
    public string Values => Hex + " RGB " + Red + "/" + Green + "/" + Blue;
    public string ReferenceCode => Brand == "Coral" ? Brand + " N" + Code + "/RCG" + FanCode : Brand + " N" + Code;

    /// <summary>
    /// Throws IOException on a blank brand, name or code, an oversized field, a null fan code, a
    /// hex not in uppercase #RRGGBB form, or a source that is not an absolute https URI; callers
    /// catch it to drop one entry or reject a whole cache.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Brand) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Code)
            || Name.Length > 140 || Code.Length > 64 || FanCode is null || FanCode.Length > 100 || Hex is null || !Regex.IsMatch(Hex, "^#[0-9A-F]{6}$")
            || !Uri.TryCreate(Source, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps)
        {
            throw new IOException("The paint catalog returned invalid data.");
        }
    }
}

public sealed record PaintCatalogData(int Version, string Source, string RetrievedUtc, List<PaintCatalogColor> Colors);

public sealed class PaintCatalogClient(HttpClient client)
{
    private readonly HttpClient httpClient = client;
    public static readonly string[] Brands = ["Coral", "Killing", "Eucatex"];
    /// <summary>
    /// Filled on the first Embedded call and reused afterwards, so the resource is parsed once per
    /// process.
    /// </summary>
    private static Dictionary<string, PaintCatalogData>? embedded;

    public static PaintCatalogData Embedded(string brand)
    {
        if (embedded is null)
        {
            var result = new Dictionary<string, PaintCatalogData>(StringComparer.Ordinal);
            using var stream = typeof(PaintCatalogClient).Assembly.GetManifestResourceStream("CyteVan.Resources.paint_catalogs.json")!;
            using var document = JsonDocument.Parse(stream);
            foreach (var entry in document.RootElement.EnumerateObject())
            {
                var source = entry.Value.GetProperty("source").GetString()!;
                var colors = new List<PaintCatalogColor>();
                foreach (var item in entry.Value.GetProperty("colors").EnumerateArray())
                {
                    // Each colour is a JSON array read by position: name, code, hex at index 2 and
                    // fan code at index 3, where a JSON null fan code becomes empty.
                    var color = new PaintCatalogColor(entry.Name, item[0].GetString()!, item[1].GetString()!,
                        item[3].GetString() ?? "", item[2].GetString()!, source, "2026-07-11");
                    // Entries that fail validation are skipped instead of failing the whole brand.
                    try { color.Validate(); colors.Add(color); }
                    catch (IOException) { }
                }
                result[entry.Name] = new PaintCatalogData(1, source, "2026-07-11", colors);
            }
            embedded = result;
        }
        // A brand missing from the resource raises IOException, the same exception type the load
        // paths use.
        return embedded.TryGetValue(brand, out var data) ? data
            : throw new IOException("The paint catalog is unavailable.");
    }

    public const string OfficialSource = "https://www.promptscoral.com/";
    public static readonly string DataUrl = Environment.GetEnvironmentVariable("CYTEVAN_PAINT_URL") ?? "https://www.promptscoral.com/js/autoCo.js?v=3";

    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails the success-status check in LoadAsync and
    /// throws.
    /// </summary>
    private static readonly HttpClient DefaultClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(35)
    };

    public static PaintCatalogClient CreateDefault() => new(DefaultClient);
    public static string CachePath(string root) => Path.Combine(root, "Catalogos", "coral.json");

    public async Task<PaintCatalogData> LoadAsync(string root, bool refresh, CancellationToken token)
    {
        var path = CachePath(root);
        // The cache is used only when it exists and no refresh was asked for; any failed check
        // falls through to a download.
        if (!refresh && File.Exists(path))
        {
            try
            {
                if (new FileInfo(path).Length > 4L * 1024 * 1024) throw new IOException("The paint catalog exceeds the allowed size.");
                var cached = JsonSerializer.Deserialize<PaintCatalogData>(await Task.Run(() => File.ReadAllText(path), token));
                // A cache counts only if it is version 1, names the official source and holds at
                // least 100 colours, the same floor a download must meet; each colour is then
                // revalidated and must be a Coral entry.
                if (cached?.Version == 1 && cached.Source == OfficialSource && cached.Colors?.Count >= 100)
                {
                    foreach (var color in cached.Colors)
                    {
                        color.Validate();
                        if (color.Brand != "Coral" || color.Source != OfficialSource) throw new IOException("The paint catalog cache is invalid.");
                    }
                    return cached;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
            {
                // A valid refresh will replace a missing, corrupt, stale, or artificially small cache.
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, DataUrl);
        // ResponseHeadersRead lets the size header be checked before the body is read.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw new IOException("The paint catalog source is unavailable.");
        if (response.Content.Headers.ContentLength > 2L * 1024 * 1024) throw new IOException("The paint catalog exceeds the allowed size.");
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
        {
            // The 2 MB cap is also enforced while streaming because Content-Length can be absent;
            // e.g. 2,090,000 bytes buffered plus a 32,768-byte chunk exceeds 2,097,152 and throws.
            if (memory.Length + read > 2L * 1024 * 1024) throw new IOException("The paint catalog exceeds the allowed size.");
            memory.Write(buffer, 0, read);
        }

        var retrieved = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var colors = ParseCoral(Encoding.UTF8.GetString(memory.ToArray()), retrieved);
        if (colors.Count < 100) throw new IOException("The paint catalog response is incomplete.");
        var data = new PaintCatalogData(1, OfficialSource, retrieved, colors);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temporary file first keeps the cache path from holding a
        // half-written file, and concurrent loads never share a temp name.
        var temp = path + ".new." + Guid.NewGuid().ToString("N") + ".tmp";
        await Task.Run(() => File.WriteAllText(temp, JsonSerializer.Serialize(data)), token);
        // A cancellation after the write leaves the previous cache in place rather than swapping
        // in the new file.
        token.ThrowIfCancellationRequested();
        RuntimeCompatibility.ReplaceFile(temp, path);
        return data;
    }

    public static List<PaintCatalogColor> ParseCoral(string script, string retrievedUtc)
    {
        var unique = new Dictionary<string, PaintCatalogColor>(StringComparer.OrdinalIgnoreCase);
        // Each match is a lazy run of at most 1500 characters from an sL=[ marker to the nearest
        // #popLegado| text, capturing that prefix and what follows up to the next quote or
        // backslash, with a 2 second regex timeout.
        foreach (Match match in Regex.Matches(script, @"sL=\[.{0,1500}?(#popLegado\|[^""\\]+)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2)))
        {
            try
            {
                // The capture is escaped script text, so escapes are undone before the prefix
                // check.
                var popup = Regex.Unescape(match.Groups[1].Value);
                if (!popup.StartsWith("#popLegado|", StringComparison.Ordinal)) continue;
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var part in popup[11..].Split('&'))
                {
                    var pair = part.Split('=', 2);
                    // Fields are query-string pairs: + becomes a space and percent escapes are
                    // decoded; parts without = are ignored and a repeated key keeps its last
                    // value.
                    if (pair.Length == 2) fields[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1].Replace("+", " "));
                }
                if (!fields.TryGetValue("nome", out var name) || !fields.TryGetValue("cod", out var code)
                    || !fields.TryGetValue("codRcg", out var fan) || !fields.TryGetValue("cor", out var hex)) continue;
                // Hex is normalised to one leading # and upper case so it can pass Validate, e.g.
                // ab12cd becomes #AB12CD.
                var color = new PaintCatalogColor("Coral", name.Trim(), code.Trim(), fan.Trim(), "#" + hex.Trim().TrimStart('#').ToUpperInvariant(),
                    OfficialSource, retrievedUtc);
                color.Validate();
                // Duplicates by code, fan code and name, compared case-insensitively, keep their
                // first occurrence; the unit separator keeps field boundaries distinct.
                unique.TryAdd(color.Code + "\u001f" + color.FanCode + "\u001f" + color.Name, color);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UriFormatException) { }
        }
        return unique.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Decomposes accents, drops combining marks and every character that is not a letter or digit,
    /// and upper-cases the rest, e.g. Céu-12 gives CEU12.
    /// </summary>
    public static string SearchKey(string text)
    {
        var builder = new StringBuilder();
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch)) builder.Append(char.ToUpperInvariant(ch));
        }
        return builder.ToString();
    }

    public static List<PaintCatalogColor> Search(IEnumerable<PaintCatalogColor> colors, string query)
    {
        var key = SearchKey(query);
        // An empty key, such as a query of only spaces or punctuation, matches every colour;
        // otherwise the key must occur in the name, code or fan code key.
        return colors.Where(c => key.Length == 0 || SearchKey(c.Name).Contains(key, StringComparison.Ordinal)
                || SearchKey(c.Code).Contains(key, StringComparison.Ordinal) || SearchKey(c.FanCode).Contains(key, StringComparison.Ordinal))
            .OrderBy(c => SearchKey(c.Name) == key || SearchKey(c.Code) == key ? 0 : SearchKey(c.Name).StartsWith(key, StringComparison.Ordinal) ? 1 : 2)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

public sealed record PaintCatalogCard(PaintCatalogColor Color)
{
    /// <summary>
    /// The brush is built once from the colour's RGB channels when the card is created.
    /// </summary>
    public System.Windows.Media.Brush Swatch { get; } = new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromRgb((byte)Color.Red, (byte)Color.Green, (byte)Color.Blue));
    public string Name => Color.Name;
    public string CodeLine => Color.Codes;
    public string ValueLine => Color.Values;
}
