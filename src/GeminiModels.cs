/*
 * The image model a render uses when none is chosen; it also completes the project key derived
 * for sessions saved without one.
 */
namespace CyteVan;

internal static class GeminiModels
{
    /// <summary>The model GeminiImageClient sends a plain render to.</summary>
    internal const string Default = ModelCatalog.Pro;
}
