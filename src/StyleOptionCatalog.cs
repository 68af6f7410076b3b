/*
 * Architectural style values a creative close-up can be asked for.
 */
namespace CyteVan;

internal static class StyleOptionCatalog
{
    internal const string StyleModern = "modern";
    internal const string StyleClassic = "classic";
}
