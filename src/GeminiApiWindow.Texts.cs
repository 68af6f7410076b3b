/*
 * Holds the window's fixed texts, file names and JSON property names that its handlers read
 * unqualified: status messages, analysis stages, and the names of the per-project settings files.
 */
namespace CyteVan;

public partial class GeminiApiWindow
{
    // API key
    private const string TestingKeyText = "Testing the key...";
    /// <summary>
    /// Status lines shown while the saved Gemini key is tested, saved, replaced or removed.
    /// </summary>
    private const string KeyCancelledText = "Key test cancelled.";
    private const string KeyConnectionFailedText = "Could not reach Gemini to test the key.";
    private const string KeyResponseInvalidText = "Gemini answered the key test with an unreadable response.";
    private const string KeySavedText = "Key saved.";
    private const string KeySaveFailedText = "The key could not be saved.";
    private const string KeyReplacementReadyText = "Paste the new key and save it.";
    private const string KeyRemovedText = "Key removed.";
    private const string KeyRemoveFailedText = "The key could not be removed.";
    private const string ApiKeyRequiredText = "Enter and save a Gemini API key first.";

    // Applied finishes
    private const string FinishesSaveFailedText = "The applied finishes setting could not be saved: ";
    /// <summary>
    /// Shown when a refresh of the applied finishes is asked for; the finishes are read again on
    /// the next analysis rather than at once.
    /// </summary>
    private const string RefreshFinishesPendingText = "The applied finishes will be read again on the next analysis.";
    private const string FinishesRemovedText = "Applied finishes left out of the analysis.";

    // Analysis
    private const string LinkedAnalysisText = "A connected angle uses the analysis of its shared original.";
    /// <summary>
    /// Ends with ": " so the original prompt can follow it on the same line.
    /// </summary>
    private const string LinkedAnalysisPrefix = "Connected angle of this original prompt: ";
    /// <summary>
    /// These two alias GeminiAnalysisDepth values. GeminiPromptClient sends thinkingLevel "low"
    /// when the depth is GeminiAnalysisDepth.Fast and "high" for any other depth, so the search
    /// mode asks for low thinking and the full PDF mode for high.
    /// </summary>
    private const string AnalysisSearchMode = GeminiAnalysisDepth.Fast;
    private const string AnalysisFullPdfMode = GeminiAnalysisDepth.Regular;
    private const string SessionPreparationText = "preparing the session";
    private const string GeneratingAnalysisText = "Generating the analysis...";
    private const string SceneInstructionsText = "Writing the scene instructions...";
    private const string AnalysisPreparationText = "Preparing the analysis...";
    private const string AiResponseWaitingText = "Waiting for the AI response...";
    private const string PreviewReadyProcessText = "Preview ready, processing...";
    /// <summary>
    /// Ends with a space so a value can follow. Joined with PreciseDurationFormat and SecondsText,
    /// 1.5 seconds would read "Analysis ready in 1.50 s", because "0.00" always writes two
    /// decimals.
    /// </summary>
    private const string AnalysisReadyText = "Analysis ready in ";
    private const string AnalysisAppliedText = "Analysis applied to the prompt.";
    private const string SuggestedPromptAvailableText = "A suggested prompt is available.";
    /// <summary>
    /// Starts with a space and is wrapped in parentheses because it is a suffix added after another
    /// status line, not a message on its own.
    /// </summary>
    private const string DetailSaveFailedText = " (the analysis details could not be saved)";
    private const string AnalysisCancelledText = "Analysis cancelled.";
    private const string AnalysisTimedOutText = "The analysis took too long and was stopped.";
    private const string RetryCurrentStateText = "Try again.";
    private const string ConnectionFailedText = "Connection failed.";
    private const string ConnectionFailedStageText = "The connection failed at stage: ";
    private const string AnalysisUnavailableText = "Analysis unavailable.";
    private const string OnAnalyzeFailureText = "The analysis failed.";
    /// <summary>
    /// A ": " separator placed between two text pieces.
    /// </summary>
    private const string BetterText = ": ";
    private const string PreciseDurationFormat = "0.00";
    private const string SecondsText = " s";
    private const string CompletedDepthPrefix = "Completed, depth ";
    private const string PromptImprovementAppliedText = "Prompt improvement applied.";
    /// <summary>
    /// The application name and version as plain strings.
    /// </summary>
    private const string ApplicationName = "CyteVan";
    private const string ApplicationVersion = "1";

    // Per-project files and folders
    private const string AnalysisTimingFileName = "analysis_timing.txt";
    /// <summary>
    /// Several names here are the same strings GeminiProjectStore uses: "project_references",
    /// "notes.txt" and "prompt.txt" match its ReferencesFolderName, NotesFileName and
    /// ReferencePromptFileName. A change on only one side means the window and the store no longer
    /// find each other's files.
    /// </summary>
    private const string PromptAnalysesFolderName = "prompt_analyses";
    private const string SourceCaptureFileName = "source.png";
    private const string EditablePromptFileName = "prompt.txt";
    private const string PromptDetailsFileName = "details.json";
    private const string ProjectSpecificationsFileName = "project_specs.json";
    /// <summary>
    /// Has no extension, unlike the other file names in this group.
    /// </summary>
    private const string AppliedFinishesExcludedFileName = "applied_finishes_excluded";
    private const string CaptureModeFileName = "capture_mode.json";
    private const string ProjectReferencesFolderName = "project_references";
    private const string ReferenceNotesFileName = "notes.txt";
    /// <summary>
    /// Pieces of a temporary file name next to its target. GeminiKeyStore builds names the same
    /// way: target, dot, new id, temporary suffix.
    /// </summary>
    private const string AtomicWriteSeparator = ".";
    private const string AtomicWriteExtension = ".tmp";

    // Capture mode
    private const string RevitCaptureMethod = "revit";
    /// <summary>
    /// A capture mode value, stored next to RevitCaptureMethod.
    /// </summary>
    private const string CaptureModeWindow = "window";
    private const string CaptureModeLoadFailedText = "The capture mode could not be read.";
    private const string CaptureModeSavedText = "Capture mode saved.";
    private const string CaptureModeSaveFailedText = "The capture mode could not be saved: ";
    private const string WindowCaptureInstructionsText = "The window is captured as it is shown on screen.";
    /// <summary>
    /// Ends with "from " and the exclusion text begins with ", ", so a name can go between the two.
    /// </summary>
    private const string RevitCaptureInstructionsText = "The active view is exported from ";
    private const string RevitCaptureExclusionText = ", without the window around it.";

    // Project specifications
    private const string ChoicesPropertyName = "values";
    /// <summary>
    /// JSON property names read from and written to the per-project specifications file. Renaming
    /// one makes files saved earlier lose that value.
    /// </summary>
    private const string DirectionsPropertyName = "directions";
    private const string SceneTypePropertyName = "scene";
    private const string SpecificationTabPropertyName = "tab";
    /// <summary>
    /// Aliases RenderSceneOptions.OutdoorScene, so the exterior tag follows that constant; the
    /// interior tag is a separate literal.
    /// </summary>
    private const string ExteriorAreaTag = RenderSceneOptions.OutdoorScene;
    private const string InteriorAreaTag = "Interior";
    /// <summary>
    /// Both end with ": " so the error detail can follow.
    /// </summary>
    private const string ProjectSpecsLoadFailedText = "The project specifications could not be read: ";
    private const string ProjectSpecsSaveFailedText = "The project specifications could not be saved: ";
    private const string ConfiguredSpecLabel = "Resolution";
    private const string WorkDescriptionLabel = "Work description";
    private const string HoverHeightLabel = "Aspect";
    /// <summary>
    /// Ends with a space so a value can follow it.
    /// </summary>
    private const string VerticalUnknownText = "frame ";
    private const string HorizontalAutoText = "Minimal";
    private const string ViewDirectionTag = "Vista";
    private const string ExpectedViewText = "Expected view: ";
    private const string LimitCropToVisibleProgramText = ", keep the crop to what the view shows.";
    /// <summary>
    /// "On" and "Off" are paired with the portrait and landscape instruction texts below them.
    /// </summary>
    private const string ViewPortraitText = "On";
    private const string PortraitViewInstructionText = "Compose the image in portrait.";
    private const string ViewLandscapeText = "Off";
    private const string LandscapeViewPriorityInstructionText = "Compose the image in landscape first.";
    private const string PreviousConfiguredDetailsText = "Details set for this project: ";

    // Quality reference
    private const string AvailableAfterApiSaveText = "Available once the API key is saved.";
    /// <summary>
    /// Status lines for the quality reference. The two texts that end with ": " take an error
    /// detail after them.
    /// </summary>
    private const string ReferenceValidText = "Quality reference loaded.";
    private const string QualityReferenceLoadFailedText = "The quality reference could not be loaded.";
    private const string WorkSettingsUnavailableText = "The work settings are not available.";
    private const string NoQualityReferenceText = "No quality reference.";
    private const string ReferenceSelectedMayMatchText = "Reference selected; the result may follow it.";
    private const string QualityReferenceRefreshedText = "Quality reference refreshed.";
    private const string QualityReferenceRefreshFailedText = "The quality reference could not be refreshed: ";
}
