/*
 * Builds the whole panel in code. On the left is a side panel of three step cards: capture;
 * analyze and generate with their options; and check, followed by a row of home tiles that each
 * open one drawer. On the right, a toolbar sits over a zoomable, pannable image viewer. The
 * constructor only creates and arranges controls and hooks their events to the operations and view
 * helpers in the other parts of the class. Nothing reaches a project until Attach hands over a
 * host and SwitchProject loads that project's folder. ShowSection decides which drawer is visible,
 * and UpdateSteps, reached through UpdateState after each state change, works out which step is
 * next and marks it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Microsoft.Win32;


namespace CyteVan;

/// <summary>
/// Turns the active Revit drawing view into a finished architectural plan:
/// capture the view, let Gemini write the planning sheet, generate the plan and
/// check its walls, then adjust it, name the rooms and save it.
///
/// Everything produced stays next to the drawing in a versioned folder, so the
/// capture, the sheet and every render you tried are all still there to step back through.
/// </summary>
public sealed partial class FloorPlanWorkspace : UserControl
{
    /// <summary>
    /// Section ids key both the sections and sectionTitles dictionaries and are what ShowSection
    /// accepts; "generate" is registered as no drawer and is only a request to open the generate
    /// step card.
    /// </summary>
    private const string SectionGenerate = "generate";
    private const string SectionCheck = "issues";
    private const string SectionAdjust = "adjust";
    private const string SectionNames = "names";
    private const string SectionVersions = "versions";
    private const string SectionSave = "save";

    /// <summary>
    /// Every control used here is a field created by its initializer, so by the time this body runs
    /// the buttons, boxes and layers already exist and only need arranging, styling and wiring.
    /// </summary>
    public FloorPlanWorkspace()
    {
        // ===================================================================
        //  Side panel
        // ===================================================================
        StackPanel header = new() { Margin = new Thickness(18, 16, 18, 8) };
        // Loc.Choose picks the English or the Portuguese string from the Loc.En flag, the pattern
        // every visible text in the panel follows.
        header.Children.Add(new TextBlock { Text = Loc.Choose(Loc.En, "Plan", "Planta"), FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = Loc.Choose(Loc.En,
                "Capture the Revit view, let Gemini plan it, then generate and check the finished plan.",
                "Capture a vista do Revit, deixe o Gemini planejar, depois gere e confira a planta pronta."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.8,
            Margin = new Thickness(0, 2, 0, 12)
        });

        (Button Button, string Number, string Title)[] stepButtons =
        [
            (captureButton, Loc.NumCapture, Loc.TitleCapture),
            (analyzeButton, Loc.NumGenerate, Loc.Choose(Loc.En, "Analyze", "Analisar")),
            (generateButton, Loc.NumFinish, Loc.TitleGenerate),
            (checkButton, "4", Loc.Choose(Loc.En, "Check", "Conferir")),
        ];
        // Each step button gets a horizontal line of number and title. The number TextBlock is
        // kept in steps so UpdateSteps can swap it for "done ✓" and back. The order of this array
        // must match the four entries of the done array in UpdateSteps, which pairs them by
        // position.
        foreach ((Button button, string number, string title) in stepButtons)
        {
            TextBlock state = new() { Text = number, FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            TextBlock sub = new() { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            StackPanel line = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            line.Children.Add(state);
            line.Children.Add(sub);
            button.Content = line;
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Padding = new Thickness(8, 6, 8, 6);
            button.MinHeight = 40;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            // The original number string is stored alongside, because once the state text says
            // done it is the only copy left to restore.
            steps.Add((button, state, sub, number));
        }

        status.Margin = new Thickness(0, 10, 0, 0);
        header.Children.Add(status);
        header.Children.Add(cancelButton);
        // The button only acts on the token source the running operation put in cancellation.
        // userCancelled is raised before Cancel because a user cancel and the timeout both surface
        // as OperationCanceledException, and the flag is what lets each catch tell them apart.
        cancelButton.Click += (_, _) =>
        {
            // Between operations there is no token to cancel; UpdateState also keeps the button
            // collapsed then.
            if (cancellation is null) return;
            userCancelled = true;
            // Disabled until UpdateState sees the operation end and re-enables it, so repeated
            // clicks cannot pile up.
            cancelButton.IsEnabled = false;
            status.Text = Loc.Choose(Loc.En, "Cancelling…", "Cancelando…");
            cancellation.Cancel();
        };

        captureInfo.Margin = new Thickness(0, 2, 0, 0);

        // Back closes the open drawer and returns to the home tiles, which share the same place in
        // the finish card.
        Button homeButton = new() { Content = Loc.Choose(Loc.En, "◀ Back", "◀ Voltar"), Padding = new Thickness(10, 4, 10, 4) };
        homeButton.Click += (_, _) => ShowSection(null);
        DockPanel.SetDock(homeButton, Dock.Left);
        drawerBar.Children.Add(homeButton);
        drawerBar.Children.Add(drawerTitle);

        StackPanel optionsCard = Card();
        WrapPanel options = new() { Margin = new Thickness(0, 0, 0, 8) };
        // Each toggle remembers its first caption and rebuilds its content from it, prefixing "✓ "
        // while checked and Loc.None otherwise; Mark runs once here so the initial IsChecked =
        // true already shows.
        foreach (ToggleButton option in new[] { useApproved, autoCheck })
        {
            option.Padding = new Thickness(10, 5, 10, 5);
            option.Margin = new Thickness(0, 0, 6, 6);
            string caption = (string)option.Content;
            void Mark() => option.Content = (option.IsChecked == true ? "✓ " : Loc.None) + caption;
            option.Checked += (_, _) => Mark();
            option.Unchecked += (_, _) => Mark();
            Mark();
            options.Children.Add(option);
        }
        optionsCard.Children.Add(options);
        optionsCard.Children.Add(Caption(Loc.Choose(Loc.En, "Extra instructions", "Instruções extras")));
        extra.Height = 52;
        optionsCard.Children.Add(extra);
        optionsCard.Children.Add(Caption(Loc.Choose(Loc.En, "Planning sheet", "Planilha do planejamento")));
        sheet.Height = 250;
        optionsCard.Children.Add(sheet);

        StackPanel issuesCard = Card();
        TextBlock noIssues = new()
        {
            Text = Loc.Choose(Loc.En, "No issues listed. Check the plan to look for them.", "Nenhum item listado. Confira a planta para procurar."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        issuesCard.Children.Add(noIssues);
        fixAllButton.Padding = new Thickness(12, 6, 12, 6);
        issuesCard.Children.Add(fixAllButton);
        issuesCard.Children.Add(issuePanel);
        // LayoutUpdated fires on every layout pass, so the empty-list hint follows the issues
        // field without DrawIssues touching it; the test reads issues, not the panel's children.
        issuePanel.LayoutUpdated += (_, _) => noIssues.Visibility = issues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        StackPanel adjustCard = Card();
        adjustCard.Children.Add(Caption(Loc.Choose(Loc.En, "What to change in the area you select", "O que mudar na área que você escolher")));
        adjustText.Height = 64;
        adjustCard.Children.Add(adjustText);
        StackPanel adjustActions = new();
        adjustButton.Margin = new Thickness(0, 0, 0, 6);
        adjustButton.Padding = new Thickness(12, 6, 12, 6);
        namesMode.Margin = new Thickness(0, 0, 6, 6);
        adjustActions.Children.Add(adjustButton);
        adjustCard.Children.Add(adjustActions);

        StackPanel namesCard = Card();
        namesCard.Children.Add(Caption(Loc.Choose(Loc.En, "Room names", "Nomes dos cômodos")));
        namesCard.Children.Add(namesMode);
        namesCard.Children.Add(new TextBlock
        {
            Text = Loc.Choose(Loc.En,
                "Click the plan to add a name. Drag to move it, double-click to rename it, right-click to remove it.",
                "Clique na planta para adicionar um nome. Arraste para mover, duplo clique para renomear, botão direito para remover."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.75
        });

        // The versions drawer holds the version picker with the Previous and New capture buttons
        // side by side, two columns of a UniformGrid.
        StackPanel versionsCard = Card();
        versionsCard.Children.Add(Caption(Loc.Choose(Loc.En, "Versions", "Versões")));
        versionsCard.Children.Add(versionBox);
        UniformGrid history = new() { Columns = 2 };
        backButton.Margin = new Thickness(0, 0, 3, 6);
        restartButton.Margin = new Thickness(3, 0, 0, 6);
        history.Children.Add(backButton);
        history.Children.Add(restartButton);
        versionsCard.Children.Add(history);

        UniformGrid exportRow = new() { Columns = 2, Margin = new Thickness(0, 4, 0, 6) };
        saveButton.Margin = new Thickness(0, 0, 3, 6);
        saveButton.Padding = new Thickness(10, 6, 10, 6);
        folderButton.Margin = new Thickness(3, 0, 0, 6);
        folderButton.Padding = new Thickness(10, 6, 10, 6);
        folderButton.Content = Loc.Choose(Loc.En, "Folder", "Pasta");
        exportRow.Children.Add(saveButton);
        exportRow.Children.Add(folderButton);

        // The save drawer offers the file dialog export and the folder opener; the export draws
        // the stage, which is why the names end up on the image.
        StackPanel saveCard = Card();
        saveCard.Children.Add(Caption(Loc.Choose(Loc.En, "Export", "Exportar")));
        saveCard.Children.Add(exportRow);
        saveCard.Children.Add(new TextBlock
        {
            Text = Loc.Choose(Loc.En, "The image is saved with the room names on it.", "A imagem é salva com os nomes dos cômodos."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.8
        });
        versionsCard.Children.Add(new TextBlock
        {
            Text = Loc.Choose(Loc.En, "Every version stays in the project's folder.", "Cada versão fica na pasta do projeto."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.75
        });

        // All drawer cards share one Grid cell, so only the one ShowSection leaves visible takes
        // any room.
        Grid drawers = new();
        (string Id, string Title, StackPanel Body)[] drawerCards =
        [
            (SectionCheck, Loc.Choose(Loc.En, "Issues", "Problemas"), issuesCard),
            (SectionAdjust, Loc.Choose(Loc.En, "Adjust", "Ajustar"), adjustCard),
            (SectionNames, Loc.Choose(Loc.En, "Names", "Nomes"), namesCard),
            (SectionVersions, Loc.Choose(Loc.En, "Versions", "Versões"), versionsCard),
            (SectionSave, Loc.Choose(Loc.En, "Save", "Salvar"), saveCard),
        ];
        // For each drawer: wrap its body in a themed card, add a tile to homeGrid whose Tag
        // carries the hint line, and register tile and card under the id.
        foreach ((string id, string title, StackPanel body) in drawerCards)
        {
            Border card = new()
            {
                Child = body,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Resource references rather than fixed brushes, so the card follows whatever theme
            // supplies these keys.
            card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            card.SetResourceReference(Border.BorderBrushProperty, "CardBorder");
            card.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
            drawers.Children.Add(card);

            string hint = id switch
            {
                SectionCheck => Loc.Choose(Loc.En, "What the check found", "O que a conferência achou"),
                SectionAdjust => Loc.Choose(Loc.En, "Change one area", "Mudar uma área"),
                SectionNames => Loc.Choose(Loc.En, "Name the rooms", "Nomear os cômodos"),
                SectionVersions => Loc.Choose(Loc.En, "Earlier plans", "Plantas anteriores"),
                _ => Loc.Choose(Loc.En, "Save the image", "Salvar a imagem"),
            };
            Button open = new() { Content = title, Tag = hint, Margin = new Thickness(2, 4, 2, 8) };
            open.SetResourceReference(StyleProperty, "HomeTileButton");
            // Only the Save tile takes the accent colours; every other tile uses the tile brushes.
            open.SetResourceReference(Control.BackgroundProperty, id == SectionSave ? "Accent" : "TileBackground");
            open.SetResourceReference(Control.ForegroundProperty, id == SectionSave ? "AccentForeground" : "TileForeground");
            open.Click += (_, _) => ShowSection(id);
            homeGrid.Children.Add(open);
            // The tile is kept as Header so UpdateSteps can later relabel the issues tile with its
            // open count.
            sections[id] = (open, card);
            sectionTitles[id] = title;
        }
        // One column per drawer, so all five tiles sit on a single row.
        homeGrid.Columns = sections.Count;
        homeGrid.Margin = new Thickness(0, 2, 0, 2);

        StackPanel captureBody = new();
        captureBody.Children.Add(captureButton);
        captureBody.Children.Add(captureInfo);
        captureCard.Body = captureBody;

        UniformGrid planActions = new() { Columns = 2 };
        analyzeButton.Margin = new Thickness(0, 0, 3, 8);
        generateButton.Margin = new Thickness(3, 0, 0, 8);
        planActions.Children.Add(analyzeButton);
        planActions.Children.Add(generateButton);
        StackPanel generateBody = new();
        generateBody.Children.Add(planActions);
        generateBody.Children.Add(optionsCard);
        generateCard.Body = generateBody;

        // The finish card stacks the check button, the tiles, the drawer bar and the drawers in
        // that order; tiles and bar swap visibility in ShowSection.
        StackPanel finishBody = new();
        finishBody.Children.Add(checkButton);
        finishBody.Children.Add(homeGrid);
        finishBody.Children.Add(drawerBar);
        finishBody.Children.Add(drawers);
        finishCard.Body = finishBody;

        StackPanel cards = new() { Margin = new Thickness(14, 0, 14, 10) };
        // The three step cards are added in workflow order, each after ApplyRemembered has run on
        // it.
        foreach (StepCard stepCard in new[] { captureCard, generateCard, finishCard })
        {
            stepCard.ApplyRemembered();
            cards.Children.Add(stepCard);
        }

        DockPanel panelLayout = new();
        DockPanel.SetDock(header, Dock.Top);
        panelLayout.Children.Add(header);
        // Horizontal scrolling is off so the cards and their wrapping text are held to the panel's
        // width.
        panelLayout.Children.Add(new ScrollViewer
        {
            Content = cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        Grid panelGrid = new();
        panelGrid.Children.Add(new StudioBackdrop());
        panelGrid.Children.Add(panelLayout);

        // Fixed 430-wide side panel; the viewer's dock panel takes the rest of the width.
        Border sidePanel = new()
        {
            Child = panelGrid,
            Width = 430,
            ClipToBounds = true,
            Margin = new Thickness(0, 6, 10, 10)
        };
        sidePanel.SetResourceReference(StyleProperty, "PanelFrame");
        sidePanel.Padding = new Thickness(2);
        sidePanel.SetResourceReference(TextElement.ForegroundProperty, "PanelForeground");
        FrameCorners.SetProfile(sidePanel, CornerProfile.Phone);
        // Start on the home tiles with every drawer hidden.
        ShowSection(null);
        DockPanel.SetDock(sidePanel, Dock.Left);

        // Child order is drawing order: the shown image at the bottom, the capture copy used by
        // Compare above it, the room names, and on top the full-size layer that catches divider
        // drags.
        stage.Children.Add(picture);
        stage.Children.Add(beforeImage);
        stage.Children.Add(labelLayer);
        compareLayer.Children.Add(divider);
        stage.Children.Add(compareLayer);

        // ===================================================================
        //  Toolbar
        // ===================================================================
        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 14, 18, 8) };
        toolbar.Children.Add(viewCapture);
        toolbar.Children.Add(viewResult);
        toolbar.Children.Add(viewCompare);
        toolbar.Children.Add(new Border { Width = 18 });

        (string Symbol, string Tip, Action Do)[] zoomTools =
        [
            ("−", Loc.Choose(Loc.En, "Zoom out", "Menos zoom"), () => ZoomBy(0.8, null)),
            ("+", Loc.Choose(Loc.En, "Zoom in", "Mais zoom"),   () => ZoomBy(1.25, null)),
            ("100%", Loc.Choose(Loc.En, "Actual size (double-click the image too)", "Tamanho real (também dá para dar duplo clique na imagem)"), ResetZoom),
        ];
        foreach ((string symbol, string tip, Action action) in zoomTools)
        {
            Button button = new() { Content = symbol, ToolTip = tip, MinWidth = 34, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 4, 0) };
            button.Click += (_, _) => action();
            toolbar.Children.Add(button);
        }

        toolbar.Children.Add(zoomText);

        toolbarSave.SetResourceReference(StyleProperty, "GhostButton");
        toolbarSave.MinHeight = 30;
        toolbarSave.FontSize = 13;
        toolbarSave.Padding = new Thickness(12, 4, 12, 4);
        toolbarSave.Margin = new Thickness(10, 0, 0, 0);
        toolbarSave.Click += (_, _) => SaveImage();
        toolbar.Children.Add(toolbarSave);

        Grid viewer = new()
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,

            // The top bar already shows the number; only the overview needs spelling
            // out, and even then only once the cursor has had a moment to rest.
            ToolTip = Loc.Choose(Loc.En,
                "Wheel + or − to zoom · double-click to zoom 2× (again to reset) · hold-drag to move the sheet · shift-drag to pan · ctrl+0 resets",
                "Roda + ou − para ampliar · duplo clique amplia 2× (de novo para voltar) · arraste segurando para mover a prancha · shift-arrastar desloca a vista · ctrl+0 volta ao normal"),
        };
        ToolTipService.SetInitialShowDelay(viewer, 1500);

        viewer.Children.Add(placeholder);

        // The Viewbox scales the pixel-sized stage to fit the viewer, and zoom and pan ride on top
        // as a render transform, so they never change layout and ResetZoom only has to restore the
        // identity matrix.
        fit.Child = stage;
        fit.RenderTransform = zoom;
        viewer.Children.Add(fit);

        // Each wheel notch scales by 1.2 in or out around the point under the cursor, taken in
        // fit's own coordinates; with only the placeholder shown the wheel is left alone.
        viewer.PreviewMouseWheel += (_, e) =>
        {
            if (stage.Visibility != Visibility.Visible) return;
            ZoomBy(e.Delta > 0 ? 1.2 : 1 / 1.2, e.GetPosition(fit));
            e.Handled = true;
        };

        viewer.MouseDown += (_, e) =>
        {
            // Because && binds before ||, a left press is always left to labels and the name
            // click, and a right press over a label is left for its removal. Any other press, such
            // as the middle button or a right press on bare image, starts a pan.
            if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right && OnLabel(e.OriginalSource))
                return;

            // The pan origin is kept in viewer coordinates, and capturing the mouse keeps
            // MouseMove arriving after the cursor leaves the viewer.
            panFrom = e.GetPosition(viewer);
            viewer.CaptureMouse();
            viewer.Cursor = Cursors.ScrollAll;
        };
        viewer.MouseMove += (_, e) =>
        {
            if (panFrom is not { } origin || !viewer.IsMouseCaptured) return;

            Point now = e.GetPosition(viewer);
            // Translate appends the offset after the existing scale, so the image moves by exactly
            // the distance dragged on screen at any zoom; panFrom then advances so the next move
            // adds only its own delta.
            Matrix transform = zoom.Matrix;
            transform.Translate(now.X - origin.X, now.Y - origin.Y);
            zoom.Matrix = transform;
            panFrom = now;
        };
        viewer.MouseUp += (_, e) =>
        {
            // Left releases are ignored because left presses never start a pan.
            if (panFrom is null || e.ChangedButton == MouseButton.Left) return;

            panFrom = null;
            viewer.ReleaseMouseCapture();
            viewer.Cursor = null;
            e.Handled = true;
        };

        // Shows "100%" from the identity matrix before any zoom.
        UpdateZoomText();

        DockPanel workspacePanel = new();
        DockPanel.SetDock(toolbar, Dock.Top);
        workspacePanel.Children.Add(toolbar);
        workspacePanel.Children.Add(viewer);

        DockPanel root = new();
        root.Children.Add(sidePanel);
        root.Children.Add(workspacePanel);
        Content = root;

        // ===================================================================
        //  Wiring + init
        // ===================================================================
        captureButton.Click += async (_, _) => await CaptureAsync();
        generateButton.Click += async (_, _) => await GenerateAsync();
        analyzeButton.Click += async (_, _) => await AnalyzeAsync();
        checkButton.Click += async (_, _) => await CheckAsync();
        // ToList copies the boxed issues up front, because FixAsync removes each fixed issue from
        // issues while it is still walking its own list.
        fixAllButton.Click += async (_, _) => await FixAsync(issues.Where(i => i.Box != null).ToList());

        // The sheet is written to sheet.txt whenever the box loses focus, so hand edits survive a
        // project switch and are what the next generate reads back.
        sheet.LostFocus += (_, _) => SaveText(NamesName, sheet.Text);
        adjustButton.Click += async (_, _) => await AdjustAsync();

        viewCapture.Click += (_, _) => Show(humanized: false);
        viewResult.Click += (_, _) => Show(humanized: true);
        // Compare needs both images; Show quietly falls back to a plain view when either is
        // missing.
        viewCompare.Click += (_, _) => Show(humanized: true, compare: true);

        // The divider is dragged by its whole width, and only while captured, so the
        // drag keeps tracking even when the cursor leaves the band.
        compareLayer.MouseLeftButtonDown += (_, e) => { compareLayer.CaptureMouse(); MoveSplit(e); e.Handled = true; };
        compareLayer.MouseMove += (_, e) => { if (compareLayer.IsMouseCaptured) MoveSplit(e); };
        compareLayer.MouseLeftButtonUp += (_, _) => compareLayer.ReleaseMouseCapture();
        labelLayer.MouseLeftButtonDown += OnStageClick;

        saveButton.Click += (_, _) => SaveImage();
        // fillingVersions is up while RefreshVersions rebuilds the list, and choosing the version
        // already shown does nothing, so only a real pick loads a file.
        versionBox.SelectionChanged += (_, _) =>
        {
            if (!fillingVersions && versionBox.SelectedItem is PlanVersion chosen && chosen.Path != resultPath)
                OpenVersion(chosen);
        };
        backButton.Click += (_, _) => StepBack();
        restartButton.Click += async (_, _) => await RestartAsync();
        folderButton.Click += (_, _) => OpenFolder();

        // Sets the enabled state of every button for the empty start: no capture, no result, no
        // operation running.
        UpdateState();
    }

    /// <summary>
    /// Until Attach runs, host is null and every operation returns early; SwitchProject then loads
    /// whatever the new host's project folder holds.
    /// </summary>
    internal void Attach(IFloorPlanHost window)
    {
        host = window;
        SwitchProject();
    }

    private static StackPanel Card() => new();

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0)
    };

    /// <summary>
    /// Shows one drawer, or the home tiles when id is null. An unknown id leaves everything as it
    /// is, and section records the open drawer, or Loc.None for the tiles.
    /// </summary>
    private void ShowSection(string? id)
    {
        // The generate step has no drawer of its own: asking for it opens its card
        // and brings the home tiles back.
        if (id == SectionGenerate)
        {
            generateCard.IsOpen = true;
            id = null;
        }

        // Ids other than the registered drawers and null are ignored.
        if (id != null && !sections.ContainsKey(id)) return;

        section = id ?? Loc.None;

        homeGrid.Visibility = id == null ? Visibility.Visible : Visibility.Collapsed;
        drawerBar.Visibility = id == null ? Visibility.Collapsed : Visibility.Visible;
        // The drawer bar shows the drawer's title in capitals next to the Back button.
        if (id != null) drawerTitle.Text = sectionTitles[id].ToUpperInvariant();

        // Every registered card is set, so opening one drawer always hides the others.
        foreach (var (key, (button, card)) in sections)
            card.Visibility = key == id ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The panel teaches its own order: whatever is next to do carries the accent,
    /// and steps already done say so.
    /// </summary>
    private void UpdateSteps()
    {
        // The four step buttons come from the constructor; before it fills steps there is nothing
        // to mark.
        if (steps.Count < 4) return;

        // Each step counts as done only when its own result exists. Example: with a capture but an
        // empty sheet, done is [true, false, false, false], so next is 1 and the generate card
        // becomes active. After a render the third entry is true, and the fourth turns true only
        // once checkedOnce is set by a check.
        bool[] done =
        [
            capture != null,
            capture != null && sheet.Text.Trim().Length > 0,
            result != null,
            result != null && checkedOnce,
        ];
        // IndexOf gives -1 when every step is done.
        int next = Array.IndexOf(done, false);

        // The card holding the next step is the active one; the last card also stays
        // active once every step is done.
        captureCard.IsActive = next == 0;
        generateCard.IsActive = next is 1 or 2;
        // Steps 1 and 2 both live in the generate card, so indices 1 and 2 both activate it.
        finishCard.IsActive = next == -1 || next == 3;

        for (int i = 0; i < steps.Count; i++)
        {
            var (button, state, sub, colonDesc) = steps[i];
            // A finished step swaps its number for "done ✓"; an unfinished one shows its stored
            // number again.
            state.Text = done[i] ? Loc.Choose(Loc.En, "done ✓", "feito ✓") : colonDesc;

            // Only the next step gets the 2-pixel accent border, which makes it the one to press.
            if (i == next)
            {
                button.SetResourceReference(Control.BorderBrushProperty, "Accent");
                button.BorderThickness = new Thickness(2);
            }
            else
            {
                // ClearValue hands brush and thickness back to the button's style instead of
                // pinning a plain value.
                button.ClearValue(Control.BorderBrushProperty);
                button.ClearValue(Control.BorderThicknessProperty);
            }
        }

        // The issues tile shows how many are still open.
        if (sections.TryGetValue(SectionCheck, out var check))
            check.Header.Content = issues.Count > 0
                ? Loc.Choose(Loc.En, $"Resolve ({issues.Count})", $"Resolver ({issues.Count})")
                : sectionTitles[SectionCheck];
    }
}
