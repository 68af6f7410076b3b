/*
 * Text and fixed values of the video studio window. Names ending in V are values the page and the
 * clip folder share (message names, JSON fields, file extensions, known motions and resolutions);
 * many are switch case labels, so every member is a const. The others are plain text shown to the
 * user or sent to the video model.
 */
namespace CyteVan;

internal static class CyteVanRes
{
    // Window, browser and address.
    internal const string WebVideoAssetsV = "Video Studio";
    internal const string WebVideoWebviewV = "WebView2";
    /// <summary>Base of the studio page and of every clip src the page gets.</summary>
    internal const string WebVideoHttpsV = "https://video.cytevan/";
    internal const string WebVideoHttpsLiteralV = "https";
    internal const string WebVideoStudioLogV = "Video studio";
    internal const string WebVideoEmpty = "";
    internal const string WebVideoDateTimeShortV = "g";

    // Request names read from the page's type field; some are echoed back as reply types.
    internal const string WebVideoRqidV = "type";
    internal const string WebVideoReadyV = "ready";
    internal const string WebVideoGenerateV = "generate";
    internal const string WebVideoRefineV = "refine";
    internal const string WebVideoCancelV = "cancel";
    internal const string WebVideoSuggestV = "suggest";
    internal const string WebVideoRemoveV = "remove";
    internal const string WebVideoSaveV = "save";
    internal const string WebVideoOpenFolderV = "openFolder";

    // Reply types.
    internal const string WebVideoRemovedV = "removed";
    internal const string WebVideoResult = "result";
    internal const string WebVideoProgress = "progress";
    internal const string WebVideoSave = "saved";

    // Message fields.
    internal const string WebViewIdV = "id";
    internal const string WebVideoSeqV = "seq";
    internal const string WebVideoReqV = "request";
    internal const string WebVideoItemsV = "items";
    internal const string WebVideoStartV = "start";
    internal const string WebVideoEndV = "end";
    internal const string WebVideoInstructionV = "instruction";
    internal const string WebVideoSubmitV = "submit";
    internal const string WebVideoSubmitExtendV = "extend";
    internal const string WebVideoResolutionV = "resolution";
    internal const string WebVideoDataV = "data";
    internal const string WebVideoFormatV = "format";
    internal const string WebVideoFormatGifV = "gif";

    // Files; the extensions match the ones VideoStore writes.
    internal const string WebVideoMp4V = ".mp4";
    internal const string WebVideoJsonV = ".json";
    internal const string WebVideoGifV = ".gif";
    internal const string WebVideoTitleSeparatorV = " - ";
    internal const string WebVideoDashV = "-";
    internal const string WebVideoEllipsisV = "…";
    internal const string WebVideoBlkMenuSaveV = "Save video";
    internal const string WebVideoBlkVideoV = "MP4 video (*.mp4)|*.mp4";
    internal const string WebVideoBlkAnimatedGifV = "Animated GIF (*.gif)|*.gif";

    // Resolutions (as VideoRequest knows them) and kinds of clip.
    internal const string WebVideoRes720V = "720p";
    internal const string WebVideoRes1080V = "1080p";
    internal const string WebVideoRes4kV = "4k";
    internal const string WebVideoFastV = "fast";
    internal const string WebVideoPreviewV = "preview";
    internal const string WebVideoExtendKindV = "extension";

    // Camera motions, as VideoClient reads them, and their labels.
    internal const string WebVideoReveal = "zoom-out";
    internal const string WebVideoOrbit = "orbit";
    internal const string WebVideoWalk = "walk";
    internal const string WebVideoRise = "drone";
    internal const string WebVideoZoom = "zoom-in";
    internal const string WebVideoLight = "day-night";
    internal const string WebVideoMotionReveal = "Reveal";
    internal const string WebVideoMotionOrbit = "Orbit";
    internal const string WebVideoMotionWalk = "Walkthrough";
    internal const string WebVideoMotionRise = "Rising drone";
    internal const string WebVideoMotionZoom = "Move in";
    internal const string WebVideoMotionLight = "Day to dusk";
    internal const string WebVideoMotionCustom = "Custom motion";

    // Titles and prompts of new clips.
    internal const string WebVideoSteps = "Tour through ";
    internal const string WebVideoStepsFinalV = " views";
    internal const string WebVideoExtended = " (extended)";
    internal const string WebVideoEmphasis = "; then: ";
    internal const string WebVideoExtendPrefix = "Continue this video for 10 more seconds with the same camera move, light, sound and style; keep the architecture exactly as it is.";
    internal const string WebVideoExtendSuffix = " The user also asks: ";
    internal const string WebVideoRefinePrompt = "Render this same video again at a higher resolution; keep every frame, camera move, light and sound exactly as they are.";

    // Progress and errors shown on the page.
    internal const string WebVideoComposing = "Writing the video prompt…";
    internal const string WebVideoStepMissing = "One of the chosen images is no longer in the project.";
    internal const string WebVideoNeedSourceV = "Choose a start or end image first.";
    internal const string WebVideoSettings = "The video settings could not be read.";
    internal const string WebVideoRefineMissing = "This video can no longer be refined.";
    internal const string WebVideoEmptyVideo = "The service returned no video.";
    internal const string WebVideoCancel = "Video generation was cancelled.";
    internal const string WebVideoSuggestCancelled = "The suggestions were cancelled or took too long.";
    internal const string WebVideoUnreachable = "The video service could not be reached. Check the connection and try again.";
    internal const string WebVideoDeleteFailure = "The video could not be moved to the Recycle Bin.";
    internal const string WebVideoConversionError = "The converted video could not be read.";
    internal const string WebVideoSaveError = "The video could not be saved: ";
}
