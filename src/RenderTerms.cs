namespace CyteVan;

/// <summary>
/// Words and short notes of the render history and the connected angles.
/// </summary>
internal static class RenderTerms
{
    public const string ResultFile = "result.png";
    public const string FinishesFile = "finishes.json";
    public const string ProjectAndLinks = "the image from the project and from its connected angles";
    public const string TheImage = "the image";
    public const string ProjectNeedsSource = "Render or load an image of this project first.";
    public const string Deleted = "Deleted: ";
    public const string UnreadableImage = "The image could not be read.";
    public const string ConnectedSourceNote = "Connected to the shared original.";
    public const string CurrentAngleNote = "This is the current angle.";
    public const string CurrentImageIsOriginal = "The current image is the shared original.";
    public const string AddCurrentAngle = "Add the current angle";
    public const string ChooseSharedOriginal = "Choose the shared original";
    public const string ConnectAngleToOriginal = "Connect this angle to the original";
    public const string AngleChanged = "The angle changed since it was saved.";
    public const string AngleTracked = "The angle is tracked.";
    public const string ImageFromAnotherProject = "The image belongs to another project.";
    public const string SavedImageHasChanged = "The saved image has changed.";
    public const string ActiveImageMissing = "The active image is missing.";
    public const string ActiveImageFromHistory = "The active image comes from the history.";
}
