/*
 * Depths of a prompt analysis, and the render defaults and texts the Gemini clients share.
 */
namespace CyteVan;

public static class GeminiAnalysisDepth
{
    public const string Fast = "Fast";
    public const string Regular = "Regular";
}

internal static class RenderDefaults
{
    /// <summary>Folder under the company folder in Documents that holds sessions, logs and costs.</summary>
    internal const string StorageName = "Renders";
}

internal static class RenderOutputStyle
{
    /// <summary>Closes a scene-preset suffix of a prompt.</summary>
    internal const string Contract = ".";
}

internal static class ProviderProtection
{
    /// <summary>Shown when Google answers 429 (too many requests).</summary>
    internal const string Text = "Google limited the requests to this model (429). Wait a minute and retry; provider protection spaces batch requests out.";
}
