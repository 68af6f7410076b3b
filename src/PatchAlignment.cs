/*
 * Aligns a regenerated patch to its region of the photo before pasting, at sub-pixel precision,
 * and never modifies the photo. Prepare reduces the original crop and the patch to grey Sobel edge
 * maps of the same size. It also builds a weight map that leaves out every point the mask marks.
 * Search first runs a wide, coarse grid over scale and shift at 160 px width. It then runs a
 * narrow half-pixel grid at 420 px width, seeded by the coarse result; Cost scores each candidate
 * by the weighted, clipped difference between edges, sampling bilinearly. Shifts are kept as
 * fractions of level width, so both levels and Resample share them; MeasureAsync runs the same
 * search on the whole frame without a mask and returns the numbers instead of an image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FormattableString = System.FormattableString;

namespace CyteVan;

/// <summary>
/// Alinha o render de uma retextura à foto antes de colar. O modelo conserva a cena, mas
/// o pixel exato onde um segmento termina varia render a render. Os contornos das duas
/// imagens são comparados dentro da região, em duas escalas, e o ajuste de escala e
/// deslocamento sai com precisão sub-pixel (interpolação bilinear).
/// </summary>
internal static class PatchAlignment
{
    /// <summary>Alinha o patch ao original. Devolve o patch sem mudança se o alinhamento
    /// falhar ou for desprezível; nunca mexe na foto.</summary>
    internal static async Task<BitmapSource> AlignAsync(BitmapSource photo,
        Int32Rect region, byte[] mask, BitmapSource patch)
    {
        try
        {
            // Regions under 64 px on either side go back unchanged. Below that size the levels
            // would be too small for the ±0.04 shift range to cover even a few pixels.
            if (region.Width < 64 || region.Height < 64) return patch;

            var original = new CroppedBitmap(photo, region);
            original.Freeze();

            // Both levels come from the same region and mask, so their weights line up. Either one
            // is null when under 8% of its points lie outside the mask, and the patch is then
            // returned as it came.
            var coarse = Prepare(original, patch, region, mask, photo.PixelWidth, 160);
            var fine = Prepare(original, patch, region, mask, photo.PixelWidth, 420);
            if (coarse is null || fine is null) return patch;

            // Imagens decodificadas a 400+ px: a varredura de milhares de pontos em
            // segundo plano, para a interface de Revit não engasgar.
            var fit = await Task.Run(() =>
            {
                // The coarse fit seeds the fine search. A null coarse result, which means no point
                // could be compared, skips the fine pass altogether.
                var search = Search(coarse, null);
                return search is null ? null : Search(fine, search.Value);
            });
            if (fit is null) return patch;

            // dx and dy are fractions of the level width, so multiplying by region.Width gives
            // photo pixels. For example, dx = 0.002 on a 1000 px wide region is a 2 px shift.
            var (scale, dx, dy, _) = fit.Value;
            // Ajuste desprezível: o patch é colado como veio, sem reamostrar.
            double drift = Math.Sqrt(dx * dx + dy * dy) * region.Width;
            // The patch is skipped only when both limits hold. Example: scale 1.0005 with dx = dy
            // = 0.0002 on a 1000 px region gives a drift of sqrt(0.2² + 0.2²) ≈ 0.28 px, under
            // 0.35, so no resampling takes place.
            if (Math.Abs(scale - 1) < CorrectionMinScale && drift < CorrectionMinDrift) return patch;

            // Invariant formatting keeps a dot as the decimal separator in the log under any UI
            // culture.
            Log.Info(FormattableString.Invariant($"Alinhamento: escala {scale:F4}, desloc. {dx * region.Width:F2}px,{dy * region.Width:F2}px"));
            return Resample(original, patch, region, fit.Value);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or OverflowException or NotSupportedException or System.IO.IOException)
        {
            // Only the filtered exception types land here, and they yield the unmodified patch.
            // Any other exception propagates to the caller.
            Log.Info("Alinhamento ignorado: " + ex.Message);
            return patch;
        }
    }

    /// <summary>Desvio de escala abaixo do qual o ajuste não é aplicado (com
    /// <see cref="CorrectionMinDrift"/>).</summary>
    private const double CorrectionMinScale = 0.0008;

    /// <summary>Deslocamento, em pixels da região, abaixo do qual o ajuste não é aplicado
    /// (com <see cref="CorrectionMinScale"/>).</summary>
    private const double CorrectionMinDrift = 0.35;

    /// <summary>Mede, entre o render retornado e a foto, a escala e o deslocamento
    /// que a varredura do alinhamento vê, na imagem inteira e sem máscara.
    /// Nil se as imagens forem ilegíveis.</summary>
    internal static async Task<(double Scale, double Dx, double Dy)?> MeasureAsync(
        BitmapSource photo, BitmapSource redraw)
    {
        try
        {
            // The frame covers the whole photo. Gray scales both images to the same w×h, so a
            // redraw of a different pixel size is still compared point for point.
            var frame = new Int32Rect(0, 0, photo.PixelWidth, photo.PixelHeight);
            // An empty mask makes Weights set every point to 1, so Prepare's 8% check cannot
            // reject this frame.
            var coarse = Prepare(photo, redraw, frame, Array.Empty<byte>(),
                photo.PixelWidth, 160);
            var fine = Prepare(photo, redraw, frame, Array.Empty<byte>(),
                photo.PixelWidth, 420);
            if (coarse is null || fine is null) return null;
            var fit = await Task.Run(() =>
            {
                var search = Search(coarse, null);
                return search is null ? null : Search(fine, search.Value);
            });
            // The Cost field is dropped, so the caller gets only scale and the two shifts, both
            // shifts as fractions of the photo width.
            return fit is { } f ? (f.Scale, f.Dx, f.Dy) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or OverflowException or NotSupportedException or System.IO.IOException)
        {
            Log.Info("Medição do patch ignorada: " + ex.Message);
            return null;
        }
    }

    // --- Ajuste --------------------------------------------------------------------

    private readonly record struct Fit(double Scale, double Dx, double Dy, double Cost);

    /// <summary>Bordas do original (A) e do patch (B) na mesma ampliação W×H, com o peso
    /// de cada ponto: zero onde a máscara marca o que o patch muda.</summary>
    private sealed record Level(float[] A, float[] B, float[] Weight, int W, int H);

    /// <summary>Prepara um par patch/original para busca. Nil se quase nada ficou
    /// fora da máscara para medir.</summary>
    private static Level? Prepare(BitmapSource original, BitmapSource patch,
        Int32Rect region, byte[] mask, int photoWidth, int size)
    {
        // w is capped at the region width so small regions are not upsampled, and h keeps the
        // aspect ratio with a floor of 16. Example: a 1200×800 region at size 160 gives w = 160
        // and h = round(106.67) = 107.
        int w = Math.Min(size, region.Width);
        int h = Math.Max(16, (int)Math.Round(w * (double)region.Height / region.Width));

        // O peso decide se o ponto mede: o que a máscara marca vale zero na comparação.
        var weight = Weights(region, mask, photoWidth, w, h);
        // At least 8% of the points must carry weight. For 160×107 = 17120 points that is a total
        // weight of about 1370; with a heavier mask the level is rejected.
        if (weight.Sum() < w * h * 0.08) return null; // sem que medir

        // Gray resizes each image to w×h on its own, so the patch need not match the crop's pixel
        // size.
        return new Level(Edges(Gray(original, w, h), w, h), Edges(Gray(patch, w, h), w, h), weight, w, h);
    }

    /// <summary>Melhor encaixe entre os contornos dos dois enquadramentos nesta ampliação
    /// (grossa ou fina). Com um ajuste anterior, a busca se estreita em torno dele e
    /// exige ganho real (3%) em relação à identidade; sem ele, varre a faixa inteira.</summary>
    private static Fit? Search(Level level, Fit? around)
    {
        float[] A = level.A, B = level.B, weight = level.Weight;
        int W = level.W, H = level.H;
        // The identity cost at step 1 is the baseline the fine level must beat by 3%. It equals
        // double.MaxValue when Cost found less than one weighted point.
        double identity = Cost(A, B, weight, W, H, 1, 0, 0, 1);
        if (identity == double.MaxValue) return null;
        var idFit = new Fit(1, 0, 0, identity);
        // unit is one level pixel expressed as a fraction of the width. This is the same unit that
        // Fit.Dx and Fit.Dy use.
        double unit = 1.0 / W;

        var best = around ?? idFit;
        if (around is not null)
        {
            // Busca fina: só em volta do que a grossa achou, em meio pixel.
            best = best with { Cost = Cost(A, B, weight, W, H, best.Scale, best.Dx * W, best.Dy * W, 1) };
            // The grid is 11 scales (±0.004 in steps of 0.0008) times 11 × 11 shifts (±2.5 px in
            // half-pixel steps), or 1331 Cost calls. The scale s is absolute, while the shifts are
            // offsets from the seed.
            foreach (double s in Range(best.Scale - 0.004, best.Scale + 0.004, 0.0008))
                foreach (double dy in Range(-2.5 * unit, 2.5 * unit, 0.5 * unit))
                    foreach (double dx in Range(-2.5 * unit, 2.5 * unit, 0.5 * unit))
                    {
                        // The shift offsets are added to the seed's shifts. A best fit can
                        // therefore move by up to 2.5 fine pixels from the coarse result.
                        double total = around.Value.Dx + dx, drift = around.Value.Dy + dy;
                        double cost = Cost(A, B, weight, W, H, s, total * W, drift * W, 1);
                        if (cost < best.Cost) best = new Fit(s, total, drift, cost);
                    }
        }
        else
        {
            // Busca grossa: passo 2 na comparação
            best = best with { Cost = Cost(A, B, weight, W, H, 1, 0, 0, 2) };
            // At W = 160, unit = 0.00625, so ±0.04 gives 13 shifts per axis (about ±6.4 px).
            // Combined with 16 scales from 0.97 to 1.03 that makes 2704 candidates, each sampled
            // at every other pixel.
            foreach (double s in Range(0.97, 1.03, 0.004))
                foreach (double dy in Range(-0.04, 0.04, unit))
                    foreach (double dx in Range(-0.04, 0.04, unit))
                    {
                        double cost = Cost(A, B, weight, W, H, s, dx * W, dy * W, 2);
                        // The strict comparison keeps the earlier candidate on a tie, so the
                        // identity seed wins any tie.
                        if (cost < best.Cost) best = new Fit(s, dx, dy, cost);
                    }
        }

        // No nível fino, um ajuste que não ganha ao menos 3% sobre a identidade é ruído.
        if (around is null) return best;
        // Only the fine pass applies the 3% gate. Example: an identity cost of 10.0 needs a best
        // cost under 9.7, or else the identity fit (scale 1, no shift) is returned.
        return best.Cost < identity * 0.97 ? best : idFit;
    }

    private static double[] Range(double from, double to, double step)
    {
        var v = new List<double>();
        // The 1% tolerance absorbs the rounding that builds up from repeated additions, so the
        // endpoint is still included. Range(0.97, 1.03, 0.004) yields 16 values.
        for (double t = from; t <= to + step * 0.01; t += step) v.Add(t);
        return v.ToArray();
    }

    private static double Cost(float[] A, float[] B, float[] weight,
        int W, int H, double scale, double dx, double dy, int step)
    {
        // Each target pixel x reads B at center + scale·(x − center) + dx. Scale therefore works
        // around the level center, and dx and dy arrive here in level pixels.
        double cx = (W - 1) / 2.0, cy = (H - 1) / 2.0;
        double sum = 0, wsum = 0;
        // Capping each difference keeps a few strongly mismatched edges from outweighing the many
        // that agree.
        const double Clip = 60;                    // contorno sobrevive, fundo não

        // The 2-pixel border is skipped because Edges leaves row and column 0 at zero and smooths
        // row and column 1 against that zero border.
        for (int y = 2; y < H - 2; y += step)
        {
            double sy = cy + scale * (y - cy) + dy;        // de onde vem o pixel
            // The upper bound H − 1.001 keeps py + 1 within the image, so B[i + W] stays in range.
            // Since sy ≥ 0, the int cast works as a floor.
            if (sy < 0 || sy > H - 1.001) continue;
            int py = (int)sy; double fy = sy - py;

            for (int x = 2; x < W - 2; x += step)
            {
                // The weight is read at the target position in the original's coordinates, so any
                // point the mask marks is excluded whatever shift is being tried.
                double w = weight[y * W + x];
                if (w <= 0) continue;

                double sx = cx + scale * (x - cx) + dx;
                // The same bound on x keeps px0 + 1 ≤ W − 1, so B[i + 1] and B[i + W + 1] stay
                // inside the row.
                if (sx < 0 || sx > W - 1.001) continue;
                int px0 = (int)sx; double fx = sx - px0;
                int i = py * W + px0;

                // Bilinear sample of B. Example: sx = 10.25 and sy = 5.5 give fx = 0.25 and fy =
                // 0.5, so the four corner weights are 0.375, 0.125, 0.375 and 0.125.
                double v = B[i] * (1 - fx) * (1 - fy) + B[i + 1] * fx * (1 - fy)
                         + B[i + W] * (1 - fx) * fy + B[i + W + 1] * fx * fy;
                sum += w * Math.Min(Math.Abs(v - A[y * W + x]), Clip);
                wsum += w;
            }
        }
        // With weights of only 0 or 1, wsum counts the sampled points and the result is their mean
        // clipped difference. No sampled point at all gives double.MaxValue.
        return wsum < 1.0 ? double.MaxValue : sum / wsum;
    }

    /// <summary>1 onde o original vale comparar, 0 onde a máscara marca o ponto ou um
    /// vizinho dele. Sem máscara, todos os pontos valem 1.</summary>
    private static float[] Weights(Int32Rect region, byte[] mask, int photoWidth, int w, int h)
    {
        var weight = new float[w * h];
        // The mask uses one byte per photo pixel in full-photo coordinates, with photoWidth as the
        // row stride, and any nonzero byte counts as marked.
        bool unknown = mask.Length == 0;
        double stepX = (double)region.Width / w, stepY = (double)region.Height / h;
        // Vizinhança ao redor de cada ponto: basta um vizinho bater na máscara para
        // o ponto sair da comparação; contar só o centro vazaria a borda da máscara.
        int reach = Math.Max(2, (int)Math.Round(Math.Max(region.Width, region.Height) * 0.02));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (unknown) { weight[y * w + x] = 1; continue; }

                // These are the photo coordinates of the center of this level pixel, computed with
                // stepX photo pixels per level pixel.
                int cx = region.X + (int)((x + 0.5) * stepX);
                int cy = region.Y + (int)((y + 0.5) * stepY);
                bool own = false;
                // Only a 3×3 grid at offsets −reach, 0 and +reach is checked, nine photo pixels in
                // all and not every pixel in between. The loops stop at the first marked one.
                for (int dy = -reach; dy <= reach && !own; dy += reach)
                    for (int dx = -reach; dx <= reach && !own; dx += reach)
                    {
                        int px = cx + dx, py = cy + dy;
                        // Neighbours that fall outside the region are ignored, so the mask outside
                        // the region never removes a point.
                        if (px < region.X || py < region.Y
                            || px >= region.X + region.Width || py >= region.Y + region.Height) continue;
                        long midx = (long)py * photoWidth + px;
                        // An index beyond the mask array counts as unmarked.
                        if (midx >= 0 && midx < mask.Length && mask[midx] != 0) own = true;
                    }
                weight[y * w + x] = own ? 0f : 1f;
            }
        return weight;
    }

    // --- Imagem --------------------------------------------------------------------

    /// <summary>Tons de cinza em w×h, de cima para baixo.</summary>
    private static float[] Gray(BitmapSource image, int w, int h)
    {
        var converted = new FormatConvertedBitmap(
            new TransformedBitmap(image, new ScaleTransform((double)w / image.PixelWidth,
                (double)h / image.PixelHeight)), PixelFormats.Bgra32, null, 0);

        // The transformed bitmap's size can round away from w×h, so the copy is clamped to what
        // actually exists.
        int cw = Math.Min(w, converted.PixelWidth), ch = Math.Min(h, converted.PixelHeight);
        var px = new byte[cw * ch * 4];
        converted.CopyPixels(new Int32Rect(0, 0, cw, ch), px, cw * 4, 0);

        var g = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // If the converted image came out smaller, its last row and column are repeated to
                // fill w×h.
                int i = (Math.Min(y, ch - 1) * cw + Math.Min(x, cw - 1)) * 4;
                // The bytes are in Bgra32 order, so the weights 0.114, 0.587 and 0.299 apply to
                // blue, green and red (Rec. 601 luma). Alpha is ignored.
                g[y * w + x] = px[i] * 0.114f + px[i + 1] * 0.587f + px[i + 2] * 0.299f;
            }
        return g;
    }

    /// <summary>Magnitude de borda suavizada: Sobel 3×3 + média ponderada em cruz.</summary>
    private static float[] Edges(float[] g, int w, int h)
    {
        var raw = new float[w * h];
        // Only interior pixels get a gradient, so row and column 0 and the last row and column
        // stay zero.
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                float gx = g[i - w + 1] + 2 * g[i + 1] + g[i + w + 1]
                         - g[i - w - 1] - 2 * g[i - 1] - g[i + w - 1];
                float gy = g[i + w - 1] + 2 * g[i + w] + g[i + w + 1]
                         - g[i - w - 1] - 2 * g[i - w] - g[i - w + 1];
                // /4: escala um degrau de 255 em ~64
                raw[i] = (float)Math.Sqrt(gx * gx + gy * gy) / 4f;
            }

        var smooth = new float[w * h];
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                // The center weighs 4/8 and each of the four neighbours 1/8. The weights add up to
                // one, so a uniform edge value passes through unchanged.
                smooth[i] = (4 * raw[i] + raw[i - 1] + raw[i + 1] + raw[i - w] + raw[i + w]) / 8f;
            }
        return smooth;
    }

    // --- Reamostragem --------------------------------------------------------------

    /// <summary>O original recoberto pelo patch na nova posição e escala, em torno do
    /// centro da região.</summary>
    private static BitmapSource Resample(BitmapSource original, BitmapSource patch,
        Int32Rect region, Fit f)
    {
        double w = region.Width, h = region.Height;
        double cx = w / 2, cy = h / 2;
        // Both shifts are multiplied by the width because Fit keeps dx and dy as fractions of the
        // width, as Cost does.
        double tx = f.Dx * w, ty = f.Dy * w;
        // Origem do patch deslocado e escalado em torno do centro da região
        double ox = cx + (0 - cx - tx) / f.Scale;
        double oy = cy + (0 - cy - ty) / f.Scale;

        var vis = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(vis, BitmapScalingMode.HighQuality);
        using (var dc = vis.RenderOpen())
        {
            // The original is drawn first, so any strip the shifted or shrunk patch leaves
            // uncovered shows the photo and not transparency.
            dc.DrawImage(original, new Rect(0, 0, w, h));
            dc.DrawImage(patch, new Rect(ox, oy, w / f.Scale, h / f.Scale));
        }

        // At 96 DPI one device-independent unit equals one pixel, so the Rects above map 1:1 onto
        // the region's pixels.
        var target = new RenderTargetBitmap(region.Width, region.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(vis);
        target.Freeze();
        return target;
    }
}
