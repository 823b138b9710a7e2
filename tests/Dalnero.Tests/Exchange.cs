using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalnero.Tests
{
    /// <summary>Tests that use the real exchange folder run one at a time.</summary>
    [CollectionDefinition("exchange folder")]
    public class ExchangeFolderCollection { }

    /// <summary>The pane's side of the exchange folder, and a small model opened in the stand-in host.</summary>
    static class Exchange
    {
        public static void Reset()
        {
            Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
            foreach (string file in new[] { IdlingScriptRunner.PendingFile, IdlingScriptRunner.ResultFile, IdlingScriptRunner.HeartbeatFile,
                         ModelContextGatherer.ScreenshotReq, ModelContextGatherer.ScreenshotFile, ModelContextGatherer.ScreenshotFile + ".error",
                         ModelContextGatherer.ContextFile })
                if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>Writes the pending file the way ChatPanel.StartRaise does.</summary>
        public static void Hand(string script, string nonce, string source = "codegen") =>
            File.WriteAllText(IdlingScriptRunner.PendingFile, script + "\n// __nonce__:" + nonce + "\n// __source__:" + source + "\n", Encoding.UTF8);

        public static JObject Result() => JObject.Parse(File.ReadAllText(IdlingScriptRunner.ResultFile));
        public static JObject Heartbeat() => JObject.Parse(File.ReadAllText(IdlingScriptRunner.HeartbeatFile));

        /// <summary>Levels 1 (0 ft) and 2 (10 ft), a wall of each length on level 1, and its floor plan as the active view.</summary>
        public static Document Model(string title, params double[] wallLengths)
        {
            var doc = new Document(title);
            using (var tx = new Transaction(doc, "model"))
            {
                tx.Start();
                Level level = Level.Create(doc, 0);
                Level.Create(doc, 10);
                for (int i = 0; i < wallLengths.Length; i++)
                    Wall.Create(doc, Line.CreateBound(new XYZ(0, i * 5, 0), new XYZ(wallLengths[i], i * 5, 0)), level.Id, false);
                doc.ActiveView = ViewPlan.Create(doc, ElementId.InvalidElementId, level.Id);
                tx.Commit();
            }
            return doc;
        }

        public static UIControlledApplication Open(Document doc)
        {
            var host = new UIControlledApplication();
            host.OpenDocument(doc);
            return host;
        }

        /// <summary>Hands the script over and lets the host run its runner once (external event).</summary>
        public static JObject Run(UIControlledApplication host, string script, string nonce, string source = "codegen")
        {
            IdlingScriptRunner.Attach(host);
            try
            {
                Hand(script, nonce, source);
                IdlingScriptRunner.RunEvent.Raise();
                host.Pump();
                return Result();
            }
            finally { IdlingScriptRunner.Detach(); }
        }
    }
}
