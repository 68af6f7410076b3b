namespace CyteVan;

/// <summary>
/// One gallery entry, given by id, display name, kind and thumbnail bytes.
/// </summary>
internal sealed record PostGalleryItem(string Id, string Name, string Kind, byte[] Thumb);
