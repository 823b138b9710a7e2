// Stand-in for part of Revit's RevitAPI.dll: view family types, elevation markers and their
// elevation views, and per-element graphic overrides (colours, fill patterns). Overrides are
// kept, not drawn: the stand-in has no renderer. See the README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps view types, elevation markers with their elevation views, and override and fill
    /// pattern settings as data only. Each elevation view points back to its marker by id and
    /// index, and the marker finds its views by scanning the document. This stub's ViewFamily has
    /// only six values, while Revit's also has others such as Legend and Schedule.
    /// </summary>
    public enum ViewFamily { ThreeDimensional, FloorPlan, CeilingPlan, Elevation, Section, Drafting }

    /// <summary>A view type such as "Floor Plan" or "Interior Elevation"; a new document has the ones in Content.cs.</summary>
    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(string name, ViewFamily family)
        {
            Name = name;
            ViewFamily = family;
        }

        public ViewFamily ViewFamily { get; }
        public override string FamilyName => ViewFamily.ToString();
        internal override ElementType CreateCopy() => new ViewFamilyType(Name, ViewFamily);
    }

    /// <summary>A section or elevation view. Elevations are made by ElevationMarker.CreateElevation.</summary>
    public class ViewSection : View
    {
        internal long MarkerId { get; set; } = -1;
        internal int MarkerIndex { get; set; } = -1;
    }

    /// <summary>An elevation marker: up to four elevation views, one per index 0-3. Deleting it deletes them.</summary>
    public class ElevationMarker : Element
    {
        readonly HashSet<long> viewsMade = new HashSet<long>();
        int initialViewScale;
        int number;

        ElevationMarker() { }

        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_ElevationMarks;

        public int MaximumViewCount => 4;
        public int CurrentViewCount => Views.Count();

        public ElementId GetViewId(int index) =>
            Views.FirstOrDefault(v => v.MarkerIndex == index)?.Id ?? ElementId.InvalidElementId;

        public bool IsAvailableIndex(int index) =>
            index >= 0 && index < MaximumViewCount && GetViewId(index) == ElementId.InvalidElementId;

        IEnumerable<ViewSection> Views => Document.AllElements.OfType<ViewSection>().Where(v => v.MarkerId == Id.Value);

        internal bool HadView(long viewId) => viewsMade.Contains(viewId);

        /// <summary>Places a marker without views at the origin; the type must be an elevation view family type.</summary>
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Elevation)
                throw new ArgumentException("viewFamilyTypeId is not an elevation view family type.", nameof(viewFamilyTypeId));
            if (origin == null) throw new ArgumentNullException(nameof(origin));
            if (initialViewScale < 1 || initialViewScale > 24000) throw new ArgumentOutOfRangeException(nameof(initialViewScale));
            int number = document.AllElements.OfType<ElevationMarker>().Select(m => m.number).DefaultIfEmpty(0).Max() + 1;
            var marker = new ElevationMarker
            {
                Location = new LocationPoint(origin),
                TypeId = viewFamilyTypeId,
                initialViewScale = initialViewScale,
                number = number,
            };
            return document.Add(marker);
        }

        /// <summary>
        /// Makes the elevation view at the index (0-3), named "Elevation N - a" to "- d" as Revit
        /// names them. The plan view is the one the marker is shown in.
        /// </summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan plan) || plan.IsTemplate)
                throw new ArgumentException("viewPlanId is not a plan view.", nameof(viewPlanId));
            if (!IsAvailableIndex(index)) throw new ArgumentException("The index is not available on this marker.", nameof(index));
            string name = "Elevation " + number + " - " + (char)('a' + index);
            for (int n = 2; document.AllElements.OfType<View>().Any(v => v.ViewType == ViewType.Elevation && !v.IsTemplate && v.Name == name); n++)
                name = "Elevation " + number + " - " + (char)('a' + index) + " (" + n + ")";
            var view = new ViewSection
            {
                ViewType = ViewType.Elevation,
                Name = name,
                MarkerId = Id.Value,
                MarkerIndex = index,
                OwnerId = Id.Value,
                TypeId = TypeId,
            };
            document.Add(view);
            view.Scale = initialViewScale;
            viewsMade.Add(view.Id.Value);
            return view;
        }
    }

    public class Color
    {
        Color() { }

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        /// <summary>The "no colour" value: an unset override colour.</summary>
        public static Color InvalidColorValue => new Color();
    }

    /// <summary>How one element is drawn in one view. Each setter returns the settings, as in Revit.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            ProjectionLineColor = other.ProjectionLineColor;
            CutLineColor = other.CutLineColor;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            IsSurfaceForegroundPatternVisible = other.IsSurfaceForegroundPatternVisible;
            CutForegroundPatternColor = other.CutForegroundPatternColor;
            CutForegroundPatternId = other.CutForegroundPatternId;
            IsCutForegroundPatternVisible = other.IsCutForegroundPatternVisible;
        }

        /// <summary>
        /// This stub keeps only line colours and foreground patterns, while Revit's
        /// OverrideGraphicSettings also holds line weights, halftone, transparency and background
        /// patterns.
        /// </summary>
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color ?? throw new ArgumentNullException(nameof(color)); return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color ?? throw new ArgumentNullException(nameof(color)); return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color ?? throw new ArgumentNullException(nameof(color)); return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId ?? ElementId.InvalidElementId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color ?? throw new ArgumentNullException(nameof(color)); return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId ?? ElementId.InvalidElementId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
    }

    /// <summary>
    /// This stub has only Drafting, while Revit's FillPatternTarget also has Model.
    /// </summary>
    public enum FillPatternTarget { Drafting }

    public class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    /// <summary>A fill pattern of the document; every document has "&lt;Solid fill&gt;" (see Content.cs).</summary>
    public class FillPatternElement : Element
    {
        readonly FillPattern pattern;

        internal FillPatternElement(FillPattern pattern)
        {
            this.pattern = pattern;
            Name = pattern.Name;
        }

        internal override bool IsDrawn => false;

        public FillPattern GetFillPattern() => pattern;

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.AllElements.OfType<FillPatternElement>()
                .FirstOrDefault(f => f.pattern.Target == target && f.pattern.Name == name);
    }
}
