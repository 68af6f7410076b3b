/*
 * Provides a numbered, collapsible workflow step whose header click toggles the body and saves the
 * choice. Collapsed steps are kept as keys in one static set shared by every card. The set is
 * loaded lazily from a per-user text file and rewritten whole on each toggle; open steps are
 * simply absent from it. A card restores its state in OnInitialized, once its XAML-set Key is
 * known, and IsActive only recolours it through dynamic resource references.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace CyteVan;

/// <summary>
/// O fluxo de arquitetura opera em sequência (Analisar → Personalizar → Gerar). Esta é a etapa
/// numerada e colapsável desse fluxo. O estado aberto/fechado de cada etapa é lembrado entre sessões.
/// </summary>
[ContentProperty(nameof(Body))]
public sealed class StepCard : Border
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProjectKeys.ProductName, "step-card.state");

    /// <summary>
    /// Null until the first Minimized call; after that, the single in-memory copy that all cards
    /// read and change.
    /// </summary>
    private static HashSet<string>? minimized;

    private readonly Border band;
    private readonly DockPanel bar;
    private readonly Border badge;
    private readonly TextBlock number;
    private readonly TextBlock title;
    private readonly TextBlock sub;
    private readonly TextBlock chevron;
    private readonly ContentPresenter body;
    private bool active;
    private bool open;

    /// <summary>
    /// Builds the card: a band on top, the header (badge with the number, title and subtitle, the
    /// chevron) that a click toggles, and the body below it. A new card is open and inactive.
    /// </summary>
    public StepCard()
    {
        band = new Border { Height = 3, Margin = new Thickness(0, 0, 0, 6) };
        band.SetResourceReference(Border.BackgroundProperty, "BrandBrush");
        number = new TextBlock { FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 8, 0), Child = number };
        title = new TextBlock { FontWeight = FontWeights.SemiBold };
        sub = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        chevron = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(badge, Dock.Left);
        DockPanel.SetDock(chevron, Dock.Right);
        bar = new DockPanel { Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand, Children = { badge, chevron, new StackPanel { Children = { title, sub } } } };
        bar.MouseLeftButtonDown += OnHeaderMouseDown;
        body = new ContentPresenter { Margin = new Thickness(0, 8, 0, 0) };
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10);
        Margin = new Thickness(0, 0, 0, 8);
        Child = new StackPanel { Children = { band, bar, body } };
        IsOpen = true;
        Paint();
    }

    public string Number { get => number.Text; set => number.Text = value; }
    public string Title { get => title.Text; set => title.Text = value; }
    public string Sub { get => sub.Text; set => sub.Text = value; }
    public object? Body { get => body.Content; set => body.Content = value; }

    /// <summary>Identificador da etapa, usado para lembrar se ela ficou aberta ou recolhida.</summary>
    public string? Key { get; set; }

    /// <summary>Etapa acessada; destaca a faixa, o número e a borda.</summary>
    public bool IsActive
    {
        get => active;
        set
        {
            active = value;
            Paint();
        }
    }

    /// <summary>
    /// Setting this only shows or hides the body and swaps the chevron; it saves nothing, only the
    /// header click does.
    /// </summary>
    public bool IsOpen
    {
        get => open;
        set
        {
            open = value;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = open ? "−" : "+";
        }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ApplyRemembered();
    }

    /// <summary>
    /// Abre ou fecha conforme o que ficou salvo.
    /// </summary>
    public void ApplyRemembered()
    {
        // Cards without a Key keep their current IsOpen; a keyed card opens unless its key was
        // saved as collapsed.
        if (Key is { Length: > 0 }) IsOpen = !Minimized().Contains(Key);
    }

    private void Paint()
    {
        // Resource references let colours follow theme changes; the two states swap ArtemBrush and
        // BrandBrush between badge and number, and inactive bands stay at 14% opacity.
        band.Opacity = active ? 1.0 : 0.14;
        if (active)
        {
            bar.SetResourceReference(TextElement.ForegroundProperty, "ArtemBrush");
            badge.SetResourceReference(Border.BackgroundProperty, "ArtemBrush");
            number.SetResourceReference(TextBlock.ForegroundProperty, "BrandBrush");
            SetResourceReference(Border.BorderBrushProperty, "BrandBrush");
        }
        else
        {
            bar.ClearValue(TextElement.ForegroundProperty);
            badge.SetResourceReference(Border.BackgroundProperty, "BrandBrush");
            number.SetResourceReference(TextBlock.ForegroundProperty, "ArtemBrush");
            SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        }
    }

    /// <summary>Chaves das etapas recolhidas; a ausência de uma chave significa etapa aberta.</summary>
    private static HashSet<string> Minimized()
    {
        if (minimized is not null) return minimized;
        minimized = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // A missing or unreadable file yields an empty set, so every keyed step opens. That
            // result is still cached, so the file is not read again this session.
            if (File.Exists(StatePath))
                foreach (var line in File.ReadAllLines(StatePath))
                    if (line.Trim().Length > 0) minimized.Add(line.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return minimized;
    }

    private void Remember()
    {
        if (Key is not { Length: > 0 }) return;
        var set = Minimized();
        // The in-memory set changes even if the write below fails, so the choice still holds until
        // the application closes.
        if (open) set.Remove(Key);
        else set.Add(Key);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // Rewrites the whole file, one key per line, sorted.
            File.WriteAllLines(StatePath, set.OrderBy(item => item));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not also reach parent elements.
        e.Handled = true;
        IsOpen = !IsOpen;
        Remember();
    }
}
