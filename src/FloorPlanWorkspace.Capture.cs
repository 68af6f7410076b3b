/*
 * Holds the panel's shared state and controls, maps a project to its folder on disk, and brings a
 * drawing in. SwitchProject clears every field, then reloads from that folder the capture, its
 * companion images and texts, the planning sheet and the last opened version. CaptureAsync asks
 * the host's bridge for a fresh capture, trims every image to the same ink bounds, pads them to a
 * render format and writes them back. capture, result and the companion fields are the state the
 * other parts read. cancellation also marks the one request in flight, so each long operation
 * checks it before starting, and ContentBounds, Crop, Decode and PadToFormat are the pixel helpers
 * used here and by later edits.
 */
using System.IO;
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
    /// Every file lives in this subfolder of the project's store folder; versions are the
    /// plan_*.png files there, each with an optional same-named .txt note and .json names file.
    /// </summary>
    private const string FolderName = "plan";
    private const string CaptureName = "capture.png";
    private const string WallMaskName = "walls.png";
    private const string MaterialMapName = "materials.png";
    private const string OpeningMaskName = "openings.png";
    private const string LegendName = "legend.txt";
    private const string FactsName = "facts.txt";
    /// <summary>
    /// NamesName is the file holding the planning sheet's text, as SwitchProject, AnalyzeAsync and
    /// the sheet's LostFocus handler use it.
    /// </summary>
    private const string NamesName = "sheet.txt";
    /// <summary>
    /// current.txt holds the file name of the version last opened or saved, so the next load
    /// returns to it.
    /// </summary>
    private const string CurrentName = "current.txt";
    /// <summary>
    /// Prefix and pattern must agree, since versions are written with the prefix and found again
    /// only through the pattern.
    /// </summary>
    private const string VersionPrefix = "plan_";
    private const string VersionPattern = "plan_*.png";
    private const string PlanExtension = ".png";

    private IFloorPlanHost? host;
    /// <summary>
    /// capture is the trimmed and padded PNG; result is the PNG currently shown as the plan, the
    /// image that checks, fixes and adjustments work on.
    /// </summary>
    private byte[]? capture;
    private byte[]? result;
    /// <summary>
    /// resultPath is the version file result came from, and it also decides where the room names
    /// json is read and written.
    /// </summary>
    private string? resultPath;
    private bool showingResult;
    private bool comparing;
    /// <summary>
    /// Fraction of the stage width that shows the capture in compare mode, kept between 0 and 1 by
    /// MoveSplit.
    /// </summary>
    private double split = 0.5;
    /// <summary>
    /// Non-null exactly while a request runs; buttons, OpenVersion and every operation test it to
    /// refuse a second one.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Names of the shown version, positioned in image pixels because the stage is sized to the
    /// image.
    /// </summary>
    private readonly List<RoomLabel> labels = [];
    /// <summary>
    /// Companion images aligned pixel for pixel with capture; null when the capture had none or
    /// they did not match its size.
    /// </summary>
    private byte[]? wallMask, openingMask, materialMap;
    private string legend = Loc.None, modelFacts = Loc.None;
    private List<PlanIssue> issues = [];
    /// <summary>
    /// Fill is exact here because the stage always takes the image's own pixel size.
    /// </summary>
    private readonly Image picture = new() { Stretch = Stretch.Fill };
    private readonly Canvas labelLayer = new() { Background = Brushes.Transparent };
    private readonly Image beforeImage = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    /// <summary>
    /// A transparent background, not a null one, lets the canvas receive clicks across its whole
    /// area.
    /// </summary>
    private readonly Canvas compareLayer = new() { Background = Brushes.Transparent, Cursor = Cursors.SizeWE };
    private readonly Rectangle divider = new()
    {
        Fill = Brushes.White,
        IsHitTestVisible = false,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7 }
    };
    private readonly Grid stage = new();
    private readonly Viewbox fit = new() { Stretch = Stretch.Uniform, Margin = new Thickness(18, 0, 18, 18) };
    /// <summary>
    /// Zoom and pan matrix; M11 is the current scale, which ZoomBy keeps between 1 and 16.
    /// </summary>
    private readonly MatrixTransform zoom = new();
    private readonly TextBlock zoomText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), MinWidth = 44, FontSize = 12 };
    /// <summary>
    /// Last mouse position while panning, null otherwise.
    /// </summary>
    private Point? panFrom;

    private readonly TextBlock placeholder = new()
    {
        Text = Loc.Choose(Loc.En,
            "No image yet. Capture the view to get started.",
            "Ainda sem imagem. Capture a vista para começar."),
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 15,
        Margin = new Thickness(40)
    };

    private readonly ToggleButton viewCapture = new() { Content = Loc.Choose(Loc.En, "Capture", "Captura"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0) };
    private readonly ToggleButton viewResult = new() { Content = Loc.Choose(Loc.En, "Plan", "Planta"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0) };
    private readonly ToggleButton viewCompare = new() { Content = Loc.Choose(Loc.En, "Compare", "Comparar"), Padding = new Thickness(12, 6, 12, 6), ToolTip = Loc.Choose(Loc.En, "Slide to compare the techy screenshot with the plan", "Deslize para comparar o screenshot técnico com a planta") };

    private readonly Button captureButton = new() { ToolTip = Loc.Choose(Loc.En, "Reads the dark linework off the active Revit drawing view — walls, openings, text and symbols as real vectors — and renders it on white.\nUsed toolbar captures are remembered per project, and the tab opens with the last one already here:\nclose it, capture the room you're standing in (it saves to that room's folder), and this panel\nfolds and restyles that same room — no CAD, no uploads.", "Lê os traços escuros da vista ativa do Revit — paredes, vãos, textos e símbolos como vetores\nreais — renderizados em fundo branco.\nCapturas da barra ficam guardadas por pasta do projeto, e a aba abre com a última e única nessa\npasta: fecha, captura a sala onde você está (cai na pasta dessa sala) e este painel dobra e\nrestaura essa mesma sala — sem CAD e sem upload.") };
    private readonly ToggleButton useApproved = new() { Content = Loc.Choose(Loc.En, "☑ Area rule", "☑ Regra da área"), IsChecked = true, ToolTip = Loc.Choose(Loc.En,
        "Bright highlights in the MaterialMap picture are read as area limits (as described in \"Extra instructions\"): rooms inside, outside colored apart.\nTurn off to leave the colors untouched: the model still draws every wall (they exist on the drawing), but rooms follow only the drawing's own lines — the photo shows where the furniture is, but it does not get to divide the rooms.",
        "Marcações claras na imagem de materiais são lidas como regra da área (ver 'Instruções extras'):\nambientes dentro, o lado de fora de outra cor.\nDesmarque para manter as cores inalteradas: o modelo ainda desenha todas as paredes (elas existem no\ndesenho), mas os ambientes seguem apenas as linhas do próprio desenho — a imagem mostra onde está o\nmobiliário, mas não ganha o direito de dividir os ambientes.") };
    private readonly TextBox extra = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 76,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Margin = new Thickness(0, 4, 0, 10)
    };
    private readonly Button generateButton = new() { Content = Loc.Choose(Loc.En, "Create plan", "Criar planta"), Margin = new Thickness(0, 0, 0, 8) };
    private readonly Button analyzeButton = new() { Content = Loc.Choose(Loc.En, "Analyze plan", "Analisar a planta"), Margin = new Thickness(0, 0, 0, 6), ToolTip = Loc.Choose(Loc.En, "Writes the planning sheet — the app's working notes — from the capture without rendering:\nwhat is a wall, what is a room and what is furniture, the limits of each room with walls in common,\nand where the professional texts belong. Read and edit it before generating.", "Gera a planilha do planejamento — as notas de trabalho do app — a partir da captura, sem render:\no que é parede, ambiente e mobiliário, os limites de cada ambiente com paredes em comum e onde\nficam os textos do profissional. Leia e ajuste antes de gerar.") };
    private readonly TextBox sheet = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 210,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Margin = new Thickness(0, 4, 0, 10),
        FontSize = 12
    };

    private readonly TextBlock captureInfo = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Opacity = 0.8,
        Margin = new Thickness(0, 0, 0, 10)
    };
    // On by default: the first thing anyone checks about a generated plan is whether
    // the walls kept their places.
    private readonly ToggleButton autoCheck = new() { Content = Loc.Choose(Loc.En, "☑ Check walls on generate", "☑ Conferir as paredes ao gerar"), IsChecked = true, ToolTip = Loc.Choose(Loc.En,
        "After the plan is generated, the drawing and the render show up separately to identify each wall.\nMissing walls go back to the drawing; walls in the wrong place are fixed and the drawing goes around the edit again.",
        "Depois de gerar a planta, o desenho e a planta aparecem separados para identificar cada parede.\nParedes que faltam voltam para o desenho; paredes no lugar errado são corrigidas e o desenho\nvolta a circular pela edição.") };
    private readonly Button checkButton = new() { Content = Loc.Choose(Loc.En, "Check plan", "Conferir a planta"), Margin = new Thickness(0, 0, 0, 6) };

    // The fix step only exists when the verifier answered in registrable terms; the
    // box is what tells the two kinds of problem apart.
    private readonly Button fixAllButton = new() { Content = Loc.Choose(Loc.En, "Add all missing walls", "Adicionar todas as paredes que faltam"), Margin = new Thickness(0, 0, 0, 6) };
    private readonly StackPanel issuePanel = new() { Margin = new Thickness(0, 0, 0, 14) };
    private readonly TextBox adjustText = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 58,
        Margin = new Thickness(0, 4, 0, 6)
    };
    private readonly Button adjustButton = new() { Content = Loc.Choose(Loc.En, "Adjust selected area", "Ajustar a área selecionada"), Margin = new Thickness(0, 0, 0, 16) };
    private readonly ToggleButton namesMode = new() { Content = Loc.Choose(Loc.En, "🏷 Label rooms", "🏷 Nomear cômodos"), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 4) };
    private readonly Button saveButton = new() { Content = Loc.Choose(Loc.En, "Save image…", "Salvar imagem…"), Margin = new Thickness(0, 10, 0, 6) };
    private readonly Button folderButton = new() { Content = Loc.Choose(Loc.En, "Open folder", "Abrir pasta") };
    private readonly ComboBox versionBox = new() { Margin = new Thickness(0, 4, 0, 6), ToolTip = Loc.Choose(Loc.En, "Every render made for this drawing view stays in the project's folder. The capture itself stays behind \"Open folder\" and on the canvas's \"Capture\" tab.", "Cada planta feita fica na pasta do projeto. Faça quantas quiser — desfaça/refaça por aqui ou\ndentro do editor. A captura fica em \"Abrir pasta\" e na aba \"Captura\" do canvas.") };
    private readonly Button backButton = new() { Content = Loc.Choose(Loc.En, "◀ Previous", "◀ Anterior"), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0), ToolTip = Loc.Choose(Loc.En, "Step back through the versions, most recent first. The older drawing sides stay available in the 'Studio' tool — for any other room of this project too.", "Volta uma versão na pasta do desenho, da mais recente para a mais antiga. Os lados mais\nantigos ficam disponíveis na ferramenta 'Studio' (para os outros cômodos do projeto).") };
    private readonly Button restartButton = new() { Content = Loc.Choose(Loc.En, "↺ New capture", "↺ Nova captura"), Padding = new Thickness(10, 6, 10, 6), ToolTip = Loc.Choose(Loc.En, "Moves the capture and all versions of this drawing view to the Recycle Bin and leaves the app clean, as if you had never used it. Asks before doing it.", "Manda a captura e todas as versões desta vista para a Lixeira e deixa o app limpo, como se\nnunca tivesse sido usado. Confirma antes de apagar.") };
    private bool fillingVersions;
    /// <summary>
    /// checkedOnce marks that a check has run on the current result; a new capture or a new render
    /// clears it and a finished check sets it.
    /// </summary>
    private bool checkedOnce;
    private bool userCancelled;
    private readonly Button cancelButton = new()
    {
        Content = Loc.Choose(Loc.En, "Cancel request", "Cancelar pedido"),
        Padding = new Thickness(12, 6, 12, 6),
        Margin = new Thickness(0, 8, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        Visibility = Visibility.Collapsed,
        ToolTip = Loc.Choose(Loc.En, "Cancelling makes the request be ignored when it arrives, when you already have what you need.", "Cancelar faz o pedido ser ignorado quando chegar, quando você já tem o que precisa.")
    };

    private string section = Loc.None;
    /// <summary>
    /// Drawer id to its home tile and its card, filled in the constructor.
    /// </summary>
    private readonly Dictionary<string, (Button Header, FrameworkElement Body)> sections = [];
    private readonly Dictionary<string, string> sectionTitles = [];
    private readonly UniformGrid homeGrid = new() { Columns = 3, Margin = new Thickness(0, 14, 0, 4) };

    private readonly DockPanel drawerBar = new() { Margin = new Thickness(0, 12, 0, 4), Visibility = Visibility.Collapsed };

    private readonly TextBlock drawerTitle = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        FontFamily = new System.Windows.Media.FontFamily(Loc.FontSans),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
    };

    private readonly Button toolbarSave = new()
    {
        Content = Loc.Choose(Loc.En, "Save", "Salvar"),
        ToolTip = Loc.Choose(Loc.En, "Save the plan as an image", "Salvar a planta como imagem")
    };

    /// <summary>
    /// The four step buttons with their number and title text blocks and the number to show while
    /// unfinished.
    /// </summary>
    private readonly List<(Button Header, TextBlock State, TextBlock Sub, string Number)> steps = [];

    private readonly StepCard captureCard = new()
    {
        Number = Loc.NumCapture,
        Title = Loc.TitleCapture,
        Sub = Loc.Choose(Loc.En, "read the view", "ler a vista"),
        Key = Loc.SectionCapture,
    };

    private readonly StepCard generateCard = new()
    {
        Number = Loc.NumGenerate,
        Title = Loc.TitleGenerate,
        Sub = Loc.Choose(Loc.En, "pick what the plan must honour", "o que a planta tem que honrar"),
        Key = Loc.SectionGenerate,
    };

    private readonly StepCard finishCard = new()
    {
        Number = Loc.NumFinish,
        Title = Loc.TitleCheck,
        Sub = Loc.Choose(Loc.En, "compare and save", "comparar e guardar"),
        Key = Loc.SectionCheck,
    };

    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), FontSize = 12 };
    /// <summary>
    /// Project key taken from the last capture, used only while the host reports none.
    /// </summary>
    private string? captureKey;

    /// <summary>
    /// The host's own key wins whenever it is not blank; captureKey only fills in when the host has
    /// none.
    /// </summary>
    private string? ProjectKey => host is null
        ? null
        : string.IsNullOrWhiteSpace(host.CurrentProjectKey) ? captureKey : host.CurrentProjectKey;

    /// <summary>
    /// Null without a host, a store root or a project key; an IOException while resolving the store
    /// folder also counts as no folder, so callers simply skip disk work.
    /// </summary>
    private string? Folder
    {
        get
        {
            if (host is null || string.IsNullOrWhiteSpace(host.StoreRoot) || string.IsNullOrWhiteSpace(ProjectKey))
                return null;
            try
            {
                return Path.Combine(GeminiProjectStore.Folder(host.StoreRoot, ProjectKey), FolderName);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Loading starts from a fully reset panel, so nothing of the previous project survives even
    /// when the new folder is missing or partly unreadable. A reload of the same project keeps
    /// captureKey, which a host without a key of its own needs to find the folder again.
    /// </summary>
    internal void SwitchProject(bool keepCaptureKey = false)
    {
        if (!keepCaptureKey)
            captureKey = null;
        capture = null;
        result = null;
        resultPath = null;
        labels.Clear();
        ResetZoom();
        wallMask = materialMap = openingMask = null;
        legend = modelFacts = Loc.None;
        sheet.Text = Loc.None;
        issues = [];
        DrawIssues();

        try
        {
            if (Folder is { } folder && Directory.Exists(folder))
            {
                // Missing files read as null or Loc.None, so a folder holding only some of the
                // files loads what it has.
                byte[]? ReadBytes(string name) =>
                    File.Exists(Path.Combine(folder, name)) ? File.ReadAllBytes(Path.Combine(folder, name)) : null;
                string ReadText(string name) =>
                    File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : Loc.None;

                string capturePath = Path.Combine(folder, CaptureName);
                if (File.Exists(capturePath))
                    capture = File.ReadAllBytes(capturePath);
                wallMask = ReadBytes(WallMaskName);
                materialMap = ReadBytes(MaterialMapName);
                openingMask = ReadBytes(OpeningMaskName);
                legend = ReadText(LegendName);
                modelFacts = ReadText(FactsName);
                sheet.Text = ReadText(NamesName);
                DescribeCapture();

                // The last version opened wins; otherwise the newest one on disk.
                string pointer = Path.Combine(folder, CurrentName);
                // Only the file-name part of the pointer is used, joined to this folder. It must
                // end in .png and exist; otherwise the newest plan_*.png by ordinal name less its
                // extension is taken, which for these fixed-width timestamp names is the latest one written.
                string? remembered = File.Exists(pointer)
                    ? Path.Combine(folder, Path.GetFileName(File.ReadAllText(pointer).Trim()))
                    : null;
                string? latest = remembered != null && remembered.EndsWith(PlanExtension, StringComparison.OrdinalIgnoreCase) && File.Exists(remembered)
                    ? remembered
                    : Directory.GetFiles(folder, VersionPattern).OrderByDescending(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal).FirstOrDefault();
                if (latest != null)
                {
                    result = File.ReadAllBytes(latest);
                    resultPath = latest;
                    // The names belong to that version and are read from its .json beside it.
                    LoadLabels();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not load the saved plan: {ex.Message}", $"Não foi possível abrir a planta salva: {ex.Message}");
        }

        DescribeCapture();
        RefreshVersions();
        // Opens on the plan when one was found, otherwise on the capture or the placeholder.
        Show(humanized: result != null);
    }

    /// <summary>
    /// The bridge exists only when the host runs inside Revit; otherwise the capture step just
    /// explains that.
    /// </summary>
    private async Task CaptureAsync()
    {
        IPlanCaptureBridge? bridge = host?.PlanBridge;
        if (bridge is null)
        {
            status.Text = Loc.Choose(Loc.En, "Open this tool from Revit to capture a view.", "Abra esta ferramenta pelo Revit para capturar uma vista.");
            return;
        }
        // No capture while another request runs, so the files it rewrites cannot change under that
        // request.
        if (cancellation is not null)
            return;

        captureButton.IsEnabled = false;
        status.Text = Loc.Choose(Loc.En, "Capturing the active view…", "Capturando a vista ativa…");
        try
        {
            PlanCapture taken = await bridge.CapturePlanAsync();
            // When the host has a project, a capture from a different project is refused, since
            // its files would land in the wrong folder.
            if (!string.IsNullOrEmpty(host!.CurrentProjectKey) && taken.ProjectKey != host.CurrentProjectKey)
                throw new InvalidOperationException(Loc.Choose(Loc.En,
                    "The active Revit view belongs to another project. Switch back to this project and capture again.",
                    "A vista ativa do Revit é de outro projeto. Volte para este projeto e capture de novo."));
            // A host without a project adopts the capture's key, which ProjectKey then uses to
            // find the folder.
            if (string.IsNullOrEmpty(host.CurrentProjectKey) && !string.IsNullOrEmpty(taken.ProjectKey))
                captureKey = taken.ProjectKey;

            // The supporting images only count when they line up pixel for pixel with
            // the drawing; all of them get the same trim and padding.
            BitmapSource source = Decode(taken.Image);
            // Null means there is nothing to trim, and the images keep their full size.
            Int32Rect? trim = ContentBounds(source);

            // Compared against the untrimmed capture, because the crop rectangle was measured on
            // it; a companion of another size would be misaligned and is dropped.
            bool Matches(byte[]? extraImage)
            {
                if (extraImage is null)
                    return false;
                BitmapSource image = Decode(extraImage);
                return image.PixelWidth == source.PixelWidth && image.PixelHeight == source.PixelHeight;
            }

            // Crop, then pad. Images of equal size get the same crop and therefore the same
            // padding, which keeps the companions aligned with the capture.
            byte[] Fit(byte[] bytes) => PadToFormat(trim is { } area ? Crop(bytes, area) : bytes).Png;

            capture = Fit(taken.Image);
            wallMask = Matches(taken.WallMask) ? Fit(taken.WallMask!) : null;
            openingMask = Matches(taken.OpeningMask) ? Fit(taken.OpeningMask!) : null;
            // A material map counts only with a non-blank legend, and the legend is dropped with
            // it.
            materialMap = Matches(taken.MaterialMap) && taken.MapLegend.Trim().Length > 0 ? Fit(taken.MaterialMap!) : null;
            legend = materialMap is null ? Loc.None : taken.MapLegend.Trim();
            modelFacts = taken.ModelFacts.Trim();
            // The sheet and issues described the old capture, so both are cleared.
            sheet.Text = Loc.None;
            issues = [];
            DrawIssues();

            if (Folder is { } folder)
            {
                // Writes a companion file, or deletes the stale one when this capture has none, so
                // the folder never mixes images from two captures.
                void Store(string name, byte[]? bytes)
                {
                    string path = Path.Combine(folder, name);
                    if (bytes != null)
                        File.WriteAllBytes(path, bytes);
                    else if (File.Exists(path))
                        File.Delete(path);
                }

                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, CaptureName), capture);
                Store(WallMaskName, wallMask);
                Store(MaterialMapName, materialMap);
                Store(OpeningMaskName, openingMask);
                File.WriteAllText(Path.Combine(folder, LegendName), legend);
                File.WriteAllText(Path.Combine(folder, FactsName), modelFacts);
                // The sheet file is emptied alongside, matching the cleared sheet box.
                File.WriteAllText(Path.Combine(folder, NamesName), Loc.None);
            }

            DescribeCapture();
            status.Text = Folder is null
                ? Loc.Choose(Loc.En, $"Captured “{taken.ViewName}”. Not saved: the project has no folder yet.", $"Capturada “{taken.ViewName}”. Não salva: o projeto ainda não tem pasta.")
                : Loc.Choose(Loc.En, $"Captured “{taken.ViewName}” and saved in the project's folder.", $"Capturada “{taken.ViewName}” e salva na pasta do projeto.");
            // A new capture restarts the check step and opens the generate card as the next thing
            // to do.
            checkedOnce = false;
            ShowSection(SectionGenerate);
            Show(humanized: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or TimeoutException or OperationCanceledException)
        {
            status.Text = ex.Message;
        }
        finally
        {
            // Re-enabled here as well as by UpdateState, since this step never sets cancellation.
            captureButton.IsEnabled = true;
            UpdateState();
        }
    }

    /// <summary>
    /// The box around the dark ink on the white sheet, with a margin; null when there
    /// is no ink or the crop would keep nearly the whole image anyway.
    /// </summary>
    private static Int32Rect? ContentBounds(BitmapSource image)
    {
        // Converted to Bgra32 so every pixel is four bytes in a known order, whatever format the
        // PNG came in.
        FormatConvertedBitmap pixels = new(image, PixelFormats.Bgra32, null, 0);
        int width = pixels.PixelWidth, height = pixels.PixelHeight;
        int stride = width * 4;
        byte[] data = new byte[stride * height];
        pixels.CopyPixels(data, stride, 0);

        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int i = row + x * 4;
                // Ink is any pixel that is not nearly transparent (alpha 40 or more) and whose
                // darkest channel is under 232, so near-white background and faint anti-aliasing
                // are left out.
                if (data[i + 3] >= 40 && Math.Min(data[i], Math.Min(data[i + 1], data[i + 2])) < 232)
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }
        }
        // No ink at all: keep the image whole.
        if (right < 0)
            return null;

        // The margin is 3% of the longer ink extent, at least 24 pixels. Example: ink from x 100
        // to 1100 and y 200 to 900 gives max(1000, 700) × 0.03 = 30, so the box becomes 70–1130 by
        // 170–930 after clamping to the image.
        int margin = Math.Max(24, (int)(Math.Max(right - left, bottom - top) * 0.03));
        left = Math.Max(0, left - margin);
        top = Math.Max(0, top - margin);
        right = Math.Min(width - 1, right + margin);
        bottom = Math.Min(height - 1, bottom + margin);

        Int32Rect bounds = new(left, top, right - left + 1, bottom - top + 1);
        // If the box keeps more than 92% of the area the crop is not worth it and null is
        // returned. In the example above, 1061 × 761 on a 2000 × 1500 image is about 27%, so the
        // crop stands.
        return (double)bounds.Width * bounds.Height > 0.92 * width * height ? null : bounds;
    }

    private static byte[] Crop(byte[] png, Int32Rect area)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(new CroppedBitmap(Decode(png), area)));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// OnLoad reads all pixels before the stream is disposed, and Freeze makes the frame immutable
    /// and usable from any thread.
    /// </summary>
    private static BitmapSource Decode(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Pads the image with white, centred, to the nearest render format the image
    /// model accepts, and returns that format's aspect ratio with it.
    /// </summary>
    private static (byte[] Png, string AspectRatio) PadToFormat(byte[] png)
    {
        // PadToFormat only adds white, so the drawing keeps its scale and stays centred.
        BitmapSource image = Decode(png);
        double ratio = (double)image.PixelWidth / image.PixelHeight;
        // Distance is measured as the log of the ratio between ratios, so being twice too wide
        // counts the same as being twice too tall. Only formats that carry an aspect ratio string
        // are considered.
        RenderFormat format = RenderFormats.All
            .Where(f => f.AspectRatio != null)
            .MinBy(f => Math.Abs(Math.Log((double)f.Width / f.Height / ratio)))!;

        double target = (double)format.Width / format.Height;
        int width = image.PixelWidth, height = image.PixelHeight;
        // Within 0.2% of the format the original bytes go back untouched; an already padded
        // capture takes this path.
        if (Math.Abs(target / ratio - 1) < 0.002)
            return (png, format.AspectRatio!);

        // The short side is extended. Example: a 1200 × 900 image (1.333) whose nearest format is
        // 16:9 (1.778) becomes round(900 × 1.778) = 1600 wide, with 200 white pixels on each side.
        if (target > ratio)
            width = (int)Math.Round(height * target);
        else
            height = (int)Math.Round(width / target);

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(image, new Rect((width - image.PixelWidth) / 2.0, (height - image.PixelHeight) / 2.0, image.PixelWidth, image.PixelHeight));
        }

        // At 96 dpi one device-independent unit is one pixel, so the bitmap has exactly the
        // computed size.
        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return (stream.ToArray(), format.AspectRatio!);
    }
}
