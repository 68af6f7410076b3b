/*
 * Gemini image model ids the image client prices and sends, and the rule text that opens every
 * detail edit.
 */
namespace CyteVan;

internal static class ModelCatalog
{
    internal const string Fast = "gemini-2.5-flash-image";
    internal const string FastPreview = "gemini-2.5-flash-image-preview";
    internal const string Pro = "gemini-3.1-flash-image-preview";
    internal const string Nano = "gemini-3-pro-image-preview";

    /// <summary>Prefixed directly to the user's instruction, with no separator after it.</summary>
    internal const string EditRule =
        "Edit the attached image crop. Change only what the following instruction asks and keep every other " +
        "pixel, the perspective, the lighting and the framing as they are. Instruction: ";
}
