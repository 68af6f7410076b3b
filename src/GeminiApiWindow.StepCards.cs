/*
 * Builds and drives the window's working controls: room headers in the photo list, three step
 * cards whose minimized state is kept in a file, the gating of Analyze and Generate, a
 * colour-coded status overlay that times out, the gallery highlight, and the Studio tabs and
 * drawer. Shared fields tie these together: minimizedSteps, analysisDone, cancellation,
 * capturePending and closed. InitStepCards must run before ApplyStepCards does anything.
 * HookStatusBar routes every Status or Progress change through PaintStatus and ShowStatusBriefly.
 * InitializeStudio sets studioReady, which the scene and tab handlers wait for, and tab or scene
 * switches roll back when FinishDrawer returns false.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace CyteVan
{
    public partial class GeminiApiWindow : Window, IFloorPlanHost
    {
        /// <summary>
        /// Returns a button whose content is a DockPanel holding the count, or a fixed text when
        /// the count is zero, docked right, with the name filling the rest. Open rooms get the
        /// primary border. Clicking toggles the room in expandedRooms and rebuilds the list through
        /// UpdatePhotoSequence. Every room except HostApp.NameOfUnrecognized also gets a rename and
        /// delete menu.
        /// </summary>
        Button RoomHeader(string name, int count, bool open)
        {
            var header = new System.Windows.Controls.DockPanel { LastChildFill = true };
            var size = new System.Windows.Controls.TextBlock { Text = count == 0 ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) : count.ToString(), FontSize = 11, Opacity = 0.7, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The count is docked and added before the name because LastChildFill gives the
            // leftover width to the last child, so the name is the part that gets trimmed.
            System.Windows.Controls.DockPanel.SetDock(size, System.Windows.Controls.Dock.Right);
            header.Children.Add(size);
            header.Children.Add(new System.Windows.Controls.TextBlock { Text = (open ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) : AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_)) + AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) + name, FontWeight = FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // RoomButton supplies the base button, and its content is replaced by the header panel
            // just below.
            var button = RoomButton(AppText.Get(AppTextKey.GeminiApiWindow_DataAnalysisManager_), false);
            button.Content = header;
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.ToolTip = name;
            // A resource reference rather than a fixed brush, so the border follows theme changes.
            if (open) button.SetResourceReference(Control.BorderBrushProperty, AppStyleKeys.PrimaryBrush);
            // Only the user's own rooms can be renamed or removed.
            if (name != ProjectRenderWorkflow.UnsortedRoom)
            {
                var rename = new System.Windows.Controls.MenuItem { Header = AppText.Get(AppTextKey.Actions_Rename_Button) };
                rename.Click += (_, _) => RenameRoom(name);
                var delete = new System.Windows.Controls.MenuItem { Header = AppText.Get(AppTextKey.Actions_Delete_Button) };
                delete.Click += (_, _) => DeleteRoom(name);
                button.ContextMenu = new System.Windows.Controls.ContextMenu();
                button.ContextMenu.Items.Add(rename);
                button.ContextMenu.Items.Add(delete);
            }
            // The header toggles whether the room is expanded.
            button.Click += (_, _) =>
            {
                // Remove returns false when the room was not expanded, and in that case the room
                // is added, so one line toggles both ways.
                if (!expandedRooms.Remove(name)) expandedRooms.Add(name);
                UpdatePhotoSequence();
            };
            return button;
        }

        // The minimized steps are kept in a file under the root folder.
        string StepStatePath
        {
            // Built from root plus two further segments; OnStepHeader creates the folder before
            // writing, and InitStepCards only reads the file if it exists.
            get => System.IO.Path.Combine(root, AppStyleKeys.AccentLight, AppText.Get(AppTextKey.SettingsSection_SettingsActions_Label));
        }

        /// <summary>
        /// Runs once, guarded by stepCardsReady. It caches each step's original subtitle, loads the
        /// minimized steps from a comma-separated file, and hooks Save.IsEnabled and ViewLabel.Text
        /// so the cards redraw on either change. Parsing keeps only whole numbers 1 to 3, so "1,
        /// 3,x,7" yields {1,3}.
        /// </summary>
        void InitStepCards()
        {
            if (stepCardsReady) return;
            // Set before the final ApplyStepCards call, which returns at once while this flag is
            // false.
            stepCardsReady = true;
            // Must happen before ApplyStepCards, which overwrites step 1's subtitle with the view
            // label and later restores it from this cache.
            foreach (var number in new[] { 1, 2, 3 }) stepSubText[number] = StepSub(number).Text;
            // A missing or unreadable file leaves every step expanded, and the IO and access
            // errors are swallowed.
            try
            {
                if (System.IO.File.Exists(StepStatePath))
                    foreach (var text in System.IO.File.ReadAllText(StepStatePath).Split(','))
                        if (int.TryParse(text.Trim(), out var number) && number >= 1 && number <= 3)
                            minimizedSteps.Add(number);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            // Save becoming enabled moves the active step from 2 to 3, so the cards must repaint.
            Save.IsEnabledChanged += (_, _) => ApplyStepCards();
            // FromProperty can return null, hence the conditional call; the ViewLabel text feeds
            // the collapsed step 1 subtitle.
            // The listener is removed when the window closes, so the window can be collected.
            var viewText = System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock));
            EventHandler onView = (_, _) => ApplyStepCards();
            viewText?.AddValueChanged(ViewLabel, onView);
            Closed += (_, _) => viewText?.RemoveValueChanged(ViewLabel, onView);
            ApplyStepCards();
        }
        /// <summary>
        /// Any number other than 1 or 2 maps to step 3.
        /// </summary>
        TextBlock StepSub(int n) => n switch { 1 => StepSub1, 2 => StepSub2, _ => StepSub3 };

        /// <summary>
        /// Toggles the clicked step's minimized state, repaints, then writes the set back in
        /// ascending order, so {3,1} is written as 1 then 3. Any sender other than the first two
        /// headers counts as step 3.
        /// </summary>
        void OnStepHeader(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int n = sender == StepHead1 ? 1 : sender == StepHead2 ? 2 : 3;
            if (!minimizedSteps.Remove(n)) minimizedSteps.Add(n);
            // Marks the click handled so it does not bubble further up the tree.
            e.Handled = true;
            ApplyStepCards();
            try
            {
                // CreateDirectory does nothing when the folder already exists; write failures are
                // ignored, so the state simply is not kept.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StepStatePath)!);
                System.IO.File.WriteAllText(StepStatePath, string.Join(AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), minimizedSteps.OrderBy(x => x)));
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>One card enlarged; the rest minimized to one slim band per step.</summary>
        void ApplyStepCards()
        {
            // Does nothing before InitStepCards has run or after the window has closed.
            if (!stepCardsReady || closed) return;
            // Step 1 is never the active step: step 3 is active once Save is enabled, and step 2
            // is active otherwise.
            int current = Save.IsEnabled ? 3 : 2;
            var bodies = new[] { StepBody1, StepBody2, StepBody3 };
            var bands = new[] { StepBand1, StepBand2, StepBand3 };
            var bars = new[] { StepBar1, StepBar2, StepBar3 };
            var badges = new[] { StepBadge1, StepBadge2, StepBadge3 };
            var numbers = new[] { StepNum1, StepNum2, StepNum3 };
            var chevrons = new[] { StepChevron1, StepChevron2, StepChevron3 };
            // The six arrays are parallel, so index i is step n = i + 1 in each.
            for (int i = 0; i < 3; i++)
            {
                int n = i + 1;
                bool minimized = minimizedSteps.Contains(n);
                bodies[i].Visibility = minimized ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                chevrons[i].Text = minimized ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) : AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_);
                // A collapsed card still names what it points at.
                StepSub(n).Text = minimized && n == 1 && ViewLabel.Text.Trim().Length > 0
                    ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) + ViewLabel.Text.Trim() : stepSubText[n];
                // Inactive bands are faded to 0.14 opacity rather than hidden, so all three steps
                // stay visible.
                bool active = n == current;
                bands[i].Opacity = active ? 1 : 0.14;
                if (active)
                {
                    // The active step swaps the badge and number colours, and its bar takes the
                    // secondary foreground.
                    bars[i].SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, AppStyleKeys.SecondaryForegroundBrush);
                    badges[i].SetResourceReference(Border.BackgroundProperty, AppStyleKeys.SecondaryForegroundBrush);
                    numbers[i].SetResourceReference(TextBlock.ForegroundProperty, AppStyleKeys.PrimaryBrush);
                }
                else
                {
                    // Clearing the value lets the bar inherit its foreground again, instead of
                    // keeping the active colour.
                    bars[i].ClearValue(System.Windows.Documents.TextElement.ForegroundProperty);
                    badges[i].SetResourceReference(Border.BackgroundProperty, AppStyleKeys.PrimaryBrush);
                    numbers[i].SetResourceReference(TextBlock.ForegroundProperty, AppStyleKeys.SecondaryForegroundBrush);
                }
            }
        }
        /// <summary>The render step is only ready once its model view is analysed.</summary>
        void MarkAnalysis(bool done)
        {
            // Stores the flag and immediately re-evaluates the buttons, so callers need only this
            // one call.
            analysisDone = done;
            UpdateGenerateLock();
        }

        /// <summary>Disables Analyze while a job runs and gates Generate on having analysed first.</summary>
        void UpdateGenerateLock()
        {
            if (closed) return;
            // True only when idle, meaning no cancellation source exists and no capture is
            // pending.
            bool locked = cancellation == null && !capturePending;
            bool linked = openedLinkedScene != null;
            // The preset label is refreshed only while idle and only when a preset has been
            // applied.
            if (appliedPresetId != null && locked) RefreshPresetLabel();
            AnalyzeStep.IsEnabled = locked && !linked;
            // A linked scene always disables Analyze; while busy and unlinked, Analyze keeps
            // whatever state it already had.
            if (linked) Analyze.IsEnabled = false;
            else if (locked) Analyze.IsEnabled = true;
            // Generate needs both an idle window and a completed analysis.
            Generate.IsEnabled = locked && analysisDone;
            Generate.Content = analysisDone ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) : AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_);
            AnalyzeStep.Content =
                linked ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_)
                : analysisDone ? AppText.Get(AppTextKey.GeminiApiWindow_DataAnalysisManager_)
                : AppText.Get(AppTextKey.Analysis_Results_Label);
            AnalyzeStep.ToolTip = linked ? AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_)
                : AppText.Get(AppTextKey.AnalysisProgressWindow_AnalyzeSelectionButton_ToolTip);
            GenerateHint.Text = (linked ? AppText.Get(AppTextKey.GeminiApiWindow_SceneSummary_H2)
                : analysisDone ? AppText.Get(AppTextKey.GeminiApiWindow_CaptureViewFromBrowserCameraInteractiveSecondsTextBlock_Text)
                : AppText.Get(AppTextKey.GeminiApiWindow_CaptureViewFromBrowserCameraInteractiveSecondsTextBlock_Text)) + AppText.Get(AppTextKey.GeminiApiWindow_CaptureViewFromBrowserCameraInteractiveSecondsTextBlock_Text);
            // Runs after the tooltip assignment above and overrides it once an unlinked view has
            // been analysed.
            if (analysisDone && !linked)
                AnalyzeStep.ToolTip = AppText.Get(AppTextKey.AnalysisProgressWindow_ReAnalyzeButton_ToolTip);
        }

        /// <summary>
        /// Call once: each call adds another pair of value-changed handlers. Any code that sets
        /// Status.Text, or that shows or hides Progress, then repaints and re-times the overlay
        /// without doing anything itself.
        /// </summary>
        void HookStatusBar()
        {
            // Watching the property catches every writer of the message.
            var statusText = System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock));
            EventHandler onStatus = (_, _) => { PaintStatus(); ShowStatusBriefly(); };
            statusText.AddValueChanged(Status, onStatus);
            // Progress showing or hiding decides whether the message may time
            // out, so it needs its own hook.
            var progressShown = System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.UIElement.VisibilityProperty, typeof(System.Windows.UIElement));
            EventHandler onProgress = (_, _) => ShowStatusBriefly();
            progressShown.AddValueChanged(Progress, onProgress);
            // Both hooks are removed when the window closes, so the window can be collected.
            Closed += (_, _) => { statusText.RemoveValueChanged(Status, onStatus); progressShown.RemoveValueChanged(Progress, onProgress); };
            // Paints and shows whatever message is already present when the hooks are attached.
            PaintStatus();
            ShowStatusBriefly();
        }

        /// <summary>Red on trouble, amber for a warning, green for success and blue otherwise, so an outcome is recognisable before it is read.</summary>
        void PaintStatus()
        {
            // A null status falls back to a fixed text, and HostApp.Text transforms the result
            // before it is shown and matched.
            string text = HostApp.Text(Status.Text ?? AppText.Get(AppTextKey.GeminiApiWindow_DataAnalysisManager_));
            string kind = text.ToLowerInvariant();
            // The failure words are checked first, so a message that matches both a failure word
            // and a warning word is painted red.
            bool failed = Has(kind, AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_),
                AppText.Get(AppTextKey.GeminiApiWindow_Cs1711_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs9368_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1478_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs1502_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1712_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_));
            // Failures carry no lifetime and stay until closed; warnings last 10 seconds; success
            // and neutral messages last 6 seconds.
            var (icon, colour, life) = failed ? (AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), Color.FromRgb(0xD6, 0x45, 0x45), (TimeSpan?)null)
                : Has(kind, AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1674_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs1546_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1721_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs1739_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs1725_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1541_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1688_Text), AppText.Get(AppTextKey.GeminiApiWindow_Cs1713_Text))
                    ? (AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1719_Text), Color.FromRgb(0xD4, 0x96, 0x1E), TimeSpan.FromSeconds(10))
                // Green marks an outcome that needs no action.
                : Has(kind, AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_Cs1546_Text), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_))
                    ? (AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), Color.FromRgb(0x2F, 0x9E, 0x5B), TimeSpan.FromSeconds(6))
                : (AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_), Color.FromRgb(0x2F, 0x6F, 0xDE), TimeSpan.FromSeconds(6));
            StatusIcon.Text = icon;
            // New brushes on every call, so the dot and the gauge always share the chosen colour.
            StatusDot.Background = new SolidColorBrush(colour);
            StatusTimerBar.Background = new SolidColorBrush(colour);
            // Read by ShowStatusBriefly, which is hooked to run after this method on every text
            // change.
            statusLife = life;
            StatusShown.Inlines.Clear();
            // The text up to the first '.', '!', '?' or ':' is made bold when that mark is neither
            // the first nor the last character and falls within 70 characters. "Saved. 3 images"
            // splits at 5 into a bold "Saved." and a regular " 3 images"; a text with no such mark
            // is bold throughout.
            int split = text.IndexOfAny(new[] { '.', '!', '?', ':' });
            if (split > 0 && split < text.Length - 1 && split < 70)
            {
                StatusShown.Inlines.Add(new System.Windows.Documents.Run(text[..(split + 1)]) { FontWeight = FontWeights.SemiBold });
                StatusShown.Inlines.Add(new System.Windows.Documents.Run(text[(split + 1)..]));
            }
            else StatusShown.Inlines.Add(new System.Windows.Documents.Run(text) { FontWeight = FontWeights.SemiBold });
        }

        /// <summary>
        /// Shows the overlay for the current message. When nothing is running and the message has a
        /// lifetime, it starts a timer and a shrinking gauge of the same length. An empty message
        /// hides the overlay.
        /// </summary>
        void ShowStatusBriefly()
        {
            if (StatusOverlay == null) return; // message fired during startup, before the layout exists
            // Created lazily on first use, then reused.
            statusTimer ??= new System.Windows.Threading.DispatcherTimer();
            statusTimer.Stop();
            // Removing before adding keeps exactly one Tick handler, however many times this runs.
            statusTimer.Tick -= OnStatusTimer;
            statusTimer.Tick += OnStatusTimer;
            // Clear the lifetime gauge first so a click on the same message
            // still starts over instead of meeting its own leftover animation.
            StatusTimerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            StatusTimerScale.ScaleX = 1;
            if (string.IsNullOrWhiteSpace(Status.Text))
            {
                StatusOverlay.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            // Every message is shown; the ones with a lifetime also carry a
            // timer that shrinks to show them out.
            StatusOverlay.Visibility = System.Windows.Visibility.Visible;
            // While a task runs the message stays until it resolves; only a
            // resolved one with a lifetime times out.
            bool running = Progress.Visibility == System.Windows.Visibility.Visible;
            // The gauge shows only for a resolved message that has a lifetime.
            StatusTimerBar.Visibility = running || statusLife == null
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Running work or a null lifetime leaves the overlay up with no timer.
            if (running || statusLife is not { } life) return; // no life on the long lived ones
            statusTimer.Interval = life;
            statusTimer.Start();
            // Shrinks from full width to nothing over the same time the
            // message holds, so the gauge and the timeout can never disagree.
            StatusTimerScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, 0, life));
        }

        /// <summary>
        /// Stops the one-shot timer and hides the overlay, unless work has started since the timer
        /// began. In that case the message stays, and the Progress hook re-times it when the work
        /// ends.
        /// </summary>
        void OnStatusTimer(object? sender, EventArgs e)
        {
            statusTimer?.Stop();
            // A message about running work stays until the work ends; the
            // brief confirmations time out instead.
            if (Progress.Visibility == System.Windows.Visibility.Visible) return;
            StatusOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The user's own dismissal, which hides the message whatever its lifetime.
        /// </summary>
        void OnCloseStatus(object? sender, RoutedEventArgs e)
        {
            statusTimer?.Stop();
            StatusOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// True when any word is a substring of text; string.Contains(string) compares ordinally
        /// and is case-sensitive. An empty word list yields false.
        /// </summary>
        static bool Has(string text, params string[] words) => words.Any(text.Contains);

        /// <summary>Adding an image lays out its card before it can be found, so the highlight is set once the layout has run.</summary>
        void HighlightRecentSoon() => Dispatcher.BeginInvoke(new System.Action(HighlightRecent), System.Windows.Threading.DispatcherPriority.Loaded);

        /// <summary>Marks the current result in the gallery so it shows where you are.</summary>
        void HighlightRecent()
        {
            // Items whose containers are not generated, or whose first visual child is not a
            // Border, are skipped and keep their current look.
            if (closed) return;
            foreach (var item in RecentImages.Items)
            {
                if (item is not RenderHistoryCard card) continue;
                if (RecentImages.ItemContainerGenerator.ContainerFromItem(item) is not System.Windows.Controls.ContentPresenter presenter
                    || VisualTreeHelper.GetChildrenCount(presenter) == 0
                    || VisualTreeHelper.GetChild(presenter, 0) is not Border tile) continue;
                // Exactly one tile is marked: the one whose entry Id equals
                // currentResultSessionId. Every other tile is painted with the plain area brush.
                bool current = card.Entry.Id == currentResultSessionId;
                tile.SetResourceReference(Border.BackgroundProperty, current ? AppStyleKeys.PrimaryBrush : AppStyleKeys.Area);
                tile.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, current ? AppStyleKeys.SecondaryForegroundBrush : AppStyleKeys.MutedBorderBrush);
            }
        }
        /// <summary>
        /// An explicit outdoor or indoor choice wins. Otherwise the detected scene is used only if
        /// it is outdoor or indoor and was detected for the current source. Any other case gives
        /// null.
        /// </summary>
        string? EffectiveStudioScene
        {
            get
            {
                string scene = SelectedScene.Scene;
                if (scene == RenderSceneOptions.OutdoorScene || scene == RenderSceneOptions.IndoorScene) return SelectedScene.Scene;
                return detectedSceneCapture == source && (detectedScene == RenderSceneOptions.OutdoorScene || detectedScene == RenderSceneOptions.IndoorScene) ? detectedScene : null;
            }
        }

        /// <summary>
        /// Read-only CLR wrapper over the dependency property; InitializeStudio binds its value.
        /// </summary>
        public ImageSource? StudioBackdropSource => (ImageSource?)GetValue(StudioBackdropSourceProperty);

        /// <summary>
        /// An open drawer hides the phone title, context, finish card, summary and extras here,
        /// plus matching parts of the Textures view, and References handles its own. Global tools
        /// show only when the drawer is open on DetailPage.
        /// </summary>
        void SetDrawerSpace(bool open)
        {
            PhoneTitle.Visibility = PhoneSceneContext.Visibility = FinishCard.Visibility = PhoneSummary.Visibility = PhoneExtras.Visibility = open ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // The global tools only show while the detail drawer is open.
            PhoneGlobalTools.Visibility = open && activePage == DetailPage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            References.SetDrawerSpace(open);
            Textures.PhoneTitle.Visibility = Textures.PhoneGlobalTools.Visibility = Textures.ModeTabs.Visibility = Textures.TextureActions.Visibility = open ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Binds the backdrop to Comparison and sets studioReady, which OnStudioLayoutUpdated,
        /// OnWorkspaceChanged and SelectStudioScene all wait for. It then starts from the render
        /// tab. The save timer's tick applies the area.
        /// </summary>
        void InitializeStudio()
        {
            SetBinding(StudioBackdropSourceProperty, new System.Windows.Data.Binding(AppText.Get(AppTextKey.StudioReference_ImageDisplay_)) { Source = Comparison });
            studioReady = true;
            previousStudioTab = RenderTab;
            studioSaveTimer.Tick += (_, _) => ApplyArea();
            // A scene change made in References goes through the same gate as the segment buttons.
            References.SceneModeChanged += scene => SelectStudioScene(scene);
            UpdateStudioScene();
        }

        /// <summary>
        /// Closing is cancelled when ApplyArea returns false or when an expected exception occurs;
        /// in the exception case the message is shown in Status. The draft is flushed only after
        /// the area has been applied.
        /// </summary>
        void OnStudioClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (!ApplyArea()) { e.Cancel = true; return; }
                References.FlushDraft();
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                Status.Text = AppText.Get(AppTextKey.GeminiApiWindow_ApplyArea_ReviewInformationFailed_Text) + ex.Message;
                e.Cancel = true;
            }
        }

        // Detail and Configuration follow the key actions, so a single
        // place decides when they are allowed.
        internal void BindWorkspaceTools(WorkspaceTools tools)
        {
            // Both tools bind IsEnabled to the same KeyActions property path, so they switch
            // together.
            tools.Detail.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(AppText.Get(AppTextKey.CameraFrameWindow_ImageDisplay_Cs1731_Text)) { Source = KeyActions });
            tools.Configuration.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(AppText.Get(AppTextKey.CameraFrameWindow_ImageDisplay_Cs1731_Text)) { Source = KeyActions });
        }

        internal void OpenWorkspaceTool(string tool)
        {
            // Refuses while a job, a capture or texture work is running.
            if (cancellation != null || capturePending || Textures.IsWorking) return; // the job still owns the Studio
            // Maps the tool name to a drawer page; any unmatched name opens ApiPage.
            FrameworkElement page = tool == AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) ? DetailPage
                : tool == AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_) ? RecentPage
                : tool == AppText.Get(AppTextKey.Help_AiGuide_Heading) ? HelpPage
                : ApiPage;
            ShowDrawer(page, null);
            // Opening the review tool also syncs its checkbox and shows the review for the current
            // photo.
            if (tool == AppText.Get(AppTextKey.GeminiApiWindow_ImageDisplay_))
            {
                AutoReview.IsChecked = AutoReviewOn;
                ShowReviewForCurrentPhoto();
            }
        }

        /// <summary>
        /// Runs on every layout pass. Once the source no longer matches the capture that produced
        /// the detected scene, the detection is dropped and the scene control updated, and the
        /// drawer is then re-placed.
        /// </summary>
        void OnStudioLayoutUpdated(object? sender, EventArgs e)
        {
            if (studioReady && detectedSceneCapture != null && detectedSceneCapture != source)
            {
                detectedSceneCapture = null;
                detectedScene = null;
                UpdateStudioScene();
            }
            PositionStudioDrawer();
        }

        void PositionStudioDrawer()
        {
            // Nothing to place until a page is open and the layout parts exist.
            if (activePage == null || DrawerOverlay == null || MainShell == null) return;
            // The drawer covers the content area of whichever tab is selected, with the sidebar
            // area as the default.
            var contentArea = WorkspaceTabs.SelectedItem == ReferenceTab
                ? References.StudioContentArea
                : WorkspaceTabs.SelectedItem == TextureTab ? Textures.StudioContentArea : SidebarContentArea;
            // A hidden or zero-sized area leaves the drawer where it is.
            if (!contentArea.IsVisible || contentArea.ActualWidth < 1 || contentArea.ActualHeight < 1) return;

            // The area's top-left corner in MainShell coordinates becomes the drawer's margin.
            var offset = contentArea.TransformToAncestor(MainShell).Transform(new Point());
            var margin = new Thickness(offset.X, offset.Y, 0, 0);
            // These properties are written only on a real change, over 0.5 pixels or from an unset
            // NaN width or height. Each write triggers another layout pass and this handler again,
            // so writing every time would keep layout running.
            if (DrawerOverlay.Margin != margin) DrawerOverlay.Margin = margin;
            if (Math.Abs(DrawerOverlay.Width - contentArea.ActualWidth) > 0.5 || double.IsNaN(DrawerOverlay.Width)) DrawerOverlay.Width = contentArea.ActualWidth;
            if (Math.Abs(DrawerOverlay.Height - contentArea.ActualHeight) > 0.5 || double.IsNaN(DrawerOverlay.Height)) DrawerOverlay.Height = contentArea.ActualHeight;
        }

        void OnWorkspaceChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors, so only changes raised by
            // WorkspaceTabs itself are handled; programmatic rollbacks are ignored through
            // synchronizingStudio.
            if (!studioReady || synchronizingStudio || e.Source != WorkspaceTabs) return;
            try
            {
                References.FlushDraft();
                // A refusal from FinishDrawer is raised as an exception carrying the current
                // status text, so it shares the rollback path below.
                if (!FinishDrawer(false)) throw new InvalidOperationException(Status.Text);
                previousStudioTab = WorkspaceTabs.SelectedItem as TabItem;
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // The flag stops the restored selection from re-entering this handler; when there
                // is no previous tab, the view falls back to RenderTab.
                synchronizingStudio = true;
                WorkspaceTabs.SelectedItem = previousStudioTab ?? RenderTab;
                synchronizingStudio = false;
                Status.Text = AppText.Get(AppTextKey.GeminiApiWindow_Studio_ImageAsReferenceInformationFailed_Text) + ex.Message;
            }
        }

        void OnSceneSegment(object sender, RoutedEventArgs e)
        {
            // Only radio buttons with a string Tag select a scene.
            if (sender is System.Windows.Controls.RadioButton { Tag: string scene }) SelectStudioScene(scene);
        }

        /// <summary>
        /// Does nothing before the Studio is ready, during a rollback, or when the scene is
        /// unchanged. When FinishDrawer refuses, the segment is redrawn from the current selection.
        /// Otherwise the scene is applied and saved with the project specs.
        /// </summary>
        void SelectStudioScene(string scene)
        {
            if (!studioReady || synchronizingStudio) return;
            if (SelectedScene.Scene == scene) return;
            if (!FinishDrawer(false))
            {
                UpdateStudioScene();
                return;
            }
            // The scene must match an Id in RenderSceneOptions.Scenes; First throws when none
            // matches.
            SceneType.SelectedItem = RenderSceneOptions.Scenes.First(c => c.Id == scene);
            SaveProjectSpecs(selectedSpecs, Directions.Text, scene, specificationTab);
        }
    }
}
