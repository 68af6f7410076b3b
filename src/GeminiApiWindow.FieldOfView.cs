/*
 * Lets the user widen or narrow the framing of the current photo with a slider, and also publishes
 * results, sends feedback, shows service status and deletes history. OnFovChanged pins a base
 * photo through EnsureFovBase, draws a proxy preview on the next rendering frame, and after a 350
 * ms debounce ApplyFov encodes a full-resolution crop for ApplyManualCapture. Narrowing crops the
 * base, while widening needs a wider capture from the host bridge that is kept only when its
 * centre matches the base. The fov fields carry state between these steps, and cancellation or
 * capturePending block edits while other work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace CyteVan
{
    public partial class GeminiApiWindow : IFloorPlanHost
    {
        /// <summary>
        /// Moves the slider without triggering the change handler. fovSyncing makes OnFovChanged
        /// return early while the value is set, and the finally clears the flag even if the set
        /// throws. Passing apply then runs the handler once explicitly, with the new value as both
        /// old and new.
        /// </summary>
        void SetFovSlider(double value, bool apply)
        {
            fovSyncing = true;
            try { FovSlider.Value = value; }
            finally { fovSyncing = false; }
            if (apply) OnFovChanged(FovSlider,
                new RoutedPropertyChangedEventArgs<double>(value, value));
        }
        /// <summary>
        /// Pins the photo that framing is measured against, and returns false only when there is no
        /// source. A source that is neither the pinned base nor the image last applied from it
        /// becomes the new base. It is decoded at full size and as a proxy, any wide capture and
        /// applied state are dropped, and the applied factor is reset to 1.
        /// </summary>
        bool EnsureFovBase()
        {
            if (source == null) return false;
            // A segunda alteração não pode reencapsular a foto já aplicada como
            // base. Enquadramento só muda por recaptura ou troca de foto.
            if (fovBase != null && (source == fovBase || source == fovApplied)) return true;
            fovBase = source;
            fovBaseImage = LoadImage(source);
            fovBaseProxy = Proxy(fovBaseImage);
            fovWide = null; fovWideProxy = null; fovWideImage = null; fovApplied = null; fovAppliedFactor = 1;
            return true;
        }
        void OnFovChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores changes made through SetFovSlider, changes before the window loads, and
            // changes after it closes.
            if (fovSyncing || !IsLoaded || closed) return;
            // While a render or capture is running, the slider keeps its value but nothing is
            // previewed or applied.
            if (cancellation != null || capturePending)
            {
                Status.Text = JalneliaAmbienteBrWindow.WorkBusyEdit;
                return;
            }
            if (!EnsureFovBase()) { FovLabel.Text = JalneliaAmbienteBrWindow.FovNeedsPhoto; return; }
            // Within 0.02 of 1 the label shows the initial framing, so a factor of 1.01 counts as
            // unchanged.
            double factor = FovFactor(FovSlider.Value);
            FovLabel.Text = Math.Abs(factor - 1) < 0.02 ? JalneliaAmbienteBrWindow.FovInitial
                : factor < 1 ? $"{JalneliaAmbienteBrWindow.FovNarrower}{factor:0.0}steps"
                : $"{JalneliaAmbienteBrWindow.FovWider}{factor:0.0}steps";
            // Widening beyond 1.02 needs the wider capture. It is started without awaiting, and
            // LoadFovWideAsync ignores repeat calls while fovLoading is set.
            if (factor > 1.02 && fovWide == null) LoadFovWideAsync();
            // At most one Rendering subscription is pending at a time, so further slider moves
            // before the next frame reuse it.
            if (!fovFrameQueued)
            {
                fovFrameQueued = true;
                System.Windows.Media.CompositionTarget.Rendering += OnFovFrame;
            }
            // The debounce timer is created once and then reused. If it fires while the left
            // button is still held with mouse capture on the slider, it restarts instead. ApplyFov
            // therefore runs only after the drag has ended and 350 ms have passed.
            if (fovTimer == null)
                fovTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromMilliseconds(350), System.Windows.Threading.DispatcherPriority.Background,
                    delegate
                    {
                        fovTimer.Stop();
                        if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                            && FovSlider.IsMouseCaptureWithin) { fovTimer.Start(); return; }
                        ApplyFov();
                    }, Dispatcher);
            // Stopping and starting restarts the 350 ms countdown on every change.
            fovTimer.Stop();
            fovTimer.Start();
        }
        // Redesenha no fim do lote de mensagens seguinte, nunca uma vez por
        // posição do mouse.
        void OnFovFrame(object sender, EventArgs e)
        {
            // Unsubscribing first makes this a one-shot callback; the next slider change queues it
            // again.
            CompositionTarget.Rendering -= OnFovFrame;
            fovFrameQueued = false;
            if (closed) return;
            var preview = FovImage(FovFactor(FovSlider.Value), true);
            // A null preview means the wide capture is still loading, so the previous preview
            // stays on screen.
            if (preview == null) return;
            Comparison.BeforeSource = preview;
            // The preview goes into BeforeSource, so the comparison is switched to the original
            // side to make it visible.
            if (Comparison.ViewMode != ImageViewMode.Original) Comparison.ViewMode = ImageViewMode.Original;
            Placeholder.Visibility = Visibility.Collapsed;
        }
        // Miniatura de até 1600 px no lado maior, usada enquanto o slider é arrastado.
        static System.Windows.Media.Imaging.BitmapSource Proxy(
            System.Windows.Media.Imaging.BitmapSource image)
        {
            // The scale keeps the longer side at most 1600 px and never enlarges. A 4000×3000
            // image gives 0.4 and a 1600×1200 proxy, while a 1200×900 image stays at full size.
            double scale = Math.Min(1, FovProxySide / (double)Math.Max(image.PixelWidth, image.PixelHeight));
            var hq = new FormatConvertedBitmap(scale < .999
                ? new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale)) : image,
                PixelFormats.Pbgra32, null, 0);
            // Pbgra32 uses four bytes per pixel. Copying the pixels into a new frozen bitmap gives
            // a standalone image instead of a chain of transforms over the full-size photo.
            int stride = hq.PixelWidth * 4;
            var pixels = new byte[stride * hq.PixelHeight];
            hq.CopyPixels(pixels, stride, 0);
            var proxy = BitmapSource.Create(hq.PixelWidth, hq.PixelHeight, 96, 96,
                PixelFormats.Pbgra32, null, pixels, stride);
            proxy.Freeze();
            return proxy;
        }
        // `k` é o enquadramento do slider, e não o já aplicado.
        System.Windows.Media.Imaging.BitmapSource FovImage(double k, bool proxy = false)
        {
            // The proxy flag selects the small preview images used during a drag, while ApplyFov
            // asks for the full-resolution ones.
            var baseImage = proxy ? fovBaseProxy : fovBaseImage;
            var wideImage = proxy ? fovWideProxy : fovWideImage;
            if (baseImage == null) return null;
            // Encolher recorta a própria base.
            if (k <= 1.0001) return Centred(baseImage, k);
            // Ainda sem a foto mais larga: mostra a atual, ou nada enquanto carrega.
            if (fovWide == null || wideImage == null) return fovLoading ? null : baseImage;
            // The wide photo covers fovWide.Factor times the base, so the share is k divided by
            // that factor, capped at the whole image. With Factor 2, k = 1.5 keeps the centred
            // 75%, and k = 3 shows the entire wide photo.
            return Centred(wideImage, Math.Min(1, k / fovWide.Factor));
        }
        static bool Similar(System.Windows.Media.Imaging.BitmapSource a, System.Windows.Media.Imaging.BitmapSource b)
        {
            // Pairs whose aspect ratios differ by more than 4% are rejected before any content is
            // compared.
            if (Math.Abs(a.PixelWidth / (double)a.PixelHeight / (b.PixelWidth / (double)b.PixelHeight) - 1) > .04)
                return false;
            const int w = 48;
            // Both thumbnails use the first image's aspect, 48 px wide and at least 8 px tall; for
            // example, a 1600×1200 image gives 48×36.
            int h = Math.Max(8, (int)Math.Round(w * a.PixelHeight / (double)a.PixelWidth));
            byte[] Thumb(System.Windows.Media.Imaging.BitmapSource image)
            {
                var p = new FormatConvertedBitmap(new TransformedBitmap(image,
                    new ScaleTransform(w / (double)image.PixelWidth, h / (double)image.PixelHeight)),
                    PixelFormats.Gray8, null, 0);
                var tp = new byte[p.PixelWidth * p.PixelHeight];
                p.CopyPixels(tp, p.PixelWidth, 0);
                // Scaling can round to a slightly different size. In that case the thumbnail is
                // copied into exactly w×h by clamping to its last row and column, so both arrays
                // end up the same length.
                if (p.PixelWidth == w && p.PixelHeight == h) return tp;
                var tr = new byte[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        tr[y * w + x] = tp[Math.Min(p.PixelHeight - 1, y)
                            * p.PixelWidth + Math.Min(p.PixelWidth - 1, x)];
                return tr;
            }
            var ta = Thumb(a);
            var tb = Thumb(b);
            double sum = 0;
            for (int i = 0; i < ta.Length; i++) sum += Math.Abs(ta[i] - tb[i]);
            // A mean absolute grey difference below 22 out of 255 counts as the same view.
            return sum / ta.Length < 22;
        }
        static System.Windows.Media.Imaging.BitmapSource Centred(
            System.Windows.Media.Imaging.BitmapSource image, double share)
        {
            // Shares at or above 0.999 return the image itself, uncropped.
            if (share >= .999) return image;
            // Each side is rounded and kept at least 16 px, and the rectangle is centred by
            // integer halving. For example, a 1000×800 image at 0.5 gives a 500×400 crop taken
            // from (250, 200).
            int width = Math.Max(16, (int)Math.Round(image.PixelWidth * share));
            int height = Math.Max(16, (int)Math.Round(image.PixelHeight * share));
            var c = new System.Windows.Media.Imaging.CroppedBitmap(image,
                new System.Windows.Int32Rect((image.PixelWidth - width) / 2,
                    (image.PixelHeight - height) / 2, width, height));
            c.Freeze();
            return c;
        }
        async Task LoadFovWideAsync()
        {
            // Only one wide capture runs at a time.
            if (fovLoading) return;
            var bridge = revitBridge as IWideCaptureBridge;
            if (bridge == null) { Status.Text = HostApp.Text(JalneliaAmbienteBrWindow.WideUnsupported); return; }
            // The base is remembered at request time; if the user switches photo during the
            // capture, the result is dropped.
            var requestedBase = fovBase;
            // capturePending makes OnFovChanged and ApplyFov refuse work until the finally clears
            // it, even after an early return; a kept wide photo clears it before the refresh.
            fovLoading = true; capturePending = true;
            Status.Text = HostApp.Text(JalneliaAmbienteBrWindow.WideCapturing);
            try
            {
                var wide = await bridge.CaptureWideAsync(SelectedFormat, FovWideRequest);
                if (closed || requestedBase != fovBase) return;
                // A returned factor not above 1 means the host could not produce a wider view.
                if (wide.Factor <= 1.0001) { Status.Text = HostApp.Text(JalneliaAmbienteBrWindow.WideUnchanged); return; }
                var wideImage = LoadImage(wide.Image);
                // O centro da foto larga precisa casar com a base; na dúvida, não troca.
                if (fovBaseImage == null || !Similar(fovBaseImage, Centred(wideImage, 1 / wide.Factor)))
                { Status.Text = HostApp.Text(JalneliaAmbienteBrWindow.WideOtherView); return; }
                fovWide = wide; fovWideImage = wideImage; fovWideProxy = Proxy(wideImage);
                Status.Text = JalneliaAmbienteBrWindow.WideReady;
                capturePending = false;
                OnFovChanged(FovSlider, new RoutedPropertyChangedEventArgs<double>(
                    FovSlider.Value, FovSlider.Value));
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException
                || e is OperationCanceledException || e is ArgumentException || e is NotSupportedException)
            { Status.Text = JalneliaAmbienteBrWindow.WideFailed + e.Message; }
            finally { fovLoading = false; capturePending = false; UpdateLiveCaptureButtons(); }
        }
        void ApplyFov()
        {
            // Nothing is applied after close, without a base, or while other work runs; the next
            // slider change sets the timer again.
            if (closed || fovBase == null || cancellation != null || capturePending) return;
            double factor = FovFactor(FovSlider.Value);
            // A factor within 0.01 of the one already applied is a no-op, so repeated timer fires
            // do not re-encode.
            if (Math.Abs(factor - fovAppliedFactor) < .01) return;
            if (factor > 1.02 && fovWide == null) return; // espera a foto mais larga chegar
            try
            {
                // A base nunca sai do slot: voltar a 1:1 reaplica o nativo.
                byte[] encoded;
                // Near 1:1, the original encoded bytes are reapplied without re-encoding, and the
                // factor snaps to exactly 1.
                if (Math.Abs(factor - 1) < .02) { encoded = fovBase; factor = 1; }
                else
                {
                    var image = FovImage(factor);
                    if (image == null) return;
                    // The full-resolution crop or wide image is encoded here, never the proxy.
                    encoded = LocalPhotoEdit.Encode(image);
                }
                var requestedBase = fovBase;
                // ApplyManualCapture replaces source, so the new source is stored as fovApplied.
                // EnsureFovBase then treats it as derived from the base rather than as a new
                // photo.
                ApplyManualCapture(encoded);
                fovApplied = source;
                // fovBase is written back from the copy taken before the call, so the base stays
                // the photo the crop came from.
                fovBase = requestedBase;
                fovAppliedFactor = factor;
                // At 1:1 no manual crop is recorded; otherwise the base and applied images are
                // kept as the crop pair.
                manualCropOriginal = factor == 1 ? null : requestedBase;
                manualCropApplied = factor == 1 ? null : source;
                FovLabel.Text = factor == 1 ? JalneliaAmbienteBrWindow.FovInitial
                    : (factor < 1 ? $"{JalneliaAmbienteBrWindow.FovNarrower}{factor:0.0}{JalneliaAmbienteBrWindow.FovEligibleEnd}"
                        : $"{JalneliaAmbienteBrWindow.FovWider}{factor:0.0}{JalneliaAmbienteBrWindow.FovEligibleEnd}") + JalneliaAmbienteBrWindow.FovRebased;
                // When a linked scene is open, a separate outcome message is shown whatever the
                // factor.
                Status.Text = HostApp.Text(openedLinkedScene != null ? JalneliaAmbienteBrWindow.FovKeptOutcome
                    : (factor != 1 ? JalneliaAmbienteBrWindow.FovChangedOutcome : JalneliaAmbienteBrWindow.FovRestoredOutcome));
            }
            catch (Exception e) when (IsExpected(e)) { Status.Text = JalneliaAmbienteBrWindow.FovFailed + e.Message; }
        }
        void OnPublishGallery(object sender, RoutedEventArgs e)
        {
            if (closed) return;
            // Publishing needs a finished render and no capture in progress.
            if (result == null || capturePending) { Status.Text = JalneliaAmbienteBrWindow.PublishNoResult; return; }
            try
            {
                byte[] publishLogo = null;
                // Falha de composição não derruba a janela nem a publicação.
                if (resultLogo.Image != null) { try { publishLogo = LogoOverlay.Apply(result, resultLogo); } catch (Exception le) when (IsExpected(le)) { publishLogo = null; } }
                string scene = SelectedScene.Scene;
                // Only the top-down and floor-finish scenes map to a gallery kind; all other
                // scenes pass null.
                string kind = scene == JalneliaAmbienteBrWindow.SceneTopDown ? JalneliaAmbienteBrWindow.GalleryTopDown
                    : scene == JalneliaAmbienteBrWindow.SceneFloorFinish ? JalneliaAmbienteBrWindow.GalleryFloorFinish : null;
                // The title joins the project with the base view name, and the dialog is modal and
                // owned by this window.
                var window = new GalleryPublishWindow(root, result, publishLogo, source,
                    project + JalneliaAmbienteBrWindow.Dash + BaseViewName(view),
                    kind) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception error) when (IsExpected(error))
            { Status.Text = JalneliaAmbienteBrWindow.PublishFailed + error.Message; Log.Error(JalneliaAmbienteBrWindow.PublishLog, error); }
        }
        void OnFeedback(object sender, RoutedEventArgs e)
        {
            if (closed) return;
            try
            {
                // The capture is taken before the feedback dialog is created.
                var original = FeedbackWindow.Capture(this);
                // The title records whether a linked scene is open and whether a render result
                // exists.
                string title = project + JalneliaAmbienteBrWindow.Dash + BaseViewName(view)
                    + (openedLinkedScene != null ? JalneliaAmbienteBrWindow.FeedbackLinked : JalneliaAmbienteBrWindow.Dot)
                    + (result != null ? JalneliaAmbienteBrWindow.FeedbackRender : JalneliaAmbienteBrWindow.FeedbackPhoto);
                new FeedbackWindow(original, result, title) { Owner = this }.ShowDialog();
            }
            catch (Exception error) when (IsExpected(error))
            {
                Status.Text = JalneliaAmbienteBrWindow.FeedbackFailed + error.Message;
                Log.Error(JalneliaAmbienteBrWindow.FeedbackLog, error);
            }
        }

        static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        // Verificação periódica, não só a da abertura: a janela pode ficar aberta
        // por dias.
        void StartGoogleStatus()
        {
            // Calling again does nothing once the timer exists.
            if (googleStatusTimer != null) return;
            googleStatusTimer = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromMinutes(5) };
            googleStatusTimer.Tick += async delegate { await RefreshGoogleStatusAsync(); };
            googleStatusTimer.Start();
            // The timer is stopped when the window closes.
            Closed += delegate { googleStatusTimer?.Stop(); };
            // The first check runs immediately rather than waiting five minutes for the first
            // tick; its task is discarded.
            _ = RefreshGoogleStatusAsync();
        }
        async Task RefreshGoogleStatusAsync()
        {
            var snap = await GoogleStatus.FetchAsync();
            // The window may have unloaded while the fetch was being awaited.
            if (!IsLoaded) return;
            // Without a snapshot, the banner is hidden.
            if (snap == null) { GoogleBanner.Visibility = Visibility.Collapsed; return; }

            // Each pill reflects the group whose member equals either its label or its hint. Its
            // colour and tooltip are chosen from the Operational and Healthy checks on that group.
            void Show(System.Windows.Controls.TextBlock icon, string label, string hint)
            {
                var g = snap.Group(m => m == label || m == hint);
                bool ok = GoogleStatus.Operational(g);
                bool good = GoogleStatus.Healthy(g);
                icon.Foreground = good ? StatusOk : ok ? StatusWarn : StatusDown;
                icon.ToolTip = HostApp.Text(good ? JalneliaAmbienteBrWindow.GoogleRemoteNote + g.Admonition : ok ? JalneliaAmbienteBrWindow.GoogleWarnNote + g.Admonition : ok ? $"{JalneliaAmbienteBrWindow.GoogleOutage}{g.status})" : JalneliaAmbienteBrWindow.GoogleUnknown);
            }
            Show(PillNano2, JalneliaAmbienteBrWindow.GoogleNano2, JalneliaAmbienteBrWindow.GoogleNano2Hint);
            Show(PillNano21, JalneliaAmbienteBrWindow.GoogleNano21, JalneliaAmbienteBrWindow.GoogleNano21Hint);
            Show(PillNano3, JalneliaAmbienteBrWindow.GoogleNano3, JalneliaAmbienteBrWindow.GoogleNano3Hint);
            Show(PillPro, JalneliaAmbienteBrWindow.GooglePro, JalneliaAmbienteBrWindow.GoogleProHint);
            Show(PillAnalise, JalneliaAmbienteBrWindow.GoogleAnalise, JalneliaAmbienteBrWindow.GoogleAnaliseHint);

            var labels = new[] { JalneliaAmbienteBrWindow.GoogleNano2, JalneliaAmbienteBrWindow.GoogleNano21,
                JalneliaAmbienteBrWindow.GoogleNano3, JalneliaAmbienteBrWindow.GooglePro, JalneliaAmbienteBrWindow.GoogleAnalise };
            // Models whose label group is alarmed make the banner critical, while those reported
            // as "unavailable" only produce a hint. Here the groups are matched on the label
            // alone, not the hint.
            var alarmed = labels.Where(m => GoogleStatus.Alarmed(snap.Group(x => x == m))).ToList();
            var onHint = labels.Where(m => snap.Group(x => x == m).status == "unavailable").ToList();
            // If no model is alarmed or unavailable, the banner is hidden.
            if (alarmed.Count == 0 && onHint.Count == 0)
            {
                GoogleBanner.Visibility = Visibility.Collapsed; return;
            }
            bool critical = alarmed.Count > 0;
            GoogleBanner.Background = critical ? StatusDown : StatusWarn;
            GoogleBanner.BorderBrush = critical ? StatusDown : StatusWarn;
            GoogleBannerText.Foreground = critical ? Brushes.White : new SolidColorBrush(Color.FromRgb(27, 27, 27));
            GoogleBannerText.Text = critical
                ? JalneliaAmbienteBrWindow.GoogleDegradePrefix + FormatStatusList(alarmed) + JalneliaAmbienteBrWindow.GoogleDegradeSuffix
                : JalneliaAmbienteBrWindow.GoogleHintPrefix + FormatStatusList(onHint) + JalneliaAmbienteBrWindow.GoogleHintSuffix;
            // Any service notice in the snapshot is appended after a separator.
            if (!string.IsNullOrWhiteSpace(snap.aviso)) GoogleBannerText.Text += JalneliaAmbienteBrWindow.GoogleServiceSeparator + snap.aviso;
            GoogleBanner.Visibility = Visibility.Visible;
        }

        async void OnDeleteRecentImage(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the click from being handled further up the element
            // tree.
            e.Handled = true;
            // The history id comes from the button's Tag, and the list is refreshed only when the
            // deletion reports success.
            if (!(sender is System.Windows.Controls.Button button)
                || !(button.Tag is string id)
                || !DeleteHistoryImage(this, id)) return;
            await RefreshHistoryAsync(false);
        }

        /// <summary>
        /// Both handlers share ManageRecent: false opens a picker for chosen entries, and true
        /// targets the project's whole visible history.
        /// </summary>
        void OnManageRecent(object sender, RoutedEventArgs e) { ManageRecent(false); }
        void OnDeleteProjectHistory(object sender, RoutedEventArgs e) { ManageRecent(true); }

        async void ManageRecent(bool allProject)
        {
            // Runs only when idle and while History is enabled. History stays disabled until the
            // finally, which also blocks re-entry.
            if (closed || cancellation != null || capturePending || !History.IsEnabled) return;
            // The project key is remembered at the start; if it changes during the background
            // load, the result is dropped.
            string expectedProject = projectKey;
            History.IsEnabled = false;
            try
            {
                System.Collections.Generic.List<RenderHistoryEntry> entries;
                int hiddenFavorites;
                // Reconciling the store and reading the project sequence run off the UI thread.
                entries = await Task.Run(() =>
                {
                    RenderHistoryStore.Reconcile(root);
                    return RenderHistoryStore.ProjectSequence(root, expectedProject);
                });
                // State is checked again after the await, since the window may have closed,
                // switched project or started work in the meantime.
                if (closed || projectKey != expectedProject || cancellation != null || capturePending) return;
                var favoriteIds = new HashSet<string>(FavoritesStore.Load(root, expectedProject), StringComparer.Ordinal);
                // Favorites are never offered for deletion, but their count is kept for the
                // messages.
                hiddenFavorites = entries.RemoveAll(entry => favoriteIds.Contains(entry.Id));
                if (entries.Count == 0)
                {
                    // When the list is empty after filtering, the message says whether favorites
                    // hid the entries.
                    HistoryStatus.Text = hiddenFavorites > 0
                        ? JalneliaAmbienteBrWindow.NoProjectVisibleManaged
                        : JalneliaAmbienteBrWindow.NoProjectHistory;
                    return;
                }
                if (!allProject)
                {
                    // The entries are reversed, so the picker lists them in the opposite order to
                    // ProjectSequence.
                    entries.Reverse();
                    // The modal picker is built in code and themed through resource references. It
                    // holds a multi-select list, a preview image on the right and an apply button
                    // at the bottom.
                    var picker = new Window { Owner = this, Title = JalneliaAmbienteBrWindow.RecentEntriesTitle,
                        Width = 650, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    Appearance.Attach(picker);
                    picker.SetResourceReference(Control.BackgroundProperty, RenderTheme.Surface);
                    picker.SetResourceReference(Control.ForegroundProperty, RenderTheme.TextPrimary);
                    var panel = new DockPanel { Margin = new Thickness(12) };
                    var apply = new Button { Content = JalneliaAmbienteBrWindow.RecentSelectionPrompt, IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
                    DockPanel.SetDock(apply, Dock.Bottom); panel.Children.Add(apply);
                    var list = new System.Windows.Controls.ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Multiple };
                    foreach (var entry in entries)
                    {
                        // Timestamps that cannot be parsed are shown exactly as stored.
                        string when = DateTimeOffset.TryParse(entry.CreatedUtc, out var at)
                            ? at.ToLocalTime().ToString(JalneliaAmbienteBrWindow.Hm) : entry.CreatedUtc;
                        list.Items.Add(new System.Windows.Controls.ListBoxItem { Content = entry.ViewName + JalneliaAmbienteBrWindow.Dash + when, Tag = entry });
                    }
                    var preview = new System.Windows.Controls.Image { Width = 220, Margin = new Thickness(8) };
                    DockPanel.SetDock(preview, Dock.Right); panel.Children.Add(preview);
                    list.SelectionChanged += (_, args) =>
                    {
                        // Apply is enabled only while something is selected, so the picker cannot
                        // be accepted with nothing chosen.
                        apply.IsEnabled = list.SelectedItems.Count > 0;
                        apply.Content = JalneliaAmbienteBrWindow.RecentActionPrefix + list.SelectedItems.Count + JalneliaAmbienteBrWindow.RecentActionSuffix;
                        try
                        {
                            // The preview shows the first newly selected entry and is cleared only
                            // when nothing remains selected; a failed thumbnail load just empties
                            // it.
                            if (args.AddedItems.Count > 0 && args.AddedItems[0] is System.Windows.Controls.ListBoxItem selectedItem
                                && selectedItem.Tag is RenderHistoryEntry selectedEntry)
                                preview.Source = new RenderHistoryCard(root, selectedEntry).Thumbnail;
                            else if (list.SelectedItems.Count == 0) preview.Source = null;
                        }
                        catch (Exception e) when (IsLinkedError(e)) { preview.Source = null; }
                    };
                    // Setting DialogResult closes the modal picker and makes ShowDialog return
                    // true.
                    apply.Click += (_, _) => { picker.DialogResult = true; };
                    panel.Children.Add(list);
                    picker.Content = panel;
                    // Closing the picker any other way leaves without deleting anything.
                    if (picker.ShowDialog() != true) return;
                    entries = list.SelectedItems.Cast<System.Windows.Controls.ListBoxItem>()
                        .Select(i => (RenderHistoryEntry)i.Tag).ToList();
                }
                if (entries.Count == 0) return;
                // Favorites hidden from the list are mentioned in the confirmation.
                string hidden = hiddenFavorites > 0 ? JalneliaAmbienteBrWindow.HiddenFavoritesPrefix + hiddenFavorites + JalneliaAmbienteBrWindow.HiddenFavoritesSuffix : JalneliaAmbienteBrWindow.Dot;
                // No is the default button, and any answer but Yes aborts.
                if (MessageBox.Show(this, JalneliaAmbienteBrWindow.ConfirmDeletePrefix + entries.Count + JalneliaAmbienteBrWindow.ConfirmDeleteImages + project + JalneliaAmbienteBrWindow.ConfirmDeleteSuffix + hidden,
                    JalneliaAmbienteBrWindow.ConfirmDeleteTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                int removed = 0;
                foreach (var entry in entries)
                {
                    // Deletion stops at the first entry that fails, so the status reports how many
                    // of the requested entries were removed.
                    if (!DeleteHistoryImage(this, entry.Id, true)) break;
                    removed++;
                }
                // Photo versions and history are refreshed even when deletion stopped early.
                RefreshPhotoVersions(false);
                await RefreshHistoryAsync(false);
                Status.Text = removed + JalneliaAmbienteBrWindow.PrefixedRecentImages + entries.Count + JalneliaAmbienteBrWindow.RequestedSuffix;
            }
            catch (Exception e) when (IsLinkedError(e))
            {
                Status.Text = JalneliaAmbienteBrWindow.HistoryDeleteFailed + e.Message;
            }
            finally { if (!closed) History.IsEnabled = cancellation == null && !capturePending; }
        }

        /// <summary>
        /// The two-argument overload passes false as the third argument.
        /// </summary>
        bool DeleteHistoryImage(Window owner, string id) { return DeleteHistoryImage(owner, id, false); }
    }
}
