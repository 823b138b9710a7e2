// Stand-in for part of Revit's RevitAPI.dll: the content a new project starts with, as one made
// from Revit's architectural template has it. These are types and settings only (no instances),
// with ids below 1000, so a test's own elements are numbered as before. See the README.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// A new Revit project gets its content from a template file, but this stub adds a fixed
        /// set of types and settings directly, with no instances.
        /// </summary>
        void AddTemplateContent()
        {
            AddContent(new FillPatternElement(new FillPattern("<Solid fill>", FillPatternTarget.Drafting, true)));
            AddContent(new FillPatternElement(new FillPattern("Diagonal up", FillPatternTarget.Drafting, false)));

            AddContent(new ViewFamilyType("Floor Plan", ViewFamily.FloorPlan));
            AddContent(new ViewFamilyType("Ceiling Plan", ViewFamily.CeilingPlan));
            AddContent(new ViewFamilyType("Building Elevation", ViewFamily.Elevation));
            AddContent(new ViewFamilyType("Interior Elevation", ViewFamily.Elevation));
            AddContent(new ViewFamilyType("Building Section", ViewFamily.Section));
            AddContent(new ViewFamilyType("3D View", ViewFamily.ThreeDimensional));
            AddContent(new ViewFamilyType("Drafting View", ViewFamily.Drafting));

            // Lengths are in feet, Revit's internal unit.
            Family door = AddContent(new Family("Single-Flush", BuiltInCategory.OST_Doors));
            AddDoorOrWindowType(door, "36\" x 84\"", 3.0, 7.0);
            AddDoorOrWindowType(door, "30\" x 84\"", 2.5, 7.0);
            Family window = AddContent(new Family("Fixed", BuiltInCategory.OST_Windows));
            AddDoorOrWindowType(window, "36\" x 48\"", 3.0, 4.0);

            Family titleBlock = AddContent(new Family("E1 30 x 42 Horizontal", BuiltInCategory.OST_TitleBlocks));
            FamilySymbol sheet = AddContent(new FamilySymbol(titleBlock, "E1 30x42 Horizontal"));
            sheet.AddParameter("Sheet Width", StorageType.Double).Init(3.5);
            sheet.AddParameter("Sheet Height", StorageType.Double).Init(2.5);
        }

        void AddDoorOrWindowType(Family family, string name, double width, double height)
        {
            bool isDoor = family.FamilyBuiltInCategory == BuiltInCategory.OST_Doors;
            FamilySymbol type = AddContent(new FamilySymbol(family, name));
            type.AddParameter("Width", StorageType.Double, isDoor ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH).Init(width);
            type.AddParameter("Height", StorageType.Double, isDoor ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT).Init(height);
            type.AddParameter("Type Mark", StorageType.String, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            type.AddParameter("Type Comments", StorageType.String, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            type.AddParameter("Description", StorageType.String, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            if (isDoor) type.AddParameter("Fire Rating", StorageType.String, BuiltInParameter.DOOR_FIRE_RATING);
        }
    }
}
