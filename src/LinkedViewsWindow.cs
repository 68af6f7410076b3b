/*
 * Modal checklist of the Revit views that can be captured as connected angles. Every view is one
 * check box, checked at start when checkedByDefault is true; Use closes with DialogResult true and
 * hands the checked views back through Selection in the listed order.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyteVan;

internal sealed class LinkedViewsWindow : Window
{
    internal List<LinkedViewOption> Selection { get; private set; } = new();

    internal LinkedViewsWindow(IReadOnlyList<LinkedViewOption> options, bool checkedByDefault)
    {
        Title = "Connect views";
        Width = 420;
        Height = Math.Min(560, SystemParameters.WorkArea.Height * 0.8);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var dock = new DockPanel { Margin = new Thickness(12) };
        var heading = new TextBlock { Text = "Views to capture as connected angles", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(heading, Dock.Top);
        dock.Children.Add(heading);
        var boxes = new List<(CheckBox Box, LinkedViewOption Option)>();
        var use = RenderGalleryWindow.AddButtons(dock, "Use", "Cancel", true);
        var list = new StackPanel();
        // Use is enabled only while at least one view is checked.
        void update() => use.IsEnabled = boxes.Any(item => item.Box.IsChecked == true);
        foreach (var option in options)
        {
            var box = new CheckBox { Content = option.Name, IsChecked = checkedByDefault, Margin = new Thickness(0, 2, 0, 2) };
            box.Checked += (_, _) => update();
            box.Unchecked += (_, _) => update();
            boxes.Add((box, option));
            list.Children.Add(box);
        }
        dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        use.Click += (_, _) =>
        {
            Selection = boxes.Where(item => item.Box.IsChecked == true).Select(item => item.Option).ToList();
            DialogResult = true;
        };
        update();
        Content = dock;
    }
}
