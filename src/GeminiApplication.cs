/*
 * Loaded by Revit through CyteVan.addin at start-up: subscribes GeminiCommand's handlers to
 * Revit's DocumentChanged and Idling events, so the open window's list of 3D views refreshes,
 * and unsubscribes them at shutdown.
 */
namespace CyteVan;

using Autodesk.Revit.UI;

public sealed class GeminiApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentChanged += GeminiCommand.OnDocumentChanged;
        application.Idling += GeminiCommand.OnIdling;
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentChanged -= GeminiCommand.OnDocumentChanged;
        application.Idling -= GeminiCommand.OnIdling;
        return Result.Succeeded;
    }
}
