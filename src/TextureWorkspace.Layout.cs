/*
 * Builds the finish panel's whole visual tree in code and connects each control to its handler;
 * the static tables hold the catalogue, style, material-kind and grout data shared by every
 * instance. A generated texture goes from Generate (image from GeminiImageClient, re-encoded as
 * PNG and shown) to Persist, which writes the image and a JSON tile record into the folder; Save
 * stops there, while Apply passes the tile on to PaintTile. Paint colours take a separate path
 * through OpenPaintCatalog, which writes its own tile record and paints it. LoadRecentTiles reads
 * texture records back, newest first. The fields pending, current, image and closed carry state
 * between these steps.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CyteVan;

public partial class TextureWorkspace : UserControl
{
    /// <summary>
    /// Resolved through UiText once, when the type initializes; the three category keys are the
    /// same ones used by the first three entries of Kinds.
    /// </summary>
    private static readonly string[] CategoryOrder = { UiText.Format("CatalogCategory1"), UiText.Format("CatalogCategory2"), UiText.Format("CatalogCategory3") };
    private static readonly string[] MakerOrder =
    {
        UiText.Format("CatalogMaker1"), UiText.Format("CatalogMaker2"), UiText.Format("CatalogMaker3"), UiText.Format("CatalogMaker4"),
        UiText.Format("CatalogMaker5"), UiText.Format("CatalogMaker6"), UiText.Format("CatalogMaker7"), UiText.Format("CatalogMaker8")
    };
    /// <summary>
    /// Static initializers run in declaration order, so LoadLibrary runs after CategoryOrder and
    /// MakerOrder are filled and before the fields below it.
    /// </summary>
    private static readonly CatalogItem[] Library = LoadLibrary();
    /// <summary>
    /// Each pair is a style label and the pattern for it, both taken from localized text; the Regex
    /// objects are built without options, so matching is case-sensitive.
    /// </summary>
    private static readonly (string, Regex)[] StyleRules =
    {
        (UiText.Format("CatalogStyle1"), new Regex(UiText.Format("CatalogStylePattern1"))),
        (UiText.Format("CatalogStyle2"), new Regex(UiText.Format("CatalogStylePattern2"))),
        (UiText.Format("CatalogStyle3"), new Regex(UiText.Format("CatalogStylePattern3"))),
        (UiText.Format("CatalogStyle4"), new Regex(UiText.Format("CatalogStylePattern4"))),
        (UiText.Format("CatalogStyle5"), new Regex(UiText.Format("CatalogStylePattern5"))),
        (UiText.Format("CatalogStyle6"), new Regex(UiText.Format("CatalogStylePattern6"))),
        (UiText.Format("CatalogStyle7"), new Regex(UiText.Format("CatalogStylePattern7")))
    };
    /// <summary>
    /// Static, so the limits are shared by every open workspace: at most four holders of ThumbSlots
    /// and one of PageSlots at a time.
    /// </summary>
    private static readonly SemaphoreSlim ThumbSlots = new(4);
    private static readonly SemaphoreSlim PageSlots = new(1);
    /// <summary>
    /// Concurrent so that several thumbnail tasks can add to it without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> FoundThumbs = new();
    private static readonly Dictionary<string, string> DuratexThumbs = ReadDuratexThumbs();
    /// <summary>
    /// Four kinds, each with a key, a title, a catalogue category (null for the fourth), a swatch
    /// colour and a set of (label, flag) options.
    /// </summary>
    private static readonly MaterialKind[] Kinds =
    {
        new MaterialKind(UiText.Format("MaterialKind1Key"), UiText.Format("MaterialKind1Title"), UiText.Format("CatalogCategory1"), Color.FromRgb(176, 152, 114),
            new[] { (UiText.Format("MaterialKind1Option1"), false) }),
        new MaterialKind(UiText.Format("MaterialKind2Key"), UiText.Format("MaterialKind2Title"), UiText.Format("CatalogCategory2"), Color.FromRgb(196, 106, 74),
            new[] { (UiText.Format("MaterialKind2Option1"), false) }),
        new MaterialKind(UiText.Format("MaterialKind3Key"), UiText.Format("MaterialKind3Title"), UiText.Format("CatalogCategory3"), Color.FromRgb(155, 107, 67),
            new[] { (UiText.Format("MaterialKind3Option1"), false), (UiText.Format("MaterialKind3Option2"), true) }),
        new MaterialKind(UiText.Format("MaterialKind4Key"), UiText.Format("MaterialKind4Title"), null, Color.FromRgb(61, 125, 202),
            new[] { (UiText.Format("MaterialKind4Option1"), false), (UiText.Format("MaterialKind4Option2"), true) })
    };
    private static readonly GroutColor[] GroutColors =
    {
        new GroutColor(UiText.Format("GroutColor1"), Color.FromRgb(128, 128, 128)),
        new GroutColor(UiText.Format("GroutColor2"), Color.FromRgb(240, 238, 232)),
        new GroutColor(UiText.Format("GroutColor3"), Color.FromRgb(221, 220, 214)),
        new GroutColor(UiText.Format("GroutColor4"), Color.FromRgb(224, 213, 190)),
        new GroutColor(UiText.Format("GroutColor5"), Color.FromRgb(185, 185, 180)),
        new GroutColor(UiText.Format("GroutColor6"), Color.FromRgb(107, 107, 104)),
        new GroutColor(UiText.Format("GroutColor7"), Color.FromRgb(63, 64, 66)),
        new GroutColor(UiText.Format("GroutColor8"), Color.FromRgb(30, 30, 30)),
        new GroutColor(UiText.Format("GroutColor9"), Color.FromRgb(91, 70, 54)),
        new GroutColor(UiText.Format("GroutColor10"), Color.FromRgb(201, 184, 150))
    };
    /// <summary>
    /// Keys compare ignoring case, so names that differ only in case share one cached bitmap.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Logos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One client created once and reused by all instances.
    /// </summary>
    private static readonly HttpClient CatalogHttp = CreateCatalogHttp();

    /// <summary>
    /// All control fields below are assigned only in InitializeComponent, so handlers that use them
    /// can run only after it has been called.
    /// </summary>
    private ColumnDefinition PhoneColumn;
    private Button SwitchView;
    private TextBlock PanelTitle;
    private Viewbox MosaicPanel;
    private Rectangle MosaicArea;
    private ImageBrush Mosaic;
    private Grid ResultsPanel;
    private ScrollViewer CardScroll;
    private WrapPanel Cards;
    private ListBox PersonalGallery;
    private TextBlock Message;
    private Border PhonePanel;
    internal TextBlock PhoneTitle;
    internal WorkspaceTools PhoneGlobalTools;
    private Grid TextureBodyArea;
    private StackPanel Controls;
    internal TabControl ModeTabs;
    private StackPanel RecentTools;
    private TextBox LibraryQuery;
    private TextBlock RecentHint;
    private StackPanel ManufacturerTools;
    private StackPanel OnlineCatalog;
    private UniformGrid KindButtons;
    private TextBlock MakerTitle;
    private UniformGrid MakerCards;
    private ComboBox CategoryFilter;
    private ComboBox ManufacturerFilter;
    private StackPanel ProductTools;
    private StackPanel FilterChips;
    private TextBlock FilterALabel;
    private ComboBox FilterA;
    private TextBlock FilterBLabel;
    private ComboBox FilterB;
    private TextBlock FilterCLabel;
    private ComboBox FilterC;
    private TextBox ProductQuery;
    private ComboBox ProductMatches;
    private StackPanel JointPanel;
    private ComboBox JointWidth;
    private TextBlock GroutLabel;
    private WrapPanel GroutChips;
    private Expander AiTools;
    private TextBox Description;
    private Button Remove;
    private TextBlock PhotoLabel;
    private StackPanel TextureAdjustments;
    private TextBlock TextureName;
    private TextBox Maker;
    private TextBox Brand;
    private TextBox ModelCode;
    private TextBox MaterialName;
    private TextBox W;
    private TextBox H;
    private TextBlock ScaleValue;
    private Slider ScaleSlider;
    private UniformGrid AngleChips;
    private ComboBox Angle;
    private Button SaveToLibrary;
    internal UniformGrid TextureActions;
    private Button DownloadProduct;
    private Button SaveTile;
    private Button ApplyTile;

    /// <summary>
    /// Builds a two-column grid: the left stage has a header row, a middle cell shared by
    /// MosaicPanel and ResultsPanel, and a message row; the right column holds PhonePanel with the
    /// scrolling Controls stack. Controls are added in the order tabs, recent tools, manufacturer
    /// tools, product tools, joints, AI expander, texture adjustments, then actions. Content is
    /// assigned last, once every field is set.
    /// </summary>
    public void InitializeComponent()
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        PhoneColumn = new ColumnDefinition { Width = GridLength.Auto };
        layout.ColumnDefinitions.Add(PhoneColumn);

        var stage = new Grid();
        stage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stage.RowDefinitions.Add(new RowDefinition());
        stage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new DockPanel();
        SwitchView = CommandButton("SwitchCatalogView", SwitchCatalogView);
        DockPanel.SetDock(SwitchView, Dock.Right);
        PanelTitle = new TextBlock();
        header.Children.Add(SwitchView); header.Children.Add(PanelTitle);
        stage.Children.Add(header);

        Mosaic = new ImageBrush();
        MosaicArea = new Rectangle { Fill = Mosaic };
        MosaicPanel = new Viewbox { Child = MosaicArea };
        Grid.SetRow(MosaicPanel, 1); stage.Children.Add(MosaicPanel);

        ResultsPanel = new Grid();
        Cards = new WrapPanel();
        CardScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Cards };
        CardScroll.ScrollChanged += OnCatalogScrolled;
        PersonalGallery = new ListBox { ItemTemplate = GalleryItemTemplate() };
        ResultsPanel.Children.Add(CardScroll); ResultsPanel.Children.Add(PersonalGallery);
        Grid.SetRow(ResultsPanel, 1); stage.Children.Add(ResultsPanel);

        Message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(Message, 2); stage.Children.Add(Message);
        layout.Children.Add(stage);

        var phone = new DockPanel();
        PhoneTitle = new TextBlock();
        DockPanel.SetDock(PhoneTitle, Dock.Top); phone.Children.Add(PhoneTitle);
        PhoneGlobalTools = new WorkspaceTools();
        DockPanel.SetDock(PhoneGlobalTools, Dock.Top); phone.Children.Add(PhoneGlobalTools);
        TextureBodyArea = new Grid();
        Controls = new StackPanel();
        TextureBodyArea.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Controls });
        phone.Children.Add(TextureBodyArea);
        PhonePanel = new Border { Child = phone };
        Grid.SetColumn(PhonePanel, 1); layout.Children.Add(PhonePanel);

        ModeTabs = new TabControl();
        ModeTabs.Items.Add(new TabItem { Header = UiText.Format("ModeTabManufacturers") });
        ModeTabs.Items.Add(new TabItem { Header = UiText.Format("ModeTabProducts") });
        ModeTabs.Items.Add(new TabItem { Header = UiText.Format("ModeTabRecent") });
        ModeTabs.SelectionChanged += ModeChanged;
        Controls.Children.Add(ModeTabs);

        RecentTools = new StackPanel();
        RecentTools.Children.Add(CommandButton("ImportLocalImage", ImportLocalImage));
        LibraryQuery = new TextBox();
        LibraryQuery.TextChanged += FilterLocalTextures;
        RecentTools.Children.Add(LibraryQuery);
        RecentHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RecentTools.Children.Add(RecentHint);
        Controls.Children.Add(RecentTools);

        ManufacturerTools = new StackPanel();
        OnlineCatalog = new StackPanel();
        KindButtons = new UniformGrid(); OnlineCatalog.Children.Add(KindButtons);
        MakerTitle = new TextBlock(); OnlineCatalog.Children.Add(MakerTitle);
        MakerCards = new UniformGrid(); OnlineCatalog.Children.Add(MakerCards);
        CategoryFilter = new ComboBox();
        CategoryFilter.SelectionChanged += ChangeCategory;
        OnlineCatalog.Children.Add(CategoryFilter);
        ManufacturerFilter = new ComboBox();
        ManufacturerFilter.SelectionChanged += ChangeManufacturer;
        OnlineCatalog.Children.Add(ManufacturerFilter);
        ManufacturerTools.Children.Add(OnlineCatalog);
        Controls.Children.Add(ManufacturerTools);

        ProductTools = new StackPanel();
        ProductTools.Children.Add(CommandButton("OpenFullCatalog", OpenFullCatalog));
        FilterChips = new StackPanel();
        FilterALabel = new TextBlock(); FilterChips.Children.Add(FilterALabel);
        FilterA = new ComboBox(); FilterA.SelectionChanged += CatalogFilterChanged; FilterChips.Children.Add(FilterA);
        FilterBLabel = new TextBlock(); FilterChips.Children.Add(FilterBLabel);
        FilterB = new ComboBox(); FilterB.SelectionChanged += CatalogFilterChanged; FilterChips.Children.Add(FilterB);
        FilterCLabel = new TextBlock(); FilterChips.Children.Add(FilterCLabel);
        FilterC = new ComboBox(); FilterC.SelectionChanged += CatalogFilterChanged; FilterChips.Children.Add(FilterC);
        ProductTools.Children.Add(FilterChips);
        ProductQuery = new TextBox();
        ProductQuery.TextChanged += ClearMatches;
        ProductTools.Children.Add(ProductQuery);
        ProductTools.Children.Add(CommandButton("FindProduct", FindProduct));
        ProductMatches = new ComboBox();
        ProductMatches.SelectionChanged += ChangeModel;
        ProductTools.Children.Add(ProductMatches);
        Controls.Children.Add(ProductTools);

        JointPanel = new StackPanel();
        JointWidth = new ComboBox();
        JointWidth.SelectionChanged += JointChanged;
        JointPanel.Children.Add(JointWidth);
        GroutLabel = new TextBlock(); JointPanel.Children.Add(GroutLabel);
        GroutChips = new WrapPanel(); JointPanel.Children.Add(GroutChips);
        Controls.Children.Add(JointPanel);

        var aiPanel = new StackPanel();
        Description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        aiPanel.Children.Add(Description);
        aiPanel.Children.Add(CommandButton("PickPhoto", PickPhoto));
        Remove = CommandButton("RemovePhoto", RemovePhoto);
        aiPanel.Children.Add(Remove);
        aiPanel.Children.Add(CommandButton("ImportPhoto", ImportPhoto));
        PhotoLabel = new TextBlock(); aiPanel.Children.Add(PhotoLabel);
        aiPanel.Children.Add(CommandButton("GenerateTexture", Generate));
        AiTools = new Expander { Header = UiText.Format("AiToolsHeader"), Content = aiPanel };
        Controls.Children.Add(AiTools);

        TextureAdjustments = new StackPanel();
        TextureName = new TextBlock(); TextureAdjustments.Children.Add(TextureName);
        Maker = new TextBox(); TextureAdjustments.Children.Add(Maker);
        Brand = new TextBox(); TextureAdjustments.Children.Add(Brand);
        ModelCode = new TextBox(); TextureAdjustments.Children.Add(ModelCode);
        MaterialName = new TextBox(); TextureAdjustments.Children.Add(MaterialName);
        W = new TextBox(); W.TextChanged += DimensionsChanged; TextureAdjustments.Children.Add(W);
        H = new TextBox(); H.TextChanged += DimensionsChanged; TextureAdjustments.Children.Add(H);
        ScaleValue = new TextBlock(); TextureAdjustments.Children.Add(ScaleValue);
        ScaleSlider = new Slider();
        ScaleSlider.ValueChanged += ScaleSliderChanged;
        TextureAdjustments.Children.Add(ScaleSlider);
        AngleChips = new UniformGrid(); TextureAdjustments.Children.Add(AngleChips);
        Angle = new ComboBox();
        foreach (var degrees in new[] { "0°", "90°", "180°", "270°" }) Angle.Items.Add(new ComboBoxItem { Content = degrees });
        Angle.SelectedIndex = 0;
        Angle.SelectionChanged += RotatePreview;
        TextureAdjustments.Children.Add(Angle);
        SaveToLibrary = CommandButton("SaveLocalTexture", SaveLocalTexture);
        TextureAdjustments.Children.Add(SaveToLibrary);
        TextureAdjustments.Children.Add(CommandButton("ConfirmAppliedFinishes", ConfirmAppliedFinishes));
        Controls.Children.Add(TextureAdjustments);

        TextureActions = new UniformGrid { Rows = 1 };
        DownloadProduct = CommandButton("ImportProduct", ImportProduct); TextureActions.Children.Add(DownloadProduct);
        SaveTile = CommandButton("SaveTile", Save); TextureActions.Children.Add(SaveTile);
        ApplyTile = CommandButton("ApplyTile", Apply); TextureActions.Children.Add(ApplyTile);
        Controls.Children.Add(TextureActions);
        Controls.Children.Add(CommandButton("ClearPromptFinishes", OnClearPromptFinishes));

        Content = layout;
    }

    /// <summary>
    /// Looks up the label by key and attaches the click handler.
    /// </summary>
    private static Button CommandButton(string textKey, RoutedEventHandler click)
    {
        var button = new Button { Content = UiText.Format(textKey) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Each gallery item becomes a Button wrapping an Image. The Loaded handler is attached to
    /// every generated image, so a thumbnail is filled in only when its item is realized, and a
    /// click opens that item.
    /// </summary>
    private DataTemplate GalleryItemTemplate()
    {
        var thumbnail = new FrameworkElementFactory(typeof(Image));
        thumbnail.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(LoadGalleryThumbnail));
        var open = new FrameworkElementFactory(typeof(Button));
        open.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OpenGalleryItem));
        open.AppendChild(thumbnail);
        return new DataTemplate { VisualTree = open };
    }

    private async void Generate(object sender, RoutedEventArgs e)
    {
        // Only one generation runs at a time; another click while a job is pending does nothing.
        if (pending != null) return;
        // The job is cancelled after five minutes; the source is disposed when the method returns,
        // after finally has cleared pending.
        using var job = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        pending = job;
        Busy(true);
        Message.Text = UiText.Format("StatusTextureCreating");
        try
        {
            // Empty fields are left out of the prompt: with Description "oak", an empty Maker and
            // Brand "B", the text is "oak", then the separator, then "B".
            var result = await GeminiImageClient.GenerateTextureAsync(
                key(),
                string.Join(UiText.Format("TextureLabelSeparator"), new[] { Description.Text, Maker.Text, Brand.Text, ModelCode.Text }.Where(s => s.Length > 0)),
                photo, job.Token);
            // Catches a timeout that fired just as the request completed, before the result is
            // used.
            job.Token.ThrowIfCancellationRequested();
            // The returned image is decoded and saved again as PNG, so the stored bytes are always
            // PNG.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Decode(result.Image)));
            using var png = new MemoryStream();
            encoder.Save(png);
            // Clearing current makes the next Persist create a new id instead of overwriting the
            // previously saved tile.
            current = null;
            ShowImage(png.ToArray());
            // Takes the first line of the trimmed description; if that is empty, the default name
            // is used.
            MaterialName.Text = Description.Text.Trim().Split('\n')[0];
            if (MaterialName.Text.Length == 0) MaterialName.Text = UiText.Format("DefaultMaterialName");
            Message.Text = UiText.Format("StatusTextureSuccess");
        }
        catch (Exception error) { Message.Text = error is OperationCanceledException ? UiText.Format("StatusCancelled") : error.Message; }
        finally { pending = null; Busy(false); }
    }

    /// <summary>
    /// Shows only texture records: the file must be named after a 32-digit "N" Guid id, its image
    /// file must exist and PaintHex must be null. The PaintHex check matters because paint keys are
    /// also 32 hex digits and would pass the Guid parse. Files that cannot be read or parsed are
    /// skipped without a message.
    /// </summary>
    private void LoadRecentTiles()
    {
        var entries = new List<GalleryEntry>();
        if (Directory.Exists(folder))
            foreach (var file in new DirectoryInfo(folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
                try
                {
                    var tile = JsonSerializer.Deserialize<Tile>(File.ReadAllText(file.FullName));
                    if (tile != null && tile.PaintHex == null && Guid.TryParseExact(tile.Id, "N", out _) &&
                        file.Name == tile.Id + ".json" && File.Exists(ImagePath(tile.Id)))
                        entries.Add(new GalleryEntry(new LocalTexture(tile.Name, tile.Maker, tile.Brand, tile.Model, tile.Width, tile.Height, tile.Rotation), tile.Id, null));
                }
                catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        // Library entries come after the folder entries and have a null id; if the library fails,
        // its error is shown and the folder entries are still displayed.
        try { if (localLibrary != null) entries.AddRange(localLibrary.List().Select(entry => new GalleryEntry(entry.Texture, null, entry))); }
        catch (Exception error) { Message.Text = error.Message; }
        galleryEntries = entries; ShowGallery();
    }

    /// <summary>
    /// Accepts a decimal comma: "12,5" gives 12.5. Rejects text that does not parse, infinite
    /// values, values of zero or less and values above 100000; "1,234.5" fails because the comma
    /// becomes a second point.
    /// </summary>
    private static double Cm(string text)
    {
        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !RuntimeCompatibility.IsFinite(value) || value <= 0 || value > 100000) throw new ArgumentException(UiText.Format("ValidationPositiveDimension"));
        return value;
    }
    private Tile Persist()
    {
        // Needs an image and a non-blank material name.
        if (image == null || string.IsNullOrWhiteSpace(MaterialName.Text)) throw new ArgumentException(UiText.Format("ValidationSaveNeedsTexture"));
        // Reusing current makes repeated saves overwrite one record. W and H are checked by Cm
        // here, before any file is written. Rotation is SelectedIndex × 90, so index 2 gives 180.
        var id = current ?? Guid.NewGuid().ToString("N"); var tile = new Tile(id, MaterialName.Text.Trim(), Maker.Text.Trim(), Brand.Text.Trim(),
            ModelCode.Text.Trim(), Cm(W.Text), Cm(H.Text), Angle.SelectedIndex * 90, null);
        Directory.CreateDirectory(folder);
        // An id's image is written only once; later saves for that id keep the first image.
        if (!File.Exists(ImagePath(id))) File.WriteAllBytes(ImagePath(id), image);
        var target = Path.Combine(folder, id + ".json");
        // The JSON goes to a uniquely named temporary file, which ReplaceFile then moves over the
        // target.
        var temporary = target + ".tmp-" + Guid.NewGuid() + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(tile));
        RuntimeCompatibility.ReplaceFile(temporary, target);
        // current is set only after both files are written.
        current = id; return tile;
    }
    private void Save(object sender, RoutedEventArgs e)
    {
        // When a catalogue floor is selected, saving becomes a product import.
        if (SelectedCatalogFloor) { ImportProduct(sender, e); return; }
        // The gallery is reloaded only while the third tab (Recent) is shown.
        try { Persist(); if (ModeTabs.SelectedIndex == 2) LoadRecentTiles(); Message.Text = UiText.Format("StatusSaved"); }
        catch (Exception error) { Message.Text = error.Message; }
    }
    private async void Apply(object sender, RoutedEventArgs e)
    {
        // A catalogue floor without a ready texture is refused before anything is written.
        if (SelectedCatalogFloor && !FloorReady) { Message.Text = UiText.Format("StatusFloorNeedsTexture"); return; }
        // Validation errors from Persist and painting errors both end up in Message.
        try { await PaintTile(Persist()); } catch (Exception error) { Message.Text = error.Message; }
    }
    private void PaintCoral(object sender, RoutedEventArgs e) => OpenPaintCatalog(UiText.Format("PaintBrandDefault"));
    private async void OpenPaintCatalog(string paintBrand)
    {
        try
        {
            // The dialog gets the root, the project's prompt file path and the starting brand.
            var dialog = new PaintCatalogWindow(root, Path.Combine(GeminiProjectStore.Folder(root, projectKey), GeminiProjectStore.PromptFileName), paintBrand) { Owner = Window.GetWindow(this) };
            Appearance.Attach(dialog);
            // Copies this control's Button style so the dialog's buttons look the same.
            dialog.Resources[typeof(Button)] = FindResource(typeof(Button));
            // Returns quietly if the dialog is cancelled or no colour is chosen.
            if (dialog.ShowDialog() != true || dialog.SelectedColor is not { } color) return;
            color.Validate();
            // The key is the first 16 bytes of SHA-256 over "brand:code:hex", written as 32
            // lowercase hex digits, so choosing the same colour again rewrites the same record.
            var key = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(Encoding.UTF8.GetBytes($"{color.Brand}:{color.Code}:{color.Hex}")).Take(16).ToArray()).ToLowerInvariant();
            // Paint tiles use a 1 × 1 size, no rotation, and set PaintHex, which keeps them out of
            // the recent gallery.
            var tile = new Tile(key, $"{color.Brand} {color.Name}", color.Brand, UiText.Format("PaintKindName"), $"{color.Codes} · {color.Hex}", 1, 1, 0, color.Hex);
            Directory.CreateDirectory(folder); var target = Path.Combine(folder, key + ".json"); var temporary = target + ".tmp-" + Guid.NewGuid() + ".new";
            File.WriteAllText(temporary, JsonSerializer.Serialize(tile));
            RuntimeCompatibility.ReplaceFile(temporary, target);
            await PaintTile(tile);
        }
        catch (Exception error) { Message.Text = error.Message; }
    }

    private async Task PaintTile(Tile tile)
    {
        // Without a painter nothing is painted; only a status message is shown.
        if (painter == null) { Message.Text = UiText.Format("StatusPaintView"); return; }
        var window = Window.GetWindow(this); bool hidden = false;
        try
        {
            Busy(true); Message.Text = UiText.Format("StatusPainting");
            // The painter calls back to hide the window; hidden records that it did, so the window
            // is shown again in finally.
            var result = await painter.Paint(projectKey, tile, ImagePath(tile.Id), () => { window.Hide(); hidden = true; });
            // The painting may have taken minutes; show no result once the workspace has been closed.
            if (!closed)
            {
                var promptStatus = await UpdatePromptMaterials();
                // The paint result and the prompt update status are joined with the label
                // separator.
                Message.Text = result + UiText.Format("TextureLabelSeparator") + promptStatus;
            }
        }
        catch (Exception error) { Message.Text = error is OperationCanceledException ? UiText.Format("StatusPaintCancelled") : error.Message; }
        finally { if (!closed && hidden) { window.Show(); window.Activate(); } Busy(false); }
    }

    /// <summary>
    /// Unlike Cm, these overloads do no range checks and throw on text that does not parse; "2,5"
    /// gives 2.5.
    /// </summary>
    internal static double ParseNumber(Group group) => double.Parse(group.Value.Replace(',', '.'), CultureInfo.InvariantCulture);

    internal static double ParseNumber(string value) => double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);

    private sealed partial record CatalogItem(string Category, string Manufacturer, string Name, string Code, string Page, string Image,
        string Thumb, string Format, string Finish, string Style, string Line, double WidthCm, double HeightCm);
}
