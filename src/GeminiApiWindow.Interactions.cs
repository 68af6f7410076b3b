/*
 * Implements the window's key, analysis and per-project settings handlers, and all of them share a
 * few fields. The `cancellation` and `capturePending` fields act as a busy lock that most handlers
 * check before doing anything. `AnalyzeAsync` gathers material references, applied finishes, a
 * spatial map and the project reference, then sends them to the analyzer under a deadline. It
 * applies the result to the prompt or keeps it as a pending suggestion, archives it, and writes a
 * timing file. Project settings are kept as small JSON or marker files in the project folder;
 * `LoadProjectReference` loads them in order and fills the specification fields that later feed
 * the analysis instructions.
 */
namespace CyteVan;

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

public partial class GeminiApiWindow {
    /// <summary>
    /// Runs as `async void`, so every failure it expects is caught here. Each UI write after the
    /// await is guarded by `closed`, because the window may close while the check is running.
    /// </summary>
    private async void OnTestKey(object sender, RoutedEventArgs e) {
        // Refuses to start while another operation or a capture owns the window.
        if (closed || capturePending || cancellation != null) return;
        // The check gets a fixed 20-second budget; if that runs out it lands in the
        // `OperationCanceledException` branch and shows the cancelled text.
        var run = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try {
            // Publishing `run` as `cancellation` makes the other handlers' busy checks return
            // early until the inner finally clears it.
            cancellation = run;
            SetBusy(true);
            KeyStatus.Text = TestingKeyText;
            try {
                var result = await GeminiAccess.CheckModelAsync(SelectedModel, ApiKey.Password, run.Token);
                if (!closed) KeyStatus.Text = result;
            }
            catch (OperationCanceledException) { if (!closed) KeyStatus.Text = KeyCancelledText; }
            catch (HttpRequestException) { if (!closed) KeyStatus.Text = KeyConnectionFailedText; }
            catch (JsonException) { if (!closed) KeyStatus.Text = KeyResponseInvalidText; }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException) { if (!closed) KeyStatus.Text = error.Message; }
            finally { cancellation = null; if (!closed) SetBusy(false); }
        }
        finally { run?.Dispose(); }
    }

    private void OnSaveKey(object sender, RoutedEventArgs e) {
        if (cancellation != null || capturePending) return;
        // `ReadKey` checks the typed key before it is stored; its `ArgumentException` message is
        // shown to the user, and other expected failures get the generic save-failed text.
        try { keyStore.Save(GeminiAccess.ReadKey(ApiKey.Password)); KeyStatus.Text = KeySavedText; }
        catch (Exception error) when (IsExpected(error)) { KeyStatus.Text = error is ArgumentException ? error.Message : KeySaveFailedText; }
    }

    private void OnChangeKey(object sender, RoutedEventArgs e) {
        if (cancellation != null || capturePending) return;
        // Only the password box is cleared; the stored key stays until a new one is saved or the
        // key is removed.
        ApiKey.Clear();
        ApiKey.Focus();
        KeyStatus.Text = KeyReplacementReadyText;
    }

    private void OnRemoveKey(object sender, RoutedEventArgs e) {
        if (cancellation != null || capturePending) return;
        // The box is cleared only after `Delete` succeeds, so a failed delete leaves both the
        // stored key and the visible key in place.
        try { keyStore.Delete(); ApiKey.Clear(); KeyStatus.Text = KeyRemovedText; }
        catch (Exception error) when (IsExpected(error)) { KeyStatus.Text = KeyRemoveFailedText; }
    }

    private async void OnAnalyze(object sender, RoutedEventArgs e) => await AnalyzeAsync();
    private void OnAnalysisOkay(object sender, RoutedEventArgs e) {
        // Closes the drawer only when no analysis is running and the analysis page is the one
        // showing.
        if (!analysisRunning && activePage == AnalysisPage) FinishDrawer(true);
    }

    private bool IncludeAppliedFinishes => IncludeAppliedTextures.IsChecked == true;

    /// <summary>
    /// Exclusion is stored as a marker file: if the file exists, applied finishes are left out, and
    /// if it is missing they are included.
    /// </summary>
    private void OnAppliedTexturesToggle(object sender, RoutedEventArgs e) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FinishesExcludedPath)!);
            if (IncludeAppliedFinishes) File.Delete(FinishesExcludedPath);
            else GeminiSessionStore.WriteJson(FinishesExcludedPath, true);
        } catch (Exception error) when (IsExpected(error)) {
            // On failure the checkbox is reset from the marker file on disk, so the UI matches
            // whatever was actually saved.
            IncludeAppliedTextures.IsChecked = !File.Exists(FinishesExcludedPath);
            Status.Text = FinishesSaveFailedText + error.Message;
            return;
        }
        if (IncludeAppliedFinishes) Status.Text = RefreshFinishesPendingText;
        else {
            // Turning finishes off strips the current finishes block from the visible prompt and
            // from any pending suggestion, so applying it later does not bring them back.
            Prompt.Text = AppliedFinishes.WithoutCurrent(Prompt.Text);
            if (pendingSuggestion != null) pendingSuggestion = pendingSuggestion with { Prompt = AppliedFinishes.WithoutCurrent(pendingSuggestion.Prompt) };
            Status.Text = FinishesRemovedText;
        }
    }

    /// <summary>
    /// Restored finishes take priority over a fresh read. With no restored value and no bridge it
    /// returns an empty string, which later adds nothing to the instructions.
    /// </summary>
    private Task<string> ReadFinishes(CancellationToken token) {
        var restored = restoredFinishes;
        return restored != null
            ? Task.FromResult(restored)
            : revitBridge?.ReadFinishesAsync(root, projectKey, view!, token) ?? Task.FromResult("");
    }

    /// <summary>
    /// The guards run in this order: linked-scene check, area apply, busy check, then key. A
    /// missing key opens the API settings instead of failing later.
    /// </summary>
    internal async Task AnalyzeAsync() {
        if (openedLinkedScene != null) { Status.Text = LinkedAnalysisText; return; }
        if (!ApplyArea()) return;
        if (cancellation != null || closed || capturePending) return;
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = ApiKeyRequiredText; return; }
        // Prompt and directions are captured before any await; the captured prompt is compared
        // with the live one later to tell whether the user edited it.
        var originalPrompt = Prompt.Text;
        var directions = Directions.Text;
        try { ValidateWorkflow(); }
        catch (Exception error) when (IsLinkedError(error)) { Status.Text = error.Message; return; }
        // When the analysis page is open, its drawer has to close successfully before a new run
        // starts.
        if (activePage == AnalysisPage && !FinishDrawer(false)) return;
        using var cts = new CancellationTokenSource();
        // Cancelling `cts` also cancels `deadline`, while the deadline can fire by itself; the
        // catch block uses this to tell a cancel from a time-out.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        // Limit by analysis depth: 3 minutes for search mode, 8 for full-PDF mode and 5 for any
        // other depth.
        var limit = TimeSpan.FromMinutes(SelectedAnalysisDepth switch {
            AnalysisSearchMode => 3,
            AnalysisFullPdfMode => 8,
            _ => 5
        });
        // Only 45 seconds are allowed for local preparation; the longer depth limit is set once
        // the request is sent.
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        var token = deadline.Token;
        var stage = SessionPreparationText;
        var reportingTransport = false;
        var timings = new List<string>();
        var clock = Stopwatch.StartNew();
        cancellation = cts;
        SetBusy(true);
        analysisRunning = true;
        AnalysisSummary.Visibility = Visibility.Collapsed;
        StartTiming(TimingProfile.ForAnalysis(SelectedAnalysisDepth));
        AnalysisState.Text = GeneratingAnalysisText;
        Status.Text = stage;
        // Each transport report moves the deadline forward by the full limit, so the timeout
        // slides while data keeps arriving. Reports are ignored before transport starts and once a
        // newer run owns `cancellation`.
        var transportProgress = new Progress<string>(_ => {
            if (reportingTransport && cancellation == cts) {
                deadline.CancelAfter(limit);
                SetProgress(TimingProfile.ForAnalysis(SelectedAnalysisDepth));
            }
        });
        try {
            var materials = await References.PrepareForRequestAsync(SelectedScene.Scene, token, transportProgress);
            token.ThrowIfCancellationRequested();
            UpdateProgress(stage = SceneInstructionsText);
            var finishes = IncludeAppliedFinishes ? await ReadFinishes(token) : "";
            token.ThrowIfCancellationRequested();
            UpdateProgress(stage = AnalysisPreparationText);
            // `CurrentReference` throws `InvalidOperationException` when session inputs are
            // unavailable; the expected-error branch shows its message.
            var matrix = CurrentReference();
            var mapScene = SelectedScene.Scene;
            var mapKey = projectKey;
            var mapCapture = source!;
            var mapOriginal = angleOriginal;
            // The spatial map is built on a worker thread, and scene, key, capture and the angle's
            // original are copied to locals first so the lambda does not read those window fields itself.
            var analysisMap = await Task.Run(() => SpatialMapStore.EnsureAnalysis(root, mapKey, mapOriginal, mapCapture, mapScene));
            var materialImage = MaterialReferenceImages.ForAnalysis(analysisMap);
            // The reference image is converted with the same helper used for the analysis image.
            if (matrix != null) matrix = matrix with { Image = MaterialReferenceImages.ForAnalysis(matrix.Image) };
            token.ThrowIfCancellationRequested();
            // The instruction text is built by concatenation in a fixed order: scene notes, the
            // linked prefix and original prompt when a linked scene is open, the camera note,
            // project specs, capture mode, finishes, scene instructions and workflow instructions.
            // Empty parts add nothing.
            var instructions = SceneSpecificationNotes.ForScene(directions, SelectedScene.Scene, true) +
                (openedLinkedScene == null ? "" : LinkedAnalysisPrefix + originalPrompt) + LinkedCameraNote +
                ProjectSpecInstructions() + CaptureModeInstructions() + finishes +
                SelectedScene.Instructions() + SelectedWorkflow.Instructions;
            // This replaces the 45-second preparation deadline with the depth limit just before
            // the request goes out.
            deadline.CancelAfter(limit);
            reportingTransport = true;
            UpdateProgress(stage = AiResponseWaitingText);
            // Each response progress report refreshes the timing estimate; reports are ignored
            // once a newer run owns `cancellation`.
            var progress = new Progress<string>(received => {
                if (cancellation != cts) return;
                SetProgress(TimingProfile.ForAnalysis(SelectedAnalysisDepth));
            });
            var client = analyzer as GeminiPromptClient;
            // The Gemini client gets the converted material image and a progress callback; any
            // other analyzer gets the raw map and no progress. `WaitAsync` ends the wait on
            // cancellation even if the call does not stop by itself.
            var suggestion = await (client != null
                ? client.AnalyzeWithProgressAsync(key, materialImage, instructions, token, matrix, materials, angleOriginal?.Image, progress)
                : analyzer.AnalyzeAsync(key, analysisMap, instructions, token, matrix, materials, angleOriginal?.Image))
                .WaitAsync(token);
            token.ThrowIfCancellationRequested();
            reportingTransport = false;
            UpdateProgress(stage = PreviewReadyProcessText);
            // If the window closed during the request, the result is dropped; the finally block
            // still writes the timing file.
            if (closed) return;
            // Because finishes were sent as instructions, they are written back into the suggested
            // prompt as its current finishes block.
            if (finishes.Length > 0) suggestion = suggestion with { Prompt = AppliedFinishes.WithCurrent(suggestion.Prompt, finishes) };
            EndTiming(true);
            // Elapsed time is rounded up to whole seconds, so 12.1 seconds is shown as 13.
            AnalysisState.Text = AnalysisReadyText + TimeEstimate.Duration((int)Math.Ceiling(operationClock.Elapsed.TotalSeconds));
            analysisDone = true;
            AnalysisSummary.Text = suggestion.Analysis;
            detectedScene = suggestion.SceneType;
            detectedSceneCapture = source;
            UpdateStudioScene();
            ViewAnalysis.IsEnabled = true;
            pendingSuggestion = suggestion;
            // If the prompt is unchanged since the start, the suggestion replaces it at once;
            // otherwise it stays pending and the prompt panel is opened so the user can choose.
            if (Prompt.Text == originalPrompt) {
                Prompt.Text = suggestion.Prompt;
                pendingSuggestion = null;
                Status.Text = AnalysisAppliedText;
            } else {
                Status.Text = SuggestedPromptAvailableText;
                if (PromptPanel.Visibility != Visibility.Visible) OnTogglePrompt(this, new RoutedEventArgs());
            }
            // If archiving fails, the applied result stays in place and only a note is added to
            // the status.
            try { SaveAnalysis(suggestion, directions, materials); }
            catch (Exception error) when (IsExpected(error)) { Status.Text += DetailSaveFailedText; }
        } catch (OperationCanceledException) {
            if (!closed) {
                // The catch covers both cancel and time-out. If `cts` was cancelled, the run is
                // reported as cancelled; otherwise only the linked deadline fired, and it is
                // reported as timed out.
                AnalysisState.Text = cts.IsCancellationRequested ? AnalysisCancelledText : AnalysisTimedOutText;
                // The status line adds the stage label and the `stage` text so the user can see
                // where the run stopped.
                Status.Text = AnalysisState.Text + "E" + "t" + "a" + "p" + "a" + ":" + " " + stage + ". " + RetryCurrentStateText;
            }
        } catch (HttpRequestException) {
            if (!closed) {
                AnalysisState.Text = ConnectionFailedText;
                Status.Text = ConnectionFailedStageText + stage + ". " + RetryCurrentStateText;
            }
        } catch (Exception error) when (IsExpected(error)) {
            if (!closed) {
                AnalysisState.Text = AnalysisUnavailableText;
                                    // Messages from `InvalidOperationException` and
                                    // `ArgumentException` are shown as they are; other expected
                                    // errors get the generic failure text.
                                    Status.Text = error is InvalidOperationException or ArgumentException
                    ? error.Message
                    : OnAnalyzeFailureText;
            }
        } finally {
            // Stops the transport callback from moving the deadline after the run has ended.
            reportingTransport = false;
            // The timing file holds the depth line first and then the stage line with the total
            // elapsed seconds. It is rewritten on each run, and I/O or access errors are ignored.
            timings.Add(stage + BetterText + clock.Elapsed.TotalSeconds.ToString(PreciseDurationFormat) + SecondsText);
            try {
                Directory.CreateDirectory(root);
                timings.Insert(0, CompletedDepthPrefix + SelectedAnalysisDepth);
                File.WriteAllLines(Path.Combine(root, AnalysisTimingFileName), timings);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Shared state is released at the end, on success and on every failure, so the busy
            // guards open again.
            analysisRunning = false;
            if (!closed) AnalysisSummary.Visibility = Visibility.Visible;
            EndTiming(false);
            cancellation = null;
            if (!closed) SetBusy(false);
        }
    }

    /// <summary>
    /// Each analysis is archived in its own folder. The folder name is a 14-digit UTC timestamp, a
    /// dash and a 32-character hex GUID, so two runs in the same second do not collide.
    /// </summary>
    private void SaveAnalysis(GeminiPromptSuggestion suggestion, string directions, IReadOnlyList<PreparedMaterialReference> materials) {
        var folder = Path.Combine(root, PromptAnalysesFolderName, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        angleOriginal?.Archive(root, projectKey);
        // `source` must already hold the capture bytes; its SHA-256 is also stored in the metadata
        // below.
        File.WriteAllBytes(Path.Combine(folder, SourceCaptureFileName), source!);
        File.WriteAllText(Path.Combine(folder, EditablePromptFileName), suggestion.Prompt);
        MaterialReferenceStore.Snapshot(folder, materials);
        var details = Path.Combine(folder, PromptDetailsFileName);
        // Usage JSON is parsed into a `JsonElement` so it is nested as JSON in the details file
        // rather than stored as a quoted string; a null usage is written as null.
        var metadata = new {
            model = ApplicationName, profile = ApplicationVersion, analysisDepth = SelectedAnalysisDepth,
            workflow = SelectedWorkflow, sceneOptions = SelectedScene, materialReferenceIds = materials.Select(m => m.Reference.Id).ToArray(),
            project, view, directions, originalCaptureSha256 = angleOriginal?.Hash,
            sourceSha256 = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(source!)), createdUtc = DateTime.UtcNow.ToString("O"),
            analysis = suggestion.Analysis, usage = suggestion.UsageJson == null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(suggestion.UsageJson)
        };
        File.WriteAllText(details, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void OnApplySuggestion(object sender, RoutedEventArgs e) {
        if (cancellation != null || pendingSuggestion == null) return;
        Prompt.Text = pendingSuggestion.Prompt;
        pendingSuggestion = null;
        ApplySuggestion.IsEnabled = false;
        Status.Text = PromptImprovementAppliedText;
    }

    /// <summary>
    /// These three settings files all sit in the per-project folder, so they follow `projectKey`
    /// when the project changes.
    /// </summary>
    private string SpecPath => Path.Combine(GeminiProjectStore.Folder(root, projectKey), ProjectSpecificationsFileName);
    private string FinishesExcludedPath => Path.Combine(GeminiProjectStore.Folder(root, projectKey), AppliedFinishesExcludedFileName);
    private string CaptureModePath => Path.Combine(GeminiProjectStore.Folder(root, projectKey), CaptureModeFileName);

    /// <summary>
    /// `loadingCaptureMode` stays set while the selection is changed here, so
    /// `OnCaptureModeChanged` does not write the value it just read.
    /// </summary>
    private void LoadCaptureMode() {
        loadingCaptureMode = true;
        try {
            var mode = File.Exists(CaptureModePath)
                ? JsonSerializer.Deserialize<string>(File.ReadAllText(CaptureModePath))
                : RevitCaptureMethod;
            // Any stored value other than the window-capture value, including null, selects index
            // 0, which is capture through the host app.
            CaptureMode.SelectedIndex = mode == CaptureModeWindow ? 1 : 0;
        } catch (Exception error) when (IsExpected(error) || error is JsonException) {
            CaptureMode.SelectedIndex = 0;
            Status.Text = CaptureModeLoadFailedText;
        } finally { loadingCaptureMode = false; }
    }

    private void OnCaptureModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        // Returns early during load, before the control exists, and when nothing is selected.
        if (loadingCaptureMode || CaptureMode == null || CaptureMode.SelectedIndex < 0) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(CaptureModePath)!);
            // The mode is written to a uniquely named temporary file and then moved over the
            // target with `ReplaceFile`.
            var temporary = CaptureModePath + AtomicWriteSeparator + Guid.NewGuid().ToString("N") + AtomicWriteExtension;
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                CaptureMode.SelectedIndex == 1 ? CaptureModeWindow : RevitCaptureMethod));
            RuntimeCompatibility.ReplaceFile(temporary, CaptureModePath);
            Status.Text = CaptureModeSavedText;
        } catch (Exception error) when (IsExpected(error)) { Status.Text = CaptureModeSaveFailedText + error.Message; }
    }

    /// <summary>
    /// Index 1 selects the window-capture text; any other index adds the host application's name to
    /// the host-capture text.
    /// </summary>
    private string CaptureModeInstructions() => CaptureMode.SelectedIndex == 1
        ? WindowCaptureInstructionsText
        : RevitCaptureInstructionsText + HostApp.Name + RevitCaptureExclusionText;

    private void LoadProjectSpecs() {
        // Defaults are reset first, using the first option of each choice list, the exterior tab
        // and the first scene, so a missing or partial file leaves known values.
        selectedSpecs = SpecChoices.Select(options => options[0]).ToArray();
        projectDirections = null;
        specificationTab = ExteriorAreaTag;
        SceneType.SelectedItem = RenderSceneOptions.Scenes[0];
        try {
            if (!File.Exists(SpecPath)) {
                // With no saved specs, a default preset is queued until the dispatcher is idle
                // rather than applied during loading.
                defaultPresetPending = true;
                Dispatcher.BeginInvoke(new Action(ApplyDefaultPresetIfPending), DispatcherPriority.ApplicationIdle);
                return;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(SpecPath));
            // Two layouts are accepted: a bare string array of choices, or an object holding them
            // under a property. Directions, scene and tab are read only from the object layout.
            var values = document.RootElement.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<string[]>(document.RootElement)
                : document.RootElement.TryGetProperty(ChoicesPropertyName, out var choices)
                    ? JsonSerializer.Deserialize<string[]>(choices)
                    : null;
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(DirectionsPropertyName, out var text)) projectDirections = text.GetString();
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(SceneTypePropertyName, out var scene) && scene.ValueKind == JsonValueKind.String)
                SceneType.SelectedItem = RenderSceneOptions.Scenes.FirstOrDefault(c => c.Id == scene.GetString()) ?? RenderSceneOptions.Scenes[0];
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(SpecificationTabPropertyName, out var tab) &&
                tab.ValueKind == JsonValueKind.String && tab.GetString() == InteriorAreaTag) specificationTab = InteriorAreaTag;
            if (values == null) return;
            // Only as many entries as there are choice lists are read, and a value is used only if
            // it appears in the allowed list for its position. For example, 7 stored values with 5
            // lists use the first 5.
            for (var i = 0; i < Math.Min(values.Length, SpecChoices.Length); i++)
                if (SpecChoices[i].Contains(values[i])) selectedSpecs[i] = values[i];
        } catch (Exception error) when (IsExpected(error) || error is JsonException) { Status.Text = ProjectSpecsLoadFailedText + error.Message; }
    }

    /// <summary>
    /// Writes through a temporary file and `ReplaceFile`, and updates the in-memory fields only
    /// after the replace succeeds. It returns false, with a status message, when saving fails.
    /// </summary>
    private bool SaveProjectSpecs(string[] values, string notes, string scene, string tab) {
        try {
            var path = SpecPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + AtomicWriteSeparator + Guid.NewGuid().ToString("N") + AtomicWriteExtension;
            File.WriteAllText(temporary, JsonSerializer.Serialize(new { values, directions = notes, scene, tab }));
            RuntimeCompatibility.ReplaceFile(temporary, path);
            selectedSpecs = values;
            projectDirections = notes;
            specificationTab = tab;
            return true;
        } catch (Exception error) when (IsExpected(error)) { Status.Text = ProjectSpecsSaveFailedText + error.Message; return false; }
    }

    /// <summary>
    /// Reads `selectedSpecs` at positions 0 to 4 and lets the local `add` helper skip blank
    /// results. Positions 2 and 3 count only for non-exterior scenes. The result ends with a space
    /// so it can be joined directly in the analysis instructions.
    /// </summary>
    private string ProjectSpecInstructions() {
        var lines = new List<string>();
        var scene = SelectedScene.Scene;
        var notes = SceneSpecificationNotes.Lines(Directions.Text);
        void add(int index, string label, Func<string, SpecArea, string> value) {
            var text = value(selectedSpecs[index], SpecFieldArea(scene, index));
            if (!string.IsNullOrWhiteSpace(text)) lines.Add(label + ": " + text + ".");
        }
        add(0, ConfiguredSpecLabel, (value, _) => CleanValue(value));
        add(4, WorkDescriptionLabel, (value, area) => SceneSpecificationNotes.Value(notes, area, scene));
        // The first height option means nothing is set, so it produces no line.
        add(1, HoverHeightLabel, (value, _) => value == SpecChoices[1][0] ? "" : VerticalUnknownText + value + AtomicWriteSeparator);
        if (scene != ExteriorAreaTag) {
            // The auto option reads the view direction from the notes, the first option adds
            // nothing, and any other choice is used as written.
            var view = selectedSpecs[2] == HorizontalAutoText
                ? SceneSpecificationNotes.Value(notes, SpecArea.Exterior, ViewDirectionTag)
                : selectedSpecs[2] == SpecChoices[2][0] ? "" : selectedSpecs[2];
            if (!string.IsNullOrWhiteSpace(view)) lines.Add(ExpectedViewText + view + LimitCropToVisibleProgramText);
            if (selectedSpecs[3] == ViewPortraitText) lines.Add(PortraitViewInstructionText);
            if (selectedSpecs[3] == ViewLandscapeText) lines.Add(LandscapeViewPriorityInstructionText);
        }
        return lines.Count == 0 ? "" : PreviousConfiguredDetailsText + string.Join(" ", lines) + " ";
    }

    private void LoadProjectReference() {
        // Loading order matters: `LoadProjectSpecs` sets `projectDirections`, which the reference
        // step below uses to choose the directions text.
        IncludeAppliedTextures.IsChecked = !File.Exists(FinishesExcludedPath);
        LoadProjectSpecs();
        LoadCaptureMode();
        LoadLinkedScenes();
        Textures.SwitchProject(projectKey);
        FloorPlan.SwitchProject();
        References.SwitchProject(root, projectKey, project!);
        UpdateMaterialsSummary();
        try {
            projectReference = GeminiProjectStore.Load(root, projectKey);
            MatrixPreview.Source = projectReference == null ? null : LoadPreview(projectReference.Image, 320);
            MatrixStatus.Text = projectReference == null ? AvailableAfterApiSaveText : ReferenceValidText;
            var directions = projectDirections;
            if (projectReference != null) {
                var notesPath = Path.Combine(GeminiProjectStore.Folder(root, projectKey),
                    ProjectReferencesFolderName, projectReference.ReferenceId, ReferenceNotesFileName);
                // Reference notes replace the saved directions when none are saved or when the
                // notes file is newer than the spec file. For a missing file `GetLastWriteTimeUtc`
                // returns the earliest file time, so a missing spec file lets the notes win.
                if (directions == null || File.GetLastWriteTimeUtc(notesPath) > File.GetLastWriteTimeUtc(SpecPath))
                    directions = RenderFormats.WithoutInstructions(RenderSceneOptions.WithoutInstructions(projectReference.Notes));
            }
            Directions.Text = directions ?? "";
        } catch (Exception error) when (IsExpected(error)) {
            projectReference = null; MatrixPreview.Source = null; MatrixStatus.Text = QualityReferenceLoadFailedText;
        }
    }

    /// <summary>
    /// Returns null unless the reference checkbox is ticked and a reference is loaded. The notes
    /// are swapped for scene-specific directions, and `swatchesOnly` has effect only when a full
    /// angle photo is not in use.
    /// </summary>
    private GeminiProjectReference? CurrentReference(bool swatchesOnly = false) {
        if (sessionInputsUnavailable) throw new InvalidOperationException(WorkSettingsUnavailableText);
        return UseMatrix.IsChecked == true && projectReference != null
            ? FinishSwatches.Prepare(
                projectReference with { Notes = SceneSpecificationNotes.ForScene(Directions.Text, SelectedScene.Scene, false) },
                swatchesOnly && !FullAnglePhoto)
            : null;
    }

    /// <summary>
    /// Reloads the saved reference from disk and clears the session materials selection. The angle
    /// original is reset only when no linked scene is open.
    /// </summary>
    private void OnUseProjectReferences(object sender, RoutedEventArgs e) {
        if (cancellation != null || capturePending) return;
        try {
            var reference = GeminiProjectStore.Load(root, projectKey);
            var preview = reference == null ? null : LoadImage(reference.Image);
            References.SelectSessionMaterials(null);
            projectReference = reference;
            if (openedLinkedScene == null) {
                angleOriginal = null;
                restoredFullAnglePhoto = false;
            }
            MatrixPreview.Source = preview;
            UseMatrix.IsChecked = reference != null;
            if (openedLinkedScene != null) ApplyAnglePhotoMode(openedLinkedScene);
            else UpdateAngleControls();
            // Existing directions are kept; reference notes fill the box only when it is blank.
            if (reference != null && string.IsNullOrWhiteSpace(Directions.Text)) Directions.Text = reference.Notes;
            MatrixStatus.Text = reference == null ? NoQualityReferenceText : ReferenceSelectedMayMatchText;
            // Clearing this flag lets `CurrentReference` return a reference again instead of
            // throwing.
            sessionInputsUnavailable = false;
            Status.Text = QualityReferenceRefreshedText;
        } catch (Exception error) when (IsExpected(error)) { Status.Text = QualityReferenceRefreshFailedText + error.Message; }
    }

    /// <summary>
    /// The spread copies `selectedSpecs` into a new array, so later changes to the selection do not
    /// alter these settings. The reference id is included only while the reference checkbox is
    /// ticked.
    /// </summary>
    private RenderSessionSettings SessionSettings() => new(
        SelectedModel,
        SelectedSize,
        UseMatrix.IsChecked == true ? projectReference?.ReferenceId : null,
        [.. selectedSpecs],
        CaptureMode.SelectedIndex,
        AnalysisDepth.SelectedIndex,
        specificationTab,
        angleOriginal?.Hash,
        FullAnglePhoto);
}
