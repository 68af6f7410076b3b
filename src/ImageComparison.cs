/*
 * Shows an original image and its rendered counterpart in one of five view modes, switching
 * between a zoomable, pannable stage and a two-column panel. Changes to the source and format
 * properties, mode switches, host resizing and reveal slider moves all lead to UpdateComparison.
 * It repairs the mode, sizes the stage to the shown image, clips the after layer, restyles the
 * mode buttons, writes the hint and redraws the markers. Zoom and pan live in two XAML transforms
 * shared by SetZoom, ResetZoom, ClampPan and the drag handlers. Markers are cleared whenever the
 * render changes, and save requests leave as a file extension through an event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CyteVan;

/// <summary>Wide, read-only reveal wipe from one image to another, with independent zoom and pan.</summary>
public partial class ImageComparison : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Before, after, reference and format all share OnImagesChanged, so a change to any of them
    /// reruns the layout.
    /// </summary>
    public static readonly DependencyProperty BeforeSourceProperty = DependencyProperty.Register(
        nameof(BeforeSource), typeof(ImageSource), typeof(ImageComparison), new PropertyMetadata(null, OnImagesChanged));

    public static readonly DependencyProperty AfterSourceProperty = DependencyProperty.Register(
        nameof(AfterSource), typeof(ImageSource), typeof(ImageComparison), new PropertyMetadata(null, OnImagesChanged));

    public static readonly DependencyProperty OutputFormatProperty = DependencyProperty.Register(
        nameof(OutputFormat), typeof(RenderFormat), typeof(ImageComparison), new PropertyMetadata(null, OnImagesChanged));

    /// <summary>
    /// Read-only from outside: only UpdateComparison writes it through this private key, and the
    /// XAML binds the blurred background image to it.
    /// </summary>
    private static readonly DependencyPropertyKey BackdropSourceKey = DependencyProperty.RegisterReadOnly(
        nameof(BackdropSource), typeof(ImageSource), typeof(ImageComparison), new PropertyMetadata(null));

    public static readonly DependencyProperty BackdropSourceProperty = BackdropSourceKey.DependencyProperty;

    public static readonly DependencyProperty ReferenceSourceProperty = DependencyProperty.Register(
        nameof(ReferenceSource), typeof(ImageSource), typeof(ImageComparison), new PropertyMetadata(null, OnImagesChanged));

    public RenderFormat OutputFormat
    {
        get => (RenderFormat)GetValue(OutputFormatProperty);
        set => SetValue(OutputFormatProperty, value);
    }

    public ImageSource? BackdropSource => (ImageSource?)GetValue(BackdropSourceProperty);
    public ImageSource? ReferenceSource { get => (ImageSource?)GetValue(ReferenceSourceProperty); set => SetValue(ReferenceSourceProperty, value); }
    public ImageSource? BeforeSource { get => (ImageSource?)GetValue(BeforeSourceProperty); set => SetValue(BeforeSourceProperty, value); }
    public ImageSource? AfterSource { get => (ImageSource?)GetValue(AfterSourceProperty); set => SetValue(AfterSourceProperty, value); }
    /// <summary>
    /// Assigning the mode always goes through SetMode, so it may be replaced by Original and it
    /// always resets zoom.
    /// </summary>
    public ImageViewMode ViewMode { get => mode; set => SetMode(value); }

    // Without a render only the approved side-by-side view has a second image;
    // every other mode falls back to Original.
    private void SetMode(ImageViewMode value)
    {
        // Trace: no render and Compare requested gives Original; no render, ApprovedSide requested
        // and a reference present keeps ApprovedSide.
        mode = AfterSource == null && (value != ImageViewMode.ApprovedSide || ReferenceSource == null)
            ? ImageViewMode.Original : value;
        ResetZoom();
        UpdateComparison();
    }

    public double Zoom => zoom;
    /// <summary>
    /// A 0–100 percentage held by the Reveal slider; for example 130 is stored as 100, and the
    /// slider's change event reruns UpdateComparison.
    /// </summary>
    public double Position { get => Reveal.Value; set => Reveal.Value = RuntimeCompatibility.Clamp(value, 0, 100); }
    /// <summary>
    /// Width of the after layer's visible strip in stage units; it is 0 whenever no clip is set,
    /// which is outside Compare mode.
    /// </summary>
    public double RevealWidth => AfterLayer.Clip is RectangleGeometry geometry ? geometry.Rect.Width : 0;
    public double StageWidth => Stage.Width;
    /// <summary>
    /// Kept between 1 and 4 by SetZoom; 1 means fitted, and panning and the hand cursor need more
    /// than 1.
    /// </summary>
    private double zoom = 1;
    private bool dragging;
    private bool panning;
    private Point lastPointer;
    private ImageViewMode mode;

    /// <summary>Area markers from the latest review for the shown image.</summary>
    private IReadOnlyList<ImageMarker> markers = [];
    /// <summary>
    /// A dashed box is drawn only for the marker whose Number equals this value; SetMarkers resets
    /// it to 0.
    /// </summary>
    private int highlightedMarker;

    public ImageComparison()
    {
        InitializeComponent();
        // UpdateComparison returns early while named elements are missing, so this first call is
        // the first that can lay anything out.
        UpdateComparison();
    }

    private static void OnImagesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var view = (ImageComparison)sender;
        // Markers describe the previous wipe; don't project them onto a different image.
        if (e.Property == AfterSourceProperty)
        {
            view.markers = [];
            // A new render overrides the user's chosen mode: Photo when one arrives, Original when
            // it is removed.
            view.mode = e.NewValue is null ? ImageViewMode.Original : ImageViewMode.Photo;
            view.ResetZoom();
        }
        else if (e.Property == BeforeSourceProperty)
            view.ResetZoom();
        // Reference and format changes only rerun the layout and keep the current zoom and pan.
        view.UpdateComparison();
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e) => UpdateComparison();
    private void OnRevealChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateComparison();
    private void OnOriginal(object sender, RoutedEventArgs e) => ViewMode = ImageViewMode.Original;

    /// <summary>Announce a newly landed Photo Render: a brief, stage-side breath, or nothing at
    /// all when the system asks reduced motion ("Novo render" is already in the preview header).</summary>
    internal void RevealNewPhoto()
    {
        if (mode != ImageViewMode.Photo || AfterSource == null || !SystemParameters.ClientAreaAnimation)
            return;
        // FillBehavior.Stop releases the opacity after 280 ms, so the layer returns to its own
        // value instead of being held by the animation.
        var breath = new System.Windows.Media.Animation.DoubleAnimation(0.72, 1,
            TimeSpan.FromMilliseconds(280)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        AfterLayer.BeginAnimation(OpacityProperty, breath);
    }

    private void OnPhoto(object sender, RoutedEventArgs e) => SetMode(ImageViewMode.Photo);
    private void OnSideBySide(object sender, RoutedEventArgs e) => SetMode(ImageViewMode.SideBySide);
    private void OnApprovedSide(object sender, RoutedEventArgs e) => SetMode(ImageViewMode.ApprovedSide);
    private void OnCompare(object sender, RoutedEventArgs e) => ViewMode = ImageViewMode.Compare;

    /// <summary>Show the area markers for the current photo, none of them highlighted.</summary>
    internal void SetMarkers(IReadOnlyList<ImageMarker> list)
    {
        // The list is kept as given and drawn only while Photo mode shows a render.
        markers = list;
        highlightedMarker = 0;
        LayoutMarkers();
    }

    /// <summary>Focus one numbered marker; other requests restore the default emphasis.</summary>
    internal void HighlightMarker(int number)
    {
        // A number that matches no marker leaves every marker without a box.
        highlightedMarker = number;
        LayoutMarkers();
    }

    /// <summary>Lay out numbered pins and selected box over the photo; boxes stretch to the
    /// image — they mark regions, not pixel-exact geometry.</summary>
    private void LayoutMarkers()
    {
        if (Markers == null)
            return;
        // The canvas is emptied on every pass, so repeated layouts never pile up elements.
        Markers.Children.Clear();
        if (markers.Count == 0 || mode != ImageViewMode.Photo || AfterSource is not { } image)
            return;
        double w = Stage.Width, h = Stage.Height;
        double iw = image.Width, ih = image.Height;
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0 || iw <= 0 || ih <= 0)
            return;
        // Uniform fit of the image inside the stage. Example: stage 600×400, image 1200×600 gives
        // scale min(0.5, 0.667) = 0.5, a drawn size of 600×300, left 0 and top 50.
        double scale = Math.Min(w / iw, h / ih), left = (w - iw * scale) / 2, top = (h - ih * scale) / 2;
        foreach (var marker in markers)
        {
            // Box values run 0–1000 in the order top, left, bottom, right. Continuing the example,
            // Box[0] = 200 gives y1 = 50 + 0.2 × 300 = 110.
            double y1 = top + marker.Box[0] / 1000.0 * ih * scale;
            double x1 = left + marker.Box[1] / 1000.0 * iw * scale;
            double y2 = top + marker.Box[2] / 1000.0 * ih * scale;
            double x2 = left + marker.Box[3] / 1000.0 * iw * scale;
            var brush = new SolidColorBrush(marker.Color);
            if (marker.Number == highlightedMarker)
            {
                // Only the highlighted marker gets a dashed white outline with its own colour at
                // alpha 40 as fill.
                var box = new Rectangle
                {
                    Width = x2 - x1, Height = y2 - y1, Stroke = Brushes.White, StrokeThickness = 2.5,
                    StrokeDashArray = [4, 3], RadiusX = 6, RadiusY = 6,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, marker.Color.R, marker.Color.G, marker.Color.B))
                };
                Canvas.SetLeft(box, x1);
                Canvas.SetTop(box, y1);
                Markers.Children.Add(box);
            }
            var pin = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = brush, BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Child = new TextBlock
                {
                    Text = marker.Number.ToString(), Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.45 }
            };
            // The pin sits at the centre of its area.
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2;
            // The pin is 26 wide and tall, so subtracting 13 centres it on the area's midpoint.
            Canvas.SetLeft(pin, cx - 13);
            Canvas.SetTop(pin, cy - 13);
            Markers.Children.Add(pin);
        }
    }

    private void UpdateComparison()
    {
        // Callbacks and size events can arrive before the named elements exist; nothing is laid
        // out until they do.
        if (Stage == null || Host == null || Reveal == null || Hint == null)
            return;

        // The reveal modes need a second image; fall back to what is available.
        if (AfterSource == null && mode != ImageViewMode.ApprovedSide || ReferenceSource == null && mode == ImageViewMode.ApprovedSide)
            mode = AfterSource == null ? ImageViewMode.Original : ImageViewMode.SideBySide;

        // The side-by-side modes replace the zoom viewer with a calm two-column layout.
        bool sideBySide = mode is ImageViewMode.SideBySide or ImageViewMode.ApprovedSide;
        ViewerFrame.Visibility = sideBySide ? Visibility.Collapsed : Visibility.Visible;
        SidePanel.Visibility = sideBySide ? Visibility.Visible : Visibility.Collapsed;
        // The approved button is hidden completely without a reference, while the side-by-side
        // button stays visible but disabled without a render.
        ApprovedMode.Visibility = ReferenceSource != null ? Visibility.Visible : Visibility.Collapsed;
        SideMode.IsEnabled = AfterSource != null;
        if (sideBySide)
        {
            bool approved = mode == ImageViewMode.ApprovedSide;
            SideLeft.Source = approved ? ReferenceSource : BeforeSource;
            SideLeftTag.Text = approved ? RenderLocalization.ApprovedLabel : RenderLocalization.Base;
            SideRight.Source = AfterSource ?? BeforeSource;
            SideRightTag.Text = AfterSource == null ? RenderLocalization.Base : RenderLocalization.Prospection;
        }

        var backdrop = mode switch
        {
            ImageViewMode.Original => BeforeSource,
            _ => AfterSource ?? BeforeSource
        };
        // Writing only when the reference differs avoids a change notification when the same
        // source is set again.
        if (!ReferenceEquals(BackdropSource, backdrop))
            SetValue(BackdropSourceKey, backdrop);

        bool compare = mode == ImageViewMode.Compare && AfterSource != null;
        // Hidden rather than Collapsed keeps the base image taking part in the stage grid's layout
        // while the render covers it.
        BaseImage.Visibility = mode == ImageViewMode.Photo ? Visibility.Hidden : Visibility.Visible;
        // The canvas takes the shown image's aspect; an image without a pixel size falls back to 3:2.
        var sized = (mode == ImageViewMode.Photo || compare ? AfterSource : BeforeSource) as BitmapSource;
        // Example: a 1920×1080 bitmap gives about 1.778; a non-bitmap source or a zero pixel
        // height gives 1.5.
        double aspect = sized is { PixelHeight: > 0 } ? (double)sized.PixelWidth / sized.PixelHeight : 1.5;
        var (fitWidth, height) = RenderFormats.PreviewCanvas(Host.ActualWidth, Host.ActualHeight, aspect, null);
        Stage.Width = fitWidth;
        Stage.Height = height;

        // Example: a stage 800 wide with Reveal at 25 shows the leftmost 200 units of the render
        // over the original.
        double width = Stage.Width * Reveal.Value / 100;
        AfterLayer.Clip = compare
            ? new RectangleGeometry(new(0, 0, width, height))
            : null;
        AfterLayer.Visibility = mode == ImageViewMode.Original ? Visibility.Collapsed : Visibility.Visible;
        Divider.Visibility = compare ? Visibility.Visible : Visibility.Collapsed;
        RevealRow.Visibility = compare ? Visibility.Visible : Visibility.Collapsed;
        Reveal.IsEnabled = AfterSource != null;
        PhotoMode.IsEnabled = CompareMode.IsEnabled = AfterSource != null;
        // Zoomed modes other than Compare show a hand for panning, Compare always shows the resize
        // arrows, and anything else shows the arrow.
        Stage.Cursor = zoom > 1 && !compare ? Cursors.Hand : compare ? Cursors.SizeWE : Cursors.Arrow;

        foreach (var (button, active) in new[]
        {
            (OriginalMode, mode == ImageViewMode.Original),
            (PhotoMode, mode == ImageViewMode.Photo),
            (CompareMode, compare),
            (SideMode, mode == ImageViewMode.SideBySide),
            (ApprovedMode, mode == ImageViewMode.ApprovedSide)
        })
        {
            // Resource references rather than fixed brushes let the buttons follow later theme
            // changes.
            button.SetResourceReference(BackgroundProperty, active ? RenderTheme.Selection : RenderTheme.Surface);
            button.SetResourceReference(ForegroundProperty, active ? RenderTheme.SelectionText : RenderTheme.TextPrimary);
        }

        // The 2-wide line and the 30-wide handle are shifted by half their width to centre them on
        // the reveal edge; the handle's top never goes above 0.
        Canvas.SetLeft(DividerLine, width - 1);
        DividerLine.Height = height;
        Canvas.SetLeft(Handle, width - 15);
        Canvas.SetTop(Handle, Math.Max(0, height / 2 - 15));
        // Fill the frame only for close aspect mismatches; wider gaps keep the whole image.
        double logRatio = 0;
        if (BeforeSource is BitmapSource beforeBitmap && AfterSource is BitmapSource afterBitmap && beforeBitmap.PixelHeight > 0 && afterBitmap.PixelHeight > 0)
        {
            double before = (double)beforeBitmap.PixelWidth / beforeBitmap.PixelHeight;
            double after = (double)afterBitmap.PixelWidth / afterBitmap.PixelHeight;
            // Worked values: aspects 1.5 and 1.6 give |ln 0.9375| ≈ 0.065, so Compare fills with
            // UniformToFill. Aspects 1.0 and 1.778 give ≈ 0.575, which only counts as enlarged and
            // keeps Uniform. Anything at 0.02 or below is treated as matching.
            logRatio = Math.Abs(Math.Log(before / after));
        }
        bool enlarge = logRatio > 0.02;
        bool resized = compare && enlarge && logRatio < 0.25;
        if (AfterImage != null)
            AfterImage.Stretch = resized ? Stretch.UniformToFill : Stretch.Uniform;

        Hint.Text = mode == ImageViewMode.ApprovedSide
            ? RenderLocalization.PreviewApprovedHint
            : mode == ImageViewMode.SideBySide
                ? RenderLocalization.PreviewSideHint
                : compare
                    ? resized ? RenderLocalization.PreviewResizedHint
                        : enlarge ? RenderLocalization.PreviewEnlargedHint
                            : RenderLocalization.PreviewCompareHint
                    : mode == ImageViewMode.Photo
                        ? RenderLocalization.PreviewPhotoHint
                        : RenderLocalization.PreviewOriginalHint;
        // When zoomed, a drag hint is added that matches what a drag does in the current mode.
        if (zoom > 1)
            Hint.Text += compare ? RenderLocalization.PreviewCompareDragHint : RenderLocalization.PreviewZoomDragHint;
        // The stage may have just changed size, so the pan is pulled back into range and the
        // markers are placed from the new stage size.
        ClampPan();
        LayoutMarkers();
    }

    /// <summary>Set zoom by an exact number (tests and step controls).</summary>
    public void SetZoom(double value)
    {
        // Example: 4.25 is stored as 4 and 0.75 as 1; 1.25 shows as "125%".
        zoom = RuntimeCompatibility.Clamp(value, 1, 4);
        ZoomTransform.ScaleX = ZoomTransform.ScaleY = zoom;
        ZoomLabel.Text = $"{zoom * 100:0}%";
        UpdateComparison();
    }

    private void ResetZoom()
    {
        // This can be reached from a property callback before the transforms exist.
        if (ZoomTransform == null)
            return;
        zoom = 1;
        ZoomTransform.ScaleX = ZoomTransform.ScaleY = 1;
        PanTransform.X = PanTransform.Y = 0;
        // The fitted state shows the Fit text, while SetZoom(1) shows "100%" instead.
        ZoomLabel.Text = RenderLocalization.Fit;
    }

    private void ClampPan()
    {
        // The stage scales about its centre, so half the overflow is allowed each way. Example: a
        // stage 800 wide at zoom 2 in a host 1000 wide gives maxX = 300; without overflow the pan
        // is locked at 0.
        double maxX = Math.Max(0, (Stage.Width * zoom - Host.ActualWidth) / 2);
        double maxY = Math.Max(0, (Stage.Height * zoom - Host.ActualHeight) / 2);
        PanTransform.X = RuntimeCompatibility.Clamp(PanTransform.X, -maxX, maxX);
        PanTransform.Y = RuntimeCompatibility.Clamp(PanTransform.Y, -maxY, maxY);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(zoom + 0.25);
    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(zoom - 0.25);
    private void OnFit(object sender, RoutedEventArgs e) { ResetZoom(); UpdateComparison(); }
    internal event Action<string>? SaveRequested;
    /// <summary>
    /// The main button saves in the current output format's extension, and the menu items pass
    /// their Tag string instead.
    /// </summary>
    private void OnSaveRequest(object sender, RoutedEventArgs e) => SaveRequested?.Invoke(OutputFormat.Extension);
    private void OnSaveMenuItem(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string extension })
            SaveRequested?.Invoke(extension);
    }

    private void OnSaveMenu(object sender, RoutedEventArgs e)
    {
        if (SaveMenuButton.ContextMenu is null)
            return;
        // The menu is opened on a left click and placed below the dropdown button.
        SaveMenuButton.ContextMenu.PlacementTarget = SaveMenuButton;
        SaveMenuButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        SaveMenuButton.ContextMenu.IsOpen = true;
    }
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Every wheel event steps by 0.25 in its direction, whatever the size of Delta, and
        // Handled keeps the wheel from reaching parent scrollers.
        SetZoom(zoom + (e.Delta > 0 ? 0.25 : -0.25));
        e.Handled = true;
    }

    private void SetFromPointer(MouseEventArgs e)
    {
        // GetPosition relative to the stage works in the stage's own units, so the reveal follows
        // the pointer at any zoom; for example X 300 of 600 gives 50.
        if (Stage.ActualWidth > 0)
            Position = 100 * e.GetPosition(Stage).X / Stage.ActualWidth;
    }

    // Compare mode moves the divider on plain drag; when zoomed, the other modes
    // (or shift/middle button) pan the image instead.
    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle))
            return;
        // At zoom 1 there is never a pan. When zoomed, a left drag in Compare moves the divider
        // unless Shift is held, while other modes and the middle button pan.
        panning = zoom > 1 && (e.ChangedButton == MouseButton.Middle || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || mode != ImageViewMode.Compare);
        // Without a pan, only a left-button drag in Compare starts anything.
        if (!panning && (mode != ImageViewMode.Compare || e.ChangedButton != MouseButton.Left))
            return;
        dragging = true;
        lastPointer = e.GetPosition(Host);
        // Capturing keeps move and release events arriving even when the pointer leaves the stage.
        Stage.CaptureMouse();
        if (!panning)
            SetFromPointer(e);
        e.Handled = true;
    }

    private void OnDrag(object sender, MouseEventArgs e)
    {
        if (!dragging)
            return;
        if (panning)
        {
            var current = e.GetPosition(Host);
            // Deltas are measured on the unscaled host, so the image moves one-to-one with the
            // pointer at any zoom.
            PanTransform.X += current.X - lastPointer.X;
            PanTransform.Y += current.Y - lastPointer.Y;
            lastPointer = current;
            ClampPan();
        }
        else
            SetFromPointer(e);
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!dragging)
            return;
        if (!panning)
            SetFromPointer(e);
        dragging = false;
        // Releasing capture raises LostMouseCapture, whose handler also clears the panning flag.
        Stage.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Clears both flags when capture is lost, so a later move does not continue an old drag.
    /// </summary>
    private void OnLostCapture(object sender, MouseEventArgs e) => dragging = panning = false;

    private void OnFullscreen(object sender, RoutedEventArgs e)
    {
        // The copy takes the sources, format, mode and reveal position, but not the zoom, pan or
        // markers; setting its render first switches it to Photo before the mode is applied.
        var popped = new ImageComparison
        {
            BeforeSource = BeforeSource, AfterSource = AfterSource, ReferenceSource = ReferenceSource, OutputFormat = OutputFormat,
            ViewMode = mode, Position = Position, Margin = new Thickness(16)
        };
        popped.SetMode(mode);
        var window = new Window
        {
            Owner = Window.GetWindow(this),
            Title = RenderLocalization.PreviewFullscreenTitle,
            WindowState = WindowState.Maximized,
            Content = popped
        };
        Appearance.Attach(window);
        window.SetResourceReference(BackgroundProperty, RenderTheme.Stage);
        popped.FullscreenButton.Content = RenderLocalization.ClosePreview;
        // The copy's full-screen button is rewired to close this window instead of opening another
        // one.
        popped.FullscreenButton.Click -= popped.OnFullscreen;
        popped.FullscreenButton.Click += (_, _) => window.Close();
        window.PreviewKeyDown += (_, key) =>
        {
            if (key.Key == Key.Escape)
            {
                window.Close();
                key.Handled = true;
            }
        };
        // Shown modally and owned by the host window, so the call returns only after Escape or the
        // close button.
        window.ShowDialog();
    }

    /// <summary>
    /// Box holds top, left, bottom and right on a 0–1000 scale of the image, as LayoutMarkers reads
    /// them.
    /// </summary>
    internal sealed record ImageMarker(int Number, System.Windows.Media.Color Color, int[] Box);
}
