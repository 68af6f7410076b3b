/*
 * What the video studio keeps beside each stored clip (its .json file): the titles and prompts,
 * format, aspect, resolution, length, the interaction id a refine chains onto, the parent clip
 * and the kind of clip.
 */
namespace CyteVan;

internal sealed class VideoMeta
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string EnglishPrompt { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Aspect { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
    public int Seconds { get; set; }
    public string? InteractionId { get; set; }
    public string? ParentId { get; set; }
    public string Kind { get; set; } = string.Empty;
    /// <summary>Round-trip ("o") UTC time the clip was stored.</summary>
    public string CreatedUtc { get; set; } = string.Empty;
}
