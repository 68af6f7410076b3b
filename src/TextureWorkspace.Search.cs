/*
 * Search state of the texture panel: the folding shared by the catalogue query, the style rules
 * and the gallery filter, the filter groups the user expanded, and the entries the personal
 * gallery lists.
 */
using System.Globalization;
using System.Text;

namespace CyteVan
{
    public partial class TextureWorkspace
    {
        /// <summary>Labels of the filter groups whose chip rows show every value.</summary>
        readonly HashSet<string> expandedFilters = new(StringComparer.Ordinal);

        /// <summary>Filled by LoadRecentTiles and filtered by ShowGallery.</summary>
        List<GalleryEntry> galleryEntries = new();

        /// <summary>
        /// Drops accents and lowercases, so "Mármore Calacatá" and "marmore calacata" match; null
        /// gives "".
        /// </summary>
        static string Fold(string text)
        {
            var decomposed = (text ?? "").Normalize(NormalizationForm.FormD);
            var kept = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) kept.Append(c);
            return kept.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
    }
}
