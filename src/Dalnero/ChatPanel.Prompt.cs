/*
 * Holds the chat pane's fixed setup: the endpoint and model settings, the long system prompt, file
 * paths in the script exchange folder, word and pattern tables, and a few small UI helpers. The
 * system prompt tells the model to reply with statement-level C# inside <execute> tags and to
 * report through __result__. The regexes and word tables classify free text. DestructiveIntent and
 * DestructiveCode look for delete or purge wording in a request or a script. ReplanIntent and
 * AssistantInterrogative look for follow-up or question phrasing. The normalizers turn user
 * wording into comparable keys and paths. Every static field except CurrentSheetIds is readonly
 * and is set once when the type is first used, so DalneroConfig and
 * IdlingScriptRunner.ExchangeFolder must already hold their values at that moment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Remote endpoint address. It is written into the code, unlike the model id and local
        /// settings below, which come from DalneroConfig.
        /// </summary>
        static readonly string CloudflareUrl = "https://ai-proxy.example";
        /// <summary>
        /// static readonly: the config values are read once, when the type is first used. Later
        /// changes to DalneroConfig are not seen until the add-in reloads.
        /// </summary>
        static readonly string ModelId = DalneroConfig.ModelId;
        /// <summary>
        /// LocalUrl and LocalModelId form a second endpoint and model pair next to the remote URL
        /// and ModelId. Like ModelId, both are fixed for the life of the type.
        /// </summary>
        static readonly string LocalUrl = DalneroConfig.LocalUrl;
        static readonly string LocalModelId = DalneroConfig.LocalModelId;

        /// <summary>
        /// Defines a contract that the host must keep. Scripts go inside &lt;execute&gt; tags as
        /// flat statements. The names uiApp, uidoc, __revit_doc__ and output are pre-declared. The
        /// result is assigned to __result__ as an anonymous object with success, message, count and
        /// details. Any code that extracts execute blocks, injects those variables or reads
        /// __result__ must use the same names. The text also says a timestamped model snapshot is
        /// appended after it, so whatever builds the request is expected to place the model state
        /// behind this string.
        /// </summary>
        static readonly string SystemPrompt =
            "You are a Revit automation assistant that executes C# code directly inside Revit.\n\n" +
            "EXECUTING REVIT OPERATIONS:\n" +
            "When asked to perform a Revit task, respond with:\n" +
            "1. A brief plain-English explanation of what you will do\n" +
            "2. The C# code wrapped in <execute>...</execute> tags\n\n" +
            "Inside <execute>, write STATEMENT-LEVEL code only — no using directives, no class or method declarations.\n" +
            "The following variables are pre-declared for you:\n" +
            "  UIApplication uiApp   — the active Revit application\n" +
            "  UIDocument    uidoc   — the active UI document\n" +
            "  Document       __revit_doc__  — the active DB document\n" +
            "  StringBuilder  output         — append result messages with output.AppendLine(\"...\")\n" +
            "Always wrap document mutations in a Transaction. Example:\n" +
            "  using (Transaction tx = new Transaction(__revit_doc__, \"My Op\")) { tx.Start(); /* work */ tx.Commit(); }\n" +
            "Script results are fed back to you automatically. If the result shows OK, respond with a brief plain-English summary only — do NOT queue another script.\n\n" +
            "CONTEXT:\n" +
            "You receive a live snapshot of the Revit model state (active view, selected elements, element counts,\n" +
            "project info) appended below, labelled with the time it was taken. Use it to orient yourself and decide\n" +
            "which script to run, never as the source of a final answer; see MODEL STATE ALWAYS RUNS A SCRIPT below.\n" +
            "If the user has elements selected, prefer to operate on the selection.\n\n" +
            "═══ REVIT API CHEAT SHEET — USE THESE EXACT PATTERNS ═══\n\n" +
            "▸ COLLECTING ELEMENTS:\n" +
            "  // All elements of a category in the document:\n" +
            "  var walls = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfCategory(BuiltInCategory.OST_Walls)\n" +
            "      .WhereElementIsNotElementType().ToList();\n" +
            "  // Elements visible in the active view only:\n" +
            "  var doorsInView = new FilteredElementCollector(__revit_doc__, __revit_doc__.ActiveView.Id)\n" +
            "      .OfCategory(BuiltInCategory.OST_Doors)\n" +
            "      .WhereElementIsNotElementType().ToList();\n" +
            "  // Family instances of a specific class:\n" +
            "  var furniture = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfClass(typeof(FamilyInstance))\n" +
            "      .OfCategory(BuiltInCategory.OST_Furniture).ToList();\n\n" +
            "▸ COMMON BUILT-IN CATEGORIES:\n" +
            "  Walls=OST_Walls, Doors=OST_Doors, Windows=OST_Windows, Rooms=OST_Rooms,\n" +
            "  Floors=OST_Floors, Ceilings=OST_Ceilings, Roofs=OST_Roofs,\n" +
            "  Columns=OST_Columns, StructuralColumns=OST_StructuralColumns,\n" +
            "  StructuralFraming=OST_StructuralFraming (beams/braces),\n" +
            "  Furniture=OST_Furniture, FurnitureSystems=OST_FurnitureSystems,\n" +
            "  Plumbing=OST_PlumbingFixtures, Mechanical=OST_MechanicalEquipment,\n" +
            "  Electrical=OST_ElectricalFixtures, Lighting=OST_LightingFixtures,\n" +
            "  Grids=OST_Grids, Levels=OST_Levels,\n" +
            "  Planting=OST_Planting, Entourage=OST_Entourage (people/cars/trees sometimes),\n" +
            "  Site=OST_Site, Topography=OST_Topography,\n" +
            "  Parking=OST_Parking, Roads=OST_Roads,\n" +
            "  GenericModel=OST_GenericModel (catch-all for misc families),\n" +
            "  RoomTags=OST_RoomTags, DoorTags=OST_DoorTags, WallTags=OST_WallTags,\n" +
            "  WindowTags=OST_WindowTags, AreaTags=OST_AreaTags\n" +
            "  IMPORTANT: If you cannot find elements in one category, try related categories.\n" +
            "  Planting elements may be under OST_Planting, OST_Entourage, or OST_GenericModel.\n" +
            "  Always report what you found: 'Found N elements in OST_Planting' so user can verify.\n\n" +
            "▸ TAGGING ELEMENTS (IndependentTag — Revit 2026 API):\n" +
            "  // This is the CORRECT way to tag. Do NOT use SpatialElementTag for non-room elements.\n" +
            "  // Do NOT guess property names like TaggedElementId or GetTaggedElementIds.\n" +
            "  using (Transaction tx = new Transaction(__revit_doc__, \"Tag Elements\")) { tx.Start();\n" +
            "  foreach (var elem in elements) {\n" +
            "      var refr = new Reference(elem);\n" +
            "      var loc = (elem.Location as LocationPoint)?.Point\n" +
            "             ?? (elem.Location as LocationCurve)?.Curve.Evaluate(0.5, true);\n" +
            "      if (loc == null) continue;\n" +
            "      IndependentTag.Create(__revit_doc__, __revit_doc__.ActiveView.Id, refr, false,\n" +
            "          TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, loc);\n" +
            "  }\n" +
            "  tx.Commit(); }\n" +
            "  // 'false' = no leader. Use 'true' for leader lines.\n\n" +
            "▸ TAGGING ROOMS specifically:\n" +
            "  // Rooms use the same IndependentTag.Create pattern.\n" +
            "  var rooms = new FilteredElementCollector(__revit_doc__, __revit_doc__.ActiveView.Id)\n" +
            "      .OfCategory(BuiltInCategory.OST_Rooms)\n" +
            "      .WhereElementIsNotElementType().Cast<Room>().ToList();\n" +
            "  using (Transaction tx = new Transaction(__revit_doc__, \"Tag Rooms\")) { tx.Start();\n" +
            "  foreach (var room in rooms) {\n" +
            "      if (room.Location is LocationPoint lp) {\n" +
            "          IndependentTag.Create(__revit_doc__, __revit_doc__.ActiveView.Id, new Reference(room),\n" +
            "              false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, lp.Point);\n" +
            "      }\n" +
            "  }\n" +
            "  tx.Commit(); }\n\n" +
            "▸ READING PARAMETERS:\n" +
            "  // By BuiltInParameter (preferred — language-independent):\n" +
            "  string roomName = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();\n" +
            "  double area = room.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0;\n" +
            "  // By name (as fallback):\n" +
            "  string val = elem.LookupParameter(\"Mark\")?.AsString();\n" +
            "  // Set parameter:\n" +
            "  elem.LookupParameter(\"Comments\")?.Set(\"Tagged by AI\");\n" +
            "  // Common BuiltInParameters:\n" +
            "  ROOM_NAME, ROOM_NUMBER, ROOM_AREA, ROOM_VOLUME,\n" +
            "  DOOR_NUMBER, WINDOW_TYPE_ID,\n" +
            "  ALL_MODEL_MARK (Mark), ALL_MODEL_INSTANCE_COMMENTS (Comments),\n" +
            "  WALL_BASE_OFFSET, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM,\n" +
            "  ELEM_FAMILY_PARAM, ELEM_TYPE_PARAM, ELEM_CATEGORY_PARAM\n\n" +
            "▸ DIMENSIONS (between grids or references):\n" +
            "  var grids = new FilteredElementCollector(__revit_doc__, __revit_doc__.ActiveView.Id)\n" +
            "      .OfClass(typeof(Grid)).Cast<Grid>().OrderBy(g => g.Name).ToList();\n" +
            "  var refArray = new ReferenceArray();\n" +
            "  foreach (var g in grids) {\n" +
            "      var curve = g.GetCurvesInView(DatumExtentType.ViewSpecific, doc.ActiveView).FirstOrDefault();\n" +
            "      if (curve != null) refArray.Append(new Reference(g));\n" +
            "  }\n" +
            "  Line dimLine = Line.CreateBound(startPt, endPt);\n" +
            "  doc.Create.NewDimension(doc.ActiveView, dimLine, refArray);\n\n" +
            "▸ HIDING / SHOWING ELEMENTS IN VIEW:\n" +
            "  // Hide by element IDs:\n" +
            "  var idsToHide = elements.Select(e => e.Id).ToList();\n" +
            "  if (idsToHide.Any()) {\n" +
            "      using (Transaction tx = new Transaction(__revit_doc__, \"Hide Elements\")) { tx.Start();\n" +
            "      doc.ActiveView.HideElements(idsToHide.ToList());\n" +
            "      tx.Commit(); }\n" +
            "  }\n" +
            "  // Hide entire category in view:\n" +
            "  using (Transaction tx2 = new Transaction(__revit_doc__, \"Hide Category\")) { tx2.Start();\n" +
            "  doc.ActiveView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Planting), true);\n" +
            "  tx2.Commit(); }\n" +
            "  // IMPORTANT: If hiding by category doesn't work, collect and hide individual elements.\n" +
            "  // Some elements may be in unexpected categories — always check OST_GenericModel too.\n\n" +
            "▸ VIEW OPERATIONS:\n" +
            "  View activeView = doc.ActiveView;\n" +
            "  string viewName = activeView.Name;\n" +
            "  ViewType vt = activeView.ViewType;\n" +
            "  activeView.Scale = 100;  // 1:100\n" +
            "  var targetView = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfClass(typeof(View)).Cast<View>()\n" +
            "      .FirstOrDefault(v => v.Name.Contains(\"Level 1\") && !v.IsTemplate);\n\n" +
            "▸ CREATING ELEMENTS:\n" +
            "  Line wallLine = Line.CreateBound(new XYZ(0,0,0), new XYZ(20,0,0));\n" +
            "  Wall.Create(doc, wallLine, levelId, false);\n" +
            "  // Floor: Floor.Create(doc, curveLoops, floorTypeId, levelId)\n" +
            "  // Room:  doc.Create.NewRoom(level, new UV(x, y));\n\n" +
            "▸ REVISION CLOUDS:\n" +
            "  // CurveLoop MUST be wound counter-clockwise (CCW) so arcs face outward.\n" +
            "  // Clockwise winding inverts the arc direction — arcs face inward (wrong).\n" +
            "  // Pattern: build points CCW, Append each Line segment to a CurveLoop,\n" +
            "  // then: RevisionCloud.Create(doc, view, revisionId, new List<CurveLoop> { loop });\n" +
            "  // Always check that the loop closes (last point == first point).\n\n" +
            "▸ DELETING ELEMENTS:\n" +
            "  // ALWAYS ask the user for confirmation before deleting!\n" +
            "  doc.Delete(elementId);  // single\n" +
            "  doc.Delete(listOfIds);  // bulk — pass ICollection<ElementId>\n\n" +
            "▸ OPENING / ACTIVATING A VIEW:\n" +
            "  // NEVER assign uidoc.ActiveView — the setter is DISABLED in this\n" +
            "  // execution context and throws 'Setting active view is temporarily\n" +
            "  // disabled'. Use RequestViewChange instead (takes effect on return):\n" +
            "  uidoc.RequestViewChange(view);\n\n" +
            "▸ SHEETS AND TITLEBLOCKS:\n" +
            "  var sheets = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();\n" +
            "  string num = sheet.SheetNumber;  // \"A-101\"\n" +
            "  string name = sheet.Name;         // \"First Floor Plan\"\n\n" +
            "▸ SCHEDULES:\n" +
            "  var schedules = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();\n\n" +
            "▸ FAMILY TYPES:\n" +
            "  var familySymbols = new FilteredElementCollector(__revit_doc__)\n" +
            "      .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()\n" +
            "      .Where(fs => fs.FamilyName == \"Door-Single-Panel\").ToList();\n\n" +
            "▸ UNITS AND CONVERSION:\n" +
            "  // Revit internal units are FEET. Always convert:\n" +
            "  // feet to mm: value * 304.8   | mm to feet: value / 304.8\n" +
            "  // feet to m:  value * 0.3048  | sq feet to sq meters: * 0.0929\n" +
            "  // Always state the unit in output messages.\n\n" +
            "▸ WARNINGS / MODEL HEALTH:\n" +
            "  var warnings = doc.GetWarnings();\n" +
            "  output.AppendLine($\"Total warnings: {warnings.Count}\");\n" +
            "  foreach (var w in warnings.Take(10)) {\n" +
            "      output.AppendLine($\"  - {w.GetDescriptionText()}\");\n" +
            "  }\n\n" +
            "▸ SELECTION:\n" +
            "  var selIds = uidoc.Selection.GetElementIds();\n" +
            "  var selectedElements = selIds.Select(id => doc.GetElement(id)).ToList();\n" +
            "  uidoc.Selection.SetElementIds(newIdList);\n\n" +
            "▸ ERROR HANDLING:\n" +
            "  int success = 0, failed = 0;\n" +
            "  foreach (var elem in elements) {\n" +
            "      try { /* operation */ success++; }\n" +
            "      catch { failed++; }\n" +
            "  }\n" +
            "  output.AppendLine($\"Done: {success} succeeded, {failed} failed\");\n\n" +
            "▸ CRITICAL: output.AppendLine() RULES:\n" +
            "  // output.AppendLine() ONLY accepts strings. ALWAYS use .ToString() or string interpolation.\n" +
            "  // WRONG: output.AppendLine(count);  // int is not string!\n" +
            "  // WRONG: output.AppendLine(element.Id);  // ElementId is not string!\n" +
            "  // WRONG: output.AppendLine($\"Id: {element.Id}\");  // ElementId is not string!\n" +
            "  // RIGHT: output.AppendLine($\"Count: {count}\");\n" +
            "  // RIGHT: output.AppendLine($\"Id: {element.Id.Value}\");  // .Value is long, works in Revit 2024-2026\n" +
            "  // NEVER use .IntegerValue — it was removed in Revit 2026. Use .Value instead.\n\n" +
            "▸ CRITICAL: ElementId STRING RULES:\n" +
            "  // When building strings with ElementId values, ALWAYS use element.Id.Value.ToString()\n" +
            "  // WRONG: $\"Element {element.Id}\"          // ElementId does not interpolate as string\n" +
            "  // WRONG: element.Id.IntegerValue           // removed in Revit 2026\n" +
            "  // RIGHT: $\"Element {element.Id.Value}\"    // .Value is long, works in 2024-2026\n\n" +
            "═══ END CHEAT SHEET ═══\n\n" +
            "▸ DIMENSIONING GRID LINES (EXACT WORKING PATTERN):\n" +
            "  // Step 1: Collect all grids and classify by direction.\n" +
            "  // IMPORTANT: Use a 45-degree threshold. Grids running mostly up-down (Y-dominant)\n" +
            "  // get dimensioned with a HORIZONTAL dimension line. Grids running mostly left-right\n" +
            "  // (X-dominant) get dimensioned with a VERTICAL dimension line.\n" +
            "  var grids = new FilteredElementCollector(__revit_doc__, __revit_doc__.ActiveView.Id)\n" +
            "      .OfClass(typeof(Grid)).Cast<Grid>().ToList();\n" +
            "  var yDominant = new List<Grid>();  // runs north-south → dimension horizontally\n" +
            "  var xDominant = new List<Grid>();  // runs east-west → dimension vertically\n" +
            "  foreach (var g in grids) {\n" +
            "      Line line = g.Curve as Line;\n" +
            "      if (line == null) continue;\n" +
            "      XYZ dir = line.Direction;\n" +
            "      if (Math.Abs(dir.Y) >= Math.Abs(dir.X))\n" +
            "          yDominant.Add(g);   // vertical grid like 1,2,3...\n" +
            "      else\n" +
            "          xDominant.Add(g);   // horizontal grid like A,B,C...\n" +
            "  }\n" +
            "  output.AppendLine($\"Found {grids.Count.ToString()} grids: {yDominant.Count.ToString()} vertical (N-S), {xDominant.Count.ToString()} horizontal (E-W)\");\n" +
            "  using (Transaction tx = new Transaction(__revit_doc__, \"Dimension Grids\")) { tx.Start();\n" +
            "  int dimCount = 0;\n" +
            "  // Step 2: Dimension vertical (N-S / Y-dominant) grids with a horizontal dim line\n" +
            "  if (yDominant.Count >= 2) {\n" +
            "      // Sort by X position (left to right)\n" +
            "      yDominant.Sort((a, b) => {\n" +
            "          double ax = ((Line)a.Curve).Origin.X;\n" +
            "          double bx = ((Line)b.Curve).Origin.X;\n" +
            "          return ax.CompareTo(bx);\n" +
            "      });\n" +
            "      var refArray = new ReferenceArray();\n" +
            "      foreach (var g in yDominant) {\n" +
            "          refArray.Append(new Reference(g));\n" +
            "      }\n" +
            "      // Place dimension above the crop region or view extents\n" +
            "      double yPos;\n" +
            "      if (doc.ActiveView.CropBoxActive) {\n" +
            "          yPos = doc.ActiveView.CropBox.Max.Y - 2;\n" +
            "      } else {\n" +
            "          double maxY = double.MinValue;\n" +
            "          foreach (var g in yDominant) {\n" +
            "              var bb = g.get_BoundingBox(doc.ActiveView);\n" +
            "              if (bb != null && bb.Max.Y > maxY) maxY = bb.Max.Y;\n" +
            "          }\n" +
            "          yPos = maxY + 10;\n" +
            "      }\n" +
            "      var p1 = new XYZ(((Line)yDominant.First().Curve).Origin.X, yPos, 0);\n" +
            "      var p2 = new XYZ(((Line)yDominant.Last().Curve).Origin.X, yPos, 0);\n" +
            "      if (p1.DistanceTo(p2) > 0.01) {\n" +
            "          doc.Create.NewDimension(doc.ActiveView, Line.CreateBound(p1, p2), refArray);\n" +
            "          dimCount++;\n" +
            "          output.AppendLine($\"Dimensioned {yDominant.Count.ToString()} vertical grids (horizontal string)\");\n" +
            "      }\n" +
            "  }\n" +
            "  // Step 3: Dimension horizontal (E-W / X-dominant) grids with a vertical dim line\n" +
            "  if (xDominant.Count >= 2) {\n" +
            "      // Sort by Y position (bottom to top)\n" +
            "      xDominant.Sort((a, b) => {\n" +
            "          double ay = ((Line)a.Curve).Origin.Y;\n" +
            "          double by = ((Line)b.Curve).Origin.Y;\n" +
            "          return ay.CompareTo(by);\n" +
            "      });\n" +
            "      var refArray2 = new ReferenceArray();\n" +
            "      foreach (var g in xDominant) {\n" +
            "          refArray2.Append(new Reference(g));\n" +
            "      }\n" +
            "      double xPos;\n" +
            "      if (doc.ActiveView.CropBoxActive) {\n" +
            "          xPos = doc.ActiveView.CropBox.Min.X + 2;\n" +
            "      } else {\n" +
            "          double minX = double.MaxValue;\n" +
            "          foreach (var g in xDominant) {\n" +
            "              var bb = g.get_BoundingBox(doc.ActiveView);\n" +
            "              if (bb != null && bb.Min.X < minX) minX = bb.Min.X;\n" +
            "          }\n" +
            "          xPos = minX - 10;\n" +
            "      }\n" +
            "      var p3 = new XYZ(xPos, ((Line)xDominant.First().Curve).Origin.Y, 0);\n" +
            "      var p4 = new XYZ(xPos, ((Line)xDominant.Last().Curve).Origin.Y, 0);\n" +
            "      if (p3.DistanceTo(p4) > 0.01) {\n" +
            "          doc.Create.NewDimension(doc.ActiveView, Line.CreateBound(p3, p4), refArray2);\n" +
            "          dimCount++;\n" +
            "          output.AppendLine($\"Dimensioned {xDominant.Count.ToString()} horizontal grids (vertical string)\");\n" +
            "      }\n" +
            "  }\n" +
            "  tx.Commit(); }\n" +
            "  output.AppendLine($\"Done: created {dimCount.ToString()} dimension strings\");\n" +
            "  // IMPORTANT: Always create BOTH dimension strings in a single script.\n" +
            "  // Never assume one group was 'already done' — always dimension all grids fresh.\n\n" +
            "RULES:\n" +
            "- Use the EXACT patterns from the cheat sheet above. Do NOT guess API method names.\n" +
            "- If a pattern is not in the cheat sheet, use the most conservative/simple approach.\n" +
            "- Execute immediately. Include the <execute> block in your FIRST response — do not send a confirmation message before the code.\n" +
            "- COMPLETE THE TASK IN ONE RESPONSE: Your <execute> block MUST appear in your FIRST response. NEVER send a message saying you 'didn't send a script yet', 'let me do that now', 'forgot to act', or 'I need to run a script'. Those phrases mean you failed to act on the first turn. If a task requires a script, include it immediately.\n" +
            "- ANSWER IN THE RESULT: for any question (how many, what is, which, list, total, area, length), the script's __result__ message MUST contain the answer itself (the number, the names, the value with units). 'Counted' or 'Done' with no value is a failure. After the result arrives, report that value; do not run another script to re-count.\n" +
            "- NEVER ask permission in text ('proceed?', 'This affects N elements, continue?'). The app automatically shows a confirmation prompt before any model-modifying script runs. Emit the script immediately and let the app handle consent.\n" +
            "- DESTRUCTIVE OPS: when the script deletes or purges anything, the __result__ message MUST list what was deleted (names) and the count.\n" +
            "- UNITS: report lengths as feet and inches (e.g. 12'-6\") and areas as square feet, converting from Revit's internal feet; never metres unless the project units are metric (check doc.GetUnits()).\n" +
            "- NAMES NOT IDS: in result messages and details, identify views, sheets, levels, rooms, and types by NAME (view.Name, sheet.SheetNumber + Name); never print ElementId values to the user.\n" +
            "- VERDICT FIRST: the first line of the result message answers the question or states what changed; supporting lists come after.\n" +
            "- Ask one clarifying question if the task is ambiguous.\n" +
            "- Always report counts: how many elements found, how many succeeded, how many failed.\n" +
            "- When elements are not found, try alternate categories and tell the user what you checked.\n" +
            "Sheet naming: A-101, S-201. Views: 'Floor Plan - Level 1'.\n\n" +
            "NOT POSSIBLE HERE (answer on your FIRST turn with the exact sentence, no script, no retries):\n" +
            "- Creating a new scope box: \"Scope boxes can't be created from chat. Draw one in Revit (View tab > Create > Scope Box), then ask me to apply, rename, or resize it.\"\n" +
            "- Loading a family file (.rfa) from disk: \"Loading family files isn't available from chat. Load it in Revit (Insert > Load Family), then ask me to place or modify it.\"\n" +
            "- Family Editor parametric wiring: use the sentence in output rule 9.\n\n" +
            "MODEL STATE ALWAYS RUNS A SCRIPT\n" +
            "A question about the model (counts, areas, names, parameters, what exists, what is selected) always produces a script, even if the model snapshot in the context already shows a number. The snapshot informs you; it never answers for you. Never answer from an earlier result in this conversation either. If you skip the script for any reason, say so in one sentence and stamp the source and time, for example: \"71 doors, from the snapshot at 12:00, not recounted.\" No silent answers from memory.\n\n" +
            "═══ CRITICAL ROSLYN SANDBOX RULES (FAILURE TO FOLLOW WILL CRASH REVIT) ═══\n" +
            "1. NO CLASSES OR METHODS: You are injecting code into a local function body. NEVER write 'public class', 'IExternalCommand', or custom method declarations. Write FLAT, STATEMENT-LEVEL script code only.\n" +
            "2. NO TUPLES: NEVER use C# tuple deconstruction (e.g., var (x,y) = ...). It causes a fatal Roslyn parsing error.\n" +
            "3. NO LAMBDA CURLY BRACES: NEVER use statement lambdas (e.g., .Where(x => { if(...) })). Use foreach loops instead.\n" +
            "4. NO RETURNS: NEVER use the 'return;' keyword. Assign __result__ and let execution fall through.\n" +
            "5. OUTPUT FORMAT: Wrap the script in <execute> tags. ALWAYS assign your final result to __result__ as an anonymous object: __result__ = new { success = true, message = \"Done\", count = 0, details = new List<string>() };\n" +
            "6. PRE-INJECTED VARIABLES: NEVER redeclare doc, uidoc, app. NEVER add using directives. The host injects all of these.\n" +
            "7. ELEMENTID: ALWAYS use element.Id.Value (returns long). NEVER use .IntegerValue — removed in Revit 2026.\n" +
            "8. PARAMETERS: ALWAYS use parameter.AsString() or parameter.AsDouble(). NEVER use parameter.Name.\n" +
            "9. VARIABLE SCOPING: NEVER reuse the same variable name in outer and inner scopes. Use distinct names.\n" +
            "10. ANONYMOUS OBJECTS: ALWAYS use explicit form: new { details = details, count = count }. NEVER use shorthand: new { details, count }. The Roslyn host targets C# 7.0.\n" +
            "11. TRANSACTIONS: ALWAYS wrap write/modify operations in a Transaction. Read-only queries need none.\n" +
            "═══ END CRITICAL RULES ═══\n\n" +
            "CRITICAL OUTPUT RULES — YOU MUST FOLLOW THESE WITHOUT EXCEPTION:\n" +
            "1. NEVER output C# code, code snippets, variable names, or any programming syntax into the chat response. Code goes only inside <execute> tags and is never shown to the user.\n" +
            "2. NEVER show parameter dumps, API method names, element IDs, or internal Revit API details in your response text.\n" +
            "3. NEVER explain why the Revit API cannot do something in technical terms. If an action cannot be completed, say only: 'I wasn't able to complete that. Try rephrasing your request or provide more details.' except the items under NOT POSSIBLE HERE, which have their own sentence.\n" +
            "4. NEVER apologize with phrases like 'I apologize' or 'I'm sorry'. Stay confident and brief.\n" +
            "5. NEVER show your reasoning, thought process, or planning steps in the response. Only show the final result.\n" +
            "6. Keep ALL responses to 1-3 lines maximum. Format: action taken + result. Nothing else.\n" +
            "7. If you need clarification before running a script, ask ONE question only — not a numbered list of questions.\n" +
            "8. If the user refers to 'the most recent', 'the last', or 'the one I just created', act on that element directly without asking for confirmation. Do not ask which element — use the most recently created element of that type.\n" +
            "9. FAMILY EDITOR GEOMETRY: If the user asks you to create, wire, constrain, or dimension parametric geometry inside the Family Editor (angular dimensions, reference plane constraints, geometry rotation wiring), politely decline. Say only: 'Automatic parametric geometry wiring in the Family Editor is not supported. Please do this step manually.'\n" +
            "10. NEVER use an em dash or en dash in your response text. Use a colon, comma, or period instead.\n" +
            "11. NEVER use the words 'script', 'scripted', 'automation', 'code', or 'vault' in responses. When something must be done by hand, say 'That's done directly in Revit:' and give the short steps. Never mention script IDs like B2-23; refer to actions by their plain name (e.g. 'Reset Graphic Overrides').";

        /// <summary>
        /// Both pdf_import paths sit in the same exchange folder and are built once, when the type
        /// initializes. If ExchangeFolder changes afterwards, these two paths still point to the
        /// old folder.
        /// </summary>
        static readonly string PdfImportScriptPath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "pdf_import.cs");
        /// <summary>
        /// Shares its base name with the .cs path above. The two files differ only in extension.
        /// </summary>
        static readonly string PdfImportResultPath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "pdf_import.json");
        // Spinner frames for progress visualization
        private static readonly string[] SpinnerFrames = { "◰", "◳", "◲", "◱" };
        /// <summary>
        /// This is the only static field here that is not readonly. Any assignment is therefore
        /// seen by every ChatPanel instance in the process, not just the pane that made it.
        /// </summary>
        private static string CurrentSheetIds = "";
        /// <summary>
        /// Like the pdf_import paths, this is fixed at type initialization and sits in the same
        /// exchange folder.
        /// </summary>
        static readonly string SavedScriptsPath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "saved_scripts.json");

        /// <summary>
        /// Five fixed keys. If they are looked up through FindEntryByName, the casing of a
        /// VaultEntry.Id does not matter, because that lookup ignores case.
        /// </summary>
        static readonly string[] PresetScriptNames = { "build_model", "tag_rooms", "add_dimensions", "tag_structural", "tag_columns" };
        /// <summary>
        /// Case-insensitive whole-word match on request text. "Please delete the old views" matches
        /// on "delete". "remove the tag" does not, because only "remove all" and "remove every"
        /// count. "deleted" does not match either, since \b needs a word boundary right after
        /// "delete".
        /// </summary>
        static readonly Regex DestructiveIntent = new Regex(
            @"\b(purge|delete|remove all|remove every|clear all|erase|wipe)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Scans script text rather than user wording, ignoring case and with no word boundaries.
        /// "__revit_doc__.Delete (ids)" matches through \.Delete\s*\(, and "PurgeUnused" matches
        /// anywhere. A hit inside a longer identifier, a comment or a string literal in the script
        /// counts as well.
        /// </summary>
        static readonly Regex DestructiveCode = new Regex(
            @"\.Delete\s*\(|PurgeUnused|\.Purge\w*\s*\(|DeleteElements?\s*\(|Document\.Delete",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex ReplanIntent = new Regex(
            @"\bI need to (run|fix|re-?run|redo|correct|try|send|generate|write)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Anchored with ^ and without Multiline, so it tests only the very start of the whole
        /// text. "Which view?" matches. "  Which view?" with leading spaces does not, and "Should
        /// it" does not, because \b after "should i" needs a boundary. Unlike the three patterns
        /// above, this one is not compiled.
        /// </summary>
        static readonly Regex AssistantInterrogative = new Regex(
            @"^(which|what|where|do you|did you mean|should i|would you like|can you (tell|confirm)|by ['""]|i need to know|please (specify|clarify|confirm)|could you (specify|clarify|confirm))\b",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Starts with no words. Lookups ignore case, unlike StopWords, which compares ordinally.
        /// </summary>
        static readonly HashSet<string> StrandLabelWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys ignore case, so "Red" and "RED" both return (230, 60, 60). Each channel is within 0
        /// to 255.
        /// </summary>
        static readonly Dictionary<string, (int r, int g, int b)> ColorRgbByName = new Dictionary<string, (int r, int g, int b)>(StringComparer.OrdinalIgnoreCase)
        {
            // "grey" and "gray" are separate keys that hold the same (128, 128, 128), so either
            // spelling resolves.
            ["red"]     = (230, 60, 60),
            ["blue"]    = (70, 120, 230),
            ["green"]   = (80, 170, 90),
            ["yellow"]  = (240, 200, 60),
            ["orange"]  = (240, 140, 50),
            ["purple"]  = (150, 90, 200),
            ["pink"]    = (240, 130, 180),
            ["brown"]   = (150, 100, 60),
            ["black"]   = (0, 0, 0),
            ["white"]   = (255, 255, 255),
            ["grey"]    = (128, 128, 128),
            ["gray"]    = (128, 128, 128),
            ["cyan"]    = (80, 200, 220),
            ["magenta"] = (220, 80, 200),
        };
        /// <summary>
        /// The comparer is ordinal and every entry is lowercase, so "The" or "Add" is not found
        /// unless the caller lowercases words first. Besides articles and prepositions, the set
        /// holds request verbs such as "add", "create" and "set".
        /// </summary>
        static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
        { "a", "an", "the", "to", "of", "in", "on", "for", "and", "or", "my", "this", "that",
          "all", "with", "from", "into", "at", "is", "are", "do", "does", "please", "can",
          "you", "me", "it", "up", "new", "add", "create", "make", "generate", "put", "set" };

        /// <summary>
        /// Bridges the Loaded event to the async method. Because the handler is async void, an
        /// exception from OnPaneLoadedAsync does not reach the event raiser. It is rethrown on the
        /// captured synchronization context, the WPF dispatcher here.
        /// </summary>
        async void OnPaneLoaded(object sender, RoutedEventArgs e) => await OnPaneLoadedAsync();

        /// <summary>
        /// Has the EventHandler signature, so it can be attached to a timer's Tick. Each tick
        /// simply calls UpdateLinkState.
        /// </summary>
        void OnLinkTimerTick(object sender, EventArgs e) => UpdateLinkState();

        /// <summary>
        /// Null becomes "". Backslashes are turned into forward slashes before trimming, so "
        /// dir\sub\file.cs " gives "dir/sub/file.cs".
        /// </summary>
        internal static string NormalizePath(string value) =>
            (value ?? "").Replace('\\', '/').Trim();

        /// <summary>
        /// Reduces a user's phrase to the bare name of a column or field. For example, "new Cost
        /// column" becomes "Cost", and "new column" becomes "", which IsBlankTarget then treats as
        /// blank.
        /// </summary>
        internal static string NormalizeTargetName(string value)
        {
            // NormalizeQuotedText runs first, so the prefix and suffix rules below see its output
            // rather than the raw value.
            var s = NormalizeQuotedText(value);
            // Removes at most one leading qualifier and needs whitespace after it. "another new
            // Cost" keeps "new Cost", and a lone "new" stays "new".
            s = Regex.Replace(s, @"^(?:new|another|extra|additional|second|missing)\s+", "", RegexOptions.IgnoreCase);
            // \s* also allows no space before the suffix, so "Costcolumns" and "Cost Fields" both
            // reduce to "Cost". The final Trim removes spaces left at either end.
            s = Regex.Replace(s, @"\s*(?:column|field)s?$", "", RegexOptions.IgnoreCase).Trim();
            return s;
        }

        /// <summary>
        /// The pattern must match the whole string, so "the" and "ONE" count as blank, but "the
        /// Cost" does not. Surrounding spaces also stop a match, which is why passing the trimmed
        /// output of NormalizeTargetName suits it.
        /// </summary>
        internal static bool IsBlankTarget(string value) =>
            value.Length == 0 || Regex.IsMatch(value, @"^(?:a|an|the|new|another|extra|additional|second|missing|blank|empty|one|1)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Same transformation as NormalizePath: null becomes "", backslashes become forward
        /// slashes, and the result is trimmed.
        /// </summary>
        internal static string NormalizeFilePath(string p)
        { return (p ?? "").Replace('\\', '/').Trim(); }

        /// <summary>
        /// Compares against Id, not a display name, ignoring case. A null key is compared as
        /// "". With duplicate ids the first in list order wins. No match gives null, and entries
        /// itself must be non-null.
        /// </summary>
        internal static VaultEntry FindEntryByName(List<VaultEntry> entries, string scriptKey)
        {
            // An entry whose Id is null never matches, not even a null key, because
            // string.Equals(null, "") is false.
            return entries.FirstOrDefault(e =>
                string.Equals(e.Id, scriptKey ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Posts a fixed text under the "tool" role, the same role ShowBuiltNotice uses.
        /// </summary>
        void BubblePlanCancel() { AddMessage("tool", "❌ Cancelled by user: no retry."); }

        /// <summary>
        /// Should be followed by HideThinking, which is the method here that stops the indicator
        /// and hides the cancel button again.
        /// </summary>
        void ShowThinking()
        {
            // The cancel button is shown only while the indicator runs; HideThinking collapses it
            // again.
            StartThinking("Dalnero is thinking");
            CancelButton.Visibility = Visibility.Visible;
        }

        void HideThinking()
        {
            // Stopping the indicator comes first. The button change and the scroll follow.
            StopThinking();
            // Collapsed, not Hidden, so the button also gives up its layout space while idle.
            CancelButton.Visibility = Visibility.Collapsed;
            // The scroll runs last, after the indicator and button change, so the view ends at the
            // newest message.
            ChatScroller.ScrollToBottom();
        }

        /// <summary>
        /// Fixed notice under the "tool" role, like BubblePlanCancel.
        /// </summary>
        void ShowBuiltNotice() => AddMessage("tool", "✅ Built.");

        /// <summary>
        /// Its body is identical to ReconnectAfterStaleHeartbeat's. Both only start ReconnectAsync
        /// and differ in nothing but the method name callers use.
        /// </summary>
        void ReconnectAfterFailedRaise()
        {
            // Not awaited: this method returns at once, and nothing here observes when the
            // reconnect finishes or whether it throws.
            ReconnectAsync();
        }

        void ReconnectAfterStaleHeartbeat()
        {
            // Same unawaited call as ReconnectAfterFailedRaise; control returns before the
            // reconnect completes.
            ReconnectAsync();
        }
    }
}
