/*
 * Infers a recipe parameter's value from the user's request text, so a vault recipe can run
 * without asking for it. TryExtractParameterValue first picks an extractor by the script's recipe
 * id; those extractors check the parameter name themselves. For any other script, it switches on
 * the kind that ParseParamKind derives from the parameter name, and each kind tries a fixed chain
 * of regex patterns where the first usable match wins. Every extractor sets normalized to ""
 * before matching, and a false result leaves it empty. TryExtractSheetParameter also writes the
 * static ChainedRequest, which RunScript clears before extraction and OnResultSettled later runs
 * as a new request.
 */
using System;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        // ========================================================================
        // VAULT PARAMETER COERCION
        // ========================================================================
        // The workspace LLM sometimes sends the right action with imperfectly
        // formatted params (e.g. scaleValue: -1 / "1/8 inch = 1 foot" for "1/4",
        // viewType: "Plan" or "level_plan" for "FloorPlan"). Rather than let the
        // tool fail, coerce obviously-inferrable params against the user's actual
        // words. ONLY the highest-leverage known params are touched — a wrong
        // guess here would silently apply a wrong scale/viewtype, which is far
        // worse than leaving the model's output alone, so every branch only fires
        // on an unambiguous inference and otherwise returns false.
        // Returns true if a value was inferred; false if left untouched.
        private static bool TryExtractParameterValue(string scriptFile, VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            // A blank request has nothing to infer, and returning here also keeps a null string
            // away from Regex.Match, which throws on null input.
            if (string.IsNullOrWhiteSpace(userText)) return false;

            // GetScriptPrefix gives an upper-cased id such as "B2-04", or "" when the file name
            // doesn't start with letter-digits-hyphen-digits; "" matches none of the ids below and
            // falls through to the name switch.
            string scriptId = GetScriptPrefix(scriptFile);
            // For these recipe ids the dedicated extractor's answer is final: a false for a
            // parameter name it doesn't know is returned as is, and the generic name switch is
            // never tried.
            if (scriptId == "B2-04") return TryExtractSheetTarget(p, userText, out normalized);
            if (scriptId == "E1-03") return TryExtractHeight(p, userText, out normalized);
            if (scriptId == "C1-07") return TryExtractScheduleTarget(p, userText, out normalized);
            if (scriptId == "B4-23") return TryExtractViewName(p, userText, out normalized);
            if (scriptId == "B2-31" || scriptId == "B2-33") return TryExtractColorComponent(p, userText, out normalized);
            if (scriptId == "B2-15") return TryExtractViewOption(p, userText, out normalized);
            if (scriptId == "B1-15") return TryExtractFindReplaceText(p, userText, out normalized);
            if (scriptId == "B2-13") return TryExtractSheetParameter(p, userText, out normalized);
            if (scriptId == "D1-03") return TryExtractSiteQuery(p, userText, out normalized);

            // ParseParamKind lowercases the name and drops non-alphanumerics, so "sheet_number"
            // and "SheetNumber" both reach PrimaryAlt; a name ending in "inches" is Quinary, and
            // any other unlisted name is Primary, which has no case here and ends at the final
            // return false.
            switch (ParseParamKind(p.Name))
            {
                case ParamKind.PrimaryAlt:
                {
                    // The "sheet" keyword makes the letter prefix optional: "put it on sheet
                    // A-101" gives "A-101", and "sheet 5" gives "5".
                    var m = Regex.Match(userText, @"\bsheet\s+([A-Za-z]{0,3}[-.]?\d+(?:[.\-]\d+)*)\b", RegexOptions.IgnoreCase);
                    if (!m.Success)
                        m = Regex.Match(userText, @"\b([A-Za-z]{1,3}[-.]?\d+(?:[.\-]\d+)*)\b", RegexOptions.IgnoreCase);
                    // Upper-cased so that "a101" and "A101" name the same sheet.
                    if (m.Success) { normalized = m.Groups[1].Value.ToUpperInvariant(); return true; }
                    return false;
                }
                case ParamKind.Secondary:
                {
                    // Every sheet-number token in the request, de-duplicated.
                    var numbers = Regex.Matches(userText, @"\b([A-Za-z]{1,3}[-.]?\d+(?:[.\-]\d+)*)\b")
                        .Cast<Match>()
                        .Select(x => x.Groups[1].Value.ToUpperInvariant())
                        .Distinct()
                        .ToList();
                    if (numbers.Count == 0) return false;
                    // Distinct runs on the upper-cased tokens, so "a101 and A101, A102" yields
                    // "A101, A102".
                    normalized = string.Join(", ", numbers);
                    return true;
                }
                case ParamKind.SecondaryAlt:
                {
                    // A double-quoted span wins; otherwise the text after the first "named",
                    // "titled" or "called" runs to the end of the request.
                    var qm = Regex.Match(userText, "\"([^\"]+)\"");
                    if (!qm.Success)
                        qm = Regex.Match(userText, @"(?:named|titled|called)\s+(.+)$", RegexOptions.IgnoreCase);
                    // A capture that normalizes to nothing counts as no match, so normalized stays
                    // empty on false.
                    if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    return false;
                }
                case ParamKind.Tertiary:
                {
                    var qm = Regex.Match(userText, "\"([^\"]+)\"");
                    if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    // "for room FOYER", "in the room FOYER", "to accent"
                    qm = Regex.Match(userText, @"\b(?:for|in|to)\s+(?:the\s+|room\s+|a\s+)?(.+?)(?:$|[,.]| and | with | then )", RegexOptions.IgnoreCase);
                    // An empty result doesn't return; it falls on to the ALL-CAPS step below.
                    if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); if (normalized.Length > 0) return true; }
                    // Mixed-case request: take the ALL-CAPS span as the room name.
                    if (Regex.IsMatch(userText, "[a-z]"))
                    {
                        // A run of capital words with optional capital or digit words after it:
                        // "paint CONF ROOM 2 blue" gives "CONF ROOM 2".
                        qm = Regex.Match(userText, @"\b([A-Z]{2,}(?:\s+[A-Z0-9]+)*)\b");
                        if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    }
                    return false;
                }
                case ParamKind.TertiaryAlt:
                {
                    var qm = Regex.Match(userText, "\"([^\"]+)\"");
                    if (!qm.Success)
                        qm = Regex.Match(userText, @"(?:named|called)\s+(.+)$", RegexOptions.IgnoreCase);
                    if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    return false;
                }
                case ParamKind.Quaternary:
                    // Quoted names are the most reliable ("Rename L1 to \"Main Level\"")
                    {
                        var qm = Regex.Match(userText, "\"([^\"]+)\"");
                        if (!qm.Success)
                            qm = Regex.Match(userText, @"(?:\bto|called|named)\s+(.+)$", RegexOptions.IgnoreCase);
                        if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    }
                    return false;
                case ParamKind.QuaternaryAlt:
                {
                    // A period ends the name as well as a comma, so "duplicate level 2 - Upper,
                    // please" gives "2 - Upper" but "level 1.5" gives only "1".
                    var qm = Regex.Match(userText, @"\blevel\s+([A-Za-z0-9][\w\- ]*?)(?:$|[,.])", RegexOptions.IgnoreCase);
                    if (qm.Success) { normalized = NormalizeQuotedText(qm.Groups[1].Value); return normalized.Length > 0; }
                    return false;
                }
                case ParamKind.QuinaryAlt:
                {
                    // Explicitly quoted first — most reliable. Then "elevation(s)
                    // (view(s)|marker(s)) for/in/named/called/containing X".
                    string en = "";
                    var qm = Regex.Match(userText, "\"([^\"]+)\"");
                    // Each later step runs only while en is still empty, so a quoted name blocks
                    // both keyword patterns.
                    if (qm.Success) en = NormalizeQuotedText(qm.Groups[1].Value);
                    if (en.Length == 0)
                    {
                        qm = Regex.Match(userText, @"\belevations?(?:\s+views?|\s+markers?)?\s+(?:for|in|named|called|containing)\s+(?:the\s+)?(.+?)(?:$|[,.])", RegexOptions.IgnoreCase);
                        if (qm.Success) en = NormalizeQuotedText(qm.Groups[1].Value);
                    }
                    // "delete the RECEPTION elevation" — word directly before "elevation"
                    if (en.Length == 0)
                    {
                        qm = Regex.Match(userText, @"\b(?:delete|remove|get rid of|clean\s*up)\s+(?:all\s+|the\s+)?(.+?)\s+elevation", RegexOptions.IgnoreCase);
                        if (qm.Success) en = NormalizeQuotedText(qm.Groups[1].Value);
                    }
                    // Strip a leading "room " — "delete room RECEPTION elevations"
                    // must yield "RECEPTION", not "room RECEPTION".
                    en = Regex.Replace(en, @"^room\s+", "", RegexOptions.IgnoreCase).Trim();
                    // These filler words are what the patterns capture when no name was given:
                    // "delete all unused elevations" captures "unused" through the delete pattern
                    // and is rejected here.
                    if (en.Length == 0 || Regex.IsMatch(en, @"^(?:a|an|all|the|named|unused|these|those|my|some|old|interior|extra)$", RegexOptions.IgnoreCase)) return false;
                    normalized = en;
                    return true;
                }
                case ParamKind.Quinary:
                {
                    // Invariant culture makes "5.5" parse with a dot whatever the machine's locale
                    // is.
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // Foot-inch combos: 10'-0", 5'6"
                    var m = Regex.Match(userText, @"\b(\d+)\s*'\s*-?\s*(\d+(?:\.\d+)?)\s*(?:""|'')?", RegexOptions.IgnoreCase);
                    if (m.Success) { double f = double.Parse(m.Groups[1].Value, inv) * 12 + double.Parse(m.Groups[2].Value, inv); normalized = f.ToString("F4", inv); return true; }
                    // Bare feet ("8 ft", "3 feet", "10'"), converted to inches.
                    m = Regex.Match(userText, @"\b(\d+(?:\.\d+)?)\s*(?:'(?!')|ft\b|feet\b|foot\b)", RegexOptions.IgnoreCase);
                    if (m.Success) { double f = double.Parse(m.Groups[1].Value, inv) * 12; normalized = f.ToString("F4", inv); return true; }
                    // Fractions: 1/8 inch, 3/16", and mixed numbers such as 5 1/2" or 5-1/2".
                    m = Regex.Match(userText, @"\b(?:(\d+)[\s-]+)?(\d+)\s*/\s*(\d+)\b\s*(?:""|''|\s*inch(?:es)?\b|\s*in\b)?", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        double den = double.Parse(m.Groups[3].Value, inv);
                        // Unlike the other branches here, a fraction is returned as the plain
                        // quotient plus any whole inches before it, so "1/8" yields "0.1250" and
                        // "5 1/2" yields "5.5000"; a zero denominator falls through to the inch
                        // pattern instead of dividing by zero.
                        if (den > 0) { double inches = (m.Groups[1].Success ? double.Parse(m.Groups[1].Value, inv) : 0) + double.Parse(m.Groups[2].Value, inv) / den; normalized = inches.ToString("F4", inv); return true; }
                    }
                    // Inches: "6"", "9in", "6 inches"
                    m = Regex.Match(userText, @"\b(\d+(?:\.\d+)?)\s*(?:""|''|inch(?:es)?\b|in\b)", RegexOptions.IgnoreCase);
                    if (m.Success) { double f = double.Parse(m.Groups[1].Value, inv); normalized = f.ToString("F4", inv); return true; }
                    // Spoken fractions: "an eighth of an inch" gives "0.1250", "quarter" gives
                    // "0.2500", "half" gives "0.5000".
                    m = Regex.Match(userText, @"\b(?:an?\s+)?(eighth|quarter|half)\b(?:\s+(?:of\s+an?\s+)?inch)?", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        double f = m.Groups[1].Value.ToLowerInvariant() switch { "eighth" => 1.0 / 8.0, "quarter" => 0.25, _ => 0.5 };
                        normalized = f.ToString("F4", inv); return true;
                    }
                    // "3 sixteenths" gives 3/16 = "0.1875".
                    m = Regex.Match(userText, @"\b(\d+)\s+sixteenths?\b", RegexOptions.IgnoreCase);
                    if (m.Success) { double f = double.Parse(m.Groups[1].Value, inv) / 16.0; normalized = f.ToString("F4", inv); return true; }
                    return false;
                }
                case ParamKind.Senary:
                {
                    // Pull the first bare number ("favorite #2", "number 4").
                    var m = Regex.Match(userText, @"\b(\d{1,3})\b");
                    // The word boundaries skip a digit inside a token like "L2" and any run of
                    // four or more digits; the digits are returned as written.
                    if (m.Success) { normalized = m.Groups[1].Value; return true; }
                    return false;
                }
                case ParamKind.SenaryAlt:
                {
                    // "starting at 101", "start from 5"
                    var m = Regex.Match(userText, @"\bstart(?:ing)?\s+(?:at|from|with)\s+(\d{1,5})\b", RegexOptions.IgnoreCase);
                    // Up to five digits are taken as written: "starting at 101" gives "101".
                    if (m.Success) { normalized = m.Groups[1].Value; return true; }
                    return false;
                }
            }
            // Reached by ParamKind.Primary and any other kind without a case above.
            return false;
        }

        // viewType / scaleValue options.
        private static bool TryExtractViewOption(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            // Only lowercased, not stripped of punctuation like the other extractors, so the name
            // must be exactly "viewtype" or "scalevalue" apart from case.
            string pn = (p.Name ?? "").ToLowerInvariant();
            if (pn == "viewtype")
            {
                // The checks run in this order and the first hit wins, so "floor plan and section"
                // gives "FloorPlan"; "rcp" or "ceiling" gives "CeilingPlan".
                if (Regex.IsMatch(userText, @"\bfloor\s*plans?\b", RegexOptions.IgnoreCase)) { normalized = "FloorPlan"; return true; }
                if (Regex.IsMatch(userText, @"\b(?:ceiling|rcp)s?\b", RegexOptions.IgnoreCase)) { normalized = "CeilingPlan"; return true; }
                if (Regex.IsMatch(userText, @"\bsections?\b", RegexOptions.IgnoreCase)) { normalized = "Section"; return true; }
                if (Regex.IsMatch(userText, @"\belevations?\b", RegexOptions.IgnoreCase)) { normalized = "Elevation"; return true; }
                if (Regex.IsMatch(userText, @"\bdrafting\b", RegexOptions.IgnoreCase)) { normalized = "DraftingView"; return true; }
                return false;
            }
            if (pn == "scalevalue")
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // "1/8 inch = 1 foot" → 1:96 (N = 12 * den / num); a whole number before the
                // fraction adds whole * den to num, so "1 1/2 inch = 1 foot" → 1:8.
                var m = Regex.Match(userText, @"\b(?:(\d+)[\s-]+)?(\d+)\s*/\s*(\d+)\s*(?:""|''|\s*inch(?:es)?\b)?", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    double den = double.Parse(m.Groups[3].Value, inv), num = double.Parse(m.Groups[2].Value, inv) + (m.Groups[1].Success ? double.Parse(m.Groups[1].Value, inv) * den : 0);
                    // A zero numerator or denominator skips to the spoken-fraction check instead
                    // of dividing by zero.
                    if (num > 0 && den > 0)
                    {
                        // Rounded to a whole ratio: "1/4" gives 12*4/1 = 48, "3/16" gives 12*16/3
                        // = 64.
                        normalized = ((int)Math.Round(12.0 * den / num)).ToString(inv);
                        return true;
                    }
                }
                // Spoken fractions: "an eighth of an inch = 1 foot" / "quarter inch = 1 foot"
                m = Regex.Match(userText, @"\b(?:an?\s+)?(eighth|quarter|half)\b(?:\s+(?:of\s+an?\s+)?inch)?", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    // These are the same ratios the fraction formula gives: eighth 96, quarter 48,
                    // half 24.
                    normalized = m.Groups[1].Value.ToLowerInvariant() switch { "eighth" => "96", "quarter" => "48", _ => "24" };
                    return true;
                }
                // Architects also phrase scale as the N in "1 : N" (e.g. "plan at 1:100").
                m = Regex.Match(userText, @"\b1\s*[:=]\s*(\d{1,4})\b");
                if (m.Success) { normalized = m.Groups[1].Value; return true; }
                return false;
            }
            return false;
        }

        // r / g / b component of a named colour in the request.
        private static bool TryExtractColorComponent(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string ch = (p.Name ?? "").ToLowerInvariant();
            // Only parameters named r, g or b, in any case, take a colour component.
            if (ch != "r" && ch != "g" && ch != "b") return false;
            // The first dictionary key found in the text wins, in the order ColorRgbByName
            // enumerates, not in the order of the request.
            foreach (var kv in ColorRgbByName)
            {
                if (Regex.IsMatch(userText, @"\b" + kv.Key + @"\b", RegexOptions.IgnoreCase))
                {
                    // Item1, Item2 and Item3 give the r, g and b values of the matched colour.
                    normalized = (ch == "r" ? kv.Value.Item1 : (ch == "g" ? kv.Value.Item2 : kv.Value.Item3)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }
            return false;
        }

        // View to open: quoted, or "open / go to / switch to / activate X".
        private static bool TryExtractViewName(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            var m = Regex.Match(userText, "\"([^\"]+)\"");
            if (!m.Success)
                m = Regex.Match(userText, @"\b(?:open|go to|switch to|activate)\s+(?:the\s+)?(.+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            normalized = NormalizeQuotedText(m.Groups[1].Value.Trim().TrimEnd('.', '?', '!'));
            // A generic "a view", "the view" or "views" names no particular view and is dropped,
            // so the result is false.
            if (Regex.IsMatch(normalized, @"^(?:a|the)?\s*views?$", RegexOptions.IgnoreCase))
                normalized = "";
            return normalized.Length > 0;
        }

        // Sheet number and the view to place on it.
        private static bool TryExtractSheetTarget(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            if (pn == "sheetnumber")
            {
                // Unlike the generic sheetnumber rule, the word "sheet" is required here, with no
                // letters-only fallback.
                var m = Regex.Match(userText, @"\bsheet\s+([A-Za-z]{0,3}[-.]?\d+(?:[.\-]\d+)*)\b", RegexOptions.IgnoreCase);
                if (m.Success) { normalized = m.Groups[1].Value.ToUpperInvariant(); return true; }
                return false;
            }
            if (pn == "viewname")
            {
                // The view is whatever lies between the verb and "sheet": "place the Level 1 plan
                // on the current sheet" gives "Level 1 plan".
                var m = Regex.Match(userText, @"\b(?:add|place|put|drop|insert)\s+(?:the\s+|a\s+|an\s+)?(.+?)\s+(?:on|onto|to)\s+(?:the\s+|this\s+|that\s+)?(?:current\s+|active\s+|open\s+)?sheet\b", RegexOptions.IgnoreCase);
                if (!m.Success) return false;
                string view = m.Groups[1].Value.Trim();
                // Words that only point at the active view give no name, so false is returned.
                if (Regex.IsMatch(view, @"^(?:this\s+view|this|the\s+view|current\s+view)$", RegexOptions.IgnoreCase)) return false;
                normalized = view;
                return true;
            }
            return false;
        }

        // Schedule name and the field/column to add to it.
        private static bool TryExtractScheduleTarget(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            if (pn == "schedulename")
            {
                // The name must run to the end of the request, quotes optional: 'add Area to
                // schedule named "Room Schedule"' gives "Room Schedule".
                var m = Regex.Match(userText, @"schedule\s+(?:named|called)\s+""?([^""]+?)""?\s*$", RegexOptions.IgnoreCase);
                if (m.Success) { normalized = NormalizeQuotedText(m.Groups[1].Value); return normalized.Length > 0; }
                return false;
            }
            if (pn != "fieldname") return false;

            // Four patterns are tried in order; a capture that IsBlankTarget rejects moves on to
            // the next pattern instead of returning false.
            var qm = Regex.Match(userText, "\"([^\"]+)\"");
            if (qm.Success)
            {
                string name = NormalizeTargetName(qm.Groups[1].Value);
                if (!IsBlankTarget(name)) { normalized = name; return true; }
            }
            qm = Regex.Match(userText, @"\b(?:add|put|insert|include)\s+(?:(?:another|the|an|a)\s+)?(.+?)\s+(?:column|field)s?\b", RegexOptions.IgnoreCase);
            if (qm.Success)
            {
                string name = NormalizeTargetName(qm.Groups[1].Value);
                if (!IsBlankTarget(name)) { normalized = name; return true; }
            }
            // A trailing "to/in/on ..." phrase is left out of the capture: "columns named Finish
            // in the door schedule" captures "Finish".
            qm = Regex.Match(userText, @"\b(?:column|field)s?\s+(?:for|called|named)\s+(.+?)(?:\s+(?:to|in|on)\s+.+)?$", RegexOptions.IgnoreCase);
            if (qm.Success)
            {
                string name = NormalizeTargetName(qm.Groups[1].Value);
                if (!IsBlankTarget(name)) { normalized = name; return true; }
            }
            // The last pattern needs only a verb and a later "schedule": "add Finish to the door
            // schedule" captures "Finish".
            qm = Regex.Match(userText, @"\b(?:add|put|insert|include)\s+(?:(?:another|the|an|a)\s+)?(.+?)\s+(?:to|in|on)\s+.*schedule", RegexOptions.IgnoreCase);
            if (qm.Success)
            {
                string name = NormalizeTargetName(qm.Groups[1].Value);
                if (!IsBlankTarget(name)) { normalized = name; return true; }
            }
            return false;
        }

        // findText / replaceText: two quoted strings, or "replace X with Y".
        private static bool TryExtractFindReplaceText(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            // Both parameters are read from the same text, and pn picks which half is returned.
            if (pn != "findtext" && pn != "replacetext") return false;
            // Straight, curly and single quotes are all accepted as delimiters, and an apostrophe
            // inside double quotes is kept; only the first two quoted spans are used, as find then
            // replace.
            var quoted = Regex.Matches(userText, @"[""“”](?<q>[^""“”]+)[""“”]|'(?<q>[^']+)'");
            if (quoted.Count >= 2)
            {
                // The pattern has no unnamed groups, so the named group q is group 1 in both of
                // its alternatives.
                string find = NormalizeQuotedText(quoted[0].Groups[1].Value);
                string replace = NormalizeQuotedText(quoted[1].Groups[1].Value);
                if (find.Length > 0 && replace.Length > 0)
                {
                    normalized = pn == "findtext" ? find : replace;
                    return normalized.Length > 0;
                }
            }
            // The phrase pattern runs only when the request has no quoted span at all; a single
            // quoted span returns false.
            if (quoted.Count == 0)
            {
                // "replace Level with Floor on all sheets" gives find "Level" and replace "Floor";
                // the optional tail drops the "on all sheets" scope.
                var m = Regex.Match(userText, @"\b(?:replace|change|swap|substitute)\s+(.+?)\s+(?:with|to|for|by)\s+(.+?)(?:\s+(?:in|on|for|across|throughout|within)\b.*)?$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string find = NormalizeQuotedText(m.Groups[1].Value);
                    string replace = NormalizeQuotedText(m.Groups[2].Value);
                    if (find.Length > 0 && replace.Length > 0)
                    {
                        normalized = pn == "findtext" ? find : replace;
                        return normalized.Length > 0;
                    }
                }
            }
            return false;
        }

        // Sheet / title block parameter name and value ("set the drawn by on all sheets to JD").
        private static bool TryExtractSheetParameter(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            if (pn != "paramname" && pn != "paramvalue") return false;
            if (string.IsNullOrWhiteSpace(userText)) return false;

            // The lookahead keeps "sheet name" whole, so it is read as a parameter name rather
            // than losing "sheet " as a prefix.
            string prefix = @"(?:title\s*block\s+|sheet\s+(?!name\b))?";
            string name = null;
            string value = null;
            var quoted = Regex.Matches(userText, @"[""“”](?<q>[^""“”]+)[""“”]|'(?<q>[^']+)'");
            if (quoted.Count >= 2)
            {
                // With two or more quoted spans, the first is the parameter name and the second
                // its value; the sentence patterns are then skipped.
                name = quoted[0].Groups[1].Value;
                value = quoted[1].Groups[1].Value;
            }
            if (name == null)
            {
                // "set the drawn by on all sheets to JD" gives name "drawn by" and value "JD".
                var m = Regex.Match(userText, @"\b(?:change|set|update|make)\s+(?:the\s+)?" + prefix + @"(.+?)\s+(?:on|across|for)\s+(?:all\s+)?(?:the\s+)?sheets?\s+(?:to|=|as)\s+(.+)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    name = m.Groups[1].Value;
                    value = m.Groups[2].Value;
                }
            }
            if (name == null)
            {
                // Here the scope comes after the value: "set drawn by to JD on all sheets" first
                // captures "JD on all sheets", and the tail match below cuts it to "JD".
                var m = Regex.Match(userText, @"\b(?:change|set|update|make)\s+(?:the\s+)?" + prefix + @"(.+?)\s+(?:to|=|as)\s+(.+)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    name = m.Groups[1].Value;
                    value = m.Groups[2].Value;
                    var tail = Regex.Match(value, @"^(.*?)\s+(?:on|across|for)\s+(?:all\s+)?(?:the\s+)?sheets?\s*[.!]?$", RegexOptions.IgnoreCase);
                    if (tail.Success) value = tail.Groups[1].Value;
                }
            }
            if (name == null || value == null) return false;

            // A second instruction chained onto the value is kept for later.
            var next = Regex.Match(value, @"[\s,]+(?:(?:and|then)\s+)?((?:change|set|update|make)\s+(?:the\s+)?(?:title\s*block|titleblock|sheet\s+(?!name\b)|project\s+(?:number|name|issue)|drawn\s+by|checked\s+by|client\s+name)\b)", RegexOptions.IgnoreCase);
            if (next.Success)
            {
                // A chained instruction ("... to JD set checked by to MK", or "... to JD and set
                // checked by to MK") is stored in ChainedRequest and cut from this value, with the
                // "and" between them, so only the first assignment is applied here.
                ChainedRequest = value.Substring(next.Groups[1].Index).Trim();
                // next.Index is the start of the separator, so the value ends before any comma,
                // space or "and": "JD and set checked by to MK" keeps "JD".
                value = value.Substring(0, next.Index);
            }
            // CleanTargetText drops a leading "the" or "all" and a title block or sheet prefix
            // from the name.
            name = CleanTargetText(name);
            value = (value ?? "").Trim().TrimEnd('.', '!', ',');
            // A name that is only a pronoun or a generic word like "parameter" is no real
            // parameter name.
            if (name.Length == 0 || IsPlaceholderWord(name)) return false;
            if (value.Length == 0) return false;
            normalized = pn == "paramname" ? name : value;
            return true;
        }

        private static string CleanTargetText(string s)
        {
            s = (s ?? "").Trim();
            s = Regex.Replace(s, @"^(?:the|all)\s+", "", RegexOptions.IgnoreCase);
            // "sheet issue date" becomes "issue date", while the lookahead keeps "sheet name"
            // whole.
            var m = Regex.Match(s, @"^(?:title\s*block|sheet(?!\s+name\b))\s+(.+)$", RegexOptions.IgnoreCase);
            // The prefix is dropped only when something follows it, so the text is never cut to
            // nothing here.
            if (m.Success && m.Groups[1].Value.Trim().Length > 0) s = m.Groups[1].Value;
            return s.Trim();
        }

        /// <summary>
        /// The whole trimmed name must be one of these words; "the title" is not matched.
        /// </summary>
        private static bool IsPlaceholderWord(string s) =>
            Regex.IsMatch(s.Trim(), @"^(?:the|all|it|this|that|parameter|field|value)$", RegexOptions.IgnoreCase);

        // Site plan request: address, county and radius.
        private static bool TryExtractSiteQuery(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(userText)) return false;
            if (pn == "address")
            {
                // Strips the leading command phrase and keeps the rest: "make a site plan for 12
                // Main St, Springfield." leaves "12 Main St, Springfield." before the trims below.
                string address = Regex.Replace(userText, @"^\s*(?:please\s+)?(?:make|generate|create|build|pull|get|import|bring in|draw)?\s*(?:a|the|me a)?\s*(?:site\s*plan|site\s*context|parcel(?:\s+and\s+site\s*plan)?|site)\s*(?:for|at|of|from)?\s*(?:this\s+address\s*[:,]?\s*)?", "", RegexOptions.IgnoreCase);
                address = address.Trim().Trim('"', '\'', '“', '”').TrimEnd('.', '!', '?').Trim();
                if (address.Length == 0) return false;
                // An address must hold at least one digit and one letter; a request with no street
                // number gives false.
                if (!Regex.IsMatch(address, @"\d") || !Regex.IsMatch(address, "[A-Za-z]")) return false;
                normalized = address;
                return true;
            }
            if (pn == "county")
            {
                // IgnoreCase lets [a-z ] take capitals too: "in San Mateo County" gives
                // "san_mateo".
                var m = Regex.Match(userText, @"\b(?:in|,)\s*([a-z ]+?)\s+county\b", RegexOptions.IgnoreCase);
                if (!m.Success) return false;
                normalized = m.Groups[1].Value.Trim().ToLowerInvariant().Replace(" ", "_");
                return true;
            }
            if (pn == "radiusmeters")
            {
                // Only 2 to 4 digits directly before a metre unit: "500m" gives "500", while "5 m"
                // is not taken.
                var m = Regex.Match(userText, @"\b(\d{2,4})\s*(?:m|meters|metres)\b", RegexOptions.IgnoreCase);
                if (!m.Success) return false;
                normalized = m.Groups[1].Value;
                return true;
            }
            return false;
        }

        // heightFeet / heightInches from "5'-4"", "5 ft 4 in" or "5.5 ft".
        private static bool TryExtractHeight(VaultParam p, string userText, out string normalized)
        {
            normalized = "";
            string pn = Regex.Replace(p.Name ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
            if (pn != "heightfeet" && pn != "heightinches") return false;

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // All three patterns are matched up front, and the order of the checks below sets
            // precedence, since m3 would also match the "5 ft" inside "5 ft 4 in".
            var m = Regex.Match(userText, @"(\d+)'\s*[-–]?\s*(\d+(?:\.\d+)?)""", RegexOptions.IgnoreCase);
            var m2 = Regex.Match(userText, @"(\d+)\s*(?:feet?|ft)\s+(\d+(?:\.\d+)?)\s*(?:inch(?:es)?|"")?", RegexOptions.IgnoreCase);
            var m3 = Regex.Match(userText, @"(\d+(?:\.\d+)?)\s*(?:feet?|ft|')\b", RegexOptions.IgnoreCase);
            int? ft = null; double? ins = null;
            // 5'-4" and "5 ft 4 in" both give 5 feet and 4 inches.
            if (m.Success) { ft = int.Parse(m.Groups[1].Value); ins = double.Parse(m.Groups[2].Value, inv); }
            else if (m2.Success) { ft = int.Parse(m2.Groups[1].Value); ins = double.Parse(m2.Groups[2].Value, inv); }
            else if (m3.Success) 
            {
                double totFeet = double.Parse(m3.Groups[1].Value, inv);
                // Decimal feet are split: "5.5 ft" gives 5 feet and (5.5 - 5) * 12 = 6 inches.
                ft = (int)Math.Floor(totFeet);
                ins = (totFeet - ft.Value) * 12;
            }
            else return false;

            // heightFeet is the whole feet; heightInches is written with four decimals, e.g.
            // "6.0000".
            if (pn == "heightfeet") { normalized = ft.Value.ToString(inv); return true; }
            else { normalized = ins.Value.ToString("F4", inv); return true; }
        }

        private static string NormalizeQuotedText(string s)
        {
            // Straight and curly quote marks are trimmed along with whitespace before the filler
            // word is stripped.
            s = (s ?? "").Trim().Trim('"', '\'', '“', '”').Trim();
            // Only one leading filler word is removed: "to the Lobby" becomes "the Lobby".
            s = Regex.Replace(s, @"^(?:the|a|an|to|called|named|titled|room|for)\s+", "", RegexOptions.IgnoreCase);
            s = s.TrimEnd('.', '!', '?', ',', ';', ':').Trim();
            return s;
        }
    }
}
