/*
 * Wording shared by requests that send real material photos as references: the model must copy
 * each material exactly rather than reinterpret it.
 */
namespace CyteVan;

internal static class FabricReferenceJudge
{
    internal const string ExactReferenceInstruction =
        "Reproduce each material reference exactly as photographed: same pattern, scale, colour, tone, weave, " +
        "grain and finish.";
}
