/*
 * Turns an image review into window content: a score dial, a verdict, a summary and one card per
 * reviewed item, plus numbered markers on the comparison image that appear only while the shown
 * image is the one that was reviewed. The cards are the live list. Each card carries its
 * ReviewItem in Tag, so fix-all and the markers read what is still on screen rather than the
 * stored report. Fixes go out as text requests through ApplyLocalEdit. Auto-review is kept as a
 * flag file, and ReviewAfterGenerationIfWanted waits for the window to settle before it calls
 * RunReviewAsync. The room actions load ProjectRooms, ask through a picker or rename dialog, save,
 * then refresh expandedRooms and the photo sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyteVan;

/// <summary>The Gemini chat window.</summary>
public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    /// <summary>
    /// Unknown severities, null included, fall to the discard arm and get amber, the same as an
    /// observation. Cards and markers both use this, so a badge always matches its marker's colour.
    /// </summary>
    private static System.Windows.Media.Color SeverityColor(string severity) => severity switch
    {
        "blocker" => GeminiApiWindow.ReviewRed,
        "warning" => GeminiApiWindow.ReviewBlue,
        _ => GeminiApiWindow.ReviewAmber,
    };

    /// <summary>
    /// Anything other than "blocker" or "warning" is labelled as an observation, in step with the
    /// colour mapping above.
    /// </summary>
    private static string SeverityLabel(string severity) => severity switch
    {
        "blocker" => WT.Get("gemini.review.blocker"),
        "warning" => WT.Get("gemini.review.warning"),
        _ => WT.Get("gemini.review.observation"),
    };

    private void RenderReview(ReviewResult review)
    {
        this.ReviewPanel.Visibility = Visibility.Visible;
        // Fix-all needs at least two items, because a single item is already covered by its own
        // card's fix button.
        this.FixAll.IsEnabled = review.Items.Count > 1;
        // The invariant culture keeps a dot as the decimal separator whatever the host locale is,
        // so 7.46 always shows as "7.5".
        this.ReviewScore.Text = review.Score.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        // Dial colour bands: 8 and above is green, 6 up to just under 8 is amber, and below 6 is
        // red. So 7.9 is amber and 5.99 is red.
        this.ReviewDial.Stroke = new System.Windows.Media.SolidColorBrush(review.Score >= 8 ? GeminiApiWindow.ReviewGreen : review.Score >= 6 ? GeminiApiWindow.ReviewAmber : GeminiApiWindow.ReviewRed);
        this.ReviewVerdict.Text = review.Verdict;
        int blockers = review.Items.Count(i => i.Severity == "blocker");
        // With no items the clean message is shown. Otherwise the summary is formatted with the
        // item count and the blocker count, and the ending depends on whether any blocker exists.
        // For example, 3 items with 1 blocker gets the "blocks" ending.
        this.ReviewSummary.Text = review.Items.Count == 0
            ? WT.Get("gemini.review.clean")
            : Format(WT.Get("gemini.review.summary"), review.Items.Count, blockers) + (blockers > 0 ? WT.Get("gemini.review.blocks") : WT.Get("common.period"));
        // Clearing first means re-rendering the same or a new review never stacks cards from an
        // earlier one.
        this.ReviewItems.Children.Clear();
        foreach (ReviewItem item in review.Items)
        {
            this.ReviewItems.Children.Add(this.ReviewCard(item));
        }
        // Markers are read from the cards, so this must run after the cards above have been added.
        this.UpdateReviewMarkers();
    }


    /// <summary>Applies every listed fix as one correction, resolved against the image as it stands now.</summary>
    private void OnFixAll(object sender, RoutedEventArgs e)
    {
        // Items come from the card Tags, not from currentReview.Items, so dismissed cards are left
        // out. Items with an empty Fix are skipped as well.
        List<ReviewItem> items = this.ReviewItems.Children.OfType<FrameworkElement>().Select(c => c.Tag).OfType<ReviewItem>().Where(i => i.Fix.Length > 0).ToList();
        if (items.Count == 0)
        {
            return;
        }
        // One combined request is built: the intro, then each item formatted with its number and
        // fix, joined by the separator. For items 2 and 5 it reads intro + item(2) + join +
        // item(5).
        string request = WT.Get("gemini.review.fixintro") + string.Join(WT.Get("gemini.review.fixjoin"), items.Select(i => Format(WT.Get("gemini.review.fixitem"), i.Number, i.Fix)));
        this.Status.Text = WT.Get("gemini.review.fixing");
        this.ApplyLocalEdit(request, Array.Empty<ChatPhoto>());
    }

    /// <summary>
    /// The setting is only whether this file exists under root/IA. Its content is never read.
    /// </summary>
    private string AutoReviewFlag => Path.Combine(this.root, "IA", "gemini.autoreview");

    private bool AutoReviewOn
    {
        get
        {
            try
            {
                // If the check fails with an IO or access error, auto-review counts as off rather
                // than throwing.
                return File.Exists(this.AutoReviewFlag);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private void OnAutoReviewChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            if (this.AutoReview.IsChecked == true)
            {
                // The IA folder is created first, because WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(this.AutoReviewFlag));
                File.WriteAllText(this.AutoReviewFlag, "");
            }
            else if (File.Exists(this.AutoReviewFlag))
            {
                File.Delete(this.AutoReviewFlag);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            // On failure only the status line reports it. The checkbox keeps its new state while
            // the file does not, so AutoReviewOn can later read differently from the checkbox.
            this.Status.Text = WT.Get("gemini.review.flagfail");
        }
    }

    /// <summary>Starts a review of the current result once the window is quiet again: while a capture
    /// or another request is still in flight it waits (at most 50 polls), and it gives up when the
    /// window closes or the result has changed meanwhile.</summary>
    private void ReviewAfterGenerationIfWanted()
    {
        // Nothing is scheduled when the flag is absent or there is no result to review.
        if (!this.AutoReviewOn || this.result == null)
        {
            return;
        }
        // The array reference is kept so the check below compares by reference. Any replacement of
        // this.result, even one with equal bytes, cancels the review.
        byte[] photo = this.result;
        // The work runs on the dispatcher, so the loop and the awaits after Task.Delay resume on
        // the UI thread that owns these fields.
        this.Dispatcher.InvokeAsync(async () =>
        {
            // The loop polls every 300 ms while a request (cancellation set) or a capture is
            // pending, for at most 50 rounds, about 15 seconds. After that it goes on anyway if
            // the result is unchanged.
            for (int i = 0; i < 50 && !this.closed && (this.cancellation != null || this.capturePending); i++)
            {
                await Task.Delay(300);
            }
            if (this.closed || photo != this.result)
            {
                return;
            }
            await this.RunReviewAsync();
        });
    }

    /// <summary>
    /// The returned task is discarded, so the click handler does not wait for the review.
    /// </summary>
    private void OnReviewAgain(object sender, RoutedEventArgs e) => this.RunReviewAsync();

    /// <summary>
    /// A null session gives a null path, which TryLoadSavedReview treats as having no saved report.
    /// </summary>
    private string ReviewFile(string session) => session == null ? null : Path.Combine(GeminiSessionStore.Folder(this.root, session), "review.json");

    /// <summary>Shows the result's saved report without burning another request; false when there is none.</summary>
    private bool TryLoadSavedReview()
    {
        try
        {
            string file = this.ReviewFile(this.currentResultSessionId);
            if (file == null || !File.Exists(file))
            {
                return false;
            }
            // The report is parsed from the review.json saved for the session that produced the
            // current result.
            this.currentReview = ImageReview.Parse(File.ReadAllText(file));
            // Marking the current image as the reviewed one is what lets UpdateReviewMarkers draw
            // markers for this report.
            this.reviewedPhoto = this.result;
            this.RenderReview(this.currentReview);
            return true;
        }
        catch (Exception e) when (GeminiApiWindow.IsExpected(e))
        {
            return false;
        }
    }

    /// <summary>Builds one review card: numbered badge, severity tag, title, detail and the fix and
    /// dismiss buttons; hovering the card highlights its marker on the image.</summary>
    private FrameworkElement ReviewCard(ReviewItem item)
    {
        System.Windows.Media.Color severityColor = GeminiApiWindow.SeverityColor(item.Severity);

        DockPanel head = new DockPanel();
        head.Margin = new Thickness(0, 0, 0, 4);
        // The badge uses the same severity colour as the marker, so the card and its spot on the
        // image can be matched by eye.
        Border badge = new Border{Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = new System.Windows.Media.SolidColorBrush(severityColor), Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock{Text = item.Number.ToString(), Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center}};
        Border severity = new Border{CornerRadius = new CornerRadius(8), Background = new System.Windows.Media.SolidColorBrush(severityColor), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock{Text = GeminiApiWindow.SeverityLabel(item.Severity), Foreground = System.Windows.Media.Brushes.White, FontSize = 9.5, FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Semibold")}};
        // Badge is docked left and severity tag right. The title is added last, so the DockPanel
        // gives it the remaining width between them.
        DockPanel.SetDock(badge, Dock.Left);
        DockPanel.SetDock(severity, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(severity);
        head.Children.Add(new TextBlock{Text = item.Title, FontWeight = FontWeights.SemiBold, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center});

        StackPanel stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock{Text = item.Detail, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 6)});

        UniformGrid actions = new UniformGrid{Columns = 2};
        // The tooltip shows the exact fix text that will be sent. The button is disabled when the
        // item has no fix.
        Button fix = new Button{Content = WT.Get("gemini.review.fix"), Margin = new Thickness(0, 0, 3, 0), Padding = new Thickness(6, 4, 6, 4), ToolTip = WT.Get("gemini.review.fixtip") + item.Fix, IsEnabled = item.Fix.Length > 0};
        Button ignore = new Button{Content = WT.Get("gemini.review.dismiss"), Margin = new Thickness(3, 0, 0, 0), Padding = new Thickness(6, 4, 6, 4)};
        ignore.SetResourceReference(Button.BackgroundProperty, "pBtn");
        ignore.SetResourceReference(Button.ForegroundProperty, "pText");
        actions.Children.Add(fix);
        actions.Children.Add(ignore);
        stack.Children.Add(actions);

        // Tag = item is how OnFixAll and UpdateReviewMarkers later find the items that are still
        // listed.
        Border card = new Border{CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 7), Child = stack, Tag = item};
        card.SetResourceReference(Border.BackgroundProperty, "pBtn");
        card.SetResourceReference(Border.BorderBrushProperty, "pBorderL");
        // Hovering highlights this item's marker; leaving passes 0 instead of an item number.
        card.MouseEnter += (_, _) => this.Comparison.HighlightMarker(item.Number);
        card.MouseLeave += (_, _) => this.Comparison.HighlightMarker(0);
        // A single fix sends only this item's fix text, unlike OnFixAll, which combines every
        // remaining fix into one request.
        fix.Click += (_, _) =>
        {
            this.Comparison.HighlightMarker(item.Number);
            this.Status.Text = Format(WT.Get("gemini.review.fixing2"), item.Number);
            this.ApplyLocalEdit(item.Fix, Array.Empty<ChatPhoto>());
        };
        ignore.Click += (_, _) =>
        {
            // Dismissing only removes the card from the window. currentReview and the saved
            // review.json stay unchanged, so a later TryLoadSavedReview brings the item back.
            this.ReviewItems.Children.Remove(card);
            this.UpdateReviewMarkers();
            // Same rule as in RenderReview: fix-all stays enabled only while two or more cards
            // remain.
            this.FixAll.IsEnabled = this.ReviewItems.Children.Count > 1;
        };
        return card;
    }

    /// <summary>Feeds the comparison its numbered markers — only while the displayed image matches
    /// the reviewed one (re-refined or cropped results list stale notes; the cards alone stay).</summary>
    private void UpdateReviewMarkers()
    {
        // The image comparison is by reference. A re-refined or cropped result is a different
        // array, so the markers are cleared even though the cards stay.
        if (this.currentReview == null || this.reviewedPhoto != this.result)
        {
            this.Comparison.SetMarkers(Array.Empty<ImageComparison.ImageMarker>());
            return;
        }
        // The list is taken from the cards, so a dismissed item loses its marker on this refresh.
        List<ReviewItem> items = this.ReviewItems.Children.OfType<FrameworkElement>().Select(c => c.Tag).OfType<ReviewItem>().ToList();
        // The view switches to Photo only when at least one item has a box to draw, so reviews
        // without boxes leave the view mode alone.
        if (items.Any(i => i.Box != null) && this.Comparison.ViewMode != ImageViewMode.Photo)
        {
            this.Comparison.ViewMode = ImageViewMode.Photo;
        }
        // Items without a Box get no marker and appear only as cards.
        this.Comparison.SetMarkers(items.Where(i => i.Box != null).Select(i => new ImageComparison.ImageMarker(i.Number, GeminiApiWindow.SeverityColor(i.Severity), i.Box)).ToList());
    }

    /// <summary>Shows the room picker over the project's rooms, styled like this window; null when
    /// it is cancelled.</summary>
    private RoomPickerWindow ShowRoomPicker(string title, string confirm, bool firstTime, string current = null)
    {
        // Rooms are loaded from disk on each call, so the picker lists names as currently saved.
        ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
        RoomPickerWindow picker = new RoomPickerWindow(title, confirm, rooms.Rooms.Select(room => room.Name).ToList(), firstTime, current)
        {
            Owner = this,
        };
        Appearance.Attach(picker);
        // The window's implicit Button, TextBox and RadioButton styles are copied into the
        // picker's resources under their type keys, so the picker's controls take the same look.
        foreach (Type type in new[] { typeof(Button), typeof(TextBox), typeof(RadioButton) })
        {
            if (this.TryFindResource(type) is Style style)
            {
                picker.Resources[type] = style;
            }
        }
        picker.SetResourceReference(Control.BackgroundProperty, "pSurface");
        picker.SetResourceReference(Control.ForegroundProperty, "pText");
        // Only a true dialog result returns the picker, which the caller reads for Multi and
        // RoomName. Cancel or close yields null.
        return picker.ShowDialog() == true ? picker : null;
    }

    /// <summary>
    /// Returns false only when the picker is cancelled. Every other path returns true so the
    /// approval can go on.
    /// </summary>
    private bool AskRoomForNewApproval(string sessionId)
    {
        ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
        // No question is asked once the project is in single mode or this session already belongs
        // to a room.
        if (rooms.Mode == ProjectRooms.Single || rooms.RoomOf(sessionId) != null)
        {
            return true;
        }
        // A null Mode means the project has never been asked. That case uses the first-time texts
        // and pre-fills the default room name.
        bool firstTime = rooms.Mode == null;
        RoomPickerWindow picker = this.ShowRoomPicker(
            firstTime ? WT.Get("gemini.rooms.first.title") : WT.Get("gemini.rooms.add.title"),
            firstTime ? WT.Get("gemini.rooms.first.confirm") : WT.Get("gemini.rooms.add.confirm"),
            firstTime,
            firstTime ? WT.Get("gemini.rooms.default") : null);
        if (picker == null)
        {
            return false;
        }
        // The rooms are reloaded after the modal dialog, so the save starts from the file as it is
        // now rather than from the copy read before the dialog opened.
        rooms = ProjectRooms.Load(this.root, this.projectKey);
        if (!picker.Multi)
        {
            // Choosing single mode is saved, so later approvals return early at the mode check
            // above.
            rooms.Mode = ProjectRooms.Single;
            rooms.Save(this.root, this.projectKey);
            return true;
        }
        rooms.Mode = RevitRoomDetector.Multi;
        rooms.Assign(sessionId, picker.RoomName);
        rooms.Save(this.root, this.projectKey);
        // The trimmed name goes into expandedRooms, so the chosen room shows opened in the
        // sequence.
        this.expandedRooms.Add(picker.RoomName.Trim());
        return true;
    }

    private void MoveToRoom(string rootId)
    {
        // Room edits are refused while the window is closed, a request is running or a capture is
        // pending.
        if (this.closed || this.cancellation != null || this.capturePending)
        {
            return;
        }
        try
        {
            // The current room's name, or null when the root is unassigned, is passed as the
            // picker's preset.
            string current = ProjectRooms.Load(this.root, this.projectKey).RoomOf(rootId)?.Name;
            RoomPickerWindow picker = this.ShowRoomPicker(WT.Get("gemini.rooms.move.title"), WT.Get("gemini.rooms.move.confirm"), false, current);
            if (picker == null)
            {
                return;
            }
            ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
            // Moving always switches the project to multi mode, even if it was single before.
            rooms.Mode = RevitRoomDetector.Multi;
            rooms.Assign(rootId, picker.RoomName);
            rooms.Save(this.root, this.projectKey);
            this.expandedRooms.Add(picker.RoomName.Trim());
            this.Status.Text = WT.Get("gemini.rooms.moved") + picker.RoomName.Trim() + WT.Get("common.period");
            this.UpdatePhotoSequence();
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
        {
            this.Status.Text = WT.Get("gemini.rooms.movefail") + e.Message;
        }
    }

    private void AddRoom()
    {
        if (this.closed || this.cancellation != null || this.capturePending)
        {
            return;
        }
        try
        {
            RoomPickerWindow picker = this.ShowRoomPicker(WT.Get("gemini.rooms.add.title2"), WT.Get("gemini.rooms.add.confirm2"), false, WT.Get("gemini.rooms.default"));
            if (picker == null)
            {
                return;
            }
            ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
            rooms.Mode = RevitRoomDetector.Multi;
            // Ensure adds the room by name without assigning any session to it.
            rooms.Ensure(picker.RoomName);
            rooms.Save(this.root, this.projectKey);
            this.expandedRooms.Add(picker.RoomName.Trim());
            this.Status.Text = WT.Get("gemini.rooms.added") + picker.RoomName.Trim() + WT.Get("gemini.rooms.addedend");
            this.UpdatePhotoSequence();
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
        {
            this.Status.Text = WT.Get("gemini.rooms.addfail") + e.Message;
        }
    }

    /// <summary>
    /// Shows what the rooms' captures saved: the linked angles are listed again and the photo
    /// strip is rebuilt, after the history is read again for generated renders. True when the
    /// current view now has a photo in the strip.
    /// </summary>
    private bool ShowSaved(string current, bool generation)
    {
        this.RefreshLinkedScenes();
        if (generation)
        {
            _ = this.RefreshHistoryAsync(false);
        }
        this.UpdatePhotoSequence();
        return this.visiblePhotoViews.Contains(current);
    }

    /// <summary>When Revit finds no rooms, the rooms list offers the project's saved rooms.</summary>
    private void RefreshRoomsCopyMenu()
    {
        this.RoomsList.ItemsSource = ProjectRooms.Load(this.root, this.projectKey).Rooms;
    }

    private void NewAngleInRoom(string rootId)
    {
        if (this.closed || this.cancellation != null || this.capturePending)
        {
            return;
        }
        // A new angle is created in the room's session first. The approval then runs as if its
        // button had been clicked, and only when the session opened.
        if (!this.OpenHistorySession(rootId, true))
        {
            return;
        }
        this.OnApproveAngle(this, new RoutedEventArgs());
    }

    private void RenameRoom(string name)
    {
        if (this.closed || this.cancellation != null || this.capturePending)
        {
            return;
        }
        TextBox box = new TextBox{Text = name, MinWidth = 260, Margin = new Thickness(0, 6, 0, 12)};
        Button ok = new Button{Content = WT.Get("btn.ok"), IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(6, 0, 0, 0)};
        Button cancel = new Button{Content = WT.Get("btn.cancel"), IsCancel = true, Padding = new Thickness(12, 5, 12, 5)};
        StackPanel buttons = new StackPanel{Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right};
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        StackPanel body = new StackPanel{Margin = new Thickness(18)};
        body.Children.Add(new TextBlock{Text = WT.Get("gemini.rooms.rename.title"), FontWeight = FontWeights.SemiBold});
        body.Children.Add(box);
        body.Children.Add(buttons);
        Window dialog = new Window{Title = WT.Get("gemini.rooms.rename"), Width = 340, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Content = body};
        Appearance.Attach(dialog);
        foreach (Type type in new[] { typeof(Button), typeof(TextBox) })
        {
            if (this.TryFindResource(type) is Style style)
            {
                dialog.Resources[type] = style;
            }
        }
        dialog.SetResourceReference(Control.BackgroundProperty, "pSurface");
        dialog.SetResourceReference(Control.ForegroundProperty, "pText");
        ok.Click += (_, _) =>
        {
            // A blank or whitespace-only name leaves the dialog open. Cancel, marked IsCancel,
            // closes it without a true result.
            if (box.Text.Trim().Length > 0)
            {
                dialog.DialogResult = true;
            }
        };
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        string next = box.Text.Trim();
        try
        {
            ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
            // The old name is found case-insensitively in the current culture. If it is no longer
            // in the saved file, nothing changes.
            ProjectRooms.Room room = rooms.Rooms.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (room == null)
            {
                return;
            }
            // Renaming onto another existing room, ignoring case, merges them. For example,
            // renaming "Kitchen" to "living" when "Living" exists appends Kitchen's roots that
            // Living lacks, removes Kitchen, and reports "Living" with its existing spelling.
            ProjectRooms.Room other = rooms.Rooms.FirstOrDefault(item => !ReferenceEquals(item, room) && string.Equals(item.Name, next, StringComparison.CurrentCultureIgnoreCase));
            if (other != null)
            {
                other.Roots.AddRange(room.Roots.Where(id => !other.Roots.Contains(id)));
                rooms.Rooms.Remove(room);
                next = other.Name;
            }
            else
            {
                // With no clash the room itself is renamed. This also allows case-only changes
                // such as "kitchen" to "Kitchen", because the lookup above skips the room itself.
                room.Name = next;
            }
            rooms.Save(this.root, this.projectKey);
            // The expanded state carries over to the new name only if the old room was expanded.
            if (this.expandedRooms.Remove(name))
            {
                this.expandedRooms.Add(next);
            }
            this.Status.Text = WT.Get("gemini.rooms.renamed") + next + WT.Get("common.period");
            this.UpdatePhotoSequence();
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
        {
            this.Status.Text = WT.Get("gemini.rooms.renamefail") + e.Message;
        }
    }

    private void DeleteRoom(string name)
    {
        if (this.closed || this.cancellation != null || this.capturePending)
        {
            return;
        }
        if (MessageBox.Show(this, Format(WT.Get("gemini.rooms.delete.confirm"), name) + WT.Get("gemini.rooms.delete.confirm2") + WT.Get("gemini.rooms.unassigned") + WT.Get("gemini.rooms.delete.confirm3"), WT.Get("gemini.rooms.delete.title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            ProjectRooms rooms = ProjectRooms.Load(this.root, this.projectKey);
            // Every room whose name matches case-insensitively is removed, not only the first.
            rooms.Rooms.RemoveAll(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            rooms.Save(this.root, this.projectKey);
            this.expandedRooms.Remove(name);
            // The unassigned group is opened, the group the status text names as the destination
            // for the room's renders.
            this.expandedRooms.Add(WT.Get("gemini.rooms.unassigned"));
            this.Status.Text = WT.Get("gemini.rooms.deleted") + name + WT.Get("gemini.rooms.deletedend") + WT.Get("gemini.rooms.unassigned") + WT.Get("common.period");
            this.UpdatePhotoSequence();
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
        {
            this.Status.Text = WT.Get("gemini.rooms.deletefail") + e.Message;
        }
    }

    private Button RoomButton(string text, bool accent = false)
    {
        // Room buttons share a fixed 150 width and left-aligned text, so a column of them lines
        // up.
        Button button = new Button{Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 150, Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 0, 0, 6)};
        button.SetResourceReference(Control.BackgroundProperty, "pBtn");
        button.SetResourceReference(Control.BorderBrushProperty, "pBorderL");
        // Resource references rather than fixed brushes let theme changes apply to existing
        // buttons. With accent set, the text uses pAccent instead of pText.
        button.SetResourceReference(Control.ForegroundProperty, accent ? "pAccent" : "pText");
        return button;
    }
}
