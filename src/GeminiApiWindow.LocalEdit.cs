/*
 * The local edit of a photo: an instruction (with the chat's reference photos, an optional picked
 * region and an optional marked-up guide) is sent to the image model, and the edited photo is
 * saved as a new history session and shown. A picked region goes through the masked edit first;
 * when that gives nothing, the whole photo (or the guide) goes to the detail edit.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

public partial class GeminiApiWindow
{
    /// <param name="photo">The photo to edit; null edits the current result.</param>
    /// <param name="feature">The cost ledger's feature label for the request.</param>
    private async Task ApplyLocalEditAsync(string instruction, IReadOnlyList<ChatPhoto> references,
        byte[] photo = null, LocalPhotoEdit.Selection selection = null, byte[] guide = null, string feature = "edit")
    {
        if (cancellation != null || closed || capturePending) return;
        var target = photo ?? result;
        if (target == null || string.IsNullOrWhiteSpace(instruction)) { EditInstruction.Focus(); return; }
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = ApiKeyRequiredText; return; }
        // Model and size are read once, so the saved edit records the settings the call used.
        var model = SelectedModel;
        var size = SelectedSize;
        var edit = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        cancellation = edit;
        SetBusy(true);
        InvalidateProposal();
        Status.Text = "Editing the image…";
        StartTiming(TimingProfile.ForImage(model, size));
        var completed = false;
        try
        {
            CostLedger.Feature = feature;
            var bitmap = await LoadImageAsync(target);
            var masked = selection == null ? null
                : await TryMaskedEditAsync(key, model, instruction, bitmap, guide == null ? null : await LoadImageAsync(guide), selection, references, edit.Token);
            var edited = masked?.Image ?? (await GeminiImageClient.EditDetailAsync(key, model, size, instruction, guide ?? target,
                SelectedFormat.AspectRatio, edit.Token, references)).Image;
            if (closed || edit.IsCancellationRequested) return;
            var session = GeminiSessionStore.Create(root, HistoryImport.Png(target), instruction, project, view, projectKey, SelectedFormat.Id);
            var saved = GeminiSessionStore.Import(root, session, edited);
            await Task.Run(() => AddToHistory(saved, model, size));
            if (closed) return;
            ShowPhoto(new AnglePhoto(edited, LogoOverlay.Apply(edited, resultLogo), resultLogo, instruction, saved.Id));
            completed = true;
            Status.Text = masked is { } region ? "Edit applied: " + region.Label + "." : "Edit applied.";
            await RefreshHistoryAsync(false);
        }
        catch (OperationCanceledException) { if (!closed) Status.Text = "Canceled by the user."; }
        catch (Exception error) when (IsExpected(error) || error is HttpRequestException)
        { if (!closed) Status.Text = "The edit failed: " + error.Message; }
        finally
        {
            cancellation = null;
            edit.Dispose();
            if (!closed) { EndTiming(completed); SetBusy(false); }
        }
    }
}
