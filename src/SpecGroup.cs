namespace CyteVan;

/// <summary>
/// A titled group of specification fields shown on one side of the scene (or on both).
/// </summary>
internal sealed record SpecGroup(string Title, SpecArea Area, SpecField[] Fields);
