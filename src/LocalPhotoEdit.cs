/*
 * The pixel helpers of a local edit: the user picks an area of a photo (Pick, or BoxSelection
 * from a 0-1000 box), the area is grown to a render format's ratio (FitRatio), cropped and sent
 * as PNG (Encode) at an image size that fits it (SizeFor), and the answer is merged back over the
 * photo (Merge) so that only the pixels the selection's mask marks inside its bounds change.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

internal static class LocalPhotoEdit
{
    /// <summary>
    /// An area of a photo: Bounds in photo pixels, and a mask of the photo's full size (one byte a
    /// pixel, row by row) that is non-zero where the edit applies. Whole marks the whole photo.
    /// </summary>
    internal sealed record Selection(Int32Rect Bounds, byte[] Mask, bool Whole);

    /// <summary>Shows the area dialog over the photo; null when the user closes it without choosing.</summary>
    internal static Selection? Pick(Window owner, BitmapSource photo)
    {
        if (ManualCaptureCrop.Pick(owner, photo) is not { } area || area.Width <= 0 || area.Height <= 0)
            return null;
        return Rectangle(photo.PixelWidth, photo.PixelHeight, area);
    }

    /// <summary>
    /// Turns a box of [top, left, bottom, right] in thousandths of the image into a selection of a
    /// width×height image. Top and left round down, bottom and right round up.
    /// </summary>
    internal static Selection BoxSelection(int width, int height, int[] box)
    {
        int top = Math.Clamp((int)Math.Floor(box[0] / 1000.0 * height), 0, height - 1);
        int left = Math.Clamp((int)Math.Floor(box[1] / 1000.0 * width), 0, width - 1);
        int bottom = Math.Clamp((int)Math.Ceiling(box[2] / 1000.0 * height), top + 1, height);
        int right = Math.Clamp((int)Math.Ceiling(box[3] / 1000.0 * width), left + 1, width);
        return Rectangle(width, height, new Int32Rect(left, top, right - left, bottom - top));
    }

    private static Selection Rectangle(int width, int height, Int32Rect area)
    {
        byte[] mask = new byte[width * height];
        for (int y = area.Y; y < area.Y + area.Height; y++)
            Array.Fill(mask, byte.MaxValue, y * width + area.X, area.Width);
        bool whole = area.X == 0 && area.Y == 0 && area.Width == width && area.Height == height;
        return new Selection(area, mask, whole);
    }

    /// <summary>
    /// Grows the area around its centre to width/height = ratio, never shrinking it, then moves it
    /// inside the width×height image; a side longer than the image is cut to the image.
    /// </summary>
    internal static Int32Rect FitRatio(Int32Rect area, double ratio, int width, int height)
    {
        int w = area.Width, h = area.Height;
        if (w / (double)h < ratio)
            w = (int)Math.Ceiling(h * ratio);
        else
            h = (int)Math.Ceiling(w / ratio);
        w = Math.Min(w, width);
        h = Math.Min(h, height);
        int x = Math.Clamp(area.X - (w - area.Width) / 2, 0, width - w);
        int y = Math.Clamp(area.Y - (h - area.Height) / 2, 0, height - h);
        return new Int32Rect(x, y, w, h);
    }

    /// <summary>
    /// The image size to ask for: the size the user chose, or under free choice the smallest of
    /// 1K, 2K and 4K whose long side reaches the given number of pixels.
    /// </summary>
    internal static string SizeFor(string sizeId, int longestEdge)
    {
        if (sizeId is RenderFormats.Standard or RenderFormats.Premium or RenderFormats.Ultra)
            return sizeId;
        return longestEdge <= 1024 ? RenderFormats.Standard
            : longestEdge <= 2048 ? RenderFormats.Premium
            : RenderFormats.Ultra;
    }

    /// <summary>Encodes the image as PNG.</summary>
    internal static byte[] Encode(BitmapSource image)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Scales the patch to the selection's bounds and puts it over the photo where the mask is set
    /// (everywhere in the bounds for a whole selection); returns the photo as PNG.
    /// </summary>
    internal static byte[] Merge(BitmapSource photo, Selection selection, BitmapSource patch)
    {
        int w = photo.PixelWidth, h = photo.PixelHeight, row = w * 4;
        byte[] pixels = new byte[row * h];
        new FormatConvertedBitmap(photo, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, row, 0);

        Int32Rect b = selection.Bounds;
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
            context.DrawImage(patch, new Rect(0, 0, b.Width, b.Height));
        RenderTargetBitmap scaled = new(b.Width, b.Height, 96, 96, PixelFormats.Pbgra32);
        scaled.Render(visual);
        int patchRow = b.Width * 4;
        byte[] patchPixels = new byte[patchRow * b.Height];
        new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0).CopyPixels(patchPixels, patchRow, 0);

        bool all = selection.Whole || selection.Mask.Length != w * h;
        for (int y = Math.Max(0, b.Y); y < Math.Min(h, b.Y + b.Height); y++)
            for (int x = Math.Max(0, b.X); x < Math.Min(w, b.X + b.Width); x++)
            {
                if (!all && selection.Mask[y * w + x] == 0)
                    continue;
                int to = y * row + x * 4, from = (y - b.Y) * patchRow + (x - b.X) * 4;
                pixels[to] = patchPixels[from];
                pixels[to + 1] = patchPixels[from + 1];
                pixels[to + 2] = patchPixels[from + 2];
                pixels[to + 3] = 255;
            }
        return Encode(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, row));
    }
}
