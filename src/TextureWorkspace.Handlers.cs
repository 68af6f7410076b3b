/*
 * Handlers of the panel's controls: the mode tabs, the category, manufacturer and product boxes,
 * the product search, the joint, the reference photo, the size and angle fields, and the product
 * import, which either composes a catalogue floor from its pieces (saved as a tile right away) or
 * downloads the product image and sizes it from the catalogue.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class TextureWorkspace
{
    /// <summary>Tab 0 shows the manufacturers, tab 1 the product search, tab 2 the personal gallery.</summary>
    void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == ModeTabs) ShowMode();
    }

    void ShowMode()
    {
        int tab = ModeTabs.SelectedIndex;
        RecentTools.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        ManufacturerTools.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProductTools.Visibility = tab == 1 || (tab == 0 && currentKind.Category != null) ? Visibility.Visible : Visibility.Collapsed;
        JointPanel.Visibility = tab != 2 && currentKind.Category != null ? Visibility.Visible : Visibility.Collapsed;
        if (tab == 2) LoadRecentTiles();
        else
        {
            DisplayCatalog(cardResults.Length > 0 && image is null);
            if (tab == 0) RefreshMakerCards();
        }
        UpdateTextureActions();
    }

    /// <summary>Lists the makers of the category, those of MakerOrder first, then the others by name.</summary>
    void ChangeCategory(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryFilter.SelectedItem is not string category) return;
        var makers = Library.Where(x => x.Category == category).Select(x => x.Manufacturer).Distinct()
            .OrderBy(m => Array.IndexOf(MakerOrder, m) is var i && i >= 0 ? i : int.MaxValue)
            .ThenBy(m => m, StringComparer.CurrentCulture).ToList();
        ManufacturerFilter.ItemsSource = makers;
        ManufacturerFilter.SelectedIndex = makers.Count > 0 ? 0 : -1;
        RefreshMakerCards();
    }

    void ChangeManufacturer(object sender, SelectionChangedEventArgs e)
    {
        ResetCards();
        ProductMatches.ItemsSource = null;
        FillFilters(CatalogSource);
        RefreshMakerCards();
    }

    void ClearMatches(object sender, TextChangedEventArgs e)
    {
        if (ProductMatches is not null) ProductMatches.ItemsSource = null;
    }

    /// <summary>
    /// Shows the manufacturer's products that pass the filters and the query as cards. Portinari's
    /// own list is read on its first search; a failure to read it is shown and ends the search.
    /// </summary>
    async void FindProduct(object sender, RoutedEventArgs e)
    {
        if (ManufacturerFilter.SelectedItem is not string maker) { Message.Text = "Escolha um fabricante."; return; }
        if (maker == "Portinari" && currentPortinari == null)
        {
            try { currentPortinari = await ReadPortinari(CancellationToken.None); FillFilters(CatalogSource); }
            catch (Exception error) { Message.Text = error.Message; return; }
            if (ManufacturerFilter.SelectedItem as string != maker) return;
        }
        ShowMatches("Nenhum produto encontrado.");
    }

    /// <summary>
    /// Lists the catalogue items that pass the filters and the query, selects the first, draws
    /// them as cards and says what to do next, or shows <paramref name="none"/> when nothing matches.
    /// </summary>
    void ShowMatches(string none)
    {
        var matches = Matching(CatalogSource);
        ProductMatches.ItemsSource = matches;
        ProductMatches.SelectedIndex = matches.Length > 0 ? 0 : -1;
        cardResults = matches;
        DisplayCatalog(true);
        DrawCards();
        UpdateFilterChips();
        Message.Text = matches.Length == 0 ? none : "Clique no produto desejado.";
    }

    /// <summary>Fills the texture fields from the chosen product.</summary>
    void ChangeModel(object sender, SelectionChangedEventArgs e)
    {
        if (ProductMatches.SelectedItem is CatalogItem item)
        {
            Maker.Text = item.Manufacturer;
            Brand.Text = item.Line;
            ModelCode.Text = item.Code;
            MaterialName.Text = item.Name;
            if (item.WidthCm > 0 && item.HeightCm > 0) { W.Text = item.WidthCm.ToString(); H.Text = item.HeightCm.ToString(); }
        }
        UpdateTextureActions();
    }

    void JointChanged(object sender, SelectionChangedEventArgs e) => UpdateTextureActions();

    /// <summary>The reference photo goes with the description to the texture generation.</summary>
    void PickPhoto(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "Fotos (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            photo = File.ReadAllBytes(dialog.FileName);
            PhotoLabel.Text = Path.GetFileName(dialog.FileName);
        }
        catch (Exception error) { Message.Text = error.Message; }
    }

    void RemovePhoto(object sender, RoutedEventArgs e)
    {
        photo = null;
        PhotoLabel.Text = "";
    }

    /// <summary>Takes a photo as the texture itself, without generation.</summary>
    void ImportPhoto(object sender, RoutedEventArgs e) => ImportLocalImage(sender, e);

    void DimensionsChanged(object sender, TextChangedEventArgs e)
    {
        SyncScaleSlider();
        UpdateAngleChips();
        UpdatePreview();
    }

    void RotatePreview(object sender, SelectionChangedEventArgs e)
    {
        UpdateAngleChips();
        UpdatePreview();
    }

    async void ImportProduct(object sender, RoutedEventArgs e)
    {
        if (ProductMatches.SelectedItem is not CatalogItem item) { Message.Text = "Escolha um produto do catálogo."; return; }
        if (pending != null) return;
        using var job = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        pending = job;
        Busy(true);
        Message.Text = "Baixando " + item.Label + "...";
        try
        {
            int gap = Joint;
            current = null;
            Maker.Text = item.Manufacturer;
            Brand.Text = item.Line;
            ModelCode.Text = item.Code;
            if (FloorGallery(item))
            {
                FloorResult floor = await BuildFloor(item, gap, currentGrout.Color, job.Token);
                MaterialName.Text = $"{item.Name} - secao {floor.Cols}x{floor.Rows}";
                W.Text = floor.WidthCm.ToString("0.#");
                H.Text = floor.HeightCm.ToString("0.#");
                Angle.SelectedIndex = 0;
                ShowImage(floor.Png);
                pieceGrid = (floor.Cols, floor.Rows);
                savedProduct = item;
                savedJoint = gap;
                savedFloor = Persist();
                Message.Text = floor.Label;
            }
            else
            {
                string? source = item.Image ?? item.Thumb ?? FoundThumbs.GetValueOrDefault(item.Page);
                if (string.IsNullOrEmpty(source)) throw new IOException("Produto sem imagem no catálogo.");
                byte[] bytes = await CatalogHttp.GetByteArrayAsync(new Uri(new Uri(item.Page), source), job.Token);
                job.Token.ThrowIfCancellationRequested();
                BitmapSource frame = Decode(bytes);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using var png = new MemoryStream();
                encoder.Save(png);
                var (width, height) = SampleSize(item, frame.PixelWidth, frame.PixelHeight);
                MaterialName.Text = item.Name;
                W.Text = width.ToString();
                H.Text = height.ToString();
                Angle.SelectedIndex = 0;
                ShowImage(png.ToArray());
                Message.Text = item.Label;
            }
        }
        catch (Exception error) { Message.Text = error is OperationCanceledException ? UiText.Format("StatusCancelled") : error.Message; }
        finally { pending = null; Busy(false); }
    }
}
