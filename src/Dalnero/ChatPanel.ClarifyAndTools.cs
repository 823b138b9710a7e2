/*
 * Fills script parameters and runs vault scripts, asking the user for missing values one question
 * at a time, and also drives the panel's tool buttons. TryStartClarification sets the shared
 * pending state (PendingClarifyEntry, PendingRequestText, PendingParams, CollectedAnswers),
 * TryHandleClarifyReply consumes later replies against it, and ClearClarification resets it. The
 * PDF import, screenshot and capture buttons write to the exchange folder or start a process, then
 * hand off to DispatcherTimer poll contexts. Saved workflows live in one JSON file, and vault
 * entries are read from a vault file that is cached by its write time. The routing helpers pick
 * the entry file for interior elevation and sheet placement requests and hold back model-changing
 * entries gated "always".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Rewrites every matching literal declaration of the parameter in the code; an unknown
        /// type, a rejected value or no match returns the code unchanged. For example, Name
        /// "RoomName", Type " String ", value Closet "A" turns string RoomName = "Old"; into string
        /// RoomName = "Closet \"A\"";.
        /// </summary>
        private static string ApplyParamValue(string code, VaultParam param, string value) {
            string type = (param.Type ?? "").Trim().ToLowerInvariant();
            // The name is escaped so characters such as dots or brackets in it are matched
            // literally inside the pattern.
            string name = Regex.Escape(param.Name);
            switch (type) {
                case "string":
                    // Backslashes are doubled before quotes are escaped, because the other order
                    // would double the backslashes just added for the quotes.
                    string escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    // Each $ is doubled because Regex.Replace reads $ in a replacement as a group
                    // reference, so a value like "$1" would otherwise be swapped for matched text.
                    return Regex.Replace(code, "\\bstring\\s+" + name + "\\s*=\\s*\"[^\"]*\";", $"string {param.Name} = \"{escaped.Replace("$", "$$")}\";");
                case "int":
                    // Only an optional minus followed by digits is accepted, so "12.5" or "1,000"
                    // leaves the declaration untouched.
                    if (!Regex.IsMatch(value, "^-?\\d+$")) return code;
                    return Regex.Replace(code, "\\bint\\s+" + name + "\\s*=\\s*-?\\d+;", $"int {param.Name} = {value};");
                case "double":
                    // Accepts "3" or "-0.25" but not ".5" or exponent forms; the existing literal
                    // is found with the looser -?[\d.]+.
                    if (!Regex.IsMatch(value, "^-?\\d+(?:\\.\\d+)?$")) return code;
                    return Regex.Replace(code, "\\bdouble\\s+" + name + "\\s*=\\s*-?[\\d.]+;", $"double {param.Name} = {value};");
                default:
                    return code;
            }
        }

        /// <summary>
        /// The key is the parameter name with non-alphanumerics removed and lowercased, so "Room
        /// Name", "room_name" and "RoomName" all map to "roomname". The entry may be null, and its
        /// name only changes the room wording. Unknown keys ask using the description, or the name
        /// when the description is blank.
        /// </summary>
        private static string BuildClarifyQuestion(VaultEntry entry, VaultParam param) {
            bool isElevation = (entry?.Name ?? "").IndexOf("elevation", StringComparison.OrdinalIgnoreCase) >= 0;
            string key = Regex.Replace(param.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            switch (key) {
                case "sheetnumber":
                    return "What sheet number should I use? (e.g. A101)";
                case "roomname":
                    return isElevation ? "Which room did you want interior elevations for?" : "Which room did you mean?";
                case "viewname":
                    return "What should I name the view?";
                case "newname":
                    return "What should I rename it to?";
                case "levelname":
                    return "Which level did you mean?";
                case "templatename":
                    return "Which view template should I apply?";
                case "findtext":
                    return "What text should I find in the view names?";
                case "fieldname":
                    return "Which column should I add? (e.g. Fire Rating, Comments, Hardware Set)";
                case "namecontains":
                    return "Which elevation views should I delete? Tell me the room or view name (e.g. closet 1).";
                case "arcsizeinches":
                    return "What size should the cloud arcs be? Try 1/8\", 3/16\", or 1/4\".";
                default:
                    string label = string.IsNullOrWhiteSpace(param.Description) ? param.Name : param.Description;
                    return "I need one more detail to run this: " + label + "?";
            }
        }

        /// <summary>
        /// Returns true when the reply was used by the pending clarification, and false when the
        /// caller should route it as a new request. It does nothing unless an entry and at least
        /// one parameter are pending.
        /// </summary>
        private bool TryHandleClarifyReply(string reply) {
            if (PendingClarifyEntry == null || PendingParams.Count == 0) return false;

            // Trailing periods and exclamation marks are dropped so "Cancel." or "stop!" match,
            // but the whole reply must equal a cancel word, so "no thanks" is treated as an
            // answer.
            string normalized = reply.Trim().ToLowerInvariant().TrimEnd('.', '!');
            string[] cancelWords = { "no", "n", "nope", "cancel", "stop", "abort", "never mind", "nevermind", "forget it", "don't", "dont" };
            if (cancelWords.Contains(normalized)) {
                ClearClarification();
                AddMessage("assistant", "Okay: cancelled. Nothing was changed.");
                ReportStoppedSteps(false);
                return true;
            }
            // A reply that contains another entry's intent phrase is taken as a new request: the
            // clarification is dropped and false lets normal routing handle it.
            if (MatchesAnyIntent(normalized, PendingClarifyEntry)) {
                ClearClarification();
                ReportStoppedSteps(false);
                return false;
            }

            // Each reply answers only the first pending parameter; the rest are asked in order.
            VaultParam param = PendingParams[0];
            // When extraction fails or yields blank, the whole reply, passed through
            // NormalizeQuotedText, becomes the value.
            if (!TryExtractParameterValue(PendingClarifyEntry, param, reply, out string value) || string.IsNullOrWhiteSpace(value))
                value = NormalizeQuotedText(reply);
            // PrimaryAlt parameters are upper-cased, so "a101" is stored as "A101".
            if (ParseParamKind(param.Name) == ParamKind.PrimaryAlt) value = value.ToUpperInvariant();

            // A blank value re-asks the same question and keeps the pending state.
            if (string.IsNullOrWhiteSpace(value)) {
                AddMessage("assistant", BuildClarifyQuestion(FindScript(PendingClarifyEntry), param));
                return true;
            }

            // Answers are keyed by parameter name, so a repeated name overwrites the earlier
            // value.
            CollectedAnswers[param.Name] = value;
            PendingParams.RemoveAt(0);
            if (PendingParams.Count > 0) {
                AddMessage("assistant", BuildClarifyQuestion(FindScript(PendingClarifyEntry), PendingParams[0]));
                return true;
            }

            // The state is copied before ClearClarification because clearing empties
            // CollectedAnswers in place, which would otherwise empty the answers passed to
            // RunScript.
            string entryFile = PendingClarifyEntry;
            string request = PendingRequestText;
            var answers = new Dictionary<string, string>(CollectedAnswers);
            ClearClarification();
            LogRoutingEvent(reply, 100, entryFile, "CLARIFY-REPLY");
            AddMessage("assistant", "Got it: running that now.");
            RunScript(entryFile, request, answers);
            return true;
        }

        /// <summary>
        /// Starts a one-question clarification only when a vault script is current,
        /// AwaitingClarification is set, and the text asks "Which one/column/field/date …?". Only
        /// the first parameter passing IsRequiredStringParam is queued, and any exception leaves
        /// the method silently.
        /// </summary>
        private void TryStartClarification(string reply) {
            try {
                if (currentVaultScript == null || !AwaitingClarification) return;
                if (!Regex.IsMatch(reply ?? "", "Which (?:one|column|field|date)[^?]*\\?", RegexOptions.IgnoreCase)) return;

                VaultEntry entry = FindScript(currentVaultScript);
                VaultParam param = entry?.Parameters?.FirstOrDefault(PredicateCache.IsRequiredStringParam);
                if (param == null) return;

                PendingClarifyEntry = currentVaultScript;
                PendingRequestText = LastUserRequest ?? "";
                PendingParams = new List<VaultParam> { param };
                CollectedAnswers.Clear();
            } catch {
            }
        }

        /// <summary>
        /// Scans entries whose status is empty, DONE or READY and skips the current file, with
        /// paths compared case-insensitively after normalizing. Phrases under 8 characters are
        /// ignored. The text is expected to be lowercase already, since only the phrase is
        /// lowercased: phrase "Create Sheet" matches "please create sheet a101". Any error counts
        /// as no match.
        /// </summary>
        private bool MatchesAnyIntent(string text, string currentFile) {
            try {
                foreach (VaultEntry entry in LoadVaultEntries()) {
                    if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") continue;
                    if (string.Equals(NormalizeFilePath(entry.CsharpFile), NormalizeFilePath(currentFile), StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string phrase in entry.IntentPhrases)
                        if (phrase.Length >= 8 && text.Contains(phrase.ToLowerInvariant())) return true;
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// PendingParams gets a new list, but CollectedAnswers is cleared in place, so a caller
        /// that needs the answers must copy them first.
        /// </summary>
        private void ClearClarification() {
            PendingClarifyEntry = null;
            PendingRequestText = "";
            PendingParams = new List<VaultParam>();
            CollectedAnswers.Clear();
        }

        /// <summary>
        /// Asks for one existing PDF and launches PdfProcessor.exe from the exchange folder with
        /// the PDF path, CloudflareUrl, "-" and the model id as separate arguments. Cancelling the
        /// dialog returns before anything is shown or logged.
        /// </summary>
        private void OnPickPdfClick(object sender, RoutedEventArgs e) {
            var context = new PdfPickContext();
            context.Panel = this;

            var dialog = new OpenFileDialog {
                Title = "Select a Floor Plan PDF",
                Filter = "PDF Files (*.pdf)|*.pdf",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            string pdfPath = dialog.FileName;
            string fileName = Path.GetFileName(pdfPath);
            AddMessage("user", "📄 " + fileName);

            string processorExe = Path.Combine(IdlingScriptRunner.ExchangeFolder, "PdfProcessor.exe");
            // A missing executable stops here, with build instructions, before any process or
            // watch is started.
            if (!File.Exists(processorExe)) {
                AddMessage("assistant", "⚠ PdfProcessor.exe not found at " + IdlingScriptRunner.ExchangeFolder + "\\\nBuild the PdfProcessor project first: dotnet build PdfProcessor\\PdfProcessor.csproj");
                return;
            }

            var startInfo = new ProcessStartInfo { FileName = processorExe, UseShellExecute = true };
            startInfo.ArgumentList.Add(pdfPath);
            startInfo.ArgumentList.Add(CloudflareUrl);
            startInfo.ArgumentList.Add("-");
            startInfo.ArgumentList.Add(DalneroConfig.ModelId);
            context.RunningProcess = Process.Start(startInfo);
            if (context.RunningProcess != null) {
                // Exited is only raised when EnableRaisingEvents is true, so this must be set for
                // the context's exit handler to run.
                context.RunningProcess.EnableRaisingEvents = true;
                context.RunningProcess.Exited += context.OnProcessExited;
            }
            AddMessage("assistant", "📄 PDF Processor launched in a separate window.\nComplete calibration there: walls will appear in Revit automatically when done.");
            LogRoutingEvent(fileName, 100, null, "PDF-IMPORT-LAUNCHED");
            // The watch starts even if Process.Start returned null.
            StartPdfWatch();
        }

        /// <summary>
        /// Stops any earlier PDF timer so only one watch ticks. It then polls once a second and
        /// records the UTC start time for the tick handler.
        /// </summary>
        private void StartPdfWatch() {
            var watch = new PdfImportWatch();
            watch.Panel = this;
            PdfTimer?.Stop();
            watch.StartedAt = DateTime.UtcNow;
            PdfTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            PdfTimer.Tick += watch.OnPdfWatchTick;
            PdfTimer.Start();
        }

        /// <summary>
        /// Appends the log lines kept by FilterLogLines to the retry advice.
        /// </summary>
        private static string BuildPdfFailureMessage(string log) =>
            "That PDF didn't convert cleanly. Open it again with \"import pdf\" and drag a box tightly around the plan before converting.\n" + FilterLogLines(log);

        /// <summary>
        /// Needs "pdf" plus one of import, upload, floor plan or scan as case-insensitive
        /// substrings. "import this pdf" passes, and "open the pdf" does not.
        /// </summary>
        private static bool LooksLikePdfRequest(string text) {
            if (text.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return text.IndexOf("import", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("upload", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("floor plan", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("scan", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Screenshot analysis only works in Cloud mode. Otherwise the exchange-folder handshake is
        /// the same as in RequestScreenshot, but the polling goes through ScreenshotPollContext.
        /// </summary>
        private void OnScreenshotClick(object sender, RoutedEventArgs e) {
            if (!CloudModeEnabled) {
                AddMessage("tool", "⚠\uFE0F Screenshot analysis requires Cloud AI (Claude vision). Switch to Cloud mode first.");
                return;
            }
            try {
                Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
                // The old screenshot is deleted first so the poll cannot pick up a stale image
                // from an earlier request.
                if (File.Exists(ModelContextGatherer.ScreenshotFile)) File.Delete(ModelContextGatherer.ScreenshotFile);
                File.WriteAllText(ModelContextGatherer.ScreenshotReq, "capture");
            } catch (Exception ex) {
                AddMessage("tool", "⚠\uFE0F Failed to request screenshot: " + ex.Message);
                return;
            }
            try {
                // Raising the external event lets Revit act on the request file; a failure here is
                // ignored and polling still starts.
                IdlingScriptRunner.RunEvent?.Raise();
            } catch {
            }
            AddMessage("tool", "⚙ Analyzing your plan…");
            StartScreenshotWatch();
        }

        private void StartScreenshotWatch() {
            var context = new ScreenshotPollContext();
            context.Panel = this;
            context.StartedAt = DateTime.UtcNow;
            context.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            context.Timer.Tick += context.OnScreenshotTick;
            context.Timer.Start();
        }

        /// <summary>
        /// Prefers the exact screenshot path, then falls back to the first screenshot*.png in the
        /// exchange folder; GetFiles gives no ordering guarantee. An unreadable or missing folder
        /// gives null.
        /// </summary>
        private static string FindScreenshotFile() {
            if (File.Exists(ModelContextGatherer.ScreenshotFile)) return ModelContextGatherer.ScreenshotFile;
            try {
                var folder = new DirectoryInfo(IdlingScriptRunner.ExchangeFolder);
                FileInfo match = folder.GetFiles("screenshot*.png").FirstOrDefault();
                return match?.FullName;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Uses the same delete, write "capture", raise sequence as OnScreenshotClick, but polls
        /// with CapturePollContext every 500 ms.
        /// </summary>
        private void RequestScreenshot(object sender, RoutedEventArgs e) {
            try {
                Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
                if (File.Exists(ModelContextGatherer.ScreenshotFile)) File.Delete(ModelContextGatherer.ScreenshotFile);
                File.WriteAllText(ModelContextGatherer.ScreenshotReq, "capture");
            } catch (Exception ex) {
                AddMessage("tool", "⚠\uFE0F Failed to request screenshot: " + ex.Message);
                return;
            }
            try {
                IdlingScriptRunner.RunEvent?.Raise();
            } catch {
            }
            AddMessage("tool", "📸 Capturing screenshot…");
            StartCaptureWatch();
        }

        private void StartCaptureWatch() {
            var context = new CapturePollContext();
            context.Panel = this;
            context.StartedAt = DateTime.UtcNow;
            context.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            context.Timer.Tick += context.OnSaveTick;
            context.Timer.Start();
        }

        /// <summary>
        /// Needs code from a run workflow. LoadSavedScripts is called with throwOnError set, so a
        /// read or parse error aborts the save.
        /// </summary>
        private void OnSaveWorkflowClick(object sender, RoutedEventArgs e) {
            if (string.IsNullOrEmpty(LastWorkflowCode)) {
                AddMessage("tool", "⚠\uFE0F Nothing to save: run a workflow first, then save it.");
                return;
            }
            List<SavedScript> scripts;
            try {
                scripts = LoadSavedScripts(true);
            } catch (Exception ex) {
                AddMessage("tool", "⚠\uFE0F Failed to save: " + ex.Message);
                return;
            }
            string title = SuggestWorkflowTitle();
            string savedAt = DateTime.Now.ToString("MMM d h:mm tt");
            // The numbered name uses the existing count plus one, and savedAt is local time as
            // abbreviated month, day and 12-hour clock.
            scripts.Add(new SavedScript { Name = $"Workflow {scripts.Count + 1}: {savedAt}", Title = title, SavedAt = savedAt, Code = LastWorkflowCode });
            try {
                Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
                // The whole list is rewritten each save; an unreadable file stops the save above,
                // so its workflows are not replaced.
                File.WriteAllText(SavedScriptsPath, JsonConvert.SerializeObject(scripts, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                AddMessage("tool", "💾 Workflow saved: \"" + title + "\".");
            } catch (Exception ex) {
                AddMessage("tool", "⚠\uFE0F Failed to save: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the current vault entry's name when there is one. Otherwise it takes the last user
        /// turn, replaces punctuation with spaces, drops filler words and title-cases the first
        /// five words left. "Saved Workflow" is the fallback when neither source gives words.
        /// </summary>
        private string SuggestWorkflowTitle() {
            if (currentVaultScript != null) {
                string entryName = FindScript(currentVaultScript)?.Name;
                if (!string.IsNullOrWhiteSpace(entryName)) return entryName;
            }
            string lastRequest = ChatHistory.LastOrDefault(PredicateCache.IsUserTurn)?.content;
            if (!string.IsNullOrWhiteSpace(lastRequest)) {
                List<string> words = Regex.Replace(lastRequest, "[^\\w\\s]", " ")
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(PredicateCache.IsNotFillerWord)
                    .Take(5)
                    .ToList();
                if (words.Count > 0) return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(string.Join(" ", words).ToLowerInvariant());
            }
            return "Saved Workflow";
        }

        private static string FormatSavedLabel(SavedScript script) {
            if (string.IsNullOrWhiteSpace(script.Title)) return script.Name;
            // Falls back to Name when Title is blank, and omits the timestamp when SavedAt is
            // blank.
            return string.IsNullOrWhiteSpace(script.SavedAt) ? script.Title : script.Title + ": " + script.SavedAt;
        }

        /// <summary>
        /// A load error shows up as an empty Playbook. Each card gets its own item context holding
        /// the index and script, so its run and delete handlers act on that entry.
        /// </summary>
        private void OnPlaybookClick(object sender, RoutedEventArgs e) {
            var context = new PlaybookContext();
            context.Panel = this;
            context.Scripts = LoadSavedScripts();
            if (context.Scripts.Count == 0) {
                AddMessage("tool", "📂 Playbook is empty.\n\nRun a workflow, then click \"Save Workflow\" to start building your Playbook.");
                return;
            }
            AddMessage("tool", $"📂 Playbook ({context.Scripts.Count} workflows):");
            for (int i = 0; i < context.Scripts.Count; i++) {
                var item = new PlaybookItemContext();
                item.Context = context;
                item.Index = i;
                item.Script = item.Context.Scripts[i];
                AddScriptCard(FormatSavedLabel(item.Script), item.Script.Code, item.RunScript, item.DeleteScript);
            }
            ShowPlaybookHint();
        }

        /// <summary>
        /// The exception filter returns an empty list on any error unless throwOnError is true, in
        /// which case the exception propagates. A missing file or a JSON null also gives an empty
        /// list.
        /// </summary>
        private static List<SavedScript> LoadSavedScripts(bool throwOnError = false) {
            try {
                if (!File.Exists(SavedScriptsPath)) return new List<SavedScript>();
                string json = File.ReadAllText(SavedScriptsPath, Encoding.UTF8);
                return JsonConvert.DeserializeObject<List<SavedScript>>(json) ?? new List<SavedScript>();
            } catch when (!throwOnError) {
                return new List<SavedScript>();
            }
        }

        /// <summary>
        /// A found path is cached, but a null result is not, so each call searches again until the
        /// vault appears. Starting at the assembly folder, it checks at most six directories
        /// upward, first a file named "vault" and then vault\vault.json, and stops early at the
        /// root.
        /// </summary>
        private string FindVaultPath() {
            if (VaultPath != null) return VaultPath;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            for (int i = 0; i < 6; i++) {
                string plain = Path.Combine(dir, "vault");
                if (File.Exists(plain)) {
                    VaultPath = plain;
                    return plain;
                }
                string json = Path.Combine(dir, "vault", "vault.json");
                if (File.Exists(json)) {
                    VaultPath = json;
                    return json;
                }
                string parent = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(parent) || parent == dir) break;
                dir = parent;
            }
            return null;
        }

        /// <summary>
        /// Reuses the cache while the file's last-write time is unchanged. Entries come from the
        /// root object's "scripts" array. Any read or parse error returns the previous cache, or an
        /// empty list.
        /// </summary>
        private List<VaultEntry> LoadVaultEntries() {
            string path = FindVaultPath();
            if (path == null) return new List<VaultEntry>();
            try {
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (CachedVaultEntries != null && stamp == VaultWriteTime) return CachedVaultEntries;
                string json = File.ReadAllText(path, Encoding.UTF8);
                dynamic root = JsonConvert.DeserializeObject(json);
                var scripts = JsonConvert.DeserializeObject<List<VaultEntry>>(root.scripts.ToString()) ?? new List<VaultEntry>();
                CachedVaultEntries = scripts;
                VaultWriteTime = stamp;
                return scripts;
            } catch {
                return CachedVaultEntries ?? new List<VaultEntry>();
            }
        }

        /// <summary>
        /// Matching is case-sensitive, so the text is expected lowercase. Deletions, exterior or
        /// facade wording and whole-floor wording all return null. The text must mention interior
        /// or a room, and must name a target. "create interior elevations for closet 1" passes and
        /// returns the IsB311Entry file when its status is empty, DONE or READY.
        /// </summary>
        private string FindElevationTarget(string text, List<VaultEntry> entries) {
            var context = new ElevationPromptContext();
            context.Source = text;
            if (!context.Source.Contains("elevation")) return null;
            if (Regex.IsMatch(context.Source, "\\b(?:delete|remove|get rid of|clean\\s*up|cleanup)\\b")) return null;

            string[] exteriorWords = { "exterior", "building", "site", "facade", "façade", "north elevation", "south elevation", "east elevation", "west elevation" };
            if (exteriorWords.Any(context.SourceContainsText)) return null;

            string[] wholeFloorWords = { "all rooms", "every room", "each room", "all the rooms", "from rooms", "whole floor", "this floor", "this level", "whole level", "the floor" };
            if (wholeFloorWords.Any(context.SourceContainsToken)) return null;

            bool saysInterior = context.Source.Contains("interior");
            bool saysRoom = Regex.IsMatch(context.Source, "\\b(?:for|in)\\s+(?:the\\s+|a\\s+)?room\\b")
                || Regex.IsMatch(context.Source, "\\broom\\s+\\w+\\b")
                || context.Source.Contains("interior elevation");
            if (!saysInterior && !saysRoom) return null;

            bool namesTarget = Regex.IsMatch(context.Source, "\\b(?:for|in|to)\\s+(?:the\\s+|a\\s+|room\\s+)?\\S")
                || Regex.IsMatch(context.Source, "\"[^\"]+\"");
            if (!namesTarget) return null;

            VaultEntry entry = entries.FirstOrDefault(PredicateCache.IsB311Entry);
            if (entry == null) return null;
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        private string FindSheetPlacementTarget(string text, List<VaultEntry> entries) {
            // The lazy group captures the item between the verb and "sheet": "place the level 1
            // floor plan on the sheet" gives "level 1 floor plan".
            Match match = Regex.Match(text, "\\b(?:add|place|put|drop|insert)\\s+(?:the\\s+|a\\s+|an\\s+)?(.+?)\\s+(?:on|onto|to)\\s+(?:the\\s+|this\\s+|that\\s+)?(?:current\\s+|active\\s+|open\\s+)?sheet\\b", RegexOptions.IgnoreCase);
            if (!match.Success) return null;

            string item = match.Groups[1].Value.Trim();
            if (item.Length == 0) return null;
            // Annotation-like items, such as "add a revision to the sheet", are left to other
            // routing.
            if (Regex.IsMatch(item, "\\b(?:column|field|parameter|revision|cloud|tag|note|dimension|title)\\b", RegexOptions.IgnoreCase)) return null;
            // Vague objects like "put it on the sheet" name no view, so null is returned.
            if (Regex.IsMatch(item, "^(?:the\\s+|this\\s+|that\\s+|current\\s+|active\\s+)?(?:view|views|it|this|that|something|one)$", RegexOptions.IgnoreCase)) return null;

            VaultEntry entry = entries.FirstOrDefault(PredicateCache.IsB204Entry);
            if (entry == null) return null;
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        /// <summary>
        /// When the matching entry modifies the model and its gate is "always" (any case), it
        /// becomes the only gated entry, with the request and a score of 100. Null is then returned
        /// so the caller waits for confirmation. A file with no entry, or any other gate, is logged
        /// and returned to run.
        /// </summary>
        private string RunOrGateEntry(string request, string scriptFile, List<VaultEntry> entries) {
            var filter = new CsharpFileFilter();
            filter.TargetFile = scriptFile;
            VaultEntry entry = entries.FirstOrDefault(filter.MatchesCsharpFile);
            if (entry != null && entry.ModifiesModel && string.Equals(entry.Gate, "always", StringComparison.OrdinalIgnoreCase)) {
                GatedEntries.Clear();
                GatedEntries.Add(entry);
                GatedRequest = request;
                GatedScore = 100;
                LogRoutingEvent(request, 100, filter.TargetFile, "GATED-AWAITING-CONFIRM");
                return null;
            }
            LogRoutingEvent(request, 100, filter.TargetFile, null);
            return filter.TargetFile;
        }
    }
}
