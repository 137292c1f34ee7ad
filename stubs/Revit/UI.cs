// Stand-in for the Revit API (Autodesk.Revit.UI): the UI application and document with its
// selection and active view, external applications, and external events that the host's main
// loop runs.
using System.Collections.Concurrent;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public UIControlledApplication(Application application) : this(new ControlledApplication(application)) { }
        public ControlledApplication ControlledApplication { get; }

        /// <summary>Raises ApplicationInitialized, as Revit does once start-up has finished.</summary>
        internal void Initialized() => ControlledApplication.RaiseApplicationInitialized();
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; internal set; }

        /// <summary>Makes the document the active one in the UI (the host's "open project").</summary>
        internal UIDocument Activate(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            return ActiveUIDocument;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.activeView;
            set
            {
                if (value == null || value.IsTemplate || value.Document != Document) throw new Exceptions.ArgumentException("The view cannot be made active.");
                Document.activeView = value;
            }
        }
        /// <summary>
        /// In this stub the view changes at once, whereas Revit only posts the request and switches
        /// views after the current API call has returned.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
        /// <summary>
        /// Does nothing in this stub, whereas Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
        /// <summary>
        /// Both overloads do nothing in this stub, whereas Revit brings the given elements into
        /// view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
        public void ShowElements(ElementId elementId) { }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise queues the handler; the host runs queued handlers on its main thread (RunPending).</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly BlockingCollection<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler handler;
        private int pending;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public bool IsPending => Volatile.Read(ref pending) == 1;

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (Interlocked.Exchange(ref pending, 1) == 1) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;

        /// <summary>Runs raised events on the calling (main) thread until the wait ends with none raised.</summary>
        internal static int RunPending(UIApplication application, TimeSpan wait, CancellationToken cancel)
        {
            int ran = 0;
            try
            {
                while (Raised.TryTake(out var raised, ran == 0 ? (int)wait.TotalMilliseconds : 0, cancel))
                {
                    Interlocked.Exchange(ref raised.pending, 0);
                    if (raised.disposed) continue;
                    raised.handler.Execute(application);
                    ran++;
                }
            }
            catch (OperationCanceledException) { }
            return ran;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document document;
        private List<ElementId> ids = new();
        internal Selection(Document document) { this.document = document; }
        public ICollection<ElementId> GetElementIds() => ids.Where(id => document.GetElement(id) != null).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => document.GetElement(id) == null)) throw new Exceptions.ArgumentException("One or more ids are not elements of the document.");
            ids = elementIds.Distinct().ToList();
        }
    }
}
