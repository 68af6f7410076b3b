namespace CyteVan;

/// <summary>
/// Messages of the render history and the connected angles; the methods fill in their values.
/// </summary>
internal static class RenderText
{
    public const string RenderThis = "Render";
    public const string ImportRecent = "Import a recent image";
    public const string ImportFileFilter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
    public const string AppliedSpecificationsSharedAcrossConnectedAngles = "The applied specifications are shared across the connected angles.";
    public const string ConnectionRemoved = "Connection removed.";
    public const string ConnectedSharedOriginal = "Connected to the shared original.";
    public const string SelectedAsSharedOriginal = "Selected as the shared original.";
    public const string CreationCancelled = "Creation cancelled.";
    public const string ActiveViewChangedBeforeLinking = "The active view changed before the angle could be connected.";

    public static string DeleteHistoryImageConfirmation(string viewName, string projectName, string scope) =>
        $"Delete {scope} of \"{viewName}\" in \"{projectName}\"?";
    public static string DeletionFailed(string error) => "The image could not be deleted: " + error;
    public static string AppliedSpecificationsNotShared(string error) => "The applied specifications could not be shared: " + error;
    public static string ConnectedAnglesNotLoaded(string error) => "The connected angles could not be loaded: " + error;
    public static string AddedConnectedAngle(string label) => $"Angle \"{label}\" added.";
    public static string SavedConnectedAngle(string label) => $"Angle \"{label}\" saved.";
    public static string AddedCurrentConnectedAngle(string label) => $"Current angle \"{label}\" added.";
    public static string UpdatedCurrentConnectedAngle(string label) => $"Current angle \"{label}\" updated.";
}
