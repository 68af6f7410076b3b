/*
 * Names of the plugin's own folders under the storage root.
 */
namespace CyteVan;

internal static class NamingText
{
    /// <summary>The folder holding the plugin's settings files, such as the settings presets.</summary>
    internal const string AppData = "settings";
}
