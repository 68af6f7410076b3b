namespace CyteVan;

/// <summary>
/// How the painter's summary ends, by whether the active view already shows textures.
/// </summary>
internal static class SurfaceProjectLabels
{
    public const string TextureAppliedRealistic = "visível na vista realista";
    public const string TextureAppliedSignaled = "mude a vista para Realista para ver a textura";
}
