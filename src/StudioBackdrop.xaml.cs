/*
 * Clips the control to a rectangle with 18-unit rounded corners, rebuilt on every size change so
 * the corners follow the current size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteVan;

/// <summary>
/// Fundo compartilhado pelas telas internas, recortado com cantos arredondados no tamanho atual.
/// </summary>
public partial class StudioBackdrop : UserControl
{
    public StudioBackdrop()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)), 18, 18);
    }
}
