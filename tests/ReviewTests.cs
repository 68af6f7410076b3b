using CyteVan;
using Xunit;

namespace CyteVan.Tests;

public class ReviewTests
{
    // The image review's reading of Gemini's JSON: score clamped, boxes kept only when well formed, worst findings first.
    [Fact]
    public void ImageReview_ParseClampsRanksAndDropsMalformedBoxes()
    {
        var review = ImageReview.Parse("""
            {"score": 11.3, "issues": [
              {"severity": "observation", "title": "a", "box_2d": [10, 20, 30, 40]},
              {"title": "b", "box_2d": [100, 200, 50, 300]},
              {"severity": "BLOCKER", "title": "c", "box_2d": [0, 0, 1200, 12.5]}]}
            """);
        Assert.Equal(10, review.Score);
        Assert.Equal("Entregaria", review.Verdict);
        Assert.Equal(["c", "b", "a"], review.Items.Select(i => i.Title));
        Assert.Equal([1, 2, 3], review.Items.Select(i => i.Number));
        Assert.Equal(["blocker", "warning", "observation"], review.Items.Select(i => i.Severity));
        Assert.Equal([null, null, new[] { 10, 20, 30, 40 }], review.Items.Select(i => i.Box));

        // A score that is not a number counts as 0, which never passes.
        var unread = ImageReview.Parse("""{"score": "7"}""");
        Assert.Equal((0d, "Ainda denuncia a renderização"), (unread.Score, unread.Verdict));
        Assert.Equal("Aceitável, mas dá para melhorar", ImageReview.Parse("""{"score": 6.0}""").Verdict);
    }
}
