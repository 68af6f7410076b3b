namespace CyteVan;

/// <summary>Corner rounding applied by FrameCorners: None leaves the border square.</summary>
public enum CornerProfile
{
    None,
    Frame,
    Compact,
    Phone,
}
