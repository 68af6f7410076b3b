/*
 * Lets the user mark regions of one decoded capture as materials, edit them as a list of rows and
 * persist them when the window is saved. Clicks on the photo pass through PixelAt and, depending
 * on the current mode and selection style, create or select one of three row kinds: flat colour
 * rows (KD), plane rows seeded by points (Kd) and texture rows matched per 8-pixel tile (KE).
 * Every change to the rows or the selection goes through the same sequence, SyncTolerance then
 * RenderRows then DrawOverlay, so the slider, the card list and the mask stay consistent.
 * SaveAndClose writes one MaterialReference per row, marks deleted references and then writes the
 * MaterialMap entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

/// <summary>
/// Holds all edit state in memory; nothing reaches MaterialReferenceStore or MaterialMap until
/// SaveAndClose succeeds, so closing the window by other means leaves stored data as it was.
/// </summary>
internal sealed class MaterialMapWindow : Window
{
    private readonly string root, key;
    private string scope;
    /// <summary>
    /// Decoded capture in 4-byte BGRA order; every pixel index, normalized point and tile index in
    /// this class refers to its Width and Height.
    /// </summary>
    private readonly MaterialMap.Pixels work;
    private readonly BitmapSource workBitmap;
    /// <summary>
    /// Created lazily by the Texture property and then reused, because the pixels it is computed
    /// from never change.
    /// </summary>
    private MaterialMap.Texture? texture;
    private readonly List<Row> rows = new();
    /// <summary>
    /// Reference ids of deleted rows that had already been saved; SaveAndClose marks each of them
    /// deleted in the store.
    /// </summary>
    private readonly HashSet<string> removed = new(StringComparer.Ordinal);
    /// <summary>
    /// Index into rows, or -1 when nothing is selected; code that reads rows[selected] checks the
    /// range first, because deleting or switching mode can leave it stale or at -1.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// Current mode value, compared against Strings.KD() (set by the colour radio button) or
    /// Strings.KE() (set by the hatch radio button).
    /// </summary>
    private string mode = Strings.KE();
    /// <summary>
    /// Set only while SyncTolerance moves the slider, so OnTolerance does not copy that
    /// programmatic value back into the selected row.
    /// </summary>
    private bool loadingTolerance;
    /// <summary>
    /// Hash of the capture bytes; plane rows store it so that LoadSaved can flag planes that were
    /// drawn on a different capture.
    /// </summary>
    private readonly string captureHash;
    /// <summary>
    /// In colour mode, true means clicks go to PlaneClick and false means they go to AddColor; set
    /// by the planeOnly and wholeColor radio buttons.
    /// </summary>
    private bool planeSelect = true;
    /// <summary>
    /// Single-entry cache of MaterialMap.Edges for edgesTolerance; -1 marks the cache as empty.
    /// </summary>
    private bool[]? edges;
    private int edgesTolerance = -1;
    /// <summary>
    /// Index of the row whose name box takes focus again once RenderRows has rebuilt it; -1 when none.
    /// </summary>
    private int focusName = -1;

    /// <summary>
    /// One material row being edited, whatever its kind; fields that a kind does not use keep their
    /// defaults and SaveAndClose writes null for them.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Null until the row has been saved once; LoadSaved and SaveAndClose use it to keep the
        /// same reference id across saves.
        /// </summary>
        public string? ReferenceId;
        public string Kind = Strings.KD();
        public int[] Rgb = new int[3];
        /// <summary>
        /// Click position normalized to 0..1 of the work image, so it stays valid at any display
        /// size; texture rows use it to rebuild their swatch.
        /// </summary>
        public double[]? Point;
        /// <summary>
        /// Texture features for KE rows, one per click; a Shift-click adds another seed to the
        /// selected row.
        /// </summary>
        public List<double[]> Seeds = new();
        /// <summary>
        /// Normalized 0..1 points for plane rows: Planes come from the first click and
        /// Shift-clicks, Minus from Control-clicks.
        /// </summary>
        public List<double[]> Planes = new();
        public List<double[]> Minus = new();
        public int Tolerance = 24;
        public string KeyHex = Strings.bD();
        public string Name = Strings.bD();
        /// <summary>
        /// Bytes of a photo attached in this session; they are written to the store only in
        /// SaveAndClose.
        /// </summary>
        public byte[]? NewImage;
        public string? ImageFile, ImageHash;
        public ImageSource? Thumb, Swatch;
    }

    /// <summary>
    /// Both the flat colour kind (KD) and the plane kind (Kd) count as colour kinds, so both are
    /// listed and handled in colour mode.
    /// </summary>
    private static bool IsColorKind(string kind) => kind == Strings.KD() || kind == Strings.Kd();

    /// <summary>
    /// Decides whether a row is shown in the current mode: colour mode shows KD and Kd rows, any
    /// other mode shows only KE rows.
    /// </summary>
    private bool InMode(Row row) => mode == Strings.KD()
        ? IsColorKind(row.Kind) : row.Kind == Strings.KE();

    private readonly Image photo = new() { Stretch = Stretch.Uniform, Cursor = Cursors.Cross };
    private readonly Image overlay = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false };
    private readonly Canvas loupeLayer = new() { IsHitTestVisible = false };
    private readonly Border loupe = new()
    {
        Width = 124, CornerRadius = new CornerRadius(12),
        Background = new SolidColorBrush(Color.FromRgb(29, 34, 48)),
        Padding = new Thickness(6), Visibility = Visibility.Collapsed,
    };
    private readonly Image loupeImage = new() { Width = 112, Height = 112, Stretch = Stretch.Fill };
    private readonly Border loupeSwatch = new()
    {
        Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
        BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0),
    };
    private readonly TextBlock loupeText = new()
    {
        Foreground = Brushes.White, FontFamily = new FontFamily(Strings.Fc()),
        FontSize = 11, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock hint = new() { FontSize = 12, Opacity = 0.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel list = new();
    private readonly TextBlock empty = new()
    { Text = Strings.Ke(), TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(4, 8, 4, 8) };
    private readonly Slider tolerance = new() { Minimum = 4, Maximum = 60, Value = 20, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock toleranceText = new() { Width = 26, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton colorMode = new() { Content = Strings.KF(), GroupName = Strings.Kf(), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton hatchMode = new() { Content = Strings.KG(), GroupName = Strings.Kf(), IsChecked = true, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button detect = new() { Content = Strings.Kg(), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly ToggleButton showMask = new() { Content = Strings.KH(), IsChecked = true, Padding = new Thickness(10, 5, 10, 5) };
    private readonly RadioButton planeOnly = new() { Content = Strings.Kh(), GroupName = Strings.KI(), IsChecked = true, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Strings.Ki() };
    private readonly RadioButton wholeColor = new() { Content = Strings.KJ(), GroupName = Strings.KI(), Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Strings.Kj() };
    private readonly StackPanel selectBox = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox scopeBox = new() { Width = 110, Margin = new Thickness(0, 0, 14, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    public bool Saved { get; private set; }

    /// <summary>
    /// Builds the whole UI in code, decodes the capture into work, loads saved rows and then picks
    /// the starting mode.
    /// </summary>
    public MaterialMapWindow(string root, string key, byte[] capture, string? scope)
    {
        Appearance.Attach(this);
        HookPhotoDrop();
        this.root = root;
        this.key = key;
        // Any scope other than Strings.dZ(), null included, becomes Strings.dz(), so scope always
        // holds one of two values.
        this.scope = scope == Strings.dZ() ? Strings.dZ() : Strings.dz();
        Title = Strings.KK();
        Width = 1240;
        Height = 800;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily(Strings.bL());
        SetResourceReference(BackgroundProperty, Strings.bl());
        SetResourceReference(ForegroundProperty, Strings.bM());
        captureHash = MaterialMap.CaptureHash(capture);
        // Decode must run before ToBitmap and before any handler fires, because every pixel lookup
        // reads work.
        work = MaterialMap.Decode(capture, MaterialMap.WorkWidth);
        workBitmap = MaterialMap.ToBitmap(work);
        photo.Source = workBitmap;
        var layout = new Grid { Margin = new Thickness(16) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = false };
        header.Children.Add(new TextBlock
        {
            Text = Strings.Kk(), FontFamily = new FontFamily(Strings.Fc()),
            FontWeight = FontWeights.Bold, FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0),
        });
        header.Children.Add(colorMode);
        header.Children.Add(hatchMode);
        selectBox.Children.Add(new TextBlock { Text = Strings.KL(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        selectBox.Children.Add(planeOnly);
        selectBox.Children.Add(wholeColor);
        header.Children.Add(selectBox);
        header.Children.Add(new TextBlock { Text = Strings.Kl(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        scopeBox.Items.Add(new ComboBoxItem { Content = Strings.KM(), Tag = Strings.dZ() });
        scopeBox.Items.Add(new ComboBoxItem { Content = Strings.Km(), Tag = Strings.dz() });
        // Index 0 holds the dZ scope and index 1 the dz scope, matching the Tags added just above.
        scopeBox.SelectedIndex = this.scope == Strings.dZ() ? 0 : 1;
        // If the selected item has no string Tag, the scope falls back to dz, the same default the
        // constructor uses.
        scopeBox.SelectionChanged += (_, _) => this.scope =
            (scopeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? Strings.dz();
        header.Children.Add(scopeBox);
        // With LastChildFill off, these right-docked buttons sit at the far right of the header
        // and the left-side items flow from the left.
        DockPanel.SetDock(showMask, Dock.Right);
        DockPanel.SetDock(detect, Dock.Right);
        header.Children.Add(showMask);
        header.Children.Add(detect);
        layout.Children.Add(header);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
        Grid.SetRow(body, 1);
        var photoHost = new Grid();
        photoHost.Children.Add(photo);
        photoHost.Children.Add(overlay);
        photoHost.Children.Add(loupeLayer);
        var loupeStack = new StackPanel();
        // Nearest-neighbour scaling keeps each source pixel as a sharp block when the small crop
        // is blown up to 112 px.
        RenderOptions.SetBitmapScalingMode(loupeImage, BitmapScalingMode.NearestNeighbor);
        loupeStack.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = loupeImage,
        });
        var loupeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
        loupeRow.Children.Add(loupeSwatch);
        loupeRow.Children.Add(loupeText);
        loupeStack.Children.Add(loupeRow);
        loupe.Child = loupeStack;
        loupeLayer.Children.Add(loupe);
        var photoCard = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(10),
            Child = new DockPanel { Children = { hint, photoHost } } };
        // The hint is docked to the bottom, so the photo host fills the space that is left.
        DockPanel.SetDock(hint, Dock.Bottom);
        photoCard.SetResourceReference(BackgroundProperty, Strings.hs());
        body.Children.Add(photoCard);
        var right = new DockPanel();
        var panel = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = right };
        panel.SetResourceReference(BackgroundProperty, Strings.hs());
        Grid.SetColumn(panel, 2);
        right.Children.Add(new TextBlock
        {
            Text = Strings.KN(), FontFamily = new FontFamily(Strings.Fc()),
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8),
        });
        DockPanel.SetDock(right.Children[0], Dock.Top);
        var foot = new StackPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        var tolLine = new DockPanel { Margin = new Thickness(0, 8, 0, 6) };
        var tolLabel = new TextBlock { Text = Strings.Kn(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(tolLabel, Dock.Left);
        DockPanel.SetDock(toleranceText, Dock.Right);
        tolLine.Children.Add(tolLabel);
        tolLine.Children.Add(toleranceText);
        tolLine.Children.Add(tolerance);
        foot.Children.Add(tolLine);
        foot.Children.Add(new TextBlock { Text = Strings.KO(), TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 8) });
        var save = new Button { Content = Strings.Ko(), Padding = new Thickness(10, 10, 10, 10), FontWeight = FontWeights.SemiBold };
        save.Click += (_, _) => Safe(SaveAndClose);
        foot.Children.Add(save);
        right.Children.Add(foot);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Children = { empty, list } } };
        right.Children.Add(scroll);
        body.Children.Add(panel);
        layout.Children.Add(body);
        Grid.SetRow(status, 2);
        status.Margin = new Thickness(0, 10, 0, 0);
        layout.Children.Add(status);
        Content = layout;
        // Each UI handler is wrapped in Safe, so a failure shows up in the status line instead of
        // escaping the event.
        colorMode.Checked += (_, _) => Safe(() => SetMode(Strings.KD()));
        hatchMode.Checked += (_, _) => Safe(() => SetMode(Strings.KE()));
        // Reapplying the current mode refreshes the detect button, the hint and the default
        // tolerance for the new selection style.
        planeOnly.Checked += (_, _) => Safe(() => { planeSelect = true; SetMode(mode); });
        wholeColor.Checked += (_, _) => Safe(() => { planeSelect = false; SetMode(mode); });
        detect.Click += (_, _) => Safe(DetectColors);
        showMask.Checked += (_, _) => Safe(DrawOverlay);
        showMask.Unchecked += (_, _) => Safe(DrawOverlay);
        tolerance.ValueChanged += (_, _) => Safe(OnTolerance);
        photo.MouseMove += (s, e) => Safe(() => OnPhotoMove(s, e));
        photo.MouseLeave += (_, _) => loupe.Visibility = Visibility.Collapsed;
        photo.MouseLeftButtonUp += (s, e) => Safe(() => OnPhotoClick(s, e));
        // Rows must be loaded first, because the starting mode depends on them: colour mode only
        // when at least one row exists and all rows are KD or Kd.
        LoadSaved();
        SetMode(rows.Count > 0 && rows.All(r => IsColorKind(r.Kind)) ? Strings.KD() : Strings.KE());
        // hatchMode starts checked, so colorMode has to be checked here for the radio buttons to
        // match the mode; this raises Checked, which runs SetMode once more.
        if (mode == Strings.KD())
            colorMode.IsChecked = true;
    }

    /// <summary>
    /// Runs an action and, on any exception except OutOfMemoryException, writes the message to the
    /// status line and tries to log it; a failure while logging is ignored so it cannot hide the
    /// first error.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            status.Text = Strings.KP() + ex.Message;
            try { Log.Error(Strings.Kp(), ex); } catch { }
        }
    }

    /// <summary>
    /// Analyze runs on first access only; later reads return the cached texture.
    /// </summary>
    private MaterialMap.Texture Texture => texture ??= MaterialMap.Analyze(work);

    /// <summary>
    /// Switches mode and refreshes everything that depends on it; also called with the current mode
    /// when the selection style changes.
    /// </summary>
    private void SetMode(string next)
    {
        mode = next;
        // Auto-detect is shown only in colour mode with whole-colour selection, the style in which
        // AddColor handles clicks.
        detect.Visibility = mode == Strings.KD() && !planeSelect ? Visibility.Visible : Visibility.Collapsed;
        selectBox.Visibility = mode == Strings.KD() ? Visibility.Visible : Visibility.Collapsed;
        hint.Text = mode == Strings.KD() && planeSelect
            ? Strings.KR() : mode == Strings.KD() ? Strings.Kq() : Strings.KQ();
        // If the selected row is not shown in the new mode, selection moves to the first row that
        // is, or to -1 when FindIndex finds none.
        if (selected >= 0 && selected < rows.Count && !InMode(rows[selected]))
            selected = rows.FindIndex(InMode);
        SyncTolerance();
        RenderRows();
        DrawOverlay();
    }

    /// <summary>
    /// Rebuilds rows by joining the stored map entries with stored references by id; entries whose
    /// reference is missing are skipped.
    /// </summary>
    private void LoadSaved()
    {
        try
        {
            // ToDictionary throws ArgumentException on duplicate ids, which the outer catch turns
            // into a status message.
            var references = MaterialReferenceStore.List(root, key)
                .ToDictionary(r => r.Id, StringComparer.Ordinal);
            foreach (var entry in MaterialMap.Load(root, key))
            {
                if (!references.TryGetValue(entry.ReferenceId, out var reference))
                    continue;
                var row = new Row
                {
                    ReferenceId = reference.Id,
                    Kind = entry.Kind,
                    Rgb = entry.Rgb,
                    Seeds = entry.Seeds?.ToList() ?? new List<double[]>(),
                    Planes = entry.Planes?.ToList() ?? new List<double[]>(),
                    Minus = entry.Minus?.ToList() ?? new List<double[]>(),
                    Tolerance = entry.Tolerance,
                    KeyHex = entry.KeyHex,
                    Point = entry.Point,
                    Name = reference.Name,
                    ImageFile = reference.ImageFile,
                    ImageHash = reference.ImageSha256,
                };
                if (reference.ImageFile != null)
                {
                    try
                    {
                        // A thumbnail that cannot be read or decoded only leaves the row without a
                        // Thumb; the row itself still loads.
                        row.Thumb = Thumbnail(MaterialReferenceStore.ReadImage(root, key, reference));
                    }
                    catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
                    {
                    }
                }
                if (row.Kind == Strings.KE() && row.Point is { Length: 2 })
                    row.Swatch = Crop((int)(row.Point[0] * work.Width), (int)(row.Point[1] * work.Height));
                rows.Add(row);
                // A plane row drawn on a capture with a different hash sets a status message; the
                // row is still added.
                if (row.Kind == Strings.Kd() && entry.CaptureHash != captureHash)
                    status.Text = Strings.Kr();
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            status.Text = Strings.KS() + ex.Message;
        }
        if (rows.Count > 0)
            selected = 0;
    }

    /// <summary>
    /// Maps the mouse position to a pixel of work; with the photo 500 px wide and work 1000 px, X =
    /// 250.4 gives pixel 500; positions outside the image, or a photo not laid out yet, give null.
    /// </summary>
    private (int X, int Y)? PixelAt(MouseEventArgs e)
    {
        var p = e.GetPosition(photo);
        if (photo.ActualWidth <= 0 || photo.ActualHeight <= 0) return null;
        int x = (int)(p.X * work.Width / photo.ActualWidth);
        int y = (int)(p.Y * work.Height / photo.ActualHeight);
        return x < 0 || y < 0 || x >= work.Width || y >= work.Height ? null : (x, y);
    }

    /// <summary>
    /// Reads one BGRA pixel and returns it in R, G, B order; at x = 3, y = 2 and width 1000 the
    /// offset is (2000 + 3) × 4 = 8012.
    /// </summary>
    private int[] RgbAt(int x, int y)
    {
        int o = (y * work.Width + x) * 4;
        return new int[] { work.Bgra[o + 2], work.Bgra[o + 1], work.Bgra[o] };
    }

    /// <summary>
    /// Moves the magnifier: shows a crop around the pixel, its colour, and places the loupe next to
    /// the cursor.
    /// </summary>
    private void OnPhotoMove(object sender, MouseEventArgs e)
    {
        if (PixelAt(e) is not var (px, py)) { loupe.Visibility = Visibility.Collapsed; return; }
        // Colour mode shows a tight 13-pixel window for picking single colours; the other modes
        // show 40 pixels so texture is visible.
        int span = mode == Strings.KD() ? 13 : 40;
        // The window is centred on the pixel but its left edge is limited to 0..Width - span so
        // the crop stays inside the bitmap; for images narrower than span the upper limit becomes
        // 0.
        int left = RuntimeCompatibility.Clamp(px - span / 2, 0, Math.Max(0, work.Width - span));
        int top = RuntimeCompatibility.Clamp(py - span / 2, 0, Math.Max(0, work.Height - span));
        loupeImage.Source = new CroppedBitmap(workBitmap,
            new Int32Rect(left, top, Math.Min(span, work.Width), Math.Min(span, work.Height)));
        var rgb = RgbAt(px, py);
        loupeSwatch.Background = new SolidColorBrush(Color.FromRgb((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]));
        loupeText.Text = mode == Strings.KD()
            ? $"{rgb[0]}{Strings.KT()}{rgb[1]}{Strings.KT()}{rgb[2]}" : Strings.Ks();
        var cursor = e.GetPosition(loupeLayer);
        // The loupe sits 18 px below and to the right of the cursor and flips to the other side
        // when it would pass the right or bottom edge of the layer.
        double lx = cursor.X + 18, ly = cursor.Y + 18;
        if (lx + 130 > loupeLayer.ActualWidth) lx = cursor.X - 148;
        if (ly + 150 > loupeLayer.ActualHeight) ly = cursor.Y - 168;
        Canvas.SetLeft(loupe, Math.Max(0, lx));
        Canvas.SetTop(loupe, Math.Max(0, ly));
        loupe.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// In colour mode the click goes to PlaneClick or AddColor; in any other mode it is handled
    /// here against the texture tiles.
    /// </summary>
    private void OnPhotoClick(object sender, MouseButtonEventArgs e)
    {
        if (PixelAt(e) is not var (x, y)) return;
        if (mode == Strings.KD())
        {
            if (planeSelect) PlaneClick(x, y);
            else AddColor(RgbAt(x, y));
            return;
        }
        var texture = Texture;
        // Tiles are 8×8 pixels, so (x = 100, y = 37) with TilesX = 125 gives tile 4 × 125 + 12 =
        // 512.
        int tile = (y / 8) * texture.TilesX + (x / 8);
        var feature = MaterialMap.FeatureAt(texture, work, x, y);
        // Shift-click on a selected texture row adds another seed, widening the area that row
        // matches.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && selected >= 0 && rows[selected].Kind == Strings.KE())
        {
            rows[selected].Seeds.Add(feature);
            RenderRows();
            DrawOverlay();
            return;
        }
        // A click on a tile already matched by a texture row selects the first such row instead of
        // creating a duplicate.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind != Strings.KE()) continue;
            var mask = MaterialMap.Match(texture, rows[i].Seeds, rows[i].Tolerance);
            if (tile >= 0 && tile < mask.Length && mask[tile])
            {
                selected = i;
                SyncTolerance();
                RenderRows();
                DrawOverlay();
                return;
            }
        }
        // The first texture row gets the Kt name; later ones get KU plus a number built from the
        // total row count, not from the count of texture rows.
        var row = new Row { Kind = Strings.KE(), Seeds = new List<double[]> { feature }, Tolerance = 20,
            Point = new[] { (double)x / work.Width, (double)y / work.Height },
            KeyHex = NextKeyColor(), Name = rows.Any(r => r.Kind == Strings.KE())
            ? Strings.KU() + (rows.Count + 1) : Strings.Kt() };
        row.Swatch = Crop(x, y);
        rows.Add(row);
        selected = rows.Count - 1;
        SyncTolerance();
        RenderRows();
        DrawOverlay();
        // Zero matching tiles for a fresh row gets its own status message.
        int hits = MaterialMap.Match(texture, row.Seeds, row.Tolerance).Count(b => b);
        status.Text = hits == 0
            ? Strings.KV()
            : Strings.Ku();
    }

    /// <summary>
    /// Recomputes edges only when the requested tolerance differs from the cached one, so rows with
    /// different tolerances recompute it each time they are evaluated.
    /// </summary>
    private bool[] EdgesFor(int tol)
    {
        if (edges == null || edgesTolerance != tol)
        {
            edges = MaterialMap.Edges(work, tol);
            edgesTolerance = tol;
        }
        return edges;
    }

    /// <summary>
    /// Builds the per-pixel mask of a plane row from its include and exclude points, the cached
    /// edge map and its tolerance.
    /// </summary>
    private bool[] PlaneMask(Row row) => MaterialMap.Planes(
        work, EdgesFor(row.Tolerance), row.Planes, row.Minus, row.Tolerance);

    /// <summary>
    /// Shift adds an include point and Control adds an exclude point to the selected plane row;
    /// otherwise the click selects the first plane row that covers the pixel or starts a new one.
    /// </summary>
    private void PlaneClick(int x, int y)
    {
        // Stored as fractions of the image size, the same form as Row.Point.
        var pt = new[] { (double)x / work.Width, (double)y / work.Height };
        var modifiers = Keyboard.Modifiers;
        if (selected >= 0 && selected < rows.Count && rows[selected].Kind == Strings.Kd())
        {
            if (modifiers.HasFlag(ModifierKeys.Shift))
            {
                rows[selected].Planes.Add(pt);
                RenderRows();
                DrawOverlay();
                return;
            }
            if (modifiers.HasFlag(ModifierKeys.Control))
            {
                rows[selected].Minus.Add(pt);
                RenderRows();
                DrawOverlay();
                return;
            }
        }
        // Row-major pixel index, the same indexing PlaneMask uses; each plane row's mask is
        // rebuilt for this test.
        int pixel = y * work.Width + x;
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind == Strings.Kd() && PlaneMask(rows[i])[pixel])
            {
                selected = i;
                SyncTolerance();
                RenderRows();
                DrawOverlay();
                return;
            }
        }
        // A new plane row takes the clicked colour as its Rgb and a free key colour for its
        // KeyHex.
        var row = new Row { Kind = Strings.Kd(), Planes = new List<double[]> { pt }, Tolerance = 18,
            Rgb = RgbAt(x, y), KeyHex = NextKeyColor(), Name = Strings.KU() + (rows.Count + 1) };
        rows.Add(row);
        selected = rows.Count - 1;
        SyncTolerance();
        RenderRows();
        DrawOverlay();
        int hits = PlaneMask(row).Count(b => b);
        // Fewer than 50 covered pixels produce a different status message than a larger region.
        status.Text = hits < 50
            ? Strings.KW()
            : Strings.Kv();
    }

    /// <summary>
    /// Selects an existing flat colour row close to rgb or adds a new one; both clicks and
    /// DetectColors come through here.
    /// </summary>
    private void AddColor(int[] rgb)
    {
        int tolerance = (int)this.tolerance.Value;
        // Closeness is the sum of channel differences against each row's own tolerance times 3;
        // with tolerance 20, (100, 50, 30) matches a row at (120, 60, 50) because 20 + 10 + 20 =
        // 50 ≤ 60.
        int existing = rows.FindIndex(r => r.Kind == Strings.KD()
            && Math.Abs(r.Rgb[0] - rgb[0]) + Math.Abs(r.Rgb[1] - rgb[1]) + Math.Abs(r.Rgb[2] - rgb[2]) <= r.Tolerance * 3);
        if (existing >= 0)
        {
            selected = existing;
            SyncTolerance();
            RenderRows();
            DrawOverlay();
            return;
        }
        // A new row takes the slider value but never less than 12.
        rows.Add(new Row { Kind = Strings.KD(), Rgb = rgb, Tolerance = Math.Max(tolerance, 12),
            Name = Strings.KU() + (rows.Count + 1) });
        selected = rows.Count - 1;
        SyncTolerance();
        RenderRows();
        DrawOverlay();
    }

    /// <summary>
    /// Finds strongly coloured clusters in the image and adds each one as a flat colour row through
    /// AddColor.
    /// </summary>
    private void DetectColors()
    {
        var counts = new Dictionary<int, (int Count, long R, long G, long B)>();
        int samples = 0;
        // A step of 16 bytes samples every fourth pixel.
        for (int i = 0; i < work.Bgra.Length; i += 16)
        {
            int b = work.Bgra[i], g = work.Bgra[i + 1], r = work.Bgra[i + 2];
            samples++;
            // Pixels whose max minus min channel is under 90 count as samples but are not binned,
            // so greys and washed-out colours never become candidates.
            if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) < 90) continue;
            // Bins colours by the top 3 bits of each channel into 512 buckets; (200, 40, 90) gives
            // 6 << 6 | 1 << 3 | 2 = 394.
            int key = (r >> 5 << 6) | (g >> 5 << 3) | (b >> 5);
            counts.TryGetValue(key, out var v);
            counts[key] = (v.Count + 1, v.R + r, v.G + g, v.B + b);
        }
        int before = rows.Count;
        // Keeps bins holding more than 0.12 % of all samples, largest first, and adds each bin's
        // mean colour; with 187,500 samples a bin needs more than 225 hits.
        foreach (var v in counts.Values.Where(v => v.Count > samples * 0.0012)
            .OrderByDescending(v => v.Count))
            AddColor(new[] { (int)(v.R / v.Count), (int)(v.G / v.Count), (int)(v.B / v.Count) });
        // The number of added rows is rows.Count - before, because AddColor may select an existing
        // row instead of adding one.
        status.Text = rows.Count <= before
            ? Strings.Kw() : ((rows.Count - before) + Strings.KX());
    }

    /// <summary>
    /// Returns the first KeyColors entry not yet used by any row, comparing case-insensitively;
    /// when all are taken it cycles by row count.
    /// </summary>
    private string NextKeyColor()
    {
        // Flat colour rows count by the hex of their Rgb, other kinds by their KeyHex.
        var used = rows.Select(r => r.Kind == Strings.KD()
                ? MaterialMap.Hex(r.Rgb) : r.KeyHex)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return MaterialMap.KeyColors.FirstOrDefault(c => !used.Contains(c))
            ?? MaterialMap.KeyColors[rows.Count % MaterialMap.KeyColors.Length];
    }

    /// <summary>
    /// Returns a frozen square of up to 48 px centred on the point and kept inside the image, used
    /// as a texture row's swatch.
    /// </summary>
    private ImageSource Crop(int x, int y)
    {
        int span = Math.Min(48, Math.Min(work.Width, work.Height));
        int left = RuntimeCompatibility.Clamp(x - span / 2, 0, work.Width - span);
        int top = RuntimeCompatibility.Clamp(y - span / 2, 0, work.Height - span);
        var crop = new CroppedBitmap(workBitmap, new Int32Rect { X = left, Y = top, Width = span, Height = span });
        crop.Freeze();
        return crop;
    }

    /// <summary>
    /// Decodes an image scaled to 128 px wide; OnLoad reads all bytes before the stream is
    /// disposed, and Freeze makes the result immutable.
    /// </summary>
    private static ImageSource Thumbnail(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 128;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Moves the slider to the selected row's tolerance, or to the default for the current mode and
    /// style (18 plane, 24 whole colour, 20 texture) when nothing is selected.
    /// </summary>
    private void SyncTolerance()
    {
        loadingTolerance = true;
        tolerance.Value = selected >= 0 && selected < rows.Count
            ? rows[selected].Tolerance : mode == Strings.KD() ? (planeSelect ? 18 : 24) : 20;
        toleranceText.Text = ((int)tolerance.Value).ToString();
        loadingTolerance = false;
    }

    /// <summary>
    /// Always updates the number label, but writes the value to the selected row only when the user
    /// moved the slider.
    /// </summary>
    private void OnTolerance()
    {
        toleranceText.Text = ((int)tolerance.Value).ToString();
        if (loadingTolerance || selected < 0 || selected >= rows.Count) return;
        rows[selected].Tolerance = (int)tolerance.Value;
        DrawOverlay();
    }

    /// <summary>
    /// Redraws the mask for the selected row only, or clears it when the toggle is off or nothing
    /// is selected.
    /// </summary>
    private void DrawOverlay()
    {
        if (showMask.IsChecked != true || selected < 0 || selected >= rows.Count)
        {
            overlay.Source = null;
            return;
        }
        var row = rows[selected];
        var bgra = new byte[work.Width * work.Height * 4];
        // Flat colour rows darken the pixels that do not match with semi-transparent black,
        // leaving matching areas clear.
        if (row.Kind == Strings.KD())
        {
            for (int i = 0; i < bgra.Length; i += 4)
                if (!MaterialMap.ColorMatch(work.Bgra, i, row.Rgb, row.Tolerance))
                    bgra[i + 3] = 175;
        }
        else if (row.Kind == Strings.Kd())
        {
            var mask = PlaneMask(row);
            // Plane rows tint covered pixels with BGR (222, 111, 47), the same blue as the
            // selected card border.
            for (int i = 0; i < mask.Length; i++)
                if (mask[i]) { bgra[i * 4] = 222; bgra[i * 4 + 1] = 111; bgra[i * 4 + 2] = 47; bgra[i * 4 + 3] = 150; }
        }
        else
        {
            var texture = Texture;
            var mask = MaterialMap.Match(texture, row.Seeds, row.Tolerance);
            for (int y = 0; y < work.Height; y++)
                for (int x = 0; x < work.Width; x++)
                    if (mask[Math.Min(texture.TilesY - 1, y / 8) * texture.TilesX + Math.Min(texture.TilesX - 1, x / 8)])
                    {
                        int offset = (y * work.Width + x) * 4;
                        bgra[offset] = 222; bgra[offset + 1] = 111; bgra[offset + 2] = 47; bgra[offset + 3] = 140;
                    }
        }
        overlay.Source = MaterialMap.ToBitmap(new MaterialMap.Pixels(bgra, work.Width, work.Height));
    }

    /// <summary>
    /// Rebuilds every card from scratch; the closures capture each row's index into rows, so every
    /// change to rows must be followed by another call to this method.
    /// </summary>
    private void RenderRows()
    {
        list.Children.Clear();
        // Only picks the wording of the hidden-rows note; which rows are shown is decided by
        // InMode.
        string owner = mode == Strings.KD() ? Strings.KD() : Strings.KE();
        var visible = rows.Select((r, i) => (Row: r, Index: i)).Where(t => InMode(t.Row)).ToList();
        empty.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        int hidden = rows.Count - visible.Count;
        if (hidden > 0)
            list.Children.Add(new TextBlock
            {
                Text = Strings.Kx() + hidden + (owner == Strings.KD() ? Strings.Ky() : Strings.KY()),
                FontSize = 11, Opacity = .65, Margin = new Thickness(2, 0, 0, 6),
            });
        int order = 0;
        foreach (var (row, index) in visible)
        {
            // Counts texture rows in list order, which matches the numbering SaveAndClose uses
            // because texture mode lists every texture row.
            if (row.Kind == Strings.KE()) order++;
            var card = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(index == selected ? 2 : 1),
                Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand,
            };
            card.SetResourceReference(BackgroundProperty, Strings.cr());
            if (index == selected) card.BorderBrush = new SolidColorBrush(Color.FromRgb(47, 111, 222));
            else card.SetResourceReference(BorderBrushProperty, Strings.cY());
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            var swatch = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            // Colour kinds show their Rgb; texture rows show their crop, or grey when none exists.
            swatch.Background = IsColorKind(row.Kind)
                ? new SolidColorBrush(Color.FromRgb((byte)row.Rgb[0], (byte)row.Rgb[1], (byte)row.Rgb[2]))
                : row.Swatch is { } src ? (Brush)new ImageBrush(src) { Stretch = Stretch.UniformToFill } : Brushes.Gray;
            grid.Children.Add(swatch);
            var middle = new StackPanel { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBox { Text = row.Name, MaxLength = 160, Padding = new Thickness(4, 3, 4, 3) };
            // Edits go straight into row.Name, so SaveAndClose always sees the current text.
            name.TextChanged += (_, _) => row.Name = name.Text;
            if (index == focusName) name.Loaded += (_, _) => name.Focus();
            name.GotFocus += (_, _) => { focusName = index; Select(index); focusName = -1; };
            middle.Children.Add(name);
            var meta = row.Kind == Strings.KD()
                ? Strings.kC() + row.Rgb[0] + Strings.KT() + row.Rgb[1] + Strings.KT() + row.Rgb[2] + Strings.BZ() + MaterialMap.Hex(row.Rgb)
                : row.Kind == Strings.Kd()
                ? row.Planes.Count + Strings.ka() + (row.Planes.Count > 1 ? Strings.kA() : Strings.bD())
                    + (row.Minus.Count > 0 ? Strings.kB() + row.Minus.Count : Strings.bD())
                    + Strings.kb() + row.KeyHex
                : Strings.KZ() + order + Strings.BZ() + row.Seeds.Count + Strings.Kz()
                    + (row.Seeds.Count > 1 ? Strings.kA() : Strings.bD());
            middle.Children.Add(new TextBlock
            {
                Text = meta, FontFamily = new FontFamily(Strings.Fc()), FontSize = 10.5,
                Opacity = .7, Margin = new Thickness(0, 3, 0, 0),
            });
            Grid.SetColumn(middle, 1);
            grid.Children.Add(middle);
            var attach = new Button { Width = 68, Height = 50, Padding = new Thickness(0),
                ToolTip = Strings.kc(), Content = row.Thumb is { } thumb
                    ? new Image { Source = thumb, Stretch = Stretch.UniformToFill }
                    : new TextBlock { Text = Strings.kD(), FontSize = 10, TextAlignment = TextAlignment.Center } };
            attach.Click += (_, _) => { Select(index); AttachPhoto(row); };
            Grid.SetColumn(attach, 2);
            grid.Children.Add(attach);
            var del = new Button { Content = Strings.kd(), Width = 22, Height = 22, Padding = new Thickness(0),
                FontSize = 10, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = Strings.kE() };
            // A saved row's id goes into removed so SaveAndClose can mark its reference deleted;
            // selection follows its row, or moves to a row shown in the current mode, or -1 when none is.
            del.Click += (_, _) =>
            {
                if (row.ReferenceId != null) removed.Add(row.ReferenceId);
                int at = rows.IndexOf(row);
                rows.RemoveAt(at);
                if (selected > at) selected--;
                else if (selected == at) selected = Math.Min(selected, rows.Count - 1);
                if (selected >= 0 && selected < rows.Count && !InMode(rows[selected]))
                    selected = rows.FindIndex(InMode);
                SyncTolerance();
                RenderRows();
                DrawOverlay();
            };
            Grid.SetColumn(del, 3);
            grid.Children.Add(del);
            card.Child = grid;
            // Clicks that start inside the name box are ignored here, so typing does not rebuild
            // the list.
            card.MouseLeftButtonUp += (_, e) =>
            { if (e.OriginalSource is not TextBox) Select(index); };
            list.Children.Add(card);
        }
    }

    /// <summary>
    /// Does nothing when the index is already selected, which avoids a rebuild while the name box
    /// is getting focus.
    /// </summary>
    private void Select(int index)
    {
        if (selected == index) return;
        selected = index;
        SyncTolerance();
        RenderRows();
        DrawOverlay();
    }

    /// <summary>
    /// A cancelled dialog leaves the row unchanged.
    /// </summary>
    private void AttachPhoto(Row row)
    {
        var dialog = new OpenFileDialog { Title = Strings.ke(), Filter = Strings.kF() };
        if (dialog.ShowDialog(this) != true) return;
        AttachPhotoFile(row, dialog.FileName);
    }

    private void HookPhotoDrop()
    {
        // Only the first dropped file is used, and it goes to the selected row; with no row
        // selected the status line shows a message instead.
        FileDrop.Hook(this, files => { if (selected >= 0 && selected < rows.Count) AttachPhotoFile(rows[selected], files[0]); else status.Text = Strings.kM(); });
    }

    /// <summary>
    /// Reads the file, rejects it above 26,214,400 bytes (25 × 1024 × 1024) and decodes a thumbnail
    /// before keeping the bytes, so a file that fails to decode never becomes NewImage.
    /// </summary>
    private void AttachPhotoFile(Row row, string fileName)
    {
        try
        {
            var bytes = System.IO.File.ReadAllBytes(fileName);
            if (bytes.Length > 26214400)
                throw new IOException(Strings.kf());
            row.Thumb = Thumbnail(bytes);
            row.NewImage = bytes;
            // Only names still starting with the KU prefix, which new rows get by default, are
            // replaced by the file name.
            if (row.Name.StartsWith(Strings.KU(), StringComparison.Ordinal))
                row.Name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            RenderRows();
            status.Text = Strings.kG();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException
            or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = Strings.kg() + ex.Message;
        }
    }

    /// <summary>
    /// Requires every row to have a name, then saves a reference per row, marks removed references
    /// deleted and writes the map; DialogResult closes the window only after all of it succeeds.
    /// </summary>
    private void SaveAndClose()
    {
        if (rows.FirstOrDefault(r => string.IsNullOrWhiteSpace(r.Name)) is { } empty)
        {
            selected = rows.IndexOf(empty);
            // Switches to the mode that lists the unnamed row so the user can see it.
            SetMode(IsColorKind(empty.Kind) ? Strings.KD() : Strings.KE());
            status.Text = Strings.kH();
            return;
        }
        try
        {
            // Existing references are read again so that category, brand code and scale survive
            // the rewrite.
            var references = MaterialReferenceStore.List(root, key)
                .ToDictionary(r => r.Id, StringComparer.Ordinal);
            var entries = new List<MaterialMapEntry>();
            int order = 0;
            foreach (var row in rows)
            {
                // Pending image bytes are stored first, so the reference saved below points to the
                // new file and hash.
                if (row.NewImage != null)
                    (row.ImageFile, row.ImageHash) = MaterialReferenceStore.AddImage(root, key, row.NewImage);
                var id = row.ReferenceId ?? Guid.NewGuid().ToString(Strings.aX());
                string hex, detail;
                if (row.Kind == Strings.KD())
                {
                    hex = MaterialMap.Hex(row.Rgb);
                    detail = Strings.kh() + hex + Strings.kI() + row.Rgb[0] + Strings.ki()
                        + row.Rgb[1] + Strings.ki() + row.Rgb[2] + Strings.kJ();
                }
                else if (row.Kind == Strings.Kd())
                {
                    hex = row.KeyHex;
                    detail = Strings.kj() + hex + Strings.kK();
                }
                else
                {
                    order++;
                    hex = row.KeyHex;
                    detail = Strings.kj() + hex + Strings.kk() + order + Strings.kL();
                }
                // The old category is kept only if it still exists for the current scope;
                // otherwise the row gets the kl category.
                string category = references.TryGetValue(id, out var old)
                    && MaterialReferenceStore.Categories(scope).Any(c => c.Id == old.CategoryId)
                    ? old.CategoryId : Strings.kl();
                var reference = new MaterialReference(
                    id, scope, category, row.Name.Trim(), old?.BrandCode ?? Strings.bD(), hex,
                    detail, old?.Scale ?? Strings.bD(), Strings.Kp(), true, false,
                    row.ImageFile, row.ImageHash, DateTime.UtcNow.ToString(Strings.gT()));
                MaterialReferenceStore.Save(root, key, reference);
                // Assigned after saving, so a later save in this session updates the same
                // reference.
                row.ReferenceId = id;
                // Only the fields a kind uses are written: seeds for texture rows, planes and
                // capture hash for plane rows, and Minus only when it has points.
                entries.Add(new MaterialMapEntry(
                    id, row.Kind, row.Rgb, row.Tolerance,
                    row.Kind == Strings.KE() ? row.Seeds.ToArray() : null,
                    hex, row.Point,
                    row.Kind == Strings.Kd() ? row.Planes.ToArray() : null,
                    row.Kind == Strings.Kd() && row.Minus.Count > 0 ? row.Minus.ToArray() : null,
                    row.Kind == Strings.Kd() ? captureHash : null));
            }
            // Deleted references stay in the store with Deleted set and Enabled cleared.
            foreach (string id in removed)
                if (references.TryGetValue(id, out var old))
                    MaterialReferenceStore.Save(root, key, old with { Deleted = true, Enabled = false, UpdatedUtc = DateTime.UtcNow.ToString(Strings.gT()) });
            // The map is written after every reference it points to has been saved.
            MaterialMap.Save(root, key, entries);
            Saved = true;
            // Setting DialogResult throws InvalidOperationException when the window was not shown
            // as a dialog, and that case is caught below.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            status.Text = Strings.fR() + ex.Message;
        }
    }
}
