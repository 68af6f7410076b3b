/*
 * The image the prompt analysis reads the room from: the opened angle's original capture when
 * there is one, else the current capture, with the project's material map painted over it
 * (MaterialMap.Apply), so the analysis sees which surface takes which reference.
 */
namespace CyteVan;

internal static class SpatialMapStore
{
    internal static byte[] EnsureAnalysis(string root, string key, OriginalCapture original, byte[] capture, string scene) =>
        MaterialMap.Apply(root, key, scene, original?.Image ?? capture);
}
