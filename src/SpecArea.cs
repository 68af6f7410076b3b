namespace CyteVan;

/// <summary>
/// Side of the scene a specification group belongs to; Both groups appear on each side.
/// </summary>
internal enum SpecArea
{
    Interior,
    Exterior,
    Both,
}
