/*
 * A Revit external event handler that takes requests from the rendering panel and runs them on
 * Revit's API thread. Each public entry point records its request in fields and a task source,
 * raises the external event and returns a task; Execute later completes that task. Each entry
 * point refuses to queue while another request is held in pending, finishes or linkedRequest, so
 * only one request runs at a time. Captures either export a 3D view as it is, or reshape its crop
 * box to an aspect ratio inside a transaction group that is kept, or rolled back when a temporary
 * duplicate is used. Plan studies change the active plan view, export it with a floor colour map
 * and text facts, and then roll every change back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;

namespace CyteVan;

public sealed partial class RevitViewBridge : IExternalEventHandler,
    IRenderViewBridge, ICancelableViewBridge, ILinkedViewsBridge, IViewPickerBridge, IPlanCaptureBridge, IWideCaptureBridge, IDisposable
{
    /// <summary>
    /// The document this bridge is bound to; every request checks that it is still valid and still
    /// the active document before reading or changing it.
    /// </summary>
    private readonly Document document;
    /// <summary>
    /// The bound 3D view that format fitting acts on; active-view captures and CaptureAndBindAsync
    /// replace it.
    /// </summary>
    private ElementId viewId;
    /// <summary>
    /// Created in the constructor with this instance as the handler, so raising it later makes
    /// Revit call Execute; disposed in Dispose.
    /// </summary>
    private readonly ExternalEvent externalEvent;
    /// <summary>
    /// The crop frame treated as the view's home framing: fitted frames are expanded from it, and a
    /// request with no aspect ratio restores it. It is replaced on rebinding and after a committed
    /// ratio fit.
    /// </summary>
    private Frame baseline;
    /// <summary>
    /// The frame read back after the last committed fit. If the live frame still matches it, the
    /// user has not moved the view since, so the fit starts again from baseline instead of growing
    /// an already expanded frame. It is set to null on rebinding.
    /// </summary>
    private Frame? lastApplied;
    /// <summary>
    /// The capture task waiting for Execute; while it is non-null, every other request is refused.
    /// </summary>
    private TaskCompletionSource<RevitCaptureResult>? pending;
    private RenderFormat? requested;
    /// <summary>
    /// True when Execute should export without changing the crop box; RequestAsync and
    /// CaptureWideAsync set it on each request.
    /// </summary>
    private bool captureOnly;
    private bool useActiveView;
    /// <summary>
    /// When true, the fit is applied to a duplicate view and the whole transaction group is rolled
    /// back after export.
    /// </summary>
    private bool temporaryFormat;
    private bool disposed;
    /// <summary>
    /// The task for ReadFinishesAsync. Execute clears it when it takes the work, and so does the
    /// caller's finally when the wait ends.
    /// </summary>
    private TaskCompletionSource<string>? finishes;
    private CancellationToken finishToken;
    /// <summary>
    /// The work closure for view listing, linked captures, binding and plan studies. Execute runs
    /// it once and clears it.
    /// </summary>
    private Action<UIApplication>? linkedRequest;
    /// <summary>
    /// Cancels the task behind linkedRequest; Dispose uses it while that work is still queued.
    /// Execute clears it as it starts the work.
    /// </summary>
    private Action? cancelLinked;

    /// <summary>
    /// Withdraws a queued capture. Because pending and requested are cleared first, an Execute that
    /// runs later finds no job and returns without touching the view. The caller's await then ends
    /// with a cancellation.
    /// </summary>
    public void CancelPending()
    {
        // The task is taken before the field is cleared so that the cancel is signalled on the
        // task the caller already holds.
        var job = pending;
        pending = null;
        requested = null;
        wideFactor = 1;
        job?.TrySetCanceled();
    }

    /// <summary>
    /// Win32 PostMessage, which places a message in a window's queue and returns without waiting
    /// for it to be handled.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Queues a read of the finishes applied in the 3D view named view. Execute resolves that view
    /// and returns the text produced by AppliedFinishes.Read.
    /// </summary>
    public async Task<string> ReadFinishesAsync(string root, string key, string view, CancellationToken token = default)
    {
        // A token that is already cancelled fails here, before any field is set.
        token.ThrowIfCancellationRequested();
        if (disposed || pending is not null || finishes is not null || linkedRequest is not null)
            throw new InvalidOperationException("O Revit está ocupado com uma exportação.");
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // Revit's Execute when the result is set there.
        var job = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The parameters are kept in fields because Execute takes no arguments beyond the
        // UIApplication.
        finishes = job; finishRoot = root; finishKey = key; finishView = view; finishToken = token;
        // If the token fires while the work is queued, the task is cancelled; Execute then sees
        // IsCanceled and skips the read. The registration is released when the method ends.
        using var registration = token.Register(() => job.TrySetCanceled());
        try { RaiseQueuedEvent(); await job.Task.ConfigureAwait(true); }
        finally { if (finishes == job) finishes = null; }
        // Reading Result cannot block or throw here: a cancelled or faulted task would already
        // have thrown at the await.
        return job.Task.Result;
    }
    /// <summary>
    /// A wideFactor of 1 means no widening; CaptureWideAsync raises it for one request, and the
    /// finally in Execute or CancelPending sets it back to 1.
    /// </summary>
    private string finishView = "", finishKey = "", finishRoot = ""; private double wideFactor = 1;

    /// <summary>
    /// Binds the bridge to a document and a 3D view and records that view's current crop frame as
    /// the baseline. Frame.Read throws when the view has no crop box, so construction fails for
    /// such views.
    /// </summary>
    public RevitViewBridge(Document document, View3D view)
    {
        this.document = document;
        viewId = view.Id;
        baseline = Frame.Read(view);
        externalEvent = ExternalEvent.Create(this);
    }

    /// <summary>
    /// Queues a capture of the bound view, or of the active view. The request is export-only when
    /// onlyCapture is set, when the active view is wanted, or when a temporary format has no aspect
    /// ratio to fit. For example, temporaryFormat true with a null AspectRatio sets captureOnly, so
    /// no duplicate view is made.
    /// </summary>
    public Task<RevitCaptureResult> RequestAsync(RenderFormat format, bool onlyCapture = false, bool captureActiveView = false, bool temporaryFormat = false)
    {
        if (disposed) throw new InvalidOperationException("A referência do Revit já foi fechada.");
        if (pending is not null || finishes is not null || linkedRequest is not null) throw new InvalidOperationException("A área de desenho do Revit já tem pedido em curso. Aguarde ou cancele.");
        var job = new TaskCompletionSource<RevitCaptureResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending = job;
        requested = format;
        captureOnly = onlyCapture || captureActiveView || (temporaryFormat && format.AspectRatio is null);
        useActiveView = captureActiveView;
        this.temporaryFormat = temporaryFormat;
        // If raising the event throws, the job and format slots are cleared so the bridge is not
        // left looking busy; the flags are overwritten by the next request anyway.
        try { RaiseQueuedEvent(); }
        catch { pending = null; requested = null; throw; }
        return job.Task;
    }

    /// <summary>
    /// The name Revit shows for this external event handler.
    /// </summary>
    public string GetName() => "DaldaLin AI — alinhar formato";

    /// <summary>
    /// Handles at most one kind of request per call, in a fixed priority: queued linked or plan
    /// work first, then a finishes read, then a capture. The slot is cleared before the work runs
    /// so that the work runs only once.
    /// </summary>
    public void Execute(UIApplication app)
    {
        // Linked-view and plan reads move on to the API frame owned by this external event.
        if (linkedRequest is { } linkedWork) { linkedRequest = null; cancelLinked = null; linkedWork(app); return; }
        // Finishes read: resolve the render view by name in the bound document, then read the
        // applied finishes from it.
        if (finishes is { } finishRead)
        {
            finishes = null;
            // The caller's token cancelled this read while it was queued, so nothing is read.
            if (finishRead.Task.IsCanceled) return;
            try
            {
                // The bound document must still be valid and must be the active one; a null
                // ActiveUIDocument makes the comparison false.
                var sameDocument = document.IsValidObject && app.ActiveUIDocument?.Document.Equals(document) == true;
                // The project key must match the key given by the caller, so the finishes are
                // never read from a different model.
                var sameJob = sameDocument &&
                    GeminiProjectStore.KeyFromModel(document.PathName, document.Title, document.ProjectInformation?.UniqueId ?? document.Title) == finishKey;
                // The bound view is preferred when its name still matches. Otherwise the first
                // non-template 3D view with that name is used; a failed key check leaves null and
                // throws.
                var activeView = sameJob ? document.GetElement(viewId) as View3D : null;
                var renderView = activeView?.Name == finishView ? activeView : sameJob ? new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == finishView) : null;
                if (renderView is null) throw new InvalidOperationException("A vista de render já não está disponível no Revit.");
                finishRead.TrySetResult(AppliedFinishes.Read(document, renderView, finishRoot, finishKey, finishToken));
            }
            catch (OperationCanceledException) { finishRead.TrySetCanceled(); }
            catch (Exception exception) { finishRead.TrySetException(new InvalidOperationException("Não foi possível ler os acabamentos aplicados: " + exception.Message, exception)); }
            return;
        }
        // Copies of the fields are taken first, because the finally below clears them. The
        // captureOnly local shadows the field.
        var job = pending;
        var format = requested;
        var captureOnly = this.captureOnly;
        // No job means the capture was cancelled or the bridge was disposed before the event ran,
        // so nothing is done.
        if (job is null || format is null || disposed) return;
        try
        {
            // Equals on a null ActiveUIDocument document is false, so a closed or switched
            // document throws here.
            if (!document.IsValidObject || !document.Equals(app.ActiveUIDocument?.Document)) throw new InvalidOperationException("O documento associado a este DaldaLin já foi fechado.");

            var activeViewId = app.ActiveUIDocument.ActiveView.Id;
            // Only a fit needs the bound view to be on screen; a capture-only request can export
            // the bound view while another view is active.
            if (!useActiveView && !captureOnly && activeViewId != viewId)
                throw new InvalidOperationException("Volte à vista 3D [DaldaLin AI] e reabra o suplemento antes de prosseguir.");
            // The target is the active view in active-view mode and the bound view otherwise; it
            // must be a non-template View3D.
            if (document.GetElement(useActiveView ? activeViewId : viewId) is not View3D renderView || renderView.IsTemplate)
                throw new InvalidOperationException(useActiveView ? "Ative uma vista 3D antes de pedir a captura." : "A vista [DaldaLin AI] já não está disponível no Revit.");
            byte[] bytes;
            if (captureOnly)
            {
                // Camada documental: renderiza sem mover a caixa de corte da [DaldaLin AI].
                var captureBaseline = useActiveView ? Frame.Read(renderView) : baseline;
                // Refreshing only helps when the exported view is the one drawn on screen.
                if (useActiveView || activeViewId == viewId) app.ActiveUIDocument.RefreshActiveView();
                bytes = RevitViewCapture.Export(document, renderView, useActiveView);
                // A blank image gets one retry after another refresh; a second blank image fails
                // the request.
                if (RevitViewCapture.IsBlank(bytes))
                {
                    app.ActiveUIDocument.RefreshActiveView();
                    bytes = RevitViewCapture.Export(document, renderView, useActiveView);
                    if (RevitViewCapture.IsBlank(bytes)) throw new InvalidOperationException("O Revit devolveu apenas uma imagem vazia. Aguarde o fim da regeneração e capture novamente.");
                }
                // An active-view capture rebinds the bridge to that view. Clearing lastApplied
                // makes the next fit start from the new baseline.
                if (useActiveView) { viewId = renderView.Id; baseline = captureBaseline; lastApplied = null; }
            }
            else
            {
                // IsModifiable is true while another transaction is open and IsReadOnly forbids
                // edits; either one blocks starting a transaction here.
                if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("O Revit está ocupado com outra alteração.");
                // Duplication is checked before any transaction is opened, so a view that cannot
                // be duplicated fails without touching the model.
                if (temporaryFormat && !renderView.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    throw new InvalidOperationException("Esta vista 3D não pode ser duplicada para formatos temporários. O formato principal continua disponível.");
                var livePose = Frame.Read(renderView);
                // Example: after a fit, the view still shows exactly lastApplied, so the next
                // ratio is expanded from baseline and not from the wider frame. If the user has
                // reframed the view, the live frame becomes the source.
                var sourceFrame = lastApplied is not null && livePose.SameAs(lastApplied) ? baseline : livePose;
                // Example: a 1920 by 1080 format gives a ratio of about 1.7778; a format without
                // AspectRatio gives null.
                var targetRatio = format.AspectRatio is null ? (double?)null : (double)format.Width / format.Height;
                // Priority: a wide request scales the live frame; otherwise a null ratio restores
                // the baseline; otherwise the source frame is expanded to the ratio.
                var targetFrame = wideFactor > 1.0001 ? livePose.Scaled(wideFactor)
                    : targetRatio is null ? baseline : sourceFrame.Expanded(targetRatio.Value);
                // The group holds the fit and restore transactions. Assimilate turns them into one
                // undo step, and rolling back removes them all.
                using var group = new TransactionGroup(document, "DaldaLin AI - formato " + (format.AspectRatio ?? "actual"));
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("O Revit não aceitou a preparação do formato.");
                try
                {
                    // The export normally uses the bound view itself; for temporary formats it is
                    // replaced by a duplicate.
                    View3D exportView = renderView;
                    using (var transaction = new Transaction(document, "DaldaLin AI - alinhar enquadramento"))
                    {
                        transaction.Start();
                        if (temporaryFormat)
                        {
                            // The duplicate is checked against the source camera: perspective
                            // mode, forward and up directions, and the eye position for
                            // perspective views. A mismatch aborts before any export.
                            exportView = (View3D)document.GetElement(renderView.Duplicate(ViewDuplicateOption.Duplicate));
                            using var sourcePose = renderView.GetOrientation();
                            using var targetPose = exportView.GetOrientation();
                            if (renderView.IsPerspective != exportView.IsPerspective ||
                                !sourcePose.ForwardDirection.IsAlmostEqualTo(targetPose.ForwardDirection) ||
                                !sourcePose.UpDirection.IsAlmostEqualTo(targetPose.UpDirection) ||
                                (renderView.IsPerspective && !sourcePose.EyePosition.IsAlmostEqualTo(targetPose.EyePosition)))
                                throw new InvalidOperationException("Não foi possível copiar a pose oficial da câmara.");
                        }
                        // Passing true hides the crop boundary while the frame is applied, so it
                        // is not drawn in the exported image.
                        targetFrame.Apply(exportView, true);
                        // Regeneration makes CropBox return the applied bounds, so the ratio check
                        // reads the real values.
                        document.Regenerate();
                        if (targetRatio is not null)
                        {
                            var applied = exportView.CropBox;
                            var appliedRatio = (applied.Max.X - applied.Min.X) / (applied.Max.Y - applied.Min.Y);
                            // Revit may adjust the box, so up to 0.5 percent drift is accepted.
                            // Example: an applied ratio of 1.78 against 1.7778 gives about 0.0013,
                            // which passes.
                            if (Math.Abs(appliedRatio / targetRatio.Value - 1) > 0.005)
                                throw new InvalidOperationException("O Revit não aceitou a proporção do formato.");
                        }
                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("O Revit não confirmou a alteração da vista.");
                    }
                    // The duplicate is never the on-screen view, so only the bound view is
                    // refreshed before export.
                    if (!temporaryFormat) app.ActiveUIDocument.RefreshActiveView();
                    bytes = RevitViewCapture.Export(document, exportView, false);
                    if (targetRatio is not null)
                    {
                        using var rendered = new MemoryStream(bytes);
                        // OnLoad decodes the whole image before the stream is disposed. Only the
                        // first frame's pixel size is checked.
                        var frame = BitmapDecoder.Create(rendered, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                        // The exported pixels may differ by up to 2 percent from the target.
                        // Example: 1920 by 1080 against 1.7778 passes exactly.
                        if (Math.Abs(frame.PixelWidth / (double)frame.PixelHeight / targetRatio.Value - 1) > 0.02)
                            throw new InvalidOperationException("O Revit não honrou a proporção pedida.");
                    }
                    if (temporaryFormat)
                    {
                        // Rolling back the whole group removes the duplicate and its crop changes,
                        // which leaves the bound view as it was.
                        if (group.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Algumas operações do Revit ficaram em curso. Use Desfazer para restaurar o formato principal.");
                    }
                    else using (var restore = new Transaction(document, "DaldaLin AI - restaurar modal de corte"))
                    {
                        // The boundary stays visible after any ratio fit; without a ratio it goes
                        // back to the restored frame's own Visible flag.
                        restore.Start();
                        renderView.CropBoxVisible = targetRatio is not null || targetFrame.Visible;
                        if (restore.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("O Revit não restaurou a caixa de corte.");
                        // Assimilate merges the fit and the restore into a single undo step.
                        if (group.Assimilate() != TransactionStatus.Committed)
                            throw new InvalidOperationException("O Revit não confirmou as alterações da preparação.");
                        // The baseline moves only after a ratio fit, to the frame the fit started
                        // from; restoring with a null ratio keeps it.
                        if (targetRatio is not null) baseline = sourceFrame;
                        // This is read after the restore, so its Visible flag matches the view as
                        // left; the next request compares against it.
                        lastApplied = Frame.Read(renderView);
                        app.ActiveUIDocument.RefreshActiveView();
                    }
                }
                catch
                {
                    // The group is rolled back only if it is still open, so a failure after
                    // RollBack or Assimilate does not try to end it again.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    throw;
                }
            }
            var key = GeminiProjectStore.KeyFromModel(document.PathName, document.Title, document.ProjectInformation?.UniqueId ?? document.Title);
            // The last flag is true only when the bound view was changed and the change was kept,
            // not for export-only or temporary requests.
            job.TrySetResult(new RevitCaptureResult(bytes, key, document.Title, renderView.Name, !captureOnly && !temporaryFormat));
        }
        catch (Exception exception)
        {
            // Messages from InvalidOperationException, IOException and ArgumentException reach the
            // caller as they are; any other error is given a generic message.
            job.TrySetException(new InvalidOperationException(exception is InvalidOperationException or IOException or ArgumentException
                ? exception.Message
                : "Não foi possível preparar a vista no Revit."));
        }
        finally { pending = null; requested = null; wideFactor = 1; }
    }

    /// <summary>
    /// Safe to call more than once. It cancels any queued work, linked, finishes or capture, before
    /// disposing the external event; from then on every entry point throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        cancelLinked?.Invoke();
        cancelLinked = null;
        linkedRequest = null;
        finishes?.TrySetCanceled();
        finishes = null;
        pending?.TrySetCanceled();
        pending = null;
        requested = null;
        externalEvent.Dispose();
    }

    /// <summary>
    /// Lists non-template 3D views sorted by name, ignoring case under the current culture.
    /// UniqueId is returned as the id because the capture calls resolve it with
    /// doc.GetElement(string).
    /// </summary>
    Task<List<LinkedViewOption>> ILinkedViewsBridge.ListViewsAsync(string key) =>
        QueueLinked(key, doc => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(v => new LinkedViewOption(v.UniqueId, v.Name))
            .ToList());

    /// <summary>
    /// Exports the chosen view without rebinding the bridge and reads its finishes with no
    /// cancellation token. No blank-image check is made here.
    /// </summary>
    Task<LinkedCapture> ILinkedViewsBridge.CaptureViewAsync(string root, string key, string id) =>
        QueueLinked(key, doc =>
        {
            if (doc.GetElement(id) is not View3D view || view.IsTemplate)
                throw new InvalidOperationException("A vista 3D escolhida já não está disponível no Revit.");
            return new LinkedCapture(view.Name, RevitViewCapture.Export(doc, view, false), AppliedFinishes.Read(doc, view, root, key, default));
        });

    /// <summary>
    /// Like CaptureViewAsync, but it retries a blank export once and then binds the bridge to the
    /// chosen view, so later fitted captures act on it.
    /// </summary>
    Task<LinkedCapture> IViewPickerBridge.CaptureAndBindAsync(string root, string key, string id) =>
        QueueLinked(key, doc =>
        {
            if (doc.GetElement(id) is not View3D view || view.IsTemplate)
                throw new InvalidOperationException("A vista 3D escolhida já não está disponível no Revit.");
            var bytes = RevitViewCapture.Export(doc, view, false);
            // The retry repeats the export without a refresh; a second blank image fails the
            // request.
            if (RevitViewCapture.IsBlank(bytes)) bytes = RevitViewCapture.Export(doc, view, false);
            if (RevitViewCapture.IsBlank(bytes))
                throw new InvalidOperationException("O Revit devolveu uma imagem vazia. Aguarde a regeneração da vista e tente novamente.");
            // The bridge is rebound only after a non-blank capture. Clearing lastApplied makes the
            // next fit start from this view's current frame.
            viewId = view.Id;
            baseline = Frame.Read(view);
            lastApplied = null;
            return new LinkedCapture(view.Name, bytes, AppliedFinishes.Read(doc, view, root, key, default));
        });

    /// <summary>
    /// Shared queueing for linked reads. The closure runs in Execute, checks that the bound
    /// document is still active and still has the caller's project key, and then runs read on
    /// Revit's API thread. Any error is wrapped with a common message prefix.
    /// </summary>
    private Task<T> QueueLinked<T>(string key, Func<Document, T> read)
    {
        if (disposed || pending is not null || finishes is not null || linkedRequest is not null)
            throw new InvalidOperationException("O Revit está ocupado com uma exportação.");
        var job = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        linkedRequest = app =>
        {
            try
            {
                if (!document.IsValidObject || !document.Equals(app.ActiveUIDocument?.Document) ||
                    GeminiProjectStore.KeyFromModel(document.PathName, document.Title, document.ProjectInformation?.UniqueId ?? document.Title) != key)
                    throw new InvalidOperationException("O projecto activo no Revit já não corresponde a esta sessão.");
                job.TrySetResult(read(document));
            }
            catch (Exception exception) { job.TrySetException(new InvalidOperationException("Não foi possível ler a vista no Revit: " + exception.Message, exception)); }
        };
        // This lets Dispose cancel the task while the work waits. Once Execute takes the work,
        // cancelLinked is cleared and the running read is not cancelled.
        cancelLinked = () => job.TrySetCanceled();
        // If raising fails, the slots are cleared so a later request is not refused as busy.
        try { RaiseQueuedEvent(); }
        catch { linkedRequest = null; cancelLinked = null; throw; }
        return job.Task;
    }

    /// <summary>Duplica a vista, aplica a caixa de corte e fotografa num único passo — a original fica intocada.</summary>
    async Task<WideCapture> IWideCaptureBridge.CaptureWideAsync(RenderFormat format, double factor)
    {
        // The same busy rules as RequestAsync, because this capture shares the pending slot and
        // the capture branch of Execute.
        if (disposed) throw new InvalidOperationException("A referência do Revit já foi fechada.");
        if (pending is not null || finishes is not null || linkedRequest is not null) throw new InvalidOperationException("A área de desenho do Revit já tem pedido em curso. Aguarde ou cancele.");
        // The factor is clamped to the range 1 to 4; for example, 6 becomes 4 and 0.5 becomes 1.
        // At 1, Execute does not scale, so the duplicate is fitted to the first format's ratio
        // instead.
        factor = Math.Max(1, Math.Min(4, factor));
        var job = new TaskCompletionSource<RevitCaptureResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first entry of RenderFormats.All supplies the format, so its aspect ratio sets
        // targetRatio in Execute.
        pending = job; requested = RenderFormats.All[0];
        captureOnly = false;                                 // nunca a vista activa: só roda a vista marcada
        useActiveView = false;
        temporaryFormat = true;                              // duplica e desfaz: nenhum props intermédio fica
        // Execute scales the live frame by this factor about its centre when it is above 1.0001.
        wideFactor = factor;
        try { RaiseQueuedEvent(); }
        catch { pending = null; requested = null; wideFactor = 1; throw; }
        // Returns the captured image together with the clamped factor, not the requested one.
        return new WideCapture((await job.Task.ConfigureAwait(true)).Image, factor);
    }

    /// <summary>
    /// Studies the active plan view. Unlike QueueLinked, it does not compare project keys, but it
    /// does require the bound document to be active and a non-template ViewPlan to be shown.
    /// </summary>
    public Task<PlanCapture> CapturePlanAsync()
    {
        if (disposed || pending is not null || finishes is not null || linkedRequest is not null)
            throw new InvalidOperationException("O Revit está ocupado com uma exportação.");
        var job = new TaskCompletionSource<PlanCapture>(TaskCreationOptions.RunContinuationsAsynchronously);
        linkedRequest = app =>
        {
            try
            {
                var uiDoc = app.ActiveUIDocument;
                if (!document.IsValidObject || uiDoc is null || !document.Equals(uiDoc.Document)) throw new InvalidOperationException("O documento já mudou antes de preparar a planta.");
                if (uiDoc.ActiveView is not ViewPlan plan || plan.IsTemplate) throw new InvalidOperationException("Abra uma vista de planta antes de preparar o estudo.");
                // A transaction group cannot start while another edit is open or the document is
                // read-only, so both cases are refused before starting one.
                if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("O Revit está ocupado com outra operação.");
                byte[] image;
                // The wall and opening masks are not produced on this path and reach the result as
                // null.
                byte[]? materialMap = null, wallMask = null, openingMask = null;
                string legend = "", facts = "";
                // The group is never assimilated, so the rollback in the finally undoes the
                // template removal, hidden annotations, crop and detail changes and colour
                // overrides.
                using (var group = new TransactionGroup(document, "DaldaLin AI - estudo de planta"))
                {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("O Revit não aceitou iniciar o estudo.");
                    try
                    {
                        using (var t = new Transaction(document, "DaldaLin AI - planta: documentar"))
                        {
                            t.Start();
                            // The view template is removed because category visibility and
                            // overrides set on the view have no effect while a template controls
                            // them.
                            if (plan.ViewTemplateId != ElementId.InvalidElementId) plan.ViewTemplateId = ElementId.InvalidElementId;
                            // Each annotation category is hidden where the view allows it, so tags
                            // and dimensions are kept out of the image; a category that throws is
                            // skipped.
                            foreach (Category category in document.Settings.Categories)
                            {
                                if (category.CategoryType != CategoryType.Annotation) continue;
                                try { if (plan.CanCategoryBeHidden(category.Id)) plan.SetCategoryHidden(category.Id, true); } catch { }
                            }
                            try { plan.CropBoxVisible = false; } catch { /* a vista pode ter o elemento travado */ }
                            try { plan.DetailLevel = ViewDetailLevel.Fine; } catch { /* o detalhe fica como está */ }
                            t.Commit();
                        }
                        // The export runs after the commit so that the committed visibility
                        // changes are drawn.
                        image = RevitViewCapture.Export(document, plan, false);
                        // The facts come from model data in the view and are gathered before the
                        // colour overrides are applied.
                        facts = PlanFacts(plan);
                        // A colour map failure, such as a plan with no floors, leaves the capture
                        // without a map instead of failing it.
                        try { (materialMap, legend) = ExportMaterialMap(plan); }
                        catch (Exception) { materialMap = null; legend = ""; }
                    }
                    finally { if (group.GetStatus() == TransactionStatus.Started) group.RollBack(); }
                }
                var key = GeminiProjectStore.KeyFromModel(document.PathName, document.Title, document.ProjectInformation?.UniqueId ?? document.Title);
                var result = new PlanCapture(image, key, plan.Name) { MaterialMap = materialMap, MapLegend = legend, WallMask = wallMask, OpeningMask = openingMask, ModelFacts = facts };
                job.TrySetResult(result);
            }
            catch (Exception exception) { job.TrySetException(new InvalidOperationException("Não foi possível preparar o estudo da planta: " + exception.Message, exception)); }
        };
        cancelLinked = () => job.TrySetCanceled();
        try { RaiseQueuedEvent(); }
        catch { linkedRequest = null; cancelLinked = null; throw; }
        return job.Task;
    }

    /// <summary>
    /// Whites out every model category except walls and both column categories, then paints those
    /// black, solid where a solid fill exists, and exports the view. The transaction is committed,
    /// so the changes stay until an enclosing group is rolled back.
    /// </summary>
    private byte[] ExportWallMask(ViewPlan plan)
    {
        var fill = SolidFill(document);
        using (var t = new Transaction(document, "DaldaLin - mascara paredes"))
        {
            t.Start();
            var wall = new ElementId(BuiltInCategory.OST_Walls);
            var keep = new HashSet<ElementId> { wall, new(BuiltInCategory.OST_Columns), new(BuiltInCategory.OST_StructuralColumns) };
            WhiteOutModelExcept(plan, keep);
            var black = new Color(0, 0, 0);
            foreach (var id in keep)
            {
                var g = new OverrideGraphicSettings();
                // Without a solid fill pattern, only the line colours turn black.
                if (fill != ElementId.InvalidElementId) { g.SetCutForegroundPatternId(fill); g.SetCutForegroundPatternColor(black); g.SetSurfaceForegroundPatternId(fill); g.SetSurfaceForegroundPatternColor(black); }
                g.SetCutLineColor(black); g.SetProjectionLineColor(black);
                try { plan.SetCategoryOverrides(id, g); } catch { /* categoria sem overrides */ }
            }
            t.Commit();
        }
        return RevitViewCapture.Export(document, plan, false);
    }

    /// <summary>
    /// Whites out everything except doors and windows, draws their lines in black with all fill
    /// patterns hidden, and exports the view. A copy of the keep set is passed so it cannot be
    /// changed by the whitening routine.
    /// </summary>
    private byte[] ExportOpeningMask(ViewPlan plan)
    {
        using (var t = new Transaction(document, "DaldaLin - mascara aberturas"))
        {
            t.Start(); var keep = new HashSet<ElementId> { new(BuiltInCategory.OST_Doors), new(BuiltInCategory.OST_Windows) };
            WhiteOutModelExcept(plan, new HashSet<ElementId>(keep));
            var black = new Color(0, 0, 0);
            foreach (var id in keep)
            {
                var overrides = new OverrideGraphicSettings();
                overrides.SetCutLineColor(black); overrides.SetProjectionLineColor(black);
                overrides.SetSurfaceForegroundPatternVisible(false); overrides.SetSurfaceBackgroundPatternVisible(false);
                overrides.SetCutForegroundPatternVisible(false); overrides.SetCutBackgroundPatternVisible(false);
                try { plan.SetCategoryOverrides(id, overrides); } catch { }
            }
            t.Commit();
        }
        return RevitViewCapture.Export(document, plan, false);
    }

    /// <summary>
    /// Finds the first solid fill pattern in the document; when there is none, it returns
    /// InvalidElementId and callers fall back to line colours.
    /// </summary>
    private static ElementId SolidFill(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(p => p.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Makes every overridable model category outside keep disappear against a white background:
    /// white lines, hidden patterns and fully transparent surfaces. Annotation categories are left
    /// alone, and a category that throws is skipped.
    /// </summary>
    private static void WhiteOutModelExcept(View view, System.Collections.Generic.ICollection<ElementId> keep)
    {
        var white = new Color(255, 255, 255);
        var clear = new OverrideGraphicSettings();
        clear.SetProjectionLineColor(white);
        clear.SetCutLineColor(white);
        clear.SetSurfaceForegroundPatternVisible(false);
        clear.SetSurfaceBackgroundPatternVisible(false);
        clear.SetCutForegroundPatternVisible(false);
        clear.SetCutBackgroundPatternVisible(false);
        clear.SetSurfaceTransparency(100);
        foreach (Category category in view.Document.Settings.Categories)
        {
            if (category.CategoryType != CategoryType.Model || keep.Contains(category.Id)) continue;
            try { if (view.IsCategoryOverridable(category.Id)) view.SetCategoryOverrides(category.Id, clear); }
            catch { }
        }
    }

    // Leitura dos factos do modelo ao lado da imagem — eles não dependem da qualidade da renderização.
    private string PlanFacts(ViewPlan plan)
    {
        // The pt-PT culture gives a decimal comma; for example, 12.34 m² formats with "0.#" as
        // 12,3.
        var facts = new System.Text.StringBuilder();
        var pt = new System.Globalization.CultureInfo("pt-PT");
        try
        {
            // Only placed rooms with an area above zero are described; rooms with zero area are
            // left out.
            var rooms = new FilteredElementCollector(document, plan.Id).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>().Where(r => r.Area > 0).ToList();
            // FamilyInstance elements of the furniture categories in the view; other element types
            // in those categories are dropped.
            var furniture = new FilteredElementCollector(document, plan.Id).WherePasses(new ElementMulticategoryFilter(FurnitureCategories.Select(c => new ElementId(c)).ToList()))
                .WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();

            // Converts Revit's internal area units to square metres.
            static double M2(double internalArea) => UnitUtils.ConvertFromInternalUnits(internalArea, UnitTypeId.SquareMeters);
            // Groups repeated names with the most frequent first. Example: Cadeira, Mesa, Cadeira
            // gives "Cadeira ×2, Mesa"; equal counts keep the order in which they were first seen.
            static string Summary(IEnumerable<string> names) => string.Join(", ", names.GroupBy(n => n).OrderByDescending(g => g.Count()).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));
            var roomNames = new Dictionary<ElementId, List<string>>();
            var unassigned = new List<string>();
            foreach (var instance in furniture)
            {
                // The room comes from instance.Room, falling back to the room at the instance's
                // point; lookups that throw are ignored and leave the item outside any room.
                Room? room = null; try { room = instance.Room; } catch { }
                if (room is null && instance.Location is LocationPoint point) { try { room = document.GetRoomAtPoint(point.Point); } catch { } }
                var name = instance.Symbol?.FamilyName ?? instance.Name;
                if (instance.Category?.Id == new ElementId(BuiltInCategory.OST_Casework)) name = "móvel embutido " + name;
                if (instance.Category?.Id == new ElementId(BuiltInCategory.OST_GenericModel)) name = "volumetria " + name;
                if (room is null) unassigned.Add(name);
                else { if (!roomNames.TryGetValue(room.Id, out var names)) roomNames[room.Id] = names = new(); names.Add(name); }
            }
            // At most 60 rooms are listed, largest area first.
            foreach (var room in rooms.OrderByDescending(r => r.Area).Take(60))
            {
                // The ROOM_NAME parameter is used, with the element name as a fallback; the number
                // is appended only when it is not empty.
                var name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name;
                var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                facts.Append($"Compartimento: {name}, {M2(room.Area).ToString("0.#", pt)} m²");
                if (number.Length > 0) facts.Append($", cota {number}");
                facts.Append(roomNames.TryGetValue(room.Id, out var roomNamesForRoom) ? $"; mobiliário: {Summary(roomNamesForRoom)}" : "; sem mobiliário identificado");
                facts.AppendLine();
            }
            if (unassigned.Count > 0) facts.Append("Fora de compartimentos: ").AppendLine(Summary(unassigned));
            // Floors are grouped by FloorLabel and the computed host areas are summed per label,
            // largest total first; a floor without that parameter counts as zero.
            var floorItems = new FilteredElementCollector(document, plan.Id).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToElements();
            if (floorItems.Count > 0)
            {
                var byFinish = floorItems.GroupBy(f => FloorLabel(document, f)).Select(g => (name: g.Key, area: g.Sum(f => f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0))).OrderByDescending(x => x.area);
                facts.Append("Pisos existentes: ").AppendLine(string.Join("; ", byFinish.Select(x => $"{x.name}, {M2(x.area).ToString("0.#", pt)} m²")));
            }
            var doors = new FilteredElementCollector(document, plan.Id).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().GetElementCount();
            var windows = new FilteredElementCollector(document, plan.Id).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().GetElementCount();
            facts.Append("Aberturas existentes: portas ").Append(doors).Append(", janelas ").Append(windows);
            // Without rooms, the text says explicitly that no divisions or areas are known.
            if (rooms.Count == 0) facts.AppendLine().Append("Não foram lidos compartimentos com área; não invente divisões nem áreas.");
        }
        catch (Exception exception) { facts.AppendLine().Append($"(Factos do modelo não disponíveis: {exception.Message})"); }
        // Trim removes the leading line break that the no-rooms line or an error note can leave
        // when little came before it.
        return facts.ToString().Trim();
    }

    // Etiqueta do piso: nome do tipo + material da camada de acabamento (ou da primeira camada).
    private static string FloorLabel(Document doc, Element floor)
    {
        // Builds the floor label used to group floors in both the facts and the colour map.
        var type = doc.GetElement(floor.GetTypeId()) as HostObjAttributes;
        var material = "";
        try
        {
            // A Finish1 or Finish2 layer is preferred, falling back to the first layer; a type
            // without a compound structure leaves the material empty.
            var layer = type?.GetCompoundStructure()?.GetLayers()?.FirstOrDefault(l => l.Function == MaterialFunctionAssignment.Finish1 || l.Function == MaterialFunctionAssignment.Finish2)
                        ?? type?.GetCompoundStructure()?.GetLayers()?.FirstOrDefault();
            if (layer is not null && doc.GetElement(layer.MaterialId) is Material m) material = m.Name;
        }
        catch { /* sem compound structure */ }
        var name = type?.Name ?? floor.Name;
        // Example: type "Laje 20" with material "Madeira" gives "Laje 20 — Madeira"; a type name
        // that already contains the material stays as it is.
        return material.Length > 0 && !name.Contains(material) ? $"{name} — {material}" : name;
    }

    // Chão limpo, paletas largas para o modelo distinguir os blocos entre si.
    private static readonly Color[] PlanPalette =
    {
        new(176, 200, 212), new(222, 194, 150), new(186, 210, 186), new(214, 178, 178), new(188, 184, 218),  // azul, areia, verde, terracota, lilás
        new(206, 200, 184), new(232, 208, 170), new(188, 212, 218), new(200, 216, 176), new(214, 198, 214),  // areia escura, pêssego, cião, lima, mauve
    };

    /// <summary>
    /// The categories counted as furniture in the plan facts.
    /// </summary>
    private static readonly BuiltInCategory[] FurnitureCategories =
    {
        BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework, BuiltInCategory.OST_GenericModel,
    };

    /// <summary>
    /// Colours each floor in the plan by its label and returns the exported image with a legend.
    /// The caller catches the exception thrown when the plan has no floors.
    /// </summary>
    private System.ValueTuple<byte[], string> ExportMaterialMap(ViewPlan plan)
    {
        var floors = new FilteredElementCollector(document, plan.Id).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToElements();
        if (floors.Count == 0) throw new InvalidOperationException("Não há pisos visíveis nesta planta para um mapa de cor.");
        var labels = floors.Select(f => FloorLabel(document, f)).ToList();
        // The most common labels get palette colours, capped at the palette size. Example: with 12
        // labels, the 2 least common are painted white like the background and are left out of the
        // legend.
        var names = labels.GroupBy(l => l).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(PlanPalette.Length).ToList();
        var fill = SolidFill(document);
        using (var t = new Transaction(document, "DaldaLin AI - mapa de cor"))
        {
            t.Start();
            // Floors, topography and roads stay visible; every other model category is whitened.
            var keep = new HashSet<ElementId> { new(BuiltInCategory.OST_Floors) };
            foreach (var c in new[] { BuiltInCategory.OST_Topography, BuiltInCategory.OST_Roads }) keep.Add(new(c));
            WhiteOutModelExcept(plan, keep);
            for (var i = 0; i < floors.Count; i++)
            {
                // A label beyond the palette cap has index -1 and gets white.
                var cor = names.IndexOf(labels[i]);
                var c = cor >= 0 ? PlanPalette[cor] : new Color(255, 255, 255);
                var g = new OverrideGraphicSettings();
                if (fill != ElementId.InvalidElementId) { g.SetSurfaceForegroundPatternId(fill); g.SetSurfaceForegroundPatternColor(c); g.SetCutForegroundPatternId(fill); g.SetCutForegroundPatternColor(c); }
                g.SetProjectionLineColor(c); g.SetCutLineColor(c);
                // The colour is set per element, not per category, so floors of different labels
                // differ; a floor that rejects overrides keeps its look.
                try { plan.SetElementOverrides(floors[i].Id, g); } catch { }
            }
            t.Commit();
        }
        var png = RevitViewCapture.Export(document, plan, false);
        // Legend entries read "#RRGGBB = label", in the same palette order used for painting,
        // joined with " · ".
        var legend = string.Join(" · ", names.Select((nome, i) => $"#{PlanPalette[i].Red:X2}{PlanPalette[i].Green:X2}{PlanPalette[i].Blue:X2} = {nome}"));
        return (png, legend);
    }

    /// <summary>
    /// An immutable snapshot of a 3D view's crop box bounds and transform, plus its crop-active and
    /// boundary-visible flags, that can be compared, resized and applied back.
    /// </summary>
    private sealed record Frame(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ, Transform Transform, bool Active, bool Visible)
    {
        public static Frame Read(View3D view)
        {
            // A view without a crop box cannot be framed, so reading one throws.
            var box = view.CropBox ?? throw new InvalidOperationException("A vista 3D não tem caixa de corte disponível.");
            return new Frame(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z, box.Transform, view.CropBoxActive, view.CropBoxVisible);
        }

        /// <summary>
        /// Grows X and Y about the centre and keeps Z and the transform. Example: X from 0 to 10
        /// with factor 1.5 has centre 5 and half-width 7.5, giving -2.5 to 12.5. The result has
        /// cropping on and the boundary hidden.
        /// </summary>
        public Frame Scaled(double factor)
        {
            var centerX = (MinX + MaxX) / 2;
            var centerY = (MinY + MaxY) / 2;
            var halfWidth = (MaxX - MinX) / 2 * factor;
            var halfHeight = (MaxY - MinY) / 2 * factor;
            return this with { MinX = centerX - halfWidth, MaxX = centerX + halfWidth, MinY = centerY - halfHeight, MaxY = centerY + halfHeight, Active = true, Visible = false };
        }

        public Frame Expanded(double ratio)
        {
            // The new X and Y bounds come from CropFrameMath.Expand for the ratio; Z and the
            // transform are kept, and cropping and the boundary are turned on.
            var (minX, minY, maxX, maxY) = CropFrameMath.Expand(MinX, MinY, MaxX, MaxY, ratio);
            return this with { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY, Active = true, Visible = true };
        }

        public void Apply(View3D view, bool hideBoundary)
        {
            using var box = new BoundingBoxXYZ
            {
                Min = new XYZ(MinX, MinY, MinZ),
                Max = new XYZ(MaxX, MaxY, MaxZ),
                Transform = Transform,
            };
            // The box is assigned while cropping is on, and then the frame's own Active flag is
            // applied.
            view.CropBoxActive = true;
            view.CropBox = box;
            view.CropBoxActive = Active;
            // hideBoundary hides the boundary whatever the frame's Visible flag says.
            view.CropBoxVisible = !hideBoundary && Visible;
        }

        /// <summary>
        /// Each bound may differ by up to 1e-7, the flags must match exactly, and the transforms
        /// must be almost equal; Execute uses this to decide whether the view is still as the last
        /// fit left it.
        /// </summary>
        public bool SameAs(Frame other) =>
            Math.Abs(MinX - other.MinX) < 1e-7 && Math.Abs(MinY - other.MinY) < 1e-7 && Math.Abs(MinZ - other.MinZ) < 1e-7 &&
            Math.Abs(MaxX - other.MaxX) < 1e-7 && Math.Abs(MaxY - other.MaxY) < 1e-7 && Math.Abs(MaxZ - other.MaxZ) < 1e-7 &&
            Active == other.Active && Visible == other.Visible && Transform.AlmostEqual(other.Transform);
    }
}
