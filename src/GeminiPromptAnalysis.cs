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
    public sealed record GeminiProjectReference(string ReferenceId, byte[] Image, string ImageFile, string SourceSha, string Notes)
    {
        /// <summary>The hex SHA-256 of the capture the reference was made from (empty when unknown).</summary>
        public string SourceSha256 => SourceSha;
        /// <summary>Set when the image was replaced by a board of finish swatches.</summary>
        public bool IsSwatchBoard { get; init; }
        /// <summary>Set when only the camera of the reference is to be followed.</summary>
        public bool CameraOnly { get; init; }
    }
}
