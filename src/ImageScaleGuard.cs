/*
 * Keeps something sized after an Image's picture: Hook registers a callback that gets the
 * picture's pixel width and height (0, 0 without a picture) whenever the Image changes size or
 * picture, and Recompute runs it once more on demand.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteVan;

internal static class ImageScaleGuard
{
    private static readonly ConditionalWeakTable<Image, Action<double, double>> Hooks = new();

    internal static void Hook(Image image, Action<double, double> changed)
    {
        Hooks.AddOrUpdate(image, changed);
        image.SizeChanged += (_, _) => Recompute(image);
        DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image))
            .AddValueChanged(image, (_, _) => Recompute(image));
    }

    internal static void Recompute(Image image)
    {
        if (!Hooks.TryGetValue(image, out var changed)) return;
        if (image.Source is BitmapSource bitmap) changed(bitmap.PixelWidth, bitmap.PixelHeight);
        else changed(0, 0);
    }
}
