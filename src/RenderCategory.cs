/*
 * Names of the kinds of work the render window does, and the message shown when one of them
 * needs the Revit connection the window was opened without.
 */
namespace CyteVan;

internal static class RenderCategory
{
    /// <summary>The AI render work (captures sent to the model).</summary>
    internal const string Ia = "AI render";

    internal static string NotConnected(string category) =>
        category + " needs " + HostApp.Name + ": open the window from " + HostApp.Name + " to capture views.";
}
