/*
 * Runs the image review of the current result: the capture and the render go to ImageReview, the
 * report is saved beside the result's session as review.json (read back by TryLoadSavedReview)
 * and shown on the review panel.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyteVan;

public partial class GeminiApiWindow
{
    private async Task RunReviewAsync()
    {
        // Like the other requests, a review waits for a free window and needs a key and a render.
        if (cancellation != null || closed || capturePending || result == null || source == null) return;
        var key = ApiKey.Password.Trim();
        if (key.Length == 0) { RevealApiSettings(); Status.Text = ApiKeyRequiredText; return; }
        var photo = result;
        var session = currentResultSessionId;
        using var review = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        cancellation = review;
        SetBusy(true);
        Status.Text = "Reviewing the image…";
        try
        {
            var report = await ImageReview.ReviewAsync(key, source, photo, Directions.Text, review.Token);
            // A report for a photo that was replaced meanwhile is dropped.
            if (closed || photo != result) return;
            var file = ReviewFile(session);
            if (file != null) File.WriteAllText(file, ImageReview.ToJson(report));
            currentReview = report;
            reviewedPhoto = photo;
            RenderReview(report);
            Status.Text = "Review ready.";
        }
        catch (OperationCanceledException) { if (!closed) Status.Text = "Review cancelled."; }
        catch (Exception error) when (IsExpected(error) || error is HttpRequestException || error is System.Text.Json.JsonException)
        { if (!closed) Status.Text = "The review failed: " + error.Message; }
        finally
        {
            cancellation = null;
            if (!closed) SetBusy(false);
        }
    }
}
