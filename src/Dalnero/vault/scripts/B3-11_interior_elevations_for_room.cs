// B3-11 Interior elevations for a room: places an elevation marker at the room's location point
// and makes its four elevations, named "<room> - Elevation 1" to "- Elevation 4".
string roomName = "";

// Room lookup, naming and the choice of marker type and host plan all happen before the checks
// below, which report the first problem in turn.
var details = new List<string>();
string wanted = roomName.Trim();
// Only rooms with a LocationPoint are kept; the cast to LocationPoint when placing the marker
// depends on this.
List<Room> rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
    .OfType<Room>().Where(rm => rm.Location is LocationPoint).ToList();
// Room.Name reads "Name Number"; the ROOM_NAME parameter holds the name alone.
Func<Room, string> nameOf = rm => rm.get_Parameter(BuiltInParameter.ROOM_NAME) != null ? rm.get_Parameter(BuiltInParameter.ROOM_NAME).AsString() ?? "" : rm.Name;
// A room matches by its name alone, its full Name, or its Number, ignoring case: "Closet" finds a
// room named Closet numbered 101, and so does "101".
List<Room> found = rooms.Where(rm => string.Equals(nameOf(rm), wanted, StringComparison.OrdinalIgnoreCase)
    || string.Equals(rm.Name, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(rm.Number, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
// Only if nothing matched exactly does this fall back to a substring of Name; empty input matches
// nothing.
if (found.Count == 0) found = rooms.Where(rm => wanted.Length > 0 && rm.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
// Exactly one match is needed, so two rooms both named "Closet" leave room null.
Room room = found.Count == 1 ? found[0] : null;
// The label feeds the view names; without a room it is the text as typed, used only in messages.
string label = room != null ? nameOf(room) : wanted;
string roomText = room != null ? label + (string.IsNullOrEmpty(room.Number) ? "" : " (" + room.Number + ")") : wanted;
// For example: "Closet - Elevation 1" to "Closet - Elevation 4".
List<string> newNames = Enumerable.Range(1, 4).Select(i => label + " - Elevation " + i).ToList();
List<View> clashing = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
    .Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation && newNames.Contains(v.Name, StringComparer.OrdinalIgnoreCase)).ToList();
List<ViewFamilyType> elevationTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
    .Where(t => t.ViewFamily == ViewFamily.Elevation).ToList();
// Prefers an elevation type whose name contains "Interior", otherwise takes the first elevation
// type.
ViewFamilyType elevationType = elevationTypes.FirstOrDefault(t => t.Name.IndexOf("Interior", StringComparison.OrdinalIgnoreCase) >= 0) ?? elevationTypes.FirstOrDefault();
// The marker is shown in a floor plan of the room's level: the active one if it is such a plan.
ViewPlan activePlan = doc.ActiveView as ViewPlan;
ViewPlan plan = room == null ? null
    : activePlan != null && !activePlan.IsTemplate && activePlan.ViewType == ViewType.FloorPlan && activePlan.LevelId == room.LevelId ? activePlan
    : new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
        .FirstOrDefault(p => !p.IsTemplate && p.ViewType == ViewType.FloorPlan && p.LevelId == room.LevelId);

if (wanted.Length == 0)
{
    __result__ = new { success = false, message = "Tell me which room to make interior elevations for.", count = 0, details = details };
}
else if (room == null)
{
    // Lists the several matching rooms, or when none matched, up to 30 of all rooms, sorted by
    // name.
    details.AddRange((found.Count > 1 ? found : rooms).Select(rm => rm.Name).OrderBy(n => n).Take(30));
    // Asked as "Which one ...?", so the pane asks for roomName again and re-runs with the answer.
    __result__ = new { success = false, message = (found.Count > 1 ? "Several rooms match \"" + wanted + "\"; nothing was created." : "No placed room named \"" + wanted + "\" was found; nothing was created.")
        + " Which one of the rooms below should I use?", count = 0, details = details };
}
else if (clashing.Count > 0)
{
    details.AddRange(clashing.Select(v => v.Name));
    __result__ = new { success = false, message = roomText + " already has elevation views named \"" + label + " - Elevation ...\"; nothing was created. Delete them first to make new ones.", count = 0, details = details };
}
else if (elevationType == null || plan == null)
{
    __result__ = new { success = false, message = elevationType == null ? "The model has no elevation view type; nothing was created." : "The level of " + roomText + " has no floor plan to place the elevation marker in; nothing was created.", count = 0, details = details };
}
else
{
    XYZ point = ((LocationPoint)room.Location).Point;
    using (Transaction tx = new Transaction(doc, "Dalnero: interior elevations"))
    {
        tx.Start();
        // The marker is made at the room's point, with 48 as its view scale argument.
        ElevationMarker marker = ElevationMarker.CreateElevationMarker(doc, elevationType.Id, point, 48);
        // Indices 0 to 3 are the marker's four elevation slots, each named newNames[i] in the same
        // order.
        for (int i = 0; i < 4; i++)
        {
            // Each elevation is created in the floor plan of the room's level chosen above.
            ViewSection elevation = marker.CreateElevation(doc, plan.Id, i);
            elevation.Name = newNames[i];
            details.Add(newNames[i]);
        }
        tx.Commit();
    }
    __result__ = new { success = true, message = "Created 4 interior elevations for " + roomText + " (marker in \"" + plan.Name + "\"): " + newNames[0] + " to " + newNames[3] + ".", count = 4, details = details };
}
