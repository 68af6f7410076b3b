/*
 * The render itself: the prompt box, the capture, the quality reference and the prepared material
 * photos go to the window's renderer; the session is written before the request (so a receipt
 * records every attempt), the result is imported into it, added to the history and shown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

public partial class GeminiApiWindow
{
    private async Task GenerateAsync()
    {
        if (cancellation != null || closed || capturePending || source == null) return;
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = ApiKeyRequiredText; return; }
        var prompt = Prompt.Text.Trim();
        if (prompt.Length == 0) { Prompt.Focus(); return; }
        // The selections are read once, so the session and receipt record what the call used.
        var model = SelectedModel;
        var size = SelectedSize;
        var format = SelectedFormat;
        var scene = SelectedScene;
        var render = new CancellationTokenSource();
        cancellation = render;
        SetBusy(true);
        InvalidateProposal();
        Status.Text = "Rendering…";
        StartTiming(TimingProfile.ForImage(model, size));
        GeminiSession session = null;
        var completed = false;
        try
        {
            CostLedger.Feature = "render";
            var matrix = CurrentReference();
            var materials = await References.PrepareForRequestAsync(scene.Scene, render.Token);
            session = GeminiSessionStore.Create(root, source, prompt, project, view, projectKey, format.Id, scene,
                materials.Select(material => material.Reference.Id).ToArray());
            var answer = await renderer.RenderAsync(key, model, size, prompt, source, render.Token, matrix,
                format.AspectRatio, materials, angleOriginal?.Image);
            if (closed) return;
            session = GeminiSessionStore.Import(root, session, answer.Image);
            var saved = session;
            await Task.Run(() => AddToHistory(saved, model, size));
            WriteReceipt(session, model, size, "completed", answer.UsageJson);
            if (closed) return;
            ShowPhoto(new AnglePhoto(answer.Image, LogoOverlay.Apply(answer.Image, resultLogo), resultLogo, prompt, session.Id));
            completed = true;
            SignalImage(true);
            Status.Text = "Render ready.";
            await RefreshHistoryAsync(false);
            ReviewAfterGenerationIfWanted();
        }
        catch (OperationCanceledException)
        {
            TryReceipt(session, model, size, "cancelled");
            if (!closed) { Status.Text = "Canceled by the user."; SignalImage(false); }
        }
        catch (Exception error) when (IsExpected(error) || error is HttpRequestException)
        {
            TryReceipt(session, model, size, "failed");
            if (!closed) { Status.Text = "The render failed: " + error.Message; SignalImage(false); }
        }
        finally
        {
            cancellation = null;
            render.Dispose();
            if (!closed) { EndTiming(completed); SetBusy(false); }
        }
    }
}
