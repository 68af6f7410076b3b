/*
 * Deletes saved renders after unhooking any project reference or linked-angle matrix that points
 * to them, decodes images through a small most-recently-used cache, checks image bytes, imports
 * dropped or picked images, and manages the linked camera angles of the open project. Every
 * linked-angle change goes through LinkedStore, a new store built from root and projectKey on each
 * access. It is then followed by RefreshLinkedScenes, which re-reads the list, re-resolves
 * openedLinkedScene and updates the angle controls. LinkedAction sets the shared cancellation
 * field while it runs. Entry points that check cancellation, closed and capturePending therefore
 * refuse to start until it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow
{
    /// <summary>
    /// Returns true when the session is deleted or was already deleted. Returns false when the
    /// window is busy or closed, when the user declines, when a bulk delete meets a session of
    /// another project, or when an expected error is reported to the user.
    /// </summary>
    private bool DeleteHistoryImage(Window owner, string id, bool bulkConfirmed)
    {
        if (closed || cancellation != null || capturePending) return false;
        try
        {
            GeminiSession session = RenderHistoryStore.ReadSession(root, id);
            // An already-deleted session counts as success without prompting and without touching
            // any reference.
            if (RenderHistoryStore.IsDeleted(root, id)) return true;
            // Sessions with no stored project key fall back to a key derived from the project
            // name; OnLinkFromHistory uses the same fallback.
            string key = session.ProjectKey ?? GeminiProjectStore.KeyFromModel(RenderTerms.ResultFile, session.ProjectName, RenderTerms.FinishesFile);
            // Bulk deletion only acts on sessions of the open project; other sessions return false
            // untouched.
            if (bulkConfirmed && key != projectKey) return false;
            // Uses the stored result hash, or hashes the result file when none is stored; with
            // neither, hash stays null.
            string? hash = session.ResultSha256 ?? (session.ResultFile != null
                ? RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(File.ReadAllBytes(GeminiSessionStore.ResultPath(root, session)))) : null);
            GeminiProjectReference? sessionReference = GeminiProjectStore.Load(root, key);
            var sharedLinks = new LinkedScenesStore(root, key);
            // The shared configuration is read only when at least one linked scene exists;
            // otherwise matrixId and matrix stay null.
            LinkedConfiguration? linkedConfiguration = sharedLinks.List().Count == 0 ? null : sharedLinks.Configuration();
            string? matrixId = linkedConfiguration?.Render.MatrixId;
            GeminiProjectReference? matrix = matrixId == null ? null : GeminiProjectStore.LoadReference(root, key, matrixId);
            // These three checks decide whether the prompt warns that project and linked
            // references are affected or only the image.
            bool referencedProject = session.Matches(sessionReference, hash);
            bool referencedLink = session.Matches(matrix, hash);
            bool currentProject = key == projectKey && session.Matches(projectReference, hash);
            string scope = referencedProject || referencedLink || currentProject ? RenderTerms.ProjectAndLinks : RenderTerms.TheImage;
            if (!bulkConfirmed && System.Windows.MessageBox.Show(owner,
                RenderText.DeleteHistoryImageConfirmation(session.ViewName, session.ProjectName, scope),
                RenderText.RenderThis, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;

            string deleted;
            try
            {
                // References are detached before the history entry is deleted. If any step throws,
                // the catch restores the configuration captured earlier and rewrites the current
                // reference file with the previous reference id, then rethrows.
                if (referencedLink)
                    sharedLinks.Update(c => c with { Render = c.Render with { MatrixId = null, FullAnglePhoto = false } });
                if (referencedProject)
                    GeminiProjectStore.Deactivate(root, key);
                deleted = RenderHistoryStore.Delete(root, id);
            }
            catch
            {
                if (referencedLink && linkedConfiguration != null)
                    sharedLinks.Update(_ => linkedConfiguration);
                if (referencedProject && sessionReference != null)
                    GeminiSessionStore.WriteJson(Path.Combine(GeminiProjectStore.Folder(root, key), GeminiSessionStore.CurrentReferenceFile),
                        new { projectKey = key, referenceId = sessionReference.ReferenceId });
                throw;
            }

            // The deleted image was the active project reference, so all matrix state in the
            // window is reset to the no-source state.
            if (currentProject)
            {
                projectReference = null;
                MatrixPreview.Source = null;
                restoredFullAnglePhoto = false;
                UseMatrix.IsChecked = false;
                LinkNextView.IsChecked = false;
                ProjectMode.SelectedIndex = 0;
                pendingSuggestion = null;
                ApplySuggestion.IsEnabled = false;
                MatrixStatus.Text = RenderTerms.ProjectNeedsSource;
                UpdateAngleControls();
            }
            // If this session's result is on screen, the photo is cleared and the comparison falls
            // back to the original view.
            if (currentResultSessionId == id)
            {
                ShowPhoto(null);
                Comparison.ViewMode = ImageViewMode.Original;
            }
            // Matching keys are copied into a list first, so the removals do not change the
            // collection being enumerated.
            foreach (var photoKey in unsavedPhotos.Where(p => p.Value.SessionId == id).Select(p => p.Key).ToList())
                unsavedPhotos.Remove(photoKey);
            // Bulk deletes skip the per-item refresh of photo versions and history;
            // RefreshHistoryAsync is started without being awaited.
            if (!bulkConfirmed)
            {
                RefreshPhotoVersions();
                RefreshHistoryAsync();
            }
            Status.Text = RenderTerms.Deleted + deleted;
            return true;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            System.Windows.MessageBox.Show(owner, RenderText.DeletionFailed(ex.Message), RenderText.RenderThis,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// The cache key is the SHA-256 of the bytes, so identical content from different files shares
    /// one entry. A hit moves its node to the front, so the list stays ordered from most to least
    /// recently used.
    /// </summary>
    private static BitmapImage LoadImage(byte[] bytes)
    {
        string key = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes));
        lock (DecodedLock)
        {
            for (LinkedListNode<(string Key, BitmapImage Image)>? node = Decoded.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                Decoded.Remove(node);
                Decoded.AddFirst(node);
                return node.Value.Image;
            }
        }
        // Decoding happens outside the lock, so a slow decode does not block cache lookups on
        // other threads.
        using var input = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the image stays valid after the using block
        // disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = input;
        image.EndInit();
        // Freezing makes the bitmap usable from threads other than the one that decoded it, which
        // LoadImageAsync and PrewarmFilesAsync rely on.
        image.Freeze();
        lock (DecodedLock)
        {
            // The cache holds at most three images. For example, with C, B and A cached (newest
            // first), loading D leaves D, C, B and drops A.
            Decoded.AddFirst((key, image));
            while (Decoded.Count > DecodedKeep) Decoded.RemoveLast();
        }
        return image;
    }

    private static Task<BitmapImage> LoadImageAsync(byte[] bytes) => Task.Run(() => LoadImage(bytes));

    /// <summary>
    /// Decodes each existing file into the cache on a worker thread. Null or empty paths and the
    /// listed read or decode errors are skipped, so one bad file does not stop the rest.
    /// </summary>
    private static Task PrewarmFilesAsync(params string[] paths) => Task.Run(() =>
    {
        foreach (string path in paths)
        {
            if (string.IsNullOrEmpty(path)) continue;
            try { if (File.Exists(path)) _ = LoadImage(File.ReadAllBytes(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                or ArgumentException or InvalidOperationException or FileFormatException or COMException) { }
        }
    });

    /// <summary>
    /// Produces an uncached preview. Setting only DecodePixelWidth scales the decoded image to that
    /// width and keeps its aspect ratio.
    /// </summary>
    private static BitmapImage LoadPreview(byte[] bytes, int width = 640)
    {
        using var input = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = input;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Reads only what is needed to inspect the first frame. Bytes that no decoder accepts throw
    /// from Create, and a frame with zero width or height is rejected with UnreadableImage.
    /// </summary>
    private static void CheckImage(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var frame = decoder.Frames[0];
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0) throw new NotSupportedException(RenderTerms.UnreadableImage);
    }

    /// <summary>
    /// Pre-decodes the source, result and output files off the UI thread, then opens the session.
    /// Read or parse errors during the warm-up are ignored, so opening still runs and reports its
    /// own failures.
    /// </summary>
    private async Task<bool> OpenHistorySessionSmoothAsync(string id, bool preferLinkedAngle)
    {
        if (cancellation != null || closed || capturePending) return false;
        try
        {
            // root is copied to a local so the worker lambda does not read the window field.
            string root = this.root;
            await Task.Run(async () =>
            {
                GeminiSession session = RenderHistoryStore.ReadSession(root, id);
                string folder = GeminiSessionStore.Folder(root, session.Id);
                await PrewarmFilesAsync(Path.Combine(folder, Constants.SourceName),
                    GeminiSessionStore.ResultPath(root, session), Path.Combine(folder, GeminiSessionStore.FidelityVariantFile));
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or InvalidOperationException or JsonException) { }
        // The window may have closed during the await, in which case nothing is opened.
        return !closed && OpenHistorySession(id, preferLinkedAngle);
    }

    /// <summary>
    /// A drop without file paths yields an empty array. Otherwise only existing image files are
    /// kept, at most the first 20.
    /// </summary>
    private static string[] DroppedImages(DragEventArgs e)
        => (e.Data.GetData(DataFormats.FileDrop) as string[] ?? [])
            .Where(file => File.Exists(file) && HistoryImport.IsImage(file)).Take(20).ToArray();

    private void OnRecentFileDragOver(object sender, DragEventArgs e)
    {
        // The copy effect and drop hint appear only when the window is open, no import is running,
        // and the drag carries at least one usable image.
        bool accepted = !closed && !importingFiles && DroppedImages(e).Length > 0;
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        RecentDropHint.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnRecentFileDragLeave(object sender, DragEventArgs e) => RecentDropHint.Visibility = Visibility.Collapsed;

    private async void OnRecentFileDrop(object sender, DragEventArgs e)
    {
        RecentDropHint.Visibility = Visibility.Collapsed;
        e.Handled = true;
        await ImportFilesAsync(DroppedImages(e));
    }

    private async void OnImportRecentFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = RenderText.ImportRecent, Multiselect = true, Filter = RenderText.ImportFileFilter };
        if (dialog.ShowDialog(this) != true) return;
        // The picker keeps the same limit of 20 images as a drop.
        await ImportFilesAsync([.. dialog.FileNames.Where(HistoryImport.IsImage).Take(20)]);
    }

    /// <summary>
    /// Requires a project reference and the matrix box to be checked. The opened angle's own flag
    /// decides, and with no angle opened the restored flag is used.
    /// </summary>
    private bool FullAnglePhoto => projectReference != null && UseMatrix.IsChecked == true
        && (openedLinkedScene?.UseApprovedPhoto ?? restoredFullAnglePhoto);
    private LinkedScenesStore LinkedStore => new(root, projectKey);

    /// <summary>
    /// Builds the configuration shared by all connected angles. If the prompt is just the angle
    /// prompt, only the source note is stored; otherwise the current finishes are merged with it.
    /// Per-image state (original hash, full-angle photo) is cleared, and an indeterminate material
    /// lock counts as locked.
    /// </summary>
    private LinkedConfiguration SharedSettings()
    {
        string photoPrompt = Prompt.Text == AnglePrompt ? RenderTerms.ConnectedSourceNote : AppliedFinishes.WithCurrent(Prompt.Text, RenderTerms.ConnectedSourceNote);
        return new(photoPrompt, Directions.Text, SelectedFormat.Id, SelectedScene,
            SessionSettings() with { OriginalHash = null, FullAnglePhoto = false }, LockProjectMaterials.IsChecked != false);
    }

    private string LinkedCameraNote => openedLinkedScene == null ? RenderTerms.ConnectedSourceNote : RenderTerms.CurrentAngleNote;

    private void ShareAppliedSpecifications()
    {
        // Sharing applies only while a linked angle is open.
        if (openedLinkedScene == null) return;
        try
        {
            // The specifications and tab are copied before the update, so the lambda stores a
            // fixed snapshot.
            string[] specs = selectedSpecs.ToArray();
            string tab = specificationTab;
            LinkedStore.Update(c => c with
            {
                Directions = Directions.Text,
                Scene = c.Scene with { Scene = SelectedScene.Scene },
                Render = c.Render with { Specifications = specs, SpecificationTab = tab }
            });
            Status.Text = RenderText.AppliedSpecificationsSharedAcrossConnectedAngles;
        }
        catch (Exception ex) when (IsLinkedError(ex)) { Status.Text = RenderText.AppliedSpecificationsNotShared(ex.Message); }
    }


    /// <summary>
    /// Unlink needs an opened angle, and linking or setting the original needs an opened angle that
    /// is not itself the original. For example, with no angle opened and no original chosen, the
    /// tooltip asks the user to choose a shared original.
    /// </summary>
    private void UpdateAngleControls()
    {
        LinkedScene? linked = openedLinkedScene;
        UseApprovedPhoto.IsEnabled = linked != null && projectReference != null;
        UseApprovedPhoto.IsChecked = FullAnglePhoto;
        LinkToOriginal.IsEnabled = SetOriginalAngle.IsEnabled = linked != null && !linked.IsOriginal;
        UnlinkAngle.IsEnabled = linked != null;
        LinkToOriginal.IsChecked = angleOriginal != null;
        LinkToOriginal.ToolTip = linked?.IsOriginal == true ? RenderTerms.CurrentImageIsOriginal
            : linked == null ? angleOriginal == null ? RenderTerms.ChooseSharedOriginal : RenderTerms.AddCurrentAngle
            : RenderTerms.ConnectAngleToOriginal;
    }

    private void SelectOpenedAngle()
    {
        // The flag is raised only while the selection is set from code; finally clears it even if
        // scrolling throws.
        updatingAngleTabs = true;
        try
        {
            LinkedSceneList.SelectedItem = openedLinkedScene;
            if (openedLinkedScene != null) LinkedSceneList.ScrollIntoView(openedLinkedScene);
        }
        finally { updatingAngleTabs = false; }
        UpdateAngleControls();
        UpdatePhotoSequence();
    }

    private void LeaveLinkedAngle()
    {
        openedLinkedScene = null;
        // The generate lock is refreshed at background priority, after the current UI work has
        // run.
        Dispatcher.BeginInvoke(new Action(UpdateGenerateLock), System.Windows.Threading.DispatcherPriority.Background);
        restoredFullAnglePhoto = false;
        angleOriginal = null;
        RefreshPhotoVersions();
        SelectOpenedAngle();
    }

    /// <summary>
    /// The opened angle is looked up again by Number in the fresh list and becomes null if it is
    /// gone. angleOriginal survives only while that angle still uses the original.
    /// </summary>
    private void RefreshLinkedScenes()
    {
        var scenes = LinkedStore.List();
        updatingAngleTabs = true;
        try
        {
            if (openedLinkedScene != null)
            {
                LinkedScene previous = openedLinkedScene;
                openedLinkedScene = scenes.FirstOrDefault(s => s.Number == previous.Number);
                if (openedLinkedScene?.UsesOriginal != true) angleOriginal = null;
            }
            LinkedSceneList.ItemsSource = scenes;
        }
        finally { updatingAngleTabs = false; }
        SelectOpenedAngle();
        LinkedActions.IsEnabled = scenes.Count > 0;
    }

    private void LoadLinkedScenes()
    {
        // The angle is left before loading, so a failed load leaves no stale angle open.
        LeaveLinkedAngle();
        try { RefreshLinkedScenes(); }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            LinkedSceneList.ItemsSource = null;
            LinkedActions.IsEnabled = false;
            Status.Text = RenderText.ConnectedAnglesNotLoaded(ex.Message);
        }
    }

    private void OnAngleMenu(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu next to it on a normal click.
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void OnApprovedPhotoToggle(object sender, RoutedEventArgs e)
    {
        // Without a project reference there is no approved photo to use, so the toggle is reverted
        // and nothing is stored.
        if (openedLinkedScene == null || cancellation != null || capturePending) return;
        LinkedScene scene = openedLinkedScene;
        if (projectReference == null)
        {
            UseMatrix.IsChecked = false;
            UpdateAngleControls();
            return;
        }
        try
        {
            // The new state comes from the menu item when it raised the event, otherwise from the
            // matrix checkbox.
            bool enabled = sender is MenuItem item ? item.IsChecked : UseMatrix.IsChecked == true;
            LinkedStore.SetPhotoEnabled(scene, enabled);
            openedLinkedScene = scene with { UseApprovedPhoto = enabled };
            ApplyAnglePhotoMode(openedLinkedScene);
            RefreshLinkedScenes();
            Status.Text = enabled ? RenderTerms.AngleChanged : RenderTerms.AngleTracked;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            // On failure the controls are reapplied from the last known scene, undoing the toggle
            // on screen.
            ApplyAnglePhotoMode(openedLinkedScene ?? scene);
            Status.Text = ex.Message;
        }
    }

    private void ApplyAnglePhotoMode(LinkedScene scene)
    {
        bool enabled = scene.UseApprovedPhoto && projectReference != null;
        UseMatrix.IsChecked = enabled;
        // ProjectMode is 0 when the photo mode is off, 2 when the reference's source hash equals
        // the angle's hash, and 1 for any other angle. For example, an angle captured from the
        // reference's own source gets 2.
        ProjectMode.SelectedIndex = !enabled ? 0 : projectReference!.SourceSha256 == scene.Hash ? 2 : 1;
        UpdateAngleControls();
    }

    private void OnLinkToOriginal(object sender, RoutedEventArgs e)
    {
        if (closed || cancellation != null || capturePending || openedLinkedScene == null) return;
        try
        {
            // SetLink returns the shared original now in use, or null when the connection was
            // removed, and the status message is chosen from that result.
            angleOriginal = LinkedStore.SetLink(openedLinkedScene, LinkToOriginal.IsChecked == true);
            RefreshLinkedScenes();
            Status.Text = angleOriginal == null ? RenderText.ConnectionRemoved : RenderText.ConnectedSharedOriginal;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            // Resyncs the checkbox with the stored state after a failed change.
            UpdateAngleControls();
            Status.Text = ex.Message;
        }
    }

    private void OnSetOriginalAngle(object sender, RoutedEventArgs e)
    {
        if (closed || cancellation != null || capturePending || openedLinkedScene == null) return;
        try
        {
            LinkedStore.SetOriginal(openedLinkedScene);
            angleOriginal = null;
            RefreshLinkedScenes();
            Status.Text = RenderText.SelectedAsSharedOriginal;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            Status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Expected errors plus a missing native library or entry point are treated as recoverable
    /// linked-angle failures.
    /// </summary>
    private static bool IsLinkedError(Exception ex) => IsExpected(ex) || ex is DllNotFoundException or EntryPointNotFoundException;

    /// <summary>
    /// Only one action runs at a time, because a non-null cancellation blocks new calls. finally
    /// clears it and re-enables the UI unless the window has closed; the token source is disposed
    /// afterwards.
    /// </summary>
    private async Task LinkedAction(Func<CancellationToken, Task> action)
    {
        if (closed || cancellation != null || capturePending) return;
        using var job = new CancellationTokenSource();
        cancellation = job;
        SetBusy(true);
        try { await action(job.Token); }
        catch (OperationCanceledException) { if (!closed) Status.Text = RenderText.CreationCancelled; }
        catch (Exception ex) when (IsLinkedError(ex)) { if (!closed) Status.Text = ex.Message; }
        finally { cancellation = null; if (!closed) SetBusy(false); }
    }

    private async void OnLinkDisplayed(object sender, RoutedEventArgs e)
    {
        await LinkedAction(async token =>
        {
            // Settings, view and source are read before the first await, so the stored angle
            // matches what was on screen when the user clicked.
            LinkedConfiguration settings = SharedSettings();
            string linkedView = view;
            byte[] linkedSource = source;
            LinkedCapture capture = new(linkedView, linkedSource, await ReadFinishes(token));
            // A cancel during the finishes read stops here, before anything is written to the
            // store.
            token.ThrowIfCancellationRequested();
            (LinkedScene scene, bool created) = LinkedStore.Add(capture, settings);
            RefreshLinkedScenes();
            string placement = ActivateLinkedScene(scene, capture, savedAnglePreview || restoredFinishes != null);
            // A created scene gets the added-angle message, a re-linked one the saved-angle message.
            Status.Text = (created ? RenderText.AddedConnectedAngle(scene.Label) : RenderText.SavedConnectedAngle(scene.Label)) + placement;
        });
    }

    private async void OnLinkActive(object sender, RoutedEventArgs e) => await LinkActiveAngle();

    private Task LinkActiveAngle() => LinkedAction(async token =>
    {
        // Fails at once when no Revit connection exists; LinkedAction reports the message.
        IRenderViewBridge bridge = revitBridge ?? throw new InvalidOperationException(RenderCategory.NotConnected(RenderCategory.Ia));
        LinkedConfiguration settings = SharedSettings();
        RevitCaptureResult shot = await bridge.RequestAsync(SelectedFormat, fullResolution: true, fullAngle: true, choosePerspective: false);
        // The flag is set right after the capture, even if a cancel follows.
        savedAnglePreview = true;
        token.ThrowIfCancellationRequested();
        // The user may have switched to another project's view during the capture; that result is
        // rejected.
        if (shot.ProjectKey != projectKey) throw new IOException(RenderText.ActiveViewChangedBeforeLinking);
        string finishes = await bridge.ReadFinishesAsync(root, projectKey, shot.ViewName);
        token.ThrowIfCancellationRequested();
        var capture = new LinkedCapture(shot.ViewName, shot.Image, finishes);
        (LinkedScene scene, bool created) = LinkedStore.Add(capture, settings);
        // With "link next view" checked, the new angle immediately uses the approved photo, and
        // the shared matrix points at the current reference.
        if (LinkNextView.IsChecked && projectReference != null)
        {
            LinkedStore.SetPhotoEnabled(scene, true);
            string matrixId = projectReference.ReferenceId;
            LinkedStore.Update(c => c with { Render = c.Render with { MatrixId = matrixId } });
        }
        RefreshLinkedScenes();
        string placement = ActivateLinkedScene(scene, capture, false);
        Status.Text = (created ? RenderText.AddedCurrentConnectedAngle(scene.Label) : RenderText.UpdatedCurrentConnectedAngle(scene.Label)) + placement;
    });

    private async void OnLinkFromHistory(object sender, RoutedEventArgs e)
    {
        await LinkedAction(async token =>
        {
            // History is reconciled on a worker thread before the gallery opens; the window may
            // close during that wait.
            await Task.Run(() => RenderHistoryStore.Reconcile(root), token);
            token.ThrowIfCancellationRequested();
            if (closed) return;
            var dialog = new RenderGalleryWindow(root, projectKey, limitToProject: true) { Owner = this };
            // The dialog receives the window's implicit Button style.
            dialog.Resources[typeof(Button)] = FindResource(typeof(Button));
            if (dialog.ShowDialog() != true || dialog.SelectedSessionId is not { } id) return;
            GeminiSession session = RenderHistoryStore.ReadSession(root, id);
            // The chosen session must belong to the open project, using the same key fallback as
            // deletion.
            if ((session.ProjectKey ?? GeminiProjectStore.KeyFromModel(RenderTerms.ResultFile, session.ProjectName, RenderTerms.FinishesFile)) != projectKey)
                throw new IOException(RenderTerms.ImageFromAnotherProject);
            string linkedFolder = GeminiSessionStore.Folder(root, id);
            byte[] linkedSource = File.ReadAllBytes(Path.Combine(linkedFolder, Constants.SourceName));
            // The source file on disk must still match its recorded hash; otherwise the link is
            // refused.
            if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(linkedSource)) != session.SourceSha256)
                throw new IOException(RenderTerms.SavedImageHasChanged);
            AnglePhoto photo = ReadSessionPhoto(session) ?? throw new IOException(RenderTerms.ActiveImageMissing);
            var capture = new LinkedCapture(session.ViewName, linkedSource, AppliedFinishes.FromSavedPrompt(session.Prompt));
            LinkedScene scene = LinkedStore.Add(capture, SharedSettings()).Item1;
            RefreshLinkedScenes();
            ActivateLinkedScene(scene, capture, true, photo);
            Comparison.ViewMode = ImageViewMode.Photo;
            Status.Text = scene.Label + RenderTerms.ActiveImageFromHistory + photo.Warning;
        });
    }
}
