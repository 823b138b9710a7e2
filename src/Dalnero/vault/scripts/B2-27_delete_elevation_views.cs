// B2-27 Delete elevation views: deletes every elevation view (not templates) whose name contains
// nameContains, ignoring case. The active view is never deleted.
string nameContains = "";

var details = new List<string>();
// Trimming makes whitespace-only input count as empty.
string wanted = nameContains.Trim();
if (wanted.Length == 0)
{
    __result__ = new { success = false, message = "Tell me which elevation views to delete: a room or view name they contain (e.g. closet 1).", count = 0, details = details };
}
else
{
    // This is a case-insensitive substring match, so "closet 1" also matches "Closet 10".
    List<View> matches = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
        .Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation && v.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(v => v.Name).ToList();
    View active = doc.ActiveView;
    // Only the active view is removed here, so toDelete is at most one shorter than matches.
    List<View> toDelete = matches.Where(v => active == null || v.Id != active.Id).ToList();
    // Names are read before the transaction, so they are still available for the report after the
    // views are deleted.
    List<string> names = toDelete.Select(v => v.Name).ToList();
    if (toDelete.Count > 0)
    {
        using (Transaction tx = new Transaction(doc, "Dalnero: delete elevation views"))
        {
            tx.Start();
            doc.Delete(toDelete.Select(v => v.Id).ToList());
            tx.Commit();
        }
    }
    details.AddRange(names.Select(n => "Deleted: " + n));
    // The counts differ only when the active view was among the matches, so active is not null
    // here.
    if (toDelete.Count < matches.Count) details.Add("Kept: " + active.Name + " (it is the active view; switch views and ask again)");
    string message = matches.Count == 0
        ? "No elevation views contain \"" + wanted + "\"; nothing was deleted."
        : "Deleted " + names.Count + " elevation view" + (names.Count == 1 ? "" : "s") + " containing \"" + wanted + "\""
            + (names.Count > 0 ? ": " + string.Join(", ", names) : "") + "." + (toDelete.Count < matches.Count ? " The active view was kept." : "");
    // If only the active view matched, nothing was deleted and success is false.
    __result__ = new { success = names.Count > 0, message = message, count = names.Count, details = details };
}
