/*
 * The catalogue item's derived members: the card lines (Model, Details), the label used in
 * messages, the text the product query searches, and whether the item is an MDF sheet.
 */
namespace CyteVan
{
    public partial class TextureWorkspace
    {
        private sealed partial record CatalogItem
        {
            /// <summary>The product code, shown as the card's second line.</summary>
            public string Model => Code ?? "";

            /// <summary>Format, finish and line joined, leaving out blanks and repeats.</summary>
            public string Details => string.Join(" · ", new[] { Format, Finish, Line }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

            public string Label => Manufacturer + " " + Name;

            public string SearchText => string.Join(" ", Category, Manufacturer, Name, Code, Format, Finish, Style, Line);

            public bool IsMdf => Category == MdfCategory;
        }
    }
}
