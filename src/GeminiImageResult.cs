/*
 * Carries an image result's bytes, usage JSON and optional audit JSON.
 */
namespace CyteVan
{
    public sealed record GeminiImageResult(byte[] Image, string UsageJson,
        string RequestAuditJson = null);
}
