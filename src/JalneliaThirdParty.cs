/*
 * Captions and status texts of the paint catalogue window.
 */
namespace CyteVan;

internal static class JalneliaThirdParty
{
    internal const string PAINT_CATALOG_TITLE = "Paint catalogue";
    internal const string PAINT_CATALOG_HEADING_SUFFIX = " colours";
    internal const string PAINT_CATALOG_SELECT = "Use this colour";
    internal const string PAINT_CATALOG_REFRESH = "Update catalogue";
    internal const string PAINT_CATALOG_ALL = "All";
    internal const string PAINT_CATALOG_RECENT = "Recent";
    /// <summary>
    /// The three one-letter labels name the red, green and blue channel fields.
    /// </summary>
    internal const string PAINT_CATALOG_RED = "R";
    internal const string PAINT_CATALOG_GREEN = "G";
    internal const string PAINT_CATALOG_BLUE = "B";
    internal const string PAINT_CATALOG_ORDER_CATALOG = "Catalogue order";
    internal const string PAINT_CATALOG_ORDER_NAME = "By name";
    internal const string PAINT_CATALOG_ORDER_BASE = "By RGB";
    internal const string PAINT_CATALOG_SAVED = "The chosen colour is added to the recent list of this project.";
    internal const string SUMMARY_SELECT = "Select a colour to see its details.";
    /// <summary>
    /// Ends in a space so a brand name can follow, as in "Loading " + name.
    /// </summary>
    internal const string ST_CATALOG_LOADING = "Loading ";
    internal const string ST_CATALOG_UNAVAILABLE = "The catalogue is not available right now.";
    internal const string ST_CATALOG_USING_PREVIOUS = "The catalogue could not be updated; the previous list is shown.";
    /// <summary>
    /// Repeats the 0 to 255 range also written in JalneliaText.FiltrarCanal255; changing one alone
    /// leaves the two texts disagreeing.
    /// </summary>
    internal const string ST_CANAIS_INVALIDO = "Each channel must be a whole number from 0 to 255.";
    /// <summary>
    /// Joined in order these build a status line: "12" + " of " + "40" + " colours in the " + name
    /// + " palette" + "." reads "12 of 40 colours in the Blue palette.", and SEP_RECENTES or
    /// SEP_LOCAIS take a count in the same way.
    /// </summary>
    internal const string SEP_OF = " of ";
    internal const string SEP_RECENTES = " recent colours";
    internal const string SEP_LOCAIS = " saved colours";
    internal const string SEP_PALETA = " colours in the ";
    internal const string SEP_PALETAS = " palette";
    internal const string SEP_CORES = ".";
}
