/*
 * Re-encodes a project image either as a downscaled JPEG or as a PNG board of up to twelve
 * distinct finish samples. Encode samples a grid on a reduced copy, Measure reduces each patch to
 * its mean colour and luma spread, and the most central distinct patches are tiled onto the board.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace CyteVan;

static class FinishSwatches
{
    internal static GeminiProjectReference Prepare(GeminiProjectReference matrix, bool swatchesOnly)
    {
        // OnLoad decodes every pixel right away, so the frame stays usable after this stream is
        // disposed.
        using var memory = new MemoryStream(matrix.Image);
        var original = BitmapFrame.Create(memory, BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad);
        if (swatchesOnly)
            return matrix with { Image = Encode(original), IsSwatchBoard = true };
        BitmapSource project = original;
        // This caps the longer side at 2048. For example, 4096×3072 gives scale 0.5 and a
        // 2048×1536 result, while smaller images keep scale 1 and are only re-encoded.
        var scale = Math.Min(1, 2048.0 / Math.Max(original.PixelWidth,
            original.PixelHeight));
        if (scale < 1) project = new TransformedBitmap(original,
            new System.Windows.Media.ScaleTransform(scale, scale));
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(project));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);
        return matrix with { Image = bytes.ToArray() };
    }
    private static byte[] Encode(BitmapSource original)
    {
        // The analysis copy is capped at 1024 on its longer side and converted to Bgr24, so
        // CopyPixels yields three bytes per pixel in blue, green, red order.
        var probeScale = Math.Min(1.0, 1024.0 / Math.Max(original.PixelWidth,
            original.PixelHeight));
        var probe = new FormatConvertedBitmap(probeScale < 1
            ? new TransformedBitmap(original, new System.Windows.Media.ScaleTransform(
                probeScale, probeScale)) : original,
            System.Windows.Media.PixelFormats.Bgr24, null, 0);
        int width = probe.PixelWidth, height = probe.PixelHeight, stride = width * 3;
        var pixels = new byte[stride * height];
        probe.CopyPixels(pixels, stride, 0);
        // Each patch side is a fourteenth of the shorter side, with a minimum of one pixel; a
        // 1024×768 probe gives 54.
        int side = Math.Max(1, Math.Min(width, height) / 14);
        var samples = new List<Sample>();
        for (int row = 0; row < 10; row++) for (int col = 0; col < 12; col++)
        {
            // Patch centres sit at odd twenty-fourths of the width and odd twentieths of the
            // height; for column 0 at width 1024, x = 42 − 27 = 15.
            var x = RuntimeCompatibility.Clamp((2 * col + 1) * width / 24 - side / 2, 0, width - side);
            var y = RuntimeCompatibility.Clamp((2 * row + 1) * height / 20 - side / 2, 0,
                height - side);
            samples.Add(Measure(pixels, stride, new System.Windows.Int32Rect(x, y, side, side)));
        }
        // Patches fall into coarse colour and contrast bins, and each bin is ranked by its summed
        // centre weight 1/(1+16d²), where d is the patch centre's normalised distance from the
        // image centre: the weight is 1 at the centre and 1/9 at a corner.
        var groups = samples
            .GroupBy(s => (s.R / 32, s.G / 32, s.B / 32, s.Contrast / 20))
            .OrderByDescending(group => group.Sum(s => 1 / (1 + 16 *
                (((s.Bounds.X + side * 0.5) / width - 0.5) * ((s.Bounds.X + side * 0.5) / width - 0.5) +
                 ((s.Bounds.Y + side * 0.5) / height - 0.5) * ((s.Bounds.Y + side * 0.5) / height - 0.5)))));
        var chosen = new List<Sample>();
        foreach (var group in groups)
        {
            var representative = group.MaxBy(s => 1 / (1 + 16 *
                (((s.Bounds.X + side * 0.5) / width - 0.5) * ((s.Bounds.X + side * 0.5) / width - 0.5) +
                 ((s.Bounds.Y + side * 0.5) / height - 0.5) * ((s.Bounds.Y + side * 0.5) / height - 0.5))))!;
            // Each bin's most central patch is kept only if it differs from every kept patch by at
            // least 25 in some channel or 18 in contrast; the first is always kept, so the board
            // has at least one tile.
            if (!chosen.Any(s => Math.Abs(s.R - representative.R) < 25 &&
                Math.Abs(s.G - representative.G) < 25 && Math.Abs(s.B - representative.B) < 25 &&
                Math.Abs(s.Contrast - representative.Contrast) < 18))
            {
                chosen.Add(representative);
                if (chosen.Count == 12) break;
            }
        }
        chosen = chosen.OrderBy(s => s.R + s.G + s.B).ToList();
        // Tiles are 96 pixels on a 104 pitch with an 8-pixel margin, at most four per row; seven
        // samples give a 424×216 board.
        int columns = Math.Min(4, chosen.Count), rows = (chosen.Count + columns - 1) / columns;
        int boardWidth = columns * 104 + 8, boardHeight = rows * 104 + 8;
        var visual = new System.Windows.Media.DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawRectangle(System.Windows.Media.Brushes.WhiteSmoke, null,
                new System.Windows.Rect(0, 0, boardWidth, boardHeight));
            for (int ordination = 0; ordination < chosen.Count; ordination++)
            {
                // Bounds are in probe coordinates, so the crop has to come from probe and not from
                // original.
                var crop = new CroppedBitmap(probe, chosen[ordination].Bounds);
                draw.DrawImage(crop, new System.Windows.Rect(8 + ordination % columns * 104,
                    8 + ordination / columns * 104, 96, 96));
            }
        }
        var image = new RenderTargetBitmap(boardWidth, boardHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
    private static Sample Measure(byte[] pixels, int stride, System.Windows.Int32Rect bounds)
    {
        long red = 0, green = 0, blue = 0;
        double luma = 0, lumaSquare = 0;
        int count = bounds.Width * bounds.Height;
        for (int y = bounds.Y; y < bounds.Y + bounds.Height; y++)
            for (int x = bounds.X; x < bounds.X + bounds.Width; x++)
            {
                int index = y * stride + x * 3;
                int b = pixels[index], g = pixels[index + 1], r = pixels[index + 2];
                red += r; green += g; blue += b;
                var value = 0.299 * r + 0.587 * g + 0.114 * b;
                luma += value; lumaSquare += value * value;
            }
        double mean = luma / count;
        // Contrast is the luma standard deviation, computed as E[x²] − mean²; Max keeps small
        // negative rounding results out of Sqrt.
        return new Sample(bounds, (int)(red / count), (int)(green / count),
            (int)(blue / count), (int)Math.Sqrt(Math.Max(0, lumaSquare / count - mean * mean)));
    }
    private sealed record Sample(System.Windows.Int32Rect Bounds, int R, int G, int B,
        int Contrast);
}
