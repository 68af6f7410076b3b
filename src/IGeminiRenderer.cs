/*
 * What the render window needs from an image renderer: one scene render from a capture and a
 * prompt, with the optional approved reference, ratio, material photos and original capture.
 * GeminiImageClient is the implementation; the window takes another one in its constructor.
 */
namespace CyteVan;

public interface IGeminiRenderer
{
    Task<GeminiImageResult> RenderAsync(string key, string model, string size,
        string prompt, byte[] source, CancellationToken cancellationToken,
        GeminiProjectReference? matrix = null,
        string? aspectRatio = null,
        IReadOnlyList<PreparedMaterialReference>? materials = null,
        byte[]? originalCapture = null);
}
