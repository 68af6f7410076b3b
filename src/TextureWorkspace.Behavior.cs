/*
 * Builds and drives the texture panel's interactive parts: manufacturer cards with cached logos,
 * filter chips mirroring the filter combo boxes, the scale slider and rotation chips, the personal
 * gallery, image import and the prompt-finish actions. BuildFilterChips creates one chip row per
 * combo and tags the row with that combo, so UpdateFilterChips can later restyle chips from the
 * combo selections alone. ScaleSliderChanged and SyncScaleSlider share the syncingScale flag so
 * that neither reacts to values the other writes. Gallery items, library images and imported files
 * all end in LoadTextureIntoEditor, which fills the editor fields that EditorTexture later reads
 * back for saving. Finish updates run through the SyncAppliedFinishes and ClearPromptFinishes
 * delegates, which are assigned from outside this class.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class TextureWorkspace
{
    Border MakerCard(string maker, string details, bool selected, Action click)
    {
        StackPanel content = new() { Margin = new Thickness(10, 8, 10, 8) };
        // When no logo file can be read, the maker name is drawn as bold text in the current
        // accent colour instead.
        BitmapSource? logo = LoadLogo(maker);
        if (logo is not null)
            content.Children.Add(new Image
            {
                Source = logo,
                Height = 34,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            });
        else
            content.Children.Add(new TextBlock
            {
                Text = maker,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(currentKind.Accent),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        TextBlock detailsText = new()
        {
            Text = details,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A resource reference, not a fixed brush, so the text follows a theme change while the
        // card is on screen.
        detailsText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        detailsText.Opacity = 0.8;
        content.Children.Add(detailsText);
        // MakeCard wires the click action; the tooltip keeps the full maker name readable when the
        // logo or name is trimmed.
        Border card = MakeCard(content, click);
        card.ToolTip = maker;
        Highlight(card, selected, currentKind.Accent);
        return card;
    }

    // Logo do fabricante na pasta de marcas, lido uma vez e guardado no cache
    // (inclusive a ausencia dele).
    static BitmapSource? LoadLogo(string maker)
    {
        // A miss is cached as null too, so a maker without a logo is looked up on disk once, and
        // every later call returns null straight from the cache.
        if (Logos.TryGetValue(maker, out BitmapSource? cached)) return cached;
        BitmapSource? logo = null;
        try
        {
            // Extensions are tried in this order and the first existing file wins, so maker.png
            // shadows maker.jpg.
            foreach (string extension in new[] { ".png", ".jpg", ".jpeg" })
            {
                string path = Path.Combine(BrandFolder, maker + extension);
                if (!File.Exists(path)) continue;
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding straight to 96 pixels high keeps memory small, since the card shows the
                // logo at only 34 units high.
                bitmap.DecodePixelHeight = 96;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                // Freezing makes the cached bitmap read-only, so one instance can be shared by
                // every card that shows this maker.
                bitmap.Freeze();
                logo = bitmap;
                break;
            }
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // An unreadable or unsupported file is treated like a missing one. It is cached as
            // null and the remaining extensions are not tried. Exceptions of other types
            // propagate, and nothing is cached for that maker.
            logo = null;
        }
        Logos[maker] = logo!;
        return logo;
    }

    // Chip clicavel do expansor de filtro ("+N mais", "ver todos").
    Border MakeChip(string text, Action click)
    {
        TextBlock label = new()
        {
            Text = text,
            FontSize = 12
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        Border chip = new()
        {
            Child = label,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 4, 10, 5),
            Margin = new Thickness(0, 0, 5, 5),
            Cursor = Cursors.Hand
        };
        // Resource references let the chip follow theme changes until MarkChip replaces them with
        // fixed accent brushes.
        chip.SetResourceReference(Border.BackgroundProperty, "Card");
        chip.SetResourceReference(Border.BorderBrushProperty, "Border");
        // Marking the event handled stops the click from bubbling on to a clickable parent such as
        // a card.
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return chip;
    }

    static void MarkChip(Border chip, bool on, Color accent)
    {
        // The cast assumes the chip was built by MakeChip, whose child is always a TextBlock.
        TextBlock label = (TextBlock)chip.Child!;
        if (on)
        {
            chip.Background = new SolidColorBrush(accent);
            chip.BorderBrush = new SolidColorBrush(accent);
            label.Foreground = Brushes.White;
            label.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Switching off restores the theme resource references that the fixed accent brushes
            // had replaced, so later theme changes apply again.
            chip.SetResourceReference(Border.BackgroundProperty, "Card");
            chip.SetResourceReference(Border.BorderBrushProperty, "Border");
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            label.FontWeight = FontWeights.Normal;
        }
    }

    // Chips de filtro a partir do catalogo atual: contagem por valor, os 12
    // mais frequentes + o valor escolhido, e "+N mais" para liberar a lista
    // inteira.
    void BuildFilterChips(List<CatalogItem> items)
    {
        if (FilterChips is null) return;
        FilterChips.Children.Clear();
        // Group i pairs FilterFields[i] with FilterControls[i]; only indexes present in both
        // arrays are used.
        for (int group = 0; group < FilterFields.Length && group < FilterControls.Length; group++)
        {
            ComboBox box = FilterControls[group].Box;
            // So grupos cujo combo ja carregou a lista do catalogo atual.
            if (box.Tag is not true || box.ItemsSource is not List<string> values) continue;
            var field = FilterFields[group];
            // Counts are case-insensitive, and a null field value is counted under the empty
            // string.
            var counts = items
                .GroupBy(i => field.Field(i) ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            List<string> all = values.Skip(1).ToList();
            bool expanded = expandedFilters.Contains(field.Label);
            // Trimming keeps the ChipLimit values with the most items. For example, with a limit
            // of 3 and counts A=1, B=5, C=3, D=4, E=2, the kept values are B, D and C.
            List<string> shown = all.Count <= ChipLimit || expanded
                ? all
                : all.OrderByDescending(v => counts.TryGetValue(v, out int c) ? c : 0)
                   .Take(ChipLimit).ToList();
            // O valor escolhido nunca fica de fora do corte.
            if (box.SelectedItem is string selected && selected != "Todos" && !shown.Contains(selected))
                shown.Add(selected);
            // After the selected value is added (with A selected, the kept list becomes B, D, C,
            // A), this step puts the chips back in combo order: A, B, C, D.
            if (all.Count > ChipLimit && !expanded)
                shown = all.Where(shown.Contains).ToList(); // mantem a ordem da lista inteira

            FilterChips.Children.Add(new TextBlock
            {
                Text = field.Label,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 4)
            });
            // The row's tag is its combo box, which is how UpdateFilterChips finds the selection
            // that each row reflects.
            WrapPanel wrap = new() { Tag = box };
            Border allChip = MakeChip("Todos", () => box.SelectedItem = "Todos");
            allChip.Tag = "Todos";
            wrap.Children.Add(allChip);
            foreach (string v in shown)
            {
                string value = v;
                Border chip = MakeChip(v, () => box.SelectedItem = box.SelectedItem as string == value ? "Todos" : value);
                chip.Tag = v;
                // Values with no matching item get no tooltip.
                chip.ToolTip = counts.TryGetValue(v, out int count) ? $"{count} itens" : null;
                wrap.Children.Add(chip);
            }
            if (all.Count > ChipLimit)
            {
                string label = field.Label;
                // The collapsed label shows the size of the whole list, not the number of hidden
                // chips. The action toggles this group's label in expandedFilters and rebuilds
                // every group from the same items list.
                Border more = MakeChip(expanded ? "ver menos" : $"+{all.Count} mais", () =>
                {
                    if (!expandedFilters.Remove(label)) expandedFilters.Add(label);
                    BuildFilterChips(items);
                });
                // A null tag excludes this chip from UpdateFilterChips, so it is never drawn as
                // selected.
                more.Tag = null;
                ((TextBlock)more.Child!).FontStyle = FontStyles.Italic;
                wrap.Children.Add(more);
            }
            FilterChips.Children.Add(wrap);
        }
        UpdateFilterChips();
    }

    void UpdateFilterChips()
    {
        if (FilterChips is null) return;
        foreach (WrapPanel wrap in FilterChips.Children.OfType<WrapPanel>())
        {
            if (wrap.Tag is not ComboBox box) continue;
            string value = box.SelectedItem as string ?? "Todos";
            foreach (Border chip in wrap.Children.OfType<Border>())
            {
                if (chip.Tag is not string v) continue;
                MarkChip(chip, v == value, currentKind.Accent);
            }
        }
    }

    // Slider de escala: agarrou, arrastou, soltou.
    void ScaleSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While syncingScale is set, the slider is being moved by SyncScaleSlider, and the typed
        // width must not be overwritten.
        if (syncingScale || !IsLoaded || W is null || H is null) return;
        double width;
        double height;
        // If Cm rejects either field, the drag changes nothing, because no aspect ratio can be
        // taken.
        try { width = Cm(W.Text); height = Cm(H.Text); }
        catch (ArgumentException) { return; }
        double newWidth = Math.Round(e.NewValue, 1);
        // The flag stays set while both fields are rewritten, so SyncScaleSlider returns early if
        // these text changes reach it.
        syncingScale = true;
        try
        {
            W.Text = newWidth.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // Height keeps the current aspect ratio. For example, 60 x 30 cm dragged to 80 becomes
            // 80 x 40.
            H.Text = (height / width * newWidth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
        finally { syncingScale = false; }
        // Atualiza so o rotulo: nao reapontar o valor do slider, para o polegar
        // continuar debaixo do dedo durante o arraste.
        ScaleValue.Text = W.Text + " cm";
    }

    // Reapontar slider e chips ao que estiver digitado nos campos (aba Manual).
    void SyncScaleSlider()
    {
        if (syncingScale || ScaleSlider is null || W is null) return;
        try
        {
            double width = Cm(W.Text);
            syncingScale = true;
            // The range never drops below 400 cm. Wider values round up to the next 50, so a width
            // of 437 gives a maximum of 450.
            ScaleSlider.Maximum = Math.Max(400, Math.Ceiling(width / 50) * 50);
            // Setting Value raises ScaleSliderChanged, which returns because the flag is set, so
            // the typed width is not rounded.
            ScaleSlider.Value = Math.Max(ScaleSlider.Minimum, Math.Min(ScaleSlider.Maximum, width));
            ScaleValue.Text = width.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " cm";
        }
        catch (ArgumentException) { }
        finally { syncingScale = false; }
    }

    // Destaca o chip da orientacao do corte (largura x altura). Largura e
    // altura iguais: nao ha o que girar (chips desligados).
    void UpdateAngleChips()
    {
        if (AngleChips is null || Angle is null || W is null || H is null) return;
        double width = 1, height = 1;
        // Unreadable fields keep the default 1 x 1, which counts as square and disables the chips.
        try { width = Cm(W.Text); height = Cm(H.Text); }
        catch (ArgumentException) { }
        // Sizes less than half a centimetre apart count as square.
        bool isSquare = Math.Abs(width - height) < 0.5;
        // An even angle index (0 or 180 degrees) keeps the typed orientation, and an odd one swaps
        // it. For example, 60 x 30 at index 1 is vertical.
        bool horizontal = isSquare || (Angle.SelectedIndex % 2 == 0 ? width > height : height > width);
        foreach (Border chip in AngleChips.Children)
        {
            // Each chip's bool tag names the orientation it stands for; chips whose tag is not a
            // bool are never marked on.
            bool on = chip.Tag is bool h && h == horizontal && !isSquare;
            MarkChip(chip, on, currentKind.Accent);
            chip.IsEnabled = !isSquare;
            chip.Opacity = isSquare ? 0.5 : 1;
        }
        AngleChips.ToolTip = isSquare ? "Largura e altura iguais: o giro nao muda a imagem" : null;
    }

    bool IsOnlineCatalog => ModeTabs.SelectedIndex == 0;
    void FilterLocalTextures(object sender, TextChangedEventArgs e)
    { if (PersonalGallery is not null && ModeTabs.SelectedIndex == 2) ShowGallery(); }
    void ShowGallery()
    {
        // Query and entry text both go through Fold. An entry is shown only when it contains every
        // space-separated term, and an empty query shows all entries.
        string[] terms = Fold(LibraryQuery.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<GalleryEntry> visible = galleryEntries.Where(entry =>
            terms.All(Fold(entry.Name + " " + entry.Details).Contains)).ToList();
        DisplayCatalog(false);
        MosaicPanel.Visibility = Visibility.Collapsed;
        PersonalGallery.ItemsSource = visible;
        PersonalGallery.Visibility = Visibility.Visible;
        PanelTitle.Text = $"Biblioteca pessoal · {visible.Count}";
        RecentHint.Text = visible.Count == 0
            ? "Nenhum acabamento encontrado. Capture, importe ou salve uma textura."
            : "Clique em uma miniatura para revisar, aplicar ou transmitir ao catalogo.";
        SwitchView.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Entries without a project id come from the personal library as bytes in memory; the others
    /// are read from the image file for that project id.
    /// </summary>
    Stream OpenGalleryImage(GalleryEntry entry) => entry.ProjectId is null
        ? new MemoryStream(localLibrary!.Load(entry.Library!))
        : File.OpenRead(ImagePath(entry.ProjectId));
    void LoadGalleryThumbnail(object sender, RoutedEventArgs args)
    {
        if (sender is not Image image || image.DataContext is not GalleryEntry entry) return;
        try
        {
            using Stream source = OpenGalleryImage(entry);
            BitmapImage thumb = new();
            thumb.BeginInit();
            // OnLoad is required because the stream is disposed when this method returns.
            thumb.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding to 128 pixels wide keeps a large gallery light on memory.
            thumb.DecodePixelWidth = 128;
            thumb.StreamSource = source;
            thumb.EndInit();
            thumb.Freeze();
            image.Source = thumb;
        }
        catch (Exception exception) { image.ToolTip = exception.Message; }
    }
    void OpenGalleryItem(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.DataContext is not GalleryEntry entry) return;
        try
        {
            using Stream source = OpenGalleryImage(entry);
            using MemoryStream copy = new(); source.CopyTo(copy);
            // The stream is copied to a byte array because the editor keeps raw image bytes, and
            // the source stream is disposed at the end of this block.
            LoadTextureIntoEditor(entry.Texture, copy.ToArray(), entry.ProjectId);
            Message.Text = entry.Name;
        }
        catch (Exception exception) { Message.Text = exception.Message; }
    }
    /// <summary>
    /// Width is fixed at 100 cm and height follows the pixel ratio. For example, a 1200 x 800 image
    /// gives 66.7.
    /// </summary>
    void SetImportedSize(BitmapSource frame) { W.Text = "100"; H.Text = (100.0 * frame.PixelHeight / frame.PixelWidth).ToString("0.#"); }
    void ImportLocalImage(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = "Imagens de textura (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        ImportTextureFile(dialog.FileName);
    }
    void ImportTextureFile(string fileName)
    {
        try
        {
            using FileStream input = File.OpenRead(fileName);
            // Files over 32 MB are refused before any decoding.
            if (input.Length > 32 * 1024 * 1024) throw new IOException("Arquivo muito grande para importar como textura.");
            // Apenas bitmaps estaticos (JPEG ou PNG).
            BitmapDecoder decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            // Checking the decoder type, not the file extension, also rejects renamed GIF, BMP or
            // TIFF files.
            if (decoder is not (JpegBitmapDecoder or PngBitmapDecoder))
                throw new IOException("Importe apenas arquivos JPEG ou PNG estaticos.");
            BitmapFrame frame = decoder.Frames[0];
            // The product is computed in long, because two large int dimensions could overflow
            // int. For example, 50000 x 50000 is 2.5 billion pixels.
            if ((long)frame.PixelWidth * frame.PixelHeight > 32_000_000)
                throw new IOException("Imagem muito grande: use uma resolucao de textura.");
            using MemoryStream stream = new();
            // Re-encoding the first frame as PNG means the editor always receives PNG bytes,
            // whatever format was imported.
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(frame);
            encoder.Save(stream);
            // The file name becomes the texture name, and maker, brand and model start empty. The
            // texture is 100 cm wide with proportional height and no rotation, and a null project
            // id marks it as not yet saved.
            LoadTextureIntoEditor(new(Path.GetFileNameWithoutExtension(fileName), "", "", "", 100d,
                100d * frame.PixelHeight / frame.PixelWidth, 0), stream.ToArray(), null);
            Message.Text = "Textura importada: confira as dimensoes e salve na sua biblioteca se aprovar.";
        }
        catch (Exception exception) { Message.Text = exception.Message; }
    }
    void SaveLocalTexture(object sender, RoutedEventArgs e)
    {
        if (localLibrary is null || image is null) return;
        try
        {
            // Save reports whether a texture with this identity already existed, and that chooses
            // between the "updated" and "saved" messages.
            bool exists = localLibrary.Save(EditorTexture(), image);
            // The visible gallery is reloaded only when it is the active tab.
            if (ModeTabs.SelectedIndex == 2) LoadRecentTiles();
            Message.Text = exists ? "Textura atualizada na biblioteca pessoal." : "Textura salva na biblioteca pessoal.";
        }
        catch (Exception exception) { Message.Text = exception.Message; }
    }
    /// <summary>
    /// Cm can throw here, so callers must catch. SaveLocalTexture does.
    /// </summary>
    LocalTexture EditorTexture() => new(
        MaterialName.Text.Trim(), Maker.Text.Trim(), Brand.Text.Trim(), ModelCode.Text.Trim(),
        Cm(W.Text), Cm(H.Text), Angle.SelectedIndex * 90);
    void LoadTextureIntoEditor(LocalTexture texture, byte[] png, string? projectTileId)
    {
        // ShowImage runs first because DetectPieceGrid reads previewSource, which must already
        // hold the new image.
        ShowImage(png);
        // Only names containing " - secao " cause a new grid detection; for other names pieceGrid
        // keeps its previous value.
        if (texture.Name.Contains(" - secao "))
            pieceGrid = DetectPieceGrid(previewSource);
        current = projectTileId;
        MaterialName.Text = texture.Name;
        Maker.Text = texture.Maker;
        Brand.Text = texture.Brand;
        ModelCode.Text = texture.Model;
        W.Text = texture.Width.ToString();
        H.Text = texture.Height.ToString();
        // Integer division maps stored degrees back to the combo index; 270 gives 3.
        Angle.SelectedIndex = texture.Rotation / 90;
        // The preview and action buttons are refreshed only after every field holds the new
        // texture.
        UpdatePreview();
        UpdateTextureActions();
    }

    // Durante o processamento da textura, as acoes do painel ficam travadas.
    internal bool IsWorking { get; private set; }

    internal FrameworkElement StudioContentArea => TextureBodyArea;

    // Mostra ou oculta o painel lateral do estudio.
    internal void SetStudioVisible(bool visible)
    {
        PhonePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // MinWidth is reset to 0 as well, because a 320 minimum would keep the column from
        // collapsing.
        PhoneColumn.MinWidth = visible ? 320 : 0;
        PhoneColumn.Width = new GridLength(visible ? 380 : 0);
    }

    public event Action<bool>? BusyChanged;

    internal Func<Task<string>>? SyncAppliedFinishes { get; set; }
    internal Func<string>? ClearPromptFinishes { get; set; }
    void OnClearPromptFinishes(object sender, RoutedEventArgs e)
    { if (!IsWorking && ClearPromptFinishes is not null) Message.Text = ClearPromptFinishes(); }
    async Task<string> UpdatePromptMaterials()
    {
        try
        {
            // Always returns a message and never throws: no connected delegate and failures both
            // become text for the status line.
            return SyncAppliedFinishes is null
                ? "Conecte a Console para atualizar o chat ativo."
                : await SyncAppliedFinishes();
        }
        catch (Exception exception) { return "Nao foi possivel atualizar a peca: " + exception.Message; }
    }
    async void ConfirmAppliedFinishes(object sender, RoutedEventArgs e)
    {
        // Busy(false) sits in finally so the panel is unlocked after the awaited update, whatever
        // its outcome.
        Busy(true);
        try { Message.Text = await UpdatePromptMaterials(); }
        finally { Busy(false); }
    }

    static HttpClient CreateCatalogHttp()
    {
        // Resposta limitada a 16 MB e 40 s de espera.
        HttpClient http = new() { MaxResponseContentBufferSize = 16 * 1024 * 1024, Timeout = TimeSpan.FromSeconds(40) };
        // TryAddWithoutValidation adds these headers without checking their format.
        http.DefaultRequestHeaders.TryAddWithoutValidation("Api-Key", "YOUR_API_KEY");
        http.DefaultRequestHeaders.TryAddWithoutValidation("AppVersion", "CyteVan-Revit");
        http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json,image/png");
        return http;
    }

    // Abre o catalogo oficial no navegador (filtrado pelo fabricante escolhido,
    // quando houver), para quem prefere navegar por la em vez de buscar aqui.
    void OpenFullCatalog(object sender, RoutedEventArgs e)
    {
        // A null selection or an unlisted manufacturer falls through to the general page.
        string url = (ManufacturerFilter.SelectedItem as string) switch
        {
            "GIOVANINI" => "https://tiles-one.example/",
            "Presspan" => "https://tiles-two.example/",
            "Dali" => "https://tiles-three.example/",
            "Padronize" => "https://tiles-four.example/",
            "Epoca" => "https://tiles-five.example/",
            "LOJA DO GESSO" => "https://tiles-six.example/",
            _ => "https://studio.example/about/"
        };
        // UseShellExecute must be true for a URL to open in the default browser on .NET; a failure
        // to launch only sets the status message.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception exception) { Message.Text = exception.Message; }
    }
}
