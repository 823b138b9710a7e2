// B2-15 Set view scale by view type: sets the scale (the N of 1:N, e.g. 96 for 1/8" = 1'-0") of
// every view of one type, such as FloorPlan. Views whose template controls the scale are skipped.
string viewType = "";
int scaleValue = 0;

var details = new List<string>();
// Keeps only letters and digits, so "Floor Plan" or "floor-plans" become "FloorPlan" or
// "floorplans" before they are matched against the ViewType names.
string cleaned = new string(viewType.Where(char.IsLetterOrDigit).ToArray());
// Accepts the enum name in any case, and a plural ("FloorPlans").
string typeName = Enum.GetNames(typeof(ViewType)).FirstOrDefault(n => string.Equals(n, cleaned, StringComparison.OrdinalIgnoreCase))
    ?? Enum.GetNames(typeof(ViewType)).FirstOrDefault(n => cleaned.EndsWith("s", StringComparison.OrdinalIgnoreCase)
        && string.Equals(n, cleaned.Substring(0, cleaned.Length - 1), StringComparison.OrdinalIgnoreCase));

// This check must come before the typeName check: when cleaned is empty, neither lookup above
// matches, so typeName is also null and would give the wrong message.
if (cleaned.Length == 0)
{
    __result__ = new { success = false, message = "Tell me which kind of views to rescale (e.g. FloorPlan, CeilingPlan, Section, Elevation).", count = 0, details = details };
}
else if (typeName == null)
{
    __result__ = new { success = false, message = "\"" + viewType + "\" is not a view type. Use one of: FloorPlan, CeilingPlan, Elevation, Section, DraftingView, ThreeD.", count = 0, details = details };
}
else if (scaleValue < 1 || scaleValue > 24000)
{
    // A scaleValue of 0 fails this range check, so a scale between 1 and 24000 has to be supplied.
    __result__ = new { success = false, message = "1:" + scaleValue + " is not a scale Revit accepts (1 to 24000).", count = 0, details = details };
}
else if (typeName == "DrawingSheet" || typeName == "Schedule")
{
    // DrawingSheet and Schedule parse as ViewType values, so they pass the lookup above and are
    // refused here instead.
    __result__ = new { success = false, message = "Sheets and schedules have no view scale; nothing was changed.", count = 0, details = details };
}
else
{
    ViewType type = (ViewType)Enum.Parse(typeof(ViewType), typeName);
    // Templates are left out and views are sorted by name, so the details list comes out in
    // alphabetical order.
    List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
        .Where(v => !v.IsTemplate && v.ViewType == type).OrderBy(v => v.Name).ToList();
    int changed = 0;
    int already = 0;
    var skipped = new List<string>();
    using (Transaction tx = new Transaction(doc, "Dalnero: set view scale"))
    {
        tx.Start();
        foreach (View view in views)
        {
            // The scale is compared before the template test, so a view with a template that is
            // already at the scale counts as "already", not as skipped.
            if (view.Scale == scaleValue) { already++; continue; }
            // Any assigned template skips the view, whatever that template includes.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                Element template = doc.GetElement(view.ViewTemplateId);
                skipped.Add(view.Name + ": scale is set by view template " + (template != null ? template.Name : ""));
                continue;
            }
            // Failures are caught per view, so one refused view does not stop the rest, and the
            // changes already made are still committed.
            try
            {
                int before = view.Scale;
                view.Scale = scaleValue;
                changed++;
                details.Add(view.Name + ": 1:" + before + " -> 1:" + scaleValue);
            }
            catch (Exception ex)
            {
                skipped.Add(view.Name + ": " + ex.Message);
            }
        }
        tx.Commit();
    }
    details.AddRange(skipped);
    // For example, with 10 views, 6 changed, 2 already at 96 and 2 skipped: "Set 6 of 10 FloorPlan
    // views to 1:96 (2 already were). Skipped 2 controlled by a view template."
    string message = views.Count == 0
        ? "The model has no " + typeName + " views; nothing was changed."
        : "Set " + changed + " of " + views.Count + " " + typeName + " views to 1:" + scaleValue
            + (already > 0 ? " (" + already + " already were)" : "") + "." + (skipped.Count > 0 ? " Skipped " + skipped.Count + " controlled by a view template." : "");
    // Success needs at least one view of the type, even if none was changed.
    __result__ = new { success = views.Count > 0, message = message, count = changed, details = details };
}
