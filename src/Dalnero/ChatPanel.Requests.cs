/*
 * Turns text typed in the chat pane into work. ProcessQueueAsync reads the input box and splits
 * text with several lines into a queue of at most ten steps. ContinueAsync then runs that queue
 * one step at a time. Each piece of text goes to RequestReplyAsync, which offers it first to the
 * pending-question handlers, then to PDF detection and script routing, and only then asks the
 * model. Fields shared across calls hold the state between them: pending scripts and gate entries,
 * the model question, and the step queue. A disabled attach button marks a request in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Dalnero
{
    public partial class ChatPanel
    {
        /// <summary>
        /// Twelve members in pairs, each base kind followed by its Alt form and numbered 0 to 11,
        /// so base kinds have even values and Alt kinds odd ones.
        /// </summary>
        private enum ParamKind
        {
            Primary = 0,
            PrimaryAlt = 1,
            Secondary = 2,
            SecondaryAlt = 3,
            Tertiary = 4,
            TertiaryAlt = 5,
            Quaternary = 6,
            QuaternaryAlt = 7,
            Quinary = 8,
            QuinaryAlt = 9,
            Senary = 10,
            SenaryAlt = 11,
        }

        private async Task RequestReplyAsync(string text)
        {
            var context = new MessageContext();
            context.Panel = this;
            context.Prompt = text;
            // Counters and lastPrompt are reset for every request, including replies to earlier
            // questions.
            this.continuationCount = 0;
            this.attemptCount = 0;
            this.lastPrompt = context.Prompt;
            // A running poll timer refuses the text before the try block, so the finally step with
            // OnRefreshDone does not run on this path.
            if (this.pollTimer != null && this.pollTimer.IsEnabled)
            {
                this.StopThinking();
                this.AddMessage("assistant", "Still working on the last one. Press Cancel to stop it, then send that again.");
                this.AttachButton.IsEnabled = true;
                this.ChatScroller.ScrollToBottom();
                return;
            }
            // Any open confirmation, pending destructive script, PDF import question, gate choice
            // or clarification means this text answers an earlier question, so it stays in the same
            // command and old history is kept.
            var isBusy = !(this.pendingDestructiveScript == null
                    && this.pendingPdfScript == null
                    && this.GatedEntries.Count <= 0
                    && string.IsNullOrEmpty(this.PendingClarifyEntry))
                || this.modelQuestion != null;
            if (!isBusy)
            {
                // A new command gets the next id, and messages matched by context.IsVisibleMessage
                // are dropped from ChatHistory; a reply to a pending question keeps both.
                this.currentCommandId = this.currentCommandId + 1;
                this.ChatHistory.RemoveAll(context.IsVisibleMessage);
            }
            // The user message is tagged with the command id, whether the id is new or kept.
            this.ChatHistory.Add(new ChatMessage { Role = "user", content = context.Prompt, Command = this.currentCommandId });
            try
            {
                // Pending-reply handlers run in a fixed order and the first one that accepts the
                // text ends the request; a reply such as "no" must reach the destructive or gate
                // handler before it can be read as a clarification or a new prompt. They are inside
                // the try, so a failed model call while answering a question is reported too.
                if (this.ResolveDestructiveReply(context.Prompt)
                    || this.ResolvePdfImportReply(context.Prompt)
                    || this.ResolveGateReply(context.Prompt)
                    || this.TryHandleClarifyReply(context.Prompt)
                    || await this.ResolveModelQuestionReplyAsync(context.Prompt))
                {
                    this.StopThinking();
                    this.AttachButton.IsEnabled = true;
                    this.ChatScroller.ScrollToBottom();
                    return;
                }
                // A prompt that looks like a PDF request opens the file picker instead of going to
                // routing or the model.
                if (LooksLikePdfRequest(context.Prompt))
                {
                    this.StopThinking();
                    this.AttachButton.IsEnabled = true;
                    this.OnPickPdfClick(null, null);
                    return;
                }
                var routed = new RoutedScriptAction();
                routed.Context = context;
                // The routed result is kept on a RoutedScriptAction so RunRoutedScript can be
                // invoked later as a plain Action.
                routed.ScriptFile = this.RouteUserMessage(routed.Context.Prompt);
                // RouteUserMessage fills GatedEntries; one match asks yes/no, with wording that
                // depends on whether GatedScore reached 90.
                if (this.GatedEntries.Count == 1)
                {
                    this.AddMessage("assistant", this.GatedScore >= 90
                        ? "Run \"" + GetDisplayName(this.GatedEntries[0]) + "\"? It changes the model."
                        : "This looks like \"" + GetDisplayName(this.GatedEntries[0]) + "\" but I'm not certain: confirm?");
                    this.AddSuggestionButtons(new List<(string, string)>
                    {
                        ("Yes, run it", "yes"),
                        ("No", "no")
                    });
                    return;
                }
                // Several matches become one button per entry plus "Neither"; the attach button
                // stays disabled until a reply arrives.
                if (this.GatedEntries.Count > 1)
                {
                    var choicesText = string.Join(" or ", this.GatedEntries.Select(entry => "\"" + GetDisplayName(entry) + "\""));
                    this.AddMessage("assistant", "This could be " + choicesText + ": which one?");
                    var choices = this.GatedEntries.Select(entry => (GetDisplayName(entry), GetDisplayName(entry))).ToList();
                    choices.Add(("Neither", "neither"));
                    this.AddSuggestionButtons(choices);
                    return;
                }
                // A routed script runs after a 1.5 second pause, on the UI thread, so the "On
                // it." message shows first.
                if (routed.ScriptFile != null)
                {
                    this.AddMessage("assistant", "On it.");
                    await Task.Delay(1500);
                    this.Dispatcher.Invoke(new Action(routed.RunRoutedScript));
                    return;
                }
                // No handler, PDF check or route took the text, so the model answers. If
                // ShouldRetryEmpty flags the first reply, one more reply is requested; the second
                // check's result is not acted on, so at most two model calls happen here.
                var reply = await this.GetModelReplyAsync();
                if (this.ShouldRetryEmpty(routed.Context.Prompt, reply))
                {
                    var followUp = await this.GetModelReplyAsync();
                    this.ShouldRetryEmpty(routed.Context.Prompt, followUp);
                }
            }
            catch (Exception ex)
            {
                // ClassifyError yields a (role, text) pair, e.g. a role for AddMessage plus the
                // wording. It is shown through the Dispatcher because this code may resume off the
                // UI thread after an await.
                var notice = new DeferredNoticeAction();
                notice.Context = context;
                var classified = ClassifyError(ex);
                notice.Role = classified.Item1;
                notice.Text = classified.Item2;
                this.Dispatcher.Invoke(new Action(notice.ShowDeferredNotice));
            }
            finally
            {
                // Runs after every path inside the try, including its early returns and a caught
                // error.
                this.Dispatcher.Invoke(new Action(context.OnRefreshDone));
            }
        }

        /// <summary>
        /// Entry point for the send button and suggestion buttons; a disabled attach button means a
        /// request is already in flight, so the call does nothing.
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            if (!this.AttachButton.IsEnabled)
            {
                return;
            }
            // Text is trimmed before the empty check, so input of only spaces or newlines is
            // ignored and the input box is left as it is.
            var userText = this.InputBox.Text.Trim();
            if (string.IsNullOrEmpty(userText))
            {
                return;
            }
            this.InputBox.Clear();
            this.AttachButton.IsEnabled = false;
            this.StartThinking("Dalnero is thinking");
            // Cleared on every send so EnsureSuggestions offers the chips again after the reply.
            this.suggestionsShown = false;
            // suppressNotices skips echoing the text once and is cleared on every send, so it only
            // affects the next send.
            if (!this.suppressNotices)
            {
                this.AddMessage("user", userText);
            }
            this.suppressNotices = false;
            // Same pending test as RequestReplyAsync. While anything is pending, even text with
            // several lines is sent whole as one reply and never split into steps.
            var hasPending = !(this.GatedEntries.Count <= 0
                    && this.pendingDestructiveScript == null
                    && this.pendingPdfScript == null
                    && string.IsNullOrEmpty(this.PendingClarifyEntry))
                || this.modelQuestion != null;
            if (!hasPending)
            {
                // A new queue replaces an unfinished one, and the unfinished one is reported as
                // stopped first.
                if (this.queuedSteps != null && this.queuedSteps.Count > 0)
                {
                    this.ReportStoppedSteps(true);
                }
                // Several lines run as a queue, one step at a time.
                var lines = new List<string>(
                    userText.Replace("\r\n", "\n").Split('\n')
                        .Select(line => line.Trim())
                        .Where(line => line.Length > 0));
                if (lines.Count > 1)
                {
                    List<string> overflow = null;
                    if (lines.Count > 10)
                    {
                        overflow = lines.Skip(10).ToList();
                        lines = lines.Take(10).ToList();
                    }
                    this.queuedSteps = lines;
                    this.currentStepIndex = 0;
                    this.isStepRunning = false;
                    var summary = new StringBuilder();
                    // For three lines the status reads "3 commands, one at a time" followed by "1.
                    // …", "2. …" and "3. …" on their own lines.
                    summary.Append(System.FormattableString.Invariant($"{lines.Count} commands, one at a time"));
                    for (var i = 0; i < lines.Count; i++)
                    {
                        summary.Append(System.FormattableString.Invariant($"\n{i + 1}. {lines[i]}"));
                    }
                    this.AddMessage("status", summary.ToString());
                    if (overflow != null)
                    {
                        this.AddMessage("notice", "I'll run the first 10; send the rest after.");
                    }
                    await this.ContinueAsync();
                    return;
                }
            }
            // A single line, or any text while something is pending, goes straight to
            // RequestReplyAsync.
            await this.RequestReplyAsync(userText);
        }

        // Runs the next queued step unless a script is still open, then the rest of the queue.
        private async Task ContinueAsync()
        {
            if (this.queuedSteps == null || this.queuedSteps.Count == 0)
            {
                return;
            }
            // An index past the end means every step ran; the queue is cleared and sending is
            // enabled again.
            if (this.currentStepIndex >= this.queuedSteps.Count)
            {
                var completedCount = this.queuedSteps.Count;
                this.queuedSteps = null;
                this.currentStepIndex = 0;
                this.isStepRunning = false;
                if (completedCount > 1)
                {
                    this.AddMessage("status", System.FormattableString.Invariant($"\u2713 All {completedCount} done"));
                }
                this.AttachButton.IsEnabled = true;
                return;
            }
            // A compound action still open pauses the queue; the index is not advanced, so the
            // same step runs when ContinueAsync is called again. Sending is enabled again, so an
            // open question can be answered and a cancelled wait does not leave the pane locked.
            if (this.IsCompoundBusy)
            {
                this.StopThinking();
                this.AttachButton.IsEnabled = true;
                return;
            }
            this.isStepRunning = true;
            var nextStep = this.queuedSteps[this.currentStepIndex];
            var current = this.currentStepIndex + 1;
            var total = this.queuedSteps.Count;
            // The index moves on before the step is awaited. With 3 steps and index 0 the status
            // reads "Step 1 of 3 · …" and the index becomes 1.
            this.currentStepIndex += 1;
            this.AddMessage("status", System.FormattableString.Invariant($"Step {current} of {total} · {nextStep}"));
            await this.RequestReplyAsync(nextStep);
            this.isStepRunning = false;
            // Calls itself after each step until the queue is finished or paused.
            await this.ContinueAsync();
        }

        private async Task<bool> ResolveModelQuestionReplyAsync(string userText)
        {
            if (this.modelQuestion == null)
            {
                return false;
            }
            // Trimmed, lowercased and stripped of trailing '.' or '!', so "Cancel!" and "No."
            // match the list below.
            var normalized = userText.Trim().ToLowerInvariant().TrimEnd('.', '!');
            var abort = new[]
            {
                "no", "n", "nope", "cancel", "stop", "abort", "never mind", "nevermind",
                "forget it", "don't", "dont"
            };
            // An abort word clears the question and returns false. RequestReplyAsync then treats
            // the same text as a new prompt, checking for a PDF request and routing it.
            if (abort.Contains(normalized))
            {
                this.modelQuestion = null;
                this.modelQuestionRequest = "";
                return false;
            }
            var question = this.modelQuestionRequest;
            // The answer is appended to the stored request, e.g. "request\nClarification: yes".
            var composed = question + "\nClarification: " + userText;
            var lastUser = this.ChatHistory.LastOrDefault(m => string.Equals(m.Role, "user", System.StringComparison.Ordinal));
            if (lastUser != null)
            {
                // Drops the latest user message, which is normally the one RequestReplyAsync just
                // added for this answer.
                this.ChatHistory.Remove(lastUser);
            }
            var lastAssistant = this.ChatHistory.LastOrDefault(m => string.Equals(m.Role, "assistant", System.StringComparison.Ordinal));
            if (lastAssistant != null)
            {
                // The composed text replaces the latest assistant message's content. With no
                // assistant message, it is added as a user message instead.
                lastAssistant.content = composed;
            }
            else
            {
                this.ChatHistory.Add(new ChatMessage { Role = "user", content = composed, Command = this.currentCommandId });
            }
            this.modelQuestion = null;
            this.modelQuestionRequest = "";
            this.lastPrompt = composed;
            // Logged with a fixed score of 100 and no script.
            LogRoutingEvent(userText, 100, null, "CLARIFY-REPLY");
            var answer = await this.GetModelReplyAsync();
            if (this.ShouldRetryEmpty(composed, answer))
            {
                var followUp = await this.GetModelReplyAsync();
                this.ShouldRetryEmpty(composed, followUp);
            }
            // Returning true tells RequestReplyAsync that the text was handled.
            return true;
        }

        private async Task ReconnectAsync()
        {
            this.StopRaise("RECONNECT");
            // The heartbeat file's write time is taken before reconnecting. A missing file gives
            // DateTime.MinValue, so any heartbeat file that exists afterwards counts as refreshed.
            var hbBefore = File.Exists(IdlingScriptRunner.HeartbeatFile)
                ? File.GetLastWriteTimeUtc(IdlingScriptRunner.HeartbeatFile)
                : System.DateTime.MinValue;
            string outcome;
            try
            {
                outcome = IdlingScriptRunner.Reconnect();
            }
            catch (System.Exception ex)
            {
                // Tabs and newlines in the message become spaces, so the tab-separated log line
                // below keeps its columns.
                outcome = "reconnect-failed:"
                    + ex.Message.Replace('\t', ' ').Replace('\n', ' ');
            }
            var healthy = false;
            // Checks every 250 ms for up to 3 seconds, about 12 checks, and stops at the first
            // newer heartbeat write.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
                if (File.Exists(IdlingScriptRunner.HeartbeatFile)
                    && File.GetLastWriteTimeUtc(IdlingScriptRunner.HeartbeatFile) > hbBefore)
                {
                    healthy = true;
                    break;
                }
            }
            // The log line has the local time, RECONNECT, the outcome and hb_refreshed, separated
            // by tabs.
            AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tRECONNECT\t{outcome}"
                + "\thb_refreshed=" + (healthy ? "true" : "false"));
            if (healthy) AddMessage("status", "Reconnected."); else AddMessage("assistant", "Still no response from Revit. If a Revit command or dialog is open, close it with Escape, then press Reconnect again.");
        }

        private async void OnReconnectClicked(object sender, RoutedEventArgs e)
        {
            await this.ReconnectAsync();
        }

        private async void OnSendClicked(object sender, RoutedEventArgs e)
        {
            await this.ProcessQueueAsync();
        }

        private async void OnRunClicked(object sender, RoutedEventArgs e)
        {
            var label = (sender as Button)?.Tag as string;
            if (label != null)
            {
                // A Tag such as "vault:Foo" runs the script "Foo" directly, skipping the input
                // box, the queue and the attach-button check.
                if (label.StartsWith("vault:", System.StringComparison.OrdinalIgnoreCase))
                {
                    var command = label.Substring(6);
                    this.RunScript(command, null, null);
                    return;
                }
                // Any other Tag is placed in the input box and sent as typed text, so it is
                // ignored while a request is in flight.
                this.InputBox.Text = label;
                await this.ProcessQueueAsync();
            }
        }
    }
}
