/*
 * A modal WPF dialog for editing a logo watermark, with a live preview drawn on a downscaled copy
 * of a render. The constructor builds the layout and loads the current settings into the controls.
 * Only after that does it hook the change events and set ready, so those first assignments draw no
 * preview. Every control change calls Refresh, which merges the control values into the working
 * snapshot through Draft and draws the result with LogoOverlay.Apply. Loading a PNG, by file
 * dialog or by drop, replaces the working snapshot. Aplicar validates the draft before it sets
 * SelectedSnapshot and closes the dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CyteVan;

public sealed class ProfessionalLogoWindow : Window
{
    /// <summary>
    /// Starts as the snapshot passed in and changes only when Aplicar produces a draft that passes
    /// Validate, so a caller reading it after a cancelled dialog gets the original.
    /// </summary>
    public LogoSnapshot SelectedSnapshot { get; private set; }
    /// <summary>
    /// Working snapshot that carries the loaded logo image; control values are merged into it only
    /// by Draft, never stored back.
    /// </summary>
    private LogoSnapshot snapshot;
    /// <summary>
    /// PNG bytes of the render with the long side capped at 900 px, reused on every refresh instead
    /// of the full-size photo.
    /// </summary>
    private readonly byte[] preview;
    private readonly CheckBox enabled = new() { Content = "Aplicar marca d'água profissional", Margin = new Thickness(0,0,0,14) };
    private readonly ComboBox corner = new() { Margin = new Thickness(0,5,0,14), Padding = new Thickness(7) };
    private readonly Slider width = new() { Minimum = 5, Maximum = 30, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly Slider margin = new() { Minimum = 0, Maximum = 10, TickFrequency = .5, IsSnapToTickEnabled = true };
    /// <summary>
    /// Shown as a percentage from 20 to 100; Draft divides it by 100, so a slider value of 65
    /// becomes an opacity of 0.65.
    /// </summary>
    private readonly Slider opacity = new() { Minimum = 20, Maximum = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
    private readonly TextBlock values = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,12) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Stays false until the controls hold their initial values; Refresh returns early while it is
    /// false.
    /// </summary>
    private bool ready;

    public ProfessionalLogoWindow(LogoSnapshot current, byte[] photo)
    {
        // Dropped files go to LoadLogoFile, which uses only the first one.
        FileDrop.Hook(this, files => LoadLogoFile(files[0]), null, new[] { ".png" });
        snapshot = current; SelectedSnapshot = current; preview = PreviewBytes(photo);
        Title = "Marca d'água profissional"; Width = 1040; Height = 700; MinWidth = 850; MinHeight = 570;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(239, 244, 248)); Foreground = new SolidColorBrush(Color.FromRgb(5,21,37));
        Grid root = new() { Margin = new Thickness(20) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel panel = new() { Margin = new Thickness(0,0,20,0) };
        root.Children.Add(new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled });
        panel.Children.Add(new TextBlock { Text="Logo profissional", FontSize=20, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,18) });
        panel.Children.Add(enabled);
        Button load = new() { Content="Carregar logotipo PNG...", Padding=new Thickness(12), Margin=new Thickness(0,0,0,14) };
        load.Click += OnLoad; panel.Children.Add(load);
        panel.Children.Add(new TextBlock{Text="Posição (também repetida na diagonal oposta)"}); panel.Children.Add(corner);
        foreach (var pair in new[]{("Canto superior esquerdo","top-left"),("Canto superior direito","top-right"),("Canto inferior esquerdo","bottom-left"),("Canto inferior direito","bottom-right")}) corner.Items.Add(new ComboBoxItem{Content=pair.Item1,Tag=pair.Item2});
        panel.Children.Add(new TextBlock{Text="Tamanho máximo padrão profissional"}); panel.Children.Add(width);
        panel.Children.Add(new TextBlock{Text="Distância das bordas", Margin=new Thickness(0,14,0,0)}); panel.Children.Add(margin);
        panel.Children.Add(new TextBlock{Text="Opacidade", Margin=new Thickness(0,14,0,0)}); panel.Children.Add(opacity);
        panel.Children.Add(values); panel.Children.Add(new TextBlock{Text="No render a posição alinha aos 10% internos da imagem.",TextWrapping=TextWrapping.Wrap,FontSize=12}); panel.Children.Add(status);
        Button apply = new() { Content="Aplicar", Padding=new Thickness(12), Margin=new Thickness(0,16,0,0) };
        // Only ArgumentException and IOException are caught here; their message goes to the status
        // line and the dialog stays open.
        apply.Click += (_,_)=>{ try { LogoSnapshot draft = Draft(); draft.Validate(); SelectedSnapshot = draft; DialogResult = true; } catch (Exception ex) when (ex is ArgumentException or IOException) { status.Text = ex.Message; } };
        panel.Children.Add(apply);
        Border area = new() { Background=Brushes.White, Padding=new Thickness(12), Child=image };
        FrameCorners.SetProfile(area,CornerProfile.Frame); Grid.SetColumn(area,1); root.Children.Add(area);
        Content = root;
        // Settings keep opacity as a fraction, so it is scaled back to the 20–100 slider range.
        enabled.IsChecked = current.Settings.Enabled; width.Value = current.Settings.WidthPercent; margin.Value = current.Settings.MarginPercent; opacity.Value = current.Settings.Opacity*100;
        // The stored corner must match one of the four tags added above, because First throws when
        // nothing matches.
        corner.SelectedItem = corner.Items.Cast<ComboBoxItem>().First(c=>(string)c.Tag==current.Settings.Corner);
        // Hooked only after the initial values are set, which keeps construction from drawing
        // several previews before ready is true.
        enabled.Checked+=Changed; enabled.Unchecked+=Changed; corner.SelectionChanged+=(_,_)=>Refresh(); width.ValueChanged+=(_,_)=>Refresh(); margin.ValueChanged+=(_,_)=>Refresh(); opacity.ValueChanged+=(_,_)=>Refresh();
        ready = true; Refresh();
    }

    /// <summary>
    /// Uses with-copies, so neither the working snapshot nor its settings are changed; if no corner
    /// is selected, it falls back to "top-left".
    /// </summary>
    private LogoSnapshot Draft()=> snapshot with { Settings=snapshot.Settings with {
        Enabled=enabled.IsChecked==true,
        Corner=(corner.SelectedItem as ComboBoxItem)?.Tag as string ?? "top-left",
        WidthPercent=width.Value, MarginPercent=margin.Value, Opacity=opacity.Value/100 } };
    private void Changed(object sender, RoutedEventArgs e)=>Refresh();
    private void Refresh()
    {
        // The 0.# format drops a trailing zero, so a margin of 2.5 shows as "2.5" and 3 shows as
        // "3".
        if (!ready) return; values.Text=$"Tamanho máximo: {width.Value:0.#}% • Margem: {margin.Value:0.#}% • Opacidade: {opacity.Value:0.#}%";
        try
        {
            image.Source = LogoOverlay.Decode(LogoOverlay.Apply(preview, Draft()));
            status.Text = snapshot.Image == null ? "Inalterada." : "Arte PNG preservada; tamanho normalizado.";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or InvalidOperationException)
        { status.Text=ex.Message; image.Source=LogoOverlay.Decode(preview); }
    }
    private void OnLoad(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Filter="PNG com transparência|*.png", CheckFileExists=true };
        if (dialog.ShowDialog(this) != true) return;
        LoadLogoFile(dialog.FileName);
    }
    private void LoadLogoFile(string fileName)
    {
        try
        {
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, checked from file metadata before
            // any bytes are read.
            if (new FileInfo(fileName).Length>5*1024*1024) throw new IOException("O logotipo precisa ter até 5 MB.");
            // Decode runs first, so an unreadable image throws before the working snapshot is
            // replaced. The new logo is switched on, and the checkbox change also triggers Refresh
            // through Changed.
            byte[] bytes=File.ReadAllBytes(fileName); LogoOverlay.Decode(bytes); snapshot=LogoSnapshot.FromPng(bytes,snapshot.Settings with{Enabled=true}); enabled.IsChecked=true; Refresh();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or InvalidOperationException) { status.Text="Este arquivo não pode ser usado como logotipo. "+ex.Message; }
    }
    private static byte[] PreviewBytes(byte[] bytes)
    {
        // A 3600×2400 image gets a scale of 900/3600 = 0.25 and becomes 900×600; images at or
        // under 900 px keep a scale of 1 and are left unchanged.
        var decoded=LogoOverlay.Decode(bytes); double scale=Math.Min(1,900d/Math.Max(decoded.PixelWidth,decoded.PixelHeight));
        BitmapSource scaled=scale<1?new TransformedBitmap(decoded,new ScaleTransform(scale,scale)):decoded;
        // Re-encoded as PNG so the preview can be passed to LogoOverlay.Apply as bytes, like the
        // full render.
        PngBitmapEncoder enc=new(); enc.Frames.Add(BitmapFrame.Create(scaled)); using MemoryStream s=new(); enc.Save(s); return s.ToArray();
    }
}
