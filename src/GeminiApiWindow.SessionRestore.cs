/*
 * Stores a project reference image, restores saved render sessions and locks the window while a
 * render runs. A reference can come from the current result or from an image file. Either way it
 * is saved through the project store, shown as a preview, switched on in the project-mode controls
 * and, when linked scenes exist, its id is written into the linked-scene record. Clearing reverses
 * those steps. RestartRender resets the stored specs, materials and capture mode before it clears
 * the in-memory state. OnResume and RestoreSession reload the newest session: they check its
 * source hash, then RestoreInputs reapplies the saved model, resolution, specs, materials and
 * reference. Most handlers return early while a cancellation source exists or a capture is
 * pending, so they cannot run during a render.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow
{
    /// <summary>
    /// Saves the bytes as the project reference, then puts the window into reference mode. A null
    /// sourceHash means the image has no known source capture, as with a loaded file.
    /// </summary>
    void SaveProjectReference(byte[] bytes, string prompt, string? sourceHash = null)
    {
        // The store save runs first, so if it throws, none of the UI changes below happen.
        projectReference = GeminiProjectStore.Save(root, projectKey, project, bytes, Directions.Text, prompt, sourceHash);
        pendingSuggestion = null;
        ApplySuggestion.IsEnabled = false;
        MatrixPreview.Source = LoadPreview(bytes, 320);
        ProjectMode.SelectedIndex = 1;
        LockProjectMaterials.IsChecked = true;
        // The prompt is replaced unless the reference was made from the opened linked scene's own
        // source. For example, a result whose source hash equals openedLinkedScene.Hash keeps the
        // prompt the user wrote; a loaded file (null hash) gets AnglePrompt.
        if (openedLinkedScene == null || sourceHash != openedLinkedScene.Hash) Prompt.Text = AnglePrompt;
        UseMatrix.IsChecked = true;
        // The linked record is touched only when the linked-scene list shows items. When this
        // throws, the reference is already saved and the controls above are already set.
        if (LinkedSceneList.Items.Count > 0)
        {
            // The id is copied into a local so the update lambda captures the reference from this
            // save.
            var referenceId = projectReference.ReferenceId;
            try { LinkedStore.Update(current => current with { Render = current.Render with { MatrixId = referenceId } }); }
            catch (Exception error) when (IsLinkedError(error))
            {
                // Linked-store errors are rethrown as IOException with a localized prefix, and the
                // original error is kept as the inner exception.
                throw new IOException(Texts.Get("referenceMatrix.attachLinkedFailed") + error.Message, error);
            }
        }

        if (openedLinkedScene != null) ApplyAnglePhotoMode(openedLinkedScene);
        LinkNextView.IsChecked = true;
        MatrixStatus.Text = Texts.Get("referenceMatrix.statusDefined");
    }

    /// <summary>
    /// Clears the reference, both in storage and in the window. The linked record is cleared before
    /// the project store is deactivated. If the linked update fails, the catch leaves the reference
    /// active and the controls unchanged.
    /// </summary>
    void OnClearMatrix(object sender, System.Windows.RoutedEventArgs e)
    {
        if (closed || cancellation is not null || capturePending) return;
        try
        {
            // This checks the stored linked list, not the UI list. It also turns off
            // FullAnglePhoto, because a full-angle photo is tied to the reference.
            if (LinkedStore.List().Count > 0)
                LinkedStore.Update(current => current with
                {
                    Render = current.Render with
                    {
                        MatrixId = null,
                        FullAnglePhoto = false
                    }
                });
            GeminiProjectStore.Deactivate(root, projectKey);
            projectReference = null;
            restoredFullAnglePhoto = false;
            MatrixPreview.Source = null;
            UseMatrix.IsChecked = false;
            LinkNextView.IsChecked = false;
            ProjectMode.SelectedIndex = 0;
            pendingSuggestion = null;
            ApplySuggestion.IsEnabled = false;
            // Runs after restoredFullAnglePhoto is reset, so the angle controls reflect the
            // cleared state.
            UpdateAngleControls();
            MatrixStatus.Text = Texts.Get("referenceMatrix.statusEmpty");
            Status.Text = Texts.Get("referenceMatrix.removed");
        }
        catch (Exception error) when (IsLinkedError(error))
        {
            Status.Text = Texts.Get("referenceMatrix.updateFailed") + error.Message;
        }
    }

    /// <summary>
    /// Promotes the current result to the project reference. The hash comes from source, the input
    /// capture, not from the result. Hex(Sha256(source)) therefore lets SaveProjectReference tell
    /// whether the result came from the opened linked scene.
    /// </summary>
    void OnSetMatrix(object sender, System.Windows.RoutedEventArgs e)
    {
        if (cancellation is not null || result is null) return;
        try
        {
            SaveProjectReference(result, resultPrompt, RuntimeCompatibility.Hex(
                RuntimeCompatibility.Sha256(source)));
            Status.Text = Texts.Get("referenceMatrix.attached");
        }
        catch (Exception error) when (IsExpected(error))
        {
            Status.Text = Texts.Get("referenceMatrix.useFailed") + error.Message;
        }
    }

    /// <summary>
    /// Approves the shown result as this angle, once its room is known: it becomes the project
    /// reference, and the approval names its session and that reference, in the opened linked
    /// angle's file or else the project's.
    /// </summary>
    void OnApproveAngle(object sender, System.Windows.RoutedEventArgs e)
    {
        if (currentResultSessionId is null || !AskRoomForNewApproval(currentResultSessionId)) return;
        var before = projectReference;
        OnSetMatrix(sender, e);
        if (projectReference is null || ReferenceEquals(before, projectReference)) return;
        try
        {
            GeminiSessionStore.WriteJson(CurrentApprovalPath(), new ApprovedAngle(currentResultSessionId, projectReference.ReferenceId));
            UpdatePhotoSequence();
        }
        catch (Exception error) when (IsExpected(error))
        {
            Status.Text = Texts.Get("referenceMatrix.useFailed") + error.Message;
        }
    }

    void OnLoadMatrix(object sender, System.Windows.RoutedEventArgs e)
    {
        if (cancellation is not null || capturePending) return;
        var dialog = new OpenFileDialog { Filter = Texts.Get("referenceMatrix.dialogFilter"), Title = Texts.Get("referenceMatrix.dialogTitle"), CheckFileExists = true };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null) ends
        // the handler.
        if (dialog.ShowDialog(this) != true) return;
        LoadMatrixFile(dialog.FileName);
    }

    /// <summary>
    /// Reads, checks and saves an image file as the reference. The busy guard is repeated here
    /// because the method can be called without the dialog handler.
    /// </summary>
    void LoadMatrixFile(string fileName)
    {
        if (cancellation is not null || capturePending) return;
        try
        {
            // The limit is 100 × 1024 × 1024 = 104,857,600 bytes. It is checked from file metadata
            // before the whole file is read into memory.
            if (new FileInfo(fileName).Length > 100 * 1024 * 1024)
                throw new IOException(Texts.Get("referenceMatrix.fileTooLarge"));
            byte[] matrix = File.ReadAllBytes(fileName);
            GeminiSessionStore.ImageExtension(matrix);
            CheckImage(matrix);
            // No source hash is passed, so the prompt logic in SaveProjectReference treats the
            // file as unrelated to any linked scene.
            SaveProjectReference(matrix, Texts.Get("referenceMatrix.promptDefault"));
            Status.Text = Texts.Get("referenceMatrix.loaded");
        }
        catch (Exception error) when (IsExpected(error))
        {
            Status.Text = Texts.Get("referenceMatrix.loadFailed") + error.Message;
        }
    }
    /// <summary>
    /// The instruction is trimmed, and no reference photos are attached to a plain edit.
    /// </summary>
    void OnLocalEdit(object sender, System.Windows.RoutedEventArgs e) =>
        ApplyLocalEdit(EditInstruction.Text.Trim(), Array.Empty<ChatPhoto>());

    /// <summary>
    /// Because this is async void, an exception thrown by ApplyLocalEditAsync is not returned to
    /// the caller; it is raised on the dispatcher.
    /// </summary>
    async void ApplyLocalEdit(string instruction, System.Collections.Generic.IReadOnlyList<ChatPhoto> references) =>
        await ApplyLocalEditAsync(instruction, references);

    /// <summary>
    /// Locks or unlocks the controls for a render. The timing text is only shown here, never
    /// hidden. Prompt stays enabled and editable in both states.
    /// </summary>
    void SetBusy(bool busy)
    {
        if (busy) TimingText.Visibility = Visibility.Visible;
        Analyze.IsEnabled = Directions.IsEnabled = Settings.IsEnabled = KeyActions.IsEnabled =
            Generate.IsEnabled = Resume.IsEnabled = History.IsEnabled = RecentImages.IsEnabled =
            Restart.IsEnabled = !busy;
        ChatComposer.IsEnabled = !busy;
        // The analyze step is disabled at once. On unlock, its state is left to
        // UpdateGenerateLock, which is queued at Background priority so it runs after the current
        // dispatcher work.
        if (busy) AnalyzeStep.IsEnabled = false;
        else Dispatcher.BeginInvoke(new Action(UpdateGenerateLock), System.Windows.Threading.DispatcherPriority.Background);
        ApiKey.IsEnabled = SceneSegments.IsEnabled = ProjectSpecControls.IsEnabled =
            RenderPage.IsEnabled = !busy;
        if (areaEditor is not null) areaEditor.IsEnabled = !busy;
        ScenePage.IsEnabled = EnvironmentPage.IsEnabled = AnalysisDepth.IsEnabled = ProjectMode.IsEnabled =
            LockProjectMaterials.IsEnabled = CreatePost.IsEnabled = !busy;
        ProjectReferences.IsEnabled = !busy;
        LinkedPanel.IsEnabled = Comparison.PhotoVersions.IsEnabled = !busy;
        UpdateLiveCaptureButtons();
        // Export and set-as-reference also need an existing result, so after an unlock they stay
        // disabled until a render has produced one.
        ExportFormat.IsEnabled = !busy && result is not null;
        TextureTab.IsEnabled = ReferenceTab.IsEnabled = !busy;
        UseMatrix.IsEnabled = LoadMatrix.IsEnabled = !busy;
        SetMatrix.IsEnabled = !busy && result is not null;
        Prompt.IsEnabled = true;
        Prompt.IsReadOnly = false;
        ApplySuggestion.IsEnabled = !busy && pendingSuggestion is not null;
        IncludeAppliedTextures.IsEnabled = !busy;
        // Resets the label, which OnCancel may have changed to the stopping text.
        Cancel.Content = Texts.Get("composer.stop");
        // With no cancellation source, the comparison gives null == false, which is false. So the
        // button is enabled only while busy and before a cancel is requested.
        Cancel.IsEnabled = busy && cancellation?.IsCancellationRequested == false;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Writes the session's cost and settings receipt as indented JSON in the session folder,
    /// overwriting any earlier one. If an approved-angle file exists, the workflow is recorded as
    /// approved-angle mode with locked materials, and that angle's reference id is used. Otherwise
    /// the selected workflow is used, and the reference id is recorded only while UseMatrix is
    /// checked.
    /// </summary>
    void WriteReceipt(GeminiSession session, string model, string size, string state, string? usage, string? requestedRatio = null)
    {
        string receipt = Path.Combine(GeminiSessionStore.Folder(root, session.Id), Texts.Get("files.receipt"));
        var approvedAngle = ReadApprovedAngle(Path.Combine(
            GeminiSessionStore.Folder(root, session.Id), Texts.Get("files.approvedAngle")));
        // The requested ratio overrides the format's default aspect ratio. The usage text is
        // parsed into a JsonElement so it is nested as JSON rather than quoted; a null usage
        // writes null, and invalid JSON throws.
        File.WriteAllText(receipt, JsonSerializer.Serialize(new
        {
            model,
            photographicProfile = Texts.Get("modes.image"),
            resolution = size,
            materialReferenceIds = session.MaterialReferenceIds,
            formatId = session.FormatId,
            sceneOptions = session.SceneOptions,
            aspectRatio = requestedRatio ?? RenderFormats.Get(session.FormatId).AspectRatio,
            state,
            baseOutputUsd = GeminiImageClient.BaseOutputUsd(model, size),
            priceReferenceDate = Texts.Get("pricing.referenceDate"),
            projectKey = session.ProjectKey,
            workflow = approvedAngle is null ? SelectedWorkflow
                : new ProjectRenderWorkflow(Texts.Get("projectMode.approvedAngle"), true),
            matrixReferenceId = approvedAngle?.ReferenceId ??
                (UseMatrix.IsChecked == true ? projectReference?.ReferenceId : null),
            updatedUtc = DateTime.UtcNow.ToString(Texts.Get("formats.utcTimestamp")),
            usage = usage is null ? default(JsonElement?) : JsonSerializer.Deserialize<JsonElement>(usage)
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Best-effort receipt with no usage data. A null session is skipped, and expected errors are
    /// swallowed so the render flow continues.
    /// </summary>
    void TryReceipt(GeminiSession session, string model, string size, string state)
    {
        if (session is null) return;
        try { WriteReceipt(session, model, size, state, null); }
        catch (Exception error) when (IsExpected(error)) { }
    }

    /// <summary>
    /// The button is disabled and relabelled before cancellation is requested. A second click is
    /// ignored by the guard, and the render stops only when code watching the token reacts. SetBusy
    /// later restores the label.
    /// </summary>
    void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        Cancel.IsEnabled = false;
        Cancel.Content = Texts.Get("localEdit.stopping");
        cancellation.Cancel();
    }

    /// <summary>
    /// Sets closed early so guarded handlers such as OnClearMatrix and RestartRender do nothing
    /// during shutdown. The timing handler is unhooked, any running render is cancelled and the key
    /// box is cleared. The draft flush comes last, and its expected errors are ignored.
    /// </summary>
    void OnClosed(object sender, EventArgs e)
    {
        studioSaveTimer.Stop();
        closed = true;
        EndTiming(false);
        timingTimer.Tick -= UpdateElapsed;
        cancellation?.Cancel();
        Textures.Shutdown();
        revitBridge?.Dispose();
        ApiKey.Clear();
        try { References.FlushDraft(); }
        catch (Exception error) when (IsExpected(error)) { }
    }

    void OnKey(object sender, System.Windows.RoutedEventArgs e)
    {
        // Opens the key page through the shell. A Win32Exception, raised when nothing can handle
        // the address, is caught with the expected errors.
        try { Process.Start(new ProcessStartInfo("https://aistudio.google.com/apikey") { UseShellExecute = true }); }
        catch (Exception error) when (IsExpected(error) || error is System.ComponentModel.Win32Exception)
        {
            Status.Text = Texts.Get("key.openUnavailable");
        }
    }
    void OnRestart(object sender, System.Windows.RoutedEventArgs e) => RestartRender();

    /// <summary>
    /// Resets the studio in two phases. The stored settings are reset first. Any expected failure
    /// there, or a false result from SaveProjectSpecs, returns before the in-memory state is
    /// touched, though the drawer is already dismissed.
    /// </summary>
    internal void RestartRender()
    {
        if (cancellation is not null || closed || capturePending) return;
        DismissDrawer(false);
        try
        {
            // The first option of each spec choice is saved as the default set.
            if (!SaveProjectSpecs(SpecChoices.Select(options => options[0]).ToArray(), Texts.Get("text.default"), Texts.Get("project.document"), "Texturas"))
                return;
            GeminiSessionStore.WriteJson(FinishesExcludedPath, true);
            IncludeAppliedTextures.IsChecked = false;
            // The session selection is emptied, each active material is saved disabled, and then
            // the selection is set to null.
            References.SelectSessionMaterials(Array.Empty<PreparedMaterialReference>());
            foreach (MaterialReference staged in MaterialReferenceStore.Active(root, projectKey, Texts.Get("project.document")))
                MaterialReferenceStore.Save(root, projectKey, staged with { Enabled = false });
            References.SelectSessionMaterials(null);
            GeminiProjectStore.Deactivate(root, projectKey);
            Textures.ClearRenderSelection();
            // File.Delete does not throw when the file is missing. LoadCaptureMode then reads the
            // mode again with no saved file present.
            File.Delete(CaptureModePath);
            LoadCaptureMode();
        }
        catch (Exception error) when (IsExpected(error))
        {
            Status.Text = Texts.Get("restart.failed") + error.Message;
            return;
        }

        sessionInputsUnavailable = false;
        projectReference = null;
        restoredApproval = null;
        restoredFinishes = null;
        detectedSceneCapture = null;
        detectedScene = null;
        ClearChat();
        unsavedPhotos.Clear();
        EditInstruction.Clear();
        LinkNextView.IsChecked = false;
        MatrixPreview.Source = null;
        MatrixStatus.Text = Texts.Get("referenceMatrix.statusEmpty");
        LeaveLinkedAngle();
        UseMatrix.IsChecked = false;
        ProjectMode.SelectedIndex = 0;
        LockProjectMaterials.IsChecked = true;
        Directions.Clear();
        Prompt.Clear();
        Model.SelectedIndex = 0;
        // Resolution and analysis depth default to their second items. RestoreInputs falls back to
        // the same resolution index.
        Resolution.SelectedIndex = 1;
        AnalysisDepth.SelectedIndex = 1;
        SetFormatSelection(RenderFormats.All[0]);
        SceneType.SelectedIndex = SceneAtmosphere.SelectedIndex = SceneLights.SelectedIndex = 0;
        Comparison.ViewMode = ImageViewMode.Original;
        result = null;
        displayResult = null;
        resultLogo = LogoSnapshot.Empty;
        resultPrompt = Texts.Get("restart.emptyPrompt");
        currentResultSessionId = null;
        pendingSuggestion = null;
        Comparison.AfterSource = null;
        // 50 puts the before/after divider in the middle.
        Comparison.Position = 50;
        Placeholder.Visibility = Visibility.Collapsed;
        Save.IsEnabled = SaveClean.IsEnabled = false;
        ExportFormat.IsEnabled = false;
        SetMatrix.IsEnabled = false;
        ApplySuggestion.IsEnabled = false;
        ViewAnalysis.IsEnabled = false;
        AnalysisState.Text = Texts.Get("modelAnalysis.waitingPromptValue");
        AnalysisSummary.Text = Texts.Get("restart.noPreviousImage");
        Progress.Visibility = Visibility.Collapsed;
        UpdateStudioScene(); UpdateMaterialsSummary(); UpdatePhotoSequence();
        Status.Text = Texts.Get("restart.ready");
        Prompt.Focus();
    }

    /// <summary>
    /// Reopens the most recent saved session. Both a missing session and an expected read failure
    /// are reported in the status bar.
    /// </summary>
    void OnResume(object sender, System.Windows.RoutedEventArgs e)
    {
        if (cancellation is not null || capturePending) return;

        try
        {
            GeminiSession? session = GeminiSessionStore.ReadLatest(root);
            if (session == null)
            {
                Status.Text = Texts.Get("session.notFound");
                return;
            }

            RestoreSession(session);
        }
        catch (Exception error) when (IsExpected(error))
        {
            Status.Text = Texts.Get("session.resumeFailed") + error.Message;
        }
    }

    /// <summary>
    /// Loads a saved session into the window. The source PNG's SHA-256 must match the stored hash.
    /// Otherwise an IOException is thrown before source, project, reference and controls are
    /// replaced; only analysisDone has already changed.
    /// </summary>
    void RestoreSession(GeminiSession session)
    {
        analysisDone = true;
        byte[] restored = File.ReadAllBytes(Path.Combine(
            GeminiSessionStore.Folder(root, session.Id), Texts.Get("files.sourcePng")));
         if (RuntimeCompatibility.Hex(
                RuntimeCompatibility.Sha256(restored)) != session.SourceSha256)
             throw new IOException(Texts.Get("session.sourceModified"));

         BitmapImage preview = LoadImage(restored);
         string folder = GeminiSessionStore.Folder(root, session.Id);
        // The approved angle is ignored when this session id is listed as a detached photo in the
        // project's linked-scenes store. The store key falls back to one derived from the project
        // name when the session has none.
        var approvedAngle = new LinkedScenesStore(root,
            session.ProjectKey ?? GeminiProjectStore.KeyFromModel(Texts.Get("project.name"), session.ProjectName,
                Texts.Get("project.defaultView"))).DetachedPhotos().Contains(session.Id) ? null : ReadApprovedAngle(Path.Combine(
                folder, Texts.Get("files.approvedAngle")));
        AnglePhoto? savedAngle = ReadSessionPhoto(session);
        // The current photo is remembered before the chat and source are replaced.
        RememberUnsavedPhoto();
        restoredFinishes = AppliedFinishes.FromSavedPrompt(session.Prompt);
        ClearChat();
        source = restored;
        project = session.ProjectName;
        view = session.ViewName;
        projectKey = session.ProjectKey ?? GeminiProjectStore.KeyFromModel(Texts.Get("project.name"), project,
            Texts.Get("project.defaultView"));
        // Approval is kept together with the project key and source hash it belongs to.
        restoredApproval = approvedAngle is null ? null : (projectKey, session.SourceSha256, approvedAngle);
        // RestoreInputs runs next and clears projectReference. The session's saved reference id,
        // not the project's active reference, therefore decides what stays attached.
        LoadProjectReference();
        string matrixStatus = RestoreInputs(session, folder, out var workflow);
        pendingSuggestion = null;
        ApplySuggestion.IsEnabled = false;
        ViewAnalysis.IsEnabled = false;
        AnalysisState.Text = Texts.Get("modelAnalysis.waitingPromptValue");
        AnalysisSummary.Text = Texts.Get("restart.prompt");
        Comparison.BeforeSource = preview;
        string promptPath = Path.Combine(folder, Texts.Get("files.promptTxt"));
        string directionsPath = Path.Combine(folder, Texts.Get("files.directionsTxt"));
        // A saved prompt file wins. Otherwise the session prompt is used with its workflow, scene
        // and format instructions removed. The restored finishes are appended only while applied
        // finishes are included.
        Prompt.Text = AppliedFinishes.WithCurrent(File.Exists(promptPath) ? File.ReadAllText(promptPath) :
            RenderFormats.WithoutInstructions(RenderSceneOptions.WithoutInstructions(ProjectRenderWorkflow.WithoutInstructions(session.Prompt))),
            IncludeAppliedFinishes ? restoredFinishes : Texts.Get("text.default"));
        Directions.Text = File.Exists(directionsPath) ? File.ReadAllText(directionsPath) : Texts.Get("text.default");
        Comparison.Position = 50;
        ViewLabel.Text = project + Texts.Get("viewLabel.separator") + view + Texts.Get("restart.viewLabelUnavailable");
        ShowPhoto(savedAngle);
        Placeholder.Visibility = savedAngle is null ? Visibility.Visible : Visibility.Collapsed;
        SetFormatSelection(RenderFormats.Get(session.FormatId));
        RestoreSceneOptions(session.SceneOptions);
        // First throws if no item's tag matches the restored workflow mode.
        ProjectMode.SelectedItem = ProjectMode.Items.Cast<ComboBoxItem>().First(
            item => (string)item.Tag! == workflow.Mode);
        LockProjectMaterials.IsChecked = workflow.LockMaterials;
        UpdateFormatPresentation();
        resultPrompt = session.Prompt;
        if (activePage == ApiPage) DismissDrawer(false);
        // History refresh runs in the background and is not awaited.
        _ = RefreshHistoryAsync();
        // The status joins the restore message, any photo warning, and the text returned by
        // RestoreInputs.
        Status.Text = (savedAngle is null ? Texts.Get("session.restoredCanvas") : Texts.Get("session.restoredPhoto")) +
            savedAngle?.Warning +
            matrixStatus;
    }

    /// <summary>
    /// Reapplies a session's saved inputs and returns a status suffix. The controls are reset to
    /// standard workflow, no reference and no materials first, and sessionInputsUnavailable stays
    /// true until every step succeeds. On an expected error the defaults remain and the error text
    /// is returned.
    /// </summary>
    string RestoreInputs(GeminiSession session, string folder, out ProjectRenderWorkflow workflow)
    {
        workflow = new ProjectRenderWorkflow(Texts.Get("projectMode.standard"), true);
        sessionInputsUnavailable = true;
        UseMatrix.IsChecked = false;
        projectReference = null;
        MatrixPreview.Source = null;
        MatrixStatus.Text = Texts.Get("referenceMatrix.statusEmpty");
        References.SelectSessionMaterials(Array.Empty<PreparedMaterialReference>());
        try
        {
            // Settings may come from a different input session. If so, only model and resolution
            // are taken from the displayed session, when it saved them.
            var settingsSession = RenderSessionSettings.InputSession(root, session);
            string settingsFolder = GeminiSessionStore.Folder(root, settingsSession.Id);
            workflow = ProjectRenderWorkflow.Load(settingsFolder);
            var saved = RenderSessionSettings.Load(settingsFolder);
            if (settingsSession.Id != session.Id)
            {
                var display = RenderSessionSettings.Load(folder);
                saved = saved with
                {
                    Model = display.Model ?? saved.Model,
                    Resolution = display.Resolution ?? saved.Resolution
                };
            }
            // An unmatched model or resolution falls back to the first or second item, and the
            // returned text notes the defaults.
            var model = Model.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag! == saved.Model);
            var resolution = Resolution.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Content! == saved.Resolution);
            Model.SelectedItem = model ?? Model.Items[0];
            Resolution.SelectedItem = resolution ?? Resolution.Items[1];
            string[]? savedSpecs = saved.Specifications;
            // Specs are accepted only as a full match: same count, and each value in its choice
            // list. For example, with three choices, a saved array of two is ignored.
            if (savedSpecs?.Length == SpecChoices.Length &&
                savedSpecs.Select((value, i) => SpecChoices[i].Contains(value)).All(valid => valid))
                selectedSpecs = savedSpecs;
            // The tab is kept only when it equals one of the two accepted values.
            if (saved.SpecificationTab is "Texturas" or "Texturas" + "pecificaçaoo")
                specificationTab = saved.SpecificationTab;
            // Capture modes outside 0–1 and analysis depths outside 0–2 are skipped, so the
            // current selection stays.
            if (saved.CaptureMode is >= 0 and <= 1)
            {
                // The flag is set while the selection changes and reset in finally, even if the
                // change throws.
                loadingCaptureMode = true;
                try { CaptureMode.SelectedIndex = saved.CaptureMode.Value; }
                finally { loadingCaptureMode = false; }
            }
            if (saved.AnalysisDepth is >= 0 and <= 2)
                AnalysisDepth.SelectedIndex = saved.AnalysisDepth.Value;
            var materials = MaterialReferenceStore.LoadSnapshot(settingsFolder, settingsSession.MaterialReferenceIds);
            // A failed archive load jumps to the catch, so the reference stays cleared.
            if (saved.MatrixId is not null)
            {
                var archived = GeminiProjectStore.LoadReference(root, projectKey, saved.MatrixId);
                MatrixPreview.Source = LoadPreview(archived.Image, 320);
                projectReference = archived;
                UseMatrix.IsChecked = true;
                MatrixStatus.Text = Texts.Get("referenceMatrix.statusAttached");
            }
            var materialSceneOriginal = saved.OriginalHash is null ? null :
                OriginalCapture.Load(root, projectKey, saved.OriginalHash);
            References.SelectSessionMaterials(materials);
            angleOriginal = materialSceneOriginal;
            restoredFullAnglePhoto = saved.FullAnglePhoto;
            UpdateAngleControls();
            sessionInputsUnavailable = false;
            // Missing specs and defaulted settings each add a note to the returned text.
            string state = saved.Specifications is null ? Texts.Get("session.specificationsUnavailable") : Texts.Get("text.default");
            if (model is null || resolution is null)
                state += Texts.Get("modes.settingsDefaulted");
            return state;
        }
        catch (Exception error) when (IsExpected(error))
        {
            return Texts.Get("session.directionsUnavailable") + error.Message +
                Texts.Get("session.materialsUnavailable");
        }
    }
}
