namespace CyteVan;

/// <summary>
/// A bridge that captures a widened copy of the bound view, leaving the view itself untouched.
/// </summary>
internal interface IWideCaptureBridge
{
    Task<WideCapture> CaptureWideAsync(RenderFormat format, double factor);
}
