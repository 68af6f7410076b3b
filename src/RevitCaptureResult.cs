/*
 * Carries a captured view image with its project and view identity.
 */
namespace CyteVan;

public sealed record RevitCaptureResult(
    byte[] Image,
    string ProjectKey,
    string ProjectName,
    string ViewName,
    bool CropChanged);
