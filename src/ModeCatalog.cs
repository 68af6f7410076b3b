namespace CyteVan;

/// <summary>
/// The scenes the reference panel's tabs stand for. Architecture and Interior are also the scopes
/// a material reference is stored under, the exterior and interior scenes of RenderFormats;
/// Product lists the references of every scope.
/// </summary>
internal static class ModeCatalog
{
    public const string Product = "product";
    public const string Architecture = RenderFormats.Exterior;
    public const string Interior = RenderFormats.Interior;
}
