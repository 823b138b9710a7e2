using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Dalnero {
    /// <summary>
    /// The add-in's start, named by Dalnero.addin: Revit calls OnStartup once when it loads.
    /// It starts the script runner (RunEvent and the Idling hook), registers the chat pane, and
    /// runs the morning briefing when a document opens.
    /// </summary>
    public class App : IExternalApplication {
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("6f1d7a2e-3b5c-4d8e-9a41-0c2b7e5f9d13"));
        ChatPanel panel;

        public Result OnStartup(UIControlledApplication application) {
            IdlingScriptRunner.Attach(application);
            panel = new ChatPanel();
            application.RegisterDockablePane(PaneId, "Dalnero", panel);
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) {
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            IdlingScriptRunner.Detach();
            return Result.Succeeded;
        }

        void OnDocumentOpened(object sender, DocumentOpenedEventArgs e) {
            if (DalneroConfig.MorningBriefing) panel.StartMorningBriefing(e.Document.Title);
        }
    }
}
