using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalnero.Tests
{
    /// <summary>The vault as shipped next to Dalnero.dll, run through the real runner on the stand-in.</summary>
    [Collection("exchange folder")]
    public class VaultTests
    {
        static readonly string VaultFolder = Path.Combine(AppContext.BaseDirectory, "vault");

        /// <summary>vault.json read as ChatPanel.LoadVaultEntries reads it.</summary>
        static List<VaultEntry> Entries()
        {
            var root = JObject.Parse(File.ReadAllText(Path.Combine(VaultFolder, "vault.json"), Encoding.UTF8));
            return JsonConvert.DeserializeObject<List<VaultEntry>>(root["scripts"].ToString()) ?? new List<VaultEntry>();
        }

        // Job: the morning briefing reports what it counted in the open model.
        [Fact]
        public void MorningBriefingReportsTheModelsCounts()
        {
            VaultEntry entry = Entries().Single(e => e.Id == "A1-23");
            string script = File.ReadAllText(Path.Combine(VaultFolder, entry.CsharpFile), Encoding.UTF8);

            Exchange.Reset();
            Document doc = Exchange.Model("Briefing", 20, 12);
            using (var tx = new Transaction(doc, "more"))
            {
                tx.Start();
                Level level = (Level)doc.GetElement(doc.ActiveView.LevelId);
                // A second wall over the first posts the overlap warning.
                Wall hostWall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), level.Id, false);
                FamilySymbol doorType = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .First(s => s.Category.BuiltInCategory == BuiltInCategory.OST_Doors);
                doorType.Activate();
                doc.Create.NewFamilyInstance(new XYZ(5, 0, 0), doorType, hostWall, StructuralType.NonStructural);
                doc.Create.NewRoom(level, new UV(5, 5));
                ViewSheet.Create(doc, ElementId.InvalidElementId);
                tx.Commit();
            }
            JObject result = Exchange.Run(Exchange.Open(doc), script, "brief", "vault");

            Assert.Equal("brief", (string)result["nonce"]);
            Assert.Equal("vault", (string)result["source"]);
            Assert.True((bool)result["success"], (string)result["error"]);
            // 2 levels + 3 walls + 1 door + 1 room + 1 sheet + 1 plan view.
            Assert.Equal(9, (int)result["count"]);
            var details = result["details"].Select(d => (string)d).ToList();
            foreach (string line in new[] { "Levels: 2", "Walls: 3", "Doors: 1", "Windows: 0", "Rooms: 1", "Sheets: 1", "Views: 1", "Warnings: 1" })
                Assert.Contains(line, details);
            Assert.Contains("Highlighted walls overlap", (string)result["message"]);
        }

        // Fault: ApplyParamValue fills a parameter only by rewriting its declaration; a parameter the
        // script does not declare, or declares with another type, is silently left out.
        [Fact]
        public void EveryEntrysScriptExistsAndDeclaresItsParameters()
        {
            var problems = new List<string>();
            List<VaultEntry> entries = Entries();
            Assert.NotEmpty(entries);
            foreach (VaultEntry entry in entries)
            {
                string path = Path.Combine(VaultFolder, entry.CsharpFile ?? "");
                if (string.IsNullOrWhiteSpace(entry.CsharpFile) || !File.Exists(path)) { problems.Add(entry.Id + ": no script " + entry.CsharpFile); continue; }
                string code = File.ReadAllText(path, Encoding.UTF8);
                foreach (VaultParam p in entry.Parameters)
                {
                    string name = Regex.Escape(p.Name ?? "");
                    string declaration = (p.Type ?? "").Trim().ToLowerInvariant() switch
                    {
                        "string" => "\\bstring\\s+" + name + "\\s*=\\s*\"[^\"]*\";",
                        "int" => "\\bint\\s+" + name + "\\s*=\\s*-?\\d+;",
                        "double" => "\\bdouble\\s+" + name + "\\s*=\\s*-?[\\d.]+;",
                        _ => null
                    };
                    if (declaration == null || !Regex.IsMatch(code, declaration))
                        problems.Add(entry.Id + ": " + p.Type + " " + p.Name + " is not declared in " + entry.CsharpFile);
                }
            }
            Assert.True(problems.Count == 0, string.Join("\n", problems));
        }

        // Fault: a shipped script that does not compile against Revit's API fails for every user.
        [Fact]
        public void EveryShippedScriptCompiles()
        {
            string[] scripts = Directory.GetFiles(Path.Combine(VaultFolder, "scripts"), "*.cs");
            Assert.NotEmpty(scripts);
            var problems = new List<string>();
            foreach (string file in scripts)
            {
                Exchange.Reset();
                UIControlledApplication host = Exchange.Open(Exchange.Model("Compile check", 10, 8));
                JObject result = Exchange.Run(host, File.ReadAllText(file, Encoding.UTF8), Path.GetFileNameWithoutExtension(file), "vault");
                if ((string)result["errorKind"] == "compile") problems.Add(Path.GetFileName(file) + ":\n" + result["error"]);
            }
            Assert.True(problems.Count == 0, string.Join("\n", problems));
        }
    }
}
