/*
 * Routes a chat request to a stored vault script without calling a model. Fixed keyword shortcuts
 * are tried first. After them, each usable entry is scored by its intent phrases, with
 * typo-tolerant word matching. A match that changes the model can open a confirmation gate instead
 * of running; GatedEntries, GatedRequest and GatedScore hold that gate until ResolveGateReply
 * reads the user's next message. Destructive scripts and PDF imports have their own pending fields
 * and reply handlers. OfferPendingPdfImport fills the pending PDF state from a result file and a
 * script file, and ResolvePdfImportReply consumes it. Routing outcomes, gate replies and token
 * counts are appended as tab-separated lines to routing.log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Dalnero
{
    public partial class ChatPanel : System.Windows.Controls.UserControl,
        IDockablePaneProvider
    {
        /// <summary>
        /// Offline lookup for a vault recipe matching the request. Runs the fixed shortcuts first,
        /// then scores every usable entry by its intent phrases. Returns the script to run, or null
        /// when nothing matched or a confirmation gate was opened.
        /// </summary>
        private string RouteUserMessage(string userMessage)
        {
            List<VaultEntry> entries = LoadVaultEntries();
            // With no vault entries at all, nothing can match, so the request falls through to the
            // caller as unrouted.
            if (entries.Count == 0) return null;

            string lower = userMessage.ToLowerInvariant();
            // These raw keywords keep their hyphens and are used only for the tie-break below;
            // scoring uses the normalized words built later.
            string[] keywords = lower.Split(new[] { ' ', ',', '.', '?', '!' }, StringSplitOptions.RemoveEmptyEntries);

            // Shortcuts run in array order and the first non-null file wins, so moving an entry in
            // this list changes which recipe a request reaches. Each shortcut receives the
            // lowercased request.
            Func<string, List<VaultEntry>, string>[] shortcuts =
            {
                FindElevationTarget,
                FindScheduleColumnEntry,
                FindSheetPlacementTarget,
                FindExportEntry,
                FindDoorEntry,
                FindRemoveElevationEntry,
                FindOpenSheetEntry,
                FindScaleEntry,
                FindTemplateEntry,
                FindWallPaintEntry
            };
            foreach (Func<string, List<VaultEntry>, string> shortcut in shortcuts)
            {
                string file = shortcut(lower, entries);
                // A shortcut hit skips phrase scoring entirely and is handed to RunOrGateEntry
                // with the original-cased message.
                if (file != null) return RunOrGateEntry(userMessage, file, entries);
            }

            // Hyphens become spaces and whitespace runs collapse, so "re-number  sheets" and "re
            // number sheets" compare equal. Each phrase is normalized the same way below.
            string normalized = Regex.Replace(lower.Replace('-', ' '), "\\s+", " ").Trim();
            string[] requestWords = normalized.Split(new[] { ' ', ',', '.', '?', '!' }, StringSplitOptions.RemoveEmptyEntries);
            var candidates = new List<(VaultEntry Entry, int Score)>();
            int bestScore = 0;

            foreach (VaultEntry entry in entries)
            {
                // Only entries with an empty status, "DONE" or "READY" are considered; any other
                // status drops the entry from scoring. The shortcut helpers below apply the same
                // rule.
                if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY")
                    continue;

                int score = 0;
                foreach (string phrase in entry.IntentPhrases)
                {
                    string normalizedPhrase = Regex.Replace(phrase.ToLowerInvariant().Replace('-', ' '), "\\s+", " ").Trim();
                    // A phrase that appears verbatim (as a substring) in the normalized request
                    // scores 100 and ends the phrase loop for this entry.
                    if (normalized.Contains(normalizedPhrase))
                    {
                        score = 100;
                        break;
                    }
                    string[] phraseWords = normalizedPhrase.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A phrase word counts as hit when any request word equals it or is within the
                    // typo allowance of IsWithinEditDistance.
                    int hits = phraseWords.Count(word => requestWords.Any(requestWord => IsWithinEditDistance(requestWord, word)));
                    // Every word hit scores 75, and at least half the words rounded up scores 50.
                    // For a three-word phrase, n/2 + n%2 = 1 + 1 = 2, so two hits give 50 and
                    // three give 75. For a two-word phrase one hit already gives 50.
                    int phraseScore = hits == phraseWords.Length ? 75
                                    : hits >= phraseWords.Length / 2 + phraseWords.Length % 2 ? 50 : 0;
                    if (phraseScore > score) score = phraseScore;
                }
                // Only 75 and 100 qualify as candidates. A 50 can still raise bestScore, but that
                // only shows up in the log line when no entry qualified.
                if (score >= 75) candidates.Add((entry, score));
                if (score > bestScore) bestScore = score;
            }

            if (candidates.Count == 0)
            {
                LogRoutingEvent(userMessage, bestScore, null, null);
                return null;
            }

            // Once any candidate exists, bestScore is 75 or 100, so top holds every candidate tied
            // at that best score.
            List<(VaultEntry Entry, int Score)> top = candidates.Where(c => c.Score == bestScore).ToList();
            if (top.Count > 1)
            {
                // Tie-break: counts how many raw request keywords appear as substrings in any of
                // the entry's lowercased intent phrases. Top is narrowed to the entries with the
                // highest count.
                Func<VaultEntry, int> keywordHits = e =>
                    keywords.Count(k => e.IntentPhrases.Any(p => p.ToLowerInvariant().Contains(k)));
                int most = top.Max(c => keywordHits(c.Entry));
                List<(VaultEntry Entry, int Score)> narrowed = top.Where(c => keywordHits(c.Entry) == most).ToList();
                if (narrowed.Count >= 1) top = narrowed;
            }

            // When several entries are still tied, the first in vault order wins.
            VaultEntry best = top[0].Entry;
            string bestFile = best.CsharpFile;

            // A score of 90 or more can only be the verbatim 100. A verbatim match on a
            // model-changing entry with Gate "always" still waits for a yes/no reply.
            if (bestScore >= 90 && best.ModifiesModel && string.Equals(best.Gate, "always", StringComparison.OrdinalIgnoreCase))
            {
                // Replaces any earlier gate; only one gate of this kind is pending at a time.
                GatedEntries.Clear();
                GatedEntries.Add(best);
                GatedRequest = userMessage;
                GatedScore = bestScore;
                LogRoutingEvent(userMessage, bestScore, bestFile, "GATED-AWAITING-CONFIRM");
                return null;
            }

            // A fuzzy 75 match where any tied entry changes the model is never run directly. Up to
            // three tied entries are offered, and ResolveGateReply picks among them.
            if (bestScore < 90 && top.Any(c => c.Entry.ModifiesModel))
            {
                GatedEntries.Clear();
                GatedEntries.AddRange(top.Select(c => c.Entry).Take(3));
                GatedRequest = userMessage;
                GatedScore = bestScore;
                string outcome = GatedEntries.Count > 1
                    ? "GATED-MULTI " + string.Join("+", GatedEntries.Select(e => e.Id))
                    : "GATED-AWAITING-CONFIRM";
                // A multi-choice gate logs no file name, and its tag lists the offered ids joined
                // by "+".
                LogRoutingEvent(userMessage, bestScore, GatedEntries.Count > 1 ? null : bestFile, outcome);
                return null;
            }

            // Falling through here means either a verbatim match on an entry that is not
            // always-gated, or a fuzzy match where no tied entry changes the model.
            LogRoutingEvent(userMessage, bestScore, bestFile, null);
            return bestFile;
        }

        /// <summary>
        /// Matches requests such as "add a Mark column to the door schedule": "schedule", an
        /// add-type verb and the word column/field are all required.
        /// </summary>
        private static string FindScheduleColumnEntry(string request, List<VaultEntry> entries)
        {
            if (!request.Contains("schedule")) return null;
            if (!Regex.IsMatch(request, "\\b(?:add|put|insert|include)\\b")) return null;
            if (!Regex.IsMatch(request, "\\b(?:column|field)s?\\b")) return null;

            VaultEntry entry = entries.FirstOrDefault(e => e.Id == "C1-07");
            if (entry == null) return null;
            // Returns null when that entry exists but is not usable, so routing moves on to the
            // next shortcut.
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        private static string FindExportEntry(string request, List<VaultEntry> entries)
        {
            // The export words are matched as whole words, so "printer" does not trigger this.
            if (!Regex.IsMatch(request, "\\b(?:export|print|publish|pdf)\\b")) return null;

            string[] otherFormats = { "dwg", "autocad", "csv", "spreadsheet", "excel", "ifc", "navisworks", "image", "jpg", "jpeg", "png", "schedule" };
            // Plain substring test: any mention of another format or of a schedule sends the
            // request elsewhere, e.g. "export a101 to dwg".
            if (otherFormats.Any(format => request.Contains(format))) return null;
            // Requires a code-shaped token: one to three letters, an optional "-" or ".", digits,
            // and optional ".n" or "-n" groups, e.g. "a101", "a-1.2". "pdf" alone has no digits
            // and does not count.
            if (!Regex.IsMatch(request, "\\b[A-Za-z]{1,3}[-.]?\\d+(?:[.\\-]\\d+)*\\b")) return null;

            VaultEntry entry = entries.FirstOrDefault(e => e.Id == "D2-01");
            if (entry == null) return null;
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        private static string FindOpenSheetEntry(string request, List<VaultEntry> entries)
        {
            // Captures everything after the verb (and an optional "the") to the end of the
            // request. For "go to the a201." the target becomes "a201" after trimming.
            Match match = Regex.Match(request, "\\b(?:open|go to|switch to|activate)\\s+(?:the\\s+)?(.+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return null;

            string target = match.Groups[1].Value.Trim().TrimEnd('.', '?', '!');
            if (target.Length == 0) return null;
            // Targets that start with pdf, file, project, model, folder or revit (optionally after
            // "a") are left to other routes, e.g. "open a pdf".
            if (Regex.IsMatch(target, "^(?:a\\s+)?(?:pdf|file|project|model|folder|revit)\\b", RegexOptions.IgnoreCase)) return null;

            // The word "sheet" anywhere, or a target that is exactly a code such as "a201", picks
            // B4-16. Anything else, e.g. "open level 1 plan", picks B4-23. Each returns null if
            // FindEntryByName yields nothing.
            if (request.Contains("sheet") || Regex.IsMatch(target, "^[A-Za-z]{1,3}[-.]?\\d+(?:[.\\-]\\d+)*$"))
                return FindEntryByName(entries, "B4-16")?.CsharpFile;
            return FindEntryByName(entries, "B4-23")?.CsharpFile;
        }

        private static string FindDoorEntry(string request, List<VaultEntry> entries)
        {
            if (!Regex.IsMatch(request, "\\bdoors?\\b")) return null;
            if (!Regex.IsMatch(request, "\\b(?:change|set|make|switch|update|resize|swap)\\b")) return null;

            // A size must carry a unit: a decimal with inch, foot or quote marks ("36\"", "3'", "7
            // ft", "2.5 inches"), or a fraction with inches ("3/4\""). A bare number such as "door
            // 36" is rejected.
            bool hasSize = Regex.IsMatch(request, "\\b\\d+(?:\\.\\d+)?\\s*(?:\"|''|inch(?:es)?\\b|in\\b|'|ft\\b|feet\\b|foot\\b)")
                        || Regex.IsMatch(request, "\\b\\d+\\s*/\\s*\\d+\\s*(?:\"|''|\\s*inch(?:es)?\\b)");
            if (!hasSize) return null;

            VaultEntry entry = entries.FirstOrDefault(e => e.Id == "B1-17");
            if (entry == null) return null;
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        private static string FindRemoveElevationEntry(string request, List<VaultEntry> entries)
        {
            // Needs "elevation" plus a removal verb. Any creation word vetoes the match, so
            // "remove old and create new elevations" falls through.
            if (!request.Contains("elevation")) return null;
            if (!Regex.IsMatch(request, "\\b(?:delete|remove|get rid of|clean\\s*up|cleanup)\\b")) return null;
            if (Regex.IsMatch(request, "\\b(?:create|add|make|new|place|generate)\\b")) return null;

            VaultEntry entry = entries.FirstOrDefault(e => e.Id == "B2-27");
            if (entry == null) return null;
            if (!string.IsNullOrEmpty(entry.Status) && entry.Status != "DONE" && entry.Status != "READY") return null;
            return entry.CsharpFile;
        }

        /// <summary>
        /// Id match and usability check in one step: returns the first entry with this id whose
        /// status is empty, "DONE" or "READY", else null.
        /// </summary>
        private static VaultEntry FindEntryById(List<VaultEntry> entries, string id)
        {
            return entries.FirstOrDefault(e => e.Id == id
                && (string.IsNullOrEmpty(e.Status) || e.Status == "DONE" || e.Status == "READY"));
        }

        private static string FindScaleEntry(string request, List<VaultEntry> entries)
        {
            // Both "scale" and a set-type verb must be whole words; the recipe is B2-15 when
            // present and usable.
            if (!Regex.IsMatch(request, "\\bscale\\b")) return null;
            if (!Regex.IsMatch(request, "\\b(?:set|change|update|make|switch)\\b")) return null;
            return FindEntryById(entries, "B2-15")?.CsharpFile;
        }

        private static string FindTemplateEntry(string request, List<VaultEntry> entries)
        {
            if (!request.Contains("template")) return null;
            if (!Regex.IsMatch(request, "\\b(?:apply|assign|stamp|put|use)\\b")) return null;
            // Purge, audit, create, list and similar words veto the match, so template management
            // requests go to phrase scoring.
            if (Regex.IsMatch(request, "\\b(?:purge|delete|remove|audit|create|list|compliance)\\b")) return null;
            // "apply the template to all sheets" picks B4-13; any request without "sheet" picks
            // B2-06.
            return request.Contains("sheet")
                ? FindEntryById(entries, "B4-13")?.CsharpFile
                : FindEntryById(entries, "B2-06")?.CsharpFile;
        }

        private static string FindWallPaintEntry(string request, List<VaultEntry> entries)
        {
            if (!Regex.IsMatch(request, "\\bwalls?\\b")) return null;
            if (!Regex.IsMatch(request, "\\b(?:paint|color|colour|make|turn|set)\\b")) return null;
            // Needs at least one colour name from the ColorRgbByName keys as a whole word.
            // Regex.Escape keeps names containing regex characters literal.
            if (!ColorRgbByName.Keys.Any(color => Regex.IsMatch(request, "\\b" + Regex.Escape(color) + "\\b"))) return null;
            // Fill, hatch, pattern or material words pick B2-33; a plain colour request such as
            // "paint the walls red" picks B2-31.
            return Regex.IsMatch(request, "\\b(?:fill|infill|hatch|pattern|material)\\b")
                ? FindEntryById(entries, "B2-33")?.CsharpFile
                : FindEntryById(entries, "B2-31")?.CsharpFile;
        }

        /// <summary>Typo-tolerant word match: one edit for words of five letters or more, two from nine.</summary>
        private static bool IsWithinEditDistance(string left, string right)
        {
            // Words shorter than five letters must match exactly; this equality test is their only
            // way to pass.
            if (left == right) return true;

            int leftLength = left.Length;
            int rightLength = right.Length;
            if (leftLength < 5 || rightLength < 5) return false;

            // Both words need nine or more letters to get two edits. "elevaton" (8) against
            // "elevation" (9) gets one, which is enough for that single missing letter.
            int allowed = leftLength >= 9 && rightLength >= 9 ? 2 : 1;
            // A length gap larger than the allowance already needs that many insertions, so the
            // matrix is skipped.
            if (Math.Abs(leftLength - rightLength) > allowed) return false;

            // Two rolling rows of the Levenshtein matrix replace the full table; previous starts
            // as the distance from an empty prefix.
            int[] previous = new int[rightLength + 1];
            int[] current = new int[rightLength + 1];
            for (int j = 0; j <= rightLength; j++) previous[j] = j;

            for (int i = 1; i <= leftLength; i++)
            {
                current[0] = i;
                int rowMin = current[0];
                for (int j = 1; j <= rightLength; j++)
                {
                    int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    // The cell takes the cheapest of insertion, deletion, and substitution (free
                    // when the characters are equal).
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    if (current[j] < rowMin) rowMin = current[j];
                }
                // Early exit: once every cell in a row exceeds the allowance, later rows cannot
                // drop below it.
                if (rowMin > allowed) return false;

                // After the swap, previous holds the row just filled, which is why the result is
                // read from previous after the loop.
                int[] swap = current;
                current = previous;
                previous = swap;
            }
            return previous[rightLength] <= allowed;
        }

        /// <summary>
        /// Falls back to the id when the entry has no readable name; used in chat messages and for
        /// matching reply words.
        /// </summary>
        private static string GetDisplayName(VaultEntry entry) =>
            string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;

        /// <summary>
        /// Returns true when the reply was consumed (declined or confirmed). When it returns false,
        /// the gate has already been cleared and the message is left for the caller. A gate exists
        /// only while GatedEntries is non-empty.
        /// </summary>
        private bool ResolveGateReply(string userMessage)
        {
            if (GatedEntries.Count == 0) return false;

            // The gate is copied before any branch clears it, because ClearPendingGate empties the
            // shared list.
            var gated = new List<VaultEntry>(GatedEntries);
            string request = GatedRequest;
            int score = GatedScore;
            // Only trailing "." and "!" are stripped, so "yes?" does not equal "yes".
            string reply = userMessage.Trim().ToLowerInvariant().TrimEnd('.', '!');

            string[] declines = { "no", "n", "nope", "cancel", "stop", "abort", "don't", "dont", "never mind", "nevermind", "neither" };
            // Whole-reply match only: "no" declines, but "no, the second" does not pass this test.
            if (declines.Contains(reply))
            {
                ClearPendingGate();
                LogRoutingEvent(request, score, gated[0].CsharpFile, "GATE-DECLINED");
                AddMessage("assistant", "Okay: cancelled. Nothing was changed.");
                ReportStoppedSteps(false);
                return true;
            }
            // Replies that open with "no" or contain don't/not, such as "not that one", drop the
            // gate without a message and are passed back unconsumed.
            if (Regex.IsMatch(reply, "^no\\b|\\bdon'?t\\b|\\bnot\\b"))
            {
                ClearPendingGate();
                ReportStoppedSteps(false);
                return false;
            }

            VaultEntry chosen = null;
            if (gated.Count == 1)
            {
                string[] confirms = { "yes", "y", "yeah", "yep", "yup", "sure", "ok", "okay", "confirm", "confirmed", "correct", "do it", "run it", "go ahead", "proceed" };
                // With a single gated entry only an exact confirmation word runs it; any other
                // reply ends up unresolved below.
                if (confirms.Contains(reply)) chosen = gated[0];
            }
            else
            {
                // First try: an entry id typed anywhere in the reply, e.g. "b2-31 please".
                chosen = gated.FirstOrDefault(e => !string.IsNullOrEmpty(e.Id) && reply.Contains(e.Id.ToLowerInvariant()));

                if (chosen == null)
                {
                    string[][] ordinals =
                    {
                        new[] { "1", "first", "former", "1st" },
                        new[] { "2", "second", "latter", "2nd" },
                        new[] { "3", "third", "3rd" }
                    };
                    string[] words = reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Ordinals are whole words and limited to the number of gated entries, so
                    // "third" with only two choices matches nothing.
                    for (int i = 0; i < gated.Count && i < ordinals.Length; i++)
                    {
                        if (ordinals[i].Any(ordinal => words.Contains(ordinal)))
                        {
                            chosen = gated[i];
                            break;
                        }
                    }
                }

                if (chosen == null)
                {
                    // Words of one or two letters are ignored so "a", "to" and "on" cannot decide
                    // the choice.
                    List<string> replyWords = reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => w.Length > 2).ToList();
                    int bestHits = 0;
                    VaultEntry bestEntry = null;
                    bool tied = false;
                    foreach (VaultEntry entry in gated)
                    {
                        int hits = GetDisplayName(entry).ToLowerInvariant()
                            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(w => w.Length > 2)
                            .Distinct()
                            .Count(w => replyWords.Contains(w));
                        // A later entry with more hits wins and clears any earlier tie; an equal
                        // nonzero count marks a tie, and a tie leaves chosen null.
                        if (hits > bestHits)
                        {
                            bestHits = hits;
                            bestEntry = entry;
                            tied = false;
                        }
                        else if (hits == bestHits && hits > 0)
                        {
                            tied = true;
                        }
                    }
                    if (bestEntry != null && bestHits > 0 && !tied) chosen = bestEntry;
                }
            }

            if (chosen != null)
            {
                // The gate is cleared before running so that a reply arriving during the run
                // cannot confirm the same entry again.
                ClearPendingGate();
                LogRoutingEvent(request, score, chosen.CsharpFile, "GATE-CONFIRMED");
                AddMessage("assistant", "Confirmed: running \"" + GetDisplayName(chosen) + "\".");
                RunScript(chosen.CsharpFile, request, null);
                return true;
            }

            // An unrecognized reply cancels the gate; the caller receives false and handles the
            // message as a new request.
            ClearPendingGate();
            ReportStoppedSteps(false);
            return false;
        }

        private void ClearPendingGate()
        {
            GatedEntries.Clear();
            GatedRequest = "";
            GatedScore = 0;
        }

        /// <summary>
        /// Same reply contract as ResolveGateReply, for a single pending destructive script: true
        /// when confirmed or declined; false after clearing the gate on anything else.
        /// </summary>
        private bool ResolveDestructiveReply(string userMessage)
        {
            if (pendingDestructiveScript == null) return false;

            string script = pendingDestructiveScript;
            string request = pendingDestructiveRequest;
            string reply = userMessage.Trim().ToLowerInvariant().TrimEnd('.', '!');
            string[] confirms = { "yes", "y", "yeah", "yep", "yup", "sure", "ok", "okay", "confirm", "confirmed", "correct", "do it", "run it", "go ahead", "proceed" };
            string[] declines = { "no", "n", "nope", "cancel", "stop", "abort", "don't", "dont", "never mind", "nevermind" };

            if (confirms.Contains(reply))
            {
                ClearDestructiveGate();
                LogRoutingEvent(request, 0, null, "GATE-CONFIRMED-DESTRUCTIVE");
                // The flag is set before StartRaise, so the run starts as already confirmed.
                destructiveConfirmed = true;
                StartRaise(script, null);
                return true;
            }
            if (declines.Contains(reply))
            {
                ClearDestructiveGate();
                LogRoutingEvent(request, 0, null, "GATE-DECLINED-DESTRUCTIVE");
                AddMessage("assistant", "Okay, nothing was deleted.");
                ReportStoppedSteps(false);
                return true;
            }

            ClearDestructiveGate();
            ReportStoppedSteps(false);
            return false;
        }

        private void ClearDestructiveGate()
        {
            pendingDestructiveScript = null;
            pendingDestructiveRequest = "";
        }

        /// <summary>
        /// Unlike the other gates, an unrecognized reply keeps this gate open and asks again, so
        /// the method returns true whenever an import is pending.
        /// </summary>
        private bool ResolvePdfImportReply(string userMessage)
        {
            // A null pendingPdfScript means no PDF import is waiting. While one waits,
            // pendingPdfScript holds its script.
            if (pendingPdfScript == null) return false;

            string script = pendingPdfScript;
            string reply = userMessage.Trim().ToLowerInvariant().TrimEnd('.', '!');
            string[] confirms = { "yes", "y", "yeah", "yep", "yup", "sure", "ok", "okay", "confirm", "confirmed", "correct", "do it", "run it", "go ahead", "proceed" };
            string[] declines = { "no", "n", "nope", "cancel", "stop", "abort", "don't", "dont", "never mind", "nevermind" };

            if (confirms.Contains(reply))
            {
                string createdUtc = pendingPdfCreatedUtc;
                string question = pendingPdfQuestion;
                pendingPdfScript = null;
                pendingPdfCreatedUtc = null;
                pendingPdfQuestion = null;
                // Recording the confirmed timestamp lets OfferPendingPdfImport skip this same
                // result if it sees the file again.
                confirmedPdfCreatedUtc = createdUtc;
                pdfImportRunning = true;
                LogRoutingEvent("(pdf import)", 0, null, "GATE-CONFIRMED-PDF-IMPORT");

                bool started = StartRaise(script, null);
                // When the run could not start, all pending fields are restored and the flags are
                // reset, so a later "yes" can retry.
                if (!started)
                {
                    pendingPdfScript = script;
                    pendingPdfCreatedUtc = createdUtc;
                    pendingPdfQuestion = question;
                    confirmedPdfCreatedUtc = null;
                    pdfImportRunning = false;
                    return true;
                }

                // The exchange files are deleted only after a successful start; deletion failures
                // are ignored.
                try { if (File.Exists(PdfImportScriptPath)) File.Delete(PdfImportScriptPath); } catch { }
                try { if (File.Exists(PdfImportResultPath)) File.Delete(PdfImportResultPath); } catch { }
                return true;
            }
            if (declines.Contains(reply))
            {
                ClearPdfImportGate();
                LogRoutingEvent("(pdf import)", 0, null, "GATE-DECLINED-PDF-IMPORT");
                AddMessage("assistant", "Okay: cancelled. Nothing was changed.");
                return true;
            }

            // Any other reply repeats the stored question with yes/no buttons and leaves the gate
            // pending.
            AddMessage("assistant", pendingPdfQuestion ?? "Run this PDF import?");
            AddSuggestionButtons(new List<(string, string)> { ("Yes, run it", "yes"), ("No", "no") });
            return true;
        }

        /// <summary>
        /// Full reset of the PDF gate, including the confirmed timestamp and both exchange files.
        /// </summary>
        private void ClearPdfImportGate()
        {
            pendingPdfScript = null;
            pendingPdfCreatedUtc = null;
            pendingPdfQuestion = null;
            confirmedPdfCreatedUtc = null;
            try { if (File.Exists(PdfImportScriptPath)) File.Delete(PdfImportScriptPath); } catch { }
            try { if (File.Exists(PdfImportResultPath)) File.Delete(PdfImportResultPath); } catch { }
        }

        /// <summary>Picks up a finished PDF import and asks before building it; results older than ten minutes are dropped.</summary>
        private void OfferPendingPdfImport()
        {
            string resultText;
            try
            {
                // No readable result file means no import is waiting; the method returns without a
                // message.
                resultText = File.ReadAllText(PdfImportResultPath, Encoding.UTF8);
            }
            catch (Exception)
            {
                return;
            }

            JObject result;
            try
            {
                result = JObject.Parse(resultText);
            }
            catch
            {
                return;
            }

            string createdUtc = result["createdUtc"]?.ToString() ?? "";
            // A result already confirmed by ResolvePdfImportReply is not offered a second time.
            if (createdUtc.Length > 0 && createdUtc == confirmedPdfCreatedUtc) return;

            // Results more than ten minutes old are deleted and logged. A createdUtc that is
            // missing or does not parse skips this age check, and the result is offered.
            if (DateTime.TryParse(createdUtc, null, DateTimeStyles.RoundtripKind, out DateTime created)
                && (DateTime.UtcNow - created).TotalMinutes > 10d)
            {
                try { if (File.Exists(PdfImportScriptPath)) File.Delete(PdfImportScriptPath); } catch { }
                try { if (File.Exists(PdfImportResultPath)) File.Delete(PdfImportResultPath); } catch { }
                AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tPDF-IMPORT-STALE-DROPPED\t{createdUtc}");
                return;
            }

            string script;
            try
            {
                script = File.ReadAllText(PdfImportScriptPath, Encoding.UTF8);
            }
            catch (Exception)
            {
                return;
            }

            // Missing or null counts become 0.
            int walls = (result["walls"]?.ToObject<int?>()).GetValueOrDefault();
            int doors = (result["doors"]?.ToObject<int?>()).GetValueOrDefault();
            int windows = (result["windows"]?.ToObject<int?>()).GetValueOrDefault();
            int openings = (result["openings"]?.ToObject<int?>()).GetValueOrDefault();
            string level = result["level"]?.ToString();
            if (string.IsNullOrWhiteSpace(level)) level = "the model's lowest level";

            pendingPdfScript = script;
            pendingPdfCreatedUtc = createdUtc;

            // The usage object is wrapped under a "usage" key to fit LogTokenUsage. The wrapper
            // has no "model" key, so the name comes from usage["model"] or "?".
            if (result["usage"] is JObject usage)
            {
                LogTokenUsage(usage["model"]?.ToString() ?? "?",
                    new JObject { ["usage"] = usage },
                    "pdf-import " + result["pdf"]?.ToString());
            }

            // Walls are always listed, even at zero; the other counts appear only when positive.
            // 12 walls, 0 doors and 3 windows give "12 walls, 3 windows".
            var counts = new List<string> { $"{walls} walls" };
            if (doors > 0) counts.Add($"{doors} doors");
            if (windows > 0) counts.Add($"{windows} windows");
            if (openings > 0) counts.Add($"{openings} openings");

            string confidence = result["confidence"]?.ToString() ?? "ok";
            string confidenceKind = result["confidenceKind"]?.ToString();
            string confidenceReason = result["confidenceReason"]?.ToString() ?? "";
            AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tPDF-IMPORT-GATE\tconfidence={confidence}\tkind={confidenceKind ?? "-"}");

            // Only the exact value "low" triggers the warning; a missing confidence reads as "ok".
            if (confidence == "low")
            {
                if (string.IsNullOrWhiteSpace(confidenceReason)) confidenceReason = "I'm not confident about this sheet.";
                // For the "scale" kind the reason is shown alone. Otherwise the text adds that the
                // sheet is probably unreadable and gives the crop-box hint.
                string warning = confidenceKind == "scale"
                    ? confidenceReason
                    : "This is probably not a plan I can read yet. " + confidenceReason
                      + "\n\nIf this sheet has more than one drawing on it, draw a crop box around the floor plan and try again.";
                // The question is stored so ResolvePdfImportReply can repeat it if the reply is
                // unclear.
                pendingPdfQuestion = $"{warning}\n\nIf you build anyway, it will create {string.Join(", ", counts)} on {level}.";
                AddMessage("assistant", pendingPdfQuestion);
                AddSuggestionButtons(new List<(string, string)> { ("Cancel", "no"), ("Build anyway", "yes") });
            }
            else
            {
                pendingPdfQuestion = $"This will create {string.Join(", ", counts)} on {level}. Run it?";
                AddMessage("assistant", pendingPdfQuestion);
                AddSuggestionButtons(new List<(string, string)> { ("Yes, run it", "yes"), ("No", "no") });
            }
        }

        /// <summary>
        /// Tag rules: an outcome gives "OUTCOME file"; no outcome and no file gives "CODEGEN";
        /// otherwise "VAULT file". The file is named without its extension, and the score is
        /// right-aligned to three characters.
        /// </summary>
        private static void LogRoutingEvent(string userMessage, int score, string name, string outcome = null)
        {
            try
            {
                string tag = outcome != null ? outcome + " " + Path.GetFileNameWithoutExtension(name ?? "")
                             : name == null ? "CODEGEN" : "VAULT " + Path.GetFileNameWithoutExtension(name);
                // Tabs and newlines in the message become spaces so each event stays one
                // tab-separated line.
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{score,3}\t{tag}\t{userMessage.Replace('\t', ' ').Replace('\n', ' ')}";
                AppendRoutingLog(line);
            }
            catch { /* logging must never break anything */ }
        }

        /// <summary>
        /// Creates the folder as needed and appends one line, ending with the running version. It
        /// does not catch, so exceptions reach the caller; the logging helpers above wrap it in
        /// try.
        /// </summary>
        private static void AppendRoutingLog(string line)
        {
            Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
            File.AppendAllText(
                Path.Combine(IdlingScriptRunner.ExchangeFolder, "routing.log"),
                line.Replace("\r", "").Replace('\n', ' ') + "\tv=" + DalneroConfig.Version + Environment.NewLine,
                Encoding.UTF8);
        }

        /// <summary>
        /// Reads usage fields in the input_tokens/output_tokens shape. The top-level model name is
        /// preferred over the passed one; missing token counts show "?" and missing cache counts
        /// show 0.
        /// </summary>
        private static void LogTokenUsage(string model, JObject root, string context)
        {
            try
            {
                string modelName = root?["model"]?.ToString();
                if (string.IsNullOrEmpty(modelName)) modelName = model;

                JToken usage = root?["usage"];
                string input, output, cacheRead, cacheWrite;
                if (usage == null)
                {
                    input = output = cacheRead = cacheWrite = "?";
                }
                else
                {
                    input = usage["input_tokens"]?.ToString() ?? "?";
                    output = usage["output_tokens"]?.ToString() ?? "?";
                    cacheRead = usage["cache_read_input_tokens"]?.ToString() ?? "0";
                    cacheWrite = usage["cache_creation_input_tokens"]?.ToString() ?? "0";
                }

                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tTOKENS\t{modelName}\t"
                            + $"in={input} out={output} cache_read={cacheRead} cache_write={cacheWrite} effort={DalneroConfig.Effort}\t{context}";
                AppendRoutingLog(line);
            }
            catch { /* logging must never break anything */ }
        }

        /// <summary>
        /// For the prompt_tokens/completion_tokens usage shape: logs nothing when usage is absent,
        /// always writes cache counts of 0 and omits the effort field.
        /// </summary>
        private static void LogPromptTokenUsage(string model, JObject root, string context)
        {
            try
            {
                JToken usage = root?["usage"];
                if (usage == null) return;

                string input = usage["prompt_tokens"]?.ToString() ?? "?";
                string output = usage["completion_tokens"]?.ToString() ?? "?";
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tTOKENS\t{model}\t"
                            + $"in={input} out={output} cache_read=0 cache_write=0\t{context}";
                AppendRoutingLog(line);
            }
            catch { /* logging must never break anything */ }
        }
    }
}
