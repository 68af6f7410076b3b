/*
 * What a prompt analysis hands back, and the analyzer the render window asks for one. The Gemini
 * client (GeminiPromptClient) is the analyzer the program creates.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan
{
    public interface IGeminiPromptAnalyzer
    {
        Task<GeminiPromptSuggestion> AnalyzeAsync(string key, byte[] source, string directions,
            CancellationToken token, GeminiProjectReference? matrix = null,
            IReadOnlyList<PreparedMaterialReference>? materials = null, byte[]? originalCapture = null);
    }

    /// <summary>The suggested render prompt, the model's analysis, the scene type it named and the raw usage JSON.</summary>
    public sealed record GeminiPromptSuggestion(string Prompt, string Analysis, string SceneType, string? UsageJson);

    /// <summary>An approved project image that later renders follow, with its file name, hash and notes.</summary>
    public sealed record GeminiProjectReference(string ReferenceId, byte[] Image, string ImageFile, string SourceSha, string Notes);
}
