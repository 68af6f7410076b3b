/*
 * Estimates where a subject sits by scaling an image to 360 px wide grayscale, marking strong
 * local gradients, then taking the first and last rows with sustained edge density and the outer
 * edge-rich columns inside that band, as fractions of the image. Loose flags a capture whose box
 * starts low or covers little area; Instruction reports such a box and ZoomWarning compares it
 * with the result's box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

/// <summary>Local framing guide. It estimates the region of dense edges in a capture and compares it with the
/// framing of the result.</summary>
internal static class FramingGuide
{
    private const int Width = 360;

    /// <summary>
    /// Values are fractions of width or height; Right and Bottom are exclusive.
    /// </summary>
    internal sealed record Frame(double Left, double Top, double Right, double Bottom);

    internal static Frame? Measure(byte[] image)
    {
        try
        {
            var bitmap = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (bitmap.PixelWidth < 64 || bitmap.PixelHeight < 64) return null;
            // For example a 1440×1080 source scales by 0.25 to 360×270.
            var scale = Width / (double)bitmap.PixelWidth;
            var gray = new FormatConvertedBitmap(new TransformedBitmap(bitmap, new ScaleTransform(scale, scale)), PixelFormats.Gray8, null, 0);
            var w = gray.PixelWidth; var h = gray.PixelHeight;
            if (w < 32 || h < 32) return null;
            var pixels = new byte[w * h];
            gray.CopyPixels(pixels, w, 0);
            var edge = new bool[w * h];
            // Sums horizontal and vertical central differences: left/right 100 and 110 with
            // up/down 100 and 120 give 30, an edge; the outer ring of pixels stays false.
            for (var y = 1; y < h - 1; y++) for (var x = 1; x < w - 1; x++) { var i = y * w + x; var gradient = Math.Abs(pixels[i + 1] - pixels[i - 1]) + Math.Abs(pixels[i + w] - pixels[i - w]); edge[i] = gradient > 24; }
            var count = new int[h];
            for (var y = 0; y < h; y++) for (var x = 0; x < w; x++) if (edge[y * w + x]) count[y]++;
            bool Starts(int y, int step)
            {
                // With w = 360 a row needs at least 3 edge pixels, and at least 3 of the next 6
                // rows in the step direction need at least 2; rows past the image never count.
                if (count[y] <= w * 0.008) return false;
                var support = 0;
                for (var offset = 1; offset <= 6; offset++) { var row = y + step * offset; if (row >= 0 && row < h && count[row] > w * 0.004) support++; }
                return support >= 3;
            }
            var top = -1; var bottom = -1;
            for (var y = 0; y < h && top < 0; y++) if (Starts(y, 1)) top = y;
            for (var y = h - 1; y >= 0 && bottom < 0; y--) if (Starts(y, -1)) bottom = y;
            if (top < 0 || bottom <= top) return null;
            var vertical = bottom - top + 1;
            var left = -1; var right = -1;
            var columns = new bool[w];
            // A column is occupied when more than 2% of band rows hold an edge there; each side
            // then needs three adjacent occupied columns.
            for (var x = 0; x < w; x++) { var n = 0; for (var y = top; y <= bottom; y++) if (edge[y * w + x]) n++; columns[x] = n > vertical * 0.02; }
            for (var x = 0; x + 2 < w && left < 0; x++) if (columns[x] && columns[x + 1] && columns[x + 2]) left = x;
            for (var x = w - 1; x - 2 >= 0 && right < 0; x--) if (columns[x] && columns[x - 1] && columns[x - 2]) right = x;
            if (left < 0 || right <= left) return null;
            return new Frame(left / (double)w, top / (double)h, (right + 1) / (double)w, (bottom + 1) / (double)h);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException or FileFormatException) { return null; }
    }

    internal static string? Instruction(byte[] capture)
    {
        int P(double value) => (int)Math.Round(value * 100);
        var frame = Measure(capture);
        return frame is null || !Loose(frame) ? null : "Início: carro " + P((frame.Right - frame.Left) * (frame.Bottom - frame.Top)) + "%, topo " + P(frame.Top) + "%–" + P(frame.Bottom) + "%, disco " + P(frame.Left) + "%–" + P(frame.Right) + "%. Afaste-se, mantenha o carro dentro dessa área e o shutter a 1/250 ou mais rápido.";
    }

    /// <summary>
    /// Loose when the top sits at or below 30%, or the box covers under 45%; a 0.6 by 0.7 box
    /// (0.42) qualifies.
    /// </summary>
    private static bool Loose(Frame f) => f.Top >= .30 || ((f.Right - f.Left) * (f.Bottom - f.Top) < .45);

    internal static string? ZoomWarning(byte[] capture, byte[] result)
    {
        var before = Measure(capture);
        if (before is null || !Loose(before)) return null;
        var after = Measure(result);
        if (after is null) return null;
        // Positive when the subject's top moved up; 0.40 to 0.20 gives 0.20, enough to warn.
        var added = before.Top - after.Top;
        // The 0.05 floor avoids dividing by a near-zero width; 0.40 to 0.55 gives 1.375, over the
        // 1.30 limit.
        var widthRatio = (after.Right - after.Left) / Math.Max(.05, before.Right - before.Left);
        return added >= .15 || widthRatio >= 1.30 ? "O resultado parece ter aproximado ou cortado o carro. Repita pela reforma do confronto sem salvar automaticamente." : null;
    }
}
