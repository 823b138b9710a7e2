// B2-31 Colour walls in the active view: overrides the projection and cut line colours of every wall
// shown in the active view (a plan draws its walls with cut lines). Other overrides on the walls
// (e.g. a fill colour) are kept.
int r = -1;
int g = -1;
int b = -1;

var details = new List<string>();
View view = doc.ActiveView;
bool drawsModel = view != null && !view.IsTemplate && !(view is ViewSheet) && !(view is ViewSchedule)
    && view.ViewType != ViewType.DraftingView && view.ViewType != ViewType.Legend;
if (r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255)
{
    __result__ = new { success = false, message = "Tell me the colour (e.g. red), or red, green and blue values from 0 to 255.", count = 0, details = details };
}
else if (!drawsModel)
{
    __result__ = new { success = false, message = "Open a plan, section, elevation or 3D view first: the active view shows no walls.", count = 0, details = details };
}
else
{
    List<Wall> walls = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
    Color colour = new Color((byte)r, (byte)g, (byte)b);
    using (Transaction tx = new Transaction(doc, "Dalnero: colour walls"))
    {
        tx.Start();
        foreach (Wall wall in walls)
        {
            OverrideGraphicSettings settings = view.GetElementOverrides(wall.Id);
            settings.SetProjectionLineColor(colour);
            settings.SetCutLineColor(colour);
            view.SetElementOverrides(wall.Id, settings);
        }
        tx.Commit();
    }
    details.Add("View: " + view.Name);
    details.Add("Colour: RGB(" + r + ", " + g + ", " + b + ")");
    details.Add("Walls: " + walls.Count);
    string message = walls.Count == 0
        ? "No walls are shown in \"" + view.Name + "\"; nothing was coloured."
        : "Coloured the lines of " + walls.Count + " walls RGB(" + r + ", " + g + ", " + b + ") in \"" + view.Name + "\".";
    __result__ = new { success = walls.Count > 0, message = message, count = walls.Count, details = details };
}
