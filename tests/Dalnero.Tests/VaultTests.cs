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
            string script = Script("A1-23");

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

        /// <summary>The entry's script with each "name=value" written into its declaration, as ChatPanel.ApplyParamValue does.</summary>
        static string Script(string id, params string[] values)
        {
            string code = File.ReadAllText(Path.Combine(VaultFolder, Entries().Single(e => e.Id == id).CsharpFile), Encoding.UTF8);
            foreach (string pair in values)
            {
                string name = pair.Substring(0, pair.IndexOf('=')), value = pair.Substring(pair.IndexOf('=') + 1);
                code = Regex.Replace(code, "\\b(string|int|double) " + name + " = [^;]*;",
                    m => m.Groups[1].Value + " " + name + " = " + (m.Groups[1].Value == "string" ? "\"" + value + "\"" : value) + ";");
            }
            return code;
        }

        // Fault: a request reaches its recipe, which then does nothing: a view named with its kind
        // ("Level 1 floor plan"), an address that still carries its county, or a room name that
        // several rooms share, where the question must be one that the pane follows up.
        [Theory]
        [InlineData("B2-04", "Placed \"Level 1\" on sheet A101", "sheetNumber=A101", "viewName=Level 1 floor plan")]
        [InlineData("B4-23", "Opened \"Level 1\" (FloorPlan).", "viewName=Level 1 floor plan")]
        [InlineData("D1-03", "Recorded \"12 Main St\" as the project address", "address=12 Main St in Cook County", "county=cook")]
        [InlineData("B3-11", "Several rooms match \"Room\"; nothing was created. Which one of the rooms below should I use?", "roomName=Room")]
        public void VaultScriptDoesWhatTheRequestAsks(string id, string message, params string[] values)
        {
            Exchange.Reset();
            Document doc = Exchange.Model("Requests", 10);
            using (var tx = new Transaction(doc, "sheet and rooms"))
            {
                tx.Start();
                ViewSheet.Create(doc, ElementId.InvalidElementId);
                Level level = (Level)doc.GetElement(doc.ActiveView.LevelId);
                doc.Create.NewRoom(level, new UV(2, 2));
                doc.Create.NewRoom(level, new UV(8, 2));
                tx.Commit();
            }
            JObject result = Exchange.Run(Exchange.Open(doc), Script(id, values), id, "vault");
            Assert.Contains(message, (string)result["message"]);
        }

        // Fault: a plan draws the walls that its cut plane cuts with cut lines, so a colour set on
        // their projection lines alone shows no change there.
        [Fact]
        public void WallColourShowsInAPlan()
        {
            Exchange.Reset();
            Document doc = Exchange.Model("Colour", 10);
            JObject result = Exchange.Run(Exchange.Open(doc), Script("B2-31", "r=230", "g=60", "b=60"), "colour", "vault");
            Assert.True((bool)result["success"], (string)result["message"]);
            Color cut = doc.ActiveView.GetElementOverrides(new FilteredElementCollector(doc).OfClass(typeof(Wall)).FirstElement().Id).CutLineColor;
            Assert.Equal(new byte[] { 230, 60, 60 }, new[] { cut.Red, cut.Green, cut.Blue });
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
                    Match declared = declaration == null ? Match.Empty : Regex.Match(code, declaration);
                    if (!declared.Success)
                        problems.Add(entry.Id + ": " + p.Type + " " + p.Name + " is not declared in " + entry.CsharpFile);
                    // An answer that is no number leaves the declaration as it is, so a required
                    // number keeps no usable default and the script's own check asks again.
                    else if (p.Required && !declared.Value.StartsWith("string")
                        && double.Parse(declared.Value.Split('=')[1].TrimEnd(';'), System.Globalization.CultureInfo.InvariantCulture) > 0)
                        problems.Add(entry.Id + ": required " + p.Name + " has a default in " + entry.CsharpFile);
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
