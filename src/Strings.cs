/*
 * Text of the sketch window and of the linked-scene parts of the main window. The scrambled short
 * members (KD(), bD(), ...) that the material map window calls are inherited from the hidden-string
 * stand-in akx.Strings; the named members below are plain text. The sketch window builds its
 * instruction for the model by joining these pieces, so separators carry their own spaces.
 */
namespace CyteVan;

internal abstract class Strings : akx.Strings
{
    private Strings() { }

    // Fonts and number formats.
    internal static string Family_Sans => "Segoe UI";
    internal static string Family_Serif => "Georgia";
    internal static string Hex_TwoDigits => "X2";
    internal static string Sketch_HexPrefix => "#";
    internal static string Sketch_Percent => "%";

    // Pen kinds; they equal the kinds the built-in pens carry (Texts.FactoryPen9Kind and 10).
    internal static string Pen_KindPeople => "people";
    internal static string Pen_KindCars => "cars";

    // Sketch window: layout.
    internal static string Sketch_WindowTitle => "Sketch on the photo";
    internal static string Sketch_Title => "Sketch";
    internal static string Sketch_Hint => "Draw over the photo with the pens. Each colour tells the model what to do in the area it marks.";
    internal static string Sketch_ManagePens => "Click a pen to edit it.";
    internal static string Sketch_AddPen => "+ Pen";
    internal static string Sketch_EditPen => "Edit pen";
    internal static string Sketch_NoPens => "No pens yet";
    internal static string Sketch_NoPensHint => "Add a pen to start drawing.";
    internal static string Sketch_Brush => "Brush";
    internal static string Sketch_Eraser => "Eraser";
    internal static string Sketch_Tag => "Text";
    internal static string Sketch_Width => "Width";
    internal static string Sketch_ShowOverlay => "Show sketch";
    internal static string Sketch_ClearAll => "Clear all";
    internal static string Sketch_Notes => "Notes";
    internal static string Sketch_TextTools => "Text on the photo";
    internal static string Sketch_TagHint => "Text to place";
    internal static string Sketch_KeepDrawn => "Change only what is marked";
    internal static string Sketch_AttachReference => "Attach reference image…";
    internal static string Action_Undo => "Undo";
    internal static string Chat_SendSketch => "Send sketch";
    internal static string Sketch_ZoomIn => "Zoom in";
    internal static string Sketch_ZoomOut => "Zoom out";
    internal static string Sketch_Fit => "Fit";
    internal static string Sketch_FitHint => "Fit the whole photo in the window";
    internal static string Sketch_StartFresh => "Start fresh";
    internal static string Sketch_RestoredHint => "Your last unfinished sketch of this photo was restored.";
    internal static string Sketch_RestoredNote => "Draft discarded. The sketch starts empty.";

    // Sketch window: people and car settings.
    internal static string Sketch_PeopleTools => "People";
    internal static string Sketch_CarTools => "Car";
    internal static string Characteristic_Profile => "Who";
    internal static string Characteristic_Age => "Age";
    internal static string Characteristic_Action => "Pose";
    internal static string Characteristic_Style => "Clothing";
    internal static string Characteristic_Details => "Details";
    internal static string Characteristic_Type => "Type";
    internal static string Characteristic_Color => "Colour";
    internal static string Characteristic_State => "State";

    // Sketch window: reference images.
    internal static string Sketch_ReviewReference => "Reference image";
    internal static string Sketch_RemoveReference => "Remove this reference";
    internal static string Sketch_ReferenceRemovedNotSent => "Reference removed; it will not be sent.";
    internal static string Sketch_ReferenceDialog => "Choose a reference image";
    internal static string Dialog_ImagesFilter => "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
    internal static string Sketch_ReferenceLimit => "Up to four reference images can be attached.";
    internal static string Sketch_ReferenceLoadFailed => "The reference image could not be loaded: ";

    // Sketch window: status and log messages.
    internal static string Sketch_NeedTagText => "Type the text to place first.";
    internal static string Sketch_NeedPen => "Add a pen before sending the sketch.";
    internal static string Sketch_SelectPen => "Draw on the photo with a pen first.";
    internal static string Sketch_NothingDrawn => "Nothing is drawn on the photo.";
    internal static string Sketch_FinishFailed => "The sketch could not be finished: ";
    internal static string Sketch_FinishFailedLog => "Sketch finish failed";
    internal static string Sketch_DraftSaveFailed => "Sketch draft not saved: ";
    internal static string Sketch_DraftRestoreFailed => "Sketch draft not restored: ";

    // Sketch window: pieces of the instruction sent with the guide image.
    internal static string Sketch_InstructionPrefix => "Edit the photo following the coloured sketch on the guide image: ";
    internal static string Sketch_InstructionSuffix => ". ";
    internal static string Sketch_ColorIs => "strokes of the ";
    internal static string Sketch_ColorIn => " (";
    internal static string Sketch_ColorMeanning => ") pen mean: ";
    internal static string Sketch_ColorClose => ")";
    internal static string Sketch_ColorSeparator => "; ";
    internal static string Sketch_TagsUseExactText => "Write these texts exactly as given, where they are placed: ";
    internal static string Chat_TagQuote => "\"";
    internal static string Sketch_PeopleText => "show ";
    internal static string Sketch_PeopleAgeText => ", ";
    internal static string Sketch_PeopleDetailSeparator => ", ";
    internal static string Sketch_PeopleStyleText => ", in ";
    internal static string Sketch_CarStateText => " with ";
    internal static string Sketch_BracketClose => ".";
    internal static string Sketch_PeopleMarkedGeneric => "People appear only where marked, as ordinary passers-by without recognisable faces. ";
    internal static string Sketch_BoundedCarOnly => "A car stays inside the bounds of its marking. ";
    internal static string Sketch_AvoidAddingUnmarked => "Add nothing that is not marked, and leave no sketch lines or text labels of the guide in the result. ";
    internal static string Sketch_KeepMarked => "Keep everything outside the marked areas exactly as in the photo. ";
    internal static string Sketch_AdditionalNotes => "Additional notes: ";
    internal static string Sketch_ReferenceImagesNote => " Use the attached reference images";
    internal static string Sketch_ReferenceFor => "image ";
    internal static string Sketch_ReferenceWith => " for \"";

    internal static class Chat
    {
        internal static string Separator => " — ";
        internal static string Period => ".";
        internal static string Original => "original photo";
        internal static string Version => "cached version";
        internal static string CachedFamilyFrom => "cached version family ";
        internal static string NotUsedFor => " not used for ";
        internal static string NotAnalyzedYet => "Not analysed yet";
        // The two specification tab values, as the restored session settings compare them.
        internal static string ProjectSpecs => "Texturas";
        internal static string CatalogSpecs => "Texturas" + "pecificaçaoo";
    }

    internal static class Session
    {
        internal static string NoViewsSelected => "No views can be selected in this host.";
        internal static string OpenedLinkedAngle => " opened: ";
        internal static string ActivatedLinkedAngleResult => " opened with its last result: ";
        internal static string DefaultPrompt => "Photorealistic render of this view.";
    }

    internal static class LinkedScenes
    {
        internal static string NoCapturableViews => "This model has no views that can be captured.";
        internal static string Capturing(int number, int count, string view) => $"Capturing {number} of {count}: {view}…";
        internal static string LinkSummary(int added, int existing, int failed) => $"{added} angle(s) linked, {existing} already linked, {failed} failed.";
        internal static string PartialTitle => "Some views were not linked";
        internal static string NoAngleImportedIntoProject => "This angle is no longer linked to the project.";
        internal static string IncompleteSettings => "The saved settings of this angle are incomplete.";
        internal static string CurrentSettingsUnavailable => "The current settings could not be read.";
        internal static string NoMatchingCachedVersion => "angle photo (the cached version came from another capture)";
        internal static string ActivatingAngle => "Opening the linked angle…";
        internal static string MatrixStoredWithAnalysis => "Approved reference kept with the analysis";
        internal static string MatrixLoaded => "Approved reference loaded";
        internal static string SettingsSaved => "Settings saved for the linked angles.";
        internal static string UnlinkAngle => "Unlink angle";
        internal static string OriginalText => "original photo";
        internal static string ConfirmUnlink(string name, string cached) => $"Unlink \"{name}\"? Its {cached} stays in the history.";
        internal static string Unlinked => " unlinked.";
        internal static string MaskedHelperUsed(int width, int height) => $"masked edit on a {width}×{height} region";
        internal static string RegionLabel(int width, int height) => $"region {width}×{height}";
        // Every request failure GeminiAccess raises starts with this; a 400 is not retried.
        internal static string RetryableRequestError => "Gemini HTTP ";
        internal static string Status400InvalidArgument => "Gemini HTTP 400";
    }
}
