/*
 * Keeps a project's material references in sync between MaterialReferenceStore and a WPF panel
 * with a filtered list on the left and a one-item editor on the right. Editor edits set the dirty
 * flag. PersistDraft writes them back before list navigation, new drafts, project switches and
 * scene changes, so unfinished work is stored as a draft instead of being discarded by
 * ResetEditor. The loading flag mutes change handlers while code fills controls itself. Hosts call
 * SwitchProject first, then Summary and PrepareForRequestAsync; when sessionMaterials is set, both
 * use that fixed selection instead of the store.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class ReferenceWorkspace : UserControl
{
    /// <summary>
    /// root and projectKey go to every store call; an empty projectKey means no project is open,
    /// and most handlers then return early or skip persistence.
    /// </summary>
    private string root = "";
    private string projectKey = "";
    /// <summary>
    /// Scope of the reference in the editor. ChangeSceneMode copies the Architecture or Interior
    /// scene into it and leaves it as it is for Product.
    /// </summary>
    private string scope = MaterialReferenceStore.Architecture;
    /// <summary>
    /// Active tab. Product lists references of every scope; any other value keeps only references
    /// whose Scope equals it.
    /// </summary>
    private string filterScene = ModeCatalog.Product;
    /// <summary>
    /// Null and MaterialReferenceStore.All both mean no category filter in RefreshList.
    /// </summary>
    private string? filterCategory;
    private bool drawerOpen;
    /// <summary>
    /// Id of the stored reference shown in the editor; null for a new unsaved draft, for which
    /// Draft creates a fresh GUID.
    /// </summary>
    private string? editingId;
    /// <summary>
    /// Stored image name and hash from AddImage; they are set and cleared together.
    /// </summary>
    private string? imageFile;
    private string? imageHash;
    /// <summary>
    /// Catalog colour linked to the draft; OnDraftChanged drops the link once colour or brand code
    /// no longer match it.
    /// </summary>
    private PaintCatalogColor? selectedPaint;
    /// <summary>
    /// True while code fills controls, so selection and text handlers neither mark the draft dirty
    /// nor refresh the list again.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Stays false until InitializeComponent has built the controls, so handlers raised during that
    /// build do nothing.
    /// </summary>
    private bool ready;
    private bool dirty;
    /// <summary>
    /// Thumbnail cache keyed by stored image name only, which is why SwitchProject clears it.
    /// </summary>
    private readonly Dictionary<string, ImageSource> thumbnails = new();
    /// <summary>
    /// When not null, a fixed selection that Summary and PrepareForRequestAsync return, filtered by
    /// scene, instead of reading the store; saves and toggles set it back to null.
    /// </summary>
    private IReadOnlyList<PreparedMaterialReference>? sessionMaterials;
    /// <summary>
    /// Converted request bytes keyed by the original image's SHA-256. The decoder thread fills it,
    /// so every access takes a lock on it.
    /// </summary>
    private readonly Dictionary<string, byte[]> preparedImages = new(StringComparer.Ordinal);

    internal event Action<string>? SceneModeChanged;
    internal FrameworkElement StudioContentArea => ReferenceBodyArea;
    /// <summary>
    /// Hiding the panel also sets the column's width and minimum width to zero, so the list column
    /// gets the whole grid.
    /// </summary>
    internal void SetStudioVisible(bool visible)
    {
        PhonePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PhoneColumn.MinWidth = visible ? 320d : 0d;
        PhoneColumn.Width = new(visible ? 380d : 0d);
    }
    /// <summary>
    /// Any value other than Architecture or Interior becomes Product, so null or an unknown string
    /// selects Product. Calling it with the current scene leaves filters and editor untouched.
    /// </summary>
    internal void SetSceneMode(string scene)
    {
        scene = scene is ModeCatalog.Architecture or ModeCatalog.Interior
            ? scene
            : ModeCatalog.Product;
        if (filterScene == scene) return;
        ChangeSceneMode(scene);
    }
    /// <summary>
    /// PersistDraft runs first because ResetEditor then clears the fields. If any step throws, the
    /// catch sets the tab back to filterScene. When PersistDraft was the step that threw,
    /// filterScene still holds the old scene, so the old tab comes back.
    /// </summary>
    private void ChangeSceneMode(string scene)
    {
        try
        {
            PersistDraft();
            filterScene = scene;
            if (scene != ModeCatalog.Product) this.scope = scene;
            loading = true;
            // Index 0, 1 and 2 follow the Product, Architecture and Interior TabItems. loading
            // keeps OnScopeChanged from running ChangeSceneMode again.
            Scopes.SelectedIndex = scene == ModeCatalog.Architecture ? 1
                : scene == ModeCatalog.Interior ? 2 : 0;
            loading = false;
            ResetEditor();
            filterCategory = null;
            BuildCategoryFilters();
            ShowReferenceEditor(false);
            RefreshList();
        }
        catch (Exception ex) when (Expected(ex))
        {
            ReferenceStatus.Text = $"{BuiltInPaints.ChangeFailed}{ex.Message}";
            loading = true;
            Scopes.SelectedIndex = filterScene == ModeCatalog.Architecture ? 1
                : filterScene == ModeCatalog.Interior ? 2 : 0;
        }
        finally
        {
            loading = false;
        }
    }
    /// <summary>
    /// In Product mode the Architecture and Interiors category lists are merged, and GroupBy keeps
    /// the first category for each Id, so a shared id appears once. An All entry goes first in the
    /// filter. The shortcut chips start with the catalog button, followed by up to six categories
    /// in a fixed order per scene.
    /// </summary>
    private void BuildCategoryFilters()
    {
        var source = filterScene == ModeCatalog.Product
            ? MaterialReferenceStore.Categories(MaterialReferenceStore.Architecture)
                .Concat(MaterialReferenceStore.Categories(MaterialReferenceStore.Interiors))
            : MaterialReferenceStore.Categories(filterScene);
        var categories = source.GroupBy(c => c.Id).Select(g => g.First()).ToArray();
        // loading stops OnReferenceFilter from refreshing while the selection resets to All.
        // filterCategory itself is reset by the callers.
        loading = true;
        ReferenceCategoryFilter.ItemsSource = new MaterialCategory[]
            { new(MaterialReferenceStore.All, BuiltInPaints.AllCategories) }.Concat(categories).ToArray();
        ReferenceCategoryFilter.SelectedIndex = 0;
        loading = false;
        CategoryShortcuts.Children.Clear();
        var searchCatalog = new Button
        {
            Content = BuiltInPaints.BrandCatalogIconOnly,
            Tag = BuiltInPaints.CategoryColors,
            Style = (Style)FindResource("StageChip"), ToolTip = BuiltInPaints.BrandCatalog
        };
        searchCatalog.Click += (_, _) => OpenMaterialMap();
        CategoryShortcuts.Children.Add(searchCatalog);
        // Architecture has its own chip order. Product and Interior share the second list.
        var wanted = filterScene == ModeCatalog.Architecture
            ? new[]
            {
                MaterialReferenceStore.Context, MaterialReferenceStore.Materials,
                MaterialReferenceStore.Landscape, MaterialReferenceStore.Elements,
                MaterialReferenceStore.Wood, MaterialReferenceStore.OtherCategory
            }
            : new[]
            {
                MaterialReferenceStore.OtherCategory, MaterialReferenceStore.Materials,
                MaterialReferenceStore.Colors, MaterialReferenceStore.Wood,
                MaterialReferenceStore.Lighting, MaterialReferenceStore.Furniture
            };
        for (var i = 0; i < wanted.Length; i++)
        {
            var id = wanted[i];
            // Ids missing from the merged categories, such as Furniture in a scope without it, get
            // no chip.
            var category = categories.FirstOrDefault(c => c.Id == id);
            if (category is null) continue;
            // Lighting, Materials, Wood and Colors each get their own tag. Every other id, such as
            // Context, Landscape, Elements and Furniture, gets CategoryOther.
            var tag = id == MaterialReferenceStore.Lighting ? BuiltInPaints.CategoryLighting
                : id == MaterialReferenceStore.Materials ? BuiltInPaints.CategoryMaterials
                : id == MaterialReferenceStore.Wood ? BuiltInPaints.CategoryWoods
                : id == MaterialReferenceStore.Colors ? BuiltInPaints.CategoryColors
                : BuiltInPaints.CategoryOther;
            var item = new Button
            {
                Content = category.Label, Tag = tag,
                Style = (Style)FindResource("StageChip")
            };
            // The chip selects the same MaterialCategory instance the filter combo holds, so
            // selection matches and OnReferenceFilter refreshes the list.
            item.Click += (_, _) => ReferenceCategoryFilter.SelectedItem = category;
            CategoryShortcuts.Children.Add(item);
        }
    }
    /// <summary>
    /// The header controls are hidden while the drawer is open or the editor is shown. The footer
    /// depends on the drawer alone. The footer label follows editor visibility, and OnUseReferences
    /// branches on that same visibility.
    /// </summary>
    internal void SetDrawerSpace(bool open)
    {
        drawerOpen = open;
        var hide = open || ReferenceEditor.Visibility == Visibility.Visible;
        Scopes.Visibility = PhoneTitle.Visibility = PhoneGlobalTools.Visibility
            = PhoneExtras.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        PhoneFooter.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        UseInScene.Content = ReferenceEditor.Visibility == Visibility.Visible
            ? BuiltInPaints.ApplyList : BuiltInPaints.ManageMaterials;
    }
    private void ShowReferenceEditor(bool show)
    {
        ReferenceEditor.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ReferenceHome.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // Passing the stored drawerOpen reapplies the header and label rules for the new editor
        // state.
        SetDrawerSpace(drawerOpen);
    }
    private void OnReferenceHome(object? sender, RoutedEventArgs e)
    {
        try
        {
            PersistDraft();
            // PersistDraft may have just given a new draft its id, so passing editingId keeps that
            // card selected.
            RefreshList(editingId);
            ShowReferenceEditor(false);
        }
        catch (Exception ex) when (Expected(ex))
        {
            ReferenceStatus.Text = ex.Message;
        }
    }
    private void OnReferenceSearch(object sender, TextChangedEventArgs e)
    {
        if (ready && !loading) RefreshList(editingId);
    }
    private void OnReferenceFilter(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || loading) return;
        // The All entry yields MaterialReferenceStore.All, which RefreshList treats like null.
        filterCategory = (ReferenceCategoryFilter.SelectedItem as MaterialCategory)?.Id;
        RefreshList(editingId);
    }
    private void OnClearReferenceFilter(object sender, RoutedEventArgs e)
    {
        ReferenceSearch.Clear();
        // Changing the index raises OnReferenceFilter, which resets filterCategory.
        // OnReferenceHome then saves and refreshes.
        ReferenceCategoryFilter.SelectedIndex = 0;
        OnReferenceHome(sender, e);
    }
    /// <summary>
    /// Changing the draft's scope reloads Category with that scope's list. It keeps the same
    /// category id when the new scope has it and otherwise falls back to the first entry, so each
    /// scope must offer at least one category.
    /// </summary>
    private void OnDraftScope(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || loading || ReferenceScope.SelectedItem is not ComboBoxItem item
            || item.Tag is not string targetScope) return;
        scope = targetScope;
        string? previous = (Category.SelectedItem as MaterialCategory)?.Id;
        Category.ItemsSource = MaterialReferenceStore.Categories(scope);
        Category.SelectedItem = MaterialReferenceStore.Categories(scope)
            .FirstOrDefault(c => c.Id == previous) ?? MaterialReferenceStore.Categories(scope)[0];
        dirty = true;
    }
    private void OnCardEnabled(object sender, RoutedEventArgs e)
    {
        // The card checkbox binds Enabled one way, so the RefreshList in the catch restores the
        // stored state after a failure.
        if (sender is not CheckBox { Tag: string id }) return;
        try
        {
            // Saving pending edits first means the List read below returns them, and only Enabled
            // is changed on top. First throws InvalidOperationException if the id is gone;
            // Expected catches it.
            PersistDraft();
            MaterialReference item = MaterialReferenceStore.List(root, projectKey)
                .First(i => i.Id == id) with { Enabled = ((CheckBox)sender).IsChecked == true };
            MaterialReferenceStore.Save(root, projectKey, item);
            // Syncs the editor's checkbox for the same item. dirty is cleared because PersistDraft
            // and this save have already stored everything.
            if (editingId == id)
            {
                UseReference.IsChecked = ((CheckBox)sender).IsChecked;
                dirty = false;
            }
            sessionMaterials = null;
            RefreshList(editingId);
            ReferencesChanged?.Invoke();
        }
        catch (Exception ex) when (Expected(ex))
        {
            ReferenceStatus.Text = ex.Message;
            RefreshList(editingId);
        }
    }
    private void OnUseReferences(object? sender, RoutedEventArgs e)
    {
        // While the editor is shown the footer button saves the reference. Otherwise it stores
        // pending edits and drops any session selection, so the next request reads the store.
        if (ReferenceEditor.Visibility == Visibility.Visible) { OnSaveReference(sender, e); return; }
        try { PersistDraft(); sessionMaterials = null; ReferencesChanged?.Invoke(); ReferenceStatus.Text = BuiltInPaints.UpdatedSession; }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; }
    }

    public event Action? ReferencesChanged;
    /// <summary>
    /// Delegates supplied by the host. A null delegate yields null, and the callers show a status
    /// message instead of going on.
    /// </summary>
    internal Func<string?>? ReadApiKey { get; set; }
    internal Func<Task<byte[]?>>? ReadCapture { get; set; }
    private async void OpenMaterialMap()
    {
        // Pending edits are stored first; a failure there is shown in the status line.
        try { FlushDraft(); }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; return; }
        var bytes = ReadCapture is null ? null : await ReadCapture();
        if (bytes is not { Length: > 0 })
        { ReferenceStatus.Text = BuiltInPaints.StartCatalogBlocked; return; }
        if (projectKey.Length == 0)
        { ReferenceStatus.Text = BuiltInPaints.ChooseProject; return; }
        try
        {
            // The map window only takes Architecture or Interior, so Product opens it as Interior.
            var window = new MaterialMapWindow(root, projectKey, bytes,
                filterScene == ModeCatalog.Architecture ? ModeCatalog.Architecture : ModeCatalog.Interior)
            { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true && window.Saved)
            {
                // After the window saves, the thumbnail cache is cleared so every card reads its
                // image again.
                thumbnails.Clear();
                RefreshList();
                ReferencesChanged?.Invoke();
                ReferenceStatus.Text = BuiltInPaints.Updated;
            }
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException
            or ArgumentException or InvalidOperationException)
        {
            ReferenceStatus.Text = BuiltInPaints.PrepareCatalogFailed + ex.Message;
        }
    }
    /// <summary>
    /// Requires non-blank placement text and an API key. Sends text, name and category label as
    /// JSON to GeminiPromptClient from a modal dialog. The request starts when the dialog loads,
    /// and the suggestion is copied back, trimmed, only when the user clicks the apply button.
    /// </summary>
    private void SuggestWhere(object sender, RoutedEventArgs e)
    {
        var existing = ApplyWhere.Text.Trim();
        string? key = ReadApiKey?.Invoke();
        if (existing.Length == 0)
        { ReferenceStatus.Text = BuiltInPaints.WriteFirst; ApplyWhere.Focus(); return; }
        if (string.IsNullOrWhiteSpace(key))
        { ReferenceStatus.Text = BuiltInPaints.ConfigureFirst; return; }
        var details = JsonSerializer.Serialize(new
        {
            local = existing,
            material = MaterialName.Text,
            categoria = (Category.SelectedItem as MaterialCategory)?.Label
        });
        var panel = new StackPanel { Margin = new(16) };
        var dialog = new Window
        {
            Owner = Window.GetWindow(this), Title = BuiltInPaints.ImproveWhereTitle, Width = 490,
            Content = panel, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var status = new TextBlock
        {
            Text = BuiltInPaints.RefiningWhere, TextWrapping = TextWrapping.Wrap
        };
        var editor = new TextBox { TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = 600, AcceptsReturn = true };
        var apply = new Button { Content = BuiltInPaints.UseText, IsEnabled = false };
        panel.Children.Add(status); panel.Children.Add(editor); panel.Children.Add(apply);
        // One token serves two stops: 60 seconds elapsed, or closing the dialog, which cancels it.
        // ShowDialog returns only after the window closes, so Cancel runs before the using
        // disposes the source.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        dialog.Closed += (_, _) => timeout.Cancel();
        // Apply stays disabled for blank text or more than 600 characters, matching MaxLength.
        editor.TextChanged += (_, _) => apply.IsEnabled = !string.IsNullOrWhiteSpace(editor.Text) && editor.Text.Length <= 600;
        apply.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                string suggestion = await GeminiPromptClient.SuggestPlacement(key, details, timeout.Token);
                // Once the dialog has closed, results and errors are dropped instead of being
                // written to controls nobody sees.
                if (!dialog.IsVisible) return;
                editor.Text = suggestion;
                status.Text = BuiltInPaints.ReviewWhere;
            }
            catch (Exception ex)
            {
                if (dialog.IsVisible)
                {
                    // A close also cancels the token, but the IsVisible check above skips it, so
                    // WhereTimeout shows only for the 60-second timeout.
                    status.Text = ex is OperationCanceledException
                        ? BuiltInPaints.WhereTimeout : BuiltInPaints.WhereFailed + ex.Message;
                }
            }
        };
        if (dialog.ShowDialog() == true) ApplyWhere.Text = editor.Text.Trim();
    }
    /// <summary>
    /// ready is set right after InitializeComponent. Until SwitchProject supplies a project key,
    /// the list stays empty. Drag-over offers Copy only when a project is open and the drop holds a
    /// usable image. Drop attaches the first such image, and AttachFile rejects it when no project
    /// is open.
    /// </summary>
    public ReferenceWorkspace()
    {
        InitializeComponent();
        ready = true;
        ResetEditor();
        BuildCategoryFilters();
        AllowDrop = true;
        PreviewDragOver += (_, e) =>
        {
            e.Effects = projectKey.Length > 0 && DroppedImage(e) is not null
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        PreviewDrop += (_, e) =>
        {
            string? file = DroppedImage(e);
            if (file is null) return;
            e.Handled = true;
            AttachFile(file);
        };
    }

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png"];

    /// <summary>
    /// Picks the first dropped path that exists and whose extension, lowercased, is in
    /// ImageExtensions. A drop with no file list gives null.
    /// </summary>
    private static string? DroppedImage(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files
            ? files.FirstOrDefault(f => File.Exists(f) && ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            : null;

    /// <summary>
    /// For the same root and key only the title changes. Otherwise the old project's draft is saved
    /// before root and projectKey move, because PersistDraft writes to whatever they hold.
    /// </summary>
    public void SwitchProject(string root, string key, string title)
    {
        if (this.root == root && projectKey == key)
        {
            ProjectLabel.Text = title;
            return;
        }
        if (projectKey.Length > 0) PersistDraft();
        this.root = root;
        projectKey = key;
        sessionMaterials = null;
        ProjectLabel.Text = title;
        thumbnails.Clear();
        ResetEditor();
        RefreshList();
    }
    /// <summary>
    /// null returns Summary and requests to reading the store; a list pins that selection until an
    /// edit clears it.
    /// </summary>
    internal void SelectSessionMaterials(IReadOnlyList<PreparedMaterialReference>? items)
    {
        FlushDraft();
        sessionMaterials = items;
        ResetEditor();
        RefreshList();
        ReferenceStatus.Text = items is null
            ? BuiltInPaints.PendingAll : BuiltInPaints.PendingSelection;
        ReferencesChanged?.Invoke();
    }

    /// <summary>
    /// Everything is cleared under loading, so the TextChanged handlers do not mark the new empty
    /// draft dirty. scope is kept; the combo shows index 0 for Architecture and 1 for any other
    /// scope.
    /// </summary>
    private void ResetEditor()
    {
        loading = true;
        try
        {
            editingId = imageFile = imageHash = null;
            selectedPaint = null;
            MaterialPreview.Source = null;
            SelectedPaintInfo.Text = BuiltInPaints.ManualHelp;
            ReferenceScope.SelectedIndex = scope == MaterialReferenceStore.Architecture ? 0 : 1;
            Category.ItemsSource = MaterialReferenceStore.Categories(scope);
            Category.SelectedIndex = 0; MaterialName.Clear(); BrandCode.Clear();
            MaterialColor.Clear(); ApplyWhere.Clear(); MaterialScale.Clear();
            MaterialNotes.Clear(); UseReference.IsChecked = true; dirty = false;
        }
        finally { loading = false; }
    }

    /// <summary>
    /// Builds a record from the editor fields and validates it. The draft flag is set only when
    /// complete is false and name or placement is blank; for example name "Oak" with empty
    /// placement saves as a draft. Without a category selection Materials is used. The timestamp is
    /// UTC in round-trip "O" format.
    /// </summary>
    private MaterialReference Draft(bool complete)
    {
        bool missing = string.IsNullOrWhiteSpace(MaterialName.Text) || string.IsNullOrWhiteSpace(ApplyWhere.Text);
        var item = new MaterialReference(editingId ?? Guid.NewGuid().ToString("N"), scope,
            (Category.SelectedItem as MaterialCategory)?.Id ?? MaterialReferenceStore.Materials,
            MaterialName.Text.Trim(), BrandCode.Text.Trim(), MaterialColor.Text.Trim(),
            ApplyWhere.Text.Trim(), MaterialScale.Text.Trim(), MaterialNotes.Text.Trim(),
            UseReference.IsChecked == true, !complete && missing, imageFile, imageHash,
            DateTime.UtcNow.ToString("O"), false, selectedPaint);
        MaterialReferenceStore.Validate(item);
        return item;
    }

    private void PersistDraft(bool complete = false)
    {
        // Nothing is stored without a project, or when nothing changed and no complete save was
        // asked for.
        if (projectKey.Length == 0 || (!dirty && !complete)) return;
        // A complete save of an untouched new editor also returns here; OnSaveReference sets dirty
        // first to get past this line.
        if (editingId is null && !dirty) return;
        if (editingId is null && imageFile is null
            && new[] { MaterialName.Text, BrandCode.Text, MaterialColor.Text, ApplyWhere.Text,
                MaterialScale.Text, MaterialNotes.Text }.All(string.IsNullOrWhiteSpace))
        {
            // An empty new draft is an error only for a complete save. Otherwise it is discarded
            // quietly.
            if (complete) throw new ArgumentException(BuiltInPaints.NameWhereRequired);
            dirty = false; return;
        }
        var item = Draft(complete);
        MaterialReferenceStore.Save(root, projectKey, item);
        // Keeping the new id makes later saves update this record instead of creating another one.
        editingId = item.Id;
        dirty = false;
        ReferencesChanged?.Invoke();
    }

    /// <summary>
    /// Filters the full store list by tab, category and search text. The search matches
    /// case-insensitively in the current culture over name, brand code, placement and category
    /// label. A search of only spaces trims to "", which every card contains. The count below
    /// covers enabled, non-draft references across the whole project, not just the visible cards.
    /// </summary>
    private void RefreshList(string? selectedId = null)
    {
        if (projectKey.Length == 0) return;
        try
        {
            var all = MaterialReferenceStore.List(root, projectKey);
            var cards = new List<MaterialReferenceCard>();
            foreach (var item in all.Where(i =>
                (filterScene == ModeCatalog.Product || i.Scope == filterScene)
                && (filterCategory is null or MaterialReferenceStore.All || i.CategoryId == filterCategory)
                && (ReferenceSearch.Text.Length == 0
                    || $"{i.Name} {i.BrandCode} {i.Where} {i.CategoryLabel}"
                        .Contains(ReferenceSearch.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))))
            {
                // Catalog hex comes first. For the Colors category the colour text is used
                // instead, and otherwise "" makes ColorSwatch return null.
                string? hex = item.CatalogColor?.Hex
                    ?? (item.CategoryId == MaterialReferenceStore.Colors ? item.Color : "");
                ImageSource? thumb = ColorSwatch(hex);
                // A stored image replaces the swatch only when no catalog colour is set.
                // TryGetValue sets thumb to null on a miss, so a failed read leaves that card
                // without an image.
                if (item.CatalogColor is null && item.ImageFile is { } thumbFile)
                {
                    try
                    {
                        if (!thumbnails.TryGetValue(thumbFile, out thumb))
                        {
                            thumb = MaterialReferenceImages.Preview(
                                MaterialReferenceStore.ReadImage(root, projectKey, item), 240);
                            thumbnails[thumbFile] = thumb;
                        }
                    }
                    catch (Exception ex) when (Expected(ex)) { }
                }
                cards.Add(new(item, thumb));
            }
            // loading keeps OnReferenceSelected from loading a card into the editor while the list
            // is rebuilt and the previous selection restored.
            loading = true;
            ReferenceList.ItemsSource = cards;
            ReferenceList.SelectedItem = cards.FirstOrDefault(c => c.Item.Id == selectedId);
            loading = false;
            ReferenceCount.Text = $"{all.Count(i => i.Enabled && !i.Draft)}{BuiltInPaints.Active}";
        }
        catch (Exception ex) when (Expected(ex))
        {
            ReferenceStatus.Text = BuiltInPaints.ListFailed + ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    private void OnScopeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Handles only SelectionChanged raised by Scopes itself, not routed events from other
        // selectors.
        if (!ready || loading || e.Source != Scopes) return;
        string mode = (Scopes.SelectedItem as TabItem)?.Tag as string ?? ModeCatalog.Product;
        ChangeSceneMode(mode);
        // The host is told only when ChangeSceneMode succeeded; after a failure filterScene still
        // holds the old scene.
        if (filterScene == mode) SceneModeChanged?.Invoke(mode);
    }

    private void OnNew(object? sender, RoutedEventArgs e)
    {
        // The new draft is stored only once something is typed, because PersistDraft skips a clean
        // editor.
        try { PersistDraft(); ResetEditor(); RefreshList(); ReferenceStatus.Text = BuiltInPaints.NewReadyToSave;
            ShowReferenceEditor(true);
            MaterialName.Focus(); }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; }
    }

    private void OnDraftChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready || loading) return;
        dirty = true;
        // Typing breaks the catalog link only when colour differs from the paint's hex, ignoring
        // case, or brand code differs from its reference code. Edits to other fields keep the
        // link.
        if (selectedPaint is not null && ((e.Source == MaterialColor
            && !string.Equals(MaterialColor.Text.Trim(), selectedPaint.Hex, StringComparison.OrdinalIgnoreCase))
            || (e.Source == BrandCode && BrandCode.Text.Trim() != selectedPaint.ReferenceCode)))
        {
            selectedPaint = null;
            SelectedPaintInfo.Text = BuiltInPaints.ManualText;
        }
        // Without an image the preview follows the colour text: "#a1b2c3" shows a swatch, and
        // "red" clears the preview.
        if (imageFile is null) MaterialPreview.Source = ColorSwatch(MaterialColor.Text.Trim());
    }

    private void OnDraftSelection(object? sender, RoutedEventArgs e)
    {
        if (ready && !loading) dirty = true;
    }

    private void OnReferenceSelected(object sender, SelectionChangedEventArgs e)
    {
        if (loading || !ready || ReferenceList.SelectedItem is not MaterialReferenceCard card) return;
        try
        {
            // The previous reference is saved before its fields are replaced. First below throws
            // when the stored category is not in that scope's list; the catch shows the message.
            PersistDraft();
            loading = true;
            MaterialReference item = card.Item;
            editingId = item.Id; scope = item.Scope;
            ReferenceScope.SelectedIndex = scope == MaterialReferenceStore.Architecture ? 0 : 1;
            ShowReferenceEditor(true);
            imageFile = item.ImageFile; imageHash = item.ImageSha256; selectedPaint = item.CatalogColor;
            Category.ItemsSource = MaterialReferenceStore.Categories(scope);
            Category.SelectedItem = MaterialReferenceStore.Categories(scope)
                .First(c => c.Id == item.CategoryId);
            MaterialName.Text = item.Name; BrandCode.Text = item.BrandCode; MaterialColor.Text = item.Color;
            ApplyWhere.Text = item.Where; MaterialScale.Text = item.Scale; MaterialNotes.Text = item.Notes;
            UseReference.IsChecked = item.Enabled; MaterialPreview.Source = card.Thumbnail;
            SelectedPaintInfo.Text = selectedPaint is null ? BuiltInPaints.ManualInfo
                : $"{selectedPaint.Brand} · {selectedPaint.Name} · {selectedPaint.Codes} · {selectedPaint.Values}";
            dirty = false;
            ReferenceStatus.Text = item.Draft
                ? BuiltInPaints.Incomplete : BuiltInPaints.ChangesSaveHere;
        }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; }
        finally { loading = false; }
    }

    private static ImageSource? ColorSwatch(string? hex)
    {
        // Only the exact #RRGGBB form is accepted, so "#1A2B3C" passes while "#123" or "1A2B3C"
        // give null. Freezing makes brush and image read-only, so they can be shared across cards.
        if (hex is null || !Regex.IsMatch(hex, @"^#[0-9a-fA-F]{6}$")) return null;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        var image = new DrawingImage(new GeometryDrawing(brush, null, new RectangleGeometry(new(0, 0, 160, 160))));
        image.Freeze();
        return image;
    }

    private void OnAttach(object sender, RoutedEventArgs e)
    {
        if (projectKey.Length == 0) return;
        var dialog = new OpenFileDialog
        {
            Filter = BuiltInPaints.TextureFilter,
            CheckFileExists = true,
            Title = BuiltInPaints.ChooseTexture
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        AttachFile(dialog.FileName);
    }

    /// <summary>
    /// Files over 26214400 bytes (25 × 1024 × 1024) are refused before reading. The preview is
    /// decoded before AddImage, so a file that fails to decode is never added to the store. The
    /// preview is also cached under the stored name for the list card.
    /// </summary>
    private void AttachFile(string fileName)
    {
        if (projectKey.Length == 0) return;
        try
        {
            if (new FileInfo(fileName).Length > 26214400L)
                throw new IOException(BuiltInPaints.ImageTooLarge);
            byte[] bytes = File.ReadAllBytes(fileName);
            BitmapImage preview = MaterialReferenceImages.Preview(bytes, 480);
            var saved = MaterialReferenceStore.AddImage(root, projectKey, bytes);
            imageFile = saved.FileName; imageHash = saved.Hash;
            MaterialPreview.Source = preview;
            thumbnails[saved.FileName] = preview;
            selectedPaint = null; SelectedPaintInfo.Text = BuiltInPaints.UploadedInfo;
            dirty = true;
            ReferenceStatus.Text = BuiltInPaints.ImageAttached;
        }
        catch (Exception ex) when (Expected(ex))
        { ReferenceStatus.Text = BuiltInPaints.AttachFailed + ex.Message; }
    }

    /// <summary>
    /// Only the draft's image reference is cleared; the stored file is not touched here. The
    /// preview falls back to the colour swatch.
    /// </summary>
    private void OnDetach(object sender, RoutedEventArgs e)
    {
        if (imageFile is null) return;
        imageFile = imageHash = null;
        MaterialPreview.Source = ColorSwatch(MaterialColor.Text.Trim());
        dirty = true; ReferenceStatus.Text = BuiltInPaints.ImageRemoved;
    }

    private void OnSaveReference(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Marks a new editor dirty so PersistDraft does not skip it, and a blank one then
            // throws NameWhereRequired.
            if (editingId is null) dirty = true;
            PersistDraft(complete: true); sessionMaterials = null; RefreshList(editingId);
            ReferencesChanged?.Invoke(); ReferenceStatus.Text = BuiltInPaints.NextUse;
        }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; }
    }

    private void OnRemoveReference(object sender, RoutedEventArgs e)
    {
        try
        {
            if (editingId is not null)
            {
                // Removal is stored as a disabled, deleted version of the current fields. Draft
                // validates first, so an invalid edit throws before anything is saved. A new draft
                // that was never stored is just reset.
                var item = Draft(false) with { Deleted = true, Enabled = false };
                MaterialReferenceStore.Save(root, projectKey, item);
            }
            sessionMaterials = null; dirty = false; ResetEditor(); RefreshList();
            ReferencesChanged?.Invoke(); ReferenceStatus.Text = BuiltInPaints.Removed;
        }
        catch (Exception ex) when (Expected(ex)) { ReferenceStatus.Text = ex.Message; }
    }

    public string Summary(string scene)
    {
        if (projectKey.Length == 0) return BuiltInPaints.None;
        // A session selection is counted by scene without reading the store.
        if (sessionMaterials is not null) return SessionSelection(scene).Count + BuiltInPaints.AvailableNow;
        try
        {
            var items = MaterialReferenceStore.Active(root, projectKey, scene);
            int withImage = items.Count(i => i.ImageFile is not null);
            // The complementary suffix is added only when more than 10 active references carry
            // images.
            return $"{items.Count}{BuiltInPaints.Now}{withImage}{BuiltInPaints.Base}{(withImage > 10 ? BuiltInPaints.Complementary : "")}";
        }
        catch (Exception ex) when (Expected(ex)) { return BuiltInPaints.NotReadable; }
    }

    /// <summary>
    /// Returns the session selection when one is set. Otherwise it saves pending edits on the UI
    /// thread and reads and converts images on a dedicated background STA thread. root and
    /// projectKey are copied first, so a SwitchProject during the wait does not change what is
    /// read. If images had to be dropped, the user must answer Yes to send without them; otherwise
    /// the request fails with the details.
    /// </summary>
    public async Task<IReadOnlyList<PreparedMaterialReference>> PrepareForRequestAsync(
        string scene, CancellationToken token, IProgress<string>? imageProgress = null)
    {
        token.ThrowIfCancellationRequested();
        if (sessionMaterials is not null) return SessionSelection(scene);
        PersistDraft();
        var requestRoot = root;
        var requestProject = projectKey;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // decoder thread inside TrySetResult.
        var completion = new TaskCompletionSource<(IReadOnlyList<PreparedMaterialReference> Items, List<string> Warnings)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var decoder = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(PrepareActiveReferences(
                    requestRoot, requestProject, scene, token, imageProgress));
            }
            catch (OperationCanceledException) { completion.TrySetCanceled(); }
            catch (Exception ex) { completion.TrySetException(ex); }
        }) { IsBackground = true, Name = BuiltInPaints.ReferenceImageReader };
        decoder.SetApartmentState(ApartmentState.STA);
        decoder.Start();
        // WaitAsync lets the caller stop waiting on cancellation even while the decoder thread is
        // still running.
        var (items, warnings) = await completion.Task.WaitAsync(token);
        token.ThrowIfCancellationRequested();
        if (warnings.Count > 0)
        {
            string detail = string.Join(Environment.NewLine, warnings);
            if (MessageBox.Show(Window.GetWindow(this), BuiltInPaints.DropImagesPrompt + detail
                    + BuiltInPaints.OriginalImageReminder,
                    BuiltInPaints.ReferenceProblem, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                throw new InvalidOperationException(BuiltInPaints.Cancelled + detail);
        }
        token.ThrowIfCancellationRequested();
        return items;
    }

    /// <summary>
    /// Architecture and Interior restrict the candidates to that scope; any other scene takes every
    /// scope. Any enabled draft stops the request. More than 30 enabled references, or more than 10
    /// with images, also stop it: 30 enabled with 10 images pass, while an 11th image throws.
    /// Images that fail to read or convert become warnings, and those references are sent as text
    /// only.
    /// </summary>
    private (IReadOnlyList<PreparedMaterialReference> Items, List<string> Warnings) PrepareActiveReferences(
        string folder, string project, string scene, CancellationToken token,
        IProgress<string>? imageProgress)
    {
        var candidates = MaterialReferenceStore.List(folder, project)
            .Where(item => scene is not (ModeCatalog.Architecture or ModeCatalog.Interior)
                || item.Scope == scene).ToList();
        if (candidates.Any(item => item.Enabled && item.Draft))
            throw new InvalidOperationException(BuiltInPaints.UnfinishedReference);
        var active = candidates.Where(item => item.Enabled).ToList();
        if (active.Count > 30
            || active.Count(item => item.ImageFile is not null) > MaterialReferencePayload.MaxImages)
            throw new InvalidOperationException(BuiltInPaints.RequestLimit);
        var prepared = new List<PreparedMaterialReference>();
        var warnings = new List<string>();
        foreach (var item in active)
        {
            token.ThrowIfCancellationRequested();
            if (item.ImageFile is null)
            {
                prepared.Add(new(item, null));
                continue;
            }
            try
            {
                imageProgress?.Report(item.Name);
                byte[] original = MaterialReferenceStore.ReadImage(folder, project, item);
                token.ThrowIfCancellationRequested();
                string originalHash = item.ImageSha256;
                byte[]? request;
                // The cache is keyed by the stored hash, so the same image is converted once
                // however many references use it.
                lock (preparedImages)
                    preparedImages.TryGetValue(originalHash, out request);
                if (request is null)
                {
                    request = MaterialReferenceImages.ForRequest(original);
                    token.ThrowIfCancellationRequested();
                    // When 16 entries exist the cache is emptied before the insert, leaving one
                    // entry.
                    lock (preparedImages) { if (preparedImages.Count >= 16)
                        preparedImages.Clear(); preparedImages[originalHash] = request; }
                }
                prepared.Add(new(item, request));
            }
            catch (Exception ex) when (Expected(ex) || ex is System.Runtime.InteropServices.COMException)
            {
                warnings.Add(item.Name + BuiltInPaints.ContextOnly + item.Where + BuiltInPaints.Unchanged);
                prepared.Add(new(item with { ImageFile = null, ImageSha256 = null }, null));
            }
        }
        token.ThrowIfCancellationRequested();
        // The finished list is validated once more as a payload before it is returned.
        MaterialReferencePayload.Validate(prepared, 0);
        return (prepared, warnings);
    }
    /// <summary>
    /// Lets hosts store pending edits as a draft; exceptions from PersistDraft reach the caller.
    /// </summary>
    public void FlushDraft() => PersistDraft();

    /// <summary>
    /// Callable only when sessionMaterials is set; both callers check that first. Returns a new
    /// list, filtered by the same scene rule as PrepareActiveReferences.
    /// </summary>
    private List<PreparedMaterialReference> SessionSelection(string? scene) =>
        sessionMaterials!.Where(m => scene is not (ModeCatalog.Architecture or ModeCatalog.Interior)
            || m.Reference.Scope == scene).ToList();

    /// <summary>
    /// Exception types the handlers report in the status line; any other type propagates to the
    /// caller.
    /// </summary>
    private static bool Expected(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or NotSupportedException
            or FormatException or JsonException;
}
