/*
 * The adjustment chat's bubbles and proposal state, and the small text and progress helpers the
 * other pieces of the window call: bubbles are added to ChatMessages, a pending proposal is
 * dropped by InvalidateProposal, and the analysis stages are shown through UpdateProgress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow
{
    /// <summary>
    /// Adds one bubble to the chat: the user's on the right, Gemini's on the left; attached photos
    /// are listed under the text by their numbers.
    /// </summary>
    private Border AddBubble(string text, bool user, IReadOnlyList<ChatPhoto> attached)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (attached is { Count: > 0 })
            panel.Children.Add(new TextBlock
            {
                Text = string.Join(" ", attached.Select(photo => "#" + photo.Number)),
                FontSize = 11, Opacity = 0.7
            });
        var bubble = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = user ? new Thickness(32, 2, 0, 2) : new Thickness(0, 2, 32, 2),
            HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = user ? new SolidColorBrush(Color.FromArgb(40, 80, 140, 255)) : new SolidColorBrush(Color.FromArgb(24, 128, 128, 128))
        };
        ChatMessages.Children.Add(bubble);
        ChatScroll.ScrollToEnd();
        return bubble;
    }

    /// <summary>Replaces the text of a bubble made by AddBubble, keeping its photo line.</summary>
    private static void SetBubbleText(Border bubble, string text)
    {
        if (bubble.Child is StackPanel { Children.Count: > 0 } panel && panel.Children[0] is TextBlock block)
            block.Text = text;
    }

    /// <summary>
    /// The scene the chat is about, as PNG (the chat labels it image/png), at most 1280 pixels on
    /// its longest side.
    /// </summary>
    private static byte[] ChatScene(byte[] image)
    {
        var frame = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource scene = frame;
        var scale = Math.Min(1.0, 1280.0 / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1) scene = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scene));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>Drops the pending chat proposals and hides their apply buttons.</summary>
    private void InvalidateProposal()
    {
        chatProposal = null;
        proposedPhoto = null;
        chatPromptProposal = null;
        ApplyChat.Visibility = Visibility.Collapsed;
        ApplyChatPrompt.Visibility = Visibility.Collapsed;
    }

    /// <summary>Starts a new conversation: bubbles, history, photos and proposals are cleared.</summary>
    private void ClearChat()
    {
        InvalidateProposal();
        ChatMessages.Children.Clear();
        chatHistory.Clear();
        sentPhotos.Clear();
        draftPhotos.Clear();
        DraftPhotos.Children.Clear();
    }

    /// <summary>Shows the current analysis stage in the drawer and the status line.</summary>
    private void UpdateProgress(string stage)
    {
        AnalysisState.Text = stage;
        Status.Text = stage;
    }

    /// <summary>
    /// Replaces the estimate the running time is compared with, without restarting the clock.
    /// </summary>
    private void SetProgress(TimingProfile profile)
    {
        measuredProfile = profile;
        currentEstimate = profile.Estimate(root);
        UpdateElapsed(this, EventArgs.Empty);
    }

    private static string Format(string format, params object[] args) => string.Format(format, args);

    /// <summary>Model labels for the status banner, one after the other.</summary>
    private static string FormatStatusList(IEnumerable<string> labels) => string.Join(", ", labels);

    /// <summary>The view name used in titles; a blank name falls back to the default view name.</summary>
    private static string BaseViewName(string view)
        => string.IsNullOrWhiteSpace(view) ? Texts.Get("project.defaultView") : view.Trim();

    /// <summary>The free choice says nothing, so it gives no text; any other value is used as is.</summary>
    private static string CleanValue(string value) => value == ProjectRenderWorkflow.FreeChoice ? "" : value;

    /// <summary>An exterior scene reads the exterior notes; every other scene the interior ones.</summary>
    private static SpecArea SpecFieldArea(string scene, int index)
        => scene == ExteriorAreaTag ? SpecArea.Exterior : SpecArea.Interior;
}
