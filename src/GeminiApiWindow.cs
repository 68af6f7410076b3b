/*
 * Runs the chat, crop, drawer, approved-folder and timing parts of the render window, and
 * implements the IFloorPlanHost members that the floor-plan tools read. A chat send packs the
 * prompt box, the specifications and the earlier turns into one request. A reply can offer a photo
 * adjustment and a prompt proposal; each is applied later by its own button, and only while the
 * photo it was made for is still current. Settings drawers save pending area edits before they
 * close or switch. Timing starts before a request and ends after it, and each completed run is
 * recorded so later estimates can use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow : IFloorPlanHost
{
    /// <summary>The capped context Gemini receives when editing the front photo or chatting,
    /// so it understands nothing renders yet and can fill the prompt box knowledgeably.</summary>
    private string ChatContext(byte[] target)
    {
        var sb = new StringBuilder("Context: the user is refining a prompt on a PHOTO");
        sb.Append(" from the project \"").Append(project).Append("\", view \"").Append(view).Append('\n');
        // A non-null target means a render result exists and is the image being discussed; null
        // means only the raw capture exists, so the model is told the image is still unaltered.
        sb.Append("Image state: ").Append(target != null ? "Their current work is the photo last SENT to this chat — earlier assistant-suggested edits are part of it, and their swatches are the LATEST, authoritative version of that material in the image."
                                 : "A render has not been generated yet; nothing in the image has been altered. " + HostApp.Name + " sends Gemini the Revit 3D viewport gamma-normalized to sRGB fed to an sRGB image model — Gemini cannot see that render, and its finish swatches are samples of the user's plan material assignments on surfaces Gemini cannot see (Revit material color is often the lighter base color, so a dark swatch can be normal), not the image output. Answer from the current photo and the outputs, never from the unseen render.").Append('\n');
        var d = Directions.Text.Trim();
        // Specifications over 2000 characters are cut by Cap, and an empty box is reported as
        // "(none)" rather than sent as an empty string.
        sb.Append("Current Interior/Exterior specifications: ").Append(d.Length == 0 ? "(none)" : Cap(d, 2000)).Append('\n');
        var p = Prompt.Text.Trim();
        // Three cases: an empty box asks the model to fill it, an oversized prompt is capped at
        // ChatPromptLimit with an ellipsis, and anything else is sent whole.
        if (p.Length == 0) sb.Append("The prompt field is currently empty; if the user asks for a prompt, fill that same box.");
        else if (p.Length > ChatPromptLimit)
            sb.Append("The photo editor is using an independent prompt box containing this prompt. Its contents were supplied in a transient request and are not saved with the session: ").Append(Cap(p, ChatPromptLimit));
        else sb.Append("The user's current prompt box contains (their latest version is authoritative): ").Append(p).Append(".");
        return sb.ToString();
    }

    private static string Cap(string value, int length)
    {
        // With length 2000, a 2005-character value becomes its first 2000 characters plus "…"
        // (2001 in all), and a value of exactly 2000 is returned unchanged.
        return value.Length <= length ? value : value.Substring(0, length) + "…";
    }

    /// <summary>Applies, or toggles back from, a Gemini prompt proposal. Sent chat pictures
    /// remain context only; no image is composited into the prompt box.</summary>
    private void ApplyChatPromptEdit(object sender, RoutedEventArgs e)
    {
        if (chatPromptProposal == null) return;
        // promptBeforeChat is the toggle state: non-null means the proposal is applied and holds
        // the text to put back, so a second click undoes the first.
        if (promptBeforeChat != null)
        {
            Prompt.Text = promptBeforeChat;
            promptBeforeChat = null;
            ApplyChatPrompt.Content = "Apply prompt";
            Status.Text = "Restored the prompt you had before Gemini's change.";
        }
        else
        {
            promptBeforeChat = Prompt.Text;
            Prompt.Text = chatPromptProposal;
            ApplyChatPrompt.Content = "Undo prompt";
            Status.Text = "Applied Gemini's suggested edits to the prompt box — review them and add any other detail you need.";
        }
    }

    private void TrimChatHistory()
    {
        if (chatHistory.Length <= ChatHistoryLimit) return;
        // Keep whole turns: drop the oldest lines rather than cutting mid-answer.
        chatHistory.Remove(0, chatHistory.Length - ChatHistoryLimit);
        var kept = chatHistory.ToString();
        // After the front is dropped, the text up to its first newline is a partial line, so it is
        // cut as well; the result can be a little shorter than the limit. With no newline at all,
        // the text is kept as it is.
        var cut = kept.IndexOf("\n", StringComparison.Ordinal);
        chatHistory.Clear();
        chatHistory.Append(cut >= 0 ? kept.Substring(cut + 1) : kept);
    }

    private async void SendChatMessage(object sender, RoutedEventArgs e)
    {
        // A non-null cancellation means another request is still running, so a second send is
        // ignored instead of overlapping it.
        if (cancellation != null || closed || capturePending) return;
        var message = ChatInput.Text.Trim();
        // Photos alone are enough to send; only a message with no text and no draft photos is
        // refused.
        if (message.Length == 0 && draftPhotos.Count == 0) { ChatInput.Focus(); return; }
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = "Add your Gemini API key to use Gemini Chat."; return; }
        // The model receives every photo sent so far in this conversation plus the new drafts,
        // while attached holds only the new ones for the bubble and the history.
        var all = sentPhotos.Concat(draftPhotos).ToArray();
        var attached = draftPhotos.ToArray();
        // result is taken before the await so the code can later tell whether the photo was
        // replaced while the request ran.
        var target = result;
        // The request times out after two minutes, and the outer finally disposes the source
        // however the method exits.
        var capture = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
        cancellation = capture;
        SetBusy(true);
        InvalidateProposal();
        Status.Text = "Sending Gemini Chat request…";
        var userBubble = AddBubble(message.Length > 0 ? message : "(photo context)", true, attached);
        var waiting = AddBubble("Thinking…", false, null);
        ChatInput.Clear();
        var delivered = false;
        try
        {
            // Without a render the scene is built from the original capture.
            var scene = ChatScene(target ?? source);
            var reply = await GeminiAdjustmentChat.Ask(key, scene, chatHistory.ToString(),
                message, ChatContext(target), all, capture.Token);
            // Returning here still runs the finally with delivered false, so the bubbles are
            // removed and the typed text comes back.
            if (closed || capture.IsCancellationRequested) return;
            var text = reply.Message;
            if (!string.IsNullOrWhiteSpace(reply.Adjustment)) text += "\n→ " + reply.Adjustment;
            if (!string.IsNullOrWhiteSpace(reply.Prompt)) text += "\n✎ Updated the prompt box.";
            SetBubbleText(waiting, text);
            ChatScroll.ScrollToEnd();
            // Record the finished exchange: the next turn rebuilds the context from Prompt
            // and Directions, so without this they cannot see what was just suggested.
            chatHistory.AppendLine("User: " + string.Join(" ", attached.Select(p => $"(photo #{p.Number})")) + " " + message);
            chatHistory.AppendLine("You: " + text);
            TrimChatHistory();
            // Drafts become sent photos only after a delivered reply; on failure they stay drafts
            // and go out again with the next send.
            sentPhotos.AddRange(attached);
            draftPhotos.Clear();
            DraftPhotos.Children.Clear();
            delivered = true;
            // An adjustment is offered only when a render existed and is still the same object as
            // result, so an edit is never aimed at a photo that changed mid-request.
            if (!string.IsNullOrWhiteSpace(reply.Adjustment)
                && target != null && result == target)
            {
                chatProposal = reply; proposedPhoto = target;
                ApplyChat.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrWhiteSpace(reply.Prompt))
            {
                chatPromptProposal = reply.Prompt.Trim();
                ApplyChatPrompt.Visibility = Visibility.Visible;
            }
            Status.Text = "Gemini Chat response ready.";
        }
        catch (OperationCanceledException) { if (!closed) Status.Text = "Canceled by the user."; }
        catch (Exception ex) when (IsExpected(ex) || ex is HttpRequestException)
        { if (!closed) Status.Text = "Gemini Chat failed: " + ex.Message; }
        finally
        {
            // Clearing this re-enables sending and the other handlers that check for a running
            // request.
            cancellation = null;
            if (!closed)
            {
                // A failed, canceled or superseded request hands its text back instead of
                // losing it, just as it already did for the pictures.
                if (!delivered)
                {
                    ChatMessages.Children.Remove(userBubble);
                    ChatMessages.Children.Remove(waiting);
                    ChatInput.Text = message;
                    ChatInput.CaretIndex = ChatInput.Text.Length;
                }
                SetBusy(false);
                ChatInput.Focus();
            }
        }
        }
        finally { capture.Dispose(); }
    }

    private void ApplyChatEdit(object sender, RoutedEventArgs e)
    {
        if (chatProposal == null) return;
        // The comparison is by reference: any new render or capture since the reply makes the
        // proposal stale.
        if (proposedPhoto != result)
        {
            InvalidateProposal();
            Status.Text = "The photo changed before it could be edited. Ask again.";
            return;
        }
        // Only the pictures this proposal actually cites.
        var userPhotos = sentPhotos.Where(photo => chatProposal.References.Contains(photo.Number)).ToArray();
        ApplyLocalEdit(chatProposal.Adjustment, userPhotos);
    }

    private void OnManualCrop(object sender, RoutedEventArgs e)
    {
        if (cancellation != null || capturePending || closed) return;
        try
        {
            // The remembered original counts only while source is still the image the last crop
            // produced; any other change to source discards it.
            if (source != manualCropApplied) manualCropOriginal = null;
            // Each crop starts from the uncropped original, so cropping twice picks a new frame
            // instead of cropping the crop.
            var baseBytes = manualCropOriginal ?? source;
            var image = LoadImage(baseBytes);
            var chosen = ManualCaptureCrop.Pick(this, image);
            if (!chosen.HasValue) return;
            var cropped = LocalPhotoEdit.Encode(new CroppedBitmap(image, chosen.Value));
            // The original is stored before applying, and the applied image is read back after it,
            // because ApplyManualCapture is what changes source.
            manualCropOriginal = baseBytes;
            ApplyManualCapture(cropped);
            manualCropApplied = source;
        }
        catch (Exception exception) when (IsExpected(exception)) { Status.Text = "Manual crop failed: " + exception.Message; }
    }

    private void OnRestoreManualCrop(object sender, RoutedEventArgs e)
    {
        if (cancellation != null || capturePending || closed) return;
        // A restore needs both a remembered original and an unchanged source since the crop.
        if (manualCropOriginal == null || source != manualCropApplied)
        {
            Status.Text = "There is no manual crop to restore.";
            return;
        }
        ApplyManualCapture(manualCropOriginal);
        manualCropOriginal = null;
        manualCropApplied = null;
        Status.Text = "Restored the original capture.";
    }

    private void ApplyManualCapture(byte[] bytes)
    {
        // An opened linked angle is saved in the linked store as a new angle; otherwise the crop
        // replaces the standalone source in memory.
        var row = openedLinkedScene;
        if (row != null)
        {
            try
            {
                var store = LinkedStore;
                // The approval of the old angle is read before the replacement is added, so it can
                // be copied onto the new row.
                var approved = ReadApprovedAngle(ApprovedAnglePath(row));
                // The corrected frame is stored as a new angle; an approval of the old
                // angle carries over to it.
                var current = store.Read(row);
                var corrected = new LinkedCapture(current.View, bytes, current.Finishes);
                // Item1 of the tuple that Add returns is the new row, used for both the approval
                // path and activation.
                var replacement = store.Add(corrected, SharedSettings()).Item1;
                if (approved != null) GeminiSessionStore.WriteJson(ApprovedAnglePath(replacement), approved);
                RememberUnsavedPhoto();
                RefreshLinkedScenes();
                ActivateLinkedScene(replacement, corrected, true, null);
                // Keep reviewing the source frame; do not jump back to an old render on this angle.
                Comparison.ViewMode = ImageViewMode.Original;
                Comparison.Position = 50;
                UpdateLiveCaptureButtons();
                Status.Text = "Replaced this angle with the crop. Approve it, then send it.";
            }
            catch (Exception exception) when (IsLinkedError(exception))
            {
                Status.Text = "Could not save the crop over this angle: " + exception.Message;
            }
        }
        else
        {
            RememberUnsavedPhoto();
            LeaveLinkedAngle();
            // The standalone branch resets everything tied to the old frame: the shown render, the
            // format (back to the first), the pending suggestion and the analysis text.
            source = bytes;
            ShowPhoto(null);
            Comparison.BeforeSource = LoadImage(bytes);
            Comparison.ViewMode = ImageViewMode.Original;
            Comparison.Position = 50;
            SetFormatSelection(RenderFormats.All[0]);
            pendingSuggestion = null;
            ApplySuggestion.IsEnabled = false;
            ViewAnalysis.IsEnabled = false;
            AnalysisState.Text = "Landscape crop"; AnalysisSummary.Text = "";
            Placeholder.Visibility = Visibility.Collapsed;
            UpdateFormatPresentation();
            UpdateLiveCaptureButtons();
            Status.Text = "Replaced the source image. Choose a format and generate a render.";
        }
    }

    // ------------------------------------------------------------- work window
    // The layout is designed at 1080×740; a smaller viewport scales the whole design
    // down as one unit instead of reflowing it.
    private void OnViewportChanged(object sender, SizeChangedEventArgs e)
    {
        if (MainShell == null || e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
        const double designWidth = 1080, designHeight = 740;
        // Example: a 540×740 viewport gives min(0.5, 1) = 0.5; a viewport larger than the design
        // gives 1, so the layout is never scaled up.
        var scale = Math.Min(1, Math.Min(e.NewSize.Width / designWidth, e.NewSize.Height / designHeight));
        MainShell.LayoutTransform = scale == 1 ? Transform.Identity : new ScaleTransform(scale, scale);
    }
    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => PositionStudioDrawer();

    // ------- Studio drawers
    // Settings drawers open over the image; each keeps its sidebar row as the active origin.
    private void OnDrawerCategory(object sender, RoutedEventArgs e)
    {
        // The category button carries its target page in CommandParameter; other senders are
        // ignored.
        if (sender is Button category && category.CommandParameter is FrameworkElement page)
            ShowDrawer(page, category);
    }

    /// <summary>Opens a settings drawer; when animation is enabled the panel slides and
    /// fades in. Switching from another open drawer closes that one first.</summary>
    private void ShowDrawer(FrameworkElement page, Button launcher = null)
    {
        // A close fade still running is finished at once so its completion cannot hide the drawer
        // being opened.
        if (drawerClosing) HideDrawer();
        if (activePage == page) return;
        // Switching from another drawer first saves its area edits; if that save fails the current
        // drawer stays open and the new one is not shown.
        if (activePage != null && !FinishDrawer()) return;
        if (launcher != null) Tap(launcher);
        SidebarToggle.IsChecked = true;
        drawerLauncher = launcher;
        activePage = page;
        // The detail page keeps its own scroll viewer; every other settings page sits in
        // the one shared drawer.
        DrawerScroll.Visibility = page == DetailPage ? Visibility.Collapsed : Visibility.Visible;
        page.Visibility = Visibility.Visible;
        DrawerTitle.Text = (page.Tag as string ?? "Settings").ToUpperInvariant();
        // Interior and exterior pages get a fresh editor opened on the Lighting category each time
        // they are shown.
        if (page == InteriorPage || page == ExteriorPage)
            CreateAreaEditor(page == InteriorPage ? SpecArea.Interior : SpecArea.Exterior, "Lighting");
        SetDrawerSpace(true);
        DrawerOverlay.Visibility = Visibility.Visible;
        PositionStudioDrawer();
        DrawerScroll.ScrollToTop();
        DrawerClose.Focus();
        // The panel slides in from 12 px to 0 and fades from 0.8 to 1 over 150 ms, only when
        // system client-area animation is on.
        if (System.Windows.SystemParameters.ClientAreaAnimation)
        {
            DrawerOffset.BeginAnimation(TranslateTransform.XProperty, Ease(12, 0, 150));
            DrawerSurface.BeginAnimation(OpacityProperty, Ease(0.8, 1, 150));
        }
    }

    // One specification editor per area; the category opens on demand.
    private void CreateAreaEditor(SpecArea area, string category, bool lighting = false)
    {
        // Stopping the timer first keeps a save scheduled by the previous editor from firing
        // against the new one.
        studioSaveTimer.Stop();
        areaEditor = new AreaSpecifications(area, SpecChoices, selectedSpecs, Directions.Text);
        areaEditor.ShowCategory(category);
        // Each change restarts the timer, so a burst of edits schedules a single save after the
        // last one.
        areaEditor.Changed += () => { studioSaveTimer.Stop(); studioSaveTimer.Start(); };
        // synchronizingStudio is raised only while the scope selector is set by code, so its
        // handlers can tell this apart from a user choice.
        if (lighting) { synchronizingStudio = true; LightingScope.SelectedIndex = area == SpecArea.Interior ? 0 : 1; synchronizingStudio = false; LightingFields.Content = areaEditor; }
        else AreaHost.Content = areaEditor;
        AreaActions.Visibility = Visibility.Collapsed;
    }

    private bool ApplyArea()
    {
        studioSaveTimer.Stop();
        // Nothing to save counts as success; false comes only from a failed SaveProjectSpecs,
        // which keeps the drawer open.
        if (areaEditor == null || !areaEditor.HasChanges) return true;
        var notes = areaEditor.NotesFor(Directions.Text);
        if (!SaveProjectSpecs(areaEditor.Values, notes, SelectedScene.Scene,
            areaEditor.Area == SpecArea.Interior ? "Interior and lighting" : "Exterior and lighting")) return false;
        // Directions and the accepted state change only after the save succeeded, so a failed save
        // leaves the editor's changes pending.
        Directions.Text = notes; areaEditor.AcceptChanges(); ShareAppliedSpecifications(); UpdateStudioScene();
        return true;
    }

    private bool FinishDrawer(bool animate = false)
    {
        // A second animated close while one is already fading is refused.
        if (drawerClosing && animate) return false;
        if (!ApplyArea()) return false;
        DismissDrawer(animate);
        return true;
    }

    // Instant close: used when switching straight to another drawer. A second fade on
    // top of the panel slide would just blink.
    private void DismissDrawer(bool animate = false)
    {
        if (activePage == null) return;
        studioSaveTimer.Stop();
        // Without animation, or with system animation off, the drawer hides at once.
        if (!animate || !System.Windows.SystemParameters.ClientAreaAnimation)
        { HideDrawer(); return; }
        if (drawerClosing) return;
        drawerClosing = true;
        DrawerSurface.IsEnabled = false;
        var close = Ease(DrawerSurface.Opacity, 0, 100);
        // The check matters because a HideDrawer from a newer ShowDrawer clears drawerClosing, and
        // the stale fade must not then hide that drawer.
        close.Completed += (_, _) => { if (drawerClosing) HideDrawer(); };
        DrawerSurface.BeginAnimation(OpacityProperty, close);
    }

    private void HideDrawer()
    {
        studioSaveTimer.Stop();
        drawerClosing = false;
        DrawerSurface.IsEnabled = true;
        // Passing null removes the running animations so opacity and offset go back to their base
        // values.
        DrawerSurface.BeginAnimation(OpacityProperty, null);
        DrawerOffset.BeginAnimation(TranslateTransform.XProperty, null);
        if (activePage != null) activePage.Visibility = Visibility.Collapsed;
        SetDrawerSpace(false);
        activePage = null;
        areaEditor = null;
        LightingFields.Content = null; AreaHost.Content = null; AreaActions.Visibility = Visibility.Collapsed;
        DrawerOverlay.Visibility = Visibility.Collapsed;
        // Only return focus to a launcher that is visible and enabled.
        if (drawerLauncher?.IsVisible == true && drawerLauncher.IsEnabled) drawerLauncher.Focus();
        drawerLauncher = null;
    }

    private void OnApplyArea(object sender, RoutedEventArgs e) { if (ApplyArea()) DismissDrawer(true); }
    private void OnCancelArea(object sender, RoutedEventArgs e) { FinishDrawer(true); }
    private void OnCloseDrawer(object sender, RoutedEventArgs e) { FinishDrawer(true); }

    private void OnDrawerBackdrop(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps it from reaching the image under the backdrop.
        e.Handled = true;
        FinishDrawer(true);
    }

    // Escape is the keyboard equivalent of selecting outside the dark card, unless a
    // combo box owns the key.
    private void OnDrawerKeyDown(object sender, KeyEventArgs e)
    {
        // Escape only matters while a drawer is open.
        if (activePage == null || e.Key != Key.Escape) return;
        if ((Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true ||
            Keyboard.FocusedElement is ComboBoxItem) return;
        e.Handled = true; FinishDrawer(true);
    }

    // Opens the API drawer and focuses the key.
    private void RevealApiSettings()
    {
        ShowDrawer(ApiPage);
        // ShowDrawer can refuse when the current drawer's save fails, so focus moves only if the
        // API page really opened.
        if (activePage == ApiPage) ApiKey.Focus();
    }

    // ----------------------------------------------------------------- favorites
    // A thumbnail and count for the approved folder.
    private void PaintApprovedFolder(int count, BitmapImage cover)
    {
        ApprovedCover.Source = cover;
        // Example: 1 gives "1 image", 3 gives "3 images", and 0 shows the drop hint instead.
        ApprovedCount.Text = count == 0 ? "Move images here" : count + (count == 1 ? " image" : " images");
    }

    // A recent card dragged onto the folder tile is added to the approved folder and
    // stays in History. The drag only starts after 8 px of travel, never on a click.
    private void OnRecentCardMouseDown(object sender, MouseButtonEventArgs e)
        => recentDragStart = e.GetPosition(this);

    private void OnRecentCardMouseMove(object sender, MouseEventArgs e)
    {
        // A drag needs a start point from mouse-down, the left button still held, and a card whose
        // Tag is the history file id.
        if (recentDragStart is not Point origin || e.LeftButton != MouseButtonState.Pressed
            || sender is not FrameworkElement card || card.Tag is not string file) return;
        var position = e.GetPosition(this);
        // Moving less than 8 px on both axes keeps it a click; 10 px to the right starts the drag.
        if (Math.Abs(position.X - origin.X) < 8 && Math.Abs(position.Y - origin.Y) < 8) return;
        // Clearing the start point means one press begins at most one drag.
        recentDragStart = null; card.Opacity = 0.5;
        // DoDragDrop returns only when the drag ends, so the finally puts the card's opacity back
        // after a drop or a cancel.
        try { DragDrop.DoDragDrop(card, new DataObject("ApprovedHistoryFile", file), DragDropEffects.Move); }
        finally { card.Opacity = 1; }
    }

    private void OnFavoriteDragOver(object sender, DragEventArgs e)
    {
        // Only the window's own history-file format is accepted; files or text dragged in from
        // outside show no drop effect.
        e.Effects = e.Data.GetDataPresent("ApprovedHistoryFile") ? DragDropEffects.Move : DragDropEffects.None;
        if (sender is Border target && e.Effects != DragDropEffects.None)
        { target.BorderThickness = new Thickness(2); target.BorderBrush = new SolidColorBrush(Color.FromRgb(47, 111, 222)); }
        e.Handled = true;
    }

    private void OnFavoriteDragLeave(object sender, DragEventArgs e)
    {
        // The border goes back to the theme's CardBorder resource, not a fixed color.
        if (sender is Border target) { target.BorderThickness = new Thickness(1); target.SetResourceReference(Border.BorderBrushProperty, "CardBorder"); }
    }

    private void OnApprovedFolderDrop(object sender, DragEventArgs e)
    {
        // Dropping ends the hover too, so the highlight is reset first.
        OnFavoriteDragLeave(sender, e);
        if (e.Data.GetData("ApprovedHistoryFile") is string file) SetFavorite(file, true);
    }

    private void OnToggleFavorite(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menu && menu.Tag is string file) SetFavorite(file, true);
    }


    // Opens the approved folder as a modal window; a chosen card opens as a saved
    // session and closes the drawer.
    private async void OnOpenApproved(object sender, MouseButtonEventArgs e)
    {
        if (closed) return;
        // The project key is read before the await so the load uses the project open at the time
        // of the click.
        var key = projectKey;
        List<RenderHistoryCard> approved;
        // Favorites are read on a worker thread; a read or parse failure is reported and nothing
        // opens.
        try { approved = await Task.Run(() => RenderHistoryCard.LoadFavorites(root, key, FavoritesStore.Load(root, key))); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { Status.Text = "Could not open approved drawings: " + exception.Message; return; }
        // The window may have closed during the load.
        if (closed) return;
        // The folder window's remove action calls SetFavorite with false, which drops the entry
        // from approved drawings but leaves History unchanged.
        var window = new ApprovedFolderWindow(root, project, approved, id => SetFavorite(id, false)) { Owner = this };
        var chosen = window.ShowDialog() == true ? window.SelectedSessionId : null;
        // The drawer is dismissed only if the chosen session actually opened.
        if (chosen != null && await OpenHistorySessionSmoothAsync(chosen, true)) DismissDrawer();
    }

    private bool SetFavorite(string id, bool favorite)
    {
        if (closed) return false;
        try
        {
            // The status changes only when the store reports a change; History is refreshed either
            // way, and true is returned even if nothing changed.
            if (favorite ? FavoritesStore.Add(root, projectKey, id) : FavoritesStore.Remove(root, projectKey, id))
                Status.Text = favorite ? "Moved its eight images into the folder." : "Removed it from approved drawings; History is unchanged.";
            RefreshHistoryAsync(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status.Text = "Could not update approved drawings: " + exception.Message; return false; }
    }





    // --------------------------------------------------------- settings drawer

    private void RefreshEstimates()
    {
        // The estimate boxes and selections can still be null while the window is being set up, so
        // the refresh waits until all of them exist.
        if (root == null || AnalysisEstimate == null || RenderEstimate == null
            || Model?.SelectedItem == null || Resolution?.SelectedItem == null) return;
        AnalysisEstimate.Text = TimingProfile.ForAnalysis(SelectedAnalysisDepth).Estimate(root).Preview;
        RenderEstimate.Text = TimingProfile.ForImage(SelectedModel, SelectedSize).Estimate(root).Preview;
        Generate.ToolTip = "Estimated time after sending the request: " + RenderEstimate.Text;
        CompactGenerate.ToolTip = Generate.ToolTip;
    }

    private void StartTiming(TimingProfile profile)
    {
        // The estimate is fixed when timing starts, so the running text compares elapsed time with
        // that one estimate.
        measuredProfile = profile; currentEstimate = profile.Estimate(root);
        operationClock.Restart(); TimingText.Visibility = Visibility.Visible;
        // Calling the tick handler once shows the text at once instead of after the first timer
        // interval.
        UpdateElapsed(this, EventArgs.Empty); timingTimer.Start();
    }

    private void UpdateElapsed(object sender, EventArgs args)
    { if (currentEstimate != null) TimingText.Text = currentEstimate.During(operationClock.Elapsed); }

    private void EndTiming(bool completed)
    {
        // With no timing running this does nothing, so a second EndTiming for the same operation
        // is harmless.
        if (measuredProfile == null) return;
        timingTimer.Stop(); operationClock.Stop();
        if (completed && !closed)
        {
            // A tone that fails to play is ignored; it must not stop the measurement from being
            // recorded.
            try { completionTone.Value.Play(); }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException) { }
            // Only completed runs in an open window are recorded, and RefreshEstimates then shows
            // estimates that include them.
            measuredProfile.Record(root, operationClock.Elapsed);
            // Seconds are rounded up: 12.2 s shows as 13 s.
            TimingText.Text = "Took " + TimeEstimate.Duration((int)Math.Ceiling(operationClock.Elapsed.TotalSeconds));
            RefreshEstimates();
        }
        else TimingText.Visibility = Visibility.Collapsed;
        measuredProfile = null; currentEstimate = null;
    }

    // One ease for every interface animation.
    private static DoubleAnimation Ease(double from, double to, int milliseconds) => new(from, to,
        TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };

    // A quick scale pulse gives a pressed control a visible response.
    private static void Tap(FrameworkElement element)
    {
        // Hidden controls and disabled system animation get no pulse.
        if (!System.Windows.SystemParameters.ClientAreaAnimation || !element.IsVisible) return;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        // A missing or frozen ScaleTransform cannot be animated, so it is replaced with a fresh
        // one at scale 1.
        if (element.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
            element.RenderTransform = scale = new ScaleTransform(1, 1);
        // Both axes run from 95.5% back to 100% over 155 ms; Ease's FillBehavior.Stop returns the
        // transform to its base scale afterwards.
        var pulse = Ease(0.955, 1, 155);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    // Committed image: a reveal across the photo. Failure/cancel: the Render button
    // gives the press affordance.
    private void SignalImage(bool ready)
    {
        // With system animation off there is neither a reveal nor a button pulse.
        if (!System.Windows.SystemParameters.ClientAreaAnimation) return;
        if (ready) Comparison.RevealNewPhoto();
        else Tap(Generate.IsVisible ? Generate : CompactGenerate);
        // The halo fades from 0.64 over 520 ms after a new image, or from 0.4 over 380 ms after a
        // failure or cancel.
        ImageHalo.BeginAnimation(OpacityProperty, Ease(ready ? 0.64 : 0.4, 0, ready ? 520 : 380));
    }

    // --- IFloorPlanHost ------------------------------------------------------
    string IFloorPlanHost.ApiKeyText => ApiKey.Password;
    /// <summary>
    /// These explicit members expose the window's current selections and store to the floor-plan
    /// host without adding public properties.
    /// </summary>
    string IFloorPlanHost.ModelId => SelectedModel;
    string IFloorPlanHost.SizeId => SelectedSize;
    string IFloorPlanHost.StoreRoot => root;
    string IFloorPlanHost.CurrentProjectKey => projectKey;
    string IFloorPlanHost.CurrentProjectName => project;
    // The specifications and the prompt box, each trimmed.
    string IFloorPlanHost.ProjectFinishes => string.Join("\n", new[]
        {
            Directions.Text,
            Prompt.Text,
        }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
    void IFloorPlanHost.ShowApiSettings() => RevealApiSettings();
    /// <summary>
    /// The as cast yields null when the bridge does not implement IPlanCaptureBridge.
    /// </summary>
    IPlanCaptureBridge IFloorPlanHost.PlanBridge => revitBridge as IPlanCaptureBridge;
    /// <summary>
    /// Null when no project reference image is set.
    /// </summary>
    byte[] IFloorPlanHost.ApprovedImage => projectReference?.Image;

    // --- Lens ---
    // Maps a slider value, clamped to -1..1, onto a factor from 0.5 to 2.
    private static double FovFactor(double value)
        => System.Math.Pow(2, System.Math.Max(-1, System.Math.Min(1, value)));

    private void OnFovReset(object sender, RoutedEventArgs e)
    {
        // A slider value of 0 maps through FovFactor to 2^0 = 1, the unchanged field of view.
        SetFovSlider(0, true);
    }

}
