namespace CyteVan;

/// <summary>
/// A bridge that can capture the active Revit drawing view for the floor plan panel.
/// </summary>
internal interface IPlanCaptureBridge
{
    Task<PlanCapture> CapturePlanAsync();
}
