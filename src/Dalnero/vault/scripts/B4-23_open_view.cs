// B4-23 Open a view: makes the view with this name the active view (exact name first, then a
// name containing the text, ignoring case; then the same without a trailing kind such as "floor
// plan", among views of that kind). Read-only.
string viewName = "";

var details = new List<string>();
string wanted = viewName.Trim();
List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
    .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
        && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined).ToList();
Func<List<View>, string, List<View>> exactOf = (pool, name) => pool.Any(v => v.Name == name) ? pool.Where(v => v.Name == name).ToList()
    : pool.Where(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
Func<List<View>, string, List<View>> partialOf = (pool, name) => pool.Where(v => name.Length > 0 && v.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
    .OrderBy(v => v.Name.Length).ThenBy(v => v.Name).ToList();
List<View> exact = exactOf(views, wanted);
List<View> partial = partialOf(views, wanted);
// "Level 1 floor plan": when no view has the whole name, the trailing kind is taken off and the
// rest is looked for among the views of that kind.
string kind = new[] { "floor plan", "ceiling plan", "plan", "elevation", "section", "view" }
    .FirstOrDefault(k => wanted.EndsWith(" " + k, StringComparison.OrdinalIgnoreCase));
if (exact.Count == 0 && partial.Count == 0 && kind != null)
{
    List<View> ofKind = views.Where(v => kind switch
    {
        "floor plan" => v.ViewType == ViewType.FloorPlan,
        "ceiling plan" => v.ViewType == ViewType.CeilingPlan,
        "plan" => v is ViewPlan,
        "elevation" => v.ViewType == ViewType.Elevation,
        "section" => v.ViewType == ViewType.Section,
        _ => true
    }).ToList();
    string rest = wanted.Substring(0, wanted.Length - kind.Length).Trim();
    exact = exactOf(ofKind, rest);
    partial = partialOf(ofKind, rest);
}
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
