// B1-15 Find and replace text in view names: renames every view (not templates, not sheets)
// whose name contains findText, replacing it with replaceText. Case is ignored when finding.
string findText = "";
// Both values start empty; the check below turns either one still empty into a request to the user
// instead of a rename.
string replaceText = "";

var details = new List<string>();
// This runs before any transaction opens, so nothing changes. An empty replaceText is refused too,
// so the recipe cannot delete text outright.
if (string.IsNullOrEmpty(findText) || string.IsNullOrEmpty(replaceText))
{
    __result__ = new { success = false, message = "Tell me both the text to find and the text to put in its place.", count = 0, details = details };
}
else
{
    List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
        .Where(v => !v.IsTemplate && !(v is ViewSheet)
            && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.Internal
            && v.Name.IndexOf(findText, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(v => v.Name).ToList();
    int renamed = 0;
    var failed = new List<string>();
    using (Transaction tx = new Transaction(doc, "Dalnero: find and replace in view names"))
    {
        tx.Start();
        foreach (View view in views)
        {
            string oldName = view.Name;
            // Every occurrence is replaced, in any case: find "flr" with "Floor" turns "FLR 1 flr"
            // into "Floor 1 Floor". Trim drops spaces left at either end.
            string newName = oldName.Replace(findText, replaceText, StringComparison.OrdinalIgnoreCase).Trim();
            // A view that ends up with its old name is counted in views.Count but in neither
            // renamed nor failed.
            if (newName == oldName) continue;
            // A rename that Revit refuses is caught and listed, so the other views still change
            // within the same transaction.
            try
            {
                view.Name = newName;
                renamed++;
                details.Add(oldName + " -> " + newName);
            }
            catch (Exception ex)
            {
                // Usually another view of the same type already has the new name.
                failed.Add(oldName + " (not renamed: " + ex.Message + ")");
            }
        }
        tx.Commit();
    }
    details.AddRange(failed);
    string message = views.Count == 0
        ? "No view names contain \"" + findText + "\"; nothing was renamed."
        : "Renamed " + renamed + " of " + views.Count + " views, replacing \"" + findText + "\" with \"" + replaceText + "\"."
            + (failed.Count > 0 ? " " + failed.Count + " could not be renamed (name already in use)." : "");
    // Success needs at least one match and no refused rename; unchanged views do not count against
    // it.
    __result__ = new { success = views.Count > 0 && failed.Count == 0, message = message, count = renamed, details = details };
}
