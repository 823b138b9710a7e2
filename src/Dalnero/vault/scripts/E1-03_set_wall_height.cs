// E1-03 Set wall height: sets the unconnected height of the selected walls (all walls in the active
// view when no wall is selected) to heightFeet feet plus heightInches inches.
int heightFeet = 0;
double heightInches = 0.0;

var details = new List<string>();
var inv = System.Globalization.CultureInfo.InvariantCulture;
// Revit lengths are in feet: 9 feet and 6 inches give 9 + 6 / 12 = 9.5.
double heightInFeet = heightFeet + heightInches / 12.0;
// The invariant culture keeps a dot as the decimal mark: 9 and 6.5 give 9'-6.5", and 9 and 0 give
// 9'-0".
string heightText = heightFeet + "'-" + heightInches.ToString("0.##", inv) + "\"";
List<Wall> selectedWalls = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
View view = doc.ActiveView;
// Selected walls win, and other selected elements are ignored. With no wall selected, every wall
// the active view shows is used. With no active view, the list is empty.
List<Wall> walls = selectedWalls.Count > 0 ? selectedWalls
    : view != null ? new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList()
    : new List<Wall>();
string scope = selectedWalls.Count > 0 ? "selected walls" : "walls in \"" + (view != null ? view.Name : "the active view") + "\"";

// The height is checked before the walls: leaving both inputs at 0 gives 0 feet, which is refused
// here before any wall is looked at.
if (heightInFeet <= 0 || heightInFeet > 1000)
{
    __result__ = new { success = false, message = "Tell me the wall height, e.g. 10' or 9'-6\".", count = 0, details = details };
}
else if (walls.Count == 0)
{
    __result__ = new { success = false, message = "No walls to change: select walls, or open a view that shows them.", count = 0, details = details };
}
else
{
    int changed = 0;
    int already = 0;
    var skipped = new List<string>();
    // All the changes share one transaction, so they are committed together.
    using (Transaction tx = new Transaction(doc, "Dalnero: set wall height"))
    {
        tx.Start();
        foreach (Wall wall in walls)
        {
            Parameter height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            Parameter mark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            string label = wall.Name + (mark != null && !string.IsNullOrEmpty(mark.AsString()) ? " (mark " + mark.AsString() + ")" : "");
            // A wall whose top is attached to a level has a read-only unconnected height.
            if (height == null || height.IsReadOnly) { skipped.Add(label + ": top is constrained to a level"); continue; }
            // Walls within 1e-6 feet of the target are counted as already set and are not written
            // again.
            if (Math.Abs(height.AsDouble() - heightInFeet) < 1e-6) { already++; continue; }
            height.Set(heightInFeet);
            changed++;
        }
        tx.Commit();
    }
    details.Add("Height: " + heightText);
    details.Add("Changed: " + changed);
    if (already > 0) details.Add("Already at that height: " + already);
    details.AddRange(skipped);
    string message = "Set " + changed + " of " + walls.Count + " " + scope + " to " + heightText + " high"
        + (already > 0 ? " (" + already + " already were)" : "") + "." + (skipped.Count > 0 ? " Skipped " + skipped.Count + " with a constrained top." : "");
    // The run succeeds when at least one wall ends at the height, changed or already there; count
    // holds only the changed walls.
    __result__ = new { success = changed + already > 0, message = message, count = changed, details = details };
}
