// Stand-in of the Revit UI API (the host program can't be had here), for compiling and testing the add-in.
// Nothing is shown or picked by itself; a test plays the host by raising events and running queued external events.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Face }
    public class Selection
    {
        // Set by a test to answer picks; with none set there is nobody to pick.
        public Func<ObjectType, string, IList<Reference>> Picker { get; set; }
        public IList<Reference> PickObjects(ObjectType type, string statusPrompt) => Picker?.Invoke(type, statusPrompt) ?? throw new NotSupportedException("No one can pick here.");
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;
    public enum Result { Succeeded, Failed, Cancelled }
    public enum ExternalEventRequest { Accepted, Pending, Denied }
    public class ElementSet { }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    public class ExternalCommandData { public UIApplication Application { get; set; } }
    public static class TaskDialog { public static void Show(string title, string mainInstruction) { } }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public Selection.Selection Selection { get; } = new();
        public void RefreshActiveView() { }
    }

    public class UIApplication(ApplicationServices.Application application)
    {
        public ApplicationServices.Application Application { get; } = application;
        public UIDocument ActiveUIDocument { get; set; }
        public nint MainWindowHandle { get; set; }
        public event EventHandler<IdlingEventArgs> Idling;
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    // What Revit hands an application at start-up; its events are the running UIApplication's.
    public class UIControlledApplication(UIApplication application)
    {
        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new(application.Application);
        public event EventHandler<IdlingEventArgs> Idling { add => application.Idling += value; remove => application.Idling -= value; }
    }

    // Raise only queues the event; the host (a test) runs what is queued with RunPending.
    public sealed class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> queue = new();
        readonly IExternalEventHandler handler;
        bool disposed;
        ExternalEvent(IExternalEventHandler handler) => this.handler = handler;
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));
        public bool IsPending { get { lock (queue) return queue.Contains(this); } }
        public ExternalEventRequest Raise() { lock (queue) { if (disposed) return ExternalEventRequest.Denied; if (queue.Contains(this)) return ExternalEventRequest.Pending; queue.Add(this); return ExternalEventRequest.Accepted; } }
        public void Dispose() { lock (queue) { disposed = true; queue.Remove(this); } }
        public static int RunPending(UIApplication app)
        {
            ExternalEvent[] due; lock (queue) { due = queue.ToArray(); queue.Clear(); }
            foreach (var e in due) e.handler.Execute(app);
            return due.Length;
        }
    }
}
