/*
 * Links saved Revit 3D views as stored render scenes, opens a linked scene by restoring its saved
 * settings and photo into the window, unlinks scenes together with their matching history rows,
 * and edits a masked region of a photo through the image service. OnLinkViews captures views
 * through the bridge into LinkedStore. Selecting a list entry goes through OnLinkedAngleSelected
 * to ActivateLinkedScene, which validates the stored configuration before it loads the photo and
 * sets the controls. Unlinking starts from the button or a per-item context menu and ends in
 * UnlinkView. Masked edits run TryMaskedEditAsync, then PrepareMask and Dilate, then the service
 * call, PatchAlignment.AlignAsync and LocalPhotoEdit.Merge. The handlers share the closed,
 * cancellation and capturePending flags to refuse work while another operation is running.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    private async void OnLinkViews(object sender, RoutedEventArgs e)
    {
        // LinkedAction supplies the cancellation token checked after every await below, so a
        // cancel stops between captures instead of after the whole batch.
        await LinkedAction(async token =>
        {
            // Linking needs a bridge that can list and capture views; a plain bridge fails here
            // before any dialog opens.
            var bridge = revitBridge as ILinkedViewsBridge ?? throw new InvalidOperationException(Strings.Session.NoViewsSelected);
            var choices = await bridge.ListViewsAsync(projectKey);
            token.ThrowIfCancellationRequested();
            if (choices.Count == 0) { Status.Text = Strings.LinkedScenes.NoCapturableViews; return; }
            var picker = new LinkedViewsWindow(choices, false) { Owner = this };
            Appearance.Attach(picker);
            // Resource references rather than fixed brushes let the picker follow later theme
            // changes. Setting Owner does not give the picker the owner's resources, so the
            // implicit control styles are copied in explicitly.
            picker.SetResourceReference(BackgroundProperty, RenderTheme.Stage);
            picker.SetResourceReference(ForegroundProperty, RenderTheme.TextPrimary);
            picker.Resources[typeof(Button)] = FindResource(typeof(Button));
            picker.Resources[typeof(CheckBox)] = FindResource(typeof(CheckBox));
            picker.Resources[typeof(TextBox)] = FindResource(typeof(TextBox));
            // A closed or cancelled picker returns false or null, and both leave without capturing
            // anything.
            if (!(picker.ShowDialog() ?? false)) return;
            // The settings are read once, before the loop, so every scene captured in this batch
            // is stored with the same configuration even if the controls change during the
            // captures.
            var selected = picker.Selection; var settings = SharedSettings(); var store = LinkedStore; int added = 0, existing = 0;
            var failures = new List<string>();
            try
            {
                for (int i = 0; i < selected.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var option = selected[i]; Status.Text = Strings.LinkedScenes.Capturing(i + 1, selected.Count, option.Name);
                    // A failure on one view is recorded and the loop moves on to the next view.
                    // Exceptions that IsLinkedError rejects still end the whole batch.
                    try
                    {
                        var capture = await bridge.CaptureViewAsync(root, projectKey, option.Id);
                        token.ThrowIfCancellationRequested();
                        // Add reports whether a new scene was created; otherwise the view was
                        // already linked and is counted as existing. For example, three views with
                        // one already linked and one failing give added 1, existing 1, failures 1.
                        if (store.Add(capture, settings).Created) added++; else existing++;
                    }
                    catch (Exception ex) when (IsLinkedError(ex)) { failures.Add(option.Name + Strings.Chat.Separator + ex.Message); }
                }
            }
            finally { if (!closed) RefreshLinkedScenes(); }
            Status.Text = Strings.LinkedScenes.LinkSummary(added, existing, failures.Count);
            if (failures.Count > 0) MessageBox.Show(this, string.Join(Environment.NewLine, failures), Strings.LinkedScenes.PartialTitle);
        });
    }
    private async void OnLinkedAngleSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by the code itself (updatingAngleTabs) or during a capture or
        // cancellable operation must not activate a scene.
        if (closed || cancellation != null || capturePending || updatingAngleTabs || LinkedSceneList.SelectedItem is not LinkedScene scene) return;
        LinkedCapture? ready = null;
        var store = LinkedStore;
        try { ready = await Task.Run(() => { var capture = store.Read(scene); LoadImage(capture.Image); return capture; }); }
        catch (Exception ex) when (IsLinkedError(ex)) { }
        // The await may span a new selection, a close or a newly started operation, so the guards
        // are checked again. Activation proceeds only if this same scene is still selected.
        if (closed || cancellation != null || capturePending || updatingAngleTabs || !ReferenceEquals(LinkedSceneList.SelectedItem, scene)) return;
        try
        {
            var photoVersion = ActivateLinkedScene(scene, ready ?? LinkedStore.Read(scene), savedPreview: true);
            Status.Text = (result is null ? scene.Label + Strings.Session.OpenedLinkedAngle : scene.Label + Strings.Session.ActivatedLinkedAngleResult) + photoVersion;
        }
        catch (Exception ex) when (IsLinkedError(ex)) { SelectOpenedAngle(); Status.Text = ex.Message; }
    }
    private string ActivateLinkedScene(LinkedScene scene, LinkedCapture capture, bool savedPreview, AnglePhoto? chosenPhoto = null)
    {
        // Saved 3D angle photos are final inputs; a persisted analysis step would imply this model can change them.
        analysisDone = true;
        Dispatcher.BeginInvoke(UpdateGenerateLock, System.Windows.Threading.DispatcherPriority.Background);
        // The passed instance may be stale after a list refresh, so the scene is looked up again
        // by Number. A scene that is no longer listed raises IOException.
        scene = LinkedSceneList.Items.OfType<LinkedScene>().FirstOrDefault(s => s.Number == scene.Number) ?? throw new IOException(Strings.LinkedScenes.NoAngleImportedIntoProject);
        var original = LinkedStore.ReadOriginal(scene);
        var config = LinkedStore.Configuration();
        var render = config.Render;
        // A stored specification array is kept only if it has one entry per SpecChoices slot and
        // each entry is allowed in its own slot. Otherwise it becomes empty, which the next check
        // reports as incomplete settings.
        string[] sceneSpecifications = render?.Specifications is { Length: var count } && count == SpecChoices.Length && render.Specifications.Select((s, i) => SpecChoices[i].Contains(s)).All(x => x) ? render.Specifications : [];
        if (render is null || config.Scene is null || config.Prompt is null || config.Directions is null || sceneSpecifications.Length != SpecChoices.Length || render.CaptureMode is not 0 and not 1 || render.AnalysisDepth is not 0 and not 1 and not 2) throw new IOException(Strings.LinkedScenes.IncompleteSettings);
        config.Scene.Validate();
        var model = Model.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == render.Model);
        var sizeOption = Resolution.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Content == render.Resolution);
        var format = RenderFormats.All.FirstOrDefault(x => x.Id == config.Format);
        // Model is matched on Tag, resolution on displayed Content and format on Id. A stored
        // value that no longer exists stops activation before any control changes.
        if (model is null || sizeOption is null || format is null) throw new IOException(Strings.LinkedScenes.CurrentSettingsUnavailable);
        // Activation must not create project history. Load the project's stored reference for the interface, and send the
        // chosen angle's bounded copy only when that family is actually used; a later inference creates its own request entry.
        var matrixReference = render.MatrixId is null ? GeminiProjectStore.Load(root, projectKey) : GeminiProjectStore.LoadReference(root, projectKey, render.MatrixId);
        var preview = matrixReference is null ? null : LoadPreview(matrixReference.Image, 320);
        var photo = LoadImage(capture.Image);
        // Another angle with byte-identical revealed material must not raise a generation there. The resolved angle
        // photo and matrix are independent evidence and may each be applied without copying that suggestion.
        var sameAngle = view == capture.View && source.AsSpan().SequenceEqual(capture.Image);
        if (result is not null) linkedViewMode = Comparison.ViewMode;
        RememberUnsavedPhoto();
        string photoVersion = Strings.Chat.Original;
        // The stored angle photo is shown unless the same angle is reopened while a result is
        // displayed and no photo was chosen. In that case the visible result stays, and
        // photoVersion keeps the Original label.
        bool useAnglePhoto = chosenPhoto is not null || !sameAngle || result is null;
        var sceneVersion = chosenPhoto ?? (useAnglePhoto ? PhotoForCapture(projectKey, capture.View, scene.Hash, out photoVersion) : null);
        // A cached local family must also belong to this angle's bytes. The version remains selectable for any current
        // generated image, but a family from another hash is never inserted into this session.
        string? sceneFamily = sceneVersion?.SessionId;
        if (sceneFamily is not null)
        {
            try
            {
                // The SHA-256 of the captured bytes is compared with the session's recorded source
                // hash. A mismatch drops the cached version and falls back to the plain angle
                // photo. A session that cannot be read leaves the version in use.
                string currentAngle = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(capture.Image));
                if (RenderHistoryStore.ReadSession(root, sceneFamily).SourceSha256 != currentAngle)
                {
                    Log.Info(Log.Rule + Strings.Chat.Separator + Strings.Chat.CachedFamilyFrom + sceneFamily + Strings.Chat.NotUsedFor + scene.Label + Strings.Chat.Period);
                    sceneVersion = null;
                    useAnglePhoto = true;
                    photoVersion = Strings.LinkedScenes.NoMatchingCachedVersion;
                }
            }
            catch (Exception ex) when (IsLinkedError(ex)) { }
        }
        References.SelectSessionMaterials(null);
        if (useAnglePhoto) ShowPhoto(sceneVersion);
        pendingSuggestion = null;
        ApplySuggestion.IsEnabled = ViewAnalysis.IsEnabled = false;
        AnalysisState.Text = Strings.Chat.NotAnalyzedYet;
        AnalysisSummary.Text = Strings.LinkedScenes.ActivatingAngle;
        // From here on the window's state describes the new scene. Everything above this line only
        // validates or reads, apart from the generate-lock flag and the remembered unsaved photo.
        source = capture.Image; view = capture.View;
        restoredFinishes = savedPreview ? capture.Finishes : null;
        savedAnglePreview = savedPreview;
        openedLinkedScene = scene; angleOriginal = original;
        sessionInputsUnavailable = false;
        SelectOpenedAngle();
        projectReference = matrixReference;
        MatrixPreview.Source = preview;
        ApplyAnglePhotoMode(scene);
        MatrixStatus.Text = matrixReference is null ? Strings.LinkedScenes.MatrixStoredWithAnalysis : Strings.LinkedScenes.MatrixLoaded;
        LockProjectMaterials.IsChecked = config.LockMaterials;
        selectedSpecs = sceneSpecifications.ToArray();
        specificationTab = render.SpecificationTab == Strings.Chat.ProjectSpecs ? Strings.Chat.ProjectSpecs : Strings.Chat.CatalogSpecs;
        Directions.Text = config.Directions;
        Prompt.Text = string.IsNullOrWhiteSpace(config.Prompt) ? Strings.Session.DefaultPrompt : config.Prompt;
        Model.SelectedItem = model;
        Resolution.SelectedItem = sizeOption;
        RestoreSceneOptions(config.Scene!);
        AnalysisDepth.SelectedIndex = render.AnalysisDepth!.Value;
        // loadingCaptureMode marks this as a restore, not a user change, while the selection is
        // set. The finally block clears the flag even if the assignment throws.
        loadingCaptureMode = true;
        try { CaptureMode.SelectedIndex = render.CaptureMode!.Value; }
        finally { loadingCaptureMode = false; }
        Comparison.BeforeSource = photo;
        SetFormatSelection(format);
        // Opening independent scene bytes is not a request to zoom or pan them; use ordinary adaptive framing.
        Comparison.ViewMode = linkedViewMode;
        RefreshPhotoVersions(false);
        ViewLabel.Text = project + Strings.Chat.Separator + scene.Label;
        Placeholder.Visibility = Visibility.Collapsed;
        UpdateFormatPresentation();
        UpdateMaterialsSummary();
        UpdateLiveCaptureButtons();
        // The returned version label is appended to the status message by the caller.
        return photoVersion;
    }
    private void OnSaveLinkedSettings(object sender, RoutedEventArgs e)
    {
        // Only the listed fields are copied into the stored configuration; fields not listed keep
        // their stored values.
        if (closed || cancellation != null || capturePending) return;
        try { var config = SharedSettings(); LinkedStore.Update(value => value with { Format = config.Format, Render = value.Render with { Model = config.Render.Model, Resolution = config.Render.Resolution, CaptureMode = config.Render.CaptureMode, AnalysisDepth = config.Render.AnalysisDepth, Specifications = config.Render.Specifications, SpecificationTab = config.Render.SpecificationTab, MatrixId = config.Render.MatrixId }, Scene = config.Scene, LockMaterials = config.LockMaterials, Prompt = config.Prompt, Directions = config.Directions }); Status.Text = Strings.LinkedScenes.SettingsSaved; }
        catch (Exception ex) when (IsLinkedError(ex)) { Status.Text = ex.Message; }
    }
    private void OnLinkedItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBoxItem item) return;
        if (item.DataContext is LinkedScene linked) UpdateLinkedButton(item, linked);
        // Loaded can fire more than once for the same container, so the menu is built only once
        // per item.
        if (item.ContextMenu is not null) return;
        var unlink = new MenuItem { Header = Strings.LinkedScenes.UnlinkAngle };
        var menu = new ContextMenu { Items = { unlink } };
        // The parameter is read from DataContext when the click happens, not when the menu is
        // built, so a reused container unlinks the scene it currently shows. It is cleared
        // afterward.
        unlink.Click += (_, args) => { unlink.CommandParameter = item.DataContext; OnUnlinkScene(unlink, args); unlink.ClearValue(MenuItem.CommandParameterProperty); };
        item.ContextMenu = menu;
    }
    private void OnUnlinkScene(object sender, RoutedEventArgs e)
    {
        if (closed || cancellation != null || capturePending) return;
        // The toolbar button acts on the selected scene, and a context menu item acts on the scene
        // stored in its CommandParameter.
        var scene = sender == UnlinkAngle ? LinkedSceneList.SelectedItem as LinkedScene : (sender as MenuItem)?.CommandParameter as LinkedScene;
        if (scene is null) return;
        try { UnlinkView(scene, clicked: null, ReadApprovedAngle(ApprovedAnglePath(scene))?.SessionId); }
        catch (Exception ex) when (IsLinkedError(ex)) { Status.Text = ex.Message; }
    }
    private void UnlinkView(LinkedScene? scene, RenderHistoryEntry? clicked, string? family)
    {
        // At least one of clicked and scene must be non-null; the name comes from the clicked
        // history entry when there is one.
        string name = clicked?.ViewName ?? scene!.View;
        string cached = scene?.IsOriginal == true ? Strings.LinkedScenes.OriginalText : Strings.Chat.Version;
        // The dialog defaults to No, so only an explicit Yes unlinks.
        if (MessageBox.Show(this, Strings.LinkedScenes.ConfirmUnlink(name, cached), Strings.LinkedScenes.UnlinkAngle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            var ids = new HashSet<string>();
            if (clicked is not null) ids.Add(clicked.Id);
            // History rows join the removal only if they are in the same family, have the same
            // view name and have a session source hash equal to the scene hash. Rows from another
            // capture of the view are kept.
            if (scene is not null && family is not null)
                foreach (var row in sequenceRows.Where(row => row.Item2 == family && row.Item1.ViewName == name))
                    if (RenderHistoryStore.ReadSession(root, row.Item1.Id).SourceSha256 == scene.Hash) ids.Add(row.Item1.Id);
            LinkedStore.Remove(scene, ids);
            // The in-memory rows are pruned after the store removal succeeds, so a failed Remove
            // leaves both unchanged.
            sequenceRows.RemoveAll(row => ids.Contains(row.Item1.Id));
            bool openedActive = scene is not null && openedLinkedScene?.Number == scene.Number;
            bool restoredActive = scene is not null && restoredApproval is { ProjectKey: var key, ViewHash: var hash } && key == projectKey && hash == scene.Hash && view == scene.View;
            // Leaving the linked angle happens only if the removed scene is on screen: it is the
            // opened scene, it matches the restored approval, or the current result's session was
            // removed.
            if (openedActive || restoredActive || currentResultSessionId is not null && ids.Contains(currentResultSessionId))
            {
                restoredApproval = null;
                LeaveLinkedAngle();
                UseMatrix.IsChecked = false;
                ProjectMode.SelectedIndex = 0;
            }
            RefreshLinkedScenes();
            RefreshHistoryAsync(false);
            Status.Text = name + Strings.LinkedScenes.Unlinked;
        }
        catch (Exception ex) when (IsLinkedError(ex)) { Status.Text = ex.Message; }
    }
    private void UpdateLiveCaptureButtons()
    {
        // Live capture buttons need a bridge and no running operation. Recapture is also disabled
        // while a saved preview is shown, since those photos are not live frames.
        bool ready = revitBridge is not null && cancellation is null && !capturePending;
        Recapture.IsEnabled = ready && !savedAnglePreview;
        LinkActive.IsEnabled = CaptureProjectAngle.IsEnabled = ready;
        LinkViews.IsEnabled = ready && revitBridge is ILinkedViewsBridge;
    }
    /// <summary>
    /// The match is an ordinal substring test on the model id.
    /// </summary>
    private static bool UsesMaskEdit(string model) => model.Contains(ModelCatalog.FastPreview, StringComparison.Ordinal);
    private async Task<(byte[] Image, string Usage, string Label)?> TryMaskedEditAsync(string key, string model, string instruction, System.Windows.Media.Imaging.BitmapSource photo, System.Windows.Media.Imaging.BitmapSource? guide, LocalPhotoEdit.Selection picked, IReadOnlyList<ChatPhoto> references, CancellationToken token)
    {
        // A whole-image selection, or a mask whose length does not match the photo's pixel count,
        // returns null. Null tells the caller to use the full-image path.
        if (picked.Whole || picked.Mask.Length != photo.PixelWidth * photo.PixelHeight) return null;
        try
        {
            var prepared = await Task.Run(() => PrepareMask(photo, guide, picked), token);
            if (prepared is null) return null;
            // width and height are the dimensions of the resized crop sent to the service, not of
            // the window in photo pixels.
            var (window, photoCrop, maskCrop, fullMask, width, height) = prepared.Value;
            var answer = await GeminiImageClient.EditMaskedAsync(key, model, instruction, photoCrop, maskCrop, token, references);
            var patch = await PatchAlignment.AlignAsync(photo, window, fullMask, await LoadImageAsync(answer.Image));
            // The patch is merged into the photo rather than into the guide, using the dilated
            // full-size mask, so only pixels inside the grown selection change.
            var merged = await Task.Run(() => LocalPhotoEdit.Merge(photo, new LocalPhotoEdit.Selection(window, fullMask, false), patch), token);
            Log.Info(Log.Rule + Strings.Chat.Separator + Strings.LinkedScenes.MaskedHelperUsed(width, height));
            return (merged, answer.UsageJson, Strings.LinkedScenes.RegionLabel(width, height));
        }
        // Prompt/content refusals must fail immediately. Connection resets and DNS glitches may recover via the full-image path.
        catch (InvalidOperationException ex) when (ex.Message.Contains(Strings.LinkedScenes.RetryableRequestError) && !ex.Message.Contains(Strings.LinkedScenes.Status400InvalidArgument)) { Log.Info(Log.Edit + Strings.Chat.Separator + ex.Message); return null; }
    }
    private static (Int32Rect Window, byte[] PhotoCrop, byte[] MaskCrop, byte[] FullMask, int Width, int Height)? PrepareMask(System.Windows.Media.Imaging.BitmapSource photo, System.Windows.Media.Imaging.BitmapSource? guide, LocalPhotoEdit.Selection picked)
    {
        const int MinMaskEdge = 496;
        int W = photo.PixelWidth, H = photo.PixelHeight; var b = picked.Bounds;
        // Context padding is 35% of the selection on each axis with a 48-pixel minimum. For a
        // 200×100 selection at (500,400) in a 1920×1080 photo: pad 70, vpad 48, giving a clamped
        // window from (430,352) to (770,548), that is 340×196.
        int pad = Math.Max(48, (int)(b.Width * 0.35)), vpad = Math.Max(48, (int)(b.Height * 0.35));
        int x0 = Math.Max(0, b.X - pad), y0 = Math.Max(0, b.Y - vpad), x1 = Math.Min(W, b.X + b.Width + pad), y1 = Math.Min(H, b.Y + b.Height + vpad);
        var window = new Int32Rect(x0, y0, x1 - x0, y1 - y0);
        if (window.Width < 8 || window.Height < 8) return null;
        double aspect = (double)window.Width / window.Height;
        // Windows narrower than 1:8 or wider than 8:1 are rejected.
        if (aspect > 8 || aspect < 0.125) return null;
        // Preview-sized inputs often shrink too far. Keep the selected window in the equivalent original-pixel pool:
        // readability is restored by the deterministic merge's upscale and smoothing, never by inventing a visible grid.
        double windowPixels = (double)window.Width * window.Height;
        double scale = Math.Min(1, Math.Sqrt(MaskMaxPixels / windowPixels));
        // The crop is first capped at MaskMaxPixels and then enlarged so its shorter side reaches
        // 512, but never past the pixel cap. For the 340×196 window, the scale is 512/196 ≈ 2.612,
        // giving 888×512 when the cap allows it.
        if (Math.Min(window.Width, window.Height) * scale < MaskMinSide) scale = Math.Min(MaskMinSide / (double)Math.Min(window.Width, window.Height), Math.Sqrt(MaskMaxPixels / windowPixels));
        int maskWidth = Math.Max(1, (int)Math.Round(window.Width * scale)), maskHeight = Math.Max(1, (int)Math.Round(window.Height * scale));
        // No fabricated coarse picture. If the original selection cannot produce the service minimum, use the whole-frame helper.
        if (Math.Min(maskWidth, maskHeight) < MinMaskEdge) return null;
        // The window-local mask is binarized to 0 or 1 so Dilate's sums count pixels. found stays
        // false if no selected pixel lies inside the window.
        byte[] local = new byte[window.Width * window.Height]; bool found = false;
        for (int y = 0; y < window.Height; y++)
            for (int x = 0; x < window.Width; x++)
                if (picked.Mask[(y + window.Y) * W + x + window.X] != 0) { local[y * window.Width + x] = 1; found = true; }
        if (!found) return null;
        // The selection grows by 4% of its longer side with a minimum of 4, for example 8 pixels
        // for a 200-pixel side. Dilation is limited to the window, so growth stops at the window
        // edges.
        int grow = Math.Max(4, (int)(Math.Max(b.Width, b.Height) * 0.04));
        local = Dilate(local, window.Width, window.Height, grow);
        var fullMask = new byte[W * H];
        // The full-size mask is zero outside the window, and each window row is copied into its
        // photo position.
        for (int y = 0; y < window.Height; y++) Buffer.BlockCopy(local, y * window.Width, fullMask, ((y + window.Y) * W) + window.X, window.Width);
        var rawMask = new byte[maskWidth * maskHeight];
        for (int y = 0; y < maskHeight; y++)
        {
            // Nearest-neighbour sampling maps each output pixel back through the scale, clamped to
            // the last row or column. This gives hard 0 or 255 edges.
            int sourceY = Math.Min(window.Height - 1, (int)(y / scale));
            for (int x = 0; x < maskWidth; x++) rawMask[y * maskWidth + x] = local[sourceY * window.Width + Math.Min(window.Width - 1, (int)(x / scale))] != 0 ? byte.MaxValue : byte.MinValue;
        }
        var mask = System.Windows.Media.Imaging.BitmapSource.Create(maskWidth, maskHeight, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, rawMask, maskWidth);
        // The edit request uses the stable displayed photo, not the moving live Revit frame. The merge below still uses the
        // exact captured source so a lock or module change cannot shift pixels under the mask.
        System.Windows.Media.Imaging.BitmapSource guided = new System.Windows.Media.Imaging.CroppedBitmap(guide ?? photo, window);
        // The crop is resized only when the scale changed its size, so it matches the mask
        // dimensions exactly.
        if (maskWidth != window.Width || maskHeight != window.Height) guided = new System.Windows.Media.Imaging.TransformedBitmap(guided, new System.Windows.Media.ScaleTransform(maskWidth / (double)window.Width, maskHeight / (double)window.Height));
        var photoCrop = new System.Windows.Media.Imaging.FormatConvertedBitmap(guided, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        return (window, LocalPhotoEdit.Encode(photoCrop), LocalPhotoEdit.Encode(mask), fullMask, maskWidth, maskHeight);
   }
    // Two O(width*height) window sums per axis.
    private static byte[] Dilate(byte[] mask, int w, int h, int r)
    {
        // The horizontal pass marks a pixel when any set pixel lies within r columns of it on
        // either side. The vertical pass repeats this on that result, giving a square
        // neighbourhood of side 2r+1.
        var horizontal = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int count = 0, row = y * w;
            // The count is seeded with columns 0 to r−1; the first iteration adds column r, so at
            // x=0 the window covers 0 to r.
            for (int x = 0; x < Math.Min(w, r); x++) count += mask[row + x];
            for (int x = 0; x < w; x++)
            {
                if (x + r < w) count += mask[row + x + r];
                // Column x−r−1 leaves as column x+r enters, keeping the window at [x−r, x+r]
                // clipped to the row.
                if (x - r - 1 >= 0) count -= mask[row + x - r - 1];
                horizontal[row + x] = count > 0 ? (byte)1 : (byte)0;
            }
        }
        var vertical = new byte[w * h];
        for (int x = 0; x < w; x++)
        {
            int count = 0;
            for (int y = 0; y < Math.Min(h, r); y++) count += horizontal[y * w + x];
            for (int y = 0; y < h; y++)
            {
                if (y + r < h) count += horizontal[(y + r) * w + x];
                if (y - r - 1 >= 0) count -= horizontal[(y - r - 1) * w + x];
                // The result holds only 0 or 1, whatever the sums, so it can be copied directly
                // into the full mask.
                vertical[y * w + x] = count > 0 ? (byte)1 : (byte)0;
            }
        }
        return vertical;
    }
}
