namespace CyteVan;

/// <summary>What the image comparison shows: the capture, the render, a wipe between them, both
/// side by side, or the approved reference beside the current image.</summary>
public enum ImageViewMode
{
    Original,
    Photo,
    After,
    Compare,
    SideBySide,
    ApprovedSide,
}
