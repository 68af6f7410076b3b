/*
 * Builds a modal dialog in code that lists one clickable row per option and hands the clicked
 * option back through Selection. The dialog closes with DialogResult true on a double click or
 * through the Use button. For each option, the photos callback is called once with the option's
 * name to get a render count and an optional thumbnail. That count and an ordinal name match
 * against currentView decide each row's badge and subtitle. A local `chosen` Border is shared by
 * all row handlers and tracks which row carries the selection highlight. The search box's handler
 * hides rows whose names lack the typed text and shows the empty message when no row is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CyteVan;

// Single-selection picker over the linked views: a filter, and a thumbnail and
// badge per row. Result: the chosen LinkedViewOption.
internal sealed class ViewPickerWindow : Window
{
    /// <summary>
    /// Stays null until a row is clicked, and it is set in the same handler that enables the Use
    /// button, so the confirming paths below never close with it null.
    /// </summary>
    internal LinkedViewOption Selection { get; private set; }

    /// <summary>
    /// Existing is a render count that drives the badge and subtitle. Photo may be null, which
    /// leaves the gradient placeholder visible.
    /// </summary>
    internal ViewPickerWindow(IReadOnlyList<LinkedViewOption> options, string currentView,
                              Func<string, (int Existing, ImageSource Photo)> photos)
    {
        Title = HostApp.Text("ui/ViewPicker/Title");
        Width = 480;
        // Height is capped at 620 or 85% of the work area, whichever is smaller; a 700-pixel work
        // area gives 595.
        Height = Math.Min(620, SystemParameters.WorkArea.Height * 0.85);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var dock = new DockPanel { Margin = new Thickness(16) };
        Content = dock;

        var title = new TextBlock
        {
            Text = HostApp.Text("ui/ViewPicker/Heading"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);

        var search = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 10),
            ToolTip = "ui/ViewPicker/Search/Tooltip",
        };
        AutomationProperties.SetName(search, "ui/ViewPicker/Search/AutomationName");
        DockPanel.SetDock(search, Dock.Top);
        dock.Children.Add(search);

        // The footer is docked before the scroll viewer is added, so the scroll viewer, as the
        // DockPanel's last child, fills the space between search box and footer.
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);

        var count = new TextBlock
        {
            Text = HostApp.Text(options.Count == 1 ? "ui/ViewPicker/Count/One" : $"{options.Count}{"ui/ViewPicker/Count/Suffix"}"),
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var cancel = new Button { Content = "ui/Common/Cancel", IsCancel = true, Padding = new Thickness(10, 6, 10, 6) };
        var go = new Button { Content = "ui/ViewPicker/UseSelected", IsDefault = true, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6, 0, 0, 0), IsEnabled = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(cancel);
        buttons.Children.Add(go);
        // The buttons are added before the count so they claim their width on the right first, and
        // the count takes what remains on the left.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(count);

        var list = new StackPanel();
        // This message sits as the first child of the list but is not a Border, so the search
        // filter never hides it as a row; it is toggled on its own instead.
        var empty = new TextBlock
        {
            Text = "ui/ViewPicker/Empty",
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(4),
        };
        list.Children.Add(empty);
        dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Captured by every row's handlers, so all rows share one notion of which row is selected.
        Border chosen = null;
        foreach (LinkedViewOption option in options)
        {
            (int existing, ImageSource photo) = photos(option.Name);
            // The comparison is ordinal, so case or accent differences make a view not count as
            // current.
            bool current = string.Equals(option.Name, currentView, StringComparison.Ordinal);

            var row = new DockPanel();

            var thumbHost = new Border
            {
                Width = 64, Height = 42,
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 10, 0),
                Background = new LinearGradientBrush(
                    Color.FromRgb(0x9D, 0xB2, 0xC8), Color.FromRgb(0xD8, 0xDD, 0xE3), 45),
            };
            if (photo != null)
            {
                thumbHost.Child = new System.Windows.Controls.Image { Source = photo, Stretch = Stretch.UniformToFill };
            }
            DockPanel.SetDock(thumbHost, Dock.Left);
            row.Children.Add(thumbHost);

            // The current view takes precedence: a current view with 3 renders still gets the
            // current badge and colours, not the has-render one.
            if (current || existing > 0)
            {
                var pill = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 1, 7, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    Background = new SolidColorBrush(current
                        ? Color.FromRgb(0xE8, 0xF0, 0xFD)
                        : Color.FromRgb(0xE5, 0xF5, 0xEC)),
                    Child = new TextBlock
                    {
                        Text = current ? "ui/ViewPicker/Badge/Current" : "ui/ViewPicker/Badge/HasRender",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(current
                            ? Color.FromRgb(0x1B, 0x3D, 0x7A)
                            : Color.FromRgb(0x17, 0x54, 0x2F)),
                    },
                };
                // Docked right before the text stack is added, so the name fills the middle and
                // trims with an ellipsis rather than pushing the badge out.
                DockPanel.SetDock(pill, Dock.Right);
                row.Children.Add(pill);
            }

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = option.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Checked in order: current first, then 1 render, then any other nonzero count (3
            // gives "3" plus the suffix), and otherwise the no-renders text.
            textStack.Children.Add(new TextBlock
            {
                Text = current ? "ui/ViewPicker/Subtitle/Current"
                     : existing == 1 ? "ui/ViewPicker/Subtitle/OneRender"
                     : existing != 0 ? $"{existing}{"ui/ViewPicker/Subtitle/ManyRendersSuffix"}"
                     : "ui/ViewPicker/Subtitle/NoRenders",
                FontSize = 11,
                Opacity = 0.7,
            });
            row.Children.Add(textStack);

            // Tag carries the option so the search handler can read the name back from the row
            // without a separate lookup.
            var item = new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(9),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Tag = option,
            };
            // Hover effects skip the chosen row so its stronger highlight is neither replaced on
            // enter nor cleared on leave.
            item.MouseEnter += (_, _) => { if (item != chosen) item.Background = new SolidColorBrush(Color.FromArgb(0x14, 0x2F, 0x6F, 0xDE)); };
            item.MouseLeave += (_, _) => { if (item != chosen) item.Background = Brushes.Transparent; };
            item.MouseLeftButtonUp += (_, e) =>
            {
                // Clears the previous row first so only one row looks selected at a time.
                if (chosen != null) chosen.Background = Brushes.Transparent;
                chosen = item;
                item.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x2F, 0x6F, 0xDE));
                Selection = option;
                go.IsEnabled = true;
                // The first click of a double click has already set Selection, so the second click
                // can confirm at once.
                if (e.ClickCount >= 2) DialogResult = true;
            };
            list.Children.Add(item);
        }

        search.TextChanged += (_, _) =>
        {
            // An empty term matches every name, because Contains with an empty string is true, so
            // clearing the box shows all rows again.
            string term = search.Text.Trim();
            bool any = false;
            // OfType<Border> limits the loop to rows and skips the empty-message TextBlock.
            foreach (Border item in list.Children.OfType<Border>())
            {
                bool match = item.Tag is LinkedViewOption option && option.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase);
                item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                any |= match;
            }
            empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        };
        // The Selection guard keeps the button from closing the dialog without a choice.
        go.Click += (_, _) => { if (Selection != null) DialogResult = true; };
        // Focus is deferred until the content has rendered, so typing goes straight into the
        // filter.
        ContentRendered += (_, _) => search.Focus();
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (Selection != null)
        {
            DialogResult = true;
        }
    }
}
