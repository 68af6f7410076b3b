/*
 * Picks the Portuguese or English form of a text by the interface language, as Loc does.
 */
namespace CyteVan;

internal static class Prompting
{
    internal static string Localized(string portuguese, string english) => Loc.En ? english : portuguese;
}
