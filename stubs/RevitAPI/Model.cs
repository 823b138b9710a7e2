// Stand-in for part of Revit's RevitAPI.dll (Autodesk.Revit.DB): geometry, levels, walls, views,
// the element collector and image export options. See the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's geometry, level, wall, view, collector and site classes. New levels, walls
    /// and plans go into the document through Document.Add, and several setters call
    /// Document.RequireTransaction first. FilteredElementCollector starts from a copy of the
    /// document's element list and narrows it lazily with each filter call.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(XYZ other) =>
            Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
    }

    public abstract class Curve
    {
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
    }

    public class Line : Curve
    {
        Line(XYZ start, XYZ end) { Origin = start; End = end; }

        public XYZ Origin { get; }
        internal XYZ End { get; }
        public override double Length => Origin.DistanceTo(End);

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return new XYZ(Origin.X + (End.X - Origin.X) * t, Origin.Y + (End.Y - Origin.Y) * t, Origin.Z + (End.Z - Origin.Z) * t);
        }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // Lines far shorter than Revit's short-curve tolerance pass this check. Revit rejects
            // any line shorter than that tolerance.
            if (start.DistanceTo(end) < 1e-9) throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class Level : Element
    {
        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Levels;
        public double Elevation { get; set; }

        public static Level Create(Document document, double elevation)
        {
            var level = document.Add(new Level { Elevation = elevation });
            level.Name = "Level " + document.AllElements.OfType<Level>().Count();
            return level;
        }
    }

    public class Phase : Element
    {
        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Phases;
        internal override bool IsDrawn => false;
    }

    public class Wall : Element
    {
        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Walls;

        /// <summary>
        /// Makes a wall 10 feet high, unconnected at the top. A wall drawn over another one on the
        /// same level posts Revit's overlap warning.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            // The structural argument is ignored here, while Revit uses it to make the wall
            // structural.
            var wall = document.Add(new Wall { Location = new LocationCurve(curve), LevelId = levelId, Name = "Generic - 8\"" });
            wall.AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK);
            wall.AddParameter("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            wall.AddParameter("Length", StorageType.Double, BuiltInParameter.CURVE_ELEM_LENGTH).Init(curve.Length);
            wall.AddParameter("Unconnected Height", StorageType.Double, BuiltInParameter.WALL_USER_HEIGHT_PARAM).Init(10.0);

            Wall overlapped = document.AllElements.OfType<Wall>().FirstOrDefault(w => w != wall && w.LevelId == levelId
                && w.Location is LocationCurve other && SameSegment(other.Curve, curve));
            if (overlapped != null)
                document.PostWarning("Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries. Use Cut Geometry to embed one wall within the other.",
                    overlapped.Id, wall.Id);
            return wall;
        }

        static bool SameSegment(Curve a, Curve b)
        {
            XYZ a0 = a.Evaluate(0, true), a1 = a.Evaluate(1, true), b0 = b.Evaluate(0, true), b1 = b.Evaluate(1, true);
            const double tolerance = 1e-6;
            return (a0.DistanceTo(b0) < tolerance && a1.DistanceTo(b1) < tolerance)
                || (a0.DistanceTo(b1) < tolerance && a1.DistanceTo(b0) < tolerance);
        }
    }

    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, DraftingView, Section, Legend,
        Detail, AreaPlan, EngineeringPlan, Report, ProjectBrowser, SystemBrowser, Internal
    }

    public class View : Element
    {
        int scale = 96;
        ElementId viewTemplateId = ElementId.InvalidElementId;
        readonly Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();

        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Views;
        public ViewType ViewType { get; internal set; }
        public bool IsTemplate { get; }

        /// <summary>The stand-in's templates always control the view scale, so a view with a template refuses a new one.</summary>
        public int Scale
        {
            get => scale;
            set
            {
                if (Document != null)
                {
                    Document.RequireTransaction();
                    if (ViewTemplateId != ElementId.InvalidElementId)
                        throw new InvalidOperationException("The view scale is controlled by the view template.");
                }
                if (value < 1 || value > 24000) throw new ArgumentOutOfRangeException(nameof(value), "The scale must be between 1 and 24000.");
                scale = value;
            }
        }

        /// <summary>Names of views of one type, and of templates, are unique, as in Revit.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null)
                {
                    Document.RequireTransaction();
                    if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("The view name is empty.");
                    bool taken = Document.AllElements.OfType<View>().Any(v => v != this && !(v is ViewSheet)
                        && v.IsTemplate == IsTemplate && (IsTemplate || v.ViewType == ViewType)
                        && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase));
                    if (taken) throw new ArgumentException("The name \"" + value + "\" is already in use. Enter a unique name.");
                }
                base.Name = value;
            }
        }

        /// <summary>The template applied to the view, or InvalidElementId. Applying one sets the view's scale to the template's.</summary>
        public ElementId ViewTemplateId
        {
            get => viewTemplateId;
            set
            {
                Document?.RequireTransaction();
                value ??= ElementId.InvalidElementId;
                if (value != ElementId.InvalidElementId && !IsValidViewTemplate(value))
                    throw new ArgumentException("The view template is not valid for this view.", nameof(value));
                viewTemplateId = value;
                if (Document?.GetElement(value) is View template) scale = template.Scale;
            }
        }

        /// <summary>A template fits views of its own view type.</summary>
        public bool IsValidViewTemplate(ElementId templateId) =>
            !IsTemplate && !(this is ViewSheet) && Document?.GetElement(templateId) is View template
            && template.IsTemplate && template.ViewType == ViewType;

        /// <summary>The view's extent on paper, in feet. The stand-in has no crop regions: a view is a 1-foot square.</summary>
        public virtual BoundingBoxUV Outline => new BoundingBoxUV(-0.5, -0.5, 0.5, 0.5);

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.RequireTransaction();
            if (this is ViewSheet || this is ViewSchedule || IsTemplate)
                throw new InvalidOperationException("This view does not support graphic overrides.");
            if (Document.GetElement(elementId) == null) throw new ArgumentException("elementId is not an element of the document.", nameof(elementId));
            overrides[elementId.Value] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId.Value, out OverrideGraphicSettings o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        // Views that show no model elements, only what they own.
        internal virtual bool ShowsOnlyOwnElements =>
            ViewType == ViewType.DraftingView || ViewType == ViewType.Legend;
    }

    public class ViewPlan : View
    {
        /// <summary>
        /// Makes a plan of the level, named after it: a ceiling plan for a ceiling plan view family
        /// type, else a floor plan (InvalidElementId is accepted and gives a floor plan).
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            Level level = document.GetElement(levelId) as Level
                ?? throw new ArgumentException("levelId is not a level.", nameof(levelId));
            // An id that is not a view family type falls through to a floor plan here. Revit
            // throws ArgumentException for it instead.
            var family = (document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily;
            ViewType type = family == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan;
            return document.Add(new ViewPlan { ViewType = type, LevelId = levelId, Name = level.Name });
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> query;

        public FilteredElementCollector(Document document)
        {
            query = document.AllElements.ToList();
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // An element is visible in a view when it stands on the view's level or has no level.
            // Sheets, schedules, drafting views and legends show only what they own; no view shows
            // what another view owns.
            View view = document.GetElement(viewId) as View
                ?? throw new ArgumentException("viewId is not a view.", nameof(viewId));
            query = query.Where(e => e.OwnerViewId == viewId || (!(e is View) && !e.IsElementType && e.IsDrawn
                && !view.ShowsOnlyOwnElements && e.OwnerViewId == ElementId.InvalidElementId
                && (e.LevelId == ElementId.InvalidElementId || view.LevelId == ElementId.InvalidElementId || e.LevelId == view.LevelId)));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            query = query.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            query = query.Where(e => e.BuiltInCategory == category);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            query = query.Where(e => !e.IsElementType);
            return this;
        }

        /// <summary>
        /// A collector made from the document alone can be extracted or iterated here with no
        /// filter applied. Revit throws InvalidOperationException in that case.
        /// </summary>
        public IList<Element> ToElements() => query.ToList();
        public Element FirstElement() => query.FirstOrDefault();
        public int GetElementCount() => query.Count();

        public IEnumerator<Element> GetEnumerator() => query.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
    }

    public enum ExportRange { VisibleRegionOfCurrentView }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
    public enum ZoomFitType { FitToPage }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document)
        {
            Document = document;
            Id = new ElementId(1);
            AddParameter("Project Address", StorageType.String, BuiltInParameter.PROJECT_ADDRESS).Init("");
        }

        internal override bool IsDrawn => false;

        public string Address
        {
            get => LookupParameter("Project Address").AsString() ?? "";
            set => LookupParameter("Project Address").Set(value ?? "");
        }
    }

    /// <summary>The project's place on Earth; a new project stands in Boston, as Revit's do. Angles are in radians.</summary>
    public class SiteLocation : Element
    {
        internal SiteLocation(Document document)
        {
            Document = document;
            Id = new ElementId(2);
        }

        string placeName = "Boston, MA";
        double latitude = 42.3584 * Math.PI / 180;
        double longitude = -71.0598 * Math.PI / 180;

        internal override bool IsDrawn => false;
        public string PlaceName { get => placeName; set { Document.RequireTransaction(); placeName = value ?? ""; } }
        public double Latitude { get => latitude; set { Document.RequireTransaction(); latitude = value; } }
        public double Longitude { get => longitude; set { Document.RequireTransaction(); longitude = value; } }
    }
}
