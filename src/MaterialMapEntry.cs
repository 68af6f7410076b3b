namespace CyteVan
{
    /// <summary>
    /// Une entree de la carte materiaux : la reference, le type, la couleur, la tolerance,
    /// les graines, la cle et le point, avec les plans, les exclusions et l'empreinte de capture en option.
    /// </summary>
    public sealed record MaterialMapEntry(
        string ReferenceId,
        string Kind,
        int[] Rgb,
        int Tolerance,
        double[][] Seeds,
        string KeyHex,
        double[] Point,
        double[][]? Planes = null,
        double[][]? Minus = null,
        string? CaptureHash = null);
}
