// B4-13 Apply a view template to the views on a sheet: every view placed on the sheet that the
// template suits gets it; the others are listed as skipped.
string templateName = "";
string sheetNumber = "";

var details = new List<string>();
// Upper-cases letters and digits and drops everything else, so "a-101" and "A 101" both become
// "A101".
Func<string, string> squash = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
// An exact trimmed sheet number is tried first, then a squashed one; the length guard stops blank
// input from matching a sheet whose number squashes to nothing.
ViewSheet sheet = sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, sheetNumber.Trim(), StringComparison.OrdinalIgnoreCase))
    ?? sheets.FirstOrDefault(s => squash(sheetNumber).Length > 0 && squash(s.SheetNumber) == squash(sheetNumber));
// Holds templates of every view type, so several can share a name.
List<View> templates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
string wanted = templateName.Trim();
List<View> named = templates.Where(t => string.Equals(t.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
// Without an exact name match, the shortest name containing the text comes first.
if (named.Count == 0) named = templates.Where(t => wanted.Length > 0 && t.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(t => t.Name.Length).ToList();

// Each missing input is reported before any lookup result is.
if (wanted.Length == 0 || string.IsNullOrWhiteSpace(sheetNumber))
{
    __result__ = new { success = false, message = wanted.Length == 0 ? "Tell me which view template to apply." : "Tell me which sheet's views to apply it to (e.g. A101).", count = 0, details = details };
}
else if (sheet == null)
{
    __result__ = new { success = false, message = "No sheet numbered " + sheetNumber + " was found; nothing was changed.", count = 0, details = details };
}
else if (named.Count == 0)
{
    details.AddRange(templates.Select(t => t.Name + " (" + t.ViewType + ")").OrderBy(n => n));
    __result__ = new { success = false, message = "No view template named \"" + wanted + "\" was found; nothing was changed.", count = 0, details = details };
}
else
{
    // Placed view ids are resolved to View elements and sorted by name for the report.
    List<View> views = sheet.GetAllPlacedViews().Select(id => doc.GetElement(id)).OfType<View>().OrderBy(v => v.Name).ToList();
    int applied = 0;
    var skipped = new List<string>();
    var usedNames = new HashSet<string>();
    using (Transaction tx = new Transaction(doc, "Dalnero: apply view template to sheet views"))
    {
        tx.Start();
        foreach (View view in views)
        {
            // Among same-named templates, the one made for this kind of view.
            View template = named.FirstOrDefault(t => view.IsValidViewTemplate(t.Id));
            // No template with the wanted name suits this view's type, so the view is left as it
            // is.
            if (template == null)
            {
                skipped.Add(view.Name + " (" + view.ViewType + "): template does not suit this view type");
                continue;
            }
            view.ViewTemplateId = template.Id;
            // The set reports each template name once, even when it is applied to many views.
            usedNames.Add(template.Name);
            applied++;
            details.Add(view.Name + " -> " + template.Name);
        }
        tx.Commit();
    }
    details.AddRange(skipped);
    // If nothing was applied, the message names named[0] instead of an empty list.
    string message = views.Count == 0
        ? "Sheet " + sheet.SheetNumber + " - " + sheet.Name + " has no views on it; nothing was changed."
        : "Applied \"" + (usedNames.Count > 0 ? string.Join("\", \"", usedNames) : named[0].Name) + "\" to " + applied + " of " + views.Count
            + " views on sheet " + sheet.SheetNumber + " - " + sheet.Name + "." + (skipped.Count > 0 ? " Skipped " + skipped.Count + " of another view type." : "");
    // Success needs at least one view changed.
    __result__ = new { success = applied > 0, message = message, count = applied, details = details };
}
