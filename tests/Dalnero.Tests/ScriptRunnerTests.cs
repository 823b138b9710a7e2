using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalnero.Tests
{
    [Collection("exchange folder")]
    public class ScriptRunnerTests
    {
        const string MeasureWalls =
            "var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();\n" +
            "double feet = walls.Sum(w => ((LocationCurve)w.Location).Curve.Length);\n" +
            "output.AppendLine(\"measured \" + doc.Title);\n" +
            "__result__ = new { success = true, message = feet.ToString(\"0.##\", System.Globalization.CultureInfo.InvariantCulture) + \" ft\",\n" +
            "    count = walls.Count, details = walls.Select(w => w.Id.ToString()).ToList() };";

        // Job: the pane hands a script over and gets back, under its nonce, what the script computed
        // from the open model, whichever way Revit reaches the runner (Idling or the external event).
        [Theory]
        [InlineData("idling", 10.0)]
        [InlineData("event", 12.5, 4.0, 20.0)]
        public void PendingScriptRunsOnTheModelAndReportsUnderItsNonce(string via, params double[] wallLengths)
        {
            Exchange.Reset();
            Document doc = Exchange.Model("Job " + via, wallLengths);
            UIControlledApplication host = Exchange.Open(doc);
            IdlingScriptRunner.Attach(host);
            try
            {
                if (via == "event")
                {
                    // One idle pass first: the next Idling pass is then throttled, so the event runs the script.
                    host.Pump();
                    Exchange.Hand(MeasureWalls, "n-" + via);
                    Assert.Equal(ExternalEventRequest.Accepted, IdlingScriptRunner.RunEvent.Raise());
                }
                else Exchange.Hand(MeasureWalls, "n-" + via);
                host.Pump();
            }
            finally { IdlingScriptRunner.Detach(); }

            Assert.False(File.Exists(IdlingScriptRunner.PendingFile));
            JObject result = Exchange.Result();
            Assert.Equal("n-" + via, (string)result["nonce"]);
            Assert.Equal("codegen", (string)result["source"]);
            Assert.True((bool)result["success"]);
            Assert.Equal(wallLengths.Sum().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ft", (string)result["message"]);
            Assert.Equal(wallLengths.Length, (int)result["count"]);
            var wallIds = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Select(w => w.Id.ToString());
            Assert.Equal(wallIds, result["details"].Select(d => (string)d));
            Assert.Equal("measured Job " + via + Environment.NewLine, (string)result["output"]);
            Assert.Null(result["errorKind"]);

            JObject beat = Exchange.Heartbeat();
            Assert.Equal("done", (string)beat["state"]);
            Assert.Equal(via, (string)beat["via"]);
            Assert.InRange(DateTime.UtcNow - DateTime.Parse((string)beat["time"]).ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        // Job: Reconnect, pressed outside Revit's API context, raises the runner's event, so the
        // host's next pump writes a fresh heartbeat through it while no idle pass is due.
        [Fact]
        public void ReconnectRaisesTheEventPass()
        {
            Exchange.Reset();
            UIControlledApplication host = Exchange.Open(Exchange.Model("Reconnect", 10));
            IdlingScriptRunner.Attach(host);
            try
            {
                host.Pump();
                Assert.Equal("idling", (string)Exchange.Heartbeat()["via"]);
                Assert.StartsWith("event-raised", IdlingScriptRunner.Reconnect());
                host.Pump();
                Assert.Equal("event", (string)Exchange.Heartbeat()["via"]);
            }
            finally { IdlingScriptRunner.Detach(); }
        }

        // A script's own verdict is passed on; a script that reports nothing counts as a success.
        [Theory]
        [InlineData("__result__ = new { success = false, message = \"No doors in this model.\" };", false, "No doors in this model.")]
        [InlineData("int unused = 1;", true, "")]
        public void ScriptVerdictIsPassedOn(string script, bool success, string message)
        {
            Exchange.Reset();
            JObject result = Exchange.Run(Exchange.Open(Exchange.Model("Verdict", 10)), script, "verdict");
            Assert.Equal(success, (bool)result["success"]);
            Assert.Equal(message, (string)result["message"]);
            Assert.Empty((JArray)result["details"]);
            Assert.Null(result["errorKind"]);
        }

        // A script that cannot compile, throws, sets a __result__ that is no object, or waited past
        // RunTimeoutSec gives a failure of its kind with the reason (compiler text with script line
        // numbers, exception, timeout) and what it printed before it failed; the heartbeat still
        // reports the pass as done.
        [Theory]
        [InlineData("int a = 1;\nint b = missingName + a;", 0, "compile", "(2,9): error CS0103: The name 'missingName' does not exist", null)]
        [InlineData("output.AppendLine(\"started\");\nthrow new InvalidOperationException(\"no active view\");", 0, "runtime", "InvalidOperationException: no active view", "started")]
        [InlineData("output.AppendLine(\"started\");", 10, "timeout", "was not run", null)]
        [InlineData("output.AppendLine(\"started\");\n__result__ = 42;", 0, "runtime", "__result__ could not be read", "started")]
        public void FailedRunIsReportedByKind(string script, int minutesWaiting, string kind, string error, string printed)
        {
            Exchange.Reset();
            UIControlledApplication host = Exchange.Open(Exchange.Model("Failures", 10));
            IdlingScriptRunner.Attach(host);
            try
            {
                Exchange.Hand(script, "fail-" + kind);
                File.SetLastWriteTimeUtc(IdlingScriptRunner.PendingFile, DateTime.UtcNow.AddMinutes(-minutesWaiting));
                host.Pump();
            }
            finally { IdlingScriptRunner.Detach(); }

            JObject result = Exchange.Result();
            Assert.Equal("fail-" + kind, (string)result["nonce"]);
            Assert.False((bool)result["success"]);
            Assert.Equal(kind, (string)result["errorKind"]);
            Assert.Contains(error, (string)result["error"]);
            Assert.Equal(printed, ((string)result["output"])?.TrimEnd());
            Assert.Equal("done", (string)Exchange.Heartbeat()["state"]);
        }

        // Job: the pane's view of the model (context.json read back as text) lists the levels by
        // elevation, the active view and the selection, or says plainly that nothing is selected.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ContextShowsLevelsViewAndSelection(bool selectWall)
        {
            Exchange.Reset();
            Document doc = Exchange.Model("Context", 10);
            using (var tx = new Transaction(doc, "basement")) { tx.Start(); Level.Create(doc, -12); tx.Commit(); }
            UIControlledApplication host = Exchange.Open(doc);
            Element wall = new FilteredElementCollector(doc).OfClass(typeof(Wall)).FirstElement();
            if (selectWall) host.UIApplication.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id });

            ModelContextGatherer.GatherAndWrite(host.UIApplication);
            string context = ModelContextGatherer.ReadContextString();

            Assert.Contains("Project: Context", context);
            Assert.Contains("Levels: Level 3, Level 1, Level 2", context);
            Assert.Contains("Active view: \"Level 1\" (FloorPlan, 1:96)", context);
            Assert.Contains("  Walls: 1", context);
            if (selectWall)
            {
                Assert.Contains("Selected: 1 element(s)", context);
                Assert.Contains("  - [Walls] \"Generic - 8\"\" (id:" + wall.Id + ")", context);
                Assert.Contains("      Length = 10", context);
                Assert.DoesNotContain("Selected: nothing", context);
            }
            else Assert.Contains("Selected: nothing", context);
        }

        // Job: a screenshot request is served on the next pass: a PNG of the view, 1280 px wide,
        // and the request is consumed so it is not exported again.
        [Fact]
        public void ScreenshotRequestLeavesAPngAndNoRequest()
        {
            Exchange.Reset();
            UIControlledApplication host = Exchange.Open(Exchange.Model("Shot", 10));
            File.WriteAllText(ModelContextGatherer.ScreenshotReq, "");
            IdlingScriptRunner.Attach(host);
            try { host.Pump(); }
            finally { IdlingScriptRunner.Detach(); }

            Assert.False(File.Exists(ModelContextGatherer.ScreenshotReq));
            Assert.False(File.Exists(ModelContextGatherer.ScreenshotFile + ".error"));
            byte[] png = File.ReadAllBytes(ModelContextGatherer.ScreenshotFile);
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
            Assert.Equal(1280, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        }
    }
}
