// B2-04 Place a view on a sheet: puts the named view (the active view when viewName is empty) at
// the centre of the sheet. A schedule is placed as a schedule instance at the same point.
string sheetNumber = "";
string viewName = "";

var details = new List<string>();
// squash keeps letters and digits in upper case, so "a-101" and "A 101" both become "A101".
Func<string, string> squash = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
    .Where(s => !s.IsPlaceholder).ToList();
// The exact number is tried first, ignoring case, then the squashed form; an input that squashes
// to nothing matches no sheet.
ViewSheet sheet = sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, sheetNumber.Trim(), StringComparison.OrdinalIgnoreCase))
    ?? sheets.FirstOrDefault(s => squash(s.SheetNumber) == squash(sheetNumber) && squash(sheetNumber).Length > 0);

List<View> candidates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
    .Where(v => !v.IsTemplate && !(v is ViewSheet)).ToList();
string wantedView = viewName.Trim();
// Each try runs only when the one before finds nothing: the exact name, then the name ignoring
// case, then the shortest name that contains the text.
Func<List<View>, string, View> find = (views, name) => views.FirstOrDefault(v => v.Name == name)
    ?? views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
    ?? views.Where(v => v.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(v => v.Name.Length).FirstOrDefault();
// "Level 1 floor plan": when no view has the whole name, the trailing kind is taken off and the
// rest is looked for among the views of that kind.
string kind = new[] { "floor plan", "ceiling plan", "plan", "elevation", "section", "view" }
    .FirstOrDefault(k => wantedView.EndsWith(" " + k, StringComparison.OrdinalIgnoreCase));
// "plan" accepts any ViewPlan; "view" and any other kind accept every view.
Func<View, bool> ofKind = v => kind switch
{
    "floor plan" => v.ViewType == ViewType.FloorPlan,
    "ceiling plan" => v.ViewType == ViewType.CeilingPlan,
    "plan" => v is ViewPlan,
    "elevation" => v.ViewType == ViewType.Elevation,
    "section" => v.ViewType == ViewType.Section,
    _ => true
};
// "Level 1 floor plan" with no exact match: "floor plan" comes before "plan" in the list, so it is
// the one stripped, and "Level 1" is then looked for among floor plans only.
View view = wantedView.Length == 0 ? doc.ActiveView
    : find(candidates, wantedView)
      ?? (kind == null ? null : find(candidates.Where(ofKind).ToList(), wantedView.Substring(0, wantedView.Length - kind.Length).Trim()));

// The lookups above have already run; an empty sheet number is reported here, before the missing
// sheet.
if (string.IsNullOrWhiteSpace(sheetNumber))
{
    __result__ = new { success = false, message = "Tell me which sheet number to place the view on (e.g. A101).", count = 0, details = details };
}
else if (sheet == null)
{
    // At most 20 sheets, ordered by number, are listed to help the user choose.
    details.AddRange(sheets.OrderBy(s => s.SheetNumber).Take(20).Select(s => s.SheetNumber + " - " + s.Name));
    __result__ = new { success = false, message = "No sheet numbered " + sheetNumber + " was found; nothing was placed.", count = 0, details = details };
}
else if (view == null)
{
    __result__ = new { success = false, message = wantedView.Length == 0 ? "There is no active view to place." : "No view named \"" + wantedView + "\" was found; nothing was placed.", count = 0, details = details };
}
else if (view is ViewSheet || view.IsTemplate)
{
    __result__ = new { success = false, message = "\"" + view.Name + "\" is a sheet or a template and cannot go on a sheet. Name the view to place.", count = 0, details = details };
}
else
{
    BoundingBoxUV outline = sheet.Outline;
    // The outline is in sheet coordinates: Min (0,0) and Max (2.75,1.7) put the centre at
    // (1.375,0.85).
    XYZ centre = new XYZ((outline.Min.U + outline.Max.U) / 2, (outline.Min.V + outline.Max.V) / 2, 0);
    ViewSchedule schedule = view as ViewSchedule;
    // Schedules skip this check and are placed through ScheduleSheetInstance.
    if (schedule == null && !Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
    {
        // A viewport already showing the view gives the sheet to name in the message; without one
        // a general reason is given.
        Viewport existing = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().FirstOrDefault(vp => vp.ViewId == view.Id);
        ViewSheet other = existing != null ? doc.GetElement(existing.SheetId) as ViewSheet : null;
        string reason = other != null ? "it is already on sheet " + other.SheetNumber + " - " + other.Name : "Revit does not allow this view on a sheet";
        __result__ = new { success = false, message = "\"" + view.Name + "\" was not placed on " + sheet.SheetNumber + ": " + reason + ".", count = 0, details = details };
    }
    else
    {
        using (Transaction tx = new Transaction(doc, "Dalnero: place view on sheet"))
        {
            tx.Start();
            if (schedule != null) ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, centre);
            else Viewport.Create(doc, sheet.Id, view.Id, centre);
            tx.Commit();
        }
        details.Add(view.Name + " -> " + sheet.SheetNumber + " - " + sheet.Name);
        __result__ = new { success = true, message = "Placed \"" + view.Name + "\" on sheet " + sheet.SheetNumber + " - " + sheet.Name + ", at the sheet centre.", count = 1, details = details };
    }
}
