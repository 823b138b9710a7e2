// B2-33 Colour wall fill in the active view: gives every wall shown in the active view a solid
// fill of the colour, on its surfaces and where it is cut (as in plans). Other overrides are kept.
int r = -1;
// The default of -1 is out of range, so the script stops at the colour check unless r, g and b are
// each set from 0 to 255.
int g = -1;
int b = -1;

var details = new List<string>();
View view = doc.ActiveView;
// Excludes a missing active view, templates, sheets, schedules, drafting views and legends.
bool drawsModel = view != null && !view.IsTemplate && !(view is ViewSheet) && !(view is ViewSchedule)
    && view.ViewType != ViewType.DraftingView && view.ViewType != ViewType.Legend;
// Looks first for the drafting pattern named "<Solid fill>", then for any fill pattern element
// whose pattern is a solid fill; it is used only in the last branch.
FillPatternElement solid = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, "<Solid fill>")
    ?? new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
        .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
// The colour is checked first, so a bad colour is reported even when the view is also unsuitable.
if (r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255)
{
    __result__ = new { success = false, message = "Tell me the fill colour (e.g. light blue), or red, green and blue values from 0 to 255.", count = 0, details = details };
}
else if (!drawsModel)
{
    __result__ = new { success = false, message = "Open a plan, section, elevation or 3D view first: the active view shows no walls.", count = 0, details = details };
}
else if (solid == null)
{
    __result__ = new { success = false, message = "The model has no solid fill pattern; nothing was coloured.", count = 0, details = details };
}
else
{
    // A collector scoped to the view's id returns only the walls shown in that view.
    List<Wall> walls = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
    // The byte casts cannot wrap, because the range check above passed.
    Color colour = new Color((byte)r, (byte)g, (byte)b);
    using (Transaction tx = new Transaction(doc, "Dalnero: colour wall fill"))
    {
        tx.Start();
        foreach (Wall wall in walls)
        {
            // Starting from the wall's existing overrides keeps whatever else was set, such as its
            // line colours.
            OverrideGraphicSettings settings = view.GetElementOverrides(wall.Id);
            settings.SetSurfaceForegroundPatternId(solid.Id);
            settings.SetSurfaceForegroundPatternColor(colour);
            // The pattern is also made visible, so the fill shows even if an earlier override had
            // hidden it.
            settings.SetSurfaceForegroundPatternVisible(true);
            settings.SetCutForegroundPatternId(solid.Id);
            settings.SetCutForegroundPatternColor(colour);
            settings.SetCutForegroundPatternVisible(true);
            view.SetElementOverrides(wall.Id, settings);
        }
        tx.Commit();
    }
    details.Add("View: " + view.Name);
    details.Add("Fill: " + solid.Name + ", RGB(" + r + ", " + g + ", " + b + ")");
    details.Add("Walls: " + walls.Count);
    string message = walls.Count == 0
        ? "No walls are shown in \"" + view.Name + "\"; nothing was filled."
        : "Filled " + walls.Count + " walls with solid RGB(" + r + ", " + g + ", " + b + ") in \"" + view.Name + "\".";
    __result__ = new { success = walls.Count > 0, message = message, count = walls.Count, details = details };
}
