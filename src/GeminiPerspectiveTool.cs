/*
 * Sizes the perspective overlay image on its canvas so that one pixel of the image is one pixel
 * of the monitor the window is on, whatever that monitor's DPI.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

internal static class GeminiPerspectiveTool
{
    internal static void RecalculateScale(Canvas canvas, Image image)
    {
        if (image.Source is not BitmapSource bitmap) return;
        var dpi = VisualTreeHelper.GetDpi(canvas);
        image.Width = bitmap.PixelWidth / dpi.DpiScaleX;
        image.Height = bitmap.PixelHeight / dpi.DpiScaleY;
    }
}

/// <summary>The material reference overlay is scaled the same way.</summary>
internal static class MaterialReferenceTool
{
    internal static void RecalculateScale(Canvas canvas, Image image) => GeminiPerspectiveTool.RecalculateScale(canvas, image);
}
