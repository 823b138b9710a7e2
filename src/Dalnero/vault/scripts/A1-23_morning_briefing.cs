// A1-23 Morning briefing: counts levels, walls, doors, windows, rooms, sheets, views and warnings.
// Read-only: nothing in the model changes.
int levelCount = new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount();
int wallCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().GetElementCount();
int doorCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().GetElementCount();
int windowCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().GetElementCount();
// Unplaced rooms have no location and are left out.
int roomCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
    .Count(e => e.Location != null);
int sheetCount = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount();
// Views: every view that is not a template, a sheet or one of Revit's internal browser views.
int viewCount = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
    .Count(v => !v.IsTemplate && !(v is ViewSheet)
        && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
        && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined
        && !(v is ViewSchedule && ((ViewSchedule)v).IsTitleblockRevisionSchedule));
int warningCount = doc.GetWarnings().Count;

int total = levelCount + wallCount + doorCount + windowCount + roomCount + sheetCount + viewCount;
var details = new List<string>
{
    "Levels: " + levelCount,
    "Walls: " + wallCount,
    "Doors: " + doorCount,
    "Windows: " + windowCount,
    "Rooms: " + roomCount,
    "Sheets: " + sheetCount,
    "Views: " + viewCount,
    "Warnings: " + warningCount
};
string title = string.IsNullOrWhiteSpace(doc.Title) ? "Untitled project" : doc.Title;
string message = title + ": " + levelCount + " levels, " + wallCount + " walls, " + doorCount + " doors, "
    + windowCount + " windows, " + roomCount + " rooms, " + sheetCount + " sheets, " + viewCount + " views, "
    + warningCount + " warnings.";
if (warningCount > 0)
{
    // The most frequent warning is usually the one worth fixing first.
    var top = doc.GetWarnings().GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()).First();
    message += "\nMost common warning (" + top.Count() + "x): " + top.Key;
}
__result__ = new { success = true, message = message, count = total, details = details };
