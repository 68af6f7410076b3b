namespace CyteVan;

/// <summary>
/// The rendering panel's way into the Revit view it was opened on: fitted or plain captures, the
/// finishes applied in a view, the rooms seen from the project's 3D views and the captures of
/// those views. Each call is queued to Revit's API thread and ends through its task.
/// </summary>
public interface IRenderViewBridge : IDisposable
{
    Task<RevitCaptureResult> RequestAsync(RenderFormat format, bool fullResolution = false, bool fullAngle = false, bool choosePerspective = false);
    Task<string> ReadFinishesAsync(string root, string key, string view, CancellationToken token = default);
    /// <summary>The bound view as a PNG, exported as it is.</summary>
    Task<byte[]> CaptureViewAsync();
    /// <summary>The project's 3D views with the room each one looks into; null when they could not be read.</summary>
    Task<List<RevitRoomDetector.ViewRoom>?> ListRoomsAsync(string key);
    Task<RenderedCaptures> CaptureRendersAsync(string root, string key, List<RenderedCaptureRequest> requests, bool retryBlank);
}
