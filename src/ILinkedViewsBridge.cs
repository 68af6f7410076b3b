namespace CyteVan;

/// <summary>
/// A bridge that lists the project's 3D views and captures one of them, with its applied
/// finishes, without changing the view it is bound to.
/// </summary>
internal interface ILinkedViewsBridge
{
    Task<List<LinkedViewOption>> ListViewsAsync(string key);
    Task<LinkedCapture> CaptureViewAsync(string root, string key, string id);
}
