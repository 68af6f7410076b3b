namespace CyteVan;

/// <summary>
/// A bridge that captures a chosen 3D view and binds itself to it, so later fitted captures act on
/// that view.
/// </summary>
internal interface IViewPickerBridge
{
    Task<LinkedCapture> CaptureAndBindAsync(string root, string key, string id);
}
