/*
 * Hosts a modal editor that lays an ink layer and a tag layer over a photo shown at a reduced
 * working size, with colour-coded pens, people or car settings, notes and up to four attached
 * reference images. Everything drawn is kept in working coordinates, while zoom, pan and the
 * minimap change only a layout transform and scroll offsets. New strokes and tags go into one
 * shared history list, and Undo unwinds that list. The constructor reads back a draft folder, and
 * closing without finishing writes it again. Finish draws the strokes and tags onto the full-size
 * photo as a PNG, works out a region box on a 0–1000 scale, and builds the instruction from the
 * pens whose colours appear in the strokes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CyteVan;

/// <summary>
/// Freehand sketch surface over a photo. Produces a guide image, the sketched
/// region and a written instruction built from the pens and tags used.
/// </summary>
sealed class SketchWindow : Window
{
    /// <summary>
    /// Longest side, in device-independent units, of the working surface. Larger photos are scaled
    /// down to it, and smaller ones stay at their own size.
    /// </summary>
    const double WorkLongSide = 1600.0;

    readonly string root;
    readonly string stateFolder;
    readonly BitmapSource photo;
    readonly double workScale;
    readonly double workWidth, workHeight;
    /// <summary>
    /// Inverse of workScale. Stroke widths, tag fonts and tag padding are multiplied by it so they
    /// keep the same size relative to the photo whatever its resolution.
    /// </summary>
    readonly double unit;                       // 1 at working scale, growing back to native
    List<SketchPen> pens;

    readonly InkCanvas ink;
    readonly Canvas labels;
    /// <summary>
    /// Each tag keeps its click point in working coordinates, its text, and the visual on the
    /// labels canvas; Undo matches tags by that visual.
    /// </summary>
    readonly List<(Point At, string Text, FrameworkElement Visual)> tags = new();
    /// <summary>
    /// Strokes and tag tuples in the order they were added, so Undo can remove the most recent item
    /// of either kind.
    /// </summary>
    readonly List<object> history = new();      // Stroke | tag entry

    readonly Slider size;
    readonly TextBox tagText;
    readonly TextBox notes;
    readonly CheckBox keep;
    readonly TextBlock status;
    readonly StackPanel referenceList;
    /// <summary>
    /// JPEG bytes of user-attached references, at most four. Each entry is matched by reference,
    /// not by content, when its thumbnail is removed.
    /// </summary>
    readonly List<byte[]> referenceImages = new();
    readonly ToggleButton brush, eraser, tag;
    readonly StackPanel penList;

    readonly StackPanel peopleBox, carBox;
    readonly ComboBox[] people, car;
    readonly TextBox peopleDetails, carDetails;

    readonly ScrollViewer scroller;
    readonly ScaleTransform zoomTransform;
    readonly TextBlock zoomLabel;
    readonly Border miniMap;
    readonly System.Windows.Shapes.Rectangle miniView;
    readonly Canvas miniCanvas;
    readonly Border restored;
    /// <summary>
    /// fitZoom is the zoom at which the whole working surface fits the viewport. fitMode means the
    /// view follows window resizes by refitting.
    /// </summary>
    double zoom = 1, fitZoom = 1;
    bool fitMode = true;
    bool spaceDown;
    /// <summary>
    /// panStart is set only while a pan drag is in progress; panOffset holds the scroll offsets
    /// captured when it began.
    /// </summary>
    Point? panStart;
    Point panOffset;
    Point? dragStart;
    /// <summary>
    /// Pending pen drag: mouse-down position and pen index, reset to null and -1 once a drag
    /// starts.
    /// </summary>
    int dragIndex = -1;
    /// <summary>
    /// Index of the selected pen in pens.
    /// </summary>
    int pen;
    /// <summary>
    /// Set only after Finish succeeds, so Closing does not save the draft a second time.
    /// </summary>
    bool finished;

    public byte[]? Guide { get; private set; }
    /// <summary>
    /// Region of the sketch as top, left, bottom, right, each scaled to 0–1000 of the image height
    /// or width.
    /// </summary>
    public int[]? Box { get; private set; }
    public string Instruction { get; private set; } = "";
    public IReadOnlyList<ChatPhoto>? References { get; private set; }

    static readonly string[] PeopleProfile =
        { "one unidentified person", "one unidentified woman", "one unidentified man",
          "two unidentified people", "three unidentified people", "a group of people",
          "a person from behind" };
    static readonly string[] PeopleAge = { "unspecified age", "adult", "young adult", "older adult", "child" };
    static readonly string[] PeopleAction =
        { "standing", "walking towards the camera", "walking away from the camera", "seated", "leaning", "a generic silhouette" };
    static readonly string[] PeopleStyle =
        { "Casual clothing", "Business attire", "Side profile", "Mostly in shadow", "Movement blur" };
    static readonly string[] CarType =
        { "a hatchback", "a sedan", "a station wagon", "an SUV", "a van", "a pickup truck" };
    static readonly string[] CarColor =
        { "white paint", "silver-grey paint", "dark-grey paint", "black paint", "red paint", "blue paint", "green paint" };
    static readonly string[] CarState = { "parked", "angled parked", "subtle motion blur", "a generic silhouette" };

    /// <summary>
    /// Folder of the unfinished sketch (strokes, tags, notes and references), one per root.
    /// </summary>
    static string SketchDraftFolder(string root) => Path.Combine(root, "_SketchAgent", "draft");

    /// <summary>
    /// When a non-empty pen list is passed, that list object is used directly, so adding, deleting
    /// or reordering pens here changes the caller's list too.
    /// </summary>
    public SketchWindow(string root, List<SketchPen> pens, BitmapSource photo)
    {
        this.root = root;
        stateFolder = SketchDraftFolder(root);
        // An empty palette passed in is replaced by the starter palette.
        this.pens = pens.Count > 0 ? pens : SketchPen.Factory();
        this.photo = photo;
        // Example: a 4000×3000 photo gives workScale = min(1, 1600/4000) = 0.4, a 1600×1200
        // working surface and unit = 2.5. A 1200×800 photo keeps scale 1 and unit 1.
        workScale = Math.Min(1d, WorkLongSide / Math.Max(photo.PixelWidth, photo.PixelHeight));
        workWidth = Math.Round(photo.PixelWidth * workScale);
        workHeight = Math.Round(photo.PixelHeight * workScale);
        unit = 1d / workScale;
        Title = Strings.Sketch_WindowTitle;
        MinWidth = 1040;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var toolbar = new StackPanel { Orientation = Orientation.Vertical, Width = 250, Margin = new Thickness(12) };
        toolbar.Children.Add(new TextBlock
        {
            Text = Strings.Sketch_Title, FontFamily = new FontFamily(Strings.Family_Sans),
                FontSize = 16, FontWeight = FontWeights.Bold,
        });
        toolbar.Children.Add(new TextBlock
        {
            Text = Strings.Sketch_Hint, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Opacity = 0.7,
                Margin = new Thickness(0, 2, 0, 10),
        });

        peopleBox = new StackPanel { Visibility = Visibility.Collapsed };
        // Combo order is fixed: PeopleText, SaveState and Restore read these arrays by position
        // (profile, age, action, style; type, colour, state).
        people = new[] { Combo(PeopleProfile), Combo(PeopleAge), Combo(PeopleAction), Combo(PeopleStyle) };
        peopleDetails = new TextBox();
        carBox = new StackPanel { Visibility = Visibility.Collapsed };
        car = new[] { Combo(CarType), Combo(CarColor), Combo(CarState) };
        carDetails = new TextBox();
        // Needs the combos and detail boxes above, because it places them into peopleBox and
        // carBox.
        BuildCharacteristics();

        penList = new StackPanel();
        // Runs before brush, eraser and ink exist. This works because each pen radio gets
        // IsChecked in its initializer, before its Checked handler is attached, so building the
        // list does not reach SetTool.
        BuildPenList();
        toolbar.Children.Add(penList);
        toolbar.Children.Add(new TextBlock
        {
            Text = Strings.Sketch_ManagePens, FontSize = 11, Opacity = 0.55,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
        });
        var manage = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var add = new Button { Content = Strings.Sketch_AddPen, Margin = new Thickness(0, 0, 6, 0) };
        // Passing null opens the editor for a new pen.
        add.Click += (_, _) => EditPen(null);
        manage.Children.Add(add);
        toolbar.Children.Add(manage);

        Style toolStyle = new() { TargetType = typeof(ToggleButton) };
        toolStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
        toolStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.5));
        toolStyle.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        toolStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x1D, 0x22, 0x30))));
        toolStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        toolStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        // Keyed by type with no explicit key, so the style applies to every ToggleButton in this
        // window: brush, eraser, overlay toggle and tag.
        Resources.Add(typeof(ToggleButton), toolStyle);

        brush = new ToggleButton { Content = Strings.Sketch_Brush, IsChecked = true,
            Margin = new Thickness(0, 0, 0, 6) };
        // SetTool uses these label strings as tool identifiers. The three toggles act as one
        // exclusive group because SetTool resets all three.
        brush.Checked += (_, _) => SetTool(Strings.Sketch_Brush);
        toolbar.Children.Add(brush);
        eraser = new ToggleButton { Content = Strings.Sketch_Eraser, Margin = new Thickness(0, 0, 0, 10) };
        eraser.Checked += (_, _) => SetTool(Strings.Sketch_Eraser);
        toolbar.Children.Add(eraser);

        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        sizeRow.Children.Add(new TextBlock { Text = Strings.Sketch_Width, Width = 52, VerticalAlignment = VerticalAlignment.Center });
        // Value 8 is set in the initializer, before ValueChanged is subscribed, so the handler
        // that touches ink cannot run before ink is created.
        size = new Slider { Width = 150, Minimum = 2, Maximum = 24, Value = 8, VerticalAlignment = VerticalAlignment.Center };
        size.ValueChanged += (_, _) => ink.DefaultDrawingAttributes = Attributes();
        sizeRow.Children.Add(size);
        toolbar.Children.Add(sizeRow);

        var visibility = new ToggleButton
        {
            Content = Strings.Sketch_ShowOverlay, IsChecked = true, Margin = new Thickness(0, 0, 0, 6),
        };
        RoutedEventHandler showOverlay = (_, _) =>
        {
            bool shown = visibility.IsChecked == true;
            // Hidden rather than Collapsed keeps both layers' layout size, so the surface does not
            // change size when toggled.
            ink.Visibility = labels.Visibility = shown ? Visibility.Visible : Visibility.Hidden;
        };
        visibility.Checked += showOverlay;
        visibility.Unchecked += showOverlay;
        toolbar.Children.Add(visibility);
        var clear = new Button { Content = Strings.Sketch_ClearAll, Margin = new Thickness(0, 0, 0, 14) };
        clear.Click += (_, _) => ClearAll();
        toolbar.Children.Add(clear);

        toolbar.Children.Add(new TextBlock { Text = Strings.Sketch_Notes, Margin = new Thickness(0, 0, 0, 4) });
        notes = new TextBox
        {
            Height = 78, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        toolbar.Children.Add(notes);

        toolbar.Children.Add(peopleBox);
        toolbar.Children.Add(carBox);

        var textSection = new StackPanel();
        textSection.Children.Add(new TextBlock
        {
            Text = Strings.Sketch_TextTools, FontWeight = FontWeights.Bold,
            FontSize = 12, Margin = new Thickness(0, 12, 0, 6),
        });
        tagText = new TextBox();
        textSection.Children.Add(Field(Strings.Sketch_TagHint, tagText));
        tag = new ToggleButton { Content = Strings.Sketch_Tag, Margin = new Thickness(0, 0, 0, 6) };
        tag.Checked += (_, _) => SetTool(Strings.Sketch_Tag);
        textSection.Children.Add(tag);
        toolbar.Children.Add(textSection);

        keep = new CheckBox
        {
            Content = Strings.Sketch_KeepDrawn, IsChecked = true,
            Margin = new Thickness(0, 12, 0, 10),
        };
        toolbar.Children.Add(keep);

        var references = new Button { Content = Strings.Sketch_AttachReference, Margin = new Thickness(0, 0, 0, 8) };
        references.Click += (_, _) => AttachReference();
        toolbar.Children.Add(references);
        referenceList = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        toolbar.Children.Add(referenceList);

        var undo = new Button { Content = Strings.Action_Undo, Margin = new Thickness(0, 0, 0, 14) };
        undo.Click += (_, _) => Undo();
        toolbar.Children.Add(undo);
        var finish = new Button
        {
            Content = Strings.Chat_SendSketch, IsDefault = true,
            FontWeight = FontWeights.Bold, Background = System.Windows.Media.Brushes.DodgerBlue,
            Foreground = System.Windows.Media.Brushes.White,
        };
        finish.Click += (_, _) => Finish();
        toolbar.Children.Add(finish);
        status = new TextBlock { Text = "", Foreground = System.Windows.Media.Brushes.Crimson, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        toolbar.Children.Add(status);

        ink = new InkCanvas
        {
            Width = workWidth, Height = workHeight, Cursor = System.Windows.Input.Cursors.Pen,
            Background = System.Windows.Media.Brushes.Transparent,
            EditingMode = InkCanvasEditingMode.Ink,
            DefaultDrawingAttributes = Attributes(),
        };
        // Only strokes drawn by the user are recorded here. Restored strokes are added to history
        // separately in LoadState.
        ink.StrokeCollected += (_, e) => history.Add(e.Stroke);
        // Preview event, so tag placement runs before InkCanvas handles the press. Tag mode sets
        // EditingMode to None in any case.
        ink.PreviewMouseLeftButtonDown += OnSurfaceClick;

        var surface = new Grid { Width = workWidth, Height = workHeight };
        surface.Children.Add(new Image { Source = photo, Stretch = System.Windows.Media.Stretch.Fill });
        surface.Children.Add(ink);
        // Not hit-testable, so clicks on a tag label fall through to the ink canvas below.
        labels = new Canvas { Width = workWidth, Height = workHeight, IsHitTestVisible = false };
        surface.Children.Add(labels);

        // Zoom and pan keep one sketch layer: strokes stay in work
        // coordinates however far the view is zoomed.
        zoomTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
        // A LayoutTransform rather than a RenderTransform, so the ScrollViewer's extent grows with
        // the zoom and scrollbars appear.
        surface.LayoutTransform = zoomTransform;
        scroller = new ScrollViewer
        {
            Content = surface, Cursor = System.Windows.Input.Cursors.Arrow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var zoomOut = new Button { Content = "−", Width = 26, Height = 24, Padding = new Thickness(0), ToolTip = Strings.Sketch_ZoomOut };
        // Buttons zoom in 1.25× steps around the viewport centre (null anchor).
        zoomOut.Click += (_, _) => ZoomAt(zoom / 1.25, null);
        var zoomIn = new Button { Content = "+", Width = 26, Height = 24, Padding = new Thickness(0), ToolTip = Strings.Sketch_ZoomIn };
        zoomIn.Click += (_, _) => ZoomAt(zoom * 1.25, null);
        var fit = new Button { Content = Strings.Sketch_Fit, Height = 24, Margin = new Thickness(6, 0, 0, 0), ToolTip = Strings.Sketch_FitHint };
        // Turning fitMode back on makes later window resizes refit as well.
        fit.Click += (_, _) => { fitMode = true; ApplyFit(); };
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(14),
        };
        bar.Children.Add(zoomOut);
        bar.Children.Add(zoomIn);
        zoomLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Width = 52,
            TextAlignment = TextAlignment.Center, FontSize = 12,
            Foreground = System.Windows.Media.Brushes.White,
        };
        bar.Children.Add(zoomLabel);
        bar.Children.Add(fit);

        // Minimap: only when zoomed past fit, showing where the viewport is.
        miniCanvas = new Canvas { Width = 160 - 4, Height = 110 - 4 };
        miniMap = new Border
        {
            Width = 160, Height = 110, ClipToBounds = false,
            Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x22, 0x30)),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.White,
            Margin = new Thickness(14), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = miniCanvas, Visibility = Visibility.Collapsed, Cursor = System.Windows.Input.Cursors.Hand,
        };
        miniMap.MouseLeftButtonDown += OnMiniMapClick;
        miniView = new System.Windows.Shapes.Rectangle
        {
            Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(80, 29, 78, 216)),
        };
        miniCanvas.Children.Add(miniView);
        // Grid cells overlap, so the zoom bar and minimap float over the scroller in its bottom
        // corners.
        var panel = new Grid { Children = { scroller, bar, miniMap } };

        // Spacebar pans, like Photoshop: while it is held the ink goes
        // click-through and dragging moves the scroll position.
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        scroller.PreviewMouseWheel += OnWheel;
        scroller.PreviewMouseDown += OnPanStart;
        scroller.PreviewMouseMove += OnPanMove;
        scroller.PreviewMouseUp += OnPanEnd;
        scroller.ScrollChanged += (_, _) => UpdateMiniMap();
        // Only while in fit mode; after a manual zoom the user's zoom level survives resizing.
        SizeChanged += (_, _) => { if (fitMode) ApplyFit(); };
        // Must come after ink, labels, notes, keep, the combos and the pen list exist, because
        // loading fills all of them.
        bool restoring = LoadState(out var savedAt);
        // fitZoom is still 1 here, since nothing has been laid out yet; the real fit arrives
        // through SizeChanged.
        SetZoom(fitZoom);

        var startFresh = new TextBlock
        {
            Text = Strings.Sketch_StartFresh, Margin = new Thickness(0, 6, 0, 0),
            Foreground = System.Windows.Media.Brushes.DodgerBlue, TextDecorations = TextDecorations.Underline,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        restored = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 0, 0), MaxWidth = 520,
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xC7)),
            BorderBrush = System.Windows.Media.Brushes.Goldenrod, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // The draft timestamp is saved in UTC and shown in local time.
                        Text = restoring ? "Restauré · " + savedAt.ToLocalTime().ToString("d MMM, HH:mm") : "",
                        FontWeight = FontWeights.SemiBold,
                    },
                    new TextBlock
                    {
                        Text = Strings.Sketch_RestoredHint,
                        TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 2, 0, 0),
                    },
                    startFresh,
                },
            },
            Visibility = restoring ? Visibility.Visible : Visibility.Collapsed,
        };
        // Discards the restored draft completely: drawing, tags, references, notes and the draft
        // folder on disk. Pen choice and people or car settings stay as they are.
        startFresh.MouseLeftButtonDown += (_, _) =>
        {
            ClearAll();
            ClearReferences();
            notes.Text = "";
            DeleteState();
            restored.Visibility = Visibility.Collapsed;
            status.Text = Strings.Sketch_RestoredNote;
        };
        panel.Children.Add(restored);

        Closing += (_, _) =>
        {
            // Keeps a draft when the dialog is closed without finishing. SaveState deletes the
            // folder instead if nothing was entered.
            if (!finished) SaveState();
        };

        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Left);
        dock.Children.Add(toolbar);
        dock.Children.Add(panel);
        Content = dock;
        // Shows the people or car panel to match the pen selected at startup, including one
        // restored from the draft.
        UpdateCharacteristics();
    }

    /// <summary>
    /// Every combo starts on its first item, so the text builders always have a non-null selection
    /// to cast.
    /// </summary>
    static ComboBox Combo(string[] items) => new()
    {
        ItemsSource = items,
        SelectedIndex = 0,
        Margin = new Thickness(0, 0, 0, 6),
        Padding = new Thickness(5, 3, 5, 3),
    };

    static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily(Strings.Family_Sans),
        FontWeight = FontWeights.Bold,
        FontSize = 12,
        Margin = new Thickness(0, 12, 0, 6),
    };

    static TextBlock Small(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Opacity = 0.7,
        Margin = new Thickness(0, 0, 0, 2),
    };

    // Side by side in two equal columns. When two uneven children share one
    // row, both end up as wide as the wider one and the combo text is hidden
    // behind its own arrow button.
    static Grid Pair(FrameworkElement first, FrameworkElement second)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(second, 2);
        row.Children.Add(first);
        row.Children.Add(second);
        return row;
    }

    // A bare label sits visually on top of the field beneath it; each input
    // carries its own label so it is obvious what the control holds.
    static StackPanel Field(string label, FrameworkElement input)
    {
        var panel = new StackPanel();
        panel.Children.Add(Small(label));
        panel.Children.Add(input);
        return panel;
    }

    void BuildCharacteristics()
    {
        carBox.Margin = peopleBox.Margin = new Thickness(0, 10, 0, 0);
        peopleBox.Children.Add(Heading(Strings.Sketch_PeopleTools));
        peopleBox.Children.Add(Pair(Field(Strings.Characteristic_Profile, people[0]), Field(Strings.Characteristic_Age, people[1])));
        peopleBox.Children.Add(Pair(Field(Strings.Characteristic_Action, people[2]), Field(Strings.Characteristic_Style, people[3])));
        peopleBox.Children.Add(Field(Strings.Characteristic_Details, peopleDetails));
        carBox.Children.Add(Heading(Strings.Sketch_CarTools));
        carBox.Children.Add(Pair(Field(Strings.Characteristic_Type, car[0]), Field(Strings.Characteristic_Color, car[1])));
        carBox.Children.Add(Field(Strings.Characteristic_State, car[2]));
        carBox.Children.Add(Field(Strings.Characteristic_Details, carDetails));
    }

    void UpdateCharacteristics()
    {
        // Kind is compared with localized strings. An out-of-range index hides both panels.
        string? kind = pen >= 0 && pen < pens.Count ? pens[pen].Kind : null;
        peopleBox.Visibility = kind == Strings.Pen_KindPeople ? Visibility.Visible : Visibility.Collapsed;
        carBox.Visibility = kind == Strings.Pen_KindCars ? Visibility.Visible : Visibility.Collapsed;
    }

    void BuildPenList()
    {
        // The list is rebuilt from scratch after every change, so row indices captured in the
        // handlers always match positions in pens.
        penList.Children.Clear();
        if (pens.Count == 0)
        {
            // An empty palette otherwise shows nothing at all, indistinguishable
            // from a broken UI; say exactly how to get pens back.
            var empty = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF4, 0xFE)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xD9, 0xF7)),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = Strings.Sketch_NoPens,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xA8)),
                        },
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0),
                            Foreground = new SolidColorBrush(Color.FromRgb(0x1D, 0x22, 0x30)),
                            Text = Strings.Sketch_NoPensHint,
                        },
                    },
                },
            };
            penList.Children.Add(empty);
            // Resets the selection so that the index is 0 once a pen is added.
            pen = 0;
            return;
        }

        // Keeps the selection in range after deletions. Max guards the upper bound against going
        // negative.
        pen = Math.Clamp(pen, 0, Math.Max(0, pens.Count - 1));
        for (int position = 0; position < pens.Count; position++)
        {
            // Copy of the loop variable. A C# for-loop variable is shared across iterations, so
            // without this copy every handler would see pens.Count.
            int index = position;
            var current = pens[index];
            var row = new DockPanel();

            var settings = new Button
            {
                Content = "⚙",
                Width = 26, Height = 24, Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                ToolTip = Strings.Sketch_EditPen, Cursor = System.Windows.Input.Cursors.Hand,
            };
            settings.Click += (_, args) =>
            {
                // Stops the Click from bubbling to the enclosing radio button, so opening settings
                // does not also act as a pen click.
                args.Handled = true;
                EditPen(index);
            };
            DockPanel.SetDock(settings, Dock.Right);
            row.Children.Add(settings);

            row.Children.Add(new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(current.Rgb),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });

            var labels = new StackPanel();
            labels.Children.Add(new TextBlock
            {
                Text = current.Name, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (current.Hint.Length > 0)
            {
                labels.Children.Add(new TextBlock
                {
                    Text = current.Hint, FontSize = 10.5, Opacity = 0.7,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            row.Children.Add(labels);

            var option = new RadioButton
            {
                GroupName = "sketchPen", Content = row, IsChecked = index == pen,
                Margin = new Thickness(0, 0, 0, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                AllowDrop = true, Tag = index,
            };
            option.Checked += (_, _) =>
            {
                pen = index;
                UpdateCharacteristics();
                // Choosing a pen also switches back to the brush, leaving eraser or tag mode.
                SetTool(Strings.Sketch_Brush);
            };
            // Drag to reorder.
            option.PreviewMouseLeftButtonDown += (_, args) =>
            {
                // Records a possible drag start. Nothing moves until the pointer has travelled far
                // enough.
                dragStart = args.GetPosition(penList);
                dragIndex = index;
            };
            option.PreviewMouseMove += (_, args) =>
            {
                if (dragStart is not { } origin || dragIndex < 0 || args.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                {
                    return;
                }

                Point position = args.GetPosition(penList);
                // At least 8 units of vertical movement are needed before a drag starts, so an
                // ordinary click still selects the pen.
                if (Math.Abs(position.Y - origin.Y) < 8)
                {
                    return;
                }

                int from = dragIndex;
                // Cleared before DoDragDrop, which blocks until the drop ends, so the same press
                // cannot start a second drag.
                dragStart = null;
                dragIndex = -1;
                DragDrop.DoDragDrop(option, new DataObject("sketchPen", from), System.Windows.DragDropEffects.Move);
            };
            option.Drop += (_, args) =>
            {
                // Ignores foreign data, drops onto the pen's own row, and indices that are no
                // longer valid.
                if (!args.Data.GetDataPresent("sketchPen") || args.Data.GetData("sketchPen") is not int from
                    || from == index || from < 0 || from >= pens.Count)
                {
                    return;
                }

                // The selected pen is found again by identity after the move. For example, with
                // pens A, B, C, B selected and C dropped on row 0, the list becomes C, A, B and
                // pen becomes 2.
                SketchPen selected = pens[pen];
                SketchPen moved = pens[from];
                pens.RemoveAt(from);
                pens.Insert(index, moved);
                // Re-find by identity rather than index arithmetic.
                pen = pens.IndexOf(selected);
                // The new order is saved to the palette before the list is redrawn.
                SketchPalette.Save(root, pens);
                BuildPenList();
            };
            penList.Children.Add(option);
        }

        UpdateCharacteristics();
    }

    void EditPen(int? index)
    {
        var editing = index is { } existing ? pens[existing] : null;
        // The editor gets the other pens (excluding the one being edited) plus a flag that is true
        // only when more than one pen exists.
        var editor = new SketchPenEditor(root, editing, pens.Where(p => p != editing).ToList(), pens.Count > 1)
        {
            Owner = this,
        };
        // A cancelled editor changes nothing and saves nothing.
        if (editor.ShowDialog() != true)
        {
            return;
        }

        if (editor.Deleted && index is { } remove)
        {
            pens.RemoveAt(remove);
            // After deleting the last row, the selection moves to the new last pen, or to -1 if
            // the list is now empty. BuildPenList then clamps -1 back to 0.
            if (pen >= pens.Count)
            {
                pen = pens.Count - 1;
            }
        }
        else if (editor.Result is { } saved)
        {
            if (index is { } replace)
            {
                pens[replace] = saved;
            }
            else
            {
                pens.Add(saved);
                // A newly added pen becomes the selected one.
                pen = pens.Count - 1;
            }
        }

        SketchPalette.Save(root, pens);
        BuildPenList();
        // Only future strokes take the edited colour. Existing strokes keep the colour they were
        // drawn with, and Finish matches pens to strokes by colour.
        ink.DefaultDrawingAttributes = Attributes();
    }

    /// <summary>
    /// Green is used only when there are no pens. Width is slider × unit in working coordinates;
    /// for example slider 8 with unit 2.5 gives 20.
    /// </summary>
    DrawingAttributes Attributes() => new()
    {
        Color = pens.Count > 0 ? pens[Math.Clamp(pen, 0, pens.Count - 1)].Rgb : System.Windows.Media.Colors.Green,
        Width = size.Value * unit, Height = size.Value * unit,
        FitToCurve = true, IgnorePressure = false, StylusTip = StylusTip.Ellipse,
    };

    void SetTool(string tool)
    {
        brush.IsChecked = tool == Strings.Sketch_Brush;
        eraser.IsChecked = tool == Strings.Sketch_Eraser;
        tag.IsChecked = tool == Strings.Sketch_Tag;
        // Stroke erasing removes whole strokes. Tag mode turns ink editing off so a click places a
        // label instead of drawing.
        ink.EditingMode = tool == Strings.Sketch_Eraser ? InkCanvasEditingMode.EraseByStroke
            : tool == Strings.Sketch_Tag ? InkCanvasEditingMode.None : InkCanvasEditingMode.Ink;
        ink.Cursor = tool == Strings.Sketch_Tag ? System.Windows.Input.Cursors.Cross
            : tool == Strings.Sketch_Eraser ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Pen;
        ink.DefaultDrawingAttributes = Attributes();
    }

    void ApplyFit()
    {
        // Before the first layout the viewport size is 0, so the control's actual size is used as
        // a fallback.
        double width = scroller.ViewportWidth > 0 ? scroller.ViewportWidth : scroller.ActualWidth;
        double height = scroller.ViewportHeight > 0 ? scroller.ViewportHeight : scroller.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // A 4-unit margin prevents scrollbars at exact fit. Example: a 1204×904 viewport over
        // 1600×1200 gives min(1200/1600, 900/1200) = 0.75.
        fitZoom = Math.Min((width - 4) / workWidth, (height - 4) / workHeight);
        SetZoom(fitZoom);
    }

    void SetZoom(double value)
    {
        // Limits the zoom to slightly below fit (or below 1 if fit is larger) and at most ten
        // times fit or 4×, whichever is greater. With fitZoom 0.5 the range is 0.49 to 5.
        zoom = Math.Clamp(value, Math.Min(fitZoom, 1) * 0.98, Math.Max(fitZoom * 10, 4));
        zoomTransform.ScaleX = zoomTransform.ScaleY = zoom;
        // Shown relative to fit, not to the working size: zoom 1.0 with fitZoom 0.5 reads 200.
        zoomLabel.Text = Math.Round(zoom / fitZoom * 100) + Strings.Sketch_Percent;
        UpdateMiniMap();
    }

    void ZoomAt(double value, Point? viewportPoint)
    {
        fitMode = false;
        Point point = viewportPoint ?? new Point(scroller.ViewportWidth / 2, scroller.ViewportHeight / 2);
        // Converts the anchor point to unzoomed content coordinates so it can be put back under
        // the same screen point after zooming.
        double anchorX = (scroller.HorizontalOffset + point.X) / zoom;
        double anchorY = (scroller.VerticalOffset + point.Y) / zoom;
        SetZoom(value);
        // Forces layout so the scroller's extent reflects the new scale before scrolling. Without
        // it the offsets would be clamped to the old extent.
        scroller.UpdateLayout();
        // Example: offset 100, pointer at 200, zoom 1 gives anchor 300. At zoom 1.25 the new
        // offset is 375 − 200 = 175.
        scroller.ScrollToHorizontalOffset(anchorX * zoom - point.X);
        scroller.ScrollToVerticalOffset(anchorY * zoom - point.Y);
        // Zooming back to within 0.1% of fit snaps to fit mode, so the view recentres and follows
        // resizes again.
        if (zoom <= fitZoom * 1.001)
        {
            fitMode = true;
            ApplyFit();
        }
    }

    private void OnWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Handled so the wheel zooms instead of scrolling the ScrollViewer.
        e.Handled = true;
        ZoomAt(zoom * (e.Delta > 0 ? 1.2 : 1 / 1.2), e.GetPosition(scroller));
    }

    void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Space typed into a text box is left alone so tags and notes can contain spaces.
        // Auto-repeat while held does not restart panning.
        if (e.Key != System.Windows.Input.Key.Space || Keyboard.FocusedElement is TextBox || e.IsRepeat)
        {
            // Swallows repeated Space presses while panning so they do not reach other controls,
            // such as a focused button.
            if (e.Key == System.Windows.Input.Key.Space && spaceDown) e.Handled = true;
            return;
        }

        spaceDown = true;
        // Turns off hit testing on the ink canvas so a left-drag while Space is held pans instead
        // of drawing.
        ink.IsHitTestVisible = false;
        scroller.Cursor = System.Windows.Input.Cursors.Hand;
        e.Handled = true;
    }

    void OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Space || !spaceDown) return;
        spaceDown = false;
        ink.IsHitTestVisible = true;
        scroller.Cursor = null;
        e.Handled = true;
    }

    void OnPanStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The middle button always pans; the left button pans only while Space is held.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Middle
            && (e.ChangedButton != System.Windows.Input.MouseButton.Left || !spaceDown)) return;
        panStart = e.GetPosition(scroller); panOffset = new Point(scroller.HorizontalOffset, scroller.VerticalOffset);
        // Capturing the mouse keeps move events coming to the scroller when the pointer leaves it
        // mid-drag.
        scroller.CaptureMouse();
        scroller.Cursor = System.Windows.Input.Cursors.ScrollAll;
        e.Handled = true;
    }

    void OnPanMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (panStart is not { } start) return;
        Point point = e.GetPosition(scroller);
        // Moves the content with the pointer: dragging right by 50 lowers the horizontal offset by
        // 50 from where the drag began.
        scroller.ScrollToHorizontalOffset(panOffset.X - (point.X - start.X));
        scroller.ScrollToVerticalOffset(panOffset.Y - (point.Y - start.Y));
        e.Handled = true;
    }

    void OnPanEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (panStart is null) return;
        // Goes back to the hand cursor if Space is still held, so a new drag can start at once.
        panStart = null; scroller.ReleaseMouseCapture(); scroller.Cursor = spaceDown ? System.Windows.Input.Cursors.Hand : null;
        e.Handled = true;
    }

    /// <summary>
    /// Only shown when zoomed past fit: a rectangle marking what the viewport
    /// currently shows within the whole image.
    /// </summary>
    void UpdateMiniMap()
    {
        // Shown only above 1.05× fit, so rounding around fit does not make it flicker.
        bool shown = zoom > fitZoom * 1.05;
        miniMap.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;

        double width = miniMap.Width - 4, height = miniMap.Height - 4;
        // Horizontal and vertical use separate ratios, so the whole image is stretched into the
        // 156×106 map. Example: width 1600 at zoom 1.5 gives port = 156/2400 = 0.065; an 800-wide
        // viewport draws 52 wide, and offset 400 puts the left edge at 26.
        double port = width / (workWidth * zoom);
        // The rectangle is at least 4 units and never larger than the map.
        miniView.Width = Math.Max(4, Math.Min(width, scroller.ViewportWidth * port));
        miniView.Height = Math.Max(4, Math.Min(height, scroller.ViewportHeight * height / (workHeight * zoom)));
        Canvas.SetLeft(miniView, scroller.HorizontalOffset * port);
        Canvas.SetTop(miniView, scroller.VerticalOffset * height / (workHeight * zoom));
    }

    void OnMiniMapClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Point point = e.GetPosition(miniMap);
        double width = miniMap.Width - 4, height = miniMap.Height - 4;
        // Reverses UpdateMiniMap's mapping and centres the viewport on the clicked spot.
        scroller.ScrollToHorizontalOffset(point.X / width * workWidth * zoom - scroller.ViewportWidth / 2);
        scroller.ScrollToVerticalOffset(point.Y / height * workHeight * zoom - scroller.ViewportHeight / 2);
        e.Handled = true;
    }

    void OnSurfaceClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Acts only in tag mode and not while panning with Space.
        if (tag.IsChecked != true || spaceDown) return;
        string text = tagText.Text.Trim();
        // An empty tag is refused with a status message instead of placing a blank label.
        if (text.Length == 0) { status.Text = Strings.Sketch_NeedTagText; return; }
        // Relative to the ink canvas, so the point is in working coordinates whatever the current
        // zoom.
        var at = e.GetPosition(ink);
        history.Add(AddTag(at, text));
        e.Handled = true;
    }

    (Point At, string Text, FrameworkElement Visual) AddTag(Point at, string text)
    {
        var visual = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(224, 0x1D, 0x22, 0x30)),
            CornerRadius = new CornerRadius(6 * unit),
            Padding = new Thickness(8 * unit, 3 * unit, 8 * unit, 3 * unit),
            Child = new TextBlock
            {
                Text = text, Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold, FontSize = 14 * unit,
            },
        };
        Canvas.SetLeft(visual, at.X);
        // The label's top sits 26·unit above the click, matching the box that Finish draws and the
        // height Finish adds to the region.
        Canvas.SetTop(visual, at.Y - 26 * unit);
        labels.Children.Add(visual);
        // Returned so callers can record the same tuple in history. Undo recognises it by its
        // ValueTuple type.
        var entry = (At: at, Text: text, Visual: (FrameworkElement)visual);
        tags.Add(entry);
        return entry;
    }

    void Undo()
    {
        if (history.Count == 0) return;
        var last = history[^1];
        history.RemoveAt(history.Count - 1);
        if (last is Stroke stroke)
        {
            // A stroke already removed by the eraser is no longer in the collection, so undoing it
            // just uses up that history step.
            if (ink.Strokes.Contains(stroke)) ink.Strokes.Remove(stroke);
        }
        else if (last is ValueTuple<Point, string, FrameworkElement> entry)
        {
            labels.Children.Remove(entry.Item3);
            // Matches by the visual object, so two tags with the same text and position are still
            // told apart.
            tags.RemoveAll(t => ReferenceEquals(t.Visual, entry.Item3));
        }
    }

    /// <summary>
    /// Clears only the drawing and tags. Notes, references, pen and people or car settings stay.
    /// </summary>
    void ClearAll()
    {
        ink.Strokes.Clear();
        labels.Children.Clear();
        tags.Clear();
        history.Clear();
    }

    static byte[] ReferenceJpeg(string file)
    {
        var source = new BitmapImage();
        using (var stream = File.OpenRead(file))
        {
            source.BeginInit();
            // OnLoad reads the whole image before the using block closes the stream.
            source.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so the decoder keeps the aspect ratio when it resizes.
            source.DecodePixelWidth = 1280;
            source.StreamSource = stream;
            source.EndInit();
        }
        // Frozen, as required before a bitmap is passed to BitmapFrame.Create and the encoder.
        source.Freeze();
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    void AddReferenceThumb(byte[] jpeg)
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.DecodePixelWidth = 120;
        // The MemoryStream wraps the same byte array that is kept in referenceImages.
        source.StreamSource = new MemoryStream(jpeg);
        source.EndInit();
        source.Freeze();

        var cell = new Grid { Width = 52, Height = 40, Margin = new Thickness(0, 0, 6, 0), ToolTip = Strings.Sketch_ReviewReference };
        cell.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6), ClipToBounds = true,
            Child = new System.Windows.Controls.Image { Source = source, Stretch = System.Windows.Media.Stretch.UniformToFill },
        });
        var remove = new Button
        {
            Content = "✕", Width = 18, Height = 18, MinHeight = 18, Padding = new Thickness(0),
            FontSize = 10, Margin = new Thickness(0, 2, 2, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Foreground = System.Windows.Media.Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(192, 0, 0, 0)), BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, Visibility = Visibility.Hidden, ToolTip = Strings.Sketch_RemoveReference,
        };
        remove.Click += (_, _) =>
        {
            // Finds the array by reference. Adding the same file twice gives two separate arrays,
            // so only this thumbnail's copy is removed.
            int index = referenceImages.FindIndex(r => ReferenceEquals(r, jpeg));
            if (index >= 0) referenceImages.RemoveAt(index);
            referenceList.Children.Remove(cell);
            status.Text = Strings.Sketch_ReferenceRemovedNotSent;
        };
        cell.Children.Add(remove);
        // The remove button shows only while the pointer is over the thumbnail.
        cell.MouseEnter += (_, _) => remove.Visibility = Visibility.Visible;
        cell.MouseLeave += (_, _) => remove.Visibility = Visibility.Hidden;
        referenceList.Children.Add(cell);
    }

    void ClearReferences()
    {
        referenceImages.Clear();
        referenceList.Children.Clear();
    }

    void AttachReference()
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Sketch_ReferenceDialog,
            Filter = Strings.Dialog_ImagesFilter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        AddReferenceFiles(dialog.FileNames);
    }

    void AddReferenceFiles(IEnumerable<string> files)
    {
        // Four user references at most. Extra files from a multi-select are dropped by the Take
        // below.
        if (referenceImages.Count >= 4)
        {
            status.Text = Strings.Sketch_ReferenceLimit;
            return;
        }

        foreach (string file in files.Take(Math.Max(0, 4 - referenceImages.Count)))
        {
            try
            {
                byte[] jpeg = ReferenceJpeg(file);
                referenceImages.Add(jpeg);
                AddReferenceThumb(jpeg);
            }
            catch (Exception exception) when (exception is IOException or NotSupportedException
                or UnauthorizedAccessException or ArgumentException)
            {
                // One bad file does not stop the rest. Each failure replaces the status text, so
                // only the last failure is shown.
                status.Text = Strings.Sketch_ReferenceLoadFailed + exception.Message;
            }
        }
    }

    void SaveState()
    {
        try
        {
            // An empty sketch removes any existing draft instead of saving an empty one.
            if (ink.Strokes.Count == 0 && tags.Count == 0 && notes.Text.Trim().Length == 0 && referenceImages.Count == 0)
            {
                DeleteState();
                return;
            }

            Directory.CreateDirectory(stateFolder);
            using (var file = File.Create(Path.Combine(stateFolder, "drawing.strokes")))
            {
                // Strokes are saved as an ink stream in working coordinates. WorkWidth below lets
                // LoadState rescale them if the working size changes.
                ink.Strokes.Save(file);
            }

            var state = new SavedSketch
            {
                WorkWidth = workWidth,
                Tags = tags.Select(tag => new TagState
                {
                    X = tag.At.X / workWidth, Y = tag.At.Y / workHeight, Text = tag.Text,
                }).ToList(),
                Notes = notes.Text,
                Keep = keep.IsChecked == true,
                Pen = pens.Count > 0 ? pens[pen].Id : null,
                People = people.Select(box => box.SelectedItem as string ?? "").Concat([peopleDetails.Text]).ToArray(),
                Car = car.Select(box => box.SelectedItem as string ?? "").Concat([carDetails.Text]).ToArray(),
                References = referenceImages.Count,
                SavedAt = DateTime.UtcNow,
            };
            for (int index = 0; index < referenceImages.Count; index++)
            {
                File.WriteAllBytes(Path.Combine(stateFolder, "reference-" + index + ".jpg"), referenceImages[index]);
            }
            // state.json is written last, after the stroke and image files it refers to.
            File.WriteAllText(Path.Combine(stateFolder, "state.json"),
                JsonSerializer.Serialize(state));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            // Draft failures are logged and otherwise ignored, so closing the window never fails
            // because of them.
            Log.Warn(Strings.Sketch_DraftSaveFailed + exception.GetType().Name);
        }
    }

    void DeleteState()
    {
        try
        {
            // Recursive delete removes the strokes, reference images and state.json together.
            if (Directory.Exists(stateFolder)) Directory.Delete(stateFolder, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    bool LoadState(out DateTime savedAt)
    {
        savedAt = default;
        try
        {
            string path = Path.Combine(stateFolder, "state.json");
            // No state file means no draft, even if other files are in the folder.
            if (!File.Exists(path)) return false;
            var state = JsonSerializer.Deserialize<SavedSketch>(File.ReadAllText(path));
            if (state is null) return false;

            string strokesPath = Path.Combine(stateFolder, "drawing.strokes");
            if (File.Exists(strokesPath))
            {
                using var file = File.OpenRead(strokesPath);
                var strokes = new StrokeCollection(file);
                // Rescales when the working width differs by more than half a unit. Example: saved
                // at 1600, now 1200, ratio 0.75. Passing true also scales the stylus tips, so
                // stroke widths shrink with the strokes.
                if (state.WorkWidth > 0 && Math.Abs(state.WorkWidth - workWidth) > 0.5)
                {
                    double ratio = workWidth / state.WorkWidth;
                    strokes.Transform(new System.Windows.Media.Matrix(ratio, 0, 0, ratio, 0, 0), true);
                }
                ink.Strokes.Add(strokes);
                // Restored strokes go into history so Undo can also remove them one at a time.
                foreach (var stroke in strokes)
                {
                    history.Add(stroke);
                }
            }
            foreach (var restored in state.Tags)
            {
                history.Add(AddTag(new Point(restored.X * workWidth, restored.Y * workHeight), restored.Text));
            }

            notes.Text = state.Notes ?? "";
            keep.IsChecked = state.Keep;
            // If the saved pen Id is no longer in the palette, the current selection stays.
            int restoredPen = pens.FindIndex(existing => existing.Id == state.Pen);
            if (restoredPen >= 0)
            {
                pen = restoredPen;
                BuildPenList();
            }
            Restore(people, peopleDetails, state.People);
            Restore(car, carDetails, state.Car);
            // Reads back at most four images. A missing file is skipped, and later indices are
            // still tried.
            for (int index = 0; index < Math.Min(4, state.References); index++)
            {
                string file = Path.Combine(stateFolder, "reference-" + index + ".jpg");
                if (File.Exists(file))
                {
                    byte[] jpeg = File.ReadAllBytes(file);
                    referenceImages.Add(jpeg);
                    AddReferenceThumb(jpeg);
                }
            }
            savedAt = state.SavedAt;
            // A draft holding only references or combo settings still restores them but returns
            // false, so no banner is shown.
            return ink.Strokes.Count > 0 || tags.Count > 0 || notes.Text.Length > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Log.Warn(Strings.Sketch_DraftRestoreFailed + exception.GetType().Name);
            return false;
        }
    }

    static void Restore(ComboBox[] boxes, TextBox details, string[] values)
    {
        // Stops at the shorter of the two arrays, so a short or empty saved array leaves the
        // remaining combos on their defaults.
        for (int index = 0; index < boxes.Length && index < values.Length; index++)
        {
            // A saved value that is not in the combo's list is ignored, and that combo keeps its
            // current selection.
            if (((string[])boxes[index].ItemsSource).Contains(values[index])) boxes[index].SelectedItem = values[index];
        }
        // The element after the combo values is the details text.
        if (values.Length > boxes.Length) details.Text = values[boxes.Length];
    }

    private sealed class TagState
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Text { get; set; } = "";
    }

    private sealed class SavedSketch
    {
        public double WorkWidth { get; set; }
        public List<TagState> Tags { get; set; } = new();
        public string Notes { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a state file without this field restores the checkbox as checked.
        /// </summary>
        public bool Keep { get; set; } = true;
        public string? Pen { get; set; }
        public string[] People { get; set; } = Array.Empty<string>();
        public string[] Car { get; set; } = Array.Empty<string>();
        public int References { get; set; }
        public DateTime SavedAt { get; set; }
    }

    /// <summary>
    /// Builds the people description in a fixed order: profile, age, action and style (both
    /// lower-cased), then trimmed details if any. The casts rely on each combo always having a
    /// string selected.
    /// </summary>
    string PeopleText() => Strings.Sketch_PeopleText + people[0].SelectedItem + Strings.Sketch_PeopleAgeText + people[1].SelectedItem + Strings.Sketch_PeopleDetailSeparator + ((string)people[2].SelectedItem).ToLowerInvariant() + Strings.Sketch_PeopleStyleText + ((string)people[3].SelectedItem).ToLowerInvariant() + (peopleDetails.Text.Trim().Length > 0 ? Strings.Sketch_PeopleDetailSeparator + peopleDetails.Text.Trim() : "");
    /// <summary>
    /// Builds the car description in the same way: type, colour and state, then trimmed details if
    /// any.
    /// </summary>
    string CarText() => car[0].SelectedItem + Strings.Sketch_CarStateText + ((string)car[1].SelectedItem).ToLowerInvariant() + Strings.Sketch_PeopleDetailSeparator + ((string)car[2].SelectedItem).ToLowerInvariant() + (carDetails.Text.Trim().Length > 0 ? Strings.Sketch_PeopleDetailSeparator + carDetails.Text.Trim() : "");

    void Finish()
    {
        try
        {
            if (pens.Count == 0) { status.Text = Strings.Sketch_NeedPen; return; }
            // At least one stroke is needed. Tags on their own are not enough to finish.
            if (ink.Strokes.Count == 0) { status.Text = Strings.Sketch_SelectPen; return; }

            var bounds = ink.Strokes.GetBounds();
            // Each tag adds a box 10 wide and 30·unit tall above its point to the stroke bounds,
            // so labels fall inside the region.
            foreach (var tag in tags) bounds.Union(new Rect(tag.At.X, tag.At.Y - 30 * unit, 10, 30 * unit));
            // Trimmed to the working surface, so strokes running off the edge do not push the box
            // past the image.
            bounds.Intersect(new Rect(0, 0, workWidth, workHeight));
            if (bounds.IsEmpty) { status.Text = Strings.Sketch_NothingDrawn; return; }
            // Top and left round down and bottom and right round up, so the box never shrinks.
            // Example on 1600×1200: bounds 400,300 to 1000,900 give 250, 250, 750, 625.
            Box = new[]
            {
                (int)(bounds.Top / workHeight * 1000), (int)(bounds.Left / workWidth * 1000),
                (int)Math.Ceiling(bounds.Bottom / workHeight * 1000), (int)Math.Ceiling(bounds.Right / workWidth * 1000),
            };

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The photo is drawn at its full pixel size. The 96-DPI render target below makes
                // one unit one pixel.
                context.DrawImage(photo, new Rect(0, 0, photo.PixelWidth, photo.PixelHeight));
                // Scales working coordinates up to full-size pixels, for example 4000/1600 = 2.5.
                // Strokes and tags are then drawn in their own coordinates.
                double ratio = photo.PixelWidth / workWidth;
                context.PushTransform(new ScaleTransform(ratio, ratio));
                ink.Strokes.Draw(context);
                var dpi = VisualTreeHelper.GetDpi(this);
                double pixelsPerDip = dpi.PixelsPerDip;
                foreach (var tag in tags)
                {
                    // Same size and padding as the on-screen label (14·unit text, 8·unit and
                    // 3·unit padding), so the rendered tag sits where the user saw it.
                    var text = new FormattedText(
                        tag.Text, System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily(Strings.Family_Serif), FontStyles.Normal,
                            FontWeights.SemiBold, FontStretches.Normal),
                        14 * unit, System.Windows.Media.Brushes.White, pixelsPerDip);
                    var rectangle = new Rect(
                        tag.At.X, tag.At.Y - 26 * unit, text.Width + 16 * unit, text.Height + 6 * unit);
                    context.DrawRoundedRectangle(
                        new SolidColorBrush(Color.FromRgb(0x1D, 0x22, 0x30)), null,
                        rectangle, 6 * unit, 6 * unit);
                    context.DrawText(text, new Point(rectangle.X + 8 * unit, rectangle.Y + 3 * unit));
                }
                // Removes the scale pushed above before the drawing context closes.
                context.Pop();
            }
            var rendered = new RenderTargetBitmap(
                photo.PixelWidth, photo.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                Guide = output.ToArray();
            }

            // Distinct colours of the remaining strokes. Pens are chosen by colour, so any pen
            // sharing a used colour is included, in palette order.
            var used = ink.Strokes.Select(stroke => stroke.DrawingAttributes.Color).Distinct().ToList();
            var selected = pens.Where(entry => used.Contains(entry.Rgb)).ToList();
            var references = new List<ChatPhoto>();
            foreach (var reference in referenceImages)
            {
                // User references come first and are numbered 1, 2, … in order.
                references.Add(new ChatPhoto(references.Count + 1, reference));
            }
            var refsUsed = new List<string>();
            foreach (var entry in selected)
            {
                // Pen references are added only while the total is under six, and are numbered
                // after the user references.
                if (entry.Reference is null || references.Count >= 6)
                {
                    continue;
                }

                var file = Path.Combine(SketchPalette.Folder(root), entry.Reference);
                if (!File.Exists(file))
                {
                    continue;
                }

                references.Add(new ChatPhoto(references.Count + 1, File.ReadAllBytes(file)));
                // Records which number belongs to which pen, for the end of the instruction.
                refsUsed.Add(Strings.Sketch_ReferenceFor + references.Count + Strings.Sketch_ReferenceWith
                    + entry.Name + Strings.Chat_TagQuote);
            }
            // Each pen is described by name, hex colour and meaning, followed by the people or car
            // description when its kind matches.
            string colorLegend = string.Join(Strings.Sketch_ColorSeparator, selected.Select(p =>
                Strings.Sketch_ColorIs + p.Name.ToLowerInvariant() + Strings.Sketch_ColorIn + Hex(p.Rgb)
                + Strings.Sketch_ColorMeanning + p.Meaning + (p.Kind == Strings.Pen_KindPeople ? Strings.Sketch_ColorIn + PeopleText() + Strings.Sketch_ColorClose
                : p.Kind == Strings.Pen_KindCars ? Strings.Sketch_ColorIn + CarText() + Strings.Sketch_ColorClose : "")));
            bool hasPeople = selected.Any(p => p.Kind == Strings.Pen_KindPeople), hasCars = selected.Any(p => p.Kind == Strings.Pen_KindCars);
            // Order of the parts: colour legend, quoted tag texts, people and car rules, the
            // general rule about unmarked changes, the keep option, notes, a note on user
            // references, then the pen reference mapping.
            Instruction = Strings.Sketch_InstructionPrefix + colorLegend + Strings.Sketch_InstructionSuffix + (
                tags.Count > 0 ? Strings.Sketch_TagsUseExactText + string.Join(Strings.Sketch_ColorSeparator, tags.Select(t => Strings.Chat_TagQuote + t.Text + Strings.Chat_TagQuote)) + Strings.Sketch_InstructionSuffix : "")
                + (hasPeople ? Strings.Sketch_PeopleMarkedGeneric : "") + (hasCars ? Strings.Sketch_BoundedCarOnly : "")
                + Strings.Sketch_AvoidAddingUnmarked + (keep.IsChecked == true ? Strings.Sketch_KeepMarked : "")
                + (notes.Text.Trim().Length > 0 ? Strings.Sketch_AdditionalNotes + notes.Text.Trim() : "")
                + (referenceImages.Count > 0 ? Strings.Sketch_ReferenceImagesNote : "")
                + (refsUsed.Count > 0 ? Strings.Sketch_CarStateText + string.Join(Strings.Sketch_ColorSeparator, refsUsed) + Strings.Sketch_BracketClose : "");
            References = references;
            // The draft is kept after a successful finish too. Setting finished afterwards stops
            // Closing from saving it again.
            SaveState();
            finished = true;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            status.Text = Strings.Sketch_FinishFailed + exception.Message;
            // Logging is wrapped too, so a failure while logging cannot escape the click handler.
            try { Log.Error(Strings.Sketch_FinishFailedLog, exception); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Joins the red, green and blue channels, each formatted with the two-digit format string,
    /// after the prefix.
    /// </summary>
    static string Hex(Color c) =>
        Strings.Sketch_HexPrefix + c.R.ToString(Strings.Hex_TwoDigits) + c.G.ToString(Strings.Hex_TwoDigits) + c.B.ToString(Strings.Hex_TwoDigits);
}
