/*
 * A composed floor texture: the PNG bytes, its size in centimetres, a short label (piece size,
 * joint and face count) and the grid of pieces it was laid out on.
 */
namespace CyteVan
{
    internal sealed record FloorResult(byte[] Png, double WidthCm, double HeightCm, string Label, int Cols, int Rows);
}
