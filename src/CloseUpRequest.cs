/*
 * Checks a user's rectangle against the full exported viewport PNG and cuts out exactly that
 * region for refinement. ReadDetail decodes the image, rejects a rectangle outside the frame or an
 * unsupported scene or description, then crops and re-encodes. CameraStyle passes on only the
 * known projection styles and otherwise falls back to the default render provider's auto label.
 */
namespace CyteVan;

using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;

/// <summary>
/// Improves the visible detail of a selected viewport region without changing the 3D source.
/// </summary>
internal sealed record CloseUpRequest(
    int X,
    int Y,
    int Width,
    int Height,
    string Scene,
    string Description)
{
    /// <summary>
    /// Shared options that match JSON property names regardless of case.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };


    /// <summary>Optional user-selected photos of the material the model must match inside this crop.</summary>
    public ChatPhoto[] References { get; init; } = Array.Empty<ChatPhoto>();

    /// <summary>Style of the viewpoint the crop was taken from.</summary>
    public string? Style { get; init; }

    /// <summary>Projection passed to the detailing agent.</summary>
    internal string CameraStyle => Style is StyleProfiles.AutoOption or StyleProfiles.IsometricOption or StyleProfiles.IsometricOldOption
        ? Style!
        : $"Auto ({PromptCatalog.RenderProviders.Default})";

    /// <summary>Crops the exported viewport (a PNG of the host's full image) to exactly the
    /// requested rectangle, so the model refines what the user selected and nothing else.</summary>
    internal byte[] ReadDetail(byte[] image)
    {
        using var stream = new MemoryStream(image);
        // OnLoad decodes every pixel before returning, so the frame stays usable after the using
        // block disposes the stream.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Written as Width > PixelWidth - X rather than X + Width > PixelWidth so large values
        // cannot overflow; for a 1000-pixel-wide frame, X = 100 and Width = 900 passes, while
        // Width = 901 is rejected.
        if (X < 0 || Y < 0 || Width <= 0 || Height <= 0
            || Width > frame.PixelWidth - X || Height > frame.PixelHeight - Y)
        {
            throw new ArgumentException("The selected crop does not belong to the current viewport render.");
        }
        // A null Description passes, because null?.Length > 400 is false.
        if (Scene is not (StyleProfiles.RenderOption or StyleProfiles.Model3DOption)
            || Description?.Length > 400)
        {
            throw new ArgumentException("The refinement request is invalid.");
        }
        var crop = new CroppedBitmap(frame, new System.Windows.Int32Rect(X, Y, Width, Height));
        // Returns encoded image bytes, not the bitmap, ready to send as a model input.
        return MaterialReferenceImages.Encode(crop);
    }
}
