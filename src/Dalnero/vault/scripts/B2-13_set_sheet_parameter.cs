// B2-13 Set a sheet parameter on all sheets: writes paramValue into the named parameter of every
// sheet, or of the sheet's title block when the sheet itself has no such parameter.
string paramName = "";
string paramValue = "";

var details = new List<string>();
var inv = System.Globalization.CultureInfo.InvariantCulture;
string wanted = paramName.Trim();
List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
    .OrderBy(s => s.SheetNumber).ToList();
// The exact name is tried through LookupParameter first, then any parameter whose name matches
// when case is ignored.
Func<Element, Parameter> find = e => e.LookupParameter(wanted)
    ?? e.Parameters.Cast<Parameter>().FirstOrDefault(p => string.Equals(p.Definition.Name, wanted, StringComparison.OrdinalIgnoreCase));

// An empty value is refused, so this recipe cannot clear a parameter.
if (wanted.Length == 0 || string.IsNullOrEmpty(paramValue))
{
    __result__ = new { success = false, message = wanted.Length == 0 ? "Tell me which sheet parameter to set (e.g. Drawn By)." : "Tell me the value to set " + wanted + " to.", count = 0, details = details };
}
else if (sheets.Count == 0)
{
    __result__ = new { success = false, message = "The model has no sheets; nothing was changed.", count = 0, details = details };
}
else
{
    int changed = 0;
    int already = 0;
    var failed = new List<string>();
    // This starts as the typed name and takes Revit's spelling of the last parameter found, for
    // the message.
    string shownName = wanted;
    using (Transaction tx = new Transaction(doc, "Dalnero: set sheet parameter"))
    {
        tx.Start();
        foreach (ViewSheet sheet in sheets)
        {
            string label = sheet.SheetNumber + " - " + sheet.Name;
            Parameter p = find(sheet);
            if (p == null)
            {
                // A collector scoped to the sheet's id finds elements drawn on that sheet; the
                // first title block is used.
                Element titleBlock = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                p = titleBlock != null ? find(titleBlock) : null;
            }
            if (p == null) { failed.Add(label + ": no parameter named " + wanted); continue; }
            shownName = p.Definition.Name;
            if (p.IsReadOnly) { failed.Add(label + ": " + shownName + " is read-only"); continue; }
            // String parameters are compared as stored; other parameters as Revit displays them,
            // with units, so "1200 mm" will not equal "1200".
            string before = p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
            if (before == paramValue) { already++; continue; }
            try
            {
                bool ok = false;
                int intValue;
                double doubleValue;
                // Integer and Double values are parsed first; a failed parse leaves ok false and
                // the sheet is listed as failed. Set with a double uses Revit's internal units, so
                // 3 on a length means 3 feet.
                if (p.StorageType == StorageType.String) ok = p.Set(paramValue);
                else if (p.StorageType == StorageType.Integer && int.TryParse(paramValue, out intValue)) ok = p.Set(intValue);
                else if (p.StorageType == StorageType.Double && double.TryParse(paramValue, System.Globalization.NumberStyles.Float, inv, out doubleValue)) ok = p.Set(doubleValue);
                if (ok) { changed++; details.Add(label + ": " + (before.Length > 0 ? before : "(empty)") + " -> " + paramValue); }
                else failed.Add(label + ": \"" + paramValue + "\" does not fit " + shownName);
            }
            catch (Exception ex)
            {
                failed.Add(label + ": " + ex.Message);
            }
        }
        // The transaction commits even when some sheets failed, so the sheets that were set keep
        // their new value.
        tx.Commit();
    }
    details.AddRange(failed);
    string message = changed + already == 0
        ? "Could not set " + shownName + " on any of the " + sheets.Count + " sheets; nothing was changed."
        : "Set " + shownName + " to \"" + paramValue + "\" on " + changed + " of " + sheets.Count + " sheets"
            + (already > 0 ? " (" + already + " already had it)" : "") + "." + (failed.Count > 0 ? " " + failed.Count + " could not be set." : "");
    // Success needs at least one sheet set or already matching, and no failure.
    __result__ = new { success = changed + already > 0 && failed.Count == 0, message = message, count = changed, details = details };
}
