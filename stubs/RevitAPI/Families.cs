// Stand-in for part of Revit's RevitAPI.dll: loadable families, their types (symbols), placed
// family instances such as doors, and the creation factory (doc.Create) that places rooms and
// family instances. There is no family file format: a new document already holds the families
// listed in Content.cs, as a project made from Revit's template does. See the README.
using System;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal Family(string name, BuiltInCategory category)
        {
            Name = name;
            FamilyBuiltInCategory = category;
        }

        internal override bool IsDrawn => false;
        internal BuiltInCategory FamilyBuiltInCategory { get; }
    }

    /// <summary>A type of a loadable family, e.g. the 36" x 84" type of a door family.</summary>
    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Family family, string name)
        {
            Family = family;
            Name = name;
        }

        public Family Family { get; }
        public override string FamilyName => Family.Name;
        internal override BuiltInCategory BuiltInCategory => Family.FamilyBuiltInCategory;

        /// <summary>A type must be active before NewFamilyInstance places it, as in Revit.</summary>
        public bool IsActive { get; internal set; }

        public void Activate()
        {
            if (IsActive) return;
            Document.RequireTransaction();
            IsActive = true;
        }

        internal override ElementType CreateCopy() => new FamilySymbol(Family, Name);
    }

    public class FamilyInstance : Element
    {
        FamilySymbol symbol;

        internal FamilyInstance(FamilySymbol symbol)
        {
            this.symbol = symbol;
            TypeId = symbol.Id;
        }

        internal override BuiltInCategory BuiltInCategory => symbol.BuiltInCategory;
        public override string Name { get => symbol.Name; set { } }

        /// <summary>The instance's type; setting it changes the type and activates it.</summary>
        public FamilySymbol Symbol
        {
            get => symbol;
            set
            {
                Document.RequireTransaction();
                if (value == null || value.Document != Document || value.BuiltInCategory != symbol.BuiltInCategory)
                    throw new ArgumentException("The symbol is not of this instance's category.", nameof(value));
                symbol = value;
                symbol.IsActive = true;
                TypeId = value.Id;
            }
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Revit's creation factory for a project, reached through doc.Create.</summary>
    public class Document
    {
        readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>Places a room named "Room" with the next free number at the point on the level.</summary>
        public Room NewRoom(Level level, UV point)
        {
            if (level == null || level.Document != document) throw new ArgumentException("level is not a level of this document.", nameof(level));
            if (point == null) throw new ArgumentNullException(nameof(point));
            int number = document.AllElements.OfType<Room>()
                .Select(r => int.TryParse(r.Number, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            var room = new Room { LevelId = level.Id, Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) };
            document.Add(room);
            room.AddParameter("Name", StorageType.String, BuiltInParameter.ROOM_NAME).Init("Room");
            room.AddParameter("Number", StorageType.String, BuiltInParameter.ROOM_NUMBER).Init(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
            room.AddParameter("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            room.AddParameter("Area", StorageType.Double, BuiltInParameter.ROOM_AREA).Init(0.0);
            room.LookupParameter("Area").ReadOnly = true;
            return room;
        }

        /// <summary>Doors and windows need a wall to host them; the instance stands on the host's level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (symbol == null || symbol.Document != document) throw new ArgumentException("symbol is not a type of this document.", nameof(symbol));
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.", nameof(symbol));
            bool needsWall = symbol.BuiltInCategory == BuiltInCategory.OST_Doors || symbol.BuiltInCategory == BuiltInCategory.OST_Windows;
            if (needsWall && !(host is Wall)) throw new ArgumentException("The family is wall-hosted: a wall host is required.", nameof(host));

            var instance = new FamilyInstance(symbol)
            {
                Location = new LocationPoint(location),
                LevelId = host?.LevelId ?? ElementId.InvalidElementId,
                OwnerId = host?.Id.Value ?? -1,
            };
            document.Add(instance);
            instance.AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK);
            instance.AddParameter("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return instance;
        }
    }
}
