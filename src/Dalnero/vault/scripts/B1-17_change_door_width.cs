// B1-17 Change door width: gives the selected doors (all doors when nothing is selected) a door
// type of the wanted width. A type of the same family with that width is reused, otherwise the
// door's type is duplicated as e.g. 36" x 84", so doors that were not asked for keep their width.
double widthInches = 0.0;

var details = new List<string>();
// Invariant culture prints 36.5 with a dot whatever Revit's locale is.
var inv = System.Globalization.CultureInfo.InvariantCulture;
ICollection<ElementId> selectedIds = uidoc.Selection.GetElementIds();
// A selection is narrowed to door instances, so anything else selected is dropped without a word;
// with no selection every placed door is taken.
List<FamilyInstance> doors = (selectedIds.Count > 0
        ? selectedIds.Select(id => doc.GetElement(id))
        : new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().ToElements())
    .OfType<FamilyInstance>()
    .Where(e => e.Category != null && e.Category.BuiltInCategory == BuiltInCategory.OST_Doors)
    .ToList();
string scope = selectedIds.Count > 0 ? "selected doors" : "doors in the model";

// Zero, negative and over-240 widths stop the run before any transaction, even though the doors
// were already gathered.
if (widthInches <= 0 || widthInches > 240)
{
    __result__ = new { success = false, message = "A door width of " + widthInches.ToString(inv) + "\" is not sensible; give a width in inches, e.g. 36.", count = 0, details = details };
}
else if (doors.Count == 0)
{
    __result__ = new { success = false, message = selectedIds.Count > 0 ? "The selection holds no doors; nothing was changed." : "The model has no doors; nothing was changed.", count = 0, details = details };
}
else
{
    // Revit keeps lengths in feet internally: 36 inches gives 3.0. widthText prints 36 as 36" and
    // 36.5 as 36.5".
    double widthFeet = widthInches / 12.0;
    string widthText = widthInches.ToString("0.##", inv) + "\"";
    int changed = 0;
    int already = 0;
    var newTypes = new List<string>();
    using (Transaction tx = new Transaction(doc, "Dalnero: change door width"))
    {
        tx.Start();
        foreach (FamilyInstance door in doors)
        {
            string label = door.Symbol.FamilyName + ": " + door.Symbol.Name;
            // Some door families keep the width on each door rather than on the type.
            Parameter instanceWidth = door.LookupParameter("Width");
            // A writable instance Width takes priority over the type, so such a door changes on
            // its own and no type is touched or created.
            if (instanceWidth != null && !instanceWidth.IsReadOnly && instanceWidth.StorageType == StorageType.Double)
            {
                // The 1e-6 foot tolerance absorbs round-off; a door already at the width counts as
                // already, not changed.
                if (Math.Abs(instanceWidth.AsDouble() - widthFeet) < 1e-6) { already++; continue; }
                instanceWidth.Set(widthFeet);
                changed++;
                details.Add(label + " -> " + widthText + " wide");
                continue;
            }
            FamilySymbol current = door.Symbol;
            // The type is tried by the Width name first, then by Revit's built-in door width
            // parameter.
            Parameter typeWidth = current.LookupParameter("Width") ?? current.get_Parameter(BuiltInParameter.DOOR_WIDTH);
            if (typeWidth == null || typeWidth.StorageType != StorageType.Double)
            {
                details.Add(label + ": has no Width parameter, left as is");
                continue;
            }
            if (Math.Abs(typeWidth.AsDouble() - widthFeet) < 1e-6) { already++; continue; }

            // Every type of the same family is gathered, so a type that already has the width is
            // reused instead of duplicated.
            List<FamilySymbol> siblings = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family.Id == current.Family.Id).ToList();
            FamilySymbol target = siblings.FirstOrDefault(s =>
                s.LookupParameter("Width") != null && Math.Abs(s.LookupParameter("Width").AsDouble() - widthFeet) < 1e-6);
            if (target == null)
            {
                Parameter height = current.LookupParameter("Height");
                // With a Height parameter of 7 ft, a 36-inch width gives 36" x 84"; without one
                // the name is the current type name plus the width.
                string typeName = height != null ? widthText + " x " + (height.AsDouble() * 12).ToString("0.##", inv) + "\"" : current.Name + " " + widthText;
                string candidate = typeName;
                // On a name clash a counter is appended: 36" x 84" (2), then (3), until no type of
                // the family has that name.
                for (int n = 2; siblings.Any(s => s.Name == candidate); n++) candidate = typeName + " (" + n + ")";
                target = (FamilySymbol)current.Duplicate(candidate);
                // The duplicate keeps the old type's width until its Width is set here.
                target.LookupParameter("Width").Set(widthFeet);
                newTypes.Add(current.FamilyName + ": " + candidate);
            }
            // The type is activated if it is not already active before it is given to the door.
            if (!target.IsActive) target.Activate();
            door.Symbol = target;
            changed++;
            details.Add(label + " -> " + target.Name);
        }
        tx.Commit();
    }
    string message = "Set " + changed + " of " + doors.Count + " " + scope + " to " + widthText + " wide"
        + (already > 0 ? " (" + already + " already were)" : "") + "."
        + (newTypes.Count > 0 ? "\nNew door types: " + string.Join(", ", newTypes) + "." : "");
    // Success stays true even when doors without a Width parameter were left alone; those appear
    // only in details.
    __result__ = new { success = true, message = message, count = changed, details = details };
}
