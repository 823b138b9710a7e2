// C1-07 Add a schedule column: adds the named field as a new last column of the schedule. With
// no schedule name: the active view if it is a schedule, else the only (or first) schedule.
string scheduleName = "";
string fieldName = "";

var details = new List<string>();
// Upper-cases letters and digits and drops the rest, so "fire-rating" and "Fire Rating" compare
// equal.
Func<string, string> squash = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
// Templates and title block revision schedules are left out; sorting by name makes "first" mean
// alphabetically first.
List<ViewSchedule> schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
    .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule).OrderBy(s => s.Name).ToList();
string wantedSchedule = scheduleName.Trim();
ViewSchedule activeSchedule = doc.ActiveView as ViewSchedule;
// Without a schedule name, the active schedule is used if it is in the list, otherwise the first
// one. With a name, an exact match ignoring case is tried first, then the shortest name containing
// it.
ViewSchedule schedule = wantedSchedule.Length == 0
    ? (activeSchedule != null && schedules.Any(s => s.Id == activeSchedule.Id) ? activeSchedule : schedules.FirstOrDefault())
    : schedules.FirstOrDefault(s => string.Equals(s.Name, wantedSchedule, StringComparison.OrdinalIgnoreCase))
      ?? schedules.Where(s => s.Name.IndexOf(wantedSchedule, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(s => s.Name.Length).FirstOrDefault();
string wantedField = fieldName.Trim();

// The field name is checked before the schedule, so a missing field is reported first.
if (wantedField.Length == 0)
{
    __result__ = new { success = false, message = "Tell me which column to add (e.g. Fire Rating, Comments).", count = 0, details = details };
}
else if (schedule == null)
{
    // Lists every schedule so the user can pick one by name.
    details.AddRange(schedules.Select(s => s.Name));
    // With schedules present and no name given, schedule cannot be null here, so this message
    // always names a search that failed.
    __result__ = new { success = false, message = schedules.Count == 0 ? "The model has no schedules; nothing was changed." : "No schedule named \"" + wantedSchedule + "\" was found; nothing was changed.", count = 0, details = details };
}
else
{
    ScheduleDefinition definition = schedule.Definition;
    // Only fields offered by GetSchedulableFields can be added to this schedule.
    IList<SchedulableField> available = definition.GetSchedulableFields();
    // Exact name first, then the same letters ignoring spaces and punctuation, then a name containing it.
    SchedulableField field = available.FirstOrDefault(f => string.Equals(f.GetName(doc), wantedField, StringComparison.OrdinalIgnoreCase))
        ?? available.FirstOrDefault(f => squash(f.GetName(doc)) == squash(wantedField))
        ?? available.Where(f => f.GetName(doc).IndexOf(wantedField, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(f => f.GetName(doc).Length).FirstOrDefault();
    // Current column names, compared below with the chosen field's name to catch duplicates.
    List<string> existing = Enumerable.Range(0, definition.GetFieldCount()).Select(i => definition.GetField(i).GetName()).ToList();
    if (field == null)
    {
        // Duplicate names are collapsed and the list is sorted so the user can choose one.
        details.AddRange(available.Select(f => f.GetName(doc)).Distinct().OrderBy(n => n));
        // Asked as "Which field ...?", so the pane asks for fieldName again and re-runs with the answer.
        __result__ = new { success = false, message = "\"" + schedule.Name + "\" has no field named \"" + wantedField + "\"; nothing was changed. Which field of those listed below should I add?", count = 0, details = details };
    }
    else if (existing.Contains(field.GetName(doc)))
    {
        // Success is true with count 0: the column is already there, and nothing is changed.
        details.AddRange(existing);
        __result__ = new { success = true, message = "\"" + schedule.Name + "\" already has a " + field.GetName(doc) + " column; nothing was changed.", count = 0, details = details };
    }
    else
    {
        using (Transaction tx = new Transaction(doc, "Dalnero: add schedule column"))
        {
            tx.Start();
            definition.AddField(field);
            tx.Commit();
        }
        // The definition is read again after the commit, so the list includes the new last column.
        details.AddRange(Enumerable.Range(0, definition.GetFieldCount()).Select(i => definition.GetField(i).GetName()));
        __result__ = new { success = true, message = "Added a " + field.GetName(doc) + " column to \"" + schedule.Name + "\" (now " + definition.GetFieldCount() + " columns).", count = 1, details = details };
    }
}
