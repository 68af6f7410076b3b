/*
 * Drives the render window: it ends the onboarding tour, offers and installs add-in updates, links
 * the quality segment buttons to their combo boxes, saves, copies and locates result photos,
 * captures views from the model, and uninstalls the add-in. Two fields act as a shared busy guard:
 * `cancellation` is non-null while work runs and `capturePending` is true during a capture, so a
 * second capture or a tab switch started meanwhile is refused. `closed` is checked again after
 * each await because the window can close while a bridge call is pending. `pendingUpdate` is
 * written by `CheckForUpdateAsync` and read by `OnUpdate`. The constructor fills controls only
 * after `InitializeComponent` and calls `InitializeStudio` last.
 */
using System; using System.Diagnostics; using System.IO; using akx;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging;
using System.Threading; using System.Threading.Tasks; using System.Linq; using System.ComponentModel; using GeminiInput = System.Windows.Input; using GeminiKeyboard = System.Windows.Input.Keyboard;
using System.Collections.Generic; using System.Net.Http; using System.Runtime.InteropServices;
namespace CyteVan;
public partial class GeminiApiWindow : Window, IFloorPlanHost
{
 /// <summary>
 /// Removes the tour overlay and unhooks its key handler, then writes a flag file only when the
 /// tour was finished or its opt-out box was ticked.
 /// </summary>
 void EndTour(bool finished)
 {
 // A second call finds `tourLayer` null and does nothing, so the overlay and the key handler are
 // never removed twice.
 if (tourLayer == null) return;
 bool never = finished || tourNever?.IsChecked == true; // Fora da faixa no Cancelar/X também deve contar: a pessoa disse explicitamente "não mostrar de novo"
 PreviewKeyDown -= OnTourKey;
 if (tourLayer.Parent is Panel host) host.Children.Remove(tourLayer);
 tourLayer = null; tourNever = null;
 if (!never) return;
 // The folder is created first so the write works on a first run; write errors are ignored, so
 // ending the tour never throws.
 try { Directory.CreateDirectory(Path.GetDirectoryName(TourFlag)); File.WriteAllText(TourFlag, DateTime.UtcNow.ToString(bhk.gT())); }
 catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
 }

 /// <summary>
 /// Asks for a newer add-in version, giving up after 15 seconds; a found version is shown on the
 /// update button, e.g. "2.4.1" from `ToString(3)`.
 /// </summary>
 async Task CheckForUpdateAsync()
 {
 try
 {
 using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
 // The result is stored even when null; a null result returns before the button is touched, so it
 // keeps whatever state it had.
 if ((pendingUpdate = await PluginUpdates.CheckAsync(timeout.Token)) == null) return;
 UpdateButton.Content = bhk.aIC() + pendingUpdate.Version.ToString(3); UpdateButton.Visibility = Visibility.Visible;
 }
 catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { }
 }

 /// <summary>
 /// Confirms with the user, then downloads (up to 10 minutes) and applies the update; only the
 /// listed exception types are caught.
 /// </summary>
 async void OnUpdate(object sender, RoutedEventArgs e)
 {
 // Reads `pendingUpdate` once into a local, so a later check cannot swap the version between the
 // dialog and the download.
 var update = pendingUpdate; if (update == null) return;
 // Blank notes get a fixed text; other notes are trimmed and get a prefix.
 string notes = string.IsNullOrWhiteSpace(update.Notes) ? bhk.bD() : bhk.aJK() + update.Notes.Trim();
 // The closing line of the dialog depends on which host application is running.
 string closingNote = HostApp.Name == bhk.hf() ? bhk.aJL() : bhk.aJk();
 if (MessageBox.Show(this, $"{bhk.aJl()}{update.Version.ToString(3)}{bhk.aJM()}{PluginUpdates.Current.ToString(3)}{bhk.aw()}{notes}{bhk.bE()}{closingNote}", bhk.aJm(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
 // Disabling the button stops a second click from starting a parallel download.
 UpdateButton.IsEnabled = false; UpdateButton.Content = bhk.aJN();
 try
 {
 using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
 var package = await PluginUpdates.DownloadAsync(update, timeout.Token);
 var message = await PluginUpdates.ApplyAsync(package);
 UpdateButton.Content = bhk.aJn();
 Status.Text = message;
 MessageBox.Show(this, message, bhk.aJm());
 }
 catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
 {
 // Puts back the same label that `CheckForUpdateAsync` set, so the user can retry.
 UpdateButton.IsEnabled = true; UpdateButton.Content = bhk.aIC() + update.Version.ToString(3);
 MessageBox.Show(this, bhk.aJO() + ex.Message, bhk.aJm(), MessageBoxButton.OK, MessageBoxImage.Warning);
 }
 }

 /// <summary>
 /// Each header button passes its own fixed key to `OpenWorkspaceTool`.
 /// </summary>
 void OnHeaderHelp(object sender, RoutedEventArgs e) => OpenWorkspaceTool(bhk.vA());

 void OnHeaderSettings(object sender, RoutedEventArgs e) => OpenWorkspaceTool(bhk.va());

 void OnOpenDetailTool(object sender, RoutedEventArgs e) => OpenWorkspaceTool(bhk.If());

 void OnOpenReferenceTab(object sender, RoutedEventArgs e)
 {
 // The tab is not changed while a generation or capture is running.
 if (cancellation != null || capturePending) return;
 WorkspaceTabs.SelectedItem = ReferenceTab;
 }

 void OnResolutionSegment(object sender, RoutedEventArgs e)
 {
 // Each radio's `Tag` holds its combo index as text; a missing, non-numeric or out-of-range tag is
 // ignored. `syncingQuality` stops the Checked events raised by `SyncWorkflowSegments` from
 // writing back into the combo.
 if (syncingQuality || Resolution == null || sender is not RadioButton { Tag: string rawIndex } || !int.TryParse(rawIndex, out int index) || index < 0 || index >= Resolution.Items.Count) return;
 // Setting the same index again is skipped, so no extra SelectionChanged is raised.
 if (Resolution.SelectedIndex != index) Resolution.SelectedIndex = index;
 }

 void OnAnalysisDepthSegment(object sender, RoutedEventArgs e)
 {
 if (syncingQuality || AnalysisDepth == null || sender is not RadioButton { Tag: string rawIndex } || !int.TryParse(rawIndex, out int index) || index < 0 || index >= AnalysisDepth.Items.Count) return;
 if (AnalysisDepth.SelectedIndex != index) AnalysisDepth.SelectedIndex = index;
 }

 void SyncWorkflowSegments() // Espelha a fonte técnica na apresentação dos passos; as atribuições condicionais são idempotentes
 {
 // Runs only once all five radios exist.
 if (Resolution2K == null || Resolution4K == null || AnalysisQuick == null || AnalysisBalanced == null || AnalysisDeep == null)
 return;
 syncingQuality = true;
 try
 {
 // No radio stands for resolution index 0, so selecting index 0 clears both `Resolution2K` and
 // `Resolution4K`.
 Resolution2K.IsChecked = Resolution?.SelectedIndex == 1;
 Resolution4K.IsChecked = Resolution?.SelectedIndex == 2;
 AnalysisQuick.IsChecked = AnalysisDepth?.SelectedIndex == 0;
 AnalysisBalanced.IsChecked = AnalysisDepth?.SelectedIndex == 1;
 AnalysisDeep.IsChecked = AnalysisDepth?.SelectedIndex == 2;
 }
 finally { syncingQuality = false; }
 }
 /// <summary>
 /// Shows the comparison's save button, binds its enabled state to the `Save` control, and routes
 /// its actions and Ctrl+S to the save, copy and locate handlers.
 /// </summary>
 void HookImageSave()
 {
 Comparison.SaveButton.Visibility = Visibility.Visible;
 Comparison.SaveButton.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(bhk.aaJ()) { Source = Save });
 // Each action text is matched against four fixed values; an unmatched action does nothing.
 Comparison.SaveRequested += action => { if (action == bhk.FW()) OnSave(this, new RoutedEventArgs()); else if (action == bhk.acK()) OnSaveClean(this, new RoutedEventArgs()); else if (action == bhk.ack()) CopyPhoto(); else if (action == bhk.acL()) ShowPhotoFile(); };
 PreviewKeyDown += (_, key) =>
 {
 // Modifiers must equal Control exactly, so Ctrl+Shift+S does not save; marking the key handled
 // stops it from going further.
 if (key.Key == GeminiInput.Key.S && GeminiKeyboard.Modifiers == GeminiInput.ModifierKeys.Control && Save.IsEnabled && result != null)
 {
 key.Handled = true; OnSave(this, new RoutedEventArgs());
 }
 };
 }

 void CopyPhoto()
 {
 // Copies the displayed version when there is one, otherwise the raw result; clipboard failures
 // arrive as `ExternalException`.
 if (result == null) return; try { Clipboard.SetImage(LoadImage(displayResult ?? result)); Status.Text = bhk.aBd(); }
 catch (Exception ex) when (IsExpected(ex) || ex is ExternalException) { Status.Text = bhk.aBE() + ex.Message; }
 }

 void ShowPhotoFile()
 {
 // The result's session id must be known before its file can be found.
 string id = currentResultSessionId;
 if (id == null) { Status.Text = bhk.aBe(); return; }
 try
 {
 var entry = RenderHistoryStore.ReadSession(root, id); string file = GeminiSessionStore.ResultPath(root, entry);
 // A missing file is turned into an exception so the one catch below reports it like the other
 // failures.
 if (!File.Exists(file)) throw new FileNotFoundException(bhk.aBF());
 // Starts a shell process with the file path placed between two fixed strings.
 Process.Start(new ProcessStartInfo(bhk.aBf(), bhk.aBG() + file + bhk.tM()) { UseShellExecute = true });
 }
 catch (Exception ex) when (IsExpected(ex) || ex is Win32Exception) { Status.Text = bhk.bu() + ex.Message; }
 }

 async void OnPickView(object sender, RoutedEventArgs e)
 {
 if (closed || cancellation != null || capturePending) return;
 // Picking views needs a bridge that can list linked views.
 if (revitBridge is not ILinkedViewsBridge bridge) { Status.Text = HostApp.Text(bhk.aJd()); return; }
 if (!FinishDrawer(false)) return;
 // Set before the await, so the busy guards in the other handlers refuse work while views are
 // listed.
 capturePending = true;
 SetBusy(true);
 Status.Text = HostApp.Text(bhk.aJE());
 List<LinkedViewOption> views;
 try
 {
 views = await bridge.ListViewsAsync(projectKey);
 }
 catch (Exception ex) when (IsExpected(ex))
 {
 if (!closed) Status.Text = HostApp.Text(bhk.aJe()) + ex.Message;
 return;
 }
 finally
 {
 // Clears the busy state on success and on failure alike; `SetBusy` is skipped if the window has
 // closed.
 capturePending = false;
 if (!closed) SetBusy(false);
 }
 // The window may have closed while the views were listed.
 if (closed) return;
 if (views.Count == 0) { Status.Text = HostApp.Text(bhk.aJF()); return; }
 // Groups past renders by exact view name (case-sensitive), so the picker can show how many
 // versions each view has.
 var history = new Dictionary<string, List<RenderHistoryEntry>>(StringComparer.Ordinal);
 try
 {
 foreach (var entry in RenderHistoryStore.ProjectSequence(root, projectKey))
 {
 if (!history.TryGetValue(entry.ViewName, out var versions)) history[entry.ViewName] = versions = new(); versions.Add(entry); // ProjectSequence é em ordem cronológica
 }
 }
 catch (Exception ex) when (IsExpected(ex)) { Log.Info(bhk.aJf() + ex.Message); } // Seletor sem as miniaturas já é útil
 // For each view name the picker gets a count and a thumbnail, e.g. a view with 3 saved renders
 // gives (3, thumbnail of the third); views with none give (0, null).
 var picker = new ViewPickerWindow(views, view,
 n => history.TryGetValue(n, out var both) && both.Count > 0
 ? (both.Count, PhotoThumbnail(both[^1])) // Sempre a foto mais recente
 : (0, null))
 { Owner = this };
 // The picker takes this window's appearance, button and text box styles, and brushes.
 Appearance.Attach(picker);
 picker.Resources[typeof(Button)] = FindResource(typeof(Button));
 picker.Resources[typeof(TextBox)] = FindResource(typeof(TextBox));
 picker.SetResourceReference(BackgroundProperty, bhk.hs()); picker.SetResourceReference(ForegroundProperty, bhk.iV());
 if (picker.ShowDialog() != true || picker.Selection is not { } option) return;
 // Copies the key and project name now, so the capture lambda uses these values even if the fields
 // change.
 string key = projectKey, name = project;
 // Durante a captura o projeto em aberto já é outro — o pedido guarda projeto e vista antes
 await CaptureFromRevitAsync(true, false, false, false, null, true, async () =>
 {
 // Uses `CaptureAndBindAsync` when the bridge offers it; otherwise it falls back to a plain view
 // capture.
 var linked = revitBridge is IViewPickerBridge viewBridge ? await viewBridge.CaptureAndBindAsync(root, key, option.Id) : await bridge.CaptureViewAsync(root, key, option.Id);
 return new RevitCaptureResult(linked.Image, key, name, linked.View, false);
 });
 }

 void OnUninstallPlugin(object sender, RoutedEventArgs e)
 {
 if (uninstallStarted) return;
 // Uninstalling is refused while a generation or capture is running.
 if (cancellation != null || capturePending) { MessageBox.Show(this, bhk.aBg(), bhk.jb()); return; }
 // When Windows manages the install, its uninstall page is opened instead, and this window does
 // nothing else.
 if (PluginUninstaller.ManagedByWindows)
 {
 try { PluginUninstaller.OpenWindowsUninstall(); Status.Text = bhk.aBH(); }
 catch (Exception ex) when (ex is IOException or Win32Exception) { MessageBox.Show(this, ex.Message, bhk.aBh(), MessageBoxButton.OK, MessageBoxImage.Warning); }
 return;
 }
 // The confirm dialog defaults to No.
 if (MessageBox.Show(this, bhk.aBI(), bhk.aBh(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
 try
 {
 PluginUninstaller.Start();
 // The flag is set only after `Start` succeeds, so a failed start can be retried.
 uninstallStarted = true; UninstallPlugin.IsEnabled = false;
 Status.Text = bhk.aBi();
 }
 catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
 { MessageBox.Show(this, ex.Message, bhk.aBJ(), MessageBoxButton.OK, MessageBoxImage.Error); }
 }
 public GeminiApiWindow(string root, byte[] source, string project, string view, IGeminiRenderer renderer = null, IGeminiPromptAnalyzer analyzer = null, string projectKey = null)
 {
 // Appearance is loaded from `root` and applied before `InitializeComponent` runs.
 Appearance.Load(root).Apply();
 InitializeComponent(); FloorPlan.Attach(this); HookChatDrop(); SpellChecking.Enable();
 Loaded += (_, _) => { // Janela arrastada para outro monitor: a magnitude da ampliação precisa da DPI desse monitor, e o provedor de proporção não dispara — recalcula com o WebView em posição. Atribuído uma vez; cada WebView guarda a própria resposta.
  GeminiPerspectiveTool.RecalculateScale(ConvexCanvas, PerspectiveImage); MaterialReferenceTool.RecalculateScale(ConvexCanvas, MaterialReferenceImage);
  // Example: a 600-wide preview of a 1200×800 image gets a minimum height of 600·800/1200 = 400;
  // with no image width it falls back to 272.
  ImageScaleGuard.Hook(MatrixPreview, (w, h) => MatrixPreviewSurface.MinHeight = w > 0 ? MatrixPreview.ActualWidth * h / w : 272); ImageScaleGuard.Recompute(MatrixPreview); // Foto alta: escala pela largura e rola as curvas — nada some
 };
 // Files may be dropped only while `UseMatrix` is unchecked and generation is possible.
 FileDrop.Hook(MatrixPreview, DroppedPaths, () => UseMatrix.IsChecked != true && Generate.IsEnabled, null);
 double minWidth = Width, minHeight = Height; var work = SystemParameters.WorkArea;
 // The designed size is clamped to the work area, e.g. a 1400-wide design on a 1280-wide area
 // opens 1280 wide.
 Width = Math.Min(minWidth, work.Width); Height = Math.Min(minHeight, work.Height);
 Appearance.Attach(this);
 Comparison.PhotoVersions.SelectionChanged += OnPhotoVersionChanged;
 string version = typeof(GeminiApiWindow).Assembly.GetName().Version?.ToString(3);
 PluginVersion.Text = bhk.aBj() + version; Title = $"{bhk.aBK()}{version}{bhk.aBk()}";
 this.root = root; timingTimer.Tick += UpdateElapsed; this.source = source; this.project = project; this.view = view;
 this.renderer = renderer ?? GeminiImageClient.CreateDefault();
 // The analyzer reads the selected depth on each call, so a depth chosen later is used.
 this.analyzer = analyzer ?? GeminiPromptClient.CreateDefault(() => SelectedAnalysisDepth);
 // Without a given key, one is derived from the project name.
 keyStore = new GeminiKeyStore(root); this.projectKey = projectKey ?? GeminiProjectStore.KeyFromModel(bhk.bD(), project, bhk.Pn());
 // A logo that fails to load is reported in the status line, and the window still opens.
 try { professionalLogo = LogoSnapshot.LoadFolder(LogoSnapshot.ProfileFolder(root)); }
 catch (Exception ex) when (IsExpected(ex)) { Status.Text = bhk.aBL() + ex.Message; }
 // These lambdas read `this.root`, `this.projectKey` and `this.project` when they run, not the
 // constructor arguments, so later changes to these fields are seen.
 Textures.Configure(root, () => ApiKey.Password);
 Textures.ClearPromptFinishes = () => GeminiProjectStore.ClearPromptAppliedFinishes(this.root, this.projectKey, this.project); // Prompt é o conversor de texto — troca ⇒ esquece o que ele tinha aplicado, nos dois sentidos
 Textures.SyncAppliedFinishes = () => revitBridge is ITextureInspector ins ? ins.InspectAppliedFinishesAsync(this.projectKey) : Task.FromResult(""); // Revit é a fonte da verdade — o que o modelo tem de fato
 Textures.BusyChanged += GeminiBusy;
 References.SwitchProject(root, this.projectKey, project);
 References.ReadApiKey = () => ApiKey.Password;
 // Without an `IRenderViewBridge`, the capture is the PNG of the comparison's before image.
 References.ReadCapture = async () => revitBridge is IRenderViewBridge hostedView ? await hostedView.CaptureViewAsync() : PngBytes(Comparison.BeforeSource);
 References.ReferencesChanged += UpdateMaterialsSummary;
 Comparison.BeforeSource = LoadImage(source);
 ImageFormat.ItemsSource = RenderFormats.All; SetFormatSelection(RenderFormats.All[0]);
 SceneType.ItemsSource = RenderSceneOptions.Scenes; SceneType.SelectedIndex = 0;
 SceneAtmosphere.ItemsSource = RenderSceneOptions.Atmospheres; SceneAtmosphere.SelectedIndex = 0;
 SceneLights.ItemsSource = RenderSceneOptions.LightStates; SceneLights.SelectedIndex = 0;
 ViewLabel.Text = project + bhk.BZ() + view;
 // Index 1 of `Resolution` is the one `SyncWorkflowSegments` shows as the 2K radio.
 Prompt.Text = bhk.aBl(); Model.SelectedIndex = 0; Resolution.SelectedIndex = 1;
 UpdateCost(); RefreshEstimates(); LoadProjectReference(); LoadSavedKey();
 if (string.IsNullOrWhiteSpace(ApiKey.Password)) { GeminiKeyGuide.IsExpanded = true; Loaded += (_, _) => MessageBox.Show(this, tabInfo.zl(), bhk.aJm()); }
 // Loaded handlers run in the order they were added, so the button state is set before the render,
 // update and room work starts.
 Loaded += (_, _) => UpdateGenerateLock();
 Loaded += (_, _) => _ = RefreshHistoryAsync(false); // Atualiza uma vez na abertura e sem falha fora da Revit API
 Loaded += (_, _) => _ = CheckForUpdateAsync();
 Loaded += async (_, _) => // Primeira abertura e vistas ganhas depois
 {
 var rooms = await revitBridge.ListRoomsAsync(this.projectKey);
 // A null list and an empty list get different status messages.
 if (rooms == null) { Status.Text = rubyString.Im(); }
 else if (rooms.Count == 0) { RoomsList.ItemsSource = null; Status.Text = modelIdCacheInterval.BX(); }
 else
 {
 // Both maps are keyed by view name, ignoring case: `primeira` collects the first-pass captures
 // and `later` the second-pass ones.
 Dictionary<string, LinkedCapture> primeira = new(StringComparer.OrdinalIgnoreCase), later = new(StringComparer.OrdinalIgnoreCase);
 if (cancellation == null && !capturePending)
 {
 capturePending = true;
 try
 {
 Status.Text = baseMaterialEntryMode.FO();
 var latestByView = RenderHistoryStore.LatestPerName(this.root, this.projectKey); // Imagens históricas como sugestão automática, por vista atual — depois, fica só o que a própria vista marcou nesta nova sessão
 var requests = new List<RenderedCaptureRequest>();
 // First pass: only views with a positive id, a past render in `latestByView`, and a non-null
 // result from `Ay`.
 for (int i = 0; i < rooms.Count; i++) if (rooms[i] is { ViewId: var id, View: var vista, Room: var comodo } && id > 0 && latestByView.TryGetValue(vista, out var antigo) && markupString.Ay(antigo, comodo, i, rooms) is { } roomId) requests.Add(new(id, vista, roomId, comodo));
 // With no requests, the bridge is not called and an empty result stands in.
 var captures = requests.Count > 0 ? await revitBridge.CaptureRendersAsync(this.root, this.projectKey, requests, false) : new(new List<RenderedCaptureRequest>(), new List<RenderedCaptureRequest>());
 foreach (var capture in captures.Rendered) primeira[capture.ViewName] = capture.Capture;
 requests.Clear();
 // Second pass: only rooms marked accurate and not already captured in the first pass.
 for (int i = 0; i < rooms.Count; i++) if (rooms[i] is { ViewId: var id, View: var vista, Room: var comodo, Accurate: true } && id > 0 && !primeira.ContainsKey(vista) && repItemsItems.If(this.projectKey, vista, LinkedViewMode.Rendered, taskInfo.background, latestByView) is { } cena && markupString.Ay(cena, comodo, i, rooms) is { } roomId) requests.Add(new(id, vista, roomId, comodo));
 captures = requests.Count > 0 ? await revitBridge.CaptureRendersAsync(this.root, this.projectKey, requests, false) : new(new List<RenderedCaptureRequest>(), new List<RenderedCaptureRequest>());
 foreach (var capture in captures.Rendered) later[capture.ViewName] = capture.Capture;
 // Logs the explicit failures, plus second-pass requests that got no rendered capture with the
 // same view name.
 foreach (var failure in captures.Failed.Concat(requests.Where(pedido => !captures.Rendered.Any(sucesso => sucesso.ViewName == pedido.ViewName))))
 Log.Info(derivativePrimitive.Lp() + failure.ViewName + emptyLong.FB() + failure.Reason);
 visiblePhotoViews.Clear();
 if (primeira.Count > 0 && ShowSaved(current: this.view, generation: false)) Status.Text = rubyString.Es();
 // The second-pass status replaces any first-pass status.
 if (later.Count > 0) { ShowSaved(current: this.view, generation: true); Status.Text = modelIdCacheInterval.Ky(); } // Situação inteira no cabeçalho, não como rodapé que o sucesso apaga
 }
 finally { capturePending = false; }
 }
 // With rooms present the handler returns here, so `RefreshRoomsCopyMenu` runs only when rooms
 // came back null or empty.
 return;
 }
 RefreshRoomsCopyMenu();
 };
 HookImageSave(); HookStatusBar(); InitStepCards(); Loaded += (_, _) => { StartGoogleStatus(); ShowTourIfFirstTime(); }; // Set-up nothing else starts: the comparison's save, the status bar, the step cards, the Google status and the first-run tour
 InitializeStudio(); // Fim de tudo: ApiKey, Comparison.AfterImage e vistas só existem agora
 }

/// <summary>
/// Attaching a bridge refreshes the live-capture buttons at once.
/// </summary>
public void AttachRevitBridge(IRenderViewBridge bridge) { revitBridge = bridge; UpdateLiveCaptureButtons(); }
 async void OnRecapture(object sender, RoutedEventArgs e)
 {
 if (MessageBox.Show(this, HostApp.Text(bhk.aJG()), bhk.aJg(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
 // The current view is passed only when `savedAnglePreview` is set.
 await CaptureFromRevitAsync(true, false, false, false, savedAnglePreview ? view : null, true, null);
 }

 async void OnCaptureProjectAngle(object sender, RoutedEventArgs e)
 {
 if (closed || cancellation != null || capturePending) return;
 // Linking the next view needs a project reference.
 if (LinkNextView.IsChecked && projectReference == null) { Status.Text = bhk.air(); return; }
 if (LinkNextView.IsChecked) { await LinkActiveAngle(); }
 else
 {
 byte[] previousSource = source; // Qualquer falha deixa a foto anterior intacta — CaptureFromRevitAsync não escreve em source antes do fim
 // Compares array references: any new array written to `source` counts as a new photo, even with
 // identical bytes.
 await CaptureFromRevitAsync(true, true, false, false, null, false, null); if (previousSource == source) return;
 UseMatrix.IsChecked = false; ProjectMode.SelectedIndex = 0; UpdateAngleControls(); // Uma foto nova vale sozinha — máscara e Revit 2D valiam para a foto 2D e para a captura anterior; vista relacionada é comparação, não alvo
 }
 }

}
