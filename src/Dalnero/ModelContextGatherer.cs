/*
 * Takes a point-in-time snapshot of the active Revit document and writes it as indented JSON to
 * context.json in the exchange folder. ReadContextString reads that file back and
 * FormatContextForClaude turns it into a plain-text block, so it only has something to report
 * after GatherAndWrite has succeeded at least once. ExportScreenshot separately renders the
 * current view to a PNG and, in its finally block, tries to delete the screenshot_request file on
 * every path. All three public methods swallow exceptions rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Dalnero {
    /// <summary>
    /// Ambient BIM state gathering — so the sidebar agent is *aware* of the model.
    /// 
    /// Two channels:
    ///   a) context.json — carries metadata such as level and phase names,
    ///      selected element details, element counts and warning counts.
    ///   b) screenshot.png — exported when a screenshot_request is present.
    /// 
    /// Both are point-in-time snapshots.
    /// </summary>
    public static class ModelContextGatherer {
        /// <summary>
        /// These paths are fixed when the type initializes, from IdlingScriptRunner.ExchangeFolder.
        /// </summary>
        public static readonly string ContextFile = Path.Combine(IdlingScriptRunner.ExchangeFolder, "context.json");
        public static readonly string ScreenshotReq = Path.Combine(IdlingScriptRunner.ExchangeFolder, "screenshot_request");
        public static readonly string ScreenshotFile = Path.Combine(IdlingScriptRunner.ExchangeFolder, "screenshot.png");
        /// <summary>
        /// Gather the active document's state and write it to context.json.
        /// Does nothing if there is no active document; errors are swallowed.
        /// </summary>
        public static void GatherAndWrite(UIApplication uiApp) {
        // The file is written only as the last step, so any Revit API or IO error before it leaves
        // the previous context.json unchanged.
        try {
            UIDocument uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;
            Document doc = uidoc.Document;
            if (doc == null) return;
            // Only local hour and minute are kept, e.g. "14:05", with no date.
            ModelContext ctx = new ModelContext {
                GeneratedAt = DateTime.Now.ToString("HH:mm")
            };

            // Levels are sorted by ascending elevation, so names read bottom-up; phases keep the
            // collector's order.
            ctx.Project = new ProjectInfo {
                Title = doc.Title ?? "(untitled)",
                Path = doc.PathName ?? "(not saved)",
                Levels = new FilteredElementCollector(doc)
        .OfClass(typeof(Level))
        .Cast<Level>()
        .OrderBy(l => l.Elevation)
        .Select(l => l.Name)
        .ToList(),
                Phases = new FilteredElementCollector(doc)
        .OfClass(typeof(Phase))
        .Select(p => p.Name)
        .ToList()
            };

            View activeView = uidoc.ActiveView;
            if (activeView != null) {
                ctx.ActiveView = new ViewInfo {
                    Name = activeView.Name,
                    Type = activeView.ViewType.ToString(),
                    Scale = activeView.Scale
                };
            }

            // SelectionCount keeps the full count while at most the first 20 ids are described,
            // e.g. 35 selected gives a count of 35 and up to 20 entries; ids whose element no
            // longer resolves are dropped, so the list can be shorter still.
            var selection = uidoc.Selection.GetElementIds();
            ctx.SelectionCount = selection.Count;
            ctx.Selection = selection.Take(20).Select(id => GetElementInfo(doc, id))
        .Where(info => info != null).ToList();

            // Counts only instances (not types) that have a category, keeps the 15 largest
            // categories, and GroupBy guarantees unique keys for ToDictionary.
            ctx.ElementCounts = new FilteredElementCollector(doc)
        .WhereElementIsNotElementType()
        .Where(e => e.Category != null)
        .GroupBy(e => e.Category.Name)
        .Select(g => new { Name = g.Key, Count = g.Count() })
        .OrderByDescending(c => c.Count)
        .Take(15)
        .ToDictionary(x => x.Name, x => x.Count);

            ctx.WarningCount = doc.GetWarnings().Count;

            string json = JsonConvert.SerializeObject(ctx, Formatting.Indented);
            // Creating the folder just before writing keeps a missing exchange folder from failing
            // the write.
            Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
            File.WriteAllText(ContextFile, json, System.Text.Encoding.UTF8);
        } catch {
            // best-effort
        }
        }

        /// <summary>
        /// Export a 1280px screenshot of the current view to screenshot.png.
        /// On failure a screenshot.png.error flag file is written. The request
        /// file is always consumed afterwards.
        /// </summary>
        public static void ExportScreenshot(UIApplication uiApp) {
        try {
            try {
                UIDocument uidoc = uiApp.ActiveUIDocument;
                // Returning early here still runs the outer finally, so the request is consumed
                // without writing screenshot.png or an .error flag.
                if (uidoc == null) return;
                Document doc = uidoc.Document;
                if (doc == null) return;

                // Delete any old screenshot first.
                if (File.Exists(ScreenshotFile)) File.Delete(ScreenshotFile);

                // Export from the current view state.
                ImageExportOptions opts = new ImageExportOptions {
                    ExportRange = ExportRange.VisibleRegionOfCurrentView,
                    FilePath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "screenshot"),
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1280 // px width
                };

                // Any exception from the export is caught below and turned into a
                // screenshot.png.error flag file instead.
                doc.ExportImage(opts);
            } catch {
                // Export failure writes a flag the agent can check.
                try { File.WriteAllText(ScreenshotFile + ".error", "Export failed"); } catch { }
            }
        } finally {
            // Consume the request.
            try {
                // Being in the finally block, this runs after success, failure or early return;
                // delete errors are ignored.
                if (File.Exists(ScreenshotReq)) File.Delete(ScreenshotReq);
            } catch { /* ignore cleanup errors */ }
        }
        }

        /// <summary>
        /// Read the context file back as formatted text. Returns "" on any failure.
        /// </summary>
        public static string ReadContextString() {
        // A missing file, unparsable JSON, or JSON that deserializes to null all produce the same
        // empty string.
        try {
            if (!File.Exists(ContextFile)) return "";
            string json = File.ReadAllText(ContextFile, System.Text.Encoding.UTF8);
            ModelContext ctx = JsonConvert.DeserializeObject<ModelContext>(json);
            if (ctx == null) return "";

            return FormatContextForClaude(ctx);
        } catch { return ""; }
        }

        /// <summary>
        /// Starts with a blank line and a header, then skips any section whose data is null or
        /// empty, except selection and warnings, which are always printed; a view at scale 100
        /// prints as "1:100".
        /// </summary>
        private static string FormatContextForClaude(ModelContext ctx) {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("\n[CURRENT REVIT MODEL STATE]");
        if (!string.IsNullOrEmpty(ctx.GeneratedAt))
            sb.AppendLine($"snapshot_time: {ctx.GeneratedAt}");
        if (ctx.Project != null) {
            sb.AppendLine($"Project: {ctx.Project.Title}");
            if (ctx.Project.Levels?.Count > 0)
                sb.AppendLine($"Levels: {string.Join(", ", ctx.Project.Levels)}");
            if (ctx.Project.Phases?.Count > 0)
                sb.AppendLine($"Phases: {string.Join(", ", ctx.Project.Phases)}");
        }
        if (ctx.ActiveView != null)
            sb.AppendLine($"Active view: \"{ctx.ActiveView.Name}\" ({ctx.ActiveView.Type}, 1:{ctx.ActiveView.Scale})");
        if (ctx.SelectionCount > 0) {
            sb.AppendLine($"Selected: {ctx.SelectionCount} element(s)");
            // Selection can be null after deserialization even when SelectionCount is positive, so
            // an empty list stands in.
            foreach (var info in ctx.Selection ?? new List<ElementInfo>()) {
                sb.AppendLine($"  - [{info.Category}] \"{info.TypeName}\" (id:{info.Id})");
                // Only the first 6 of the up to 8 stored parameters are printed per element.
                foreach (var kv in (info.Parameters ?? new Dictionary<string, string>()).Take(6))
                    sb.AppendLine($"      {kv.Key} = {kv.Value}");
            }
        } else {
            sb.AppendLine("Selected: nothing");
        }
        if (ctx.ElementCounts?.Count > 0) {
            sb.AppendLine("Element counts:");
            foreach (var kv in ctx.ElementCounts)
                sb.AppendLine($"  {kv.Key}: {kv.Value}");
        }
        sb.AppendLine($"Model warnings: {ctx.WarningCount}");
        return sb.ToString();
        }

        /// <summary>
        /// Returns null when the id no longer resolves to an element. Takes parameters in
        /// enumeration order, keeping those with a value, a definition name and non-blank text,
        /// preferring AsValueString's unit-formatted text over AsString.
        /// </summary>
        private static ElementInfo GetElementInfo(Document doc, ElementId id) {
        Element el = doc.GetElement(id);
        if (el == null) return null;
        ElementInfo info = new ElementInfo {
            Id = id.Value,
            Category = el.Category?.Name ?? "(none)",
            TypeName = el.Name ?? "(unknown)",
            Parameters = new Dictionary<string, string>()
        };
        int count = 0;
        foreach (Parameter p in el.Parameters) {
            // The limit counts stored entries, but a repeated definition name overwrites its
            // earlier entry and still increments count, so fewer than 8 entries can remain.
            if (count >= 8) break;
            if (!p.HasValue || string.IsNullOrEmpty(p.Definition?.Name)) continue;
            string v = p.AsValueString() ?? p.AsString() ?? "";
            if (string.IsNullOrWhiteSpace(v)) continue;
            info.Parameters[p.Definition.Name] = v;
            count++;
        }
        return info;
        }
    }
}
