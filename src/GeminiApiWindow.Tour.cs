/*
 * Drives the studio side panel of the window and a first-run guided tour. UpdateStudioScene copies
 * the selected scene, light state and atmosphere into the toggles, hints, category buttons and
 * summary under the synchronizingStudio flag, so the change handlers below ignore those writes.
 * The lighting and category handlers resolve an interior or exterior area, show a drawer page and
 * build an area editor only if that page became active. The tour adds a full-window overlay grid
 * and walks TourSteps by tourIndex, skipping targets that are not visible, and redraws on resize
 * and on each step change.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using akx;

namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost, IComponentConnector, IStyleConnector
{
    private void UpdateStudioScene()
    {
        // Handlers such as OnStudioLights and OnLightingScope return while synchronizingStudio is
        // set, so the control writes below are not taken back as user choices.
        if (!studioReady || synchronizingStudio) return;
        synchronizingStudio = true;
        try
        {
            var scene = SelectedScene.Scene;
            LightStateToggle.IsChecked = SelectedScene.Lights == bhk.py();
            LightPreserveToggle.IsChecked = SelectedScene.Lights == bhk.PZ();
            // While the preserve state is selected the on/off toggle is disabled, because
            // OnPreserveLights then ignores it.
            LightStateToggle.IsEnabled = SelectedScene.Lights != bhk.PZ();
            LightStateHint.Text = SelectedScene.Lights == bhk.py() ? bhk.aak() : SelectedScene.Lights == bhk.QA() ? bhk.aaL() : bhk.aal();
            SceneAuto.IsChecked = scene == bhk.Od();
            SceneTransition.IsChecked = scene == bhk.ph();
            SceneInterior.IsChecked = scene == bhk.dZ();
            SceneExterior.IsChecked = scene == bhk.dz();
            References.SetSceneMode(scene);
            var effective = EffectiveStudioScene;
            // The branches are checked in order: transition scene, any scene that is not automatic
            // (which gets the plain hint), automatic with a transition detected for the current
            // source, automatic with nothing resolved, then automatic with an interior or exterior
            // label built from prefix, scene name and suffix.
            AutomaticSceneHint.Text = scene == bhk.ph() ? bhk.aaO() : scene != bhk.Od() ? bhk.bD() : detectedSceneCapture == source && detectedScene == bhk.ph() ? bhk.aan() : effective is null ? bhk.aaN() : bhk.aaM() + (effective == bhk.dZ() ? bhk.dZ() : bhk.dz()) + bhk.aam();
            // An empty hint is collapsed so it leaves no blank row.
            AutomaticSceneHint.Visibility = AutomaticSceneHint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            var interior = effective == bhk.dZ();
            var exterior = effective == bhk.dz();
            // Each category button gets its label, the category id that OnSceneCategory reads from
            // CommandParameter, and a Tag from the effective scene; with no effective scene the
            // fallback set is used.
            SceneCategoryA.Content = interior ? bhk.aao() : exterior ? bhk.bX() : bhk.Gt();
            SceneCategoryA.CommandParameter = interior ? bhk.CO() : exterior ? bhk.CL() : bhk.aaP();
            SceneCategoryA.Tag = interior ? bhk.OF() : exterior ? bhk.aap() : bhk.Fx();
            SceneCategoryB.Content = interior ? bhk.Lx() : exterior ? bhk.Cs() : bhk.Km();
            SceneCategoryB.CommandParameter = interior ? bhk.Cn() : exterior ? bhk.CN() : bhk.Cl();
            SceneCategoryB.Tag = interior ? bhk.Fx() : bhk.OG();
            SceneCategoryC.Content = bhk.Sf();
            SceneCategoryC.CommandParameter = bhk.CK();
            SceneCategoryC.Tag = bhk.aaQ();
            // The summary joins the scene name, atmosphere label and light label with the same
            // separator; an unselected list adds nothing between separators.
            StudioSummary.Text = (scene == bhk.Od() ? bhk.aaR() : scene == bhk.dZ() ? bhk.KM() : scene == bhk.dz() ? bhk.Km() : bhk.aaq()) + bhk.BZ() + (SceneAtmosphere.SelectedItem as SceneChoice)?.Label + bhk.BZ() + (SceneLights.SelectedItem as SceneChoice)?.Label;
        }
        finally { synchronizingStudio = false; }
    }

    /// <summary>
    /// The effective scene decides first; only when it is neither exterior nor interior does
    /// specificationTab choose, and any tab value other than exterior gives Interior.
    /// </summary>
    private SpecArea StudioArea => EffectiveStudioScene == bhk.dz() ? SpecArea.Exterior : EffectiveStudioScene == bhk.dZ() ? SpecArea.Interior : specificationTab == bhk.dz() ? SpecArea.Exterior : SpecArea.Interior;

    private void OnLightingPage(object sender, RoutedEventArgs e)
    {
        // Opening continues only when FinishDrawer returns true.
        if (!FinishDrawer(false)) return;
        ShowDrawer(EnvironmentPage, sender as Button);
        // The editor is built only if ShowDrawer left the environment page active, so a click that
        // does not open it builds nothing.
        if (activePage == EnvironmentPage) CreateAreaEditor(StudioArea, bhk.Ch(), true);
    }

    private void OnStudioLights(object sender, RoutedEventArgs e) { if (!studioReady || synchronizingStudio) return; SceneLights.SelectedItem = RenderSceneOptions.LightStates.First(c => c.Id == (LightStateToggle.IsChecked == true ? bhk.py() : bhk.QA())); }

    /// <summary>
    /// Preserve wins over the on/off toggle; when preserve is unchecked, the id falls back to what
    /// the on/off toggle shows.
    /// </summary>
    private void OnPreserveLights(object sender, RoutedEventArgs e) { if (!studioReady || synchronizingStudio) return; var id = LightPreserveToggle.IsChecked == true ? bhk.PZ() : LightStateToggle.IsChecked == true ? bhk.py() : bhk.QA(); SceneLights.SelectedItem = RenderSceneOptions.LightStates.First(c => c.Id == id); }

    private void OnLightingScope(object sender, SelectionChangedEventArgs e)
    {
        if (!studioReady || synchronizingStudio || activePage != EnvironmentPage || areaEditor is null) return;
        // If the current area cannot be applied, the scope list is set back to the editor's area
        // (index 0 interior, 1 exterior) under the sync flag, so this handler does not run again
        // for the revert.
        if (!ApplyArea())
        {
            synchronizingStudio = true;
            LightingScope.SelectedIndex = areaEditor.Area == SpecArea.Interior ? 0 : 1;
            synchronizingStudio = false;
            return;
        }
        CreateAreaEditor(LightingScope.SelectedIndex == 0 ? SpecArea.Interior : SpecArea.Exterior, bhk.Ch(), true);
    }

    private void OnSceneFinishes(object sender, RoutedEventArgs e) => OpenSceneCategory(bhk.Cm(), sender as Button);

    private void OnSceneCategory(object sender, RoutedEventArgs e) { if (sender is Button button && button.CommandParameter is string category) OpenSceneCategory(category, button); }

    private void OpenSceneCategory(string category, Button? button)
    {
        if (!FinishDrawer(false)) return;
        // Four category ids map to Exterior and three to Interior; any other id, such as the
        // finishes id from OnSceneFinishes, takes StudioArea.
        var area = category == bhk.Ck() || category == bhk.CN() || category == bhk.CL() || category == bhk.Cl() ? SpecArea.Exterior : category == bhk.aaP() || category == bhk.Cn() || category == bhk.CO() ? SpecArea.Interior : StudioArea;
        var page = area == SpecArea.Interior ? InteriorPage : ExteriorPage;
        ShowDrawer(page, button);
        if (activePage != page) return;
        // Two of the ids are replaced by a shared editor category before the editor is built; all
        // others pass through unchanged.
        CreateAreaEditor(area, category == bhk.aaP() || category == bhk.Cl() ? bhk.Cj() : category, false);
        // Known ids get their own title; any other id gets a generic interior or exterior title
        // from the area.
        DrawerTitle.Text = (category == bhk.CL() ? bhk.bX() : category == bhk.Ck() ? bhk.aar() : category == bhk.CN() ? bhk.Cs() : category == bhk.Cn() ? bhk.Lx() : category == bhk.CO() ? bhk.aao() : category == bhk.Cm() ? bhk.aaS() : category == bhk.CK() ? bhk.Sf() : area == SpecArea.Interior ? bhk.Gt() : bhk.Km()).ToUpperInvariant();
    }

    // ---------- Guided onboarding tour (shown once per machine) ----------

    private string TourFlag => Path.Combine(root, bhk.aU(), bhk.aas());

    /// <summary>
    /// A new array is built on each read, and each target is a lambda, so elements are looked up
    /// when a step is drawn rather than when the array is made.
    /// </summary>
    private TourStep[] TourSteps => [
        new(() => PhoneTitle, bhk.aaT(), bhk.aat()),
        new(() => PhoneSceneContext, bhk.aaU(), bhk.aau()),
        new(() => Comparison, bhk.aaV(), bhk.aav()),
        new(() => FinishCard, bhk.aaW(), bhk.aaw()),
        new(() => RecentStrip, bhk.aaX(), bhk.aax()),
        new(() => ViewStrip, bhk.aaY(), bhk.aay())];

    private void ShowTourIfFirstTime()
    {
        // If the flag file exists, or checking it raises one of these exceptions, no tour is
        // started.
        try { if (File.Exists(TourFlag)) return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return; }
        // ApplicationIdle priority delays the start until pending layout has run, so targets
        // already have sizes for Visible to test.
        Dispatcher.BeginInvoke(new Action(() => StartTour()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnShowTour(object sender, RoutedEventArgs e)
    {
        // The drawer may be unable to close at this moment; the tour starts regardless.
        try { HideDrawer(); }
        catch (InvalidOperationException) { }
        Dispatcher.BeginInvoke(new Action(() => StartTour()), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void StartTour()
    {
        // At most one tour layer exists, and the window content must be a Panel to host it.
        if (closed || tourLayer is not null || Content is not Panel host) return;
        tourIndex = 0;
        tourLayer = new Grid { Background = Brushes.Transparent };
        Panel.SetZIndex(tourLayer, 10000);
        // In a Grid host the layer spans every row and column, at least one each, so it covers the
        // whole window.
        if (host is Grid grid) { Grid.SetRowSpan(tourLayer, Math.Max(1, grid.RowDefinitions.Count)); Grid.SetColumnSpan(tourLayer, Math.Max(1, grid.ColumnDefinitions.Count)); }
        // Marking clicks handled keeps the controls under the overlay from reacting while the tour
        // is shown.
        tourLayer.MouseLeftButtonDown += (_, e) => e.Handled = true;
        host.Children.Add(tourLayer);
        // A layer with no size yet is skipped by RenderTourStep, so this resize handler draws the
        // step once layout sizes it.
        tourLayer.SizeChanged += (_, _) => RenderTourStep();
        // PreviewKeyDown catches the keys before the focused control can use them.
        PreviewKeyDown += OnTourKey;
        RenderTourStep();
    }

    private void OnTourKey(object sender, KeyEventArgs e)
    {
        if (tourLayer is null) return;
        if (e.Key == Key.Escape) { EndTour(false); e.Handled = true; }
        else if (e.Key is Key.Enter or Key.Right) { NextTourStep(); e.Handled = true; }
        else if (e.Key == Key.Left && tourIndex > 0) { tourIndex--; RenderTourStep(); e.Handled = true; }
    }

    private void NextTourStep()
    {
        var steps = TourSteps;
        // Hidden targets are skipped, so with steps 2 and 3 hidden, Next from step 1 goes to step
        // 4; if none remain, the tour ends as completed.
        var next = tourIndex + 1;
        while (next < steps.Length && Visible(steps[next].Target()) is null) next++;
        if (next >= steps.Length) EndTour(true);
        else { tourIndex = next; RenderTourStep(); }
    }

    /// <summary>
    /// Elements that are not visible, or 8 px or less in either dimension, count as absent.
    /// </summary>
    private static FrameworkElement? Visible(FrameworkElement? element) => element is null || !element.IsVisible || element.ActualWidth <= 8 || element.ActualHeight <= 8 ? null : element;

    private void RenderTourStep()
    {
        if (tourLayer is null) return;
        var steps = TourSteps;
        while (tourIndex < steps.Length && Visible(steps[tourIndex].Target()) is null) tourIndex++;
        if (tourIndex >= steps.Length) { EndTour(true); return; }
        var step = steps[tourIndex];
        // The loop above stopped on a step whose target passed Visible, so this is not null.
        var target = Visible(step.Target())!;
        var width = tourLayer.ActualWidth;
        var height = tourLayer.ActualHeight;
        // Drawing waits until the layer has a size.
        if (width <= 0 || height <= 0) return;
        Rect bounds;
        // TransformToVisual throws InvalidOperationException when the two elements share no visual
        // ancestor; the step is then skipped.
        try { bounds = target.TransformToVisual(tourLayer).TransformBounds(new Rect(0, 0, target.ActualWidth, target.ActualHeight)); }
        catch (InvalidOperationException) { NextTourStep(); return; }
        // The hole gets 6 px of padding on each side and is clipped to the layer; a target wholly
        // off-layer leaves an empty rect and is skipped.
        bounds.Inflate(6, 6);
        bounds.Intersect(new Rect(0, 0, width, height));
        if (bounds.IsEmpty) { NextTourStep(); return; }
        tourLayer.Children.Clear();
        var overlay = new Canvas { Width = width, Height = height };
        // Excluding the rounded target rectangle from the full-layer rectangle leaves a dimmed
        // frame with a clear hole over the target.
        var geometry = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, width, height)), new RectangleGeometry(bounds, 12, 12));
        overlay.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = new SolidColorBrush(Color.FromArgb(160, 15, 18, 28)),
        });
        var ring = new System.Windows.Shapes.Rectangle
        {
            Width = bounds.Width, Height = bounds.Height, RadiusX = 12, RadiusY = 12,
            Stroke = Brushes.White, StrokeThickness = 2,
        };
        Canvas.SetLeft(ring, bounds.X);
        Canvas.SetTop(ring, bounds.Y);
        overlay.Children.Add(ring);
        // Place the card beside the highlight, never covering it.
        double cardLeft = bounds.Right + 14, cardTop = bounds.Top;
        // With width 1000 and bounds.Right 700, cardLeft 714 plus the 320 card passes 992, so the
        // card moves left of the target to bounds.Left minus 334.
        if (cardLeft + 320 > width - 8) { cardLeft = bounds.Left - 320 - 14; }
        // If neither side fits, the card goes 14 px under the target, or 244 px above its top when
        // there is no room below, with its left edge passed to RuntimeCompatibility.Clamp between
        // 8 and the width minus 328.
        if (cardLeft < 8) { cardLeft = RuntimeCompatibility.Clamp(bounds.Left, 8, Math.Max(8, width - 320 - 8)); cardTop = bounds.Bottom + 14; if (cardTop + 230 > height - 8) cardTop = bounds.Top - 230 - 14; }
        // The 230 here is the assumed card height, since the card's height is unknown until it is
        // laid out.
        cardTop = RuntimeCompatibility.Clamp(cardTop, 8, Math.Max(8, height - 230 - 8));
        var card = TourCard(step, steps.Length);
        Canvas.SetLeft(card, cardLeft);
        Canvas.SetTop(card, cardTop);
        overlay.Children.Add(card);
        tourLayer.Children.Add(overlay);
    }

    /// <summary>
    /// The card is rebuilt on each render from tourIndex, with width 320 to match the placement
    /// above.
    /// </summary>
    private Border TourCard(TourStep step, int total)
    {
        var ink = new SolidColorBrush(Color.FromRgb(0x1D, 0x22, 0x30));
        var blue = new SolidColorBrush(Color.FromRgb(0x2F, 0x6F, 0xDE));
        var panel = new StackPanel();
        // The counter joins a prefix, the 1-based step number, a separator and the total.
        panel.Children.Add(new TextBlock { Text = bhk.aaZ() + (tourIndex + 1) + bhk.aaz() + total, FontFamily = new FontFamily(bhk.Fc()), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = blue });
        panel.Children.Add(new TextBlock { Text = step.Title, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = ink, Margin = new Thickness(0, 6, 0, 4) });
        panel.Children.Add(new TextBlock { Text = step.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x50, 0x60)) });

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        var dots = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < total; i++)
            dots.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 4, 0), Fill = i == tourIndex ? blue : new SolidColorBrush(Color.FromRgb(0xCF, 0xD5, 0xDD)) });
        actions.Children.Add(dots);
        // On the last step the primary button gets its final label, and NextTourStep then ends the
        // tour as completed.
        var last = tourIndex >= total - 1;
        var primary = new Button { Content = last ? bhk.aBa() : bhk.aBA(), Padding = new Thickness(14, 6, 14, 6), Foreground = Brushes.White, Background = blue, BorderBrush = blue, FontWeight = FontWeights.SemiBold };
        primary.Click += (_, _) => NextTourStep();
        // Docked right and added first, the primary button sits at the far right; the back button,
        // added next, sits to its left.
        DockPanel.SetDock(primary, Dock.Right);
        actions.Children.Add(primary);
        if (tourIndex > 0)
        {
            var back = new Button { Content = bhk.aBB(), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0), Background = Brushes.White, Foreground = ink };
            // Going back redraws at the previous index; if that target is hidden, RenderTourStep
            // moves forward again to the next visible step.
            back.Click += (_, _) => { tourIndex = Math.Max(0, tourIndex - 1); RenderTourStep(); };
            DockPanel.SetDock(back, Dock.Right);
            actions.Children.Add(back);
        }
        panel.Children.Add(actions);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The checkbox is recreated for every card but keeps the previous card's checked state, so
        // a tick survives moving between steps.
        tourNever = new CheckBox { Content = bhk.aBb(), IsChecked = tourNever?.IsChecked == true, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x61, 0x70)), VerticalAlignment = VerticalAlignment.Center };
        var skip = new Button { Content = bhk.aBC(), Padding = new Thickness(8, 3, 8, 3), FontSize = 11.5, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x61, 0x70)), Cursor = Cursors.Hand };
        skip.Click += (_, _) => EndTour(false);
        DockPanel.SetDock(skip, Dock.Right);
        footer.Children.Add(skip);
        footer.Children.Add(tourNever);
        panel.Children.Add(footer);
        return new Border
        {
            Width = 320,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14, 16, 12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.35 },
            Child = panel,
        };
    }
}
