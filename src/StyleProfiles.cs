/*
 * Values a close-up request may carry: the scene of the selection and the projection style of the
 * viewpoint it came from. The same Scene value is checked by CloseUpRequest and then by the image
 * client, so the scene options are the client's interior and exterior scenes.
 */
namespace CyteVan;

internal static class StyleProfiles
{
    /// <summary>A crop of a rendered interior view.</summary>
    internal const string RenderOption = RenderFormats.Interior;
    /// <summary>A crop of an exterior 3D model view.</summary>
    internal const string Model3DOption = RenderFormats.Exterior;

    /// <summary>Projection styles passed on unchanged.</summary>
    internal const string AutoOption = "Auto";
    internal const string IsometricOption = "Isometric";
    internal const string IsometricOldOption = "Isometric (legacy)";
}
