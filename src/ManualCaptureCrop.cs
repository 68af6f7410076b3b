/*
 * Shows a modal window where the user draws a new frame on the image, drags an existing frame, or
 * pulls its edges. It returns the chosen area as an Int32Rect in image pixels, or null when the
 * dialog is not confirmed. One local Rect in image coordinates holds the selection and is shared
 * by the mouse handlers. They update it during a drag and call Render to place the frame, refresh
 * the size label and enable Apply. The cropped preview is rebuilt only on opening, on Clear and
 * when a drag ends, not on every move.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CyteVan;

/// <summary>
/// Fenetre modale de selection rectangulaire : l'utilisateur trace, deplace ou redimensionne un cadre transparent
/// sur l'image pour en choisir une partie. Le resultat est un Int32Rect en pixels de l'image.
/// </summary>
internal static class ManualCaptureCrop {
    internal static Int32Rect? Pick(Window owner, BitmapSource photo) {
        int w = photo.PixelWidth, h = photo.PixelHeight;
        var window = new Window {
            Owner = owner,
            Title = akx.bhk.jQ(),
            Width = 1000,
            Height = 750,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Appearance.Attach(window);
        var dock = new DockPanel { Margin = new Thickness(16) };
        window.Content = dock;
        var help = new TextBlock {
            Text = akx.bhk.jq(),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(help, Dock.Top);
        dock.Children.Add(help);
        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(bottom);
        var dimensions = new TextBlock();
        bottom.Children.Add(dimensions);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        bottom.Children.Add(row);
        var clear = new Button { Content = akx.bhk.jR(), Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(12, 8, 12, 8) };
        var apply = new Button { Content = akx.bhk.jr(), Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(12, 8, 12, 8) };
        var cancel = new Button { Content = akx.bhk.fu(), IsCancel = true, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
        row.Children.Add(clear);
        row.Children.Add(apply);
        row.Children.Add(cancel);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        dock.Children.Add(grid);
        var canvas = new Canvas {
            Width = w,
            Height = h,
            ClipToBounds = true,
            Background = Brushes.Black,
            Cursor = System.Windows.Input.Cursors.Cross
        };
        canvas.Children.Add(new Image { Source = photo, Width = w, Height = h, Stretch = Stretch.Fill });
        // The stroke grows with the image so it stays visible once the Viewbox shrinks the canvas,
        // e.g. a 3000 px wide image gives a 10 px stroke.
        var frame = new Rectangle {
            Stroke = Brushes.DeepSkyBlue,
            StrokeThickness = Math.Max(w, h) / 300.0,
            Fill = new SolidColorBrush(Color.FromArgb(35, 0, 160, 255)),
            IsHitTestVisible = false
        };
        canvas.Children.Add(frame);
        // The canvas is sized in image pixels and only the Viewbox scales it, so positions read
        // against the canvas are already image pixel coordinates whatever the window size.
        var viewbox = new Viewbox { Child = canvas, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) };
        grid.Children.Add(viewbox);
        var preview = new Image { Stretch = Stretch.Uniform, ToolTip = akx.bhk.jS() };
        Grid.SetColumn(preview, 1);
        grid.Children.Add(preview);
        // The frame starts on the whole image; initial keeps the frame as it was when a drag
        // began, used as the base for moves and edge pulls and restored if a drag leaves nothing.
        var rect = new Rect(0, 0, w, h);
        var initial = rect;
        var start = new Point();
        var dragging = false;
        var edges = 0;          // 0: nouveau cadre, sinon bords actives 1 gauche 2 droite 4 haut 8 bas
        var moving = false;
        Point Image(System.Windows.Input.MouseEventArgs e) {
            var p = e.GetPosition(canvas);
            return new Point(RuntimeCompatibility.Clamp(p.X, 0, w), RuntimeCompatibility.Clamp(p.Y, 0, h));
        }
        void Render(bool showPreview) {
            Canvas.SetLeft(frame, rect.X);
            Canvas.SetTop(frame, rect.Y);
            frame.Width = rect.Width;
            frame.Height = rect.Height;
            var crop = ToRect();
            dimensions.Text = $"{akx.bhk.adE()}{crop.Width}{akx.bhk.cA()}{crop.Height}{akx.bhk.ade()}";
            // Apply needs at least 32 whole pixels in each direction after truncation.
            apply.IsEnabled = crop.Width >= 32 && crop.Height >= 32;
            if (showPreview) {
                preview.Source = new CroppedBitmap(photo, crop);
            }
        }
        // Coordinates are truncated and each size is kept at 1 or more so CroppedBitmap never gets
        // an empty area, e.g. X 10.7 and width 0.4 give X 10 and width 1.
        Int32Rect ToRect() => new Int32Rect(
            (int)rect.X, (int)rect.Y,
            Math.Max(1, (int)rect.Width), Math.Max(1, (int)rect.Height));
        canvas.MouseLeftButtonDown += (_, e) => {
            start = Image(e);
            initial = rect;
            edges = 0;
            // The grab zone is 1.2% of the longer side, e.g. 24 px on a 2000 px image, and only
            // counts inside the frame; a corner sets two bits, such as 1|4 for top left.
            var tolerance = Math.Max(w, h) * 0.012;
            if (rect.Contains(start)) {
                if (Math.Abs(start.X - rect.Left) < tolerance) edges |= 1;
                if (Math.Abs(start.X - rect.Right) < tolerance) edges |= 2;
                if (Math.Abs(start.Y - rect.Top) < tolerance) edges |= 4;
                if (Math.Abs(start.Y - rect.Bottom) < tolerance) edges |= 8;
            }
            // A press inside the frame away from its edges moves it, unless the frame fills the
            // image in either direction; then a new frame is drawn instead.
            moving = edges == 0 && rect.Contains(start) && rect.Width < w && rect.Height < h;
            dragging = true;
            // Capture keeps move and release events coming while the pointer is outside the
            // canvas.
            canvas.CaptureMouse();
            e.Handled = true;
        };
        canvas.MouseMove += (_, e) => {
            if (!dragging) return;
            var p = Image(e);
            if (moving) {
                // The size is kept and the offset held so the frame stays in the image, e.g. a 400
                // px wide frame on a 1000 px image keeps X between 0 and 600.
                rect = new Rect(
                    RuntimeCompatibility.Clamp(initial.X + p.X - start.X, 0, w - initial.Width),
                    RuntimeCompatibility.Clamp(initial.Y + p.Y - start.Y, 0, h - initial.Height),
                    initial.Width, initial.Height);
            } else if (edges != 0) {
                var left = initial.Left;
                var right = initial.Right;
                var top = initial.Top;
                var bottom = initial.Bottom;
                // Each pulled edge stays at least 1 px from its opposite edge, so the frame cannot
                // turn inside out.
                if ((edges & 1) != 0) left = Math.Min(p.X, right - 1);
                if ((edges & 2) != 0) right = Math.Max(p.X, left + 1);
                if ((edges & 4) != 0) top = Math.Min(p.Y, bottom - 1);
                if ((edges & 8) != 0) bottom = Math.Max(p.Y, top + 1);
                rect = new Rect(left, top, right - left, bottom - top);
            } else {
                // Taking min and max lets a new frame be drawn from the press point in any
                // direction.
                rect = new Rect(
                    new Point(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y)),
                    new Point(Math.Max(start.X, p.X), Math.Max(start.Y, p.Y)));
            }
            Render(false);
        };
        canvas.MouseLeftButtonUp += (_, _) => {
            if (!dragging) return;
            dragging = false;
            canvas.ReleaseMouseCapture();
            // A new frame with zero width or height, such as one drawn straight along one axis, is
            // dropped and the previous frame returns.
            if (rect.Width < 1 || rect.Height < 1) rect = initial;
            Render(true);
        };
        clear.Click += (_, _) => {
            rect = new Rect(0, 0, w, h);
            Render(true);
        };
        apply.Click += (_, _) => window.DialogResult = true;
        Render(true);
        // Only Apply sets DialogResult to true, so Cancel or closing the window gives null.
        return window.ShowDialog() == true ? ToRect() : null;
    }
}
