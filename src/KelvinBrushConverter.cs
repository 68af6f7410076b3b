/*
 * Reads the first number of 3 to 5 digits followed by an uppercase K, checks that it lies between
 * 1000 and 40000, and blends linearly between the two nearest Stops into a frozen brush. Text with
 * no match, or a value out of range, yields null, so no swatch is drawn.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media;

namespace CyteVan;

/// <summary>Draws a color string such as "5000K · lâmpadas frias" as a swatch of the
/// black-body color it names.  This only paints a preview; the string itself is left as it is.</summary>
public sealed class KelvinBrushConverter : IValueConverter
{
    private static readonly (int K, byte R, byte G, byte B)[] Stops =
    {
        ( 1000, 255, 120,  42), ( 2000, 255, 190, 115), ( 2700, 255, 214, 163),
        ( 3000, 255, 224, 184), ( 4000, 255, 241, 216), ( 5000, 255, 249, 237),
        ( 6500, 245, 250, 255), (10000, 207, 225, 255), (40000, 170, 200, 255),
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var m = Regex.Match(value as string ?? "", @"(\d{3,5})\s*K", RegexOptions.CultureInvariant);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int kelvin) || kelvin < 1000 || kelvin > 40000)
            return null;
        // The Stops are in ascending order, and because kelvin is at most 40000 a stop is always
        // found. For 4500, hi is 5000 and lo is 4000, so t is 0.5, giving G 245 and B 226 (226.5
        // rounds to even). For 1000, lo equals hi and t is 0.
        int at = System.Array.FindIndex(Stops, s => s.K >= kelvin);
        var lo = Stops[System.Math.Max(0, at - 1)];
        var hi = Stops[at];
        double t = lo.K == hi.K ? 0 : (double)(kelvin - lo.K) / (hi.K - lo.K);
        byte Mix(byte x, byte y) => (byte)System.Math.Round(x + (y - x) * t);
        var brush = new SolidColorBrush(Color.FromRgb(Mix(lo.R, hi.R), Mix(lo.G, hi.G), Mix(lo.B, hi.B)));
        // Frozen brushes are immutable and can be used from any thread.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new System.NotSupportedException();
}
