/*
 * Keeps, per project and scene, the image the prompt analysis reads the room's layout from: the
 * opened angle's original capture when there is one, else the current capture. The map is written
 * once under the hash of capture, scene and original, and read back for the same three.
 */
using System.IO;

namespace CyteVan;

internal static class SpatialMapStore
{
    internal static byte[] EnsureAnalysis(string root, string key, OriginalCapture original, byte[] capture, string scene)
    {
        var folder = Path.Combine(GeminiProjectStore.Folder(root, key), "spatial-maps");
        var path = Path.Combine(folder, RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256([.. capture, .. System.Text.Encoding.UTF8.GetBytes(scene + "\n" + original?.Hash)])) + ".bin");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var map = original?.Image ?? capture;
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, map);
        return map;
    }
}
