/*
 * What the video studio page asks for: the photos (start and end, or numbered steps), the camera
 * motion, the life in the scene, the length, sound, format and resolution, and the user's own
 * wishes. The page sends it as camelCase JSON; Validate puts every field back into its known values.
 */
namespace CyteVan;

internal sealed class VideoRequest
{
    /// <summary>One numbered view along the camera path, with the user's note for it.</summary>
    internal sealed class Step
    {
        public string Id { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    public string Prompt { get; set; } = string.Empty;
    public string Start { get; set; } = string.Empty;
    public string End { get; set; } = string.Empty;
    public Step[] Steps { get; set; } = [];
    public string Motion { get; set; } = string.Empty;
    public string[] Life { get; set; } = [];
    public int Seconds { get; set; } = 8;
    public string Sound { get; set; } = string.Empty;
    public string Format { get; set; } = "16:9";
    public string Resolution { get; set; } = "720p";

    /// <summary>
    /// The aspect the video is rendered in: the portrait formats (9:16, 4:5) are rendered 9:16,
    /// the others 16:9.
    /// </summary>
    public string GeneratedAspect => Format is "9:16" or "4:5" ? "9:16" : "16:9";

    /// <summary>Missing values get their defaults; unknown format, resolution and length are brought back into range.</summary>
    internal void Validate()
    {
        Prompt ??= string.Empty;
        Start ??= string.Empty;
        End ??= string.Empty;
        Motion ??= string.Empty;
        Sound ??= string.Empty;
        Steps = Steps?.Where(s => s != null).ToArray() ?? [];
        Life = Life?.Where(l => l != null).ToArray() ?? [];
        if (Format is not ("16:9" or "9:16" or "4:5" or "1:1")) Format = "16:9";
        if (Resolution is not ("480p" or "720p" or "1080p" or "4k")) Resolution = "720p";
        Seconds = Math.Clamp(Seconds, 4, 10);
    }
}
