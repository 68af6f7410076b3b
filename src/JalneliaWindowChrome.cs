/*
 * The look shared by the catalogue windows.
 */
namespace CyteVan;

internal static class JalneliaWindowChrome
{
    internal const string FontFamilyName = "Segoe UI";
}
