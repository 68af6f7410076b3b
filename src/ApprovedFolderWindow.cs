/*
 * Modal view of a project's approved drawings: one thumbnail card per approved render. A double
 * click or Open closes it with DialogResult true and the session id in SelectedSessionId; a card's
 * Remove action hands its id to the remove callback and drops the card when that succeeds.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyteVan;

internal sealed class ApprovedFolderWindow : Window
{
    internal string? SelectedSessionId { get; private set; }

    internal ApprovedFolderWindow(string root, string project, IReadOnlyList<RenderHistoryCard> approved, Func<string, bool> remove)
    {
        Title = "Approved drawings — " + project;
        Width = 720;
        Height = Math.Min(600, SystemParameters.WorkArea.Height * 0.85);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Appearance.Attach(this);
        var dock = new DockPanel { Margin = new Thickness(12) };
        var open = RenderGalleryWindow.AddButtons(dock, "Open", "Close", false);
        var list = RenderGalleryWindow.CardList();
        foreach (var card in approved)
        {
            var panel = RenderGalleryWindow.Card(card, card.Entry.Id);
            var removeItem = new MenuItem { Header = "Remove from approved drawings" };
            removeItem.Click += (_, _) => { if (remove(card.Entry.Id)) list.Items.Remove(panel); };
            panel.ContextMenu = new ContextMenu();
            panel.ContextMenu.Items.Add(removeItem);
            list.Items.Add(panel);
        }
        if (approved.Count == 0) list.Items.Add(new TextBlock { Text = "No approved drawings yet.", Margin = new Thickness(4) });
        RenderGalleryWindow.WireChoice(list, open, id => { SelectedSessionId = id; DialogResult = true; });
        dock.Children.Add(list);
        Content = dock;
    }
}
