/*
 * Manages the result photos and settings presets of the AI rendering window. Each linked capture
 * is keyed by project key, view name and capture hash. Saved history sessions for a capture are
 * read from disk and checked against their checksum, and unsaved results are kept in memory in
 * unsavedPhotos so that moving between versions never loses them. ShowPhoto is the single place
 * that sets the current result fields, and a non-null result with a null currentResultSessionId
 * marks an unsaved result. PresetDifferences compares a preset with the current settings;
 * ApplyPreset uses it to confirm changes, and RefreshPresetLabel uses it to show "(modified)".
 */
using RevitView = Autodesk.Revit.DB.View;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;

namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    /// <summary>
    /// Rebuilds the version menu for the open linked capture, starting from a hidden, empty menu.
    /// The updatingPhotoVersions flag stays set throughout, so OnPhotoVersionChanged ignores the
    /// ItemsSource and SelectedItem changes made here; the finally block clears it again on every
    /// exit.
    /// </summary>
    void RefreshPhotoVersions(bool recoverLatest = false)
    {
        var menu = Comparison.PhotoVersions;
        updatingPhotoVersions = true;
        try
        {
            menu.Visibility = Visibility.Collapsed;
            menu.ItemsSource = null;
            if (openedLinkedScene is not { } scene) return;
            var sessions = RenderHistoryStore.ForCapture(root, projectKey, scene.View, scene.Hash).ToList();
            // When recoverLatest is set and nothing is shown yet, the first session returned is
            // displayed as the latest one.
            if (recoverLatest && result is null && sessions.FirstOrDefault() is { } latest)
            {
                ShowPhoto(ReadSessionPhoto(latest));
                Comparison.ViewMode = linkedViewMode;
            }
            // Sessions are numbered from the top down, so three sessions get the labels v3/3, v2/3
            // and v1/3.
            var versions = sessions.Select((session, index) => new PhotoVersion(
                $"v{sessions.Count - index}/{sessions.Count}", session)).ToList();
            // A workspace entry with no session goes first when this capture has a remembered
            // unsaved photo, or when the shown result has never been saved.
            if (unsavedPhotos.ContainsKey((projectKey, scene.View, scene.Hash)) ||
                (result is not null && currentResultSessionId is null))
                versions.Insert(0, new PhotoVersion("Result/Workspace", null));
            if (versions.Count == 0) return;
            menu.ItemsSource = versions;
            // When no saved session is shown, currentResultSessionId is null, so this selects the
            // workspace entry, whose Session is null.
            menu.SelectedItem = versions.FirstOrDefault(v => v.Session?.Id == currentResultSessionId);
            // A lone entry that is already the shown result stays hidden, because there is nothing
            // to switch to.
            if (versions.Count > 1 || result is null) menu.Visibility = Visibility.Visible;
        }
        catch (Exception e) when (IsLinkedError(e))
        {
            Status.Text = "Photo versions could not be read: " + e.Message;
        }
        finally { updatingPhotoVersions = false; }
    }

    void OnPhotoVersionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the menu is being rebuilt, after the window has closed, or
        // while a capture or a cancellable operation is running.
        if (updatingPhotoVersions || closed || capturePending || cancellation is not null ||
            openedLinkedScene is not { } scene || Comparison.PhotoVersions.SelectedItem is not PhotoVersion version) return;
        try
        {
            // Seeing another saved result never destroys the current unsaved visualization.
            if (currentResultSessionId is null && result is not null) RememberUnsavedPhoto();
            // The workspace entry reads from the in-memory store; any other entry reads its saved
            // session from disk.
            var photo = version.Session is null
                ? unsavedPhotos.GetValueOrDefault((projectKey, scene.View, scene.Hash))
                : ReadSessionPhoto(version.Session);
            if (photo is null) throw new IOException("Photo file is missing.");
            // Compare mode is kept if it was active; any other mode switches to the result-only
            // view.
            var mode = Comparison.ViewMode == ImageViewMode.Compare ? ImageViewMode.Compare : ImageViewMode.After;
            ShowPhoto(photo);
            Comparison.ViewMode = mode;
            // A non-empty warning starts with a space, so it reads as a second sentence after the
            // period.
            Status.Text = $"{scene.Label} · {version.Label}" + "." + photo.Warning;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            // Rebuilding the menu puts the selection back in line with the photo that is still
            // shown.
            RefreshPhotoVersions();
            Status.Text = "Photo version could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// Stores the shown unsaved result under the SHA-256 hex of the source bytes. It replaces any
    /// earlier unsaved photo for the same key, falls back to the clean image when there is no
    /// display image, and leaves the session id null and the warning empty.
    /// </summary>
    void RememberUnsavedPhoto()
    {
        if (result is null || currentResultSessionId is not null) return;
        var hash = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(source!));
        unsavedPhotos[(projectKey, view!, hash)] = new(
            result, displayResult ?? result, resultLogo, resultPrompt, null, "");
    }

    /// <summary>
    /// An unsaved photo for the capture takes priority over saved history, and then it carries no
    /// warning. Read failures come back as null plus a warning rather than an exception.
    /// </summary>
    AnglePhoto? PhotoForCapture(string key, string viewName, string hash, out string warning)
    {
        warning = "";
        if (unsavedPhotos.TryGetValue((key, viewName, hash), out var unsaved)) return unsaved;
        try
        {
            var session = RenderHistoryStore.LatestForCapture(root, key, viewName, hash);
            var photo = session is null ? null : ReadSessionPhoto(session);
            warning = photo?.Warning ?? "";
            return photo;
        }
        catch (Exception e) when (IsLinkedError(e))
        {
            warning = "Saved photo could not be read: " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns null for unfinished or deleted sessions. File and checksum errors propagate to the
    /// caller's IsLinkedError filter.
    /// </summary>
    AnglePhoto? ReadSessionPhoto(GeminiSession session)
    {
        // Only completed saves are versions; deleted records are not.
        if (session.ResultFile is null || RenderHistoryStore.IsDeleted(root, session.Id)) return null;
        var bytes = File.ReadAllBytes(GeminiSessionStore.ResultPath(root, session));
        // Historical records without a digest are still accepted; a present digest is the
        // stronger same-folder corruption/mix-up signal and must match exactly.
        if (session.ResultSha256 is not null && RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes)) != session.ResultSha256)
            throw new IOException("Saved photo does not match its recorded checksum.");
        var folder = GeminiSessionStore.Folder(root, session.Id);
        try
        {
            // The display image is the clean render with the stored logos overlaid; the clean
            // bytes are kept separately.
            var stored = LogoSnapshot.LoadFolder(Path.Combine(folder, LogoSnapshot.DefaultFolderName));
            return new(bytes, LogoOverlay.Apply(bytes, stored), stored, session.Prompt, session.Id,
                "");
        }
        // A damaged companion asset never removes access to the clean render in the result history.
        catch (Exception e) when (IsExpected(e))
        {
            return new(bytes, bytes, LogoSnapshot.Empty, session.Prompt, session.Id,
                " Logos could not be loaded; showing the clean render.");
        }
    }

    /// <summary>
    /// The image is decoded before any field changes, so a failed load leaves the previous state
    /// untouched. Passing null clears the result and disables saving and export.
    /// </summary>
    void ShowPhoto(AnglePhoto? photo)
    {
        var image = photo is null ? null : LoadImage(photo.Display);
        result = photo?.Clean;
        displayResult = photo?.Display;
        resultLogo = photo?.Logo ?? LogoSnapshot.Empty;
        resultPrompt = photo?.Prompt ?? "";
        currentResultSessionId = photo?.SessionId;
        Comparison.AfterSource = image;
        UpdatePhotoSequence();
        Save.IsEnabled = SaveClean.IsEnabled = SetMatrix.IsEnabled = ExportFormat.IsEnabled = photo is not null;
    }

    /// <summary>
    /// Lines with either the current prefix or the legacy prefix count as specification lines.
    /// </summary>
    static bool IsSpecLine(string line) =>
        line.StartsWith(SceneSpecificationNotes.Prefix, StringComparison.Ordinal) ||
        line.StartsWith(SceneSpecificationNotes.LegacyPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Snapshots the current selections. IsDefault can only be true for global presets, and a
    /// project preset is scoped to projectKey, falling back to project. Only specification lines
    /// whose category is included are kept, and the free text is kept only when stability is
    /// included; otherwise Text is null.
    /// </summary>
    SettingsPreset CapturePreset(string name, string[] included, bool projectOnly, bool isDefault)
    {
        var lines = SceneSpecificationNotes.Lines(Directions.Text);
        var scene = SelectedScene;
        return new SettingsPreset
        {
            Name = name, Included = included,
            IsDefault = isDefault && !projectOnly,
            Project = projectOnly ? projectKey ?? project : null,
            ProjectName = projectOnly ? project : null,
            Model = SelectedModel, Resolution = SelectedSize,
            Scene = scene.Scene, Atmosphere = scene.Atmosphere, Lights = scene.Lights,
            Specs = selectedSpecs.ToArray(),
            Lines = lines.Where(l => IsSpecLine(l) &&
                SettingsPresetStore.LineCategory(l) is { } c && included.Contains(c)).ToList(),
            Text = included.Contains(SettingsKeys.Note) ? string.Join(Environment.NewLine,
                lines.Where(l => !IsSpecLine(l))).Trim() : null
        };
    }

    /// <summary>
    /// Returns global presets plus those scoped to the current project key or, without one, the
    /// project.
    /// </summary>
    List<SettingsPreset> VisiblePresets() => SettingsPresetStore.Load(root)
        .Where(p => p.Project is null || p.Project == (projectKey ?? project)).ToList();

    void OnSavePreset(object sender, RoutedEventArgs e)
    {
        if (closed || cancellation is not null || capturePending) return;
        // The open drawer must finish successfully before a preset is captured.
        if (!FinishDrawer(false)) return;
        var stored = SettingsPresetStore.Load(root);
        var dialog = new SavePresetWindow(project,
            stored.Where(p => p.Project is null || p.Project == (projectKey ?? project)).Select(p => p.Name))
        { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var preset = CapturePreset(dialog.PresetName!, dialog.Included, dialog.ProjectOnly, dialog.AsDefault);
            // Clears every other default flag, so at most one stored preset is marked as default.
            if (preset.IsDefault) foreach (var s in stored) s.IsDefault = false;
            stored.Add(preset);
            SettingsPresetStore.Save(root, stored);
            // A freshly captured preset matches the current settings, so the label shows it
            // without "(modified)".
            appliedPresetId = preset.Id;
            RefreshPresetLabel();
            Status.Text = "Preset " + preset.Name + " saved" + (preset.IsDefault ? ", default" : ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status.Text = "Preset was not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the scene, the specifications and the free text as the default preset, the one
    /// ApplyDefaultPresetIfPending applies to a project without saved specifications.
    /// </summary>
    void OnSetDefaultPreset(object sender, RoutedEventArgs e)
    {
        if (closed || cancellation is not null || capturePending) return;
        if (!FinishDrawer(false)) return;
        try
        {
            var stored = SettingsPresetStore.Load(root);
            var preset = CapturePreset("Default", [SettingsKeys.Diffusions, SettingsKeys.Specs, SettingsKeys.Note], false, true);
            foreach (var s in stored) s.IsDefault = false;
            stored.Add(preset);
            SettingsPresetStore.Save(root, stored);
            appliedPresetId = preset.Id;
            RefreshPresetLabel();
            Status.Text = "Preset " + preset.Name + " saved, default";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status.Text = "Preset was not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a new context menu on each click, with disabled headers that act as group titles.
    /// </summary>
    void OnPresetMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        var presets = VisiblePresets();
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Add(string title, IEnumerable<SettingsPreset> items)
        {
            var list = items.ToList();
            if (list.Count == 0) return;
            menu.Items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var preset in list)
            {
                // The marker prefix flags the default preset.
                var item = new MenuItem { Header = $"{(preset.IsDefault ? "◉  " : "")}{preset.Name}  ·  {preset.Summary}" };
                item.Click += (_, _) => ApplyPreset(preset, true);
                menu.Items.Add(item);
            }
        }
        Add("Global", presets.Where(p => p.Project is null));
        Add("Project " + project, presets.Where(p => p.Project is not null));
        // This placeholder appears only when both groups are empty, before the fixed save and
        // default actions are added.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "No presets saved", IsEnabled = false });
        menu.Items.Add(new Separator());
        var save = new MenuItem { Header = "Save current selections…" };
        save.Click += OnSavePreset;
        var def = new MenuItem { Header = "Set scene and stability specification as default for this project" };
        def.Click += OnSetDefaultPreset;
        // Renaming, deleting and the default toggle live in their own window, which nothing else opens.
        var manage = new MenuItem { Header = "Manage presets…" };
        manage.Click += (_, _) => new ManagePresetsWindow(root) { Owner = this }.ShowDialog();
        menu.Items.Add(save);
        menu.Items.Add(def);
        menu.Items.Add(manage);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Falls back to the raw id when it is not a known choice, and to an empty string when the id
    /// is null.
    /// </summary>
    static string ChoiceLabel(IReadOnlyList<SceneChoice> choices, string? id) =>
        choices.FirstOrDefault(c => c.Id == id)?.Label ?? id ?? "";

    /// <summary>
    /// Lists the human-readable changes that applying the preset would make. Only categories the
    /// preset includes are checked, and a null preset value means "leave as is" and never counts as
    /// a difference.
    /// </summary>
    List<string> PresetDifferences(SettingsPreset preset)
    {
        var differences = new List<string>();
        var scene = SelectedScene;
        if (preset.Has(SettingsKeys.Controls))
        {
            if (preset.Model is not null && preset.Model != SelectedModel)
                differences.Add("Model: " + ModelLabel(SelectedModel) + " → " + ModelLabel(preset.Model));
            if (preset.Resolution is not null && preset.Resolution != SelectedSize)
                differences.Add("Resolution: " + SelectedSize + " → " + preset.Resolution);
        }
        if (preset.Has(SettingsKeys.Diffusions) && preset.Scene is not null && preset.Scene != scene.Scene)
            differences.Add("Time of day: " + ChoiceLabel(RenderSceneOptions.Scenes, scene.Scene) + " → " + ChoiceLabel(RenderSceneOptions.Scenes, preset.Scene));
        if (preset.Has(SettingsKeys.Atmosphere))
        {
            if (preset.Atmosphere is not null && preset.Atmosphere != scene.Atmosphere)
                differences.Add("Atmosphere: " + ChoiceLabel(RenderSceneOptions.Atmospheres, scene.Atmosphere) + " → " + ChoiceLabel(RenderSceneOptions.Atmospheres, preset.Atmosphere));
            if (preset.Lights is not null && preset.Lights != scene.Lights)
                differences.Add("Lights: " + ChoiceLabel(RenderSceneOptions.LightStates, scene.Lights) + " → " + ChoiceLabel(RenderSceneOptions.LightStates, preset.Lights));
        }
        var currentLines = SceneSpecificationNotes.Lines(Directions.Text).Where(IsSpecLine).ToList();
        // For each specification category, the count is the symmetric difference of its lines plus
        // the spec slots mapped to that category whose values differ. For example, current lines
        // {A,B}, stored lines {B,C} and one differing slot give 1+1+1 = "+3 lines". Slots are
        // compared only up to the shorter array.
        foreach (var (id, label, _) in SettingsPreset.Parts.Where(p =>
            p.Item1 == SettingsKeys.Atmosphere || p.Item1 == SettingsKeys.Specs ||
            p.Item1 == SettingsKeys.Lights || p.Item1 == SettingsKeys.Palette))
        {
            if (!preset.Has(id)) continue;
            var current = new HashSet<string>(currentLines.Where(l => SettingsPresetStore.LineCategory(l) == id));
            var stored = new HashSet<string>(preset.Lines.Where(l => SettingsPresetStore.LineCategory(l) == id));
            int different = Enumerable.Range(0, Math.Min(selectedSpecs.Length, preset.Specs.Length))
                .Count(i => SettingsPresetStore.SpecCategory.ElementAtOrDefault(i) == id && selectedSpecs[i] != preset.Specs[i]);
            int count = current.Except(stored).Count() + stored.Except(current).Count() + different;
            if (count > 0) differences.Add(label + " changes: +" + count + (count == 1 ? " line" : " lines"));
        }
        // Uses the same trimmed join as CapturePreset, so a preset captured from unchanged text
        // shows no difference. A null Text compares as empty.
        if (preset.Has(SettingsKeys.Note) &&
            (preset.Text ?? "") != string.Join(Environment.NewLine,
                SceneSpecificationNotes.Lines(Directions.Text).Where(l => !IsSpecLine(l))).Trim())
            differences.Add("Custom stability specification");
        return differences;
    }

    /// <summary>
    /// Falls back to the tag itself, then to an empty string, when no item matches.
    /// </summary>
    string ModelLabel(string? tag) => Model.Items.Cast<ComboBoxItem>()
        .FirstOrDefault(x => x.Tag as string == tag)?.Content?.ToString() ?? tag ?? "";

    void ApplyPreset(SettingsPreset preset, bool ask)
    {
        if (closed || cancellation is not null || capturePending) return;
        // Settings stay locked while a linked viewport is open.
        if (openedLinkedScene is not null) { Status.Text = "Finish or cancel the linked viewport before changing settings."; return; }
        if (!FinishDrawer(false)) return;
        var differences = PresetDifferences(preset);
        // When nothing would change, the preset is only marked as applied, and no settings are
        // touched.
        if (differences.Count == 0)
        {
            appliedPresetId = preset.Id;
            RefreshPresetLabel();
            if (ask) Status.Text = "“" + preset.Name + "” already matches the current settings.";
            return;
        }
        if (ask)
        {
            var answer = MessageBox.Show(this, "Apply the preset “" + preset.Name + "”?\n\nIt will change:\n" +
                string.Join(" · ", differences) + "\n\nResults and logos are never changed by this preset.",
                "Apply preset", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;
        }
        try
        {
            // All settings update first; one scene refresh below handles scene changes.
            if (preset.Has(SettingsKeys.Controls))
            {
                var model = Model.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string?)x.Tag == preset.Model);
                // A model or size not present in the combo boxes leaves the current selection
                // unchanged.
                if (model is not null) Model.SelectedItem = model;
                var size = Resolution.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string?)x.Content == preset.Resolution);
                if (size is not null) Resolution.SelectedItem = size;
            }
            var current = SelectedScene;
            // Each scene field falls back to the current value when the preset excludes it or
            // leaves it null.
            var options = new RenderSceneOptions(
                preset.Has(SettingsKeys.Diffusions) && preset.Scene is not null ? preset.Scene : current.Scene,
                preset.Has(SettingsKeys.Atmosphere) && preset.Atmosphere is not null ? preset.Atmosphere : current.Atmosphere,
                preset.Has(SettingsKeys.Atmosphere) && preset.Lights is not null ? preset.Lights : current.Lights);
            RestoreSceneOptions(options);
            // Directions are rebuilt as free text first, then the spec lines of categories the
            // preset excludes, then the preset's own lines for the included categories.
            var lines = SceneSpecificationNotes.Lines(Directions.Text).ToList();
            var categories = new[] { SettingsKeys.Atmosphere, SettingsKeys.Specs, SettingsKeys.Lights, SettingsKeys.Palette }
                .Where(preset.Has).ToArray();
            var kept = lines.Where(l => !IsSpecLine(l)).ToList();
            var rest = lines.Where(l => IsSpecLine(l) && !categories.Contains(SettingsPresetStore.LineCategory(l))).ToList();
            rest.AddRange(preset.Lines.Where(l => categories.Contains(SettingsPresetStore.LineCategory(l))));
            // When stability is included, the preset's text replaces the free text entirely.
            if (preset.Has(SettingsKeys.Note)) kept = SceneSpecificationNotes.Lines(preset.Text ?? "").ToList();
            Directions.Text = string.Join(Environment.NewLine, kept.Concat(rest)).Trim('\r', '\n');
            var specs = selectedSpecs.ToArray();
            // A spec slot is replaced only when its category is included and the stored value is
            // still one of that slot's allowed choices.
            for (int i = 0; i < specs.Length && i < preset.Specs.Length; i++)
                if (categories.Contains(SettingsPresetStore.SpecCategory.ElementAtOrDefault(i)) &&
                    SpecChoices[i].Contains(preset.Specs[i])) specs[i] = preset.Specs[i];
            // Saves the merged specs, directions and scene for the project before the scene views
            // are refreshed.
            SaveProjectSpecs(specs, Directions.Text, SelectedScene.Scene, specificationTab);
            UpdateStudioScene();
            UpdateMaterialsSummary();
            MarkAnalysis(false);
            appliedPresetId = preset.Id;
            RefreshPresetLabel();
            Status.Text = "Preset " + preset.Name + " applied.";
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Status.Text = "Preset could not be applied: " + ex.Message;
        }
    }

    void RefreshPresetLabel()
    {
        if (PresetLabel is null) return;
        // A stale id is cleared when the preset was deleted or is out of scope for this project.
        var preset = appliedPresetId is null ? null : VisiblePresets().FirstOrDefault(p => p.Id == appliedPresetId);
        if (preset is null)
        {
            appliedPresetId = null;
            PresetLabel.Text = "No preset applied";
            PresetLabel.Opacity = 0.7;
            return;
        }
        bool modified;
        // A failed comparison shows the preset as unmodified instead of raising an error.
        try { modified = PresetDifferences(preset).Count > 0; }
        catch (Exception e) when (IsExpected(e)) { modified = false; }
        PresetLabel.Text = (preset.IsDefault ? "Default: " : "") + preset.Name +
            (modified ? " (modified)" : "");
        PresetLabel.Opacity = 1;
    }

    /// <summary>
    /// Runs at most once, because the pending flag is cleared even when a linked scene blocks the
    /// apply. Only a global default preset is applied.
    /// </summary>
    void ApplyDefaultPresetIfPending()
    {
        if (!defaultPresetPending || closed) return;
        defaultPresetPending = false;
        var preset = SettingsPresetStore.Load(root).FirstOrDefault(p => p.IsDefault && p.Project is null);
        if (preset is null || openedLinkedScene is not null) return;
        ApplyPreset(preset, false);
        // ApplyPreset can return early, so the status is set only when the preset id was actually
        // applied.
        if (appliedPresetId == preset.Id)
            Status.Text = "Default preset applied: " + preset.Name + ".";
    }

    /// <summary>
    /// A cached review is reused only when it was made for this exact result array, compared by
    /// reference. Otherwise a saved review is tried before a new request is started.
    /// </summary>
    void OnReview(object sender, RoutedEventArgs e)
    {
        if (result is null) return; // disabled button cannot call this, but never burn a request without evidence
        // The review is a separate sidebar page.
        if (!ReferenceEquals(activePage, DetailPage)) ShowDrawer(DetailPage, null);
        if (currentReview is not null && ReferenceEquals(reviewedPhoto, result))
        {
            RenderReview(currentReview);
            return;
        }
        if (TryLoadSavedReview()) return;
        RunReviewAsync();
    }

    /// <summary>
    /// Follows the same order as OnReview but never starts a request; with no review available, the
    /// panel and the markers are hidden.
    /// </summary>
    void ShowReviewForCurrentPhoto()
    {
        if (result is null)
        {
            ReviewPanel.Visibility = Visibility.Collapsed;
            Comparison.SetMarkers([]);
            return;
        }
        if (currentReview is not null && ReferenceEquals(reviewedPhoto, result))
        {
            RenderReview(currentReview);
            return;
        }
        if (!TryLoadSavedReview())
        {
            ReviewPanel.Visibility = Visibility.Collapsed;
            Comparison.SetMarkers([]);
        }
    }

    /// <summary>
    /// The chip's phrase is only placed in the input with the caret at its end; nothing is sent.
    /// </summary>
    void OnAdjustChip(object sender, RoutedEventArgs e)
    {
        if (sender is not Button chip || chip.Tag is not string phrase) return;
        ChatInput.Text = phrase;
        ChatInput.CaretIndex = phrase.Length;
        ChatInput.Focus();
        Status.Text = "Edit the phrase if needed, then send the adjustment.";
    }

    /// <summary>
    /// Empty input only returns focus to the box. Otherwise the trimmed text goes to ApplyLocalEdit
    /// with an empty collection as its second argument.
    /// </summary>
    void OnAdjustArea(object sender, RoutedEventArgs e)
    {
        var text = ChatInput.Text.Trim();
        if (text.Length == 0) { ChatInput.Focus(); Status.Text = "Type what should change and where."; return; }
        ApplyLocalEdit(text, []);
    }
}
