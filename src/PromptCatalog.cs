/*
 * Names of the render providers a prompt can be addressed to; Default labels the provider used
 * when the user picks none.
 */
namespace CyteVan;

internal static class PromptCatalog
{
    internal static class RenderProviders
    {
        internal const string Default = "Gemini";
    }
}
