/*
 * Exports a Revit view to PNG bytes through Revit's image export, in a folder of its own under the
 * temporary folder that is removed afterwards, and tells a blank export (one flat colour, as Revit
 * gives while a view is still regenerating) from a drawn one.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace CyteVan;

internal static class RevitViewCapture
{
    /// <summary>The exported image's width in pixels; the height follows the view's crop.</summary>
    const int PixelSize = 2048;

    /// <summary>
    /// Exports view, or the current view's visible region when activeView is set, and returns the
    /// PNG file's bytes.
    /// </summary>
    public static byte[] Export(Document document, View view, bool activeView)
    {
        var folder = Path.Combine(Path.GetTempPath(), "CyteVan", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var options = new ImageExportOptions
            {
                ExportRange = activeView ? ExportRange.VisibleRegionOfCurrentView : ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, "view"),
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = PixelSize,
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
            };
            if (!activeView) options.SetViewsAndSheets(new List<ElementId> { view.Id });
            document.ExportImage(options);
            // Revit adds the view's name to the file name it is given, so the one PNG in the
            // folder is taken.
            var file = Directory.GetFiles(folder, "*.png").FirstOrDefault()
                ?? throw new IOException("O Revit não gerou a imagem da vista " + view.Name + ".");
            return File.ReadAllBytes(file);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// True when the image is empty or every pixel has the colour of the first one.
    /// </summary>
    public static bool IsBlank(byte[] png)
    {
        if (png is null || png.Length == 0) return true;
        using var stream = new MemoryStream(png);
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int stride = pixels.PixelWidth * 4;
        var data = new byte[stride * pixels.PixelHeight];
        pixels.CopyPixels(data, stride, 0);
        for (int i = 4; i < data.Length; i += 4)
            if (data[i] != data[0] || data[i + 1] != data[1] || data[i + 2] != data[2] || data[i + 3] != data[3]) return false;
        return true;
    }
}
