/*
 * Captures the active Revit view through a bridge and makes the captured image the "before" side
 * of the comparison. On success it also resets analysis, suggestion and photo state. Capture is
 * guarded by the closed, capturePending and cancellation flags so that only one request runs at a
 * time, and it is bounded by a short wait followed by a longer one. Scene, format, analysis depth
 * and workflow selectors feed computed properties that validation and rendering read back, and
 * their change handlers refresh cost, estimates and status hints. A logo editor applies a
 * signature to the current result and writes the signed image into the session folder, while small
 * modal dialogs show the analysis text or an enlarged editor bound to a prompt box.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CyteVan
{
    public partial class GeminiApiWindow : Window, IFloorPlanHost
    {
        /// <summary>
        /// Returns true only when a capture was received and applied. Every guard, cancellation or
        /// expected error returns false, and most guard reasons reach Status only when userRefresh
        /// is set. When pickedCapture is supplied, its task replaces the bridge request.
        /// </summary>
        private async Task<bool> CaptureFromRevitAsync(bool captureOnly, bool activeAngle = false,
            bool temporaryFormat = false, bool keepDrawer = false, string? expectedView = null,
            bool userRefresh = false,
            Func<Task<RevitCaptureResult>>? pickedCapture = null)
        {
            if (closed)
                return false;
            if (revitBridge == null)
            {
                // Rejected calls report a reason only for user-started refreshes, so automatic
                // captures fail without a message.
                if (userRefresh)
                    Status.Text = HostApp.Text(akx.bhk.aht());
                return false;
            }
            // A second capture while one is pending is refused; the flag is cleared in the finally
            // block.
            if (capturePending)
            {
                if (userRefresh)
                    Status.Text = akx.bhk.ahU();
                return false;
            }
            // A non-null cancellation source means another long operation is running, so capture
            // is refused.
            if (cancellation != null)
            {
                if (userRefresh)
                    Status.Text = akx.bhk.ahu();
                return false;
            }

            // While a saved angle preview is shown, only an active-angle or user refresh may
            // replace it.
            if (savedAnglePreview && !activeAngle && !userRefresh)
                return false;
            // keepDrawer lets callers such as the format handler skip closing the drawer;
            // otherwise a drawer that FinishDrawer will not close aborts the capture.
            if (!keepDrawer && !FinishDrawer(false))
                return false;

            // The pending flag is set before the first await so that re-entrant calls are
            // rejected; Cancel stays disabled because capture relies on its own timeouts.
            capturePending = true;
            SetBusy(true);
            Cancel.IsEnabled = false;
            Status.Text = akx.bhk.ahV();
            try
            {
                // Directions, project key and scene are read before awaiting, so the result can be
                // compared with them and they can be restored if LoadProjectReference replaces
                // them.
                string keptDirections = Directions.Text;
                string keptKey = projectKey;
                object keptScene = SceneType.SelectedItem;
                Task<RevitCaptureResult> request = pickedCapture?.Invoke()
                    ?? revitBridge.RequestAsync(SelectedFormat, captureOnly, activeAngle, temporaryFormat);
                // After 8 seconds the status switches to a waiting message. After a further 52
                // seconds (60 in total) the bridge's pending request is cancelled if it supports
                // that, and an exception is thrown.
                if (await Task.WhenAny(request, Task.Delay(8000)) != request)
                {
                    if (closed)
                        return false;
                    Status.Text = HostApp.Text(akx.bhk.ahv());
                    if (await Task.WhenAny(request, Task.Delay(52000)) != request)
                    {
                        (revitBridge as ICancelableViewBridge)?.CancelPending();
                        throw new InvalidOperationException(HostApp.Text(akx.bhk.ahW()));
                    }
                }
                RevitCaptureResult captured = await request;
                if (closed)
                    return false;
                // An active-angle capture must come from the same project as before; a different
                // project key is rejected.
                if (activeAngle && captured.ProjectKey != keptKey)
                    throw new ArgumentException(akx.bhk.ahw());
                if (expectedView != null && captured.ViewName != expectedView)
                    throw new InvalidOperationException(HostApp.Text(
                        $"{akx.bhk.ahX()}{captured.ViewName}{akx.bhk.ahx()}{expectedView}{akx.bhk.ahY()}"));
                // The image is decoded before any field changes, so a failed decode leaves the
                // previous capture in place.
                var before = await LoadImageAsync(captured.Image);
                // sameProject needs both the same project key and the same view name. unchanged
                // also needs byte-identical images, so recapturing an unedited view keeps the
                // analysis mark.
                bool sameProject = keptKey == captured.ProjectKey && view == captured.ViewName;
                bool unchanged = sameProject
                    && source.AsSpan().SequenceEqual(captured.Image);
                // When the same view already has a result, that result stays on screen and no
                // stored photo is looked up.
                bool restoredExpected = sameProject && result != null;
                // Runs before the fields are overwritten, while they still describe the previous
                // capture.
                RememberUnsavedPhoto();
                string restoreStatus = akx.bhk.bD();
                // The stored photo is found by project key, view name and the hex SHA-256 of the
                // captured bytes; restoreStatus is appended to the final status.
                AnglePhoto? expected = restoredExpected
                    ? null
                    : PhotoForCapture(captured.ProjectKey, captured.ViewName,
                        RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(captured.Image)), out restoreStatus);
                LeaveLinkedAngle();
                savedAnglePreview = false;
                restoredFinishes = null;
                // Chat history is cleared only when the project or the view changes.
                if (!sameProject)
                    ClearChat();
                source = captured.Image;
                project = captured.ProjectName;
                view = captured.ViewName;
                projectKey = captured.ProjectKey;
                // The analysis mark is reset only when the image bytes differ.
                if (!unchanged)
                    MarkAnalysis(false);
                if (!restoredExpected)
                    ShowPhoto(expected);
                Comparison.BeforeSource = before;
                // The comparison restarts in original mode with the slider centred.
                Comparison.Position = 50;
                Comparison.ViewMode = ImageViewMode.Original;
                pendingSuggestion = null;
                ApplySuggestion.IsEnabled = false;
                ViewAnalysis.IsEnabled = false;
                AnalysisState.Text = akx.bhk.yN();
                AnalysisSummary.Text = akx.bhk.ahy();
                Placeholder.Visibility = Visibility.Collapsed;
                ViewLabel.Text = project + akx.bhk.BZ() + view;
                // A project change reloads the reference and resets the unavailable-inputs flag.
                // UseMatrix is checked only if a reference was found.
                if (keptKey != projectKey)
                {
                    LoadProjectReference();
                    sessionInputsUnavailable = false;
                    UseMatrix.IsChecked = projectReference != null;
                }
                else if (activeAngle && projectReference == null && !sessionInputsUnavailable)
                {
                    // The reload may overwrite the directions and scene, so the values kept before
                    // the await are put back.
                    LoadProjectReference();
                    Directions.Text = keptDirections;
                    SceneType.SelectedItem = keptScene;
                }
                // With a reference present and LinkNextView checked, an active-angle capture
                // switches ProjectMode to its second entry and loads the angle prompt.
                if (activeAngle && projectReference != null && LinkNextView.IsChecked == true)
                {
                    ProjectMode.SelectedIndex = 1;
                    UseMatrix.IsChecked = true;
                    Prompt.Text = AnglePrompt;
                    Comparison.ViewMode = ImageViewMode.Original;
                }
                UpdateFormatPresentation();
                RefreshHistoryAsync(false);
                // Status priority: crop change first, then temporary format, then active angle
                // with the view name, otherwise the generic message. The photo restore note is
                // always appended.
                Status.Text = (captured.CropChanged
                    ? akx.bhk.aIB()
                    : temporaryFormat
                        ? akx.bhk.aIa()
                        : activeAngle
                            ? akx.bhk.ahz() + view + akx.bhk.aIA()
                            : akx.bhk.ahZ())
                    + restoreStatus;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Exceptions that IsExpected rejects are not caught here and propagate to the
                // caller.
                if (!closed)
                    Status.Text = akx.bhk.aIb();
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                if (!closed)
                    Status.Text = ex.Message;
            }
            finally
            {
                // For active-angle captures the workflow hint mirrors the final status, including
                // failure messages. The closed checks keep a closed window's UI untouched.
                if (activeAngle && !closed)
                    WorkflowHint.Text = Status.Text;
                capturePending = false;
                if (!closed)
                    SetBusy(false);
            }
            return false;
        }

        private void OnOpenTextureTab(object sender, RoutedEventArgs e)
        {
            // The texture tab opens only once the drawer has been finished.
            if (FinishDrawer(false))
                WorkspaceTabs.SelectedItem = TextureTab;
        }

        private void UpdateMaterialsSummary()
        {
            // The null checks let this run before the named elements are assigned.
            if (MaterialsSummary != null && References != null)
                MaterialsSummary.Text = References.Summary(SelectedScene.Scene);
            // The status hint changes only when an analysis can be viewed and nothing is running.
            if (ViewAnalysis?.IsEnabled == true && cancellation == null && !capturePending)
                Status.Text = akx.bhk.aBM();
        }

        /// <summary>
        /// Builds options from three combo boxes and falls back to fixed default ids when nothing,
        /// or something other than a SceneChoice, is selected.
        /// </summary>
        private RenderSceneOptions SelectedScene
            => new(((SceneType.SelectedItem as SceneChoice)?.Id ?? akx.bhk.Od()),
                ((SceneAtmosphere.SelectedItem as SceneChoice)?.Id ?? akx.bhk.PZ()),
                ((SceneLights.SelectedItem as SceneChoice)?.Id ?? akx.bhk.PZ()));

        private void OnSceneSelection(object sender, SelectionChangedEventArgs e)
        {
            UpdateStudioScene();
            UpdateMaterialsSummary();
            if (ViewAnalysis?.IsEnabled == true && cancellation == null && !capturePending)
                Status.Text = akx.bhk.aBm();
        }

        private void RestoreSceneOptions(RenderSceneOptions stored)
        {
            // Normalizing first is what lets each First call find a matching choice; First throws
            // InvalidOperationException if none matches.
            RenderSceneOptions options = RenderSceneOptions.Normalize(stored);
            SceneType.SelectedItem = RenderSceneOptions.Scenes
                .First(c => c.Id == options.Scene);
            SceneAtmosphere.SelectedItem = RenderSceneOptions.Atmospheres
                .First(c => c.Id == options.Atmosphere);
            SceneLights.SelectedItem = RenderSceneOptions.LightStates
                .First(c => c.Id == options.Lights);
        }

        private void OnViewAnalysis(object sender, RoutedEventArgs e)
        {
            // Shows a read-only copy of the summary in a modal window owned by this one. The
            // TextBox style is copied so the copy looks like the main window.
            var text = new TextBox
            {
                Text = AnalysisSummary.Text, IsReadOnly = true, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(18), Padding = new Thickness(12), FontSize = 14
            };
            var viewer = new Window
            {
                Owner = this, Title = akx.bhk.aBN(), Width = 1000, Height = 760,
                MinWidth = 650, MinHeight = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = text
            };
            Appearance.Attach(viewer);
            viewer.SetResourceReference(Control.BackgroundProperty, akx.bhk.bl());
            viewer.Resources[typeof(TextBox)] = FindResource(typeof(TextBox));
            viewer.ShowDialog();
        }

        private RenderFormat SelectedFormat => ImageFormat.SelectedItem as RenderFormat ?? RenderFormats.All[0];

        private void SetFormatSelection(RenderFormat format)
        {
            // The flag makes OnImageFormat skip recapture for programmatic changes; finally resets
            // it even if the setter throws.
            restoringFormat = true;
            try { ImageFormat.SelectedItem = format; }
            finally { restoringFormat = false; }
        }

        private async void OnImageFormat(object sender, SelectionChangedEventArgs e)
        {
            // Presentation always updates. A recapture runs only when idle and when no saved
            // preview, linked scene or restored approval is active.
            UpdateFormatPresentation();
            if (restoringFormat || closed || cancellation != null || capturePending
                || revitBridge == null || savedAnglePreview || openedLinkedScene != null
                || restoredApproval.HasValue)
                return;
            RenderFormat previous = e.RemovedItems.OfType<RenderFormat>().FirstOrDefault();
            // If the capture fails, the previous format is reselected through SetFormatSelection
            // so that reselection does not start another capture.
            bool changed = await CaptureFromRevitAsync(false, keepDrawer: true);
            if (!closed && !changed && previous != null)
                SetFormatSelection(previous);
        }

        private void UpdateFormatPresentation()
        {
            if (FormatDescription == null || FormatShape == null)
                return;
            var format = SelectedFormat;
            foreach (var quickFormat in QuickFormats.Children.OfType<Button>())
            {
                // A quick-format button is highlighted when its Tag equals the selected format's
                // id.
                bool selected = quickFormat.Tag as string == format.Id;
                quickFormat.SetResourceReference(Control.BackgroundProperty,
                    selected ? akx.bhk.fb() : akx.bhk.cr());
                quickFormat.SetResourceReference(Control.ForegroundProperty,
                    selected ? akx.bhk.fc() : akx.bhk.cV());
                quickFormat.SetResourceReference(Control.BorderBrushProperty,
                    selected ? akx.bhk.fb() : akx.bhk.cY());
            }
            FormatDescription.Text = format.Description;
            Comparison.OutputFormat = format;
            ComparisonCaption.ToolTip = format.AspectRatio == null
                ? akx.bhk.aBo()
                : akx.bhk.aBn() + format.AspectRatio + akx.bhk.BZ() + format.Width + akx.bhk.cA()
                    + format.Height + akx.bhk.aBO();
            // Without a fixed aspect ratio, the before image's pixel ratio is used, or 3:2 when
            // there is no image. The shape fits a 64-unit box: 1920x1080 gives 1.78, so width 64
            // and height 36; 1080x1920 gives 0.5625, so width 36 and height 64.
            double ratio = format.AspectRatio == null
                ? (Comparison.BeforeSource is BitmapSource before
                    ? (double)before.PixelWidth / before.PixelHeight
                    : 3.0 / 2.0)
                : (double)format.Width / format.Height;
            FormatShape.Width = ratio >= 1.0 ? 64 : 64 * ratio;
            FormatShape.Height = ratio >= 1.0 ? 64 / ratio : 64;
        }

        /// <summary>
        /// Both casts throw when nothing is selected, which is why UpdateCost checks the selections
        /// first.
        /// </summary>
        private string SelectedModel => ((ComboBoxItem)Model.SelectedItem).Tag.ToString()!;
        private string SelectedSize => ((ComboBoxItem)Resolution.SelectedItem).Content.ToString()!;

        private void OnSidebarToggled(object sender, RoutedEventArgs e)
        {
            if (Sidebar == null || SidebarColumn == null || SidebarGap == null || SidebarToggle == null)
                return;
            // If the drawer cannot be finished, the toggle is set back to match the sidebar's
            // actual visibility.
            if (studioReady && !FinishDrawer(false))
            {
                SidebarToggle.IsChecked = Sidebar.Visibility == Visibility.Visible;
                return;
            }
            bool show = SidebarToggle.IsChecked == true;
            Sidebar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // A shown sidebar is 380 wide with a minimum of 320; a hidden one takes no width.
            SidebarColumn.MinWidth = show ? 320 : 0;
            SidebarColumn.Width = show ? new GridLength(380) : new GridLength(0);
            References?.SetStudioVisible(show);
            Textures?.SetStudioVisible(show);
            SidebarGap.Width = new GridLength(show ? 12 : 0);
            SidebarToggle.Content = show ? akx.bhk.aBp() : akx.bhk.aBP();
        }

        private void OnSelection(object sender, SelectionChangedEventArgs e)
        {
            UpdateCost();
            RefreshEstimates();
            SyncWorkflowSegments();
        }

        private void OnQuickFormat(object sender, RoutedEventArgs e)
        {
            // Ignored while busy; the button's Tag is a format id passed to RenderFormats.Get.
            if (cancellation != null || capturePending)
                return;
            if (sender is Button { Tag: string id })
                ImageFormat.SelectedItem = RenderFormats.Get(id);
        }

        private string SelectedAnalysisDepth
            => GeminiPromptClient.NormalizeDepth(
                (AnalysisDepth?.SelectedItem as ComboBoxItem)?.Tag as string);

        private void OnAnalysisDepthChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshEstimates();
            // The analyze button label follows the normalized depth, with a fallback label for any
            // other value.
            if (Analyze != null)
                Analyze.Content = akx.bhk.aBr() + (SelectedAnalysisDepth switch
                {
                    var depth when depth == akx.bhk.ln() => akx.bhk.aBQ(),
                    var depth when depth == akx.bhk.lO() => akx.bhk.aBq(),
                    _ => akx.bhk.aBR()
                });
            SyncWorkflowSegments();
        }

        private ProjectRenderWorkflow SelectedWorkflow
        {
            get
            {
                // Falls back to a fixed mode tag when no mode is selected. The materials lock
                // counts as on unless the checkbox is explicitly unchecked, so a null state or a
                // missing control also means on.
                string? tag = (ProjectMode?.SelectedItem as ComboBoxItem)?.Tag as string;
                tag ??= akx.bhk.nU();
                return new ProjectRenderWorkflow(tag, LockProjectMaterials?.IsChecked != false);
            }
        }

        private void OnProjectModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WorkflowHint != null)
                WorkflowHint.Text = SelectedWorkflow.Mode switch
                {
                    var mode when mode == akx.bhk.nV() => FullAnglePhoto
                        ? akx.bhk.aBS()
                        : akx.bhk.aBs(),
                    var mode when mode == akx.bhk.nW() => akx.bhk.aBT(),
                    var mode when mode == akx.bhk.Ch() => akx.bhk.aBt(),
                    _ => akx.bhk.aBU()
                };
        }

        private void ValidateWorkflow()
        {
            // Throws when session inputs are unavailable. For a linked scene it first resyncs the
            // reference before validating.
            if (sessionInputsUnavailable)
                throw new ArgumentException(akx.bhk.aBu());
            var linked = openedLinkedScene;
            if (linked != null)
            {
                var inputs = LinkedStore.RenderInputs(linked);
                // With no stored reference id, the project's default is loaded. An id equal to the
                // current reference reuses it; any other id is loaded by id.
                var reference = inputs.Item1 == null
                    ? GeminiProjectStore.Load(root, projectKey)
                    : projectReference?.ReferenceId == inputs.Item1
                        ? projectReference
                        : GeminiProjectStore.LoadReference(root, projectKey, inputs.Item1);
                // Preview, reference and linked scene change only if the reference or the
                // approved-photo flag differs, while the angle original is always refreshed.
                if (reference?.ReferenceId != projectReference?.ReferenceId
                    || inputs.Item2 != linked.UseApprovedPhoto)
                {
                    MatrixPreview.Source = reference == null
                        ? null : LoadPreview(reference.Image, 320);
                    projectReference = reference;
                    openedLinkedScene = linked with { UseApprovedPhoto = inputs.Item2 };
                    ApplyAnglePhotoMode(openedLinkedScene);
                }
                angleOriginal = inputs.Item3;
                UpdateAngleControls();
            }
            // The reference is passed only when UseMatrix is checked; source must already hold a
            // capture.
            SelectedWorkflow.ValidateCapture(UseMatrix.IsChecked == true ? projectReference : null, source!);
        }

        private LogoSnapshot? ConfigureEditorLogo(Window owner)
        {
            // Returns null when busy or when the editor is cancelled. The editor previews the
            // result, or the capture when there is no result.
            if (closed || cancellation != null || capturePending)
                return null;
            var editor = new ProfessionalLogoWindow(professionalLogo, result ?? source!) { Owner = owner };
            Appearance.Attach(editor);
            editor.Resources[typeof(Button)] = FindResource(typeof(Button));
            if (editor.ShowDialog() != true)
                return null;

            var signature = editor.SelectedSnapshot;
            // The logo is burned in only when a result exists. The snapshot is still saved to the
            // profile folder and becomes the default signature.
            byte[]? physical = result == null ? null : LogoOverlay.Apply(result, signature);
            signature.SaveFolder(LogoSnapshot.ProfileFolder(root));
            professionalLogo = signature;

            if (physical != null)
            {
                // The view mode is saved and set again around replacing the after image.
                ImageViewMode mode = Comparison.ViewMode;
                resultLogo = signature;
                displayResult = physical;
                Comparison.AfterSource = LoadImage(physical);
                Comparison.ViewMode = mode;
                // A failed save is reported as a warning, but the signature is still returned.
                try { SaveSignedResult(); }
                catch (Exception ex) when (IsExpected(ex))
                {
                    MessageBox.Show(owner, akx.bhk.aBV() + ex.Message,
                        akx.bhk.Nn(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            return signature;
        }

        private void SaveSignedResult()
        {
            // Needs both a session and a displayed result.
            if (currentResultSessionId == null || displayResult == null)
                return;
            string folder = GeminiSessionStore.Folder(root, currentResultSessionId);
            resultLogo.SaveFolder(Path.Combine(folder, akx.bhk.NT()));
            string signed = Path.Combine(folder, akx.bhk.Ns());
            // The signed image is written when the logo is enabled and deleted otherwise, so no
            // outdated signed file remains in the session folder.
            if (resultLogo.Settings.Enabled)
                File.WriteAllBytes(signed, displayResult);
            else if (File.Exists(signed))
                File.Delete(signed);
        }

        private void OnToggleEditors(object sender, RoutedEventArgs e)
        {
            bool show = EditorArea.Visibility != Visibility.Visible;
            EditorArea.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            RestoreEditors.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            // Focus moves to the restore button so it does not stay inside the collapsed panel.
            if (!show)
                RestoreEditors.Focus();
        }

        private void OnTogglePrompt(object sender, RoutedEventArgs e)
        {
            bool show = PromptPanel.Visibility != Visibility.Visible;
            PromptPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PromptToggle.Content = show ? akx.bhk.kd() : akx.bhk.aBv();
        }

        private void OnSupport(object sender, RoutedEventArgs e)
        {
            // Uses the first two version components, or an empty string when no version is
            // available.
            string version = typeof(GeminiApiWindow).Assembly.GetName().Version?.ToString(2) ?? "";
            string recipient = akx.bhk.aBW() + version;
            string subject = $"{akx.bhk.aBw()}{version}{akx.bhk.aBX()}{HostApp.Name}{akx.bhk.aBx()}";
            // Recipient and subject are URI-escaped before being joined to fixed pieces. A failed
            // shell launch shows a message that includes the version.
            string uri = $"{akx.bhk.aBY()}{akx.bhk.aBy()}{akx.bhk.aBZ()}"
                + $"{Uri.EscapeDataString(recipient)}{akx.bhk.aBz()}{Uri.EscapeDataString(subject)}";
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                MessageBox.Show(this, $"{akx.bhk.abA()}{akx.bhk.aBy()}{akx.bhk.aba()}{version}{akx.bhk.aw()}",
                    akx.bhk.abB());
            }
        }

        private void OnAppearance(object sender, RoutedEventArgs e)
        {
            new AppearanceWindow(this, root).ShowDialog();
        }

        private void OnExpandDirections(object sender, RoutedEventArgs e)
            => ExpandEditor(Directions, akx.bhk.abb());
        private void OnExpandPrompt(object sender, RoutedEventArgs e)
            => ExpandEditor(Prompt, akx.bhk.abC());

        private void ExpandEditor(TextBox original, string title)
        {
            // The editor is read-only when the original is read-only or disabled.
            var text = new TextBox
            {
                Text = original.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 15,
                Padding = new Thickness(18), Margin = new Thickness(16),
                IsReadOnly = original.IsReadOnly || !original.IsEnabled
            };
            var close = new Button
            {
                Content = akx.bhk.abc(), Padding = new(18, 10, 18, 10),
                Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Right
            };
            // The close button is docked at the bottom and added first, so the text box fills the
            // remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            var panel = new DockPanel();
            panel.Children.Add(close); panel.Children.Add(text);
            var window = new Window
            {
                Owner = this, Title = akx.bhk.abD() + title, Width = 1000, Height = 700,
                MinWidth = 650, MinHeight = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel
            };
            // The two-way binding with PropertyChanged pushes every keystroke straight into the
            // original box.
            text.SetBinding(TextBox.TextProperty, new Binding(akx.bhk.abd())
            { Source = original, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            close.Click += delegate { window.Close(); };
            window.SetResourceReference(Control.BackgroundProperty, akx.bhk.bl());
            window.Resources[typeof(TextBox)] = FindResource(typeof(TextBox));
            Appearance.Attach(window);
            window.Resources[typeof(Button)] = FindResource(typeof(Button));
            window.ShowDialog();
        }

        private void OnMoreActions(object sender, RoutedEventArgs e)
        {
            // The context menu is opened in code with the button set as its placement target.
            MoreActions.ContextMenu.PlacementTarget = MoreActions;
            MoreActions.ContextMenu.IsOpen = true;
        }

        private void UpdateCost()
        {
            if (Cost == null || Model?.SelectedItem == null || Resolution?.SelectedItem == null)
                return;
            // The base output price for the selected model and size is formatted with invariant
            // culture, so the decimal separator does not follow the user's locale.
            decimal amount = GeminiImageClient.BaseOutputUsd(SelectedModel, SelectedSize);
            Cost.Text = akx.bhk.abE() + amount.ToString(akx.bhk.abe(), CultureInfo.InvariantCulture)
                + akx.bhk.abF();
        }

        private async void OnGenerate(object sender, RoutedEventArgs e) => await GenerateAsync();

        private void LoadSavedKey()
        {
            try
            {
                // A missing key leaves the fields untouched; expected load errors are shown only
                // in the key status.
                string? key = keyStore.Load();
                if (key == null) return;
                ApiKey.Password = key;
                KeyStatus.Text = akx.bhk.abf();
                Status.Text = akx.bhk.abG();
            }
            catch (Exception ex) when (IsExpected(ex)) { KeyStatus.Text = akx.bhk.abg(); }
        }
    }
}
