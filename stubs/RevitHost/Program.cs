// Example host: does what Revit does for the add-in, on the Revit stand-in in stubs/. It calls
// App.OnStartup, opens a small stand-in document, shows the registered pane in a window and pumps
// Idling and the external event. It is not Revit: there is no model view, only the pane.
using System;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new System.Windows.Application();
            var revit = new UIControlledApplication();
            var addIn = new Dalnero.App();
            addIn.OnStartup(revit);

            var doc = new Document("Sample House", @"C:\Projects\Sample House.rvt");
            using (var tx = new Transaction(doc, "Sample model"))
            {
                tx.Start();
                Level ground = Level.Create(doc, 0);
                Level.Create(doc, 10);
                var corners = new[] { new XYZ(0, 0, 0), new XYZ(40, 0, 0), new XYZ(40, 30, 0), new XYZ(0, 30, 0) };
                for (int i = 0; i < corners.Length; i++)
                    Wall.Create(doc, Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]), ground.Id, false);
                doc.Create.NewRoom(ground, new UV(20, 15));
                doc.ActiveView = ViewPlan.Create(doc, ElementId.InvalidElementId, ground.Id);
                tx.Commit();
            }
            revit.OpenDocument(doc);

            var (title, provider) = revit.RegisteredPanes[0];
            var pane = new DockablePaneProviderData();
            provider.SetupDockablePane(pane);
            var window = new Window { Title = title, Content = pane.FrameworkElement, Width = 420, Height = 760 };

            // Revit raises Idling while it waits for the user and runs raised external events.
            var pump = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            pump.Tick += (sender, e) => revit.Pump();
            pump.Start();
            window.Closed += (sender, e) => addIn.OnShutdown(revit);
            application.Run(window);
        }
    }
}
