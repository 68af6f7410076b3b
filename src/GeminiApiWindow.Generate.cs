/*
 * The render itself: the prompt box, with the area rules, the framing note and the format, scene
 * and workflow instructions that a restore strips again, goes with the capture (the project's
 * material map painted over it), the quality reference and the prepared material photos to the
 * window's renderer. The session is written before the request (so a receipt records every
 * attempt) with the inputs its readers look for: the editable prompt, the directions, the
 * settings, the workflow, the materials snapshot and, on an approved angle, its approval. The
 * result is imported into it, added to the history and shown as stored.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

public partial class GeminiApiWindow
{
    // Where an approval is written and read: the opened angle's, or else the project's.
    private string CurrentApprovalPath() => openedLinkedScene != null ? ApprovedAnglePath(openedLinkedScene)
        : Path.Combine(GeminiProjectStore.Folder(root, projectKey), Texts.Get("files.approvedAngle"));

    private async Task GenerateAsync()
    {
        if (cancellation != null || closed || capturePending || source == null) return;
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = ApiKeyRequiredText; return; }
        var prompt = Prompt.Text.Trim();
        if (prompt.Length == 0) { Prompt.Focus(); return; }
        try { ValidateWorkflow(); }
        catch (Exception error) when (IsLinkedError(error)) { Status.Text = error.Message; return; }
        // The selections are read once, so the session and receipt record what the call used.
        var model = SelectedModel;
        var size = SelectedSize;
        var format = SelectedFormat;
        var scene = SelectedScene;
        var workflow = SelectedWorkflow;
        var settings = SessionSettings();
        var directions = Directions.Text;
        var capture = source;
        var mapKey = projectKey;
        // Each area's people choice, as its area editor stored it, becomes a prompt rule.
        var rules = new SpecRuleLines { notes = SceneSpecificationNotes.Lines(directions), window = this, scene = scene.Scene };
        rules.AddSpecLine(4, DiagnosticLocalization.Active.SpecPeopleCombo, rules.PeopleInstruction);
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
            // The approval the render descends from, as the photo strip reads it.
            var approval = ReadApprovedAngle(CurrentApprovalPath());
            // The settings name the angle's original, which a restore loads from the project archive.
            angleOriginal?.Archive(root, projectKey);
            var materials = await References.PrepareForRequestAsync(scene.Scene, render.Token);
            var requestSource = await Task.Run(() => ApplyMaterialMap(mapKey, scene.Scene, capture), render.Token);
            if (FramingInstruction(capture) is { } framing) rules.lines.Add(framing);
            // The restore strips the workflow, scene and format instructions in that order.
            var sent = prompt + (rules.lines.Count == 0 ? "" : "\n\n" + string.Join("\n", rules.lines))
                + RenderFormats.Instructions(format) + scene.Instructions() + workflow.InstructionsFor(prompt);
            session = GeminiSessionStore.Create(root, capture, sent, project, view, projectKey, format.Id, scene,
                materials.Select(material => material.Reference.Id).ToArray());
            var folder = GeminiSessionStore.Folder(root, session.Id);
            // The session keeps what was sent; its prompt file, which a restore puts back in the box,
            // keeps the prompt as typed.
            File.WriteAllText(Path.Combine(folder, Texts.Get("files.promptTxt")), prompt);
            File.WriteAllText(Path.Combine(folder, Texts.Get("files.directionsTxt")), directions);
            settings.Save(folder);
            ProjectRenderWorkflow.Save(folder, workflow);
            MaterialReferenceStore.Snapshot(folder, materials);
            // A render that uses the approved reference descends from that approved angle.
            if (approval != null && approval.ReferenceId == matrix?.ReferenceId)
                GeminiSessionStore.WriteJson(Path.Combine(folder, Texts.Get("files.approvedAngle")), approval);
            var answer = await renderer.RenderAsync(key, model, size, sent, requestSource, render.Token, matrix,
                format.AspectRatio, materials, angleOriginal?.Image);
            if (closed) return;
            session = GeminiSessionStore.Import(root, session, answer.Image);
            var saved = session;
            // The stored bytes carry the trace mark, so a reference made from the shown result
            // matches its session.
            var stored = File.ReadAllBytes(GeminiSessionStore.ResultPath(root, session));
            await Task.Run(() => AddToHistory(saved, model, size));
            WriteReceipt(session, model, size, "completed", answer.UsageJson);
            if (closed) return;
            ShowPhoto(new AnglePhoto(stored, LogoOverlay.Apply(stored, resultLogo), resultLogo, prompt, session.Id));
            completed = true;
            SignalImage(true);
            Status.Text = "Render ready." + (ZoomWarning(capture, stored) is { } zoom ? " " + zoom : "");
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
