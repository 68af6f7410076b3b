/*
 * Grows a rectangle around its centre until its width-to-height ratio equals the target ratio.
 * Only one side grows and the other keeps its length, so the crop always stays inside the result.
 */
namespace CyteVan;

/// <summary>
/// Expands a requested crop to the same aspect ratio as the viewport before paying for the
/// model call. This gives the assistant surrounding context and avoids a second, destructive
/// crop/resample pass that could misrepresent materials, openings and other model detail.
/// </summary>
public static class CropFrameMath
{
    public static (double MinX, double MinY, double MaxX, double MaxY) Expand(
        double minX,
        double minY,
        double maxX,
        double maxY,
        double ratio)
    {
        // Rejects NaN or infinite inputs, a ratio of zero or below, and any empty or inverted
        // rectangle.
        if (!RuntimeCompatibility.IsFinite(minX) || !RuntimeCompatibility.IsFinite(minY) || !RuntimeCompatibility.IsFinite(maxX)
            || !RuntimeCompatibility.IsFinite(maxY) || !RuntimeCompatibility.IsFinite(ratio) || ratio <= 0
            || maxX <= minX || maxY <= minY)
        {
            throw new ArgumentException("The selected crop and target ratio must be valid.");
        }

        var width = maxX - minX;
        var height = maxY - minY;
        var centerX = (minX + maxX) / 2;
        var centerY = (minY + maxY) / 2;
        // A 200 × 100 crop with ratio 1.5 is wider than the target, so height becomes 200 / 1.5 ≈
        // 133.3 while width stays 200.
        if (width / height > ratio)
        {
            height = width / ratio;
        }
        else
        {
            width = height * ratio;
        }

        // Nothing clamps the result, so a crop near an edge can come back with negative or
        // out-of-frame coordinates.
        return (
            centerX - width / 2,
            centerY - height / 2,
            centerX + width / 2,
            centerY + height / 2);
    }
}
