/*
 * Provides the small helper objects the chat panel hands to LINQ queries, timers and event
 * handlers, each holding as fields the state its callback needs. Model replies go through
 * ReplyHandler or RetryReplyHandler. These split off an execute block, then handle an empty or
 * stalling reply, store a clarifying question, hold a delete script behind yes/no buttons, or
 * start the script with StartRaise. Several classes poll on DispatcherTimer ticks, for the
 * project-open briefing, pending PDF imports and screenshot capture; each gives up after a fixed
 * limit and waits while the panel has an open decision. RaiseRequest passes a finished raise back
 * to the panel and checks a nonce first, so only the current command's result is handled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Clicking send does no work here; all of it goes through EnsureReadyAsync, so send
        /// behaviour is changed there.
        /// </summary>
        private async void OnSendClick(object sender, RoutedEventArgs e) => await EnsureReadyAsync();

        /// <summary>
        /// Static methods passed as method-group delegates to LINQ calls. Several have identical
        /// bodies, such as the three system-role checks and the four user-prompt checks, so editing
        /// one leaves the others unchanged.
        /// </summary>
        private static class PredicateCache
        {
            internal static bool IsNotSystemMessage(ChatMessage message) => message.Role != "system";
            internal static string TrimText(string text) => text.Trim();
            internal static bool HasText(string text) => text.Length > 0;
            /// <summary>
            /// The display name is wrapped in literal double quotes for use inside a message.
            /// </summary>
            internal static string QuotedEntryLabel(VaultEntry entry) => "\"" + GetDisplayName(entry) + "\"";
            /// <summary>
            /// The display name fills both items of the pair, so the label and its value are the
            /// same text.
            /// </summary>
            internal static (string, string) EntryLabelPair(VaultEntry entry) => (GetDisplayName(entry), GetDisplayName(entry));
            internal static bool IsNotSystemRole(ChatMessage message) => message.Role != "system";
            internal static bool IsVisibleMessage(ChatMessage message) => message.Role != "system";
            /// <summary>
            /// Projects a message into an anonymous object whose members are named role and
            /// content, so a JSON serializer writes each message as an object with exactly those
            /// two keys.
            /// </summary>
            internal static object ToRolePair(ChatMessage message) => new { role = message.Role, content = message.content };
            internal static string TrimEndCarriageReturn(string line) => line.TrimEnd('\r').Trim();
            internal static bool IsNonEmptyText(string text) => text.Length > 0;
            internal static bool ContainsQuestionMark(string text) => text.Contains('?');
            /// <summary>
            /// Passes user-role messages unless their content starts with the "[Script result]"
            /// prefix; content must be non-null, because StartsWith is called on it.
            /// </summary>
            internal static bool IsUserMessageNotResult(ChatMessage message) => message.Role == "user" && !message.content.StartsWith("[Script result]");
            internal static bool IsUserPromptMessage(ChatMessage message) => message.Role == "user" && !message.content.StartsWith("[Script result]");
            internal static bool IsPlainUserMessage(ChatMessage message) => message.Role == "user" && !message.content.StartsWith("[Script result]");
            /// <summary>
            /// Matches the entry whose Id is A1-23 in any casing, and counts a null or empty Status
            /// as ready along with DONE and READY; any other Status fails.
            /// </summary>
            internal static bool IsA123EntryReady(VaultEntry entry) =>
                string.Equals(entry.Id, "A1-23", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(entry.Status) || entry.Status == "DONE" || entry.Status == "READY");
            /// <summary>
            /// Takes the first capture group, upper-cased with the invariant culture so the result
            /// does not depend on the user's locale; a group that took no part in the match gives
            /// an empty string.
            /// </summary>
            internal static string ExtractUpperGroup(Match match) => match.Groups[1].Value.ToUpperInvariant();
            /// <summary>
            /// Type is trimmed and compared ignoring case, so " String " counts; a null Type yields
            /// null through ?. and fails the comparison instead of throwing.
            /// </summary>
            internal static bool IsRequiredStringParam(VaultParam param) => param.Required && string.Equals(param.Type?.Trim(), "string", StringComparison.OrdinalIgnoreCase);
            internal static bool IsUserTurn(ChatMessage message) => message.Role == "user" && !message.content.StartsWith("[Script result]");
            /// <summary>
            /// The pattern is anchored with ^ and $, so only a word that is exactly one of the
            /// listed fillers is dropped; "the" is removed, "there" is kept.
            /// </summary>
            internal static bool IsNotFillerWord(string word) => !Regex.IsMatch(word, "^(?:please|can|could|you|hey|now|the|a|an|my|me|for|to|of|in|on)$", RegexOptions.IgnoreCase);
            internal static bool HasNoTitle(SavedScript script) => string.IsNullOrWhiteSpace(script.Title);
            internal static bool IsB311Entry(VaultEntry entry) => string.Equals(entry.Id, "B3-11", StringComparison.OrdinalIgnoreCase);
            internal static bool IsB204Entry(VaultEntry entry) => string.Equals(entry.Id, "B2-04", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Splits only on spaces and drops empty pieces, so "Tag  All Walls" gives tag, all,
            /// walls; tabs and other whitespace stay inside words.
            /// </summary>
            internal static IEnumerable<string> SplitLowerWords(string phrase) => phrase.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            internal static bool EntryModifiesModel((VaultEntry, int) ranked) => ranked.Item1.ModifiesModel;
            internal static VaultEntry ExtractEntry((VaultEntry, int) ranked) => ranked.Item1;
            internal static string EntryId(VaultEntry entry) => entry.Id;
            internal static bool IsC107Entry(VaultEntry entry) => string.Equals(entry.Id, "C1-07", StringComparison.OrdinalIgnoreCase);
            internal static bool IsD201Entry(VaultEntry entry) => string.Equals(entry.Id, "D2-01", StringComparison.OrdinalIgnoreCase);
            internal static bool IsB117Entry(VaultEntry entry) => string.Equals(entry.Id, "B1-17", StringComparison.OrdinalIgnoreCase);
            internal static bool IsB227Entry(VaultEntry entry) => string.Equals(entry.Id, "B2-27", StringComparison.OrdinalIgnoreCase);
            internal static bool IsNotInGlossary(string word) => !StopWords.Contains(word);
            internal static bool IsNotInGlossaryPhrase(string word) => !StopWords.Contains(word);
        }

        /// <summary>
        /// Keeps non-system messages except one particular instance. ReferenceEquals drops only
        /// that same object, so a copy with equal role and content still passes.
        /// </summary>
        private sealed class ExcludedMessageFilter
        {
            public ChatMessage ExcludedMessage;

            internal bool IsOtherMessage(ChatMessage message) => message.Role != "system" && !ReferenceEquals(message, ExcludedMessage);
        }

        /// <summary>
        /// Routes a model reply to the prompt in UserText; Reply, Panel and UserText must be set
        /// before Run. IsHandled is written only on the empty or stalling branch and stays false
        /// otherwise.
        /// </summary>
        private sealed class ReplyHandler
        {
            public string Reply;
            public ChatPanel Panel;
            public bool IsHandled;
            public string UserText;

            internal void Run()
            {
                (string reply, string script) = SplitExecuteBlock(Reply);
                if (IsEmptyOrStalling(script, reply))
                {
                    // HandleEmptyResponse decides what to do with an empty or stalling reply, and
                    // its result goes out through IsHandled for the caller.
                    IsHandled = Panel.HandleEmptyResponse(UserText);
                }
                else if (script == null && IsModelQuestion(reply))
                {
                    // A script-less reply that asks something is treated as a clarifying question.
                    // The reply and the prompt are stored as the pending clarification, and
                    // attemptCount is reset so the answer starts a fresh attempt cycle.
                    Panel.modelQuestion = reply;
                    Panel.modelQuestionRequest = UserText;
                    Panel.attemptCount = 0;
                    LogRoutingEvent(UserText, 0, null, "CLARIFY-ASK");
                    Panel.AddMessage("assistant", FilterUnsupportedReply(reply));
                }
                else
                {
                    // AddExecuteMessage is called even when script is null, before the prose is
                    // filtered for display.
                    Panel.AddExecuteMessage(script, reply);
                    // The empty-reply strike counter is reset only when a script arrived, so a
                    // prose-only reply does not clear earlier strikes.
                    if (script != null) Panel.emptyResponseStrikes = 0;
                    string text = FilterUnsupportedReply(reply);
                    // Filtered text containing a failure phrase is never shown; the fallback line
                    // appears only when there is also no script.
                    if (HasFailurePhrase(text))
                    {
                        if (script == null) Panel.AddMessage("assistant", "I didn't get a usable answer for that one. Try rephrasing, or tell me what to check.");
                    }
                    else if (!string.IsNullOrWhiteSpace(text))
                    {
                        Panel.AddMessage("assistant", text);
                    }
                    if (script != null)
                    {
                        // A script that matches a delete intent is parked in
                        // pendingDestructiveScript and waits for the yes/no buttons. Every other
                        // script starts straight away. The prompt is kept in pendingDestructiveRequest so
                        // the confirmation can be tied back to the request.
                        if (MatchesDestructiveIntent(UserText, script))
                        {
                            Panel.pendingDestructiveScript = script;
                            Panel.pendingDestructiveRequest = UserText;
                            LogRoutingEvent(UserText, 0, null, "GATED-DESTRUCTIVE");
                            Panel.AddMessage("assistant", "This will delete elements from the model. Run it? Undo (Ctrl+Z) will restore them.");
                            Panel.AddSuggestionButtons(new List<(string, string)> { ("Yes, run it", "yes"), ("No", "no") });
                        }
                        else
                        {
                            Panel.StartRaise(script, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a reply to a follow-up turn and uses Panel.lastPrompt as the request. Unlike
        /// ReplyHandler, it also strips log lines from shown text, resets attemptCount after a
        /// prose-only answer, and limits how many continuation chains may start.
        /// </summary>
        private sealed class RetryReplyHandler
        {
            public string RawReply;
            public ChatPanel Panel;
            public bool IsHandled;
            public bool IsFinalAttempt;

            internal void Run()
            {
                (string reply, string script) = SplitExecuteBlock(RawReply);
                if (IsEmptyOrStalling(script, reply))
                {
                    IsHandled = Panel.HandleEmptyResponse(Panel.lastPrompt);
                }
                else if (script == null && IsModelQuestion(reply))
                {
                    Panel.modelQuestion = reply;
                    Panel.modelQuestionRequest = Panel.lastPrompt;
                    Panel.attemptCount = 0;
                    LogRoutingEvent(Panel.lastPrompt, 0, null, "CLARIFY-ASK");
                    Panel.AddMessage("assistant", FilterLogLines(FilterUnsupportedReply(reply)));
                }
                else
                {
                    Panel.AddExecuteMessage(script, reply);
                    if (script != null) Panel.emptyResponseStrikes = 0;
                    string text = FilterLogLines(FilterUnsupportedReply(reply));
                    // Without a script the turn ends here: the text or a fallback is shown,
                    // attemptCount returns to 0, and EnsureSuggestions is called.
                    if (script == null)
                    {
                        if (HasFailurePhrase(text) || string.IsNullOrWhiteSpace(text))
                            Panel.AddMessage("assistant", "I didn't get a usable answer for that one. Try rephrasing, or tell me what to check.");
                        else
                            Panel.AddMessage("assistant", text);
                        Panel.attemptCount = 0;
                        Panel.EnsureSuggestions();
                    }
                    else
                    {
                        // Prose is shown only on attempt 0 of a cycle, so later attempts that
                        // bring a script do not repeat commentary.
                        if (Panel.attemptCount == 0 && !HasFailurePhrase(text) && !string.IsNullOrWhiteSpace(text))
                            Panel.AddMessage("assistant", text);
                        // On the final attempt the script is never run; only EnsureSuggestions is
                        // called.
                        if (!IsFinalAttempt)
                        {
                            if (Panel.attemptCount == 0)
                            {
                                // continuationCount rises each time attempt 0 starts a script. At
                                // 0 and at 1 the script runs and the count goes up; the third such
                                // cycle finds 2, stops, logs LOOP-CAP and resets the count to 0.
                                if (Panel.continuationCount >= 2)
                                {
                                    Panel.AddMessage("assistant", "I couldn't get a clear answer for that one.");
                                    // Tabs and newlines in the prompt become spaces, so each
                                    // tab-separated log record stays on one line with fixed
                                    // columns.
                                    AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tLOOP-CAP\t{Panel.lastPrompt.Replace('\t', ' ').Replace('\n', ' ')}");
                                    Panel.continuationCount = 0;
                                    Panel.EnsureSuggestions();
                                    return;
                                }
                                Panel.continuationCount++;
                            }
                            if (MatchesDestructiveIntent(Panel.lastPrompt, script))
                            {
                                Panel.pendingDestructiveScript = script;
                                Panel.pendingDestructiveRequest = Panel.lastPrompt;
                                LogRoutingEvent(Panel.lastPrompt, 0, null, "GATED-DESTRUCTIVE");
                                Panel.AddMessage("assistant", "This will delete elements from the model. Run it? Undo (Ctrl+Z) will restore them.");
                                Panel.AddSuggestionButtons(new List<(string, string)> { ("Yes, run it", "yes"), ("No", "no") });
                            }
                            else
                            {
                                Panel.StartRaise(script, null);
                            }
                        }
                        else
                        {
                            Panel.EnsureSuggestions();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Carries the panel and project name into the briefing poll. Each StartPollTimer call
        /// builds a new BriefingPoll and timer, so two calls poll independently.
        /// </summary>
        private sealed class MorningBriefingRunner
        {
            public ChatPanel Panel;
            public string ProjectName;

            internal void StartPollTimer()
            {
                BriefingPoll tick = new BriefingPoll();
                tick.Runner = this;
                tick.TickCount = 0;
                // A 3-second interval with the 15-tick limit in OnPollTick gives roughly 45
                // seconds of polling before giving up.
                tick.Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                tick.Timer.Tick += tick.OnPollTick;
                tick.Timer.Start();
            }
        }

        private sealed class BriefingPoll
        {
            public int TickCount;
            public DispatcherTimer Timer;
            public MorningBriefingRunner Runner;

            internal void OnPollTick(object sender, EventArgs e)
            {
                // TickCount rises before the check, so ticks 1 to 15 may try and tick 16 stops the
                // timer without any message.
                TickCount++;
                if (TickCount > 15)
                {
                    Timer.Stop();
                    return;
                }
                ChatPanel panel = Runner.Panel;
                // Each early return keeps the timer running, so the briefing waits for a tick with
                // input enabled and no poll, gated entry, destructive confirmation or parameter
                // prompt open.
                if (!panel.InputBox.IsEnabled) return;
                if (panel.pollTimer?.IsEnabled ?? false) return;
                if (panel.GatedEntries.Count > 0) return;
                if (panel.pendingDestructiveScript != null) return;
                if ((panel.PendingParams?.Count ?? 0) > 0) return;
                // The timer stops before the vault lookup, so the briefing is tried once; with no
                // ready A1-23 entry it is skipped, not retried.
                Timer.Stop();
                VaultEntry entry = panel.LoadVaultEntries().FirstOrDefault(PredicateCache.IsA123EntryReady);
                if (entry == null) return;
                // Logged with score 100 and the BRIEFING tag, using a pseudo-prompt that names the
                // project because there is no typed request.
                LogRoutingEvent("(project opened: " + Runner.ProjectName + ")", 100, entry.CsharpFile, "BRIEFING");
                panel.RunScript(entry.CsharpFile, null, null);
            }
        }

        /// <summary>
        /// Finds an entry by script file, either by its full normalized path or by file name only.
        /// ExpectedFile and ExpectedFileName must already be normalized by the caller, since only
        /// the entry side passes through NormalizePath here.
        /// </summary>
        private sealed class CsharpFileMatcher
        {
            public string ExpectedFile;
            public string ExpectedFileName;

            internal bool MatchesFullPath(VaultEntry entry) => string.Equals(NormalizePath(entry.CsharpFile), ExpectedFile, StringComparison.OrdinalIgnoreCase);
            internal bool MatchesFileName(VaultEntry entry) => string.Equals(Path.GetFileName(NormalizePath(entry.CsharpFile)), ExpectedFileName, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class PdfPickContext
        {
            public ChatPanel Panel;
            public Process RunningProcess;

            /// <summary>
            /// Exited is not raised on the UI thread here, so the report is queued on the panel's
            /// dispatcher before it touches chat messages.
            /// </summary>
            internal void OnProcessExited(object sender, EventArgs e) => Panel.Dispatcher.BeginInvoke(new Action(ReportTooMuchDetail));

            internal void ReportTooMuchDetail()
            {
                try
                {
                    // Any exception from reading ExitCode is swallowed, and finally still disposes
                    // the process, so this context owns RunningProcess and nothing may use it
                    // after the report.
                    try
                    {
                        // Only exit code 125 produces a message; every other exit code, success
                        // included, is silent.
                        if (RunningProcess.ExitCode == 125)
                            Panel.AddMessage("assistant", "This drawing has too much detail for me to load. In Revit, turn off hatches and fill patterns in the view, export the PDF again, and retry.");
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    RunningProcess.Dispose();
                }
            }
        }

        private sealed class PdfImportWatch
        {
            public DateTime StartedAt;
            public ChatPanel Panel;

            internal void OnPdfWatchTick(object sender, EventArgs e)
            {
                try
                {
                    // StartedAt is compared with UtcNow, so it must come from DateTime.UtcNow.
                    // After 30 minutes the panel's shared PdfTimer is stopped, since this class
                    // holds no timer of its own.
                    if ((DateTime.UtcNow - StartedAt).TotalMinutes > 30)
                    {
                        Panel.PdfTimer.Stop();
                        return;
                    }
                    // A null pollTimer counts as not busy.
                    bool busy = Panel.AwaitingClarification || (Panel.pollTimer?.IsEnabled ?? false);
                    bool pending = Panel.pendingDestructiveScript != null
                        || Panel.GatedEntries.Count > 0
                        || !string.IsNullOrEmpty(Panel.PendingClarifyEntry)
                        || Panel.modelQuestion != null;
                    // A pending PDF import is offered only when none is waiting already, nothing is
                    // running and no confirmation, gated entry, clarification or model question is
                    // waiting. This keeps the offer from interrupting an open decision.
                    if (Panel.pendingPdfScript == null && !busy && !pending && File.Exists(PdfImportResultPath))
                        Panel.OfferPendingPdfImport();
                }
                catch (Exception)
                {
                }
            }
        }

        private sealed class ScreenshotPollContext
        {
            public DispatcherTimer Timer;
            public ChatPanel Panel;
            public DateTime StartedAt;

            internal async void OnScreenshotTick(object sender, EventArgs e)
            {
                // FindScreenshotFile returns null until a capture appears, and each tick checks
                // once.
                string screenshotPath = FindScreenshotFile();
                if (screenshotPath != null)
                {
                    // The timer stops before the awaited work, so another tick cannot read the
                    // same file while ProcessQueueAsync is still running.
                    Timer.Stop();
                    try
                    {
                        byte[] imageBytes = File.ReadAllBytes(screenshotPath);
                        // The image is kept as base64 in pendingScreenshot and the file is
                        // deleted, so later polls do not find the same capture again.
                        Panel.pendingScreenshot = Convert.ToBase64String(imageBytes);
                        File.Delete(screenshotPath);
                        // A fixed prompt is placed in InputBox and sent through ProcessQueueAsync,
                        // so the screenshot takes the same path as typed text, with
                        // suppressNotices set first.
                        Panel.suppressNotices = true;
                        Panel.InputBox.Text = "Here is a screenshot of my current Revit view. Describe what you see, identify any issues, and suggest improvements.";
                        await Panel.ProcessQueueAsync();
                    }
                    catch (Exception ex)
                    {
                        Panel.AddMessage("tool", "⚠\uFE0F Failed to read screenshot: " + ex.Message);
                    }
                }
                else if ((DateTime.UtcNow - StartedAt).TotalSeconds >= 15)
                {
                    Timer.Stop();
                    Panel.AddMessage("tool", "⏰ Screenshot capture timed out. Click in the Revit canvas and try again.");
                }
            }
        }

        /// <summary>
        /// Polls for a capture like ScreenshotPollContext, but copies the file to the desktop
        /// instead of sending it to the model.
        /// </summary>
        private sealed class CapturePollContext
        {
            public DispatcherTimer Timer;
            public ChatPanel Panel;
            public DateTime StartedAt;

            internal void OnSaveTick(object sender, EventArgs e)
            {
                string screenshotPath = FindScreenshotFile();
                if (screenshotPath != null)
                {
                    Timer.Stop();
                    try
                    {
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        // The name carries local time to the second, so a second save within the
                        // same second overwrites the first, because File.Copy is called with
                        // overwrite true.
                        string fileName = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                        string target = Path.Combine(desktop, fileName);
                        File.Copy(screenshotPath, target, true);
                        // The source is deleted only after a successful copy. If the copy throws,
                        // the capture file stays, but the timer has already stopped.
                        File.Delete(screenshotPath);
                        Panel.AddMessage("tool", "📸 Saved → " + target);
                    }
                    catch (Exception ex)
                    {
                        Panel.AddMessage("tool", "⚠\uFE0F Failed to save screenshot: " + ex.Message);
                    }
                }
                else if ((DateTime.UtcNow - StartedAt).TotalSeconds >= 15)
                {
                    Timer.Stop();
                    Panel.AddMessage("tool", "⏰ Screenshot capture timed out. Click in the Revit canvas and try again.");
                }
            }
        }

        /// <summary>
        /// Shared by every item built for one playbook list: the panel, plus the scripts as they
        /// were loaded when the list was built.
        /// </summary>
        private sealed class PlaybookContext
        {
            public ChatPanel Panel;
            public List<SavedScript> Scripts;
        }

        private sealed class PlaybookItemContext
        {
            public int Index;
            public SavedScript Script;
            public PlaybookContext Context;

            /// <summary>
            /// Runs the script at Index in the shared list, not the Script field, so Index must
            /// still point at this item in Context.Scripts.
            /// </summary>
            internal void RunScript()
            {
                Context.Panel.StartRaise(Context.Scripts[Index].Code, null);
            }

            internal void DeleteScript()
            {
                // Reloads from disk and removes the entry that matches the captured Script, so an
                // earlier delete from the same list does not shift it; one no longer on disk is
                // ignored. A write failure is reported instead of the confirmation message.
                List<SavedScript> scripts = LoadSavedScripts();
                // A saved entry matches only when Name, SavedAt and Code all equal the captured
                // Script, so two saves with one name but different code or time stay separate.
                int at = scripts.FindIndex(s => s.Name == Script.Name && s.SavedAt == Script.SavedAt && s.Code == Script.Code);
                if (at >= 0)
                {
                    scripts.RemoveAt(at);
                    try
                    {
                        File.WriteAllText(SavedScriptsPath, JsonConvert.SerializeObject(scripts, Formatting.Indented), Encoding.UTF8);
                        Context.Panel.AddMessage("tool", "🗑 Deleted: " + FormatSavedLabel(Script));
                    }
                    catch (Exception ex)
                    {
                        Context.Panel.AddMessage("tool", "⚠\uFE0F Failed to delete: " + ex.Message);
                    }
                }
            }
        }

        private sealed class ElevationPromptContext
        {
            public string Source;

            /// <summary>
            /// Both checks are ordinal, case-sensitive substring tests on Source, which must be
            /// non-null.
            /// </summary>
            internal bool SourceContainsText(string text) => Source.Contains(text);
            internal bool SourceContainsToken(string token) => Source.Contains(token);
        }

        /// <summary>
        /// Compares raw paths ignoring case without NormalizePath, unlike CsharpFileMatcher, so two
        /// spellings of the same path do not match here.
        /// </summary>
        private sealed class CsharpFileFilter
        {
            public string TargetFile;

            internal bool MatchesCsharpFile(VaultEntry entry) => string.Equals(entry.CsharpFile, TargetFile, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class IntentMatcher
        {
            public string[] Phrases;
            public int TurnCount;
            public string[] Keywords;

            /// <summary>
            /// A new ContainsPhraseMatcher carries candidate into the delegate, and each stored
            /// phrase is passed first to IsWithinEditDistance, with candidate second.
            /// </summary>
            internal bool AnyPhraseMatches(string candidate)
            {
                ContainsPhraseMatcher matcher = new ContainsPhraseMatcher();
                matcher.Phrase = candidate;
                return Phrases.Any(matcher.ContainsPhrase);
            }

            /// <summary>
            /// Keeps tuples whose int is at least TurnCount - 5; with TurnCount 12, values of 7 and
            /// up pass.
            /// </summary>
            internal bool IsRecentEntry((VaultEntry, int) candidate) => candidate.Item2 >= TurnCount - 5;

            /// <summary>
            /// Counts distinct lower-cased words from all intent phrases that are in Keywords and
            /// not stop words. Phrases "tag walls" and "tag doors" with Keywords {tag, doors} give
            /// 2, because tag counts once. Keywords.Contains is case-sensitive, so Keywords must be
            /// lower-case.
            /// </summary>
            internal int CountIntentWords(VaultEntry entry) =>
                entry.IntentPhrases.SelectMany(PredicateCache.SplitLowerWords).Distinct().Count(IsKeywordMatch);

            internal bool IsKeywordMatch(string word) => !StopWords.Contains(word) && Keywords.Contains(word);

            internal int GetEntryIntentCount((VaultEntry, int) candidate) => CountIntentWords(candidate.Item1);
        }

        private sealed class ContainsPhraseMatcher
        {
            public string Phrase;

            internal bool ContainsPhrase(string text) => IsWithinEditDistance(text, Phrase);
        }

        /// <summary>
        /// Recomputes the count through Matcher for each candidate, so Matcher's Keywords must be
        /// the same ones that produced ExpectedCount.
        /// </summary>
        private sealed class IntentCountFilter
        {
            public int ExpectedCount;
            public IntentMatcher Matcher;

            internal bool HasExpectedIntentCount((VaultEntry, int) candidate) => Matcher.CountIntentWords(candidate.Item1) == ExpectedCount;
        }

        private sealed class ContainsTextFilter
        {
            public string Text;

            internal bool TextContains(string value) => Text.Contains(value);
        }

        private sealed class ReadyEntryIdFilter
        {
            public string EntryId;

            /// <summary>
            /// Applies the same readiness rule as PredicateCache.IsA123EntryReady, but to an id
            /// supplied at run time.
            /// </summary>
            internal bool IsReadyEntryWithId(VaultEntry entry) =>
                string.Equals(entry.Id, EntryId, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(entry.Status) || entry.Status == "DONE" || entry.Status == "READY");
        }

        private sealed class AvailableEntryIdFilter
        {
            public string EntryId;

            internal bool IsAvailableEntryWithId(VaultEntry entry) =>
                string.Equals(entry.Id, EntryId, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(entry.Status) || entry.Status == "DONE" || entry.Status == "READY");
        }

        private sealed class WallPaintContext
        {
            public string Text;

            /// <summary>
            /// word is inserted into the pattern as is, so it must contain no regex metacharacters.
            /// The \b anchors make "wall" match in "paint the wall" but not in "walls", and the
            /// match is case-sensitive.
            /// </summary>
            internal bool ContainsWholeWord(string word) => Regex.IsMatch(Text, "\\b" + word + "\\b");
        }

        private sealed class GateReplyContext
        {
            public string Text;

            /// <summary>
            /// The entry Id is lower-cased but Text is not, so Text must already be lower-case for
            /// an id such as B2-04 to be found.
            /// </summary>
            internal bool TextContainsEntryId(VaultEntry entry) => Text.Contains(entry.Id.ToLowerInvariant());
        }

        private sealed class OrdinalChoiceContext
        {
            public string[] Words;

            internal bool IsWordListed(string word) => Words.Contains(word);
        }

        private sealed class ItemListFilter
        {
            public List<string> Items;

            internal bool IsItemListed(string item) => Items.Contains(item);
        }

        private sealed class RaiseRequest
        {
            public string Text;
            public ChatPanel Panel;
            public string Nonce;
            public int CommandId;

            internal bool TextContainsIgnoreCase(string value) => Text.Contains(value, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Runs as a task continuation; Invoke blocks until RetryIfCurrent has run on the
            /// dispatcher, and any exception is logged as dropped instead of being rethrown.
            /// </summary>
            internal void OnRaiseCompleted(Task task)
            {
                try
                {
                    Panel.Dispatcher.Invoke(new Action(RetryIfCurrent));
                }
                catch (Exception ex)
                {
                    AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tTEST-RAISE-DELAY\tdropped: {ex.Message}");
                }
            }

            internal void RetryIfCurrent()
            {
                // The raise result is handled only if pendingNonce still equals the value
                // captured when the request was made. A newer command in the meantime makes this a
                // no-op, so a late completion cannot act on the wrong turn.
                if (Panel.pendingNonce != Nonce) return;
                Panel.HandleRaiseResult(CommandId);
            }
        }

        private sealed partial class ResultWatch
        {
            public DateTime StartedAt;
            public ChatPanel Panel;
            public DispatcherTimer Timer;
            public DateTime LastCheck;
            public bool IsReading;
            public int CommandId;
        }
    }
}
