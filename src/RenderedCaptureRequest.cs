namespace CyteVan;

/// <summary>
/// One 3D view to capture for a room. A failed request comes back with its Reason; a rendered one
/// with its Capture.
/// </summary>
public sealed record RenderedCaptureRequest(long ViewId, string ViewName, string RoomId, string Room)
{
    public string Reason { get; init; } = "";
    internal LinkedCapture? Capture { get; init; }
}

/// <summary>
/// The outcome of CaptureRendersAsync: the requests that were captured and those that failed.
/// </summary>
public sealed record RenderedCaptures(List<RenderedCaptureRequest> Rendered, List<RenderedCaptureRequest> Failed);
