/*
 * Drives what the viewer shows and keeps each version's files on disk. Show picks the capture or
 * the result, sizes the stage to the image's pixels and sets up compare mode, after which
 * UpdateState re-derives the enabled state of every button from capture, result, issues, the
 * version list and whether a request runs. Room names are records in image pixels, drawn as
 * draggable badges on labelLayer and written to a .json beside the shown version on every change.
 * Zoom is a matrix on the Viewbox held between 1× and 16×. Versions are timestamped PNGs with an
 * optional .txt note, listed newest first, reopened, stepped back through, recycled as a whole
 * folder, or exported with the names drawn in.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace CyteVan;

public sealed partial class FloorPlanWorkspace : UserControl
{
    /// <summary>
    /// A version's note and names file share its base name and differ only by these extensions.
    /// </summary>
    private const string OriginExtension = ".txt";
    private const string LabelsExtension = ".json";

    // Shell delete into the Recycle Bin: silent, no confirmation, undo allowed, no error UI.
    private const uint DeleteOperation = 3;
    private const ushort RecycleSilently = 0x0454;

    /// <summary>
    /// Unicode marshalling matches the CharSet of ShellFileOperation below.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShellFileOperation operation);

    /// <summary>
    /// The result view needs a result, and compare needs both images; anything missing falls back
    /// to the capture or to the placeholder.
    /// </summary>
    private void Show(bool humanized, bool compare = false)
    {
        showingResult = humanized && result != null;
        comparing = compare && showingResult && capture != null;
        byte[]? shown = showingResult ? result : capture;

        viewCapture.IsChecked = !showingResult && capture != null;
        viewResult.IsChecked = showingResult && !comparing;
        viewCompare.IsChecked = comparing;

        if (shown is null)
        {
            picture.Source = null;
            stage.Visibility = Visibility.Collapsed;
            placeholder.Visibility = Visibility.Visible;
        }
        else
        {
            // The stage takes the image's own pixel size, which label positions, the split and the
            // export all rely on.
            BitmapSource image = Decode(shown);
            picture.Source = image;
            stage.Width = image.PixelWidth;
            stage.Height = image.PixelHeight;
            stage.Visibility = Visibility.Visible;
            placeholder.Visibility = Visibility.Collapsed;
        }

        labelLayer.Visibility = showingResult ? Visibility.Visible : Visibility.Collapsed;
        // While comparing, the names cannot be clicked, so drags go to the divider.
        labelLayer.IsHitTestVisible = !comparing;
        // Fill stretches the capture over the stage even if its pixel size differs from the
        // result's.
        beforeImage.Source = comparing ? Decode(capture!) : null;
        beforeImage.Visibility = compareLayer.Visibility = comparing ? Visibility.Visible : Visibility.Collapsed;

        UpdateSplit();
        DrawLabels();
        UpdateState();
    }

    /// <summary>
    /// The split is the cursor's x as a fraction of the stage width, clamped to 0–1.
    /// </summary>
    private void MoveSplit(MouseEventArgs e)
    {
        if (stage.Width <= 0) return;
        split = Math.Max(0, Math.Min(1, e.GetPosition(compareLayer).X / stage.Width));
        UpdateSplit();
    }

    private void UpdateSplit()
    {
        if (!comparing || stage.Width <= 0) return;

        double x = split * stage.Width;
        // The capture copy is clipped to the left of the divider, so the capture shows on the left
        // and the plan on the right.
        beforeImage.Clip = new RectangleGeometry(new Rect(0, 0, x, stage.Height));
        // Divider width is 1/400 of the image width, at least 2 pixels; a 2048-wide image gets
        // about 5.
        divider.Width = Math.Max(2, stage.Width / 400);
        divider.Height = stage.Height;
        Canvas.SetLeft(divider, x - divider.Width / 2);
    }

    /// <summary>
    /// Called after every state change and at the end of every request. This is where userCancelled
    /// resets, so the next request starts as not cancelled.
    /// </summary>
    private void UpdateState()
    {
        bool idle = cancellation is null;
        cancelButton.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        if (idle)
        {
            userCancelled = false;
            cancelButton.IsEnabled = true;
        }

        generateButton.IsEnabled = idle && capture != null;
        analyzeButton.IsEnabled = idle && capture != null;
        checkButton.IsEnabled = idle && capture != null && result != null;
        // Fix-all appears only with two or more boxed issues, because a single one already has its
        // own Add button.
        fixAllButton.Visibility = issues.Count(i => i.Box != null) > 1 ? Visibility.Visible : Visibility.Collapsed;
        fixAllButton.IsEnabled = idle;
        adjustButton.IsEnabled = idle && result != null;
        captureButton.IsEnabled = idle;

        viewCapture.IsEnabled = capture != null;
        viewResult.IsEnabled = result != null;
        viewCompare.IsEnabled = result != null && capture != null;
        namesMode.IsEnabled = result != null;
        saveButton.IsEnabled = toolbarSave.IsEnabled = result != null;

        // The number of versions is read from the list RefreshVersions last built; Previous needs
        // at least two.
        int versions = (versionBox.ItemsSource as IEnumerable<PlanVersion>)?.Count() ?? 0;
        versionBox.IsEnabled = idle && versions > 0;
        backButton.IsEnabled = idle && result != null && versions > 1;
        restartButton.IsEnabled = idle && (capture != null || result != null);

        // Without a result there is nothing to name, so the names mode is switched off.
        if (result is null)
            namesMode.IsChecked = false;

        UpdateSteps();
    }

    // ===================================================================
    //  Room names
    // ===================================================================

    private double FontSizeFor() => Math.Max(14, (stage.Width > 0 ? stage.Width : 2048) / 60);

    private void DrawLabels()
    {
        labelLayer.Children.Clear();
        foreach (RoomLabel label in labels)
            labelLayer.Children.Add(MakeLabel(label));
    }

    /// <summary>
    /// Each badge carries its record in Tag, which OnLabel uses to recognise a press on a name.
    /// </summary>
    private Border MakeLabel(RoomLabel label)
    {
        double size = FontSizeFor();
        TextBlock text = new()
        {
            Text = label.Text.ToUpperInvariant(),
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            FontSize = size
        };
        Border border = new()
        {
            Child = text,
            Background = new SolidColorBrush(Color.FromArgb(184, 31, 33, 51)),
            CornerRadius = new CornerRadius(size * 0.35),
            Padding = new Thickness(size * 0.6, size * 0.25, size * 0.6, size * 0.3),
            Cursor = Cursors.SizeAll,
            Tag = label
        };
        // Placed once now and again on Loaded, once the badge is in the tree and its measure is
        // reliable.
        border.Loaded += (_, _) => Place(border, label);
        Place(border, label);

        Point? grab = null;
        border.MouseLeftButtonDown += (_, e) =>
        {
            // Handled stops the press from bubbling to labelLayer, so clicking a name never adds a
            // new one.
            e.Handled = true;
            if (e.ClickCount == 2)
            {
                string? renamed = Ask(Loc.Choose(Loc.En, "Room name", "Nome do cômodo"), label.Text);
                if (renamed != null)
                    Replace(label, renamed.Length != 0 ? label with { Text = renamed } : null);
                return;
            }
            grab = e.GetPosition(labelLayer);
            border.CaptureMouse();
        };
        border.MouseMove += (_, e) =>
        {
            if (grab is not { } from || !border.IsMouseCaptured) return;

            Point now = e.GetPosition(labelLayer);
            // Moves by the delta since the last move event, in labelLayer's coordinates, which are
            // image pixels.
            Canvas.SetLeft(border, Canvas.GetLeft(border) + now.X - from.X);
            Canvas.SetTop(border, Canvas.GetTop(border) + now.Y - from.Y);
            grab = now;
        };
        border.MouseLeftButtonUp += (_, _) =>
        {
            if (grab is null) return;

            grab = null;
            border.ReleaseMouseCapture();
            // The stored point is the badge centre, matching how Place centres it on X and Y.
            RoomLabel moved = new(
                Canvas.GetLeft(border) + border.ActualWidth / 2,
                Canvas.GetTop(border) + border.ActualHeight / 2,
                label.Text);
            int index = labels.IndexOf(label);
            if (index >= 0)
            {
                labels[index] = moved;
                border.Tag = moved;
                // The closure's label is replaced too, so later renames, drags and removals find
                // the moved record in labels.
                label = moved;
                SaveLabels();
            }
        };
        // A right release removes the name at once, without asking.
        border.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            Replace(label, null);
        };
        return border;
    }

    private static void Place(Border border, RoomLabel label)
    {
        // Measure with unlimited space yields the badge's natural size, used to centre it on the
        // label point.
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(border, label.X - border.DesiredSize.Width / 2);
        Canvas.SetTop(border, label.Y - border.DesiredSize.Height / 2);
    }

    /// <summary>
    /// Records compare by value, so IndexOf finds the first entry equal to the one given; a null
    /// replacement removes it.
    /// </summary>
    private void Replace(RoomLabel label, RoomLabel? replacement)
    {
        int index = labels.IndexOf(label);
        if (index < 0) return;

        if (replacement is null)
            labels.RemoveAt(index);
        else
            labels[index] = replacement;
        SaveLabels();
        DrawLabels();
    }

    private void OnStageClick(object sender, MouseButtonEventArgs e)
    {
        // New names are only placed on the plan view with label mode on.
        if (namesMode.IsChecked != true || !showingResult) return;

        Point at = e.GetPosition(labelLayer);
        string? name = Ask(Loc.Choose(Loc.En, "Room name", "Nome do cômodo"), Loc.None);
        // A blank or cancelled answer adds nothing.
        if (string.IsNullOrWhiteSpace(name)) return;

        labels.Add(new RoomLabel(at.X, at.Y, name.Trim()));
        SaveLabels();
        DrawLabels();
    }

    private string? Ask(string title, string initial)
    {
        TextBox box = new() { Text = initial, MinWidth = 280, Margin = new Thickness(0, 0, 0, 12) };
        Button ok = new() { Content = "OK", IsDefault = true, MinWidth = 90 };
        Button cancel = new() { Content = Loc.Choose(Loc.En, "Cancel", "Cancelar"), IsCancel = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        StackPanel body = new() { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock
        {
            Text = initial.Length == 0
                ? Loc.Choose(Loc.En, "Name for this room:", "Nome deste cômodo:")
                : Loc.Choose(Loc.En, "New name (leave empty to remove it):", "Novo nome (vazio remove):"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        body.Children.Add(box);
        body.Children.Add(buttons);

        Window dialog = new()
        {
            Title = title,
            Content = body,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        // OK gives the trimmed text, which can be empty; Cancel or closing the window gives null.
        return dialog.ShowDialog() == true ? box.Text.Trim() : null;
    }

    // ===================================================================
    //  Zoom
    // ===================================================================

    private void ZoomBy(double factor, Point? at)
    {
        Matrix matrix = zoom.Matrix;
        // Scale is clamped to 1–16, and anything at or under 1 becomes a full reset, dropping any
        // pan as well.
        double scale = Math.Max(1, Math.Min(16, matrix.M11 * factor));
        if (scale <= 1.0001)
        {
            ResetZoom();
            return;
        }

        // Without a cursor position the zoom keeps the visible centre in place.
        Point center = at ?? new Point(fit.ActualWidth / 2, fit.ActualHeight / 2);
        if (at is null && zoom.Inverse is { } inverse)
            center = inverse.Transform(new Point(fit.ActualWidth / 2, fit.ActualHeight / 2));

        // Scaling is prepended around the point in fit's own coordinates, which keeps it still on
        // screen. Example: at 2× with factor 0.8 the new scale is 1.6 and the step is 0.8.
        double step = scale / matrix.M11;
        matrix.ScaleAtPrepend(step, step, center.X, center.Y);
        zoom.Matrix = matrix;
        UpdateZoomText();
    }

    private void ResetZoom()
    {
        zoom.Matrix = Matrix.Identity;
        UpdateZoomText();
    }

    /// <summary>
    /// Shows the current scale as a percentage, e.g. three wheel notches in, 1.2³ = 1.728, read as
    /// 173%.
    /// </summary>
    private void UpdateZoomText() => zoomText.Text = Math.Round(zoom.Matrix.M11 * 100).ToString() + "%";

    /// <summary>
    /// Walks up the visual parents from the element hit, looking for a Border tagged with a
    /// RoomLabel, the shape MakeLabel builds.
    /// </summary>
    private static bool OnLabel(object source)
    {
        for (DependencyObject? node = source as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is Border { Tag: RoomLabel })
                return true;
        }
        return false;
    }

    // ===================================================================
    //  Versions
    // ===================================================================

    private void SaveResult(string origin)
    {
        // Without a result or a project folder nothing is written.
        if (result is null || Folder is not { } folder)
            return;

        Directory.CreateDirectory(folder);
        // Local time stamp in fixed-width, most-significant-first form, so ordinal order of the
        // names less their extension follows save order.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string path = Path.Combine(folder, VersionPrefix + stamp + PlanExtension);
        int counter = 2;
        // Two saves in the same second get "-2", "-3" and so on, so no version is overwritten.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, VersionPrefix + stamp + "-" + counter.ToString() + PlanExtension);
            counter++;
        }

        resultPath = path;
        File.WriteAllBytes(resultPath, result);
        try
        {
            // The note shares the version's base name with a .txt extension; the pointer makes
            // this version the one reopened next time.
            File.WriteAllText(Path.ChangeExtension(resultPath, OriginExtension), origin);
            File.WriteAllText(Path.Combine(folder, CurrentName), Path.GetFileName(resultPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The note and the pointer are conveniences; the image itself is saved.
        }

        // Writes the names file for the new version's path, which after a render is an empty list.
        SaveLabels();
        RefreshVersions();
    }

    private List<string> VersionFiles()
    {
        string? folder = Folder;
        if (folder is null || !Directory.Exists(folder))
            return [];
        // Oldest first; RefreshVersions reverses this and StepBack walks backwards through it.
        return Directory.GetFiles(folder, VersionPattern).OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal).ToList();
    }

    private void RefreshVersions()
    {
        // Raised so the SelectionChanged caused by refilling does not open a version.
        fillingVersions = true;
        try
        {
            List<string> files = VersionFiles();
            List<PlanVersion> versions = [];
            // Listed newest first, numbered from the oldest, so the oldest file is always v1.
            for (int i = files.Count - 1; i >= 0; i--)
            {
                string origin = Loc.None;
                try
                {
                    string note = Path.ChangeExtension(files[i], OriginExtension);
                    if (File.Exists(note))
                        origin = File.ReadAllText(note).Trim();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A missing note only leaves the entry without its description.
                }
                // Long notes are cut to 57 characters plus an ellipsis.
                if (origin.Length > 60)
                    origin = origin.Substring(0, 57) + "…";

                string when = File.GetLastWriteTime(files[i]).ToString("dd/MM HH:mm");
                versions.Add(new PlanVersion(files[i], $"v{i + 1} · {when}" + (origin.Length > 0 ? " · " + origin : Loc.None)));
            }

            versionBox.ItemsSource = versions;
            // Selects the entry of the shown version; none is selected when no file matches
            // resultPath.
            versionBox.SelectedItem = versions.FirstOrDefault(v => string.Equals(v.Path, resultPath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            versionBox.ItemsSource = null;
        }
        finally
        {
            fillingVersions = false;
        }
        UpdateState();
    }

    private void OpenVersion(PlanVersion version)
    {
        // No switching while a request runs; the refresh puts the selection back on the shown
        // version.
        if (cancellation is not null)
        {
            RefreshVersions();
            return;
        }

        byte[]? previousResult = result;
        string? previousPath = resultPath;
        List<RoomLabel> previousLabels = new(labels);
        try
        {
            result = File.ReadAllBytes(version.Path);
            resultPath = version.Path;
            LoadLabels();
            if (Folder is { } folder)
                File.WriteAllText(Path.Combine(folder, CurrentName), Path.GetFileName(version.Path));
            // Issues were found on another version, so they are cleared rather than shown against
            // this one.
            issues = [];
            DrawIssues();
            // The status names the version by its "vN" part, the text before the first "·".
            status.Text = version.Label.Split('·')[0].Trim() + Loc.Choose(Loc.En, " opened.", " aberta.");
            RefreshVersions();
            Show(humanized: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not open the version: {ex.Message}", $"Não foi possível abrir a versão: {ex.Message}");
            result = previousResult;
            resultPath = previousPath;
            labels.Clear();
            labels.AddRange(previousLabels);
            RefreshVersions();
        }
    }

    private void StepBack()
    {
        List<string> files = VersionFiles();
        // Previous means one step older in the ordinal list; the oldest version, or a result with
        // no file, stops here.
        int index = resultPath is null ? -1 : files.FindIndex(f => string.Equals(f, resultPath, StringComparison.OrdinalIgnoreCase));
        if (index <= 0)
        {
            status.Text = Loc.Choose(Loc.En, "This is already the oldest version.", "Esta já é a versão mais antiga.");
            return;
        }

        PlanVersion? previous = (versionBox.ItemsSource as IEnumerable<PlanVersion>)
            ?.FirstOrDefault(v => string.Equals(v.Path, files[index - 1], StringComparison.OrdinalIgnoreCase));
        if (previous is not null)
            OpenVersion(previous);
    }

    private Task RestartAsync()
    {
        if (cancellation is not null || capture is null && result is null)
            return Task.CompletedTask;

        // Nothing is deleted unless the user answers Yes; the default button is No.
        if (MessageBox.Show(Window.GetWindow(this),
                Loc.Choose(Loc.En,
                    "Move the capture and every version of this view to the Recycle Bin and start again?",
                    "Mandar a captura e todas as versões desta vista para a Lixeira e começar de novo?"),
                Loc.Choose(Loc.En, "↺ New capture", "↺ Nova captura"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return Task.CompletedTask;

        try
        {
            if (Folder is { } folder && Directory.Exists(folder))
                RecycleFolder(folder);

            // The reset matches SwitchProject's, and also clears the typed instructions and leaves
            // label mode.
            capture = null;
            result = null;
            resultPath = null;
            labels.Clear();
            ResetZoom();
            wallMask = materialMap = openingMask = null;
            legend = modelFacts = Loc.None;
            sheet.Text = Loc.None;
            extra.Text = Loc.None;
            adjustText.Text = Loc.None;
            issues = [];
            DrawIssues();
            namesMode.IsChecked = false;
            DescribeCapture();
            RefreshVersions();
            Show(humanized: false);
            checkedOnce = false;
            ShowSection(SectionGenerate);
            status.Text = Loc.Choose(Loc.En, "Cleared. Capture the view to start again.", "Limpo. Capture a vista para começar de novo.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not clear the folder: {ex.Message}", $"Não foi possível limpar a pasta: {ex.Message}");
            // If clearing fails, the panel reloads whatever the folder still holds.
            SwitchProject(keepCaptureKey: true);
        }
        return Task.CompletedTask;
    }

    private static void RecycleFolder(string folder)
    {
        // The shell wants the list closed by a second null.
        ShellFileOperation operation = new()
        {
            Function = DeleteOperation,
            From = Path.GetFullPath(folder) + "\0",
            Flags = RecycleSilently
        };
        // Anything the shell left in place is then deleted permanently.
        SHFileOperation(ref operation);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    /// <summary>
    /// The names file sits beside the shown version with a .json extension; without a version there
    /// is none.
    /// </summary>
    private string? LabelsPath => resultPath != null ? Path.ChangeExtension(resultPath, LabelsExtension) : null;

    private void SaveLabels()
    {
        if (LabelsPath is not { } path)
            return;
        try
        {
            // The whole list is rewritten on every change, so the file always matches the badges.
            File.WriteAllText(path, JsonSerializer.Serialize(labels));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not save the names: {ex.Message}", $"Não foi possível salvar os nomes: {ex.Message}");
        }
    }

    private void LoadLabels()
    {
        labels.Clear();
        if (LabelsPath is { } path && File.Exists(path))
            labels.AddRange(JsonSerializer.Deserialize<List<RoomLabel>>(File.ReadAllText(path)) ?? []);
    }

    private void SaveImage()
    {
        if (result is null)
            return;

        // Switches to the plan view without compare, so the capture copy is hidden and the names
        // are drawn on top of the plan.
        Show(humanized: true);
        SaveFileDialog dialog = new()
        {
            Filter = Loc.Choose(Loc.En, "PNG image (*.png)|*.png", "Imagem PNG (*.png)|*.png"),
            FileName = OutputNames.For(host?.CurrentProjectName, Loc.Choose(Loc.En, "Plan", "Planta"), null) + PlanExtension
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            // The stage is rendered at the image's own size, names included.
            stage.UpdateLayout();
            int width = (int)stage.Width, height = (int)stage.Height;
            stage.Measure(new Size(width, height));
            stage.Arrange(new Rect(0, 0, width, height));

            RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(stage);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(dialog.FileName))
                encoder.Save(file);

            status.Text = Loc.Choose(Loc.En, "Image saved.", "Imagem salva.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not save: {ex.Message}", $"Não foi possível salvar: {ex.Message}");
        }
        finally
        {
            // Hands the stage back to the Viewbox's normal layout after the export arrange.
            stage.InvalidateMeasure();
        }
    }

    private void OpenFolder()
    {
        if (Folder is not { } folder)
            return;
        try
        {
            // Created first so the shell has a folder to open even before anything was saved.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Position of a name's centre in image pixels, plus its text.
    /// </summary>
    private sealed record RoomLabel(double X, double Y, string Text);

    private sealed record PlanVersion(string Path, string Label)
    {
        /// <summary>
        /// The version box shows Label as each entry's text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Field order and the Unicode CharSet follow the layout SHFileOperation expects, and only
    /// Function, From and Flags are filled here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Aborted;
        public nint Mappings;
        public string Title;
    }
}
