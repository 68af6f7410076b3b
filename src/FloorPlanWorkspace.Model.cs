/*
 * Runs the two requests that produce images. GenerateAsync sends the capture, the planning sheet,
 * the host's finishes and the extra instructions for a whole new plan, saves it as a version and,
 * with the wall check toggle on, checks it straight away. AdjustAsync lets the user pick an area
 * of the current plan, sends only that area, grown to a render format, with the instruction, and
 * merges the answer back. Both claim cancellation for their run, share the cancel and timeout
 * messages, and clear it in finally so UpdateState re-enables the panel.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CyteVan;

public sealed partial class FloorPlanWorkspace
{
    private async Task GenerateAsync()
    {
        // Needs a host and a capture, and refuses to start while another request runs.
        if (host is null || capture is null || cancellation is not null)
            return;

        // An empty key opens the host's API settings instead of sending anything.
        string key = host.ApiKeyText.Trim();
        if (key.Length == 0)
        {
            host.ShowApiSettings();
            status.Text = Loc.NeedChaveGoogle;
            return;
        }

        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(8));
        // The eight-minute limit covers both the render and the optional check; storing the source
        // makes this the request the cancel button stops and every other operation waits on.
        cancellation = cts;
        UpdateState();
        status.Text = Loc.Choose(Loc.En, "Rendering the plan…", "Gerando a planta…");
        try
        {
            // The capture was padded at capture time, so this only recovers its format's ratio and
            // leaves the image unchanged.
            string aspectRatio = PadToFormat(capture).AspectRatio;
            string actualSize = LocalPhotoEdit.SizeFor(host.SizeId, 2049);

            // The approved design only goes along while the area rule is on.
            byte[]? approved = useApproved.IsChecked == true ? host.ApprovedImage : null;
            GeminiImageResult plan = await GeminiImageClient.RenderPlanAsync(
                key, host.ModelId, actualSize,
                capture, null, Loc.None,
                approved,
                sheet.Text, host.ProjectFinishes, extra.Text, aspectRatio,
                cts.Token);

            result = WithExactWalls(plan.Image);
            // Names belonged to the previous version; SaveResult then writes an empty names file
            // for the new one.
            labels.Clear();
            issues = [];
            checkedOnce = false;
            DrawIssues();
            SaveResult(Loc.Choose(Loc.En, "New plan", "Nova planta"));
            status.Text = Loc.FeitoVerEDesenhar;
            Show(humanized: true);

            // The automatic check shares the same token and time limit as the render.
            if (autoCheck.IsChecked == true)
            {
                status.Text = Loc.Choose(Loc.En, "Checking that every wall is in place…", "Conferindo se cada parede está no lugar…");
                issues = await FloorPlanAnalysis.CheckAsync(key, capture, result, sheet.Text, cts.Token);
                DrawIssues();
                checkedOnce = true;
                status.Text = issues.Count == 0
                    ? Loc.TudoEmPlanta
                    : Loc.Choose(Loc.En, $"{issues.Count} issue(s): fix each one below — [ Add ] puts the wall on the drawing, Gemini repairs any wall that sits in the wrong place — or accept.",
                        $"{issues.Count} itens: corrija cada um abaixo — [ Paredes ] bota a parede no desenho, o Gemini conserta as que estão no lugar errado — ou aceite.");
            }

            // Opens the issues drawer when there is something to fix, otherwise the adjust drawer
            // as the next likely step.
            ShowSection(issues.Count > 0 ? SectionCheck : SectionAdjust);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException or JsonException or KeyNotFoundException)
        {
            // A cancel reads as cancelled only if the user pressed the button; any other
            // OperationCanceledException here is the time limit running out.
            status.Text = ex is OperationCanceledException
                ? userCancelled ? Loc.PedidoCancelado : Loc.TempoExcedido
                : ex.Message;
        }
        finally
        {
            cancellation = null;
            UpdateState();
        }
    }

    private async Task AdjustAsync()
    {
        if (host is null || result is null || cancellation is not null)
            return;

        string instruction = adjustText.Text.Trim();
        if (instruction.Length == 0)
        {
            status.Text = Loc.Choose(Loc.En, "Describe what you want changed on the photo first.", "Escreva antes o que mudar na foto.");
            adjustText.Focus();
            return;
        }

        string key = host.ApiKeyText.Trim();
        if (key.Length == 0)
        {
            host.ShowApiSettings();
            status.Text = Loc.NeedChaveGoogle;
            return;
        }

        if (Window.GetWindow(this) is not { } owner)
            return;

        BitmapSource photo = Decode(result);
        // Pick shows the selection dialog; null means the user closed it without choosing.
        LocalPhotoEdit.Selection? picked = LocalPhotoEdit.Pick(owner, photo);
        if (picked is null)
            return;

        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(8));
        cancellation = cts;
        UpdateState();
        status.Text = Loc.Choose(Loc.En, "Adjusting the selected area…", "Ajustando a área escolhida…");
        try
        {
            Int32Rect area = picked.Bounds;
            // Picks the render format whose ratio is nearest the selection's, using the same log
            // distance as PadToFormat.
            RenderFormat target = RenderFormats.All
                .Where(f => f.AspectRatio is not null)
                .MinBy(f => Math.Abs(Math.Log(f.Width / (double)f.Height * area.Height / area.Width)))!;

            // A whole-image selection goes as it is; any other area grows to the
            // nearest render format.
            Int32Rect region = picked.Whole
                ? area
                : LocalPhotoEdit.FitRatio(area, target.Width / (double)target.Height, photo.PixelWidth, photo.PixelHeight);

            byte[] patchPng = LocalPhotoEdit.Encode(new CroppedBitmap(photo, region));
            // When the crop grew, a note in Portuguese tells the model where the requested area
            // lies inside it as percentages. Example: area X 150, width 200 inside region X 50,
            // width 400 gives 25% to 75% of the width.
            string placement = picked.Whole || region.Equals(area)
                ? Loc.None
                : "\n" + FormattableString.Invariant($"O corte é só a área desenhada, um pouco maior que o pedido: a borda dela está nas linhas {100.0 * (area.X - region.X) / region.Width:0}% a {100.0 * (area.X + area.Width - region.X) / region.Width:0}% de largura e {100.0 * (area.Y - region.Y) / region.Height:0}% a {100.0 * (area.Y + area.Height - region.Y) / region.Height:0}% de altura. A sombra da área pode seguir, mas não reinterprete o resto.");

            string actualSize = LocalPhotoEdit.SizeFor(host.SizeId, Math.Max(region.Width, region.Height));

            GeminiImageResult patch = await GeminiImageClient.EditPlanAsync(
                key, host.ModelId, actualSize,
                instruction + placement, patchPng, target.AspectRatio, cts.Token);

            // The answer is merged over the photo using the selection with its bounds moved to the
            // sent region, and the result becomes a new version.
            result = WithExactWalls(LocalPhotoEdit.Merge(photo, picked with { Bounds = region }, Decode(patch.Image)));
            SaveResult($"{Loc.Choose(Loc.En, "Edit", "Edição")}: {instruction}");
            status.Text = Loc.FeitoAjusteForaCorte;
            Show(humanized: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            status.Text = ex is OperationCanceledException
                ? userCancelled ? Loc.PedidoCancelado : Loc.TempoExcedido
                : ex.Message;
        }
        finally
        {
            cancellation = null;
            UpdateState();
        }
    }
}
