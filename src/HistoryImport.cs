/*
 * Image files brought into the render history from disk: which files count as images, and the PNG
 * copy of an image that a history session keeps as its source.
 */
using System.Windows.Media.Imaging;

namespace CyteVan;

internal static class HistoryImport
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg"];

    /// <summary>PNG and JPEG files by extension, in any letter case.</summary>
    internal static bool IsImage(string file) => Extensions.Contains(Path.GetExtension(file).ToLowerInvariant());

    /// <summary>The image re-encoded as PNG (a session source must be PNG).</summary>
    internal static byte[] Png(byte[] image)
    {
        var frame = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
