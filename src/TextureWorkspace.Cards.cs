/*
 * Downloads a paged JSON product list into CatalogItem records, shows result arrays as button
 * cards added in batches as the user scrolls, and loads each card's thumbnail in the background.
 * Card drawing shares cardResults, displayedCards and the thumbJobs cancellation source: DrawCards
 * must create thumbJobs before AppendCards adds anything, and a later DrawCards or ResetCards
 * cancels the thumbnail loads still pending. Thumbnail loads are throttled by the static
 * ThumbSlots and PageSlots semaphores and reuse resolved addresses through FoundThumbs. The class
 * also builds the material kind picker, the orientation and grout chips, and the maker cards, and
 * keeps their highlights in step with currentKind and currentGrout.
 */
namespace CyteVan
{
  public partial class TextureWorkspace: System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Fetches pages from 1 up to the page count reported by the first response, storing products
    /// by their integer id in a SortedDictionary. The list is accepted only if the first page
    /// reported a non-zero total and exactly that many products arrived. For example, with 3 pages
    /// and a total of 60, three requests are made, and 58 collected products end in an IOException.
    /// Missing JSON properties and HTTP failures propagate to the caller.
    /// </summary>
    static async System.Threading.Tasks.Task<TextureWorkspace.CatalogItem[]> ReadPortinari(System.Threading.CancellationToken token)
    {
      System.Collections.Generic.SortedDictionary<int, TextureWorkspace.CatalogItem> products = new System.Collections.Generic.SortedDictionary<int, TextureWorkspace.CatalogItem>();
      // Starting at 1 makes the loop run once, and the real page count then replaces this value
      // after the first response.
      int pages = 1;
      int total = 0;
      int page = 1;
      while (page <= pages)
      {
        string url = akx.bhk.Wz() + page.ToString();
        using (System.Text.Json.JsonDocument node = System.Text.Json.JsonDocument.Parse(await CatalogHttp.GetStringAsync(url, token)))
        {
          System.Text.Json.JsonElement info = node.RootElement.GetProperty(akx.bhk.wA()).GetProperty(akx.bhk.wa());
          // Page count and total are read only from the first page; the values in later pages are
          // ignored.
          if (page == 1)
          {
            pages = info.GetProperty(akx.bhk.wB()).GetInt32();
            total = info.GetProperty(akx.bhk.wb()).GetInt32();
          }
          foreach (System.Text.Json.JsonElement entry in node.RootElement.GetProperty(akx.bhk.Ni()).EnumerateArray())
          {
            System.Text.Json.JsonElement attrs = entry.GetProperty(akx.bhk.vP());
            // GetProperty throws KeyNotFoundException when a key is absent, so one malformed entry
            // aborts the whole read.
            string attr(string key) => attrs.GetProperty(key).GetString();
            System.Text.Json.JsonElement attr9 = attrs.GetProperty(akx.bhk.wC()).GetProperty(akx.bhk.Ni());
            // Stays null unless the element under these keys is a JSON object.
            string durability = null;
            if (attr9.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
              System.Text.Json.JsonElement values = attr9.GetProperty(akx.bhk.vP());
              System.Text.Json.JsonElement block;
              System.Text.Json.JsonElement inner;
              // Prefers the value in the nested block when that block exists, is an object and
              // contains the inner key; otherwise it reads the same key directly from values.
              durability = !values.TryGetProperty(akx.bhk.wc(), out block) || block.ValueKind != System.Text.Json.JsonValueKind.Object || !block.TryGetProperty(akx.bhk.WR(), out inner) ? values.GetProperty(akx.bhk.ML()).GetString() : inner.GetProperty(akx.bhk.ML()).GetString();
            }
            string code = attr(akx.bhk.vR());
            // A linear search of Library for the same code, done once per product, so that an
            // existing item's Style can be reused.
            TextureWorkspace.CatalogItem same = System.Linq.Enumerable.FirstOrDefault<TextureWorkspace.CatalogItem>(TextureWorkspace.Library, x => x.Code == code);
            // The format argument keeps only the text before the first '-', so "60-120" passes
            // "60" to FormatCm. The style argument is the matching Library item's Style when one
            // exists; otherwise it is derived from the name attribute.
            TextureWorkspace.CatalogItem catalogItem = new TextureWorkspace.CatalogItem(akx.bhk.dE(), akx.bhk.cG(), TextureWorkspace.TitleCase(attr(akx.bhk.MW())), code, akx.bhk.wD() + System.Uri.EscapeDataString(attr(akx.bhk.wd())), null, durability, TextureWorkspace.FormatCm(attr(akx.bhk.cH()).Split('-')[0]), TextureWorkspace.TitleCase(attr(akx.bhk.ch())), same?.Style ?? TextureWorkspace.CatalogStyle(attr(akx.bhk.MW())), akx.bhk.bD(), 0.0, 0.0);
            // SortedDictionary.Add throws ArgumentException on a repeated id, so a duplicate entry
            // also fails the read.
            products.Add(entry.GetProperty(akx.bhk.HO()).GetInt32(), catalogItem);
          }
        }
        page++;
      }
      // Catches a short or inconsistent download, such as a page that failed to list all of its
      // entries.
      if (total == 0 || products.Count != total)
        throw new System.IO.IOException(akx.bhk.wE());
      // The result is ordered by Name and then Format, so the id order of the dictionary does not
      // carry into the result.
      return System.Linq.Enumerable.ToArray<TextureWorkspace.CatalogItem>(System.Linq.Enumerable.ThenBy<TextureWorkspace.CatalogItem, string>(System.Linq.Enumerable.OrderBy<TextureWorkspace.CatalogItem, string>(products.Values, p => p.Name), p => p.Format));
    }

    /// <summary>
    /// Cancels pending thumbnail loads, empties the results and the card panel, then switches back
    /// to the mosaic. The null checks let it run when the named elements are not yet connected.
    /// </summary>
    void ResetCards()
    {
      thumbJobs?.Cancel();
      cardResults = System.Array.Empty<TextureWorkspace.CatalogItem>();
      System.Windows.Controls.WrapPanel wrapPanel = this.Cards;
      if (wrapPanel != null)
        wrapPanel.Children.Clear();
      if (SwitchView != null)
        this.DisplayCatalog(false);
    }

    /// <summary>
    /// Shows either ResultsPanel or MosaicPanel and hides PersonalGallery, then sets the title and
    /// the SwitchView button to match.
    /// </summary>
    void DisplayCatalog(bool show)
    {
      this.PersonalGallery.Visibility = System.Windows.Visibility.Collapsed;
      this.ResultsPanel.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
      this.MosaicPanel.Visibility = show ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
      // In the results view the title joins the selected manufacturer, a separator, the result
      // count and a suffix; for example, 12 results give the manufacturer name, the separator,
      // "12" and the suffix.
      this.PanelTitle.Text = !show ? this.PreviewTitle : $"{this.ManufacturerFilter.SelectedItem}{akx.bhk.BZ()}{this.cardResults.Length}{akx.bhk.cP()}";
      UpdateTextureActions();
      // On tab index 2 the switch button is always shown with fixed content.
      if (this.ModeTabs.SelectedIndex == 2)
      {
        this.SwitchView.Content = akx.bhk.cp();
        this.SwitchView.Visibility = System.Windows.Visibility.Visible;
      }
      else
      {
        this.SwitchView.Content = show ? akx.bhk.cq() : akx.bhk.cQ();
        this.SwitchView.Visibility = this.IsOnlineCatalog && this.cardResults.Length != 0 && (!show || this.image != null) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
      }
    }

    /// <summary>
    /// On tab index 2 the button opens the gallery; on other tabs it flips between the results view
    /// and the mosaic.
    /// </summary>
    void SwitchCatalogView(object sender, System.Windows.RoutedEventArgs e)
    {
      if (this.ModeTabs.SelectedIndex == 2)
        ShowGallery();
      else
        this.DisplayCatalog(this.ResultsPanel.Visibility != System.Windows.Visibility.Visible);
    }

    /// <summary>
    /// Each draw gets a fresh cancellation source, so thumbnail loads from the previous draw see
    /// cancellation and drop out quietly. The count and scroll position are reset before the first
    /// batch is appended.
    /// </summary>
    void DrawCards()
    {
      thumbJobs?.Cancel();
      thumbJobs = new System.Threading.CancellationTokenSource();
      displayedCards = 0;
      this.Cards.Children.Clear();
      this.CardScroll.ScrollToTop();
      AppendCards();
    }

    void OnCatalogScrolled(
      object sender,
      System.Windows.Controls.ScrollChangedEventArgs e)
    {
      // A batch is added only when less than one viewport height of scrolling remains. For
      // example, ScrollableHeight 2000, VerticalOffset 1500 and ViewportHeight 600 leave 500, so
      // cards are appended. A zero viewport height means the panel has no layout yet.
      // ScrollChanged is also raised when the content extent changes, so a batch that leaves the
      // panel short can lead to another one.
      if (this.CardScroll.ViewportHeight <= 0.0 || this.CardScroll.ScrollableHeight - this.CardScroll.VerticalOffset >= this.CardScroll.ViewportHeight)
        return;
      AppendCards();
    }

    void AppendCards()
    {
      // A null thumbJobs means DrawCards has not run yet; reaching the array length means every
      // card is already shown.
      if (thumbJobs == null || this.displayedCards >= this.cardResults.Length)
        return;
      System.Threading.CancellationToken token = thumbJobs.Token;
      // With 40 cards shown, a BatchSize of 24 and 50 results, end is 50, so this call adds the
      // last 10 cards.
      int end = System.Math.Min(this.displayedCards + BatchSize, this.cardResults.Length);
      while (this.displayedCards < end)
      {
        // The post-increment advances displayedCards as each card is built, so a later call
        // resumes at the next product.
        TextureWorkspace.CatalogItem product = this.cardResults[this.displayedCards++];
        System.Windows.Controls.Image thumb = new System.Windows.Controls.Image()
        {
          Stretch = System.Windows.Media.Stretch.UniformToFill
        };
        // Placeholder text sits behind the image in the same grid cell and stays visible until a
        // thumbnail loads or is replaced with failure text.
        System.Windows.Controls.TextBlock missing = new System.Windows.Controls.TextBlock()
        {
          Text = akx.bhk.cR(),
          HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
          VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
        // The fixed height and clipping keep UniformToFill thumbnails from growing the card.
        grid.Height = 132.0;
        grid.ClipToBounds = true;
        grid.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, akx.bhk.cr());
        missing.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, akx.bhk.cS());
        grid.Children.Add(missing);
        grid.Children.Add(thumb);
        System.Windows.Controls.StackPanel body = new System.Windows.Controls.StackPanel();
        body.Children.Add(grid);
        body.Children.Add(new System.Windows.Controls.TextBlock()
        {
          Text = product.Name,
          FontWeight = System.Windows.FontWeights.SemiBold,
          TextWrapping = System.Windows.TextWrapping.Wrap,
          Margin = new System.Windows.Thickness(4.0)
        });
        // Model and Details are read through Length directly, so they must be non-null; empty
        // values add no line.
        if (product.Model.Length > 0)
          body.Children.Add(new System.Windows.Controls.TextBlock()
          {
            Text = product.Model,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 11.0,
            Margin = new System.Windows.Thickness(4.0, 0.0, 4.0, 0.0)
          });
        if (product.Details.Length > 0)
          body.Children.Add(new System.Windows.Controls.TextBlock()
          {
            Text = product.Details,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 11.0,
            Margin = new System.Windows.Thickness(4.0, 2.0, 4.0, 4.0)
          });
        System.Windows.Controls.Button card = new System.Windows.Controls.Button();
        card.Content = body;
        card.Width = 216.0;
        card.Margin = new System.Windows.Thickness(5.0);
        card.Padding = new System.Windows.Thickness(6.0);
        card.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
        card.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        card.Click += (object _, System.Windows.RoutedEventArgs __) =>
        {
          // A click only selects the product and writes a message naming the download button; it
          // does not start a download.
          ProductMatches.SelectedItem = product;
          this.Message.Text = product.Label + akx.bhk.vr() + this.DownloadProduct.Content?.ToString() + akx.bhk.vS();
        };
        this.Cards.Children.Add(card);
        // LoadThumb catches its own exceptions, so the discarded task does not surface errors.
        _ = this.LoadThumb(product, thumb, missing, token);
      }
    }

    /// <summary>
    /// Resolves an address from the product's Thumb, then its Image, then a manufacturer-specific
    /// JSON request or embedded map, then FoundThumbs, and finally by scraping product.Page with
    /// regular expressions. The address is resolved against product.Page and must use the required
    /// scheme. The image is downloaded, decoded at 300 pixels wide and shown, and the hint is
    /// hidden. Cancellation through this card's token is ignored, while any other failure turns the
    /// hint into an error note.
    /// </summary>
    async System.Threading.Tasks.Task LoadThumb(
      TextureWorkspace.CatalogItem product,
      System.Windows.Controls.Image preview,
      System.Windows.Controls.TextBlock hint,
      System.Threading.CancellationToken token)
    {
      try
      {
        // Waiting is cancellable and happens before the inner try, so a cancelled wait never
        // releases a slot it did not take.
        await ThumbSlots.WaitAsync(token);
        try
        {
          string source = string.IsNullOrEmpty(product.Thumb) ? (string.IsNullOrEmpty(product.Image) ? null : product.Image) : product.Thumb;
          // Only products from one manufacturer get their address from a separate JSON request
          // built from the product code.
          if (source == null && product.Manufacturer == akx.bhk.DC())
          {
            // A fixed chain of properties is followed, taking element 0 of one array; any missing
            // step throws and ends in the error hint.
            using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(await CatalogHttp.GetStringAsync(akx.bhk.WP() + product.Code + akx.bhk.Wp(), token)))
              source = document.RootElement.GetProperty(akx.bhk.Hr()).GetProperty(akx.bhk.WQ()).GetProperty(akx.bhk.Wq())[0].GetProperty(akx.bhk.WR()).GetProperty(akx.bhk.Wr()).GetProperty(akx.bhk.WS()).GetProperty(akx.bhk.Ws()).GetProperty(akx.bhk.WT()).GetString();
          }
          else if (source == null && product.Manufacturer == akx.bhk.DS())
            source = TextureWorkspace.DuratexThumbs.GetValueOrDefault<string, string>(product.Name.Trim());
          else if (source == null && TextureWorkspace.FoundThumbs.TryGetValue(product.Page, out string found))
            source = found;
          else if (source == null)
          {
            // PageSlots limits concurrent page downloads, and the 300 ms delay is held inside the
            // slot so that successive page requests are spaced out.
            await TextureWorkspace.PageSlots.WaitAsync(token);
            string content;
            try
            {
              content = await CatalogCache.GetPageAsync(TextureWorkspace.CatalogHttp, product.Page, token);
              await System.Threading.Tasks.Task.Delay(300, token);
            }
            finally
            {
              // Released in finally so that a failed or cancelled page fetch still frees its slot.
              TextureWorkspace.PageSlots.Release();
            }
            System.Text.RegularExpressions.Match match1 = System.Text.RegularExpressions.Regex.Match(content, akx.bhk.Wt(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match1.Success)
            {
              // When group 1 matched, a fixed suffix is appended to it; otherwise group 2 is used
              // as the address.
              source = match1.Groups[1].Success ? match1.Groups[1].Value + akx.bhk.WU() : match1.Groups[2].Value;
            }
            else
            {
              System.Text.RegularExpressions.Match match2 = System.Text.RegularExpressions.Regex.Match(content, akx.bhk.Wu(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
              // The fallback runs a second pattern on the page, extracts group 1 from that match
              // with a third pattern, and HTML-decodes it. When nothing matches, the result is
              // empty and fails the check below.
              source = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(match2.Value, akx.bhk.WV(), System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value);
            }
          }
          System.Uri address;
          // Relative sources are resolved against product.Page. A non-absolute Page makes the Uri
          // constructor throw, which ends in the general catch.
          if (string.IsNullOrWhiteSpace(source) || !System.Uri.TryCreate(new System.Uri(product.Page), source, out address) || address.Scheme != akx.bhk.EZ())
            throw new System.IO.IOException(akx.bhk.Wv());
          // The address is cached before the download, so a later load for the same page skips the
          // lookup even if this download fails.
          TextureWorkspace.FoundThumbs[product.Page] = address.AbsoluteUri;
          byte[] buffer = await TextureWorkspace.CatalogHttp.GetByteArrayAsync(address, token);
          // Checked after the download so that a superseded draw never touches the card.
          token.ThrowIfCancellationRequested();
          using (System.IO.MemoryStream stream = new System.IO.MemoryStream(buffer))
          {
            System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // Decoding at 300 pixels wide limits memory use, and OnLoad reads the stream during
            // EndInit, so the stream can be disposed when the using block ends.
            bitmap.DecodePixelWidth = 300;
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            // The awaits resume on the calling context, so when the method is started from the UI
            // thread, as AppendCards does, these assignments run there.
            preview.Source = bitmap;
            hint.Visibility = System.Windows.Visibility.Collapsed;
          }
        }
        finally
        {
          // Released only after the slot was acquired, on success or failure alike.
          TextureWorkspace.ThumbSlots.Release();
        }
      }
      catch (System.OperationCanceledException) when (token.IsCancellationRequested)
      {
      }
      catch (System.Exception ex)
      {
        // HttpClient timeouts arrive as TaskCanceledException while this card's token is not
        // cancelled, so they reach this handler and get the network prefix in the tooltip.
        hint.Text = akx.bhk.WW();
        hint.ToolTip = ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException ? akx.bhk.Ww() + ex.Message : ex.Message;
      }
    }

    /// <summary>
    /// Reads an embedded JSON object that maps names to addresses. GetManifestResourceStream
    /// returns null for an absent resource, and deserialisation then throws.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, string> ReadDuratexThumbs()
    {
      using (System.IO.Stream manifestResourceStream = typeof (TextureWorkspace).Assembly.GetManifestResourceStream(akx.bhk.cs()))
        return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(manifestResourceStream);
    }

    TextureWorkspace.GroutColor CurrentGrout => this.currentGrout;

    /// <summary>
    /// Gives the chip whose Tag equals currentGrout an accent border from the current kind and
    /// makes every other border transparent, then updates the label. Equality goes through
    /// object.Equals on the GroutColor values.
    /// </summary>
    void UpdateGroutChips()
    {
      System.Windows.Controls.WrapPanel wrapPanel = this.GroutChips;
      if (wrapPanel == null)
        return;
      foreach (System.Windows.UIElement child in wrapPanel.Children)
      {
        if (child is System.Windows.Controls.Border chip)
          chip.BorderBrush = !object.Equals(chip.Tag, this.currentGrout) ? System.Windows.Media.Brushes.Transparent : new System.Windows.Media.SolidColorBrush(this.currentKind.Accent);
      }
      System.Windows.Controls.TextBlock groutLabel = this.GroutLabel;
      if (groutLabel == null)
        return;
      groutLabel.Text = akx.bhk.cT() + this.currentGrout.Name;
    }

    /// <summary>
    /// Returns 0 when the requested orientation matches the tile's own shape and 1 otherwise. For
    /// example, W 60 and H 30 give a wide tile, so landscape returns 0 and portrait returns 1. An
    /// ArgumentException from Cm leaves both sides at 1, which counts as wide.
    /// </summary>
    int AngleFor(bool landscape)
    {
      double width = 1.0;
      double height = 1.0;
      try
      {
        width = TextureWorkspace.Cm(this.W.Text);
        height = TextureWorkspace.Cm(this.H.Text);
      }
      catch (System.ArgumentException)
      {
      }
      bool wide = width >= height;
      return landscape != wide ? 1 : 0;
    }

    /// <summary>
    /// A folder under the user's local application data, built from two akx.bhk path segments.
    /// </summary>
    static string BrandFolder => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), akx.bhk.Cx(), akx.bhk.ct());

    /// <summary>
    /// Fills KindButtons, AngleChips and GroutChips without clearing them first, so it must run
    /// only once per control.
    /// </summary>
    void BuildPicker()
    {
      foreach (TextureWorkspace.MaterialKind kind in TextureWorkspace.Kinds)
      {
        System.Windows.Controls.Canvas canvas = new System.Windows.Controls.Canvas()
        {
          Width = 24.0,
          Height = 24.0
        };
        // Each icon part is either an outline stroked in white or a shape filled with the kind's
        // accent.
        foreach ((string data, bool outline) in kind.Icon)
        {
          System.Windows.Shapes.Path path = new System.Windows.Shapes.Path()
          {
            Data = System.Windows.Media.Geometry.Parse(data)
          };
          if (outline)
          {
            path.Stroke = System.Windows.Media.Brushes.White;
            path.StrokeThickness = 1.3;
            path.StrokeLineJoin = System.Windows.Media.PenLineJoin.Round;
            // One kind's outlines are drawn at 55% opacity, and another kind strokes its outlines
            // in its accent colour instead of white.
            path.Opacity = kind.Id == akx.bhk.cU() ? 0.55 : 1.0;
            if (kind.Id == akx.bhk.cu())
              path.Stroke = new System.Windows.Media.SolidColorBrush(kind.Accent);
          }
          else
            path.Fill = new System.Windows.Media.SolidColorBrush(kind.Accent);
          canvas.Children.Add(path);
        }
        System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock()
        {
          Text = kind.Label,
          FontSize = 12.0,
          FontWeight = System.Windows.FontWeights.SemiBold,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
          Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0),
          TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        textBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, akx.bhk.cV());
        System.Windows.Controls.StackPanel cardContent = new System.Windows.Controls.StackPanel()
        {
          Margin = new System.Windows.Thickness(4.0, 10.0, 4.0, 8.0)
        };
        cardContent.Children.Add(new System.Windows.Controls.Viewbox()
        {
          Child = canvas,
          Width = 34.0,
          Height = 34.0
        });
        cardContent.Children.Add(textBlock);
        // The Tag holds the kind; RefreshMakerCards casts each KindButtons child to Border and
        // reads this Tag back as a MaterialKind.
        System.Windows.Controls.Border child = this.MakeCard(cardContent, () => this.SelectKind(kind));
        child.Tag = kind;
        child.ToolTip = kind.Category ?? akx.bhk.cv();
        this.KindButtons.Children.Add(child);
      }
      foreach (bool landscape in new bool[2]{ true, false })
      {
        // Two chips, landscape then portrait; each sets Angle to the index AngleFor gives for the
        // current W and H.
        System.Windows.Controls.Border content = this.MakeChip(landscape ? akx.bhk.cw() : akx.bhk.cW(), () => this.Angle.SelectedIndex = this.AngleFor(landscape));
        content.Tag = landscape;
        content.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        content.ToolTip = landscape ? akx.bhk.cx() : akx.bhk.cX();
        this.AngleChips.Children.Add(content);
      }
      UpdateAngleChips();
      foreach (TextureWorkspace.GroutColor color in TextureWorkspace.GroutColors)
      {
        System.Windows.Controls.Border border = new System.Windows.Controls.Border()
        {
          Width = 22.0,
          Height = 22.0,
          CornerRadius = new System.Windows.CornerRadius(11.0),
          Background = new System.Windows.Media.SolidColorBrush(color.Color),
          BorderThickness = new System.Windows.Thickness(1.0),
          BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte) 119, (byte) 119, (byte) 119))
        };
        // An outer ring with a transparent 2-pixel border wraps each swatch; UpdateGroutChips
        // colours the ring of the selected one.
        System.Windows.Controls.Border chip = new System.Windows.Controls.Border();
        chip.Child = border;
        chip.Padding = new System.Windows.Thickness(2.0);
        chip.Margin = new System.Windows.Thickness(0.0, 0.0, 4.0, 4.0);
        chip.CornerRadius = new System.Windows.CornerRadius(14.0);
        chip.BorderThickness = new System.Windows.Thickness(2.0);
        chip.BorderBrush = System.Windows.Media.Brushes.Transparent;
        chip.Cursor = System.Windows.Input.Cursors.Hand;
        chip.ToolTip = color.Name;
        chip.Tag = color;
        chip.MouseLeftButtonUp += (object _, System.Windows.Input.MouseButtonEventArgs e) =>
        {
          e.Handled = true;
          // Marks the event handled, stores the choice, then refreshes the chip highlight and the
          // texture actions.
          this.currentGrout = color;
          UpdateGroutChips();
          UpdateTextureActions();
        };
        this.GroutChips.Children.Add(chip);
      }
      UpdateGroutChips();
    }

    /// <summary>
    /// Wraps content in a focusable, theme-coloured border that runs click on a left mouse release
    /// or on Space or Enter while focused.
    /// </summary>
    System.Windows.Controls.Border MakeCard(System.Windows.UIElement content, System.Action click)
    {
      System.Windows.Controls.Border border = new System.Windows.Controls.Border();
      border.Child = content;
      border.CornerRadius = new System.Windows.CornerRadius(10.0);
      border.BorderThickness = new System.Windows.Thickness(2.0);
      border.Margin = new System.Windows.Thickness(3.0);
      border.Cursor = System.Windows.Input.Cursors.Hand;
      border.Focusable = true;
      border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, akx.bhk.cr());
      border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, akx.bhk.cY());
      border.MouseLeftButtonUp += (object _, System.Windows.Input.MouseButtonEventArgs e) =>
      {
        e.Handled = true;
        click();
      };
      border.KeyDown += (object _, System.Windows.Input.KeyEventArgs e) =>
      {
        bool activate;
        switch (e.Key)
        {
          case System.Windows.Input.Key.Space:
          // Key.Return and Key.Enter are the same value in WPF, so this case covers the Enter key.
          case System.Windows.Input.Key.Return:
            activate = true;
            break;
          default:
            activate = false;
            break;
        }
        if (!activate)
          return;
        e.Handled = true;
        click();
      };
      return border;
    }

    /// <summary>
    /// The selected state uses the accent at alpha 56 of 255 as the fill with a solid accent
    /// border; for example, accent (200,100,50) gives fill ARGB (56,200,100,50). The unselected
    /// state restores the theme resource references, replacing the local brushes.
    /// </summary>
    static void Highlight(System.Windows.Controls.Border card, bool on, System.Windows.Media.Color accent)
    {
      if (on)
      {
        card.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte) 56, accent.R, accent.G, accent.B));
        card.BorderBrush = new System.Windows.Media.SolidColorBrush(accent);
      }
      else
      {
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, akx.bhk.cr());
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, akx.bhk.cY());
      }
    }

    /// <summary>
    /// Stores the kind and moves CategoryFilter to the kind's category only when that category is
    /// among the filter's items, then rebuilds the maker cards.
    /// </summary>
    void SelectKind(TextureWorkspace.MaterialKind kind)
    {
      this.currentKind = kind;
      if (kind.Category != null)
      {
        string selectedItem = this.CategoryFilter.SelectedItem as string;
        if (selectedItem != kind.Category && this.CategoryFilter.Items.Contains(kind.Category))
          this.CategoryFilter.SelectedItem = kind.Category;
      }
      RefreshMakerCards();
    }

    /// <summary>
    /// If the filter's category differs from the current kind's, currentKind becomes the first kind
    /// with that category, or stays as it was if none has it. The kind cards are then
    /// re-highlighted and the maker cards rebuilt. A kind without a category lists paint brands;
    /// any other kind lists the manufacturers in ManufacturerFilter.
    /// </summary>
    void RefreshMakerCards()
    {
      if (this.MakerCards == null)
        return;
      if (this.currentKind.Category != null)
      {
        string category = this.CategoryFilter.SelectedItem as string;
        if (category != null && category != this.currentKind.Category)
          this.currentKind = System.Linq.Enumerable.FirstOrDefault<TextureWorkspace.MaterialKind>(TextureWorkspace.Kinds, k => k.Category == category) ?? this.currentKind;
      }
      // Every KindButtons child must be a Border tagged with a MaterialKind, or the cast throws.
      foreach (System.Windows.Controls.Border card in this.KindButtons.Children)
        TextureWorkspace.Highlight(card, object.Equals(card.Tag, this.currentKind), ((TextureWorkspace.MaterialKind) card.Tag).Accent);
      this.MakerCards.Children.Clear();
      bool flag = this.currentKind.Category == null;
      this.ProductTools.Visibility = flag ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
      this.MakerTitle.Text = flag ? akx.bhk.cZ() : akx.bhk.cy();
      if (flag)
      {
        foreach (string brand in PaintCatalogClient.Brands)
        {
          string note;
          try
          {
            // One brand gets a fixed note. Each other brand shows its embedded colour count,
            // formatted with an akx.bhk format string and culture, and an IOException while
            // reading it yields the fallback note.
            note = brand == akx.bhk.cz() ? akx.bhk.Db() : PaintCatalogClient.Embedded(brand).Colors.Count.ToString(akx.bhk.DA(), new System.Globalization.CultureInfo(akx.bhk.Da())) + akx.bhk.DB();
          }
          catch (System.IO.IOException)
          {
            note = akx.bhk.bD();
          }
          this.MakerCards.Children.Add(this.MakerCard(brand, note, false, () => this.OpenPaintCatalog(brand)));
        }
        this.JointPanel.Visibility = System.Windows.Visibility.Collapsed;
        return;
      }
      string selected = this.ManufacturerFilter.SelectedItem as string;
      foreach (string maker in System.Linq.Enumerable.OfType<string>(this.ManufacturerFilter.Items))
      {
        // Counts Library items for each maker with a linear scan, once per maker.
        int count = System.Linq.Enumerable.Count<TextureWorkspace.CatalogItem>(TextureWorkspace.Library, x => x.Manufacturer == maker);
        string countText = count.ToString(akx.bhk.DA(), new System.Globalization.CultureInfo(akx.bhk.Da()));
        // Two makers get an extra suffix after the count.
        string suffix = maker == akx.bhk.cG() || maker == akx.bhk.DC() ? akx.bhk.Dc() : akx.bhk.bD();
        this.MakerCards.Children.Add(this.MakerCard(maker, countText + akx.bhk.cP() + suffix, maker == selected, () =>
        {
          // Sets the manufacturer only when it differs, then runs FindProduct directly, so
          // clicking the already selected maker still searches again.
          if (this.ManufacturerFilter.SelectedItem as string != maker)
            this.ManufacturerFilter.SelectedItem = maker;
          FindProduct(this, new System.Windows.RoutedEventArgs());
        }));
      }
    }
  }
}
