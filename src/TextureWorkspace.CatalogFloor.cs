/*
 * Builds a floor texture for one catalogue item. Portinari items go to their own builder; every
 * other item fetches its product page through the cache. The piece size is read from that page
 * with a regex, and the same page is scanned for image URLs. Each image is downloaded and decoded,
 * and only images whose aspect ratio matches the piece are kept, with landscape ones turned
 * upright. The kept images, the gap and the grout colour then go to ComposeFloor, and any failed
 * step throws IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan
{
    public partial class TextureWorkspace
    {
        // Peça de piso extraída das páginas dos catálogos: tamanho da peça + imagens das peças.
        static async Task<FloorResult> BuildFloor(CatalogItem item, int gap, Color grout,
            CancellationToken token)
        {
            // Portinari returns before any page download, so none of the patterns below apply to
            // it.
            if (item.Manufacturer == "Portinari")
                return await BuildPortinariFloor(item, gap, grout, token);
            string html = item.Page.Replace("?k3.id_prod=2", "?k3.id_prod=1");
            // The fetched page text serves as both the size source and the image source.
            string sold = await CatalogCache.GetPageAsync(CatalogHttp, html, token);
            const string WholePiece = "/normal/";
            string scope;
            string assets;
            if (item.Manufacturer == "Portobello")
            {
                // Groups 1 and 2 capture width and height in centimetres between two "/normal/"
                // markers, so "/normal/-60x120cm/normal/" gives 60 and 120.
                scope = "" + WholePiece + "-(\\d+)x(\\d+)cm" + WholePiece;
                // Group 1 is the image URL, limited to img-responsive tags whose file names are
                // numeric with a hex hash and a jpg or jpeg extension.
                assets = ("<img[^>]+class=\"img-responsive\"[^>]+src=\"(https://img3\\.portobello"
                         + "\\.com\\.br/fotos/r/t1/normal/\\d+\\.[0-9a-f]+\\.jpe?g)\"").TrimEnd();
            }
            else if (item.Manufacturer == "Galdetrapiso")
            {
                scope = "" + WholePiece + "" + WholePiece;
                sold = sold.Split(new[] { "" }, StringSplitOptions.None)[0];
                assets = "class=\"composition__img\"\\s+src=\"(/revestimentosgaldetra/normal/[^\"]+"
                         + "\\.(?:jpg|png))\"";
            }
            else
            {
                // Uses the same size capture as above, but image names may be any text ending in
                // jpg or png.
                scope = WholePiece + "-(\\d+)x(\\d+)cm" + WholePiece;
                assets = ("<img[^>]+class=\"img-responsive\"[^>]+src=\"(https://img3\\.portobello"
                         + "\\.com\\.br/fotos/r/t1/normal/[^\"]+\\.(?:jpg|png))\"").TrimEnd();
            }
            string slice = item.Manufacturer == ""
                ? new Uri(item.Page).Segments.FirstOrDefault(s => Regex.IsMatch(s, "", RegexOptions.IgnoreCase))
                  ?? string.Empty
                : sold;
            if (item.Manufacturer == "") slice = Regex.Replace(slice, "", "");
            // IgnoreCase lets "CM" or "X" match as well.
            Match match = Regex.Match(slice, scope, RegexOptions.IgnoreCase);
            // Fails before any image is downloaded when the page carries no size.
            if (!match.Success) throw new IOException("A página da peça não trouxe referências.");
            double scale = item.Manufacturer == "" ? 10d : 1d;
            double width = ParseNumber(match.Groups[1]) * scale;
            double height = ParseNumber(match.Groups[2]) * scale;
            // The gap must fit inside the shorter side: a 60x120 piece accepts gaps from 0 to 59.
            // Rejecting a zero size also keeps the ratio division below finite.
            if (width <= 0 || height <= 0 || gap < 0 || gap >= Math.Min(width, height))
                throw new IOException("Tamanho da peça ou junta inválido.");
            // HtmlDecode turns entities such as &amp; back into characters before the URI is
            // built. Distinct stops the same image from being downloaded twice.
            string[] urls = Regex.Matches(sold, assets, RegexOptions.IgnoreCase)
                .Cast<Match>()
                .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).Distinct().ToArray();
            if (urls.Length == 0) throw new IOException(
                "Esta linha não publica imagens de áreas para compor o piso.");
            var maps = new List<BitmapSource>();
            foreach (string url in urls)
            {
                Uri uri = new(new Uri(html), url);
                ReadOnlySpan<string> hosts = ["", "", "?k3.id_prod=1", ""];
                if (!hosts.Contains(uri.Host)) continue;
                // Só a textura da coleção do produto conserva a proporção da peça; ambientes
                // e fotos dos outlets descartam-se pela proporção abaixo.
                if (item.Manufacturer == ""
                    && !uri.AbsolutePath.Contains(Regex.Match(item.Code, "\\d+").Value)) continue;
                using FileStream input = await FloorDownload.OpenAsync(CatalogHttp,
                    new Uri(uri.AbsoluteUri + (item.Manufacturer == ""
                        ? "?w=900" : string.Empty)), token);
                // Decoded at most 768 pixels wide; kept within 6% of the piece ratio, turned 90° when
                // it matches the inverse ratio, and dropped otherwise.
                ReadMap(maps, input, width, height);
            }
            // Thrown when no image met either ratio.
            if (maps.Count == 0) throw new IOException("Nenhuma peça publica o tamanho exigido.");
            return ComposeFloor(maps, width, height, gap, grout);
        }
    }
}
