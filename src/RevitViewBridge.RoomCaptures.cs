/*
 * The rest of RevitViewBridge: raising the external event, the plain capture of the bound view,
 * and the room list and room captures the panel asks for when it opens.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CyteVan;

public sealed partial class RevitViewBridge : ITextureInspector
{
    /// <summary>
    /// Raises the external event so Revit calls Execute; a refused raise throws, and each caller
    /// then clears the slots it filled.
    /// </summary>
    private void RaiseQueuedEvent()
    {
        if (externalEvent.Raise() != ExternalEventRequest.Accepted)
            throw new InvalidOperationException("O Revit recusou o pedido. Feche outros diálogos e tente novamente.");
        // Revit runs external events when its message loop goes idle; an empty message (WM_NULL)
        // wakes the loop, so the work runs without waiting for the mouse to move.
        if (OperatingSystem.IsWindows()) PostMessage(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, 0, 0, 0);
    }

    /// <summary>The bound view exported as it is, without touching its crop box.</summary>
    public async Task<byte[]> CaptureViewAsync() =>
        (await RequestAsync(RenderFormats.All[0], onlyCapture: true).ConfigureAwait(true)).Image;

    /// <summary>
    /// The project's 3D views with their rooms; null when the bridge is busy or the project in
    /// Revit is no longer the one with this key.
    /// </summary>
    public async Task<List<RevitRoomDetector.ViewRoom>?> ListRoomsAsync(string key)
    {
        try { return await QueueLinked(key, RevitRoomDetector.Detect).ConfigureAwait(true); }
        catch (InvalidOperationException exception) { Log.Info("ListRooms: " + exception.Message); return null; }
    }

    /// <summary>
    /// Exports each requested view in one queued pass, with its applied finishes. A view that is
    /// gone or exports blank goes to Failed with the reason; with retryBlank a blank export is
    /// tried once more first.
    /// </summary>
    public Task<RenderedCaptures> CaptureRendersAsync(string root, string key, List<RenderedCaptureRequest> requests, bool retryBlank) =>
        QueueLinked(key, doc =>
        {
            var result = new RenderedCaptures(new List<RenderedCaptureRequest>(), new List<RenderedCaptureRequest>());
            foreach (var request in requests)
            {
                if (doc.GetElement(new ElementId(request.ViewId)) is not View3D view || view.IsTemplate)
                {
                    result.Failed.Add(request with { Reason = "a vista 3D já não está disponível no Revit." });
                    continue;
                }
                var bytes = RevitViewCapture.Export(doc, view, false);
                if (retryBlank && RevitViewCapture.IsBlank(bytes)) bytes = RevitViewCapture.Export(doc, view, false);
                if (RevitViewCapture.IsBlank(bytes)) result.Failed.Add(request with { Reason = "o Revit devolveu uma imagem vazia." });
                else result.Rendered.Add(request with { Capture = new LinkedCapture(view.Name, bytes, AppliedFinishes.Read(doc, view, root, key, default)) });
            }
            return result;
        });

    /// <summary>
    /// The finishes painted in the bound view, read on Revit's API thread; an empty text when that
    /// view is gone.
    /// </summary>
    Task<string> ITextureInspector.InspectAppliedFinishesAsync(string key) =>
        QueueLinked(key, doc => doc.GetElement(viewId) is View3D view && !view.IsTemplate ? AppliedFinishes.Read(doc, view, "", key, default) : "");
}
