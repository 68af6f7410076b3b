/*
 * Small links between the render window and its Studio tabs: while the texture workspace works,
 * the window's own requests are held back, and the reference workspace can read the shown capture
 * as PNG bytes when no Revit view is hosted.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow
{
    /// <summary>
    /// Texture work and the window's requests share the Studio, so generate, analyze and chat wait
    /// while it runs; when it ends the generate lock is worked out again.
    /// </summary>
    private void GeminiBusy(bool busy)
    {
        if (closed) return;
        Generate.IsEnabled = Analyze.IsEnabled = ChatComposer.IsEnabled = !busy && cancellation == null && !capturePending;
        if (!busy) UpdateGenerateLock();
    }

    /// <summary>The image as PNG bytes; an image that is not a bitmap (or none) gives null.</summary>
    private static byte[] PngBytes(ImageSource image)
    {
        if (image is not BitmapSource bitmap) return null;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
