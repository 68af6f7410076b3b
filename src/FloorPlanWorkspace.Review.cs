/*
 * Covers the text side of the workflow and the repair loop: summing up the capture, saving the
 * sheet, asking for a planning sheet, checking a plan against the capture and fixing what the
 * check found. AnalyzeAsync fills the sheet that GenerateAsync later sends. CheckAsync replaces
 * the issues list, DrawIssues turns it into rows, and FixAsync edits one boxed issue at a time on
 * the current result, saving a version after each fix. Every request gets the key through ReadyKey
 * and uses the same cancellation field and finally block as the render step.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace CyteVan;

public sealed partial class FloorPlanWorkspace
{
    /// <summary>
    /// Sums up what came along with the capture: how much of the material legend
    /// was readable and whether the model supplied opening facts.
    /// </summary>
    private void DescribeCapture()
    {
        // Without a capture the info line is blanked and no tooltip changes.
        if (capture is null)
        {
            captureInfo.Text = Loc.None;
            return;
        }

        // The first note counts the non-blank legend lines. Example: a legend of "a\n\nb" reports
        // 2 decoding lines; without a material map that note says the decoding goes in the notes.
        // The second note says whether model facts came along.
        List<string> notes =
        [
            materialMap is null
                ? Loc.Choose(Loc.En, "decoding not readable — it goes in the notes", "decodificação ilegível — vale nas notas")
                : $"{legend.Split('\n').Count(l => l.Trim().Length > 0)} decoding lines",
            modelFacts.Length > 0 ? Loc.Choose(Loc.En, "opening parameters in the notes", "parâmetros dos vãos nas notas") : Loc.Choose(Loc.En, "no file sidecars", "sem sidecars de arquivo"),
        ];

        captureInfo.Text = Loc.Choose(Loc.En, "Vector capture (decoded in silence) — ", "Captura vetorial (decodificada em silêncio) — ")
            + string.Join(" · ", notes);
        // The full model facts are only reachable through the tooltip.
        captureInfo.ToolTip = modelFacts.Length > 0 ? modelFacts : null;
    }

    /// <summary>
    /// Writes only when the project has a folder, creating it first; a failure is reported in the
    /// status line and not thrown.
    /// </summary>
    private void SaveText(string name, string? text)
    {
        try
        {
            if (Folder is { } folder)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, name), text ?? Loc.None);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = Loc.Choose(Loc.En, $"Could not save: {ex.Message}", $"Não foi possível salvar: {ex.Message}");
        }
    }

    private byte[] WithExactWalls(byte[] image) => image;

    /// <summary>
    /// Returns the trimmed key, or null after opening the API settings and saying so.
    /// </summary>
    private string? ReadyKey()
    {
        if (host is null)
            return null;

        // Re-authorising with a different key must read that one here; the value
        // handed to the workspace at refresh time would otherwise be reused until
        // the panel was reopened.
        string key = host.ApiKeyText.Trim();
        if (key.Length == 0)
        {
            host.ShowApiSettings();
            status.Text = Loc.NeedChaveGoogle;
            return null;
        }
        return key;
    }

    /// <summary>
    /// Needs a capture and no running request; the answer replaces whatever the sheet held.
    /// </summary>
    private async Task AnalyzeAsync()
    {
        if (host is null || capture is null || cancellation is not null)
            return;
        if (ReadyKey() is not { } key)
            return;

        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(5));
        // Five-minute limit, and the same single-request claim as the other operations.
        cancellation = cts;
        UpdateState();
        status.Text = Loc.Choose(Loc.En, "Reading the capture and writing the planning sheet…", "Lendo a captura e escrevendo a planilha do planejamento…");
        try
        {
            sheet.Text = await FloorPlanAnalysis.AnalyzeAsync(
                key, capture, materialMap, legend, modelFacts,
                useApproved.IsChecked == true ? host.ApprovedImage : null,
                host.ProjectFinishes, extra.Text, cts.Token);
            // Written straight away so SwitchProject finds the sheet on the next load.
            SaveText(NamesName, sheet.Text);
            status.Text = Loc.Choose(Loc.En, "Sheet ready. It goes to Gemini together with the photo and the capture on Create plan.", "Planilha pronta. Ela vai ao Gemini junto com a foto e a captura em Gerar planta.");
            // Opens the generate card, where the sheet can be read and edited before rendering.
            ShowSection(SectionGenerate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or JsonException or KeyNotFoundException or OperationCanceledException)
        {
            status.Text = ex is OperationCanceledException
                ? userCancelled ? Loc.PedidoCancelado : Loc.TempoExcedido
                : Loc.Choose(Loc.En, $"Analysis failed: {ex.Message}", $"Falha na análise: {ex.Message}");
        }
        finally
        {
            cancellation = null;
            UpdateState();
        }
    }

    /// <summary>
    /// A check compares the capture with the current result, so both must exist.
    /// </summary>
    private async Task CheckAsync()
    {
        if (host is null || capture is null || result is null || cancellation is not null)
            return;
        if (ReadyKey() is not { } key)
            return;

        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(5));
        cancellation = cts;
        UpdateState();
        status.Text = Loc.Choose(Loc.En, "Checking each wall of the drawing…", "Conferindo cada parede do desenho…");
        try
        {
            issues = await FloorPlanAnalysis.CheckAsync(key, capture, result, sheet.Text, cts.Token);
            DrawIssues();
            // Completes step four in UpdateSteps, even when no issues came back.
            checkedOnce = true;
            status.Text = issues.Count == 0
                ? Loc.TudoEmPlanta
                : Loc.Choose(Loc.En, $"{issues.Count} issue(s) in the plan — fix each one below.", $"{issues.Count} itens na planta — corrija cada um abaixo.");
            // The issues drawer opens whether or not anything was found, so the empty-list hint
            // shows too.
            ShowSection(SectionCheck);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or JsonException or KeyNotFoundException or OperationCanceledException)
        {
            status.Text = ex is OperationCanceledException
                ? userCancelled ? Loc.PedidoCancelado : Loc.TempoExcedido
                : $"Conferência: {ex.Message}";
        }
        finally
        {
            cancellation = null;
            UpdateState();
        }
    }

    /// <summary>
    /// Rebuilds the rows from issues each time. It ends with UpdateState, which also refreshes the
    /// fix-all button and the count on the issues tile.
    /// </summary>
    private void DrawIssues()
    {
        issuePanel.Children.Clear();
        foreach (PlanIssue issue in issues)
        {
            DockPanel row = new() { Margin = new Thickness(0, 0, 0, 6) };
            // Only issues with a box can be fixed locally, so only they get an Add button; the
            // others are listed as text.
            if (issue.Box is not null)
            {
                Button fix = new() { Content = Loc.Choose(Loc.En, "Add", "Adicionar"), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = issue.Fix };
                // The row's own issue is passed as a one-item list, so an Add click fixes just
                // that one.
                PlanIssue captured = issue;
                fix.Click += async (_, _) => await FixAsync([captured]);
                DockPanel.SetDock(fix, Dock.Right);
                row.Children.Add(fix);
            }
            row.Children.Add(new TextBlock
            {
                Text = "• " + issue.Problem + (issue.Fix.Length > 0 ? " → " + issue.Fix : Loc.None),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            issuePanel.Children.Add(row);
        }
        UpdateState();
    }

    /// <summary>
    /// Needs a result and at least one issue, and no other request running.
    /// </summary>
    private async Task FixAsync(List<PlanIssue> chosen)
    {
        if (host is null || result is null || cancellation is not null || chosen.Count == 0)
            return;
        if (ReadyKey() is not { } key)
            return;

        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(6 * chosen.Count));
        // The limit grows with the work, six minutes per issue; for three issues that is 18
        // minutes.
        cancellation = cts;
        UpdateState();
        int done = 0;
        try
        {
            foreach (PlanIssue issue in chosen)
            {
                status.Text = Loc.Choose(Loc.En, $"Fixing {done + 1} of {chosen.Count}: {issue.Problem}", $"Corrigindo {done + 1} de {chosen.Count}: {issue.Problem}");
                // The current result is decoded on every pass, so each fix lands on top of the
                // ones before it.
                BitmapSource photo = Decode(result);
                int width = photo.PixelWidth, height = photo.PixelHeight;

                int[] box = issue.Box!;
                // The box is read as top, left, bottom, right on a 0–1000 scale. Example: [100,
                // 200, 300, 400] on a 2000 × 1000 image gives left 400, top 100, right 800 and
                // bottom 300.
                int left = (int)(box[1] / 1000.0 * width), top = (int)(box[0] / 1000.0 * height);
                int right = (int)Math.Ceiling(box[3] / 1000.0 * width), bottom = (int)Math.Ceiling(box[2] / 1000.0 * height);

                // Each side grows by a tenth of the box, at least 8 pixels. In the example, padX =
                // 40 and padY = 20 give 360–840 by 80–320, clamped to the image.
                int padX = Math.Max(8, (right - left) / 10), padY = Math.Max(8, (bottom - top) / 10);
                left = Math.Max(0, left - padX); top = Math.Max(0, top - padY);
                right = Math.Min(width, right + padX); bottom = Math.Min(height, bottom + padY);

                // The area is at least 16 pixels each way, then cut back where that would run past
                // the image's right or bottom edge.
                Int32Rect area = new(left, top, Math.Max(16, right - left), Math.Max(16, bottom - top));
                if (area.X + area.Width > width) area.Width = width - area.X;
                if (area.Y + area.Height > height) area.Height = height - area.Y;

                RenderFormat target = RenderFormats.All
                    .Where(f => f.AspectRatio is not null)
                    .MinBy(f => Math.Abs(Math.Log(f.Width / (double)f.Height * area.Height / area.Width)))!;

                // The detail is grown with a band per side to the chosen format's ratio;
                // only the marked area itself is merged back.
                Int32Rect region = LocalPhotoEdit.FitRatio(area, target.Width / (double)target.Height, width, height);

                // The mask covers the whole image but is 255 only inside the area, so the merge
                // replaces the marked area and nothing of the wider band.
                byte[] mask = new byte[width * height];
                for (int row = area.Y; row < area.Y + area.Height; row++)
                    for (int col = area.X; col < area.X + area.Width; col++)
                        mask[row * width + col] = 255;

                byte[] patchPng = LocalPhotoEdit.Encode(new CroppedBitmap(photo, region));
                // The same Portuguese placement note as in AdjustAsync, giving the marked area's
                // position inside the sent crop.
                string placement = FormattableString.Invariant($"O corte é só a área desenhada, um pouco maior que o pedido: a borda dela está nas linhas {100.0 * (area.X - region.X) / region.Width:0}% a {100.0 * (area.X + area.Width - region.X) / region.Width:0}% de largura e {100.0 * (area.Y - region.Y) / region.Height:0}% a {100.0 * (area.Y + area.Height - region.Y) / region.Height:0}% de altura. A sombra da área pode seguir, mas não reinterprete o resto.");
                // The issue's own fix text is the instruction when it has one; otherwise a generic
                // request built from the problem.
                string instruction = (issue.Fix.Length > 0 ? issue.Fix : $"Corrija este problema do desenho: {issue.Problem}") + "\n" + placement;

                string actualSize = LocalPhotoEdit.SizeFor(host.SizeId, Math.Max(region.Width, region.Height));
                GeminiImageResult patched = await GeminiImageClient.EditPlanAsync(
                    key, host.ModelId, actualSize,
                    instruction, patchPng, target.AspectRatio, cts.Token);

                result = WithExactWalls(LocalPhotoEdit.Merge(photo, new(region, mask, false), Decode(patched.Image)));
                // Removing from issues is possible here because chosen is a separate list.
                issues.Remove(issue);
                done++;
                // Every fix is saved as its own version, so each one can be stepped back through.
                SaveResult(Loc.Choose(Loc.En, $"Fix: {issue.Problem}", $"Correção: {issue.Problem}"));
                Show(humanized: true);
            }
            status.Text = done == 1 ? Loc.Choose(Loc.En, "Fix added. Check again to confirm the rest.", "Correção aplicada. Confira de novo para ver o restante.")
                : $"{done} correções aplicadas. Confira de novo para ver se restou algo.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // On failure the status says how many fixes landed first; those stay saved as
            // versions.
            status.Text = (done > 0 ? $"{done} foram aplicadas; " : Loc.None) + (ex is OperationCanceledException ? userCancelled ? Loc.PedidoCancelado : Loc.Choose(Loc.En, "com o limite de tempo atingido no resto.", "com o limite de tempo atingido no resto.") : ex.Message);
        }
        finally
        {
            cancellation = null;
            // Redraws whatever issues remain, including after a partial run.
            DrawIssues();
            UpdateState();
        }
    }
}
