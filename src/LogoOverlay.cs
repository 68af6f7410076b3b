/*
 * Stamps a logo onto an image: both are decoded into frozen bitmaps, the logo is drawn over the
 * full-size background at the snapshot's position and opacity, and the result is re-encoded as
 * PNG. A disabled snapshot returns the input array untouched.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public static class LogoOverlay
{
    public static BitmapImage Decode(byte[] image)
    {
        using var source = new MemoryStream(image);
        var result = new BitmapImage();
        // OnLoad reads all pixels before the stream is disposed, and Freeze lets the bitmap be
        // used across threads.
        result.BeginInit(); result.CacheOption = BitmapCacheOption.OnLoad; result.StreamSource = source; result.EndInit(); result.Freeze();
        // The long cast keeps width times height from overflowing int.
        if ((long)result.PixelWidth * result.PixelHeight > 40_000_000) throw new IOException("Texture image has too many pixels");
        return result;
    }

    public static byte[] Apply(byte[] original, LogoSnapshot snapshot)
    {
        snapshot.Validate();
        if (!snapshot.Settings.Enabled) return original;
        var background = Decode(original);
        var logo = Decode(snapshot.Image);
        var (x, y, width, height) = snapshot.Settings.Layout(background.PixelWidth, background.PixelHeight, logo.PixelWidth, logo.PixelHeight);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));
            context.PushOpacity(snapshot.Settings.Opacity);
            context.DrawImage(logo, new Rect(x, y, width, height));
            context.Pop();
        }
        // At 96 DPI one drawing unit equals one pixel, so the output keeps the background's pixel
        // size.
        var bitmap = new RenderTargetBitmap(background.PixelWidth, background.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var result = new MemoryStream();
        encoder.Save(result);
        return result.ToArray();
    }
}
