namespace CyteVan;

/// <summary>
/// Texts of the material reference panel (ReferenceWorkspace): status lines, labels, dialog
/// titles and the pieces its summaries are joined from. Pieces read after a number or a name start
/// with a space; pieces followed by an error message end with one.
/// </summary>
internal static class BuiltInPaints
{
    public const string ChangeFailed = "The scene could not be changed: ";
    public const string AllCategories = "All categories";
    public const string BrandCatalog = "Search the brand catalogue";
    public const string BrandCatalogIconOnly = "🔍";
    public const string CategoryColors = "colors";
    public const string CategoryLighting = "lighting";
    public const string CategoryMaterials = "materials";
    public const string CategoryWoods = "woods";
    public const string CategoryOther = "other";
    public const string ApplyList = "Apply list";
    public const string ManageMaterials = "Manage materials";
    public const string UpdatedSession = "The references of this session were updated.";
    public const string StartCatalogBlocked = "Finish the current reference before opening the catalogue.";
    public const string ChooseProject = "Choose a project first.";
    public const string Updated = "References updated.";
    public const string PrepareCatalogFailed = "The catalogue could not be prepared: ";
    public const string WriteFirst = "Write where the material goes first.";
    public const string ConfigureFirst = "Enter your Gemini API key in the settings first.";
    public const string ImproveWhereTitle = "Improve where it goes";
    public const string RefiningWhere = "Refining the text…";
    public const string UseText = "Use this text";
    public const string ReviewWhere = "Review the text and use it if it fits.";
    public const string WhereTimeout = "The request took too long. Try again.";
    public const string WhereFailed = "The text could not be refined: ";
    public const string PendingAll = "All active references will be used.";
    public const string PendingSelection = "Only the selected references will be used.";
    public const string ManualHelp = "Attach a texture or pick a colour from the catalogue.";
    public const string NameWhereRequired = "A reference needs a name and where it goes.";
    public const string Active = " active";
    public const string ListFailed = "The references could not be listed: ";
    public const string NewReadyToSave = "New reference ready to fill in and save.";
    public const string ManualText = "Manual texture.";
    public const string ManualInfo = "No catalogue colour linked.";
    public const string Incomplete = "Incomplete: it is kept as a draft.";
    public const string ChangesSaveHere = "Changes are saved here.";
    public const string TextureFilter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
    public const string ChooseTexture = "Choose a texture";
    public const string ImageTooLarge = "The image is larger than 25 MB.";
    public const string UploadedInfo = "Uploaded texture.";
    public const string ImageAttached = "Image attached.";
    public const string AttachFailed = "The image could not be attached: ";
    public const string ImageRemoved = "Image removed.";
    public const string NextUse = "Saved. It is used from the next render on.";
    public const string Removed = "Reference removed.";
    public const string None = "No project";
    public const string AvailableNow = " selected for this session";
    public const string Now = " active now, ";
    public const string Base = " with image";
    public const string Complementary = " (images past the tenth are complementary)";
    public const string NotReadable = "The references could not be read.";
    public const string ReferenceImageReader = "Reference image reader";
    public const string DropImagesPrompt = "Some reference images could not be read and would be sent as text only:\n";
    public const string OriginalImageReminder = "\n\nThe original images stay as they are. Send without them?";
    public const string ReferenceProblem = "Reference images";
    public const string Cancelled = "Cancelled: some reference images could not be read.\n";
    public const string UnfinishedReference = "An active reference is unfinished: complete it or switch it off.";
    public const string RequestLimit = "Too many references for one request.";
    public const string ContextOnly = " (only as text, where: ";
    public const string Unchanged = ")";
}
