/*
 * Opens one render window per session from the active 3D view and keeps that window's list of 3D
 * views current. Static fields hold the window, its document, the project key, the known view IDs
 * and a refresh flag. The document-change handler only sets the flag, and the idle handler does
 * the refresh later. Closing the window resets all of this, so the next run opens a fresh window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace CyteVan
{
[Transaction(TransactionMode.Manual)]
    public sealed class GeminiCommand : IExternalCommand
    {
        /// <summary>
        /// These fields are shared between the command and the event handlers; the window field is
        /// null while no window is open.
        /// </summary>
        static GeminiApiWindow activeWindow;
        static Document observedDocument;
        static string observedKey = akx.bhk.bD();
        static HashSet<ElementId> knownViewIds = [];
        static bool refreshPending;

        internal static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // Deleted IDs cannot be checked by class, so a deletion counts only when its ID was
            // seen in the last refresh; any added or modified View3D counts. A pending flag skips
            // the checks.
            if (!refreshPending && observedDocument is { IsValidObject: true } docm
                && docm.Equals(args.GetDocument()))
                using (ElementClassFilter filter = new(typeof(View3D)))
                    refreshPending = args.GetDeletedElementIds().Any(knownViewIds.Contains)
|| args.GetAddedElementIds(filter).Count > 0
|| args.GetModifiedElementIds(filter).Count > 0;
        }

        internal static void OnIdling(object sender, IdlingEventArgs args)
        {
            // If the window is hidden or another document is active, the flag stays set and the
            // refresh waits for a later idle call. The flag is cleared first, so a failing refresh
            // is journaled once and not retried on every idle call.
            if (!refreshPending || activeWindow is not { IsVisible: true }
||observedDocument is not { IsValidObject: true }
||!observedDocument.Equals((sender as UIApplication)?.ActiveUIDocument?.Document)) return;
            refreshPending = false;
            try
            {
                RefreshViews(activeWindow, observedDocument, observedKey);
            }
            catch (Exception ex)
            {
                ((UIApplication)sender).Application.WriteJournalComment(
                    akx.bhk.Gz() + ex.Message,
                    false);
            }
        }

        static void RefreshViews(GeminiApiWindow window, Document doc, string key)
        {
            using FilteredElementCollector collector = new(doc);
            // Templates are excluded, the same check Execute applies.
            View3D[] views = [.. collector.OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate)];
            knownViewIds = [.. views.Select(v => v.Id)];
            window.SetLiveViews(key, [.. views.Select(v => v.Name)]);
        }

        static void DetachPanel()
        {
            knownViewIds.Clear();
            activeWindow = null;
            observedDocument = null;
            observedKey = akx.bhk.bD();
            refreshPending = false;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A second run reuses the open window and succeeds even when that window is hidden.
            if (activeWindow is { } open)
            {
                if (open.IsVisible) open.Activate();
                return Result.Succeeded;
            }
            UIApplication app = commandData.Application;
            Document doc = app.ActiveUIDocument?.Document;
            if (doc?.ActiveView is not View3D view || view.IsTemplate)
            {
                TaskDialog.Show(akx.bhk.aR(), akx.bhk.gA());
                return Result.Cancelled;
            }

            // Tracks the current stage so the failure message names where it stopped.
            string step = akx.bhk.ga();
            try
            {
                if (!MachineLicense.Authorize(app.MainWindowHandle)) return Result.Cancelled;
                if (!EmailLogin.Authorize(app.MainWindowHandle)) return Result.Cancelled;
                step = akx.bhk.gB();
                byte[] image = RevitViewCapture.Export(doc, view, false);
                // Falls back to the title when project information is missing.
                string key = GeminiProjectStore.KeyFromModel(
                    doc.PathName, doc.Title, doc.ProjectInformation?.UniqueId ?? doc.Title);
                step = akx.bhk.gb();
                GeminiApiWindow window = new(GeminiSessionStore.DefaultRoot, image, doc.Title, view.Name, null, null, key);
                RevitViewBridge bridge = new(doc, view);
                window.AttachRevitBridge(bridge);
                window.Textures.Attach(new TexturePainter(doc));
                new WindowInteropHelper(window).Owner = app.MainWindowHandle;
                // The statics are set only after the first view refresh works. On failure the
                // bridge and texture painter are released and the error goes to the outer handler,
                // which logs it and returns Failed.
                try
                {
                    RefreshViews(window, doc, key);
                    observedDocument = doc;
                    observedKey = key;
                    activeWindow = window;
                    window.Closed += (_, _) => DetachPanel();
                    window.Show();
                }
                catch
                {
                    DetachPanel();
                    bridge.Dispose();
                    window.Textures.Shutdown();
                    throw;
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error(akx.bhk.gC() + step, ex);
                message = akx.bhk.gc() + step + akx.bhk.gD()
                    + ex.GetBaseException().Message;
                return Result.Failed;
            }
        }
    }
}
