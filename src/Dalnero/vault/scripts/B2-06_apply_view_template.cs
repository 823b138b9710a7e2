// B2-06 Apply a view template: applies the named view template to the active view.
string templateName = "";

var details = new List<string>();
View view = doc.ActiveView;
List<View> templates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
string wanted = templateName.Trim();
// Exact names first, then names containing the text; among them, one that suits the view.
List<View> named = templates.Where(t => string.Equals(t.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
// This fallback runs only when no name matches exactly: templates containing the text, shortest
// name first. Empty text matches none.
if (named.Count == 0) named = templates.Where(t => wanted.Length > 0 && t.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(t => t.Name.Length).ToList();
// The template is the first match that Revit accepts for this view; a null active view is guarded
// here because this line runs before the checks below.
View template = view == null ? null : named.FirstOrDefault(t => view.IsValidViewTemplate(t.Id));

// The checks run in this order, so an empty name is reported before a wrong active view.
if (wanted.Length == 0)
{
    __result__ = new { success = false, message = "Tell me which view template to apply.", count = 0, details = details };
}
else if (view == null || view.IsTemplate || view is ViewSheet)
{
    __result__ = new { success = false, message = "Open the view to apply the template to first: the active view is " + (view == null ? "missing" : "a sheet or a template") + ".", count = 0, details = details };
}
else if (named.Count == 0)
{
    // Every template in the model is listed, with its view type, sorted by name.
    details.AddRange(templates.Select(t => t.Name + " (" + t.ViewType + ")").OrderBy(n => n));
    __result__ = new { success = false, message = "No view template named \"" + wanted + "\" was found; nothing was changed.", count = 0, details = details };
}
else if (template == null)
{
    details.AddRange(named.Select(t => t.Name + " (" + t.ViewType + ")"));
    // Only the first match is named, though every match listed in details was refused for this
    // view.
    __result__ = new { success = false, message = "Template \"" + named[0].Name + "\" is for " + named[0].ViewType + " views and cannot be applied to \"" + view.Name + "\" (" + view.ViewType + ").", count = 0, details = details };
}
else
{
    using (Transaction tx = new Transaction(doc, "Dalnero: apply view template"))
    {
        tx.Start();
        view.ViewTemplateId = template.Id;
        tx.Commit();
    }
    details.Add(view.Name + " -> " + template.Name);
    __result__ = new { success = true, message = "Applied view template \"" + template.Name + "\" to \"" + view.Name + "\".", count = 1, details = details };
}
