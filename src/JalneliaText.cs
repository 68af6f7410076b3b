/*
 * Short texts and separators of the paint catalogue window.
 */
namespace CyteVan;

internal static class JalneliaText
{
    /// <summary>The brand loaded through the catalogue client; the others are embedded.</summary>
    internal const string Cors = "Coral";
    internal const string Familia = "Colour family";
    internal const string EnterCodigoCor = "Search by colour name or code";
    internal const string FiltrarCanal255 = "Filter by this channel: a whole number from 0 to 255";
    /// <summary>Between the brand and the colour name in the detail text.</summary>
    internal const string Dois = ": ";
    /// <summary>Between the lines of the detail text.</summary>
    internal const string Cl = "\n";
    /// <summary>Between brand and code in the history's duplicate key.</summary>
    internal const string PontoVirgula = ";";
    internal const string PontosReticencias = "…";
    /// <summary>Around the unique part of the history's temporary file name.</summary>
    internal const string Ext2 = ".";
    internal const string Ext3 = ".tmp";
}
