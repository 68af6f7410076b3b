namespace CyteVan;

/// <summary>
/// The scenes the reference panel's tabs stand for. Architecture and Interior are also the scopes
/// a material reference is stored under; Product lists the references of every scope.
/// </summary>
internal static class ModeCatalog
{
    public const string Product = "product";
    public const string Architecture = "architecture";
    public const string Interior = "interior";
}
