/*
 * Builds every brand image once, as static initializers, and freezes each so it can be shared
 * across threads. The crops view the loaded source bitmap, and the icons are rendered from the
 * vector mark. Static initializers run in textual order, so Original must come before the crops
 * and Mark before the icons, or Region and Icon would read a still-null field.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;
public static class Branding
{
    static readonly BitmapImage Original = Load();
    /// <summary>
    /// Bounds are in source pixels: Wordmark shows the 1300 by 415 area whose top-left corner is at
    /// (255, 235).
    /// </summary>
    public static ImageSource Wordmark { get; } = Region(new(255, 235, 1300, 415));
    public static ImageSource Nameplate { get; } = Region(new(635, 285, 915, 235));
    public static ImageSource Mark { get; } = CreateMark();
    public static BitmapSource Icon32 { get; } = Icon(32);
    public static BitmapSource Icon16 { get; } = Icon(16);
    static BitmapImage Load() { var b = new BitmapImage(new Uri("pack://application:,,,/Resources/BrandSource.png")); b.Freeze(); return b; }
    static ImageSource Region(Rect bounds)
    {
        var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(new(0, 0, bounds.Width, bounds.Height)) };
        // The whole bitmap is drawn at its pixel size and shifted so the region's corner lands at
        // the origin; the group's clip then hides everything outside the region's width and
        // height.
        group.Children.Add(new ImageDrawing(Original, new(-bounds.X, -bounds.Y, Original.PixelWidth, Original.PixelHeight)));
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
    static BitmapSource Icon(int size)
    {
        var visual = new DrawingVisual();
        // The mark fills the full height and is narrowed to 300/393 of it, centred horizontally;
        // at size 32 the width is about 24.4 and the left inset about 3.8.
        var widthScale = size * 300.0 / 393.0;
        using (var c = visual.RenderOpen()) c.DrawImage(Mark, new((size - widthScale) / 2, 0, widthScale, size));
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
        // size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    static ImageSource CreateMark()
    {
        var d = new GeometryDrawing(new SolidColorBrush(Color.FromRgb(5, 21, 37)), null, Geometry.Parse("M154 0C249 0 315 67 315 155C315 217 278 267 227 285L280 374C298 405 275 443 239 443C221 443 204 433 195 416L138 319L120 319L120 416C120 434 106 444 90 444C76 444 63 437 56 423L7 327C2 317 0 307 0 295C0 253 32 217 80 209L120 201L120 181C120 89 134 0 154 0ZM120 116L120 155C120 222 181 243 220 148C202 122 167 98 120 116ZM1031 18C917 18 818 114 818 241C818 359 913 470 1051 470C1143 470 1193 448 1227 417C1252 394 1242 354 1211 341C1186 330 1159 337 1145 358C1130 381 1096 398 1042 398C952 398 883 329 871 243L1267 241C1285 240 1299 229 1299 211C1299 94 1202 18 1031 18ZM865 184C875 124 918 88 968 85L1026 89C1064 93 1081 117 1084 146L872 144C867 179 865 174 865 184ZM375 25C356 25 337 39 337 69C337 97 341 99 341 132L341 248L446 248L446 132C446 98 450 98 450 69C450 40 427 25 408 25ZM1328 34C1310 34 1291 50 1291 79C1291 109 1296 110 1296 150L1296 444C1249 477 1175 509 1041 509C897 509 766 393 766 216C766 55 901 -44 1063 -44C1170 -44 1240 -5 1276 21C1296 35 1310 51 1328 51C1347 51 1365 35 1365 7C1365 -17 1354 -41 1327 -67C1265 -127 1162 -165 1062 -165C899 -165 748 -67 692 88C641 230 651 396 725 523C791 636 902 687 1023 687C1189 687 1287 596 1327 548C1343 528 1351 505 1351 483C1351 469 1347 456 1339 444L1360 444C1382 444 1392 444 1392 426L1392 73L1362 73C1340 73 1328 91 1328 137L1328 241L1293 241C1285 136 1222 43 1110 12L1171 12C1264 12 1318 36 1351 59C1364 69 1372 82 1379 96L1406 96C1429 96 1440 92 1440 77C1440 55 1413 34 1378 25C1375 25 1349 36 1346 36C1338 34 1332 34 1328 34ZM595 615L636 620L636 707C632 743 694 734 706 697C709 688 711 684 711 673L711 621L776 628C808 630 823 644 826 670L914 1072C903 1090 890 1098 871 1098L20 1098C15 1098 0 1098 0 1087C0 1081 1 1080 4 1075L299 651C329 609 357 601 390 600L595 615Z")); d.Freeze(); var i = new DrawingImage(d); i.Freeze(); return i;
    }
}
