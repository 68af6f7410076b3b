/*
 * Code-behind for a panel of three buttons, each opening a page through the GeminiApiWindow that
 * hosts it. On load the panel registers itself with that window. Every click looks the window up
 * again and does nothing when the panel isn't hosted there.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyteVan;

public partial class WorkspaceTools : UserControl
{
    public WorkspaceTools()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is GeminiApiWindow window)
        {
            window.BindWorkspaceTools(this);
        }
    }

    private void OpenDetail(object sender, RoutedEventArgs e) => Open("library/detail");

    private void OpenHelp(object sender, RoutedEventArgs e) => Open("showcase/docs");

    private void OpenConfiguration(object sender, RoutedEventArgs e) => Open("showcase/configuration");

    private void Open(string page)
    {
        if (Window.GetWindow(this) is GeminiApiWindow window)
        {
            window.OpenWorkspaceTool(page);
        }
    }
}
