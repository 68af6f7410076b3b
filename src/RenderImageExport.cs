/*
 * Places a finished render onto a white canvas of the format's exact pixel size and re-encodes it
 * as PNG; formats without an aspect ratio get the original bytes back unchanged. WPF decodes and
 * draws the image, and RenderFormats.Fit supplies its placement rectangle.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

/// <summary>Fits the finished image into the chosen format's frame on white before saving.</summary>
public static class RenderImageExport
{
    public static byte[] ForFormat(byte[] image, RenderFormat format)
    {
        if (format.AspectRatio == null) return image;
        using var source = new MemoryStream(image);
        var decoded = new BitmapImage();
        decoded.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap outlives the MemoryStream
        // disposed at method end.
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.StreamSource = source;
        decoded.EndInit();
        decoded.Freeze();
        var (x, y, width, height) = RenderFormats.Fit(decoded.PixelWidth, decoded.PixelHeight, format.Width, format.Height);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, format.Width, format.Height));
            context.DrawImage(decoded, new Rect(x, y, width, height));
        }
        // At 96 DPI one drawing unit equals one pixel, so the rectangles drawn in format units map
        // exactly onto the output.
        var target = new RenderTargetBitmap(format.Width, format.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
