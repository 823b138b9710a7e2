// B4-23 Open a view: makes the view with this name the active view (exact name first, then a
// name containing the text, ignoring case). Read-only.
string viewName = "";

var details = new List<string>();
string wanted = viewName.Trim();
List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
    .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
        && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined).ToList();
List<View> exact = views.Where(v => v.Name == wanted).ToList();
if (exact.Count == 0) exact = views.Where(v => string.Equals(v.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
List<View> partial = views.Where(v => wanted.Length > 0 && v.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
    .OrderBy(v => v.Name.Length).ThenBy(v => v.Name).ToList();
View view = exact.Count > 0 ? exact[0] : partial.FirstOrDefault();

if (wanted.Length == 0)
{
    __result__ = new { success = false, message = "Tell me the name of the view to open.", count = 0, details = details };
}
else if (view == null)
{
    __result__ = new { success = false, message = "No view named \"" + wanted + "\" was found.", count = 0, details = details };
}
else
{
    uidoc.RequestViewChange(view);
    details.Add("Opened: " + view.Name + " (" + view.ViewType + ")");
    // Other views that also matched, so the user can ask for one of them instead.
    details.AddRange((exact.Count > 0 ? exact : partial).Where(v => v.Id != view.Id).Take(10).Select(v => "Also matches: " + v.Name + " (" + v.ViewType + ")"));
    __result__ = new { success = true, message = "Opened \"" + view.Name + "\" (" + view.ViewType + ").", count = 1, details = details };
}
