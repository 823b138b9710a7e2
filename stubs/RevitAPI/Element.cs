// Stand-in for part of Revit's RevitAPI.dll (Autodesk.Revit.DB): elements, categories and
// parameters kept in memory. See the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        readonly Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>(StringComparer.Ordinal);
        string name = "";

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get => name; set => name = value ?? ""; }
        public Category Category => BuiltInCategory == BuiltInCategory.INVALID ? null : new Category(BuiltInCategory);
        public virtual Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>The view that owns a view-specific element (a viewport's sheet), else invalid.</summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        internal virtual BuiltInCategory BuiltInCategory => BuiltInCategory.INVALID;
        internal virtual bool IsElementType => false;
        // False for data that no view draws (families, fill patterns, phases): view collectors skip it.
        internal virtual bool IsDrawn => true;
        // The element this one is placed in or hosted by; deleting the owner deletes it too.
        internal long OwnerId { get; set; } = -1;

        // True when deleting the element with this id deletes this one too.
        internal virtual bool DependsOn(long id) => OwnerId == id;

        public ParameterSet Parameters => new ParameterSet(parameters.Values);

        public Parameter LookupParameter(string name) =>
            parameters.TryGetValue(name ?? "", out Parameter p) ? p : null;

        public Parameter get_Parameter(BuiltInParameter parameter) =>
            parameters.Values.FirstOrDefault(p => p.BuiltIn == parameter);

        internal ElementId TypeId { get; set; }

        // Adds or returns the named parameter: how the stand-in's elements get their data.
        internal Parameter AddParameter(string name, StorageType storage, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            if (!parameters.TryGetValue(name, out Parameter p))
                parameters[name] = p = new Parameter(this, name, storage, builtIn);
            return p;
        }

        // Gives this element a copy of each of the source's parameters and values.
        internal void CopyParametersFrom(Element source)
        {
            foreach (Parameter p in source.parameters.Values)
            {
                Parameter copy = AddParameter(p.Definition.Name, p.StorageType, p.BuiltIn);
                copy.Init(p.RawValue);
                copy.ReadOnly = p.ReadOnly;
            }
        }
    }

    public abstract class ElementType : Element
    {
        internal override bool IsElementType => true;

        /// <summary>The family a loadable type belongs to, or the system family's name.</summary>
        public virtual string FamilyName => "";

        /// <summary>Copies the type under a new name, unique among the types of its family.</summary>
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The name is empty.", nameof(name));
            Document.RequireTransaction();
            bool taken = Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType()
                && t.FamilyName == FamilyName && string.Equals(t.Name, name, StringComparison.Ordinal));
            if (taken) throw new ArgumentException("The name \"" + name + "\" is already in use.", nameof(name));
            ElementType copy = CreateCopy();
            copy.Name = name;
            copy.CopyParametersFrom(this);
            return Document.Add(copy);
        }

        // A new, not yet added, element of the same class and family as this type.
        internal virtual ElementType CreateCopy() =>
            throw new InvalidOperationException("This type cannot be duplicated.");
    }

    public class Category
    {
        internal Category(BuiltInCategory category) { BuiltInCategory = category; }

        public BuiltInCategory BuiltInCategory { get; }
        public string Name => CategoryNames.TryGetValue(BuiltInCategory, out string n) ? n : BuiltInCategory.ToString().Replace("OST_", "");

        static readonly Dictionary<BuiltInCategory, string> CategoryNames = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_Walls] = "Walls",
            [BuiltInCategory.OST_Doors] = "Doors",
            [BuiltInCategory.OST_Windows] = "Windows",
            [BuiltInCategory.OST_Rooms] = "Rooms",
            [BuiltInCategory.OST_Levels] = "Levels",
            [BuiltInCategory.OST_Views] = "Views",
            [BuiltInCategory.OST_Sheets] = "Sheets",
            [BuiltInCategory.OST_Phases] = "Phases",
            [BuiltInCategory.OST_TitleBlocks] = "Title Blocks",
            [BuiltInCategory.OST_Viewports] = "Viewports",
            [BuiltInCategory.OST_Schedules] = "Schedules",
            [BuiltInCategory.OST_ElevationMarks] = "Elevation Marks",
        };
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_Phases = -2000360,
        // The values of the members below are the stand-in's own, not necessarily Revit's.
        OST_TitleBlocks = -2000280,
        OST_Viewports = -2000510,
        OST_Schedules = -2000573,
        OST_ElevationMarks = -2000535,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ROOM_NAME = -1006900,
        ROOM_NUMBER = -1006901,
        // The values of the members below are the stand-in's own, not necessarily Revit's.
        ROOM_AREA = -1006902,
        WALL_USER_HEIGHT_PARAM = -1001300,
        CURVE_ELEM_LENGTH = -1004005,
        DOOR_WIDTH = -1001700,
        DOOR_HEIGHT = -1001701,
        WINDOW_WIDTH = -1001702,
        WINDOW_HEIGHT = -1001703,
        ALL_MODEL_TYPE_MARK = -1002002,
        ALL_MODEL_TYPE_COMMENTS = -1010103,
        ALL_MODEL_DESCRIPTION = -1010104,
        DOOR_FIRE_RATING = -1001704,
        SHEET_NUMBER = -1007401,
        SHEET_NAME = -1007400,
        SHEET_DRAWN_BY = -1007403,
        SHEET_CHECKED_BY = -1007404,
        SHEET_DESIGNED_BY = -1007405,
        SHEET_APPROVED_BY = -1007406,
        SHEET_ISSUE_DATE = -1007407,
        SHEET_CURRENT_REVISION = -1007408,
        PROJECT_ADDRESS = -1006303,
    }

    public enum StorageType { Integer, Double, String }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        object value;

        internal Parameter(Element owner, string name, StorageType storage, BuiltInParameter builtIn)
        {
            Element = owner;
            Definition = new Definition(name);
            StorageType = storage;
            BuiltIn = builtIn;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => value != null;
        public bool IsReadOnly => ReadOnly;
        internal BuiltInParameter BuiltIn { get; }
        internal bool ReadOnly { get; set; }
        internal object RawValue => value;
        // Checks a new value before it is set; returns an error text, or null when it is fine.
        internal Func<object, string> Validate { get; set; }

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public double AsDouble() => value is double d ? d : 0;

        /// <summary>Display text; lengths are shown in feet, Revit's internal unit.</summary>
        public string AsValueString() => value switch
        {
            null => null,
            double d => d.ToString("0.##", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        public bool Set(string text) => Assign(StorageType.String, text);
        public bool Set(double number) => Assign(StorageType.Double, number);
        public bool Set(int number) => Assign(StorageType.Integer, number);

        bool Assign(StorageType storage, object newValue)
        {
            if (storage != StorageType) return false;
            Element.Document?.RequireTransaction();
            if (ReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            string error = Validate?.Invoke(newValue);
            if (error != null) throw new ArgumentException(error);
            value = newValue;
            return true;
        }

        /// <summary>Sets a value without a transaction, as Revit does while it builds an element.</summary>
        internal void Init(object newValue) => value = newValue;
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
