/*
 * The texture panel's own state and life cycle: the picked kind and grout, the catalogue results,
 * the project the tiles are saved under (root, projectKey and the folder derived from them), the
 * painter attached by the command, and the helpers the other pieces share: Busy, Decode,
 * ShowImage, ImagePath, UpdatePreview, UpdateTextureActions and the floor-reading helpers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class TextureWorkspace
{
    /// <summary>Name of the folder, inside the project folder, holding the tile records and images.</summary>
    const string TilesFolderName = "texturas";

    MaterialKind currentKind = Kinds[0];
    GroutColor currentGrout = GroutColors[0];
    CatalogItem[] cardResults = Array.Empty<CatalogItem>();
    string? root;
    string? projectKey;
    string? folder;
    /// <summary>Reads the API key when a texture is generated; set by Configure.</summary>
    Func<string>? key;

    public TextureWorkspace()
    {
        InitializeComponent();
        JointWidth.ItemsSource = new[] { 0, 1, 2, 3, 4, 5, 8, 10 };
        JointWidth.SelectedItem = 2;
        BuildPicker();
        CategoryFilter.ItemsSource = CategoryOrder;
        CategoryFilter.SelectedIndex = 0;
        ModeTabs.SelectedIndex = 0;
        ShowMode();
    }

    /// <summary>Sets the session root (also home of the personal library) and the API key source.</summary>
    internal void Configure(string root, Func<string> key)
    {
        this.root = root;
        this.key = key;
        localLibrary = new LocalTextureLibrary(root);
    }

    internal void Attach(ITexturePainter painter) => this.painter = painter;

    /// <summary>Tiles are saved under the project's folder; the editor starts a new tile.</summary>
    internal void SwitchProject(string projectKey)
    {
        this.projectKey = projectKey;
        folder = Path.Combine(GeminiProjectStore.Folder(root, projectKey), TilesFolderName);
        current = null;
        savedFloor = null;
        if (ModeTabs.SelectedIndex == 2) LoadRecentTiles();
    }

    /// <summary>Forgets the product and floor picked for the render.</summary>
    internal void ClearRenderSelection()
    {
        savedFloor = null;
        savedProduct = null;
        ProductMatches.SelectedIndex = -1;
        UpdateTextureActions();
    }

    internal void Shutdown()
    {
        closed = true;
        pending?.Cancel();
        thumbJobs?.Cancel();
        (painter as IDisposable)?.Dispose();
        painter = null;
    }

    void Busy(bool on)
    {
        IsWorking = on;
        Controls.IsEnabled = !on;
        UpdateTextureActions();
        BusyChanged?.Invoke(on);
    }

    string ImagePath(string id) => Path.Combine(folder, id + ".png");

    static BitmapSource Decode(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>Keeps the PNG bytes as the editor's image and shows them on the mosaic.</summary>
    void ShowImage(byte[] png)
    {
        image = png;
        previewSource = Decode(png);
        DisplayCatalog(false);
        UpdatePreview();
    }

    string PreviewTitle => image is null ? "Prévia da textura"
        : string.IsNullOrWhiteSpace(MaterialName.Text) ? UiText.Format("DefaultMaterialName") : MaterialName.Text.Trim();

    /// <summary>
    /// Tiles the image over a sample area at the typed size in centimetres, turned by the chosen
    /// angle; unreadable sizes fall back to 100 cm wide and the image's own ratio.
    /// </summary>
    void UpdatePreview()
    {
        if (Mosaic is null || W is null || H is null || Angle is null) return;
        if (previewSource is null) { Mosaic.ImageSource = null; return; }
        double width, height;
        try { width = Cm(W.Text); height = Cm(H.Text); }
        catch (ArgumentException) { width = 100; height = 100.0 * previewSource.PixelHeight / previewSource.PixelWidth; }
        int angle = Math.Max(0, Angle.SelectedIndex) * 90;
        BitmapSource tile = angle == 0 ? previewSource : new TransformedBitmap(previewSource, new RotateTransform(angle));
        if (angle % 180 != 0) (width, height) = (height, width);
        double side = Math.Max(300, 2 * Math.Max(width, height));
        MosaicArea.Width = side;
        MosaicArea.Height = side;
        Mosaic.ImageSource = tile;
        Mosaic.Stretch = Stretch.Fill;
        Mosaic.TileMode = TileMode.Tile;
        Mosaic.ViewportUnits = BrushMappingMode.Absolute;
        Mosaic.Viewport = new Rect(0, 0, width, height);
        if (MosaicPanel.Visibility == Visibility.Visible) PanelTitle.Text = PreviewTitle;
    }

    void UpdateTextureActions()
    {
        if (ApplyTile is null) return;
        bool product = ModeTabs.SelectedIndex != 2 && ProductMatches.SelectedItem is CatalogItem;
        DownloadProduct.Visibility = product ? Visibility.Visible : Visibility.Collapsed;
        DownloadProduct.IsEnabled = !IsWorking;
        SaveTile.IsEnabled = ApplyTile.IsEnabled = !IsWorking && (image is not null || SelectedCatalogFloor);
        SaveToLibrary.IsEnabled = !IsWorking && image is not null && localLibrary is not null;
        TextureName.Text = PreviewTitle;
    }

    int Joint => JointWidth.SelectedItem as int? ?? 0;

    /// <summary>The selected product is one whose floor is composed from its catalogue pieces.</summary>
    bool SelectedCatalogFloor => ModeTabs.SelectedIndex != 2 && ProductMatches.SelectedItem is CatalogItem item && FloorGallery(item);

    /// <summary>The floor of the selected product was built and saved with the current joint.</summary>
    bool FloorReady => savedFloor is not null && image is not null && Equals(savedProduct, ProductMatches.SelectedItem) && savedJoint == Joint;

    /// <summary>The catalogue record stands for the item when its code is the item's code.</summary>
    static bool SameProduct(JsonElement product, CatalogItem item) =>
        product.TryGetProperty("codigo", out JsonElement code) && code.ValueKind == JsonValueKind.String && code.GetString() == item.Code;

    /// <summary>
    /// Decodes one piece image (at most 768 px wide) and keeps it when its ratio matches the piece
    /// within 6%, turning a landscape image of an upright piece by 90°; other images are dropped.
    /// </summary>
    static void ReadMap(List<BitmapSource> maps, Stream stream, double width, double height)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.DecodePixelWidth = 768;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        double aspect = (double)bitmap.PixelWidth / bitmap.PixelHeight;
        if (Math.Abs(aspect / (width / height) - 1) < 0.06) maps.Add(bitmap);
        else if (Math.Abs(aspect / (height / width) - 1) < 0.06) maps.Add(new TransformedBitmap(bitmap, new RotateTransform(90)));
    }

    /// <summary>
    /// Reads the piece grid of a composed floor: the corner pixel is the grout, and every band of
    /// whole grout columns (rows) inside the image separates two pieces. A floor without grout at
    /// the corner gives null.
    /// </summary>
    static (int Cols, int Rows)? DetectPieceGrid(BitmapSource? source)
    {
        if (source is null) return null;
        var pixels = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = pixels.PixelWidth, height = pixels.PixelHeight;
        var data = new int[width * height];
        pixels.CopyPixels(data, width * 4, 0);
        int grout = data[0];
        bool Column(int x) { for (int y = 0; y < height; y++) if (data[y * width + x] != grout) return false; return true; }
        bool Row(int y) { for (int x = 0; x < width; x++) if (data[y * width + x] != grout) return false; return true; }
        int Pieces(int length, Func<int, bool> line)
        {
            if (!line(0)) return 0;
            int bands = 0, i = 0;
            while (i < length && line(i)) i++;
            while (i < length)
            {
                while (i < length && !line(i)) i++;
                int start = i;
                while (i < length && line(i)) i++;
                if (i > start && i < length) bands++;
            }
            return bands + 1;
        }
        int cols = Pieces(width, Column), rows = Pieces(height, Row);
        return cols == 0 || rows == 0 ? null : (cols, rows);
    }
}
