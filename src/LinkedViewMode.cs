namespace CyteVan;

/// <summary>Which image of a linked view is meant; the rooms' second capture pass asks for the
/// rendered one.</summary>
public enum LinkedViewMode
{
    Rendered,
}
