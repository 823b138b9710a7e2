// B4-16 Open a sheet: makes the sheet with this number the active view. Read-only.
string sheetNumber = "";

var details = new List<string>();
Func<string, string> squash = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
ViewSheet sheet = sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, sheetNumber.Trim(), StringComparison.OrdinalIgnoreCase))
    ?? sheets.FirstOrDefault(s => squash(sheetNumber).Length > 0 && squash(s.SheetNumber) == squash(sheetNumber));

if (string.IsNullOrWhiteSpace(sheetNumber))
{
    __result__ = new { success = false, message = "Tell me which sheet number to open (e.g. A101).", count = 0, details = details };
}
else if (sheet == null)
{
    details.AddRange(sheets.OrderBy(s => s.SheetNumber).Take(30).Select(s => s.SheetNumber + " - " + s.Name));
    __result__ = new { success = false, message = "No sheet numbered " + sheetNumber + " was found.", count = 0, details = details };
}
else
{
    // The view changes once this script returns; ActiveView must not be assigned here.
    uidoc.RequestViewChange(sheet);
    details.Add(sheet.SheetNumber + " - " + sheet.Name);
    __result__ = new { success = true, message = "Opened sheet " + sheet.SheetNumber + " - " + sheet.Name + ".", count = 1, details = details };
}
