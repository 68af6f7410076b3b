/*
 * The plug-in's colours. Load reads appearance.json under the root (a map of colour role to
 * "#RRGGBB"; roles it leaves out keep their defaults), Apply makes the loaded set the current one
 * and writes its brushes into one shared resource dictionary, and Attach merges that dictionary
 * into a window so its resource references find the brushes. Because Apply replaces the brushes
 * inside the same dictionary, windows already attached follow a later Apply. ForEditor gives the
 * same colours as CSS variable pairs for the HTML editors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteVan;

internal sealed class Appearance
{
    internal const string FileName = "appearance.json";

    // Colour roles and their default colours.
    private static readonly Dictionary<string, string> Defaults = new()
    {
        ["background"] = "#1E1F22",
        ["surface"] = "#2B2D31",
        ["button"] = "#383A40",
        ["text"] = "#F2F3F5",
        ["muted"] = "#A8ABB2",
        ["border"] = "#4E5058",
        ["accent"] = "#4F8EF7",
        ["accent-text"] = "#FFFFFF",
    };

    // Resource keys the windows bind to, each with the colour role that fills it.
    private static readonly (string Key, string Role)[] Keys =
    {
        ("pSurface", "surface"),
        ("pText", "text"),
        ("pBtn", "button"),
        ("pBorderL", "border"),
        ("pAccent", "accent"),
        ("pAccentText", "accent-text"),
        ("WindowBg", "background"),
        ("Text", "text"),
        (AppStyleKeys.PrimaryBrush, "accent"),
        (AppStyleKeys.SecondaryForegroundBrush, "accent-text"),
        (AppStyleKeys.MutedBorderBrush, "muted"),
        (AppStyleKeys.Area, "surface"),
        ("BrandBrush", "accent"),
        ("ArtemBrush", "accent-text"),
        ("BorderBrush", "border"),
        ("CardBackground", "surface"),
        ("CardBorder", "border"),
        ("TextPrimary", "text"),
        ("Accent", "accent"),
        ("AccentForeground", "accent-text"),
        ("TileBackground", "button"),
        ("TileForeground", "text"),
        ("PanelForeground", "text"),
        ("MutedForeground", "muted"),
        ("Card", "surface"),
        ("Border", "border"),
        ("CyteVan.SurfaceSoft", "surface"),
        ("CyteVan.BorderSoft", "border"),
        ("CyteVan.InkSoft", "text"),
        ("CyteVan.Highlight", "accent"),
        ("CyteVan.HighlightText", "accent-text"),
    };

    private static readonly ResourceDictionary Shared = new();

    /// <summary>The set last applied; the defaults until Apply runs.</summary>
    internal static Appearance Current { get; private set; } = new Appearance(new Dictionary<string, string>(Defaults));

    // The defaults fill the shared dictionary, so windows attached before any Apply get brushes.
    // The styles looked up by key go in once; their colours follow the brushes.
    static Appearance()
    {
        Current.Apply();
        Shared["PanelFrame"] = Style(typeof(Border), (Border.BackgroundProperty, "pSurface"), (Border.BorderBrushProperty, "pBorderL"), (Border.BorderThicknessProperty, new Thickness(1)));
        Shared["HomeTileButton"] = Style(typeof(Button), (Control.PaddingProperty, new Thickness(12, 10, 12, 10)), (Control.BorderBrushProperty, "pBorderL"));
        Shared["GhostButton"] = Style(typeof(Button), (Control.BackgroundProperty, Brushes.Transparent), (Control.BorderBrushProperty, "pAccent"), (Control.ForegroundProperty, "pAccent"));
    }

    // A style of the given setters; a text value names a brush of the shared dictionary.
    private static Style Style(Type type, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(type);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value is string key ? new DynamicResourceExtension(key) : value));
        return style;
    }

    private readonly Dictionary<string, string> colors;

    private Appearance(Dictionary<string, string> colors) => this.colors = colors;

    /// <summary>
    /// Reads root/appearance.json over the defaults; with no file there the defaults stand.
    /// </summary>
    internal static Appearance Load(string root)
    {
        var colors = new Dictionary<string, string>(Defaults);
        string path = Path.Combine(root, FileName);
        if (File.Exists(path))
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
            foreach (var pair in saved.Where(p => Defaults.ContainsKey(p.Key))) colors[pair.Key] = pair.Value;
        }
        return new Appearance(colors);
    }

    /// <summary>
    /// Makes this set the current one and puts a frozen brush for each resource key into the
    /// shared dictionary.
    /// </summary>
    internal void Apply()
    {
        Current = this;
        foreach (var (key, role) in Keys)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[role]));
            brush.Freeze();
            Shared[key] = brush;
        }
    }

    /// <summary>
    /// Merges the shared dictionary into the window's resources, once per window.
    /// </summary>
    internal static void Attach(Window window)
    {
        if (!window.Resources.MergedDictionaries.Contains(Shared)) window.Resources.MergedDictionaries.Add(Shared);
    }

    /// <summary>
    /// The colours as CSS variable name and value, e.g. ("accent", "#4F8EF7").
    /// </summary>
    internal IEnumerable<KeyValuePair<string, string>> ForEditor() => colors;
}
