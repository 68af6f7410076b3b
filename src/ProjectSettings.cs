/*
 * Keys of the per-project settings that feed a render: the base idea, the first reference, the
 * previous render and the logo. GeminiApiWindow.Join turns each into its label for the summary.
 */
namespace CyteVan;

internal static class ProjectSettings
{
    internal const string KeyIdea = "idea";
    internal const string KeyReference = "reference";
    internal const string KeyPrevious = "previous";
    internal const string KeyLogo = "logo";
}
