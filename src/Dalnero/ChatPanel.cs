using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        // ---------- Controls (built in InitializeComponent) ----------
        System.Windows.Controls.Image LogoImage;
        TextBlock HeaderText;
        Button ModeButton;
        StackPanel MessageStack;
        ScrollViewer ChatScroller;
        TextBlock PlaceholderText;
        TextBox InputBox;
        Border InputBorder;
        Button AttachButton;
        Button CancelButton;
        Button NewChatButton;
        Button SendButton;
        TextBlock StatusText;
        System.Windows.Controls.Image AvatarImage;
        TextBox PromptBox;
        Button RunButton;
        TextBlock FooterText;
        Grid RootGrid;
        System.Windows.Controls.WrapPanel ToolsPanel;

        /// <summary>
        /// The seven tool buttons: "vault:" runs that recipe file, anything else is sent as typed.
        /// </summary>
        static readonly (string Label, string Command)[] ToolButtons =
        {
            ("Briefing", "vault:A1-23_morning_briefing.cs"),
            ("Health Check", "Health Check"),
            ("Tag Rooms", "Tag Rooms"),
            ("Tag Doors", "Tag Doors"),
            ("Tag Walls", "Tag Walls"),
            ("Fix warnings", "Fix warnings"),
            ("Purge unused", "Purge unused"),
        };

        // Compile failures of a generated script are sent back this many times; the last with
        // IsFinalAttempt, after which the failure is reported.
        const int MaxCompileAttempts = 3;

        // ---------- State ----------
        // The vault script of the current run, or null for generated code.
        string currentVaultScript;
        bool AwaitingClarification;
        string PendingClarifyEntry;
        string PendingRequestText = "";
        List<VaultParam> PendingParams = new List<VaultParam>();
        readonly Dictionary<string, string> CollectedAnswers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string LastUserRequest;
        // A second instruction chained onto a sheet parameter request; it runs after the first.
        static string ChainedRequest;
        readonly List<VaultEntry> GatedEntries = new List<VaultEntry>();
        string GatedRequest = "";
        int GatedScore;
        string pendingDestructiveScript;
        string pendingDestructiveRequest = "";
        bool destructiveConfirmed;
        // PDF import gate: its script, createdUtc and question.
        string pendingPdfScript;
        string pendingPdfCreatedUtc;
        string pendingPdfQuestion;
        string confirmedPdfCreatedUtc;
        bool pdfImportRunning;
        // A screenshot waiting to go to the model, as base64.
        string pendingScreenshot;
        bool suppressNotices;
        readonly List<ChatMessage> ChatHistory = new List<ChatMessage>();
        int currentCommandId;
        int raisedCommandId;
        // The nonce of the script handed to Revit and not yet answered.
        string pendingNonce;
        string LastWorkflowCode;
        bool hasVaultMatch;
        DispatcherTimer pollTimer;
        DispatcherTimer spinnerTimer;
        DispatcherTimer analysisTimer;
        DispatcherTimer linkTimer;
        TextBox analyzingText;
        DispatcherTimer PdfTimer;
        int attemptCount;
        int continuationCount;
        int emptyResponseStrikes;
        string lastPrompt = "";
        // A clarifying question of the model and the request it was asked for.
        string modelQuestion;
        string modelQuestionRequest = "";
        bool cancelRequested;
        int lastOutputTokens;
        bool cacheTtlLogged;
        bool CloudModeEnabled = true;
        // The steps of a multi-line request.
        List<string> queuedSteps;
        int currentStepIndex;
        bool isStepRunning;
        bool isInitialized;
        bool suggestionsShown;
        string VaultPath;
        List<VaultEntry> CachedVaultEntries;
        DateTime VaultWriteTime;
        readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>A script or a question of the current step is still open, so the queue waits.</summary>
        bool IsCompoundBusy =>
            (pollTimer?.IsEnabled ?? false)
            || pendingDestructiveScript != null
            || GatedEntries.Count > 0
            || !string.IsNullOrEmpty(PendingClarifyEntry)
            || modelQuestion != null
            || pendingPdfScript != null;

        public ChatPanel()
        {
            InitializeComponent();
            // Chat and every action stay off until a licence is verified (StartSession).
            SetSessionEnabled(false);
            Loaded += OnPaneLoaded;
            StatusText.MouseLeftButtonUp += OnReconnectClicked;
            linkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            linkTimer.Tick += OnLinkTimerTick;
            linkTimer.Start();
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
        }

        /// <summary>Called by App when a document opens and the morning briefing is on.</summary>
        public void StartMorningBriefing(string projectName)
        {
            new MorningBriefingRunner { Panel = this, ProjectName = projectName }.StartPollTimer();
        }

        // ---------- Licence and session ----------
        async Task EnsureReadyAsync()
        {
            string key = PromptBox.Text.Trim();
            if (key.Length == 0)
            {
                FooterText.Text = "Enter your Dalnero license key.";
                return;
            }
            RunButton.IsEnabled = false;
            FooterText.Text = "Verifying license…";
            FooterText.Foreground = new SolidColorBrush(Color.FromRgb(137, 180, 250));
            try
            {
                if (await ApiModels.License.ValidateKeyAsync(key))
                {
                    ApiModels.License.SaveLicenseKey(key);
                    PromptBox.Clear();
                    FooterText.Text = "Licensed to " + (ApiModels.License.LastLicenseName ?? "you") + ".";
                    FooterText.Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161));
                    StartSession();
                    return;
                }
                FooterText.Text = "That license key isn't valid. Check it and try again.";
            }
            catch (TimeoutException)
            {
                FooterText.Text = "The license server didn't answer in time: try again in a moment.";
            }
            catch (HttpRequestException)
            {
                FooterText.Text = "Can't verify your license: check your connection and try again.";
            }
            catch (JsonException)
            {
                FooterText.Text = "The license server sent an answer Dalnero can't read: try again later.";
            }
            finally
            {
                RunButton.IsEnabled = true;
            }
            FooterText.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
        }

        void StartSession()
        {
            SetSessionEnabled(true);
            RootGrid.Visibility = Visibility.Collapsed;
            if (ApiModels.License.LastLicenseName != null) HeaderText.Text = "Dalnero · " + ApiModels.License.LastLicenseName;
            AddMessage("assistant", "Ready. Ask me to do something in this model.");
            EnsureSuggestions();
            InputBox.Focus();
        }

        void SetSessionEnabled(bool enabled)
        {
            foreach (UIElement control in new UIElement[] { InputBox, SendButton, AttachButton, NewChatButton, ToolsPanel })
                control.IsEnabled = enabled;
        }

        // Runs when the pane is shown: the link dot, and a saved licence while chat is still off.
        async Task OnPaneLoadedAsync()
        {
            UpdateLinkState();
            if (!InputBox.IsEnabled) await CheckSavedLicenseAsync();
        }

        void UpdateLinkState()
        {
            double age = ReadHeartbeat(out _, out _);
            bool fresh = age <= DalneroConfig.HeartbeatStaleSec;
            StatusText.Text = fresh ? "● Connected to Revit" : "○ Revit isn't answering: click here to reconnect";
            StatusText.Foreground = new SolidColorBrush(fresh ? Color.FromRgb(166, 227, 161) : Color.FromRgb(243, 139, 168));
        }

        /// <summary>
        /// Seconds since the runner's last heartbeat, with the state and path it reported;
        /// double.MaxValue when there is none.
        /// </summary>
        static double ReadHeartbeat(out string state, out string via)
        {
            state = null;
            via = null;
            try
            {
                var beat = JObject.Parse(File.ReadAllText(IdlingScriptRunner.HeartbeatFile));
                state = (string)beat["state"];
                via = (string)beat["via"];
                return (DateTime.UtcNow - beat["time"].ToObject<DateTime>().ToUniversalTime()).TotalSeconds;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        // ---------- Handlers wired in InitializeComponent ----------
        void OnModeToggled(object sender, RoutedEventArgs e)
        {
            CloudModeEnabled = !CloudModeEnabled;
            ModeButton.Content = CloudModeEnabled ? "☁ Cloud" : "🖥 Local";
            AddMessage("status", CloudModeEnabled ? "Using Dalnero cloud AI." : "Using the local model (" + LocalModelId + ").");
        }

        void OnAttachClicked(object sender, RoutedEventArgs e) => OnPickPdfClick(sender, e);

        void OnClearClicked(object sender, RoutedEventArgs e)
        {
            if (pollTimer?.IsEnabled ?? false) StopRaise("NEW-CHAT");
            queuedSteps = null;
            currentStepIndex = 0;
            ClearPendingGate();
            ClearDestructiveGate();
            ClearClarification();
            ClearPdfImportGate();
            modelQuestion = null;
            modelQuestionRequest = "";
            ChatHistory.Clear();
            currentCommandId++;
            MessageStack.Children.Clear();
            suggestionsShown = false;
            EnsureSuggestions();
        }

        async void HandleProposal(string command)
        {
            InputBox.Text = command;
            await ProcessQueueAsync();
        }

        // ---------- Vault recipes ----------
        VaultEntry FindScript(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            string normalized = NormalizePath(file);
            var matcher = new CsharpFileMatcher { ExpectedFile = normalized, ExpectedFileName = Path.GetFileName(normalized) };
            List<VaultEntry> entries = LoadVaultEntries();
            return entries.FirstOrDefault(matcher.MatchesFullPath) ?? entries.FirstOrDefault(matcher.MatchesFileName);
        }

        /// <summary>
        /// Runs a vault recipe: each parameter comes from the answers or from the request, a
        /// required one still missing is asked for, then the filled script goes to Revit.
        /// </summary>
        void RunScript(string file, string request, Dictionary<string, string> answers)
        {
            VaultEntry entry = FindScript(file);
            string vaultPath = FindVaultPath();
            if (entry == null || vaultPath == null)
            {
                AddMessage("assistant", "That action isn't available in this install.");
                AppendTriageLog(file, "No vault entry for this script.", "vault");
                return;
            }
            string code;
            try
            {
                code = File.ReadAllText(Path.Combine(Path.GetDirectoryName(vaultPath), entry.CsharpFile), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                AddMessage("assistant", "That action isn't available in this install.");
                AppendTriageLog(entry.CsharpFile, ex.Message, "vault");
                return;
            }
            AwaitingClarification = false;
            LastUserRequest = request;
            ChainedRequest = null;
            var missing = new List<VaultParam>();
            foreach (VaultParam param in entry.Parameters)
            {
                string value = null;
                if (answers == null || !answers.TryGetValue(param.Name, out value))
                    TryExtractParameterValue(entry.CsharpFile, param, request, out value);
                if (!string.IsNullOrWhiteSpace(value)) code = ApplyParamValue(code, param, value);
                else if (param.Required) missing.Add(param);
            }
            if (missing.Count > 0)
            {
                PendingClarifyEntry = entry.CsharpFile;
                PendingRequestText = request ?? "";
                PendingParams = missing;
                CollectedAnswers.Clear();
                foreach (var answer in answers ?? new Dictionary<string, string>()) CollectedAnswers[answer.Key] = answer.Value;
                AddMessage("assistant", BuildClarifyQuestion(entry, missing[0]));
                return;
            }
            StartRaise(code, entry.CsharpFile);
        }

        /// <summary>The recipe id at the start of a script's file name ("B2-04"), or "".</summary>
        static string GetScriptPrefix(string path)
        {
            Match match = Regex.Match(Path.GetFileName(NormalizePath(path)), "^[A-Za-z]\\d+-\\d+");
            return match.Success ? match.Value.ToUpperInvariant() : "";
        }

        /// <summary>Which extraction rule of TryExtractParameterValue a parameter name takes.</summary>
        static ParamKind ParseParamKind(string name)
        {
            string key = Regex.Replace(name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            switch (key)
            {
                case "sheetnumber": return ParamKind.PrimaryAlt;
                case "sheetnumbers": return ParamKind.Secondary;
                case "sheetname": case "title": return ParamKind.SecondaryAlt;
                case "roomname": return ParamKind.Tertiary;
                case "templatename": return ParamKind.TertiaryAlt;
                case "newname": return ParamKind.Quaternary;
                case "levelname": return ParamKind.QuaternaryAlt;
                case "namecontains": return ParamKind.QuinaryAlt;
                case "number": case "index": return ParamKind.Senary;
                case "startnumber": return ParamKind.SenaryAlt;
            }
            return key.EndsWith("inches") ? ParamKind.Quinary : ParamKind.Primary;
        }

        // ---------- Model replies ----------
        /// <summary>The text and the code of an &lt;execute&gt; block; the code is null when there is none.</summary>
        static (string, string) SplitExecuteBlock(string text)
        {
            text = text ?? "";
            // An unclosed block (a reply cut off by max_tokens) runs to the end of the reply.
            Match match = Regex.Match(text, "<execute>(.*?)(?:</execute>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!match.Success) return (text.Trim(), null);
            string script = Regex.Replace(match.Groups[1].Value.Trim(), "^```[\\w#]*\\s*|\\s*```$", "");
            string reply = (text.Substring(0, match.Index) + text.Substring(match.Index + match.Length)).Trim();
            return (reply, script.Trim().Length == 0 ? null : script);
        }

        /// <summary>Drops thinking and tool-call blocks a model sometimes writes into its text.</summary>
        static string StripToolMarkup(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, "<(thinking|function_calls|tool_call|tool_use)\\b[^>]*>.*?</\\1>\\s*", "",
                RegexOptions.Singleline | RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>A script-less reply that asks the user something.</summary>
        static bool IsModelQuestion(string reply) => AssistantInterrogative.IsMatch((reply ?? "").Trim());

        /// <summary>No script and no text, or only a promise to act ("I need to run ...").</summary>
        static bool IsEmptyOrStalling(string script, string reply) =>
            script == null && (string.IsNullOrWhiteSpace(reply) || ReplanIntent.IsMatch(reply));

        static bool HasFailurePhrase(string text) =>
            Regex.IsMatch(text ?? "", "\\b(?:I wasn't able to complete that|I was unable to|I apologi[sz]e|I'm sorry|I am sorry|I cannot|I can't)\\b", RegexOptions.IgnoreCase);

        /// <summary>A script that deletes, or a request to delete, waits for a yes.</summary>
        static bool MatchesDestructiveIntent(string prompt, string script) =>
            DestructiveCode.IsMatch(script ?? "") || DestructiveIntent.IsMatch(prompt ?? "");

        /// <summary>
        /// Handles a model reply to the user's request. Returns true when the reply was empty or
        /// stalling and one more try is due.
        /// </summary>
        bool ShouldRetryEmpty(string prompt, string reply)
        {
            var handler = new ReplyHandler { Reply = reply, Panel = this, UserText = prompt };
            handler.Run();
            return handler.IsHandled;
        }

        /// <summary>
        /// One more try for an empty or stalling reply, with a nudge in the history; the second
        /// in a row is given up on.
        /// </summary>
        bool HandleEmptyResponse(string prompt)
        {
            emptyResponseStrikes++;
            if (emptyResponseStrikes < 2)
            {
                ChatHistory.Add(new ChatMessage { Role = "user", content = "You sent no <execute> block. Do the task now: reply with the <execute> block.", Command = currentCommandId });
                LogRoutingEvent(prompt ?? "", 0, null, "EMPTY-RETRY");
                return true;
            }
            emptyResponseStrikes = 0;
            LogRoutingEvent(prompt ?? "", 0, null, "EMPTY-GAVE-UP");
            AddMessage("assistant", "I didn't get a usable answer for that one. Try rephrasing, or tell me what to check.");
            return false;
        }

        /// <summary>Keeps the model's turn, with its code, in the history; dogfood mode also shows the code.</summary>
        void AddExecuteMessage(string script, string reply)
        {
            string content = script == null ? reply : (reply + "\n<execute>\n" + script + "\n</execute>").Trim();
            ChatHistory.Add(new ChatMessage { Role = "assistant", content = content, Command = currentCommandId });
            if (script != null && DalneroConfig.DogfoodMode) AddMessage("tool", script);
        }

        /// <summary>The local model's system text: the prompt and the model snapshot together.</summary>
        string BuildModelPrompt() => SystemPrompt + ModelContextGatherer.ReadContextString();

        // ---------- History and queue ----------
        /// <summary>Removes the turns of a command that never ran.</summary>
        void DropHistoryFrom(string reason, int command)
        {
            int dropped = command == 0 ? 0 : ChatHistory.RemoveAll(m => m.Command == command);
            AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tHISTORY-DROP\t{reason}\tcommand={command}\tturns={dropped}");
        }

        /// <summary>Says which queued lines did not run, and clears the queue.</summary>
        void ReportStoppedSteps(bool replaced)
        {
            if (queuedSteps == null) return;
            List<string> skipped = queuedSteps.Skip(currentStepIndex).ToList();
            queuedSteps = null;
            currentStepIndex = 0;
            isStepRunning = false;
            if (skipped.Count == 0) return;
            AddMessage("notice", (replaced ? "Replaced by your new request; these steps did not run:\n" : "Stopped; these steps did not run:\n")
                + string.Join("\n", skipped.Select(step => "• " + step)));
        }

        void ShowPlaybookHint() =>
            AddMessage("status", "▶ runs a workflow again, 🗑 removes it from the Playbook.");

        async void OnResultSettled()
        {
            string next = ChainedRequest;
            ChainedRequest = null;
            if (next != null && !IsCompoundBusy)
            {
                InputBox.Text = next;
                await ProcessQueueAsync();
                return;
            }
            if (queuedSteps != null && !isStepRunning) await ContinueAsync();
        }

        // ---------- The result of a script ----------
        /// <summary>
        /// Shows what Revit reported for the current script. Generated code has its result sent
        /// back to the model, which answers in words or with a corrected script.
        /// </summary>
        async Task HandleScriptResultAsync(JObject result)
        {
            HideAnalyzing();
            CancelButton.Visibility = Visibility.Collapsed;
            pendingNonce = null;
            cancelRequested = false;
            string source = (string)result["source"];
            string kind = (string)result["errorKind"];
            string error = (string)result["error"] ?? "";
            string message = (string)result["message"] ?? "";
            string output = (string)result["output"] ?? "";
            bool success = (bool?)result["success"] ?? false;
            List<string> details = result["details"]?.ToObject<List<string>>() ?? new List<string>();
            string vaultPath = currentVaultScript;

            if (pdfImportRunning)
            {
                // A PDF import the user confirmed.
                pdfImportRunning = false;
                if (kind != null) AddMessage("assistant", BuildPdfFailureMessage(error));
                else
                {
                    AddMessage("assistant", message.Length > 0 ? message : output.Trim());
                    if (success) ShowBuiltNotice();
                }
            }
            else if (source == "vault")
            {
                if (kind != null)
                {
                    LogAndReportFailure(kind, vaultPath, error);
                }
                else
                {
                    string text = message.Length > 0 ? message : output.Trim();
                    if (details.Count > 0) text += "\n" + string.Join("\n", details.Take(20).Select(line => "• " + line));
                    AddMessage("assistant", text.Length > 0 ? text : "Done.");
                    AwaitingClarification = message.TrimEnd().EndsWith("?");
                    TryStartClarification(message);
                    suggestionsShown = false;
                    EnsureSuggestions();
                }
            }
            else if (kind == "compile")
            {
                attemptCount++;
                bool isFinalAttempt = attemptCount >= MaxCompileAttempts;
                await SendScriptResultAsync("[Script result] The script failed to compile:\n" + error
                    + "\nSend the corrected <execute> block.", isFinalAttempt);
                if (isFinalAttempt)
                {
                    attemptCount = 0;
                    LogAndReportFailure("compile", null, error);
                }
            }
            else
            {
                if (kind != null) AppendTriageLog(null, error, kind);
                var feedback = new StringBuilder("[Script result] ");
                feedback.Append(kind != null ? "FAILED (" + kind + "): " + error : (success ? "OK: " : "FAILED: ") + message);
                if (details.Count > 0) feedback.Append("\nDetails:\n").Append(string.Join("\n", details.Take(50)));
                if (output.Trim().Length > 0) feedback.Append("\nOutput:\n").Append(output.Trim());
                attemptCount = 0;
                await SendScriptResultAsync(feedback.ToString(), false);
            }
            OnResultSettled();
        }

        /// <summary>Sends a "[Script result]" turn to the model and handles its answer.</summary>
        async Task SendScriptResultAsync(string feedback, bool isFinalAttempt)
        {
            ChatHistory.Add(new ChatMessage { Role = "user", content = feedback, Command = currentCommandId });
            ShowThinking();
            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    string reply = await GetModelReplyAsync();
                    // Cancel while the model was answering: its answer is not acted on.
                    if (cancelRequested) return;
                    var handler = new RetryReplyHandler { RawReply = reply, Panel = this, IsFinalAttempt = isFinalAttempt };
                    handler.Run();
                    if (!handler.IsHandled) break;
                }
            }
            catch (Exception ex)
            {
                (string role, string text) = ClassifyError(ex);
                AddMessage(role, text);
            }
            finally
            {
                HideThinking();
                // A corrected or follow-up script that the answer raised is still waited for.
                if (pendingNonce != null) CancelButton.Visibility = Visibility.Visible;
            }
        }

        // ---------- Nested helpers ----------
        private sealed partial class ResultWatch
        {
            /// <summary>
            /// The result loop: waits for the result file that carries the current nonce, and
            /// stops the wait when Revit has gone quiet or the run is past its time.
            /// </summary>
            internal async void OnResultTick(object sender, EventArgs e)
            {
                // A newer command or a cancel has replaced this wait.
                if (Panel.pollTimer != Timer || Panel.currentCommandId != CommandId)
                {
                    Timer.Stop();
                    return;
                }
                if (IsReading) return;
                IsReading = true;
                try
                {
                    LastCheck = DateTime.UtcNow;
                    JObject result = ReadResult(Panel.pendingNonce);
                    if (result != null)
                    {
                        Timer.Stop();
                        await Panel.HandleScriptResultAsync(result);
                        return;
                    }
                    double waited = (LastCheck - StartedAt).TotalSeconds;
                    double age = ReadHeartbeat(out string state, out string via);
                    // A script that is running holds Revit's thread, so only the run's time cap
                    // applies to it; otherwise a heartbeat older than the freshness window means
                    // Revit is not taking the script.
                    bool stale = state != "running" && age > DalneroConfig.HeartbeatStaleSec && waited > DalneroConfig.HeartbeatStaleSec;
                    if (stale || waited > DalneroConfig.RunTimeoutSec)
                    {
                        Timer.Stop();
                        AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tRESULT-WAIT-STOPPED\twaited={waited:F0}s\tstate={state}");
                        Panel.StopRaise(stale ? "STALE" : "TIMEOUT");
                        Panel.ReportStaleHeartbeat(age, via, state);
                    }
                }
                finally
                {
                    IsReading = false;
                }
            }

            static JObject ReadResult(string nonce)
            {
                if (nonce == null || !File.Exists(IdlingScriptRunner.ResultFile)) return null;
                try
                {
                    JObject result = JObject.Parse(File.ReadAllText(IdlingScriptRunner.ResultFile, Encoding.UTF8));
                    return (string)result["nonce"] == nonce ? result : null;
                }
                catch (Exception)
                {
                    // Still being written.
                    return null;
                }
            }
        }

        private sealed class MessageContext
        {
            public ChatPanel Panel;
            public string Prompt;

            internal bool IsVisibleMessage(ChatMessage message) => message.Role != "system";

            internal void OnRefreshDone()
            {
                Panel.StopThinking();
                Panel.AttachButton.IsEnabled = true;
                Panel.ChatScroller.ScrollToBottom();
            }
        }

        private sealed class RoutedScriptAction
        {
            public MessageContext Context;
            // The routed vault script.
            public string ScriptFile;

            internal void RunRoutedScript() => Context.Panel.RunScript(ScriptFile, Context.Prompt, null);
        }

        private sealed class DeferredNoticeAction
        {
            public MessageContext Context;
            public string Role;
            public string Text;

            internal void ShowDeferredNotice() => Context.Panel.AddMessage(Role, Text);
        }

        private sealed class SpinnerHandler
        {
            public ChatPanel Panel;
            public string Label;
            public int FrameIndex;
            public int DotCount;

            internal void OnSpinnerTick(object sender, EventArgs e)
            {
                FrameIndex = (FrameIndex + 1) % SpinnerFrames.Length;
                DotCount = DotCount % 3 + 1;
                Panel.PlaceholderText.Text = SpinnerFrames[FrameIndex] + "  " + Label + new string('.', DotCount);
            }
        }

        private sealed class AnalyzingSpinnerHandler
        {
            public ChatPanel Panel;
            public int FrameIndex;
            public int DotCount;

            internal void OnAnalyzingTick(object sender, EventArgs e)
            {
                if (Panel.analyzingText == null) return;
                FrameIndex = (FrameIndex + 1) % SpinnerFrames.Length;
                DotCount = DotCount % 3 + 1;
                Panel.analyzingText.Text = SpinnerFrames[FrameIndex] + "  Dalnero is analyzing your model" + new string('.', DotCount);
            }
        }

        private sealed class CopyButtonHandler
        {
            public string CopyText;
            public Button Button;
            public bool IsCopied;

            internal void ShowCopyLabel(object sender, MouseEventArgs e) => Button.Content = IsCopied ? "✓ Copied" : "📋 Copy";

            internal void ResetCopyLabel(object sender, MouseEventArgs e)
            {
                IsCopied = false;
                Button.Content = "📋";
            }

            internal void OnCopyClick(object sender, RoutedEventArgs e)
            {
                Clipboard.SetText(CopyText);
                IsCopied = true;
                Button.Content = "✓ Copied";
            }
        }

        private sealed class ActionPair
        {
            public Action PrimaryAction;
            public Action SecondaryAction;

            internal void OnPrimaryClick(object sender, RoutedEventArgs e) => PrimaryAction();
            internal void OnSecondaryClick(object sender, RoutedEventArgs e) => SecondaryAction();
        }

        /// <summary>
        /// Keeps code out of what the user reads: stack frames and script plumbing are dropped,
        /// and element ids and GUIDs are taken out of the lines that stay.
        /// </summary>
        private sealed class LineFilter
        {
            public RegexOptions RegexOptions;

            internal bool HasNoIdentifiers(string line) =>
                !Regex.IsMatch(line, "^\\s*at\\s+\\S+\\(|^\\s*---.*---\\s*$|__Script|__revit_doc__|TargetInvocationException", RegexOptions);

            internal string StripIdentifiers(string line) =>
                Regex.Replace(line, "\\s*\\(id:?\\s*\\d+\\)|\\b[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\\b", "", RegexOptions).TrimEnd();
        }

        private struct ErrorClassifierState
        {
            public string Text;
            public StringComparison Comparison;
        }

        static bool ContainsTerm(string term, ref ErrorClassifierState state) =>
            (state.Text ?? "").IndexOf(term, state.Comparison) >= 0;
    }
}
