// D1-03 Site query: records the address as the project address and reports what the model holds
// about the site. No outside service is called, so no parcel or map data is fetched.
string address = "";
string county = "";
int radiusMeters = 300;

var details = new List<string>();
string countyText = county.Trim().Replace('_', ' ');
string wanted = address.Trim();
// "12 Main St in Cook County": the county is reported on its own, so it is taken off the address.
if (countyText.Length > 0)
    wanted = System.Text.RegularExpressions.Regex.Replace(wanted,
        @"(?i)\s*(?:,|\bin\b)\s*" + System.Text.RegularExpressions.Regex.Escape(countyText) + @"\s+county$", "");
if (wanted.Length == 0)
{
    __result__ = new { success = false, message = "Tell me the site's street address.", count = 0, details = details };
}
else
{
    string before = doc.ProjectInformation.Address ?? "";
    using (Transaction tx = new Transaction(doc, "Dalnero: record site address"))
    {
        tx.Start();
        doc.ProjectInformation.Address = wanted;
        tx.Commit();
    }
    List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
    SiteLocation site = doc.SiteLocation;
    details.Add("Project address: " + wanted + (before.Length > 0 && before != wanted ? " (was: " + before + ")" : ""));
    details.Add("Levels: " + levels.Count + (levels.Count > 0 ? " (" + string.Join(", ", levels.Select(l => l.Name)) + ")" : ""));
    if (site != null)
        details.Add("Site location in the model: " + site.PlaceName + " (latitude " + (site.Latitude * 180 / Math.PI).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
            + ", longitude " + (site.Longitude * 180 / Math.PI).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ")");
    details.Add("County asked for: " + (countyText.Length > 0 ? countyText : "(none given)"));
    details.Add("Radius asked for: " + radiusMeters + " m");
    details.Add("Parcel data: not fetched (no outside service is called)");
    string message = "Recorded \"" + wanted + "\" as the project address. No parcel data was fetched: Dalnero calls no outside service, so this reports only what the model holds ("
        + levels.Count + " levels" + (countyText.Length > 0 ? ", county " + countyText : "") + ", radius " + radiusMeters + " m as asked).";
    __result__ = new { success = true, message = message, count = 1, details = details };
}
