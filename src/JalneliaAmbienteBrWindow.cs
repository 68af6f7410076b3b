/*
 * Holds only string constants, so nothing here runs; each text is shown as it is or joined with
 * other texts. Many come as a prefix and a suffix that go around a count or a name, such as
 * RecentActionPrefix and RecentActionSuffix. The failure texts end in ": " so an error message can
 * follow them. Hm is a .NET custom time format giving the hour on the 24-hour clock and the
 * minutes, so 2:05 in the afternoon reads 14:05.
 */
namespace CyteVan;

/// <summary>
/// Texts of the main window's view tools: field of view, wide capture, Google service status,
/// recent images, gallery publishing and feedback.
/// </summary>
internal static class JalneliaAmbienteBrWindow
{
    /// <summary>
    /// Dash has a space on each side, so "A" + Dash + "B" gives "A - B" with no further spacing
    /// needed.
    /// </summary>
    public const string Dash = " - ";
    public const string Dot = ".";
    public const string Hm = "HH:mm";
    public const string WorkBusyEdit = "Wait for the current work to finish before editing.";

    // Field of view.
    public const string FovNeedsPhoto = "Render or load a photo first.";
    public const string FovInitial = "Initial field of view";
    /// <summary>
    /// FovNarrower and FovWider end in a space so a factor can follow straight away, and
    /// FovEligibleEnd closes it: "Wider: " + "1.5" + "x" reads "Wider: 1.5x".
    /// </summary>
    public const string FovNarrower = "Narrower: ";
    public const string FovWider = "Wider: ";
    public const string FovEligibleEnd = "x";
    public const string FovRebased = " (from the current image)";
    public const string FovChangedOutcome = "Field of view changed.";
    public const string FovKeptOutcome = "Field of view kept.";
    public const string FovRestoredOutcome = "Field of view restored.";
    /// <summary>
    /// Ends in ": " so the error text can be appended; WideFailed, HistoryDeleteFailed,
    /// PublishFailed and FeedbackFailed have the same form.
    /// </summary>
    public const string FovFailed = "The field of view could not be changed: ";

    // Wide capture.
    public const string WideUnsupported = "This view cannot be captured wider.";
    public const string WideCapturing = "Capturing a wider view…";
    public const string WideUnchanged = "The view is already as wide as it gets.";
    public const string WideOtherView = "The active view changed; open the captured view again.";
    public const string WideReady = "Wider view ready.";
    public const string WideFailed = "The wider view could not be captured: ";

    // Google service status.
    public const string GoogleOutage = "Google reports a service outage.";
    public const string GoogleUnknown = "The Google service status is unknown.";
    public const string GoogleRemoteNote = "Status reported by Google.";
    public const string GoogleWarnNote = "Some Google services are degraded.";
    public const string GoogleNano2 = "Nano Banana 2";
    public const string GoogleNano2Hint = "image generation";
    public const string GoogleNano21 = "Nano Banana 2.1";
    public const string GoogleNano21Hint = "image generation";
    public const string GoogleNano3 = "Nano Banana 3";
    public const string GoogleNano3Hint = "image generation";
    public const string GooglePro = "Pro";
    public const string GoogleProHint = "image generation, high quality";
    public const string GoogleAnalise = "Analysis";
    public const string GoogleAnaliseHint = "prompt analysis";
    /// <summary>
    /// Joined in order, "Degraded: " + "Pro" + " | " + "Analysis" + "." reads "Degraded: Pro |
    /// Analysis.", and a hint goes in brackets as "Pro" + " (" + hint + ")".
    /// </summary>
    public const string GoogleDegradePrefix = "Degraded: ";
    public const string GoogleDegradeSuffix = ".";
    public const string GoogleHintPrefix = " (";
    public const string GoogleHintSuffix = ")";
    public const string GoogleServiceSeparator = " | ";

    // Recent images.
    public const string NoProjectVisibleManaged = "Open a project to see its images.";
    public const string NoProjectHistory = "This project has no images yet.";
    public const string RecentEntriesTitle = "Recent images";
    public const string RecentSelectionPrompt = "Select the images to act on.";
    public const string RecentActionPrefix = "Action on ";
    public const string RecentActionSuffix = " images";
    /// <summary>
    /// Puts a count in brackets after a text: " (" + "3" + " favourites kept)".
    /// </summary>
    public const string HiddenFavoritesPrefix = " (";
    public const string HiddenFavoritesSuffix = " favourites kept)";
    /// <summary>
    /// The three parts frame a count and a name: "Delete " + "4" + " images of " + name + "?".
    /// </summary>
    public const string ConfirmDeletePrefix = "Delete ";
    public const string ConfirmDeleteImages = " images of ";
    public const string ConfirmDeleteSuffix = "?";
    public const string ConfirmDeleteTitle = "Delete images";
    public const string PrefixedRecentImages = " of ";
    public const string RequestedSuffix = " requested images deleted.";
    public const string HistoryDeleteFailed = "The images could not be deleted: ";

    // Gallery and feedback.
    public const string SceneTopDown = "roof";
    public const string GalleryTopDown = "Top-down";
    /// <summary>
    /// Always equals RenderSceneOptions.IndoorScene, since a const takes that constant's value;
    /// together with SceneTopDown it pairs a scene value with its gallery label below it.
    /// </summary>
    public const string SceneFloorFinish = RenderSceneOptions.IndoorScene;
    public const string GalleryFloorFinish = "Floor finish";
    public const string PublishNoResult = "Render an image before publishing.";
    public const string PublishFailed = "The image could not be published: ";
    public const string PublishLog = "Gallery publish failed";
    public const string FeedbackLinked = "Linked angles";
    public const string FeedbackPhoto = "Photo";
    public const string FeedbackRender = "Render";
    public const string FeedbackFailed = "The feedback could not be sent: ";
    public const string FeedbackLog = "Feedback failed";
}
