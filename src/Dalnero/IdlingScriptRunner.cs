using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalnero {
    /// <summary>
    /// Runs the C# that the pane hands over in the exchange folder, inside Revit's API context.
    ///
    /// Two paths reach it: Revit's Idling event, and RunEvent (the ExternalEvent the pane raises).
    /// Each pass writes the heartbeat, serves a screenshot request, runs the pending script once
    /// and refreshes context.json. The pending file is the script text followed by the
    /// "// __nonce__:" and "// __source__:" lines that ChatPanel.StartRaise appends; the result
    /// file carries the nonce back so the pane can match it to the request it is waiting for.
    /// </summary>
    public class IdlingScriptRunner : IExternalEventHandler {
        public static readonly string ExchangeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnero");
        public static readonly string PendingFile = Path.Combine(ExchangeFolder, "pending.cs");
        public static readonly string ResultFile = Path.Combine(ExchangeFolder, "result.json");
        public static readonly string HeartbeatFile = Path.Combine(ExchangeFolder, "heartbeat.json");

        public static ExternalEvent RunEvent { get; private set; }

        static IdlingScriptRunner instance;
        static UIControlledApplication host;
        DateTime lastPass = DateTime.MinValue;
        DateTime lastContext = DateTime.MinValue;

        /// <summary>
        /// Called from App.OnStartup: creates the runner and its external event, and hooks
        /// Idling unless DalneroConfig.DisableIdling.
        /// </summary>
        public static void Attach(UIControlledApplication application) {
            host = application;
            instance = new IdlingScriptRunner();
            RunEvent = ExternalEvent.Create(instance);
            if (!DalneroConfig.DisableIdling) application.Idling += instance.OnIdling;
        }

        public static void Detach() {
            if (host != null && instance != null) host.Idling -= instance.OnIdling;
            RunEvent?.Dispose();
            RunEvent = null;
        }

        /// <summary>
        /// Called from a click, outside Revit's API context, where Revit refuses both
        /// ExternalEvent.Create and hooking Idling; the event and the hook made at startup stay as
        /// they are. Raises RunEvent, so the runner's next pass writes a fresh heartbeat. Returns a
        /// short text for the routing log.
        /// </summary>
        public static string Reconnect() {
            if (RunEvent == null) return "not-started";
            return "event-raised:" + RunEvent.Raise();
        }

        public string GetName() => "Dalnero script runner";

        public void Execute(UIApplication app) => Pass(app, "event", true);

        void OnIdling(object sender, IdlingEventArgs e) {
            // Idling keeps firing while Revit is idle, so the heartbeat stays fresh; the pass
            // itself is throttled to twice a second.
            e.SetRaiseWithoutDelay();
            Pass(sender as UIApplication, "idling", false);
        }

        /// <summary>One pass of the runner: heartbeat, screenshot, pending script, context.</summary>
        void Pass(UIApplication app, string via, bool force) {
            if (app == null) return;
            if (!force && (DateTime.UtcNow - lastPass).TotalMilliseconds < 500) return;
            lastPass = DateTime.UtcNow;
            try {
                Directory.CreateDirectory(ExchangeFolder);
                WriteHeartbeat(via, "idle");
                if (File.Exists(ModelContextGatherer.ScreenshotReq)) ModelContextGatherer.ExportScreenshot(app);
                bool ran = false;
                if (File.Exists(PendingFile)) {
                    WriteHeartbeat(via, "running");
                    RunPending(app);
                    ran = true;
                    WriteHeartbeat(via, "done");
                }
                if (ran || (DateTime.UtcNow - lastContext).TotalSeconds >= 5) {
                    lastContext = DateTime.UtcNow;
                    ModelContextGatherer.GatherAndWrite(app);
                }
            } catch (Exception ex) {
                try { WriteHeartbeat(via, "error: " + ex.Message); } catch { }
            }
        }

        static void WriteHeartbeat(string via, string state) {
            var beat = new JObject {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["state"] = state,
                ["via"] = via
            };
            File.WriteAllText(HeartbeatFile, beat.ToString(Formatting.None), Encoding.UTF8);
        }

        void RunPending(UIApplication app) {
            string text;
            DateTime written;
            try {
                written = File.GetLastWriteTimeUtc(PendingFile);
                text = File.ReadAllText(PendingFile, Encoding.UTF8);
                // Taken before it runs, so a script that crashes Revit's pass is not run again.
                File.Delete(PendingFile);
            } catch (IOException) {
                // The pane is still writing it; the next pass takes it.
                return;
            }
            var result = new JObject {
                ["nonce"] = Regex.Match(text, @"^// __nonce__:(\S+)", RegexOptions.Multiline).Groups[1].Value,
                ["source"] = Regex.Match(text, @"^// __source__:(\S+)", RegexOptions.Multiline).Groups[1].Value
            };
            // DalneroConfig.RunTimeoutSec caps a run from hand-off to result: by then the pane
            // has stopped waiting, so a script that Revit could not take in time is not started
            // late behind the user's back.
            if ((DateTime.UtcNow - written).TotalSeconds > DalneroConfig.RunTimeoutSec) {
                Fail(result, "timeout", "The script waited more than " + DalneroConfig.RunTimeoutSec + "s for Revit and was not run.");
            } else {
                Run(app, text, result);
            }
            result["finishedUtc"] = DateTime.UtcNow.ToString("o");
            File.WriteAllText(ResultFile, result.ToString(Formatting.Indented), Encoding.UTF8);
        }

        static void Run(UIApplication app, string script, JObject result) {
            var output = new StringBuilder();
            MethodInfo entry;
            AssemblyLoadContext context = new AssemblyLoadContext("dalnero-script", true);
            try {
                string compileErrors = Compile(script, context, out entry);
                if (compileErrors != null) {
                    Fail(result, "compile", compileErrors);
                    return;
                }
                JObject reported;
                try {
                    object value = entry.Invoke(null, new object[] { app, output });
                    reported = value == null ? new JObject() : JObject.FromObject(value);
                } catch (TargetInvocationException ex) {
                    Exception inner = ex.InnerException ?? ex;
                    result["output"] = output.ToString();
                    Fail(result, "runtime", inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace);
                    return;
                } catch (Exception ex) when (ex is JsonException || ex is ArgumentException) {
                    // __result__ is not an object of plain values (a number, or Revit elements).
                    result["output"] = output.ToString();
                    Fail(result, "runtime", "__result__ could not be read: " + ex.Message);
                    return;
                }
                result["success"] = reported["success"]?.Type == JTokenType.Boolean ? (bool)reported["success"] : true;
                result["message"] = reported["message"]?.ToString() ?? "";
                result["count"] = reported["count"];
                result["details"] = reported["details"] as JArray ?? new JArray();
                result["output"] = output.ToString();
            } finally {
                context.Unload();
            }
        }

        static void Fail(JObject result, string kind, string error) {
            result["success"] = false;
            result["errorKind"] = kind;
            result["error"] = error;
        }

        const string Header =
            "using System;\nusing System.Collections.Generic;\nusing System.IO;\nusing System.Linq;\nusing System.Text;\n" +
            "using Autodesk.Revit.DB;\nusing Autodesk.Revit.DB.Architecture;\nusing Autodesk.Revit.DB.Structure;\n" +
            "using Autodesk.Revit.UI;\nusing Autodesk.Revit.UI.Selection;\n" +
            "public static class __Script {\n" +
            "public static object Run(UIApplication uiApp, StringBuilder output) {\n" +
            "UIDocument uidoc = uiApp.ActiveUIDocument;\n" +
            "Document __revit_doc__ = uidoc?.Document;\n" +
            "Document doc = __revit_doc__;\n" +
            "Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;\n" +
            "object __result__ = null;\n" +
            "#line 1\n";

        /// <summary>
        /// Compiles the statements into __Script.Run. Returns the compiler's errors, one
        /// "(line,col): error CSnnnn: text" per line, or null when it compiled.
        /// </summary>
        static string Compile(string script, AssemblyLoadContext context, out MethodInfo entry) {
            entry = null;
            SyntaxTree tree = CSharpSyntaxTree.ParseText(Header + script + "\n#line hidden\nreturn __result__;\n}\n}\n",
                new CSharpParseOptions(LanguageVersion.Latest));
            CSharpCompilation compilation = CSharpCompilation.Create("DalneroScript_" + Guid.NewGuid().ToString("N"),
                new[] { tree }, References.Value, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            var emitted = compilation.Emit(image);
            if (!emitted.Success) {
                return string.Join("\n", emitted.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d => d.ToString()));
            }
            image.Position = 0;
            entry = context.LoadFromStream(image).GetType("__Script").GetMethod("Run");
            return null;
        }

        /// <summary>
        /// The framework's assemblies plus Revit's, each once by file name.
        /// </summary>
        static readonly Lazy<List<MetadataReference>> References = new Lazy<List<MetadataReference>>(() => {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string platform = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
            foreach (string path in platform.Split(Path.PathSeparator).Where(p => p.Length > 0))
                paths[Path.GetFileName(path)] = path;
            foreach (Assembly assembly in new[] { typeof(Document).Assembly, typeof(UIApplication).Assembly })
                paths[Path.GetFileName(assembly.Location)] = assembly.Location;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (!assembly.IsDynamic && assembly.Location.Length > 0 && !paths.ContainsKey(Path.GetFileName(assembly.Location)))
                    paths[Path.GetFileName(assembly.Location)] = assembly.Location;
            return paths.Values.Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
        });
    }
}
