namespace CyteVan;

/// <summary>
/// A bridge whose queued capture can be withdrawn; the caller's await then ends with a cancellation.
/// </summary>
internal interface ICancelableViewBridge
{
    void CancelPending();
}
