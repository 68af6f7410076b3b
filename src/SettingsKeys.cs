/*
 * Keys of the window parts a settings preset can cover (SettingsPreset.Parts, Included). Note is
 * the part the save dialog leaves unchecked, so it is the key Texts.UncheckedPartKey gives.
 */
namespace CyteVan;

internal static class SettingsKeys
{
    internal const string Diffusions = "diffusions";
    internal const string Controls = "controls";
    internal const string Lights = "lights";
    internal const string Atmosphere = "atmosphere";
    internal const string Palette = "palette";
    internal const string Specs = "specs";
    internal static readonly string Note = Texts.UncheckedPartKey();
}
