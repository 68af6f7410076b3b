namespace CyteVan;

/// <summary>
/// One specification field: the note label it is saved under and its standard choices.
/// </summary>
internal sealed record SpecField(string Label, string[] Choices);
