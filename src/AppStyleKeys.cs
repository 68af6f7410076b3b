namespace CyteVan;

/// <summary>
/// Resource keys of the window's theme brushes.
/// </summary>
internal static class AppStyleKeys
{
    public const string PrimaryBrush = "PrimaryBrush";
    public const string SecondaryForegroundBrush = "SecondaryForegroundBrush";
    public const string MutedBorderBrush = "MutedBorderBrush";
    public const string AccentLight = "AccentLight";
    public const string Area = "Area";
}
