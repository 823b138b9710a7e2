// Stand-in for Revit's RevitAPIUI.dll (Autodesk.Revit.UI), which is not on any package registry.
// Revit is a host program and is not rebuilt here: this holds only the members that Dalnero, its
// example host and its tests call. Raise() queues an external event and the stand-in application
// runs what is queued when its host pumps it. See the README.
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkElement = System.Windows.FrameworkElement;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded }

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

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        internal static readonly List<ExternalEvent> Queue = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;
        bool disposed;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (Queue)
            {
                if (disposed) return ExternalEventRequest.Denied;
                if (Queue.Contains(this)) return ExternalEventRequest.Pending;
                Queue.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Queue) { disposed = true; Queue.Remove(this); }
        }

        internal void Run(UIApplication app) => handler.Execute(app);
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; internal set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection();
        }

        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => throw new InvalidOperationException("Setting active view is temporarily disabled."); }
        public Selection.Selection Selection { get; }

        /// <summary>The view becomes active once the calling handler returns, as in Revit.</summary>
        public void RequestViewChange(View view) => Document.ActiveView = view;
    }

    public struct DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public enum DockPosition { Right }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Right;
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>What Revit hands an add-in at start. The members after the events are the host's part.</summary>
    public class UIControlledApplication
    {
        readonly UIApplication uiApplication;
        readonly Dictionary<Guid, (string Title, IDockablePaneProvider Provider)> panes = new Dictionary<Guid, (string, IDockablePaneProvider)>();

        public UIControlledApplication()
        {
            uiApplication = new UIApplication(new Application());
            ControlledApplication = new ControlledApplication();
        }

        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs> Idling;

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (panes.ContainsKey(id.Guid)) throw new ArgumentException("A dockable pane with this id is already registered.");
            panes[id.Guid] = (title, provider);
        }

        /// <summary>The host's part: the panes registered so far, by title.</summary>
        public IReadOnlyList<(string Title, IDockablePaneProvider Provider)> RegisteredPanes => panes.Values.ToList();

        public UIApplication UIApplication => uiApplication;

        /// <summary>The host's part: opens a document and raises DocumentOpened.</summary>
        public UIDocument OpenDocument(Document document)
        {
            uiApplication.ActiveUIDocument = new UIDocument(document);
            ControlledApplication.RaiseDocumentOpened(document);
            return uiApplication.ActiveUIDocument;
        }

        /// <summary>The host's part: one idle pass, then every external event raised so far.</summary>
        public void Pump()
        {
            Idling?.Invoke(uiApplication, new IdlingEventArgs());
            List<ExternalEvent> raised;
            lock (ExternalEvent.Queue)
            {
                raised = ExternalEvent.Queue.ToList();
                ExternalEvent.Queue.Clear();
            }
            foreach (ExternalEvent e in raised) e.Run(uiApplication);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        public void SetRaiseWithoutDelay() { }
    }
}
