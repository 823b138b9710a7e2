/*
 * Hands generated or vault code to Revit through files in a shared exchange folder plus an
 * external event, watches for the result, and renders the chat transcript. StartRaise writes the
 * pending script with a fresh nonce and source marker, then reaches HandleRaiseResult either
 * directly or after a test delay through the request's continuation. HandleRaiseResult either
 * rolls the hand-off back on a refused raise or starts a 500 ms result watch. StopRaise,
 * ReportPreRaiseFailure and the denied branch all reset the same shared fields: pendingNonce,
 * raisedCommandId, the poll timer and the analyzing spinner. The remaining helpers scrub, shorten
 * and classify error text before it is shown, and build the WPF bubbles, script cards, copy
 * buttons and spinners added to MessageStack.
 */
#nullable disable
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Returns false only when preparing the exchange folder or writing the pending file
        /// throws. It returns true once the script is armed, even though the raise itself may later
        /// be denied or fail. With a test delay configured, true comes back before Revit has been
        /// poked at all.
        /// </summary>
        bool StartRaise(string text, string vaultPath = null)
        {
            var request = new RaiseRequest { Text = text, Panel = this };
            currentVaultScript = vaultPath;
            // The old watch is stopped before the result file is deleted and the new script is
            // written. Otherwise a watch from an earlier raise could keep ticking against this
            // hand-off.
            pollTimer?.Stop();

            LastWorkflowCode = request.Text;
            // Each name in PresetScriptNames is passed to request.TextContainsIgnoreCase. Any
            // single hit sets hasVaultMatch.
            hasVaultMatch = PresetScriptNames.Any(request.TextContainsIgnoreCase);

            // A fresh nonce is minted for every raise. It is both written into the pending file
            // and carried on the request as Nonce, so a later result can be matched to
            // this exact hand-off and not to an earlier one.
            pendingNonce = Guid.NewGuid().ToString("N");
            // This snapshot is the id that DropHistoryFrom receives if anything later in this
            // raise fails.
            raisedCommandId = currentCommandId;

            // A leftover result file is removed before arming, so any result file that appears
            // afterwards belongs to this raise. If the delete throws, the raise stops here and no
            // pending file is written.
            try
            {
                Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
                if (File.Exists(IdlingScriptRunner.ResultFile)) File.Delete(IdlingScriptRunner.ResultFile);
            }
            catch (Exception ex)
            {
                ReportPreRaiseFailure(ex, "Revit's result file is locked by another program. Press Reconnect to retry.");
                return false;
            }
            try
            {
                // The marker says where the code comes from: the vault
                // template when this request carries one, else the codegen scratch.
                string scriptKind = vaultPath != null ? "vault" : "codegen";
                // The markers are appended as C# line comments, so the script still compiles. With
                // vaultPath null, text "x" becomes "x", then "// __nonce__:" plus the 32 hex
                // digits of the "N" Guid format, then "// __source__:codegen", each on its own
                // line.
                string markedCode = request.Text
                    + "\n// __nonce__:" + pendingNonce
                    + "\n// __source__:" + scriptKind + "\n";

                // WriteAllText replaces any earlier pending file, so at most one armed script
                // exists at a time.
                File.WriteAllText(IdlingScriptRunner.PendingFile, markedCode, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ReportPreRaiseFailure(ex, "Dalnero could not hand that to Revit. Press Reconnect to retry.");
                return false;
            }

            // Delay-raise test mode: stretch the window in which the
            // pending script is armed but Revit has not been poked yet.
            int delayMs = DalneroConfig.TestRaiseDelayMs;
            // Nonce and CommandId are captured on the request before the optional delay. The
            // delayed continuation then works from these copies and not from whatever
            // pendingNonce and raisedCommandId hold when it fires.
            request.Nonce = pendingNonce;
            request.CommandId = raisedCommandId;
            // With a positive delay, the raise runs from a Task continuation once Task.Delay
            // completes. request.OnRaiseCompleted receives the finished task and works from the
            // copies captured on the request just above.
            if (delayMs > 0)
            {
                AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tTEST-RAISE-DELAY\tms={delayMs}");
                Task.Delay(delayMs).ContinueWith(request.OnRaiseCompleted);
            }
            else
            {
                // The immediate path passes the same captured CommandId, so both paths hand
                // HandleRaiseResult an identical id.
                HandleRaiseResult(request.CommandId);
            }
            return true;
        }

        /// <summary>
        /// commandId comes from the caller rather than raisedCommandId, because on the delayed path
        /// the field may have changed before this runs. If RunEvent is null, Raise is not called
        /// and req is null. GetValueOrDefault then yields default(ExternalEventRequest), and that
        /// value is compared against Denied and TimedOut.
        /// </summary>
        void HandleRaiseResult(int commandId)
        {
            try
            {
                var req = IdlingScriptRunner.RunEvent?.Raise();
                if (req.GetValueOrDefault() == ExternalEventRequest.Denied || req.GetValueOrDefault() == ExternalEventRequest.TimedOut)
                {
                    // Revit refused the raise: take the pending script back
                    // and tell the user to finish the current command first.
                    HideAnalyzing();
                    CancelButton.Visibility = Visibility.Collapsed;
                    try
                    {
                        // The pending file is removed so a refused script cannot be picked up and
                        // run later. Any failure to delete it is ignored.
                        if (File.Exists(IdlingScriptRunner.PendingFile)) File.Delete(IdlingScriptRunner.PendingFile);
                    }
                    catch
                    {
                    }
                    pendingNonce = null;
                    raisedCommandId = 0;
                    // Clearing the nonce and command id before dropping history puts the panel in
                    // the same reset state that StopRaise leaves.
                    DropHistoryFrom("RAISE-DENIED", commandId);
                    AddMessage("assistant", "Finish the current Revit command first, then send that again.");
                    AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tRAISE-DENIED\t{req}");
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception from Raise is only logged, and execution falls through to show
                // progress and start the watch. Tabs and newlines in the message are flattened so
                // the log entry stays one tab-separated line.
                AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tRAISE-FAILED\t{ex.Message.Replace('\t', ' ').Replace('\n', ' ')}");
            }

            // The analyzing bubble is added only when attemptCount is 0. This keeps later attempts
            // from stacking another bubble in MessageStack.
            if (attemptCount == 0)
                ShowAnalyzing();

            CancelButton.Visibility = Visibility.Visible;
            StartResultWatch();
        }

        /// <summary>
        /// Only one result watch is live at a time: any previous pollTimer is stopped before the
        /// new one replaces it. The watch polls every 500 ms and is stamped with currentCommandId,
        /// so its ticks belong to this command.
        /// </summary>
        void StartResultWatch()
        {
            // Each watch carries its own timing and reading state, so a tick from a replaced watch
            // cannot share fields with the new one.
            var watch = new ResultWatch { Panel = this };
            pollTimer?.Stop();
            watch.StartedAt = DateTime.UtcNow;
            watch.LastCheck = DateTime.UtcNow;
            watch.IsReading = false;
            watch.CommandId = currentCommandId;
            watch.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            watch.Timer.Tick += watch.OnResultTick;
            // pollTimer keeps a reference to the timer so StartRaise and StopRaise can stop it.
            pollTimer = watch.Timer;
            watch.Timer.Start();
        }

        /// <summary>
        /// The teardown order matters. The poll timer is stopped first so no result watch tick runs
        /// against a half-reset state. DropHistoryFrom must read raisedCommandId before it is
        /// zeroed.
        /// </summary>
        void StopRaise(string reason = "STOP")
        {
            pollTimer?.Stop();
            // The PDF import flags are reset here, which is why OnCancelClicked has to read
            // pdfImportRunning before calling StopRaise.
            pdfImportRunning = false;
            confirmedPdfCreatedUtc = null;
            HideAnalyzing();
            CancelButton.Visibility = Visibility.Collapsed;
            try
            {
                // Deleting the pending file keeps a stopped script from being run if Revit picks
                // it up afterwards. A failed delete is ignored so the rest of the teardown still
                // runs.
                if (File.Exists(IdlingScriptRunner.PendingFile)) File.Delete(IdlingScriptRunner.PendingFile);
            }
            catch
            {
            }
            AwaitingClarification = false;
            pendingNonce = null;
            DropHistoryFrom(reason, raisedCommandId);
            raisedCommandId = 0;
            ClearDestructiveGate();
            ReportStoppedSteps(false);
        }

        void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // cancelRequested and continuationCount are set before the teardown, so nothing that
            // runs during StopRaise sees the old values.
            cancelRequested = true;
            continuationCount = 0;
            // pdfImportRunning is read before StopRaise, because StopRaise resets it to false.
            bool wasImporting = pdfImportRunning;
            StopRaise("CANCEL");
            string message = "🚫 Cancelled.";
            if (wasImporting)
                message += " Revit may already be building the walls; check the model before importing the same PDF again (Undo removes them).";
            AddMessage("tool", message);
        }

        static string FilterUnsupportedReply(string reply)
        {
            bool claimsUnsupported =
                reply.Contains("Revit doesn't support", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("Revit API won't", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("Revit can't", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("not supported by the API", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("API does not support", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("Revit doesn't import", StringComparison.OrdinalIgnoreCase)
                || reply.Contains("only .SAT, .DWG", StringComparison.OrdinalIgnoreCase);
            return claimsUnsupported
                ? "I wasn't able to complete that. Try rephrasing your request or provide more details."
                : reply;
        }

        /// <summary>
        /// Spaced dashes are handled first so they turn into a colon. For example, "Walls — done"
        /// becomes "Walls: done", while "10–20" becomes "10-20". Reversing the two steps would
        /// leave " - " instead. Null and empty input is returned as is.
        /// </summary>
        static string NormalizeDashes(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = text.Replace(" — ", ": ").Replace(" – ", ": ");
            text = text.Replace("—", "-").Replace("–", "-");
            return text;
        }

        static string StripSourceLocation(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, "\\s+at line \\d+ of file [^\\r\\n]*\\.cpp[^\\r\\n]*", "", RegexOptions.IgnoreCase);
        }

        static string RedactSensitive(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var options = RegexOptions.IgnoreCase;
            string result = StripSourceLocation(text);
            result = Regex.Replace(result, "\\bhttps?://\\S+", "Dalnero", options);
            result = Regex.Replace(result, "\\b[\\w.-]+\\.workers\\.dev(:\\d+)?", "Dalnero", options);
            result = Regex.Replace(result, "\\b[\\w.-]+\\.(com|net|org|io|dev)(:\\d+)?", "Dalnero", options);
            result = Regex.Replace(result, "\\bAPI error \\d+\\b", "a problem", options);
            result = Regex.Replace(result, "\\brevit\\s*ai\\b", "Dalnero", options);
            result = Regex.Replace(result, "\\bproxy\\b", "service", options);
            result = Regex.Replace(result, "\\banthropic\\b", "Dalnero", options);
            result = Regex.Replace(result, "\\bclaude\\b", "Dalnero", options);
            return result;
        }

        void LogAndReportFailure(string kind, string vaultPath, string detail)
        {
            // The triage log is written first, whatever the mode. Outside dogfood mode, the user
            // then sees only one generic line.
            AppendTriageLog(vaultPath, detail, kind);
            if (!DalneroConfig.DogfoodMode)
            {
                AddMessage("assistant", "That didn't work on my end. I've logged the details for review.");
                return;
            }

            // Any kind other than "compile" is reported as a runtime error and summarised by
            // FilterLogLines. For example, kind "compile" with a vault path ending in Walls.cs
            // gives the heading "Vault script failed to compile (Walls.cs):", followed by the
            // first CS error. A null or empty vaultPath selects the codegen heading and drops the
            // file suffix.
            bool isCompile = kind == "compile";
            bool fromVault = !string.IsNullOrEmpty(vaultPath);
            string heading = isCompile
                ? (fromVault ? "Vault script failed to compile" : "Codegen failed to compile after retries")
                : "Runtime error";
            string source = fromVault ? " (" + Path.GetFileName(vaultPath) + ")" : "";
            string summary = isCompile ? ExtractCompileError(detail) : FilterLogLines(detail);
            AddMessage("error", $"⚠\uFE0F {heading}{source}:\n{summary}");
        }

        /// <summary>
        /// This is reached from StartRaise's catch blocks, after pendingNonce and raisedCommandId
        /// were set. The id is passed to DropHistoryFrom before it is zeroed. A Reconnect button is
        /// then added, wired to ReconnectAfterFailedRaise.
        /// </summary>
        void ReportPreRaiseFailure(Exception ex, string message)
        {
            AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tPRE-RAISE-FAIL\t{ex.GetType().Name}\t{ex.Message.Replace('\t', ' ').Replace('\n', ' ')}");
            pendingNonce = null;
            DropHistoryFrom("PRE-RAISE-FAIL", raisedCommandId);
            raisedCommandId = 0;
            HideAnalyzing();
            AddMessage("assistant", message);
            AddActionButton("Reconnect", ReconnectAfterFailedRaise);
        }

        /// <summary>
        /// The user-facing text and Reconnect button always appear. The heartbeat details are added
        /// only in dogfood mode.
        /// </summary>
        void ReportStaleHeartbeat(double staleSeconds, string source, string lastState)
        {
            AddMessage("assistant", "Revit didn't finish that one. Press Escape in Revit if a command is active,"
                + " then try again, or press Reconnect.");
            AddActionButton("Reconnect", ReconnectAfterStaleHeartbeat);
            if (DalneroConfig.DogfoodMode)
            {
                // A value at or above half of double.MaxValue is shown as "n/a". Anything else is
                // rounded to whole seconds, so 37.6 prints as "38s".
                string stale = staleSeconds >= double.MaxValue / 2 ? "n/a" : $"{staleSeconds:F0}s";
                string state = string.IsNullOrEmpty(lastState) ? "unknown" : lastState;
                string via = string.IsNullOrEmpty(source) ? "unknown" : source;
                AddMessage("error", $"heartbeat {stale} stale, last state {state} via {via}");
            }
        }

        /// <summary>
        /// Makes two passes over the lines, each trimmed, which also removes a trailing '\r'. The
        /// first pass returns the text after "error CS&lt;digits&gt;:" on the first line that has
        /// it. For example, "A.cs(3,5): error CS0103: The name 'x' does not exist" gives "The name
        /// 'x' does not exist". If no line matches, the second pass returns the first non-empty
        /// line that does not start with "Compilation failed". Both results go through
        /// RedactSensitive.
        /// </summary>
        static string ExtractCompileError(string output)
        {
            if (string.IsNullOrWhiteSpace(output)) return "Unknown compile error.";

            var options = RegexOptions.IgnoreCase;
            foreach (string rawLine in output.Split('\n', StringSplitOptions.None))
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                Match match = Regex.Match(line, "error CS\\d+:\\s*(.+)$", options);
                if (match.Success) return RedactSensitive(match.Groups[1].Value.Trim());
            }
            foreach (string rawLine in output.Split('\n', StringSplitOptions.None))
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("Compilation failed", StringComparison.OrdinalIgnoreCase)) continue;
                return RedactSensitive(line);
            }
            // This is reached when every line is empty or starts with "Compilation failed".
            return "Unknown compile error.";
        }

        /// <summary>
        /// Each record is a timestamp header, a kind line and a script line, with "(unknown)" for a
        /// null path, followed by the raw unredacted detail and a blank line. Any I/O error is
        /// swallowed, so a logging failure never prevents the caller's chat message.
        /// </summary>
        static void AppendTriageLog(string vaultPath, string detail, string kind)
        {
            try
            {
                string logPath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "triage_failures.log");
                Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
                string entry = $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n"
                    + $"kind: {kind}\n"
                    + $"script: {vaultPath ?? "(unknown)"}\n{detail}\n\n";
                File.AppendAllText(logPath, entry, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first item of the returned pair is the role string, "notice" or "assistant", and the
        /// second is the user-facing text. The exception chain is walked to its innermost
        /// exception, and the outer and innermost messages are joined into the text that each
        /// ContainsTerm call receives through the shared state.
        /// </summary>
        static (string, string) ClassifyError(Exception ex)
        {
            ErrorClassifierState state = default;
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;
            state.Text = ex.Message + " " + root.Message;
            state.Comparison = StringComparison.OrdinalIgnoreCase;

            // The groups are tested in order and the first hit returns. So text that matches both
            // a network term and a timeout term, or a network exception type, gets the network
            // message, not the timeout one.
            if (root is HttpRequestException || root is SocketException
                || ContainsTerm("No such host", ref state) || ContainsTerm("actively refused", ref state)
                || ContainsTerm("unreachable", ref state) || ContainsTerm("name resolution", ref state)
                || ContainsTerm("connection", ref state) || ContainsTerm("network", ref state)
                || ContainsTerm("SSL", ref state) || ContainsTerm("handshake", ref state))
                return ("notice", "Can't reach Dalnero right now: check your internet connection and try again.");

            if (root is TaskCanceledException || root is TimeoutException || ContainsTerm("timed out", ref state))
                return ("notice", "Dalnero took too long to respond. Give it another try.");

            if (ContainsTerm("credit", ref state) || ContainsTerm("quota", ref state) || ContainsTerm("insufficient", ref state))
                return ("assistant", "Your Dalnero plan is out of credits. Top up to keep going.");

            if (ContainsTerm("rate limit", ref state) || ContainsTerm("429", ref state) || ContainsTerm("too many requests", ref state))
                return ("assistant", "Dalnero is busy right now: wait a moment and try again.");

            // The fallback covers every exception that matches none of the groups above.
            return ("assistant", "Something went wrong on Dalnero's end. Try again in a moment.");
        }

        /// <summary>
        /// Null or whitespace input is returned unchanged. Otherwise source locations are stripped,
        /// lines rejected by HasNoIdentifiers are dropped, and the remaining lines pass through
        /// StripIdentifiers.
        /// </summary>
        static string FilterLogLines(string text)
        {
            var filter = new LineFilter();
            if (string.IsNullOrWhiteSpace(text)) return text;
            text = StripSourceLocation(text);
            filter.RegexOptions = RegexOptions.IgnoreCase;
            IEnumerable<string> lines = text.Split('\n', StringSplitOptions.None)
                .Where(filter.HasNoIdentifiers)
                .Select(filter.StripIdentifiers);
            // Where and Select are deferred, so the filter runs only here, inside string.Join.
            // RegexOptions is set before that point.
            return string.Join("\n", lines).Trim();
        }

        void AddMessage(string role, string text)
        {
            // Only user text is shown verbatim. Every other role gets dash normalization.
            bool isUser = role == "user";
            if (!isUser) text = NormalizeDashes(text);
            bool isError = role == "error";
            bool isTool = role == "tool";
            bool isNotice = role == "notice";
            bool isStatus = role == "status";

            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // Status lines are drawn as plain muted text with no bubble and return early. They get
            // no copy button.
            if (isStatus)
            {
                row.Margin = new Thickness(6, 2, 0, 2);
                row.Children.Add(new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(Color.FromRgb(166, 173, 200)),
                    Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    LineHeight = 16,
                    MaxWidth = 300,
                    HorizontalAlignment = HorizontalAlignment.Left
                });
                MessageStack.Children.Add(row);
                ChatScroller.ScrollToBottom();
                return;
            }

            // A role outside the listed ones, including "assistant", gets the last, default
            // colour.
            Color bubbleColor = isUser ? Color.FromRgb(137, 180, 250)
                : isError ? Color.FromRgb(243, 139, 168)
                : isNotice ? Color.FromRgb(69, 64, 46)
                : isTool ? Color.FromRgb(28, 61, 42)
                : Color.FromRgb(49, 50, 68);
            var bubble = new Border
            {
                Background = new SolidColorBrush(bubbleColor),
                CornerRadius = new CornerRadius(isUser ? 12 : 4, isUser ? 4 : 12, 12, 12),
                Padding = new Thickness(10, 8, 10, 8),
                MaxWidth = 280,
                HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };

            if (isUser)
            {
                bubble.Child = new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5,
                    LineHeight = 18
                };
            }
            else
            {
                var content = new StackPanel();
                // Non-user text goes into a read-only TextBox so it can be selected and copied by
                // hand.
                content.Children.Add(CreateSelectableText(text, new SolidColorBrush(Color.FromRgb(205, 214, 244)), "Segoe UI"));
                // Text of 60 characters or more, counted after dash normalization, also gets a
                // copy button below it.
                if (text.Length >= 60)
                {
                    var actions = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    actions.Children.Add(CreateCopyButton(text));
                    content.Children.Add(actions);
                }
                bubble.Child = content;
            }

            row.Children.Add(bubble);
            MessageStack.Children.Add(row);
            ChatScroller.ScrollToBottom();
        }

        /// <summary>
        /// Replacing the template with a bare ScrollViewer named PART_ContentHost keeps the
        /// TextBox's text hosting and selection. It drops the default border and background, so the
        /// box looks like plain text.
        /// </summary>
        static TextBox CreateSelectableText(string text, Brush foreground, string fontFamily = "Segoe UI")
        {
            var box = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Cursor = Cursors.IBeam,
                Padding = new Thickness(0),
                FontFamily = new FontFamily(fontFamily)
            };

            var template = new ControlTemplate(typeof(TextBox));
            var host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.Name = "PART_ContentHost";
            host.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            host.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            template.VisualTree = host;
            box.Template = template;
            return box;
        }

        /// <summary>
        /// The handler keeps the text captured at creation, so later edits to the message cannot
        /// change what is copied. The custom Border and ContentPresenter template removes the
        /// default button chrome. Hover and click behaviour lives entirely in the handler's three
        /// event methods.
        /// </summary>
        static Button CreateCopyButton(string text)
        {
            var handler = new CopyButtonHandler { CopyText = text };
            handler.Button = new Button
            {
                Content = "📋",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(88, 91, 112)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.PaddingProperty, new Thickness(4, 1, 4, 1));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            handler.Button.Template = template;

            handler.IsCopied = false;
            handler.Button.MouseEnter += handler.ShowCopyLabel;
            handler.Button.MouseLeave += handler.ResetCopyLabel;
            handler.Button.Click += handler.OnCopyClick;
            return handler.Button;
        }

        /// <summary>
        /// The previous spinner timer is stopped before being replaced, so only one spinner ticks
        /// at a time. The first frame is written immediately with one dot to match DotCount 1. With
        /// the default label, it reads the first frame, two spaces, then "Dalnero is thinking.".
        /// </summary>
        void StartThinking(string label = "Dalnero is thinking")
        {
            var spinner = new SpinnerHandler { Panel = this, Label = label };
            spinnerTimer?.Stop();
            spinner.FrameIndex = 0;
            spinner.DotCount = 1;
            PlaceholderText.Text = SpinnerFrames[0] + "  " + spinner.Label + ".";
            InputBorder.Visibility = Visibility.Visible;
            spinnerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            spinnerTimer.Tick += spinner.OnSpinnerTick;
            spinnerTimer.Start();
        }

        /// <summary>
        /// Setting spinnerTimer to null lets the next StartThinking skip stopping an old timer.
        /// </summary>
        void StopThinking()
        {
            spinnerTimer?.Stop();
            spinnerTimer = null;
            InputBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each call adds a new bubble row to MessageStack. analyzingText holds that bubble's
        /// TextBox so the spinner's tick handler can update it.
        /// </summary>
        void ShowAnalyzing()
        {
            var spinner = new AnalyzingSpinnerHandler { Panel = this, FrameIndex = 0, DotCount = 1 };
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            var bubble = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 61, 42)),
                CornerRadius = new CornerRadius(4, 12, 12, 12),
                Padding = new Thickness(10, 8, 10, 8),
                MaxWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            analyzingText = CreateSelectableText(SpinnerFrames[0] + "  Dalnero is analyzing your model.",
                new SolidColorBrush(Color.FromRgb(205, 214, 244)), "Segoe UI");
            bubble.Child = analyzingText;
            row.Children.Add(bubble);
            MessageStack.Children.Add(row);
            ChatScroller.ScrollToBottom();

            analysisTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            analysisTimer.Tick += spinner.OnAnalyzingTick;
            analysisTimer.Start();
        }

        /// <summary>
        /// Stopping the timer freezes the spinner text. The bubble row itself stays in
        /// MessageStack.
        /// </summary>
        void HideAnalyzing()
        {
            analysisTimer?.Stop();
            analysisTimer = null;
            analyzingText = null;
        }

        /// <summary>
        /// ActionPair holds onRun and onDelete, and the two buttons forward their clicks to it. The
        /// card itself is never removed here.
        /// </summary>
        void AddScriptCard(string title, string code, Action onRun, Action onDelete)
        {
            var actions = new ActionPair { PrimaryAction = onRun, SecondaryAction = onDelete };
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            var bubble = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 61, 42)),
                CornerRadius = new CornerRadius(4, 12, 12, 12),
                Padding = new Thickness(10, 8, 10, 8),
                MaxWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            // Code longer than 60 characters is cut to its first 60 characters plus "…". For
            // example, 100 characters shows 60 plus the ellipsis, while exactly 60 characters is
            // shown whole.
            string preview = code.Length > 60 ? code.Substring(0, 60) + "…" : code;
            content.Children.Add(new TextBlock
            {
                Text = preview,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 156, 170)),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4)
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var runButton = new Button
            {
                Content = "▶ Run",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                Background = new SolidColorBrush(Color.FromRgb(166, 227, 161)),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            runButton.Click += actions.OnPrimaryClick;
            buttons.Children.Add(runButton);

            var deleteButton = new Button
            {
                Content = "🗑",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168)),
                Background = new SolidColorBrush(Color.FromRgb(49, 50, 68)),
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            deleteButton.Click += actions.OnSecondaryClick;
            buttons.Children.Add(deleteButton);

            content.Children.Add(buttons);
            bubble.Child = content;
            row.Children.Add(bubble);
            MessageStack.Children.Add(row);
            ChatScroller.ScrollToBottom();
        }
    }
}
