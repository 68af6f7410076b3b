/*
 * The rest of GeminiAccess used by the JSON-answer clients (post board, image review): the model
 * each one asks, the MIME types they send, and the type names of a response schema.
 */
namespace CyteVan;

internal static partial class GeminiAccess
{
    /// <summary>Text model for short JSON answers (post captions and boards).</summary>
    internal const string TextModel = GeminiPromptClient.UtilityModel;
    /// <summary>Model that reads images and answers in JSON (the render review).</summary>
    internal const string Images = GeminiPromptClient.AnalysisModel;

    internal const string Json = "application/json";
    internal const string Jpeg = "image/jpeg";

    // Response-schema type names.
    internal const string Object = "OBJECT";
    internal const string Array = "ARRAY";
    internal const string String = "STRING";
    internal const string Number = "NUMBER";
    internal const string Boolean = "BOOLEAN";
}
