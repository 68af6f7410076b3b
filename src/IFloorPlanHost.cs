namespace CyteVan;

/// <summary>
/// What the floor plan panel needs from the window that holds it: the key, model and size chosen
/// there, the project's store folder and key, and the Revit bridge when there is one.
/// </summary>
internal interface IFloorPlanHost
{
    string ApiKeyText { get; }
    string ModelId { get; }
    string SizeId { get; }
    string StoreRoot { get; }
    string CurrentProjectKey { get; }
    string CurrentProjectName { get; }
    string ProjectFinishes { get; }
    void ShowApiSettings();
    IPlanCaptureBridge PlanBridge { get; }
    byte[] ApprovedImage { get; }
}
