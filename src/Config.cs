/*
 * The add-in's own folder under the user's local application data, where per-machine state such as
 * the video studio's browser data is kept.
 */
namespace CyteVan;

internal static class Config
{
    internal static string Folder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProjectKeys.ProductName);
}
