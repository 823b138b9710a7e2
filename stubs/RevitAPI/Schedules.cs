// Stand-in for part of Revit's RevitAPI.dll: schedules and their definitions (the columns, or
// fields). A schedule offers a fixed list of fields for its category plus the parameters its
// elements carry; it computes no rows. See the README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates schedule definitions. GetSchedulableFields offers a Count field, the category's
    /// fixed fields from FieldsByCategory, and any other parameter the category's non-type elements
    /// carry. AddField accepts only a field found in that list and not already added with the same
    /// type and name. Parameter ids come from one shared, growing name list.
    /// </summary>
    public enum ScheduleFieldType { Instance, ElementType, Count }

    public class ViewSchedule : View
    {
        ViewSchedule(ElementId categoryId)
        {
            ViewType = ViewType.Schedule;
            Definition = new ScheduleDefinition(this, categoryId);
        }

        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Schedules;
        internal override bool ShowsOnlyOwnElements => true;

        public ScheduleDefinition Definition { get; }
        public bool IsTitleblockRevisionSchedule => false;
    }

    public class ScheduleDefinition
    {
        static readonly string[] FamilyFields = { "Family", "Type", "Family and Type", "Mark", "Comments", "Level", "Phase Created", "Phase Demolished" };
        static readonly string[] FamilyTypeFields = { "Type Mark", "Type Comments", "Description", "Manufacturer", "Model", "Cost", "Assembly Code", "Keynote" };

        // The fields each category offers: instance fields, then type fields.
        internal static readonly Dictionary<BuiltInCategory, (string[] Instance, string[] Type)> FieldsByCategory = new Dictionary<BuiltInCategory, (string[], string[])>
        {
            [BuiltInCategory.OST_Walls] = (FamilyFields.Concat(new[] { "Length", "Area", "Volume", "Unconnected Height", "Base Constraint", "Base Offset", "Top Constraint", "Structural" }).ToArray(),
                                           FamilyTypeFields.Concat(new[] { "Width", "Function", "Fire Rating" }).ToArray()),
            [BuiltInCategory.OST_Doors] = (FamilyFields.Concat(new[] { "Head Height", "Sill Height", "Frame Type", "Frame Material", "Finish", "From Room: Number", "To Room: Number" }).ToArray(),
                                           FamilyTypeFields.Concat(new[] { "Width", "Height", "Thickness", "Fire Rating" }).ToArray()),
            [BuiltInCategory.OST_Windows] = (FamilyFields.Concat(new[] { "Head Height", "Sill Height" }).ToArray(),
                                             FamilyTypeFields.Concat(new[] { "Width", "Height" }).ToArray()),
            [BuiltInCategory.OST_Rooms] = (new[] { "Name", "Number", "Area", "Perimeter", "Level", "Department", "Occupancy", "Comments",
                                                   "Base Finish", "Ceiling Finish", "Wall Finish", "Floor Finish", "Phase" }, new string[0]),
        };

        // Stand-in parameter ids: one fixed negative id per field name, not Revit's values.
        static readonly List<string> ParameterNames = FieldsByCategory.Values
            .SelectMany(f => f.Instance.Concat(f.Type)).Distinct().ToList();

        readonly ViewSchedule schedule;
        readonly List<ScheduleField> fields = new List<ScheduleField>();

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId)
        {
            this.schedule = schedule;
            CategoryId = categoryId;
        }

        public ElementId CategoryId { get; }

        /// <summary>The category's fixed fields, a Count field, and any other parameter its elements carry.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var category = (BuiltInCategory)CategoryId.Value;
            var (instance, type) = FieldsByCategory[category];
            var result = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count") };
            result.AddRange(instance.Select(n => new SchedulableField(ScheduleFieldType.Instance, ParameterIdOf(n), n)));
            result.AddRange(type.Select(n => new SchedulableField(ScheduleFieldType.ElementType, ParameterIdOf(n), n)));
            IEnumerable<Parameter> carried = schedule.Document?.AllElements.Where(e => e.BuiltInCategory == category && !e.IsElementType)
                .SelectMany(e => e.Parameters) ?? Enumerable.Empty<Parameter>();
            foreach (string name in carried.Select(p => p.Definition.Name).Distinct().Where(n => !instance.Contains(n) && !type.Contains(n)))
                result.Add(new SchedulableField(ScheduleFieldType.Instance, ParameterIdOf(name), name));
            return result;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            schedule.Document.RequireTransaction();
            if (schedulableField == null || !GetSchedulableFields().Contains(schedulableField))
                throw new ArgumentException("The field cannot be added to this schedule.", nameof(schedulableField));
            if (fields.Any(f => f.FieldType == schedulableField.FieldType && f.GetName() == schedulableField.Name))
                throw new ArgumentException("The field is already in the schedule.", nameof(schedulableField));
            var field = new ScheduleField(schedulableField);
            fields.Add(field);
            return field;
        }

        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];

        static ElementId ParameterIdOf(string name)
        {
            int index = ParameterNames.IndexOf(name);
            if (index < 0)
            {
                lock (ParameterNames)
                {
                    index = ParameterNames.IndexOf(name);
                    if (index < 0) { ParameterNames.Add(name); index = ParameterNames.Count - 1; }
                }
            }
            return new ElementId(-9000000L - index);
        }
    }

    /// <summary>A field a schedule could show.</summary>
    public class SchedulableField : IEquatable<SchedulableField>
    {
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            Name = name;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        internal string Name { get; }

        /// <summary>
        /// The document argument is ignored here and the stored name is returned. Revit uses the
        /// document to look up the parameter's name.
        /// </summary>
        public string GetName(Document document) => Name;

        public bool Equals(SchedulableField other) =>
            other is not null && other.FieldType == FieldType && other.ParameterId == ParameterId && other.Name == Name;

        public override bool Equals(object obj) => Equals(obj as SchedulableField);
        public override int GetHashCode() => HashCode.Combine(FieldType, ParameterId, Name);
    }

    /// <summary>A column of a schedule.</summary>
    public class ScheduleField
    {
        readonly string name;

        internal ScheduleField(SchedulableField source)
        {
            FieldType = source.FieldType;
            name = source.Name;
        }

        public ScheduleFieldType FieldType { get; }

        public string GetName() => name;
    }
}
