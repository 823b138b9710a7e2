// D2-01 Export sheets to PDF: exports the listed sheets (e.g. "A101, A102"), a PDF per sheet, into
// Documents\Dalnero Exports. Sheet numbers not found in the model are listed as missing.
string sheetNumbers = "";

var details = new List<string>();
// Reduces a sheet number to its letters and digits in upper case, so "a-101" and "A101" both give
// "A101"; null gives "".
Func<string, string> squash = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
// Commas, semicolons and spaces all separate numbers, so "A101, A102" gives A101 and A102. Repeats
// that differ only in case are dropped, and input with no numbers gives an empty list.
List<string> wanted = sheetNumbers.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
    .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
// Placeholder sheets are left out, so a number that only a placeholder has is reported as missing.
List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder).ToList();
var found = new List<ViewSheet>();
var missing = new List<string>();
foreach (string number in wanted)
{
    // An exact match, ignoring case, is tried first and the squashed form only after it, so asking
    // for "A101" still finds a sheet numbered "A-101".
    ViewSheet sheet = sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, number, StringComparison.OrdinalIgnoreCase))
        ?? sheets.FirstOrDefault(s => squash(s.SheetNumber) == squash(number));
    // Two requested numbers can lead to the same sheet (e.g. "A101" and "A-101"), and it is
    // exported once.
    if (sheet == null) missing.Add(number);
    else if (!found.Contains(sheet)) found.Add(sheet);
}

// With no numbers, missing is empty too, so this check must come first or the next branch would
// report "None of the sheets  were found".
if (wanted.Count == 0)
{
    __result__ = new { success = false, message = "Tell me which sheet numbers to export (e.g. A101, A102).", count = 0, details = details };
}
else if (found.Count == 0)
{
    __result__ = new { success = false, message = "None of the sheets " + string.Join(", ", missing) + " were found; nothing was exported.", count = 0, details = details };
}
else
{
    // GetFolderPath gives "" when the folder is missing; then the profile's Documents folder is used.
    string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    if (string.IsNullOrEmpty(documents)) documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
    string folder = Path.Combine(documents, "Dalnero Exports");
    Directory.CreateDirectory(folder);
    // Combine = false has Revit write a separate PDF for each sheet, not one combined file.
    var options = new PDFExportOptions
    {
        Combine = false,
        HideCropBoundaries = true,
        HideScopeBoxes = true,
        HideReferencePlane = true,
        HideUnreferencedViewTags = true,
        ColorDepth = ColorDepthType.Color
    };
    // One export call covers all the found sheets, so a single flag marks every detail line below
    // as exported or not exported.
    bool exported = doc.Export(folder, found.Select(s => s.Id).ToList(), options);
    details.AddRange(found.Select(s => (exported ? "Exported: " : "Not exported: ") + s.SheetNumber + " - " + s.Name));
    details.AddRange(missing.Select(n => "Missing: " + n));
    details.Add("Folder: " + folder);
    string message = exported
        ? "Exported " + found.Count + " sheet" + (found.Count == 1 ? "" : "s") + " to PDF (" + string.Join(", ", found.Select(s => s.SheetNumber)) + ") in " + folder + "."
            + (missing.Count > 0 ? " Not found: " + string.Join(", ", missing) + "." : "")
        : "Revit did not export the sheets " + string.Join(", ", found.Select(s => s.SheetNumber)) + ".";
    __result__ = new { success = exported, message = message, count = exported ? found.Count : 0, details = details };
}
