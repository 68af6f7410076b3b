namespace CyteVan;

/// <summary>
/// Resource keys of the render preview's colours; each names a brush Appearance puts into the
/// shared dictionary, so the preview follows the current appearance.
/// </summary>
internal static class RenderTheme
{
    public const string Selection = "pAccent";
    public const string SelectionText = "pAccentText";
    public const string Surface = "pSurface";
    public const string TextPrimary = "pText";
    public const string Stage = "WindowBg";
}
