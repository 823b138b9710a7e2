// Stand-in for part of Revit's RevitAPI.dll: sheets, the viewports and schedule instances placed
// on them, and the paper-space coordinates (UV, BoundingBoxUV) they use. Sheets draw nothing;
// they keep what is placed on them. See the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }
        public UV Max { get; }
    }

    /// <summary>
    /// A sheet. Its number and name are its "Sheet Number" and "Sheet Name" parameters; sheet
    /// numbers are unique, as in Revit.
    /// </summary>
    public class ViewSheet : View
    {
        ViewSheet(string number, ElementId titleBlockTypeId)
        {
            ViewType = ViewType.DrawingSheet;
            TitleBlockTypeId = titleBlockTypeId;
            Parameter sheetNumber = AddParameter("Sheet Number", StorageType.String, BuiltInParameter.SHEET_NUMBER);
            sheetNumber.Init(number);
            sheetNumber.Validate = value =>
                string.IsNullOrWhiteSpace(value as string) ? "The sheet number is empty."
                : Document != null && Document.AllElements.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, (string)value, StringComparison.OrdinalIgnoreCase))
                    ? "Sheet number \"" + value + "\" is already in use." : null;
            AddParameter("Sheet Name", StorageType.String, BuiltInParameter.SHEET_NAME).Init("Unnamed");
            AddParameter("Drawn By", StorageType.String, BuiltInParameter.SHEET_DRAWN_BY).Init("Author");
            AddParameter("Checked By", StorageType.String, BuiltInParameter.SHEET_CHECKED_BY).Init("Checker");
            AddParameter("Designed By", StorageType.String, BuiltInParameter.SHEET_DESIGNED_BY).Init("Designer");
            AddParameter("Approved By", StorageType.String, BuiltInParameter.SHEET_APPROVED_BY).Init("Approver");
            AddParameter("Sheet Issue Date", StorageType.String, BuiltInParameter.SHEET_ISSUE_DATE).Init(DateTime.Today.ToString("MM/dd/yy", CultureInfo.InvariantCulture));
            AddParameter("Current Revision", StorageType.String, BuiltInParameter.SHEET_CURRENT_REVISION).ReadOnly = true;
        }

        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Sheets;
        internal override bool ShowsOnlyOwnElements => true;
        internal ElementId TitleBlockTypeId { get; }

        public string SheetNumber
        {
            get => LookupParameter("Sheet Number").AsString() ?? "";
            set => LookupParameter("Sheet Number").Set(value);
        }

        public override string Name
        {
            get => LookupParameter("Sheet Name")?.AsString() ?? "";
            set => LookupParameter("Sheet Name").Set(value ?? "");
        }

        public bool IsPlaceholder => false;

        /// <summary>The paper: the title block's "Sheet Width" and "Sheet Height", else 36" x 24".</summary>
        public override BoundingBoxUV Outline
        {
            get
            {
                Element titleBlock = Document?.GetElement(TitleBlockTypeId);
                double width = titleBlock?.LookupParameter("Sheet Width")?.AsDouble() ?? 0;
                double height = titleBlock?.LookupParameter("Sheet Height")?.AsDouble() ?? 0;
                return width > 0 && height > 0 ? new BoundingBoxUV(0, 0, width, height) : new BoundingBoxUV(0, 0, 3, 2);
            }
        }

        /// <summary>The views placed on the sheet through viewports (schedules are not views placed this way).</summary>
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Viewports.Select(v => v.ViewId));

        IEnumerable<Viewport> Viewports => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id);

        /// <summary>
        /// Makes a sheet with the next free number from A101 on, named "Unnamed". The title block
        /// type (a title block family symbol, or InvalidElementId for none) gives only the paper size:
        /// the stand-in places no title block instance.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            titleBlockTypeId ??= ElementId.InvalidElementId;
            if (titleBlockTypeId != ElementId.InvalidElementId
                && !(document.GetElement(titleBlockTypeId) is FamilySymbol symbol && symbol.BuiltInCategory == BuiltInCategory.OST_TitleBlocks))
                throw new ArgumentException("titleBlockTypeId is not a title block type.", nameof(titleBlockTypeId));
            var taken = new HashSet<string>(document.AllElements.OfType<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            int n = 101;
            while (taken.Contains("A" + n)) n++;
            return document.Add(new ViewSheet("A" + n, titleBlockTypeId));
        }
    }

    /// <summary>A view placed on a sheet. Deleting the view or the sheet deletes it.</summary>
    public class Viewport : Element
    {
        Viewport(ElementId sheetId, ElementId viewId)
        {
            SheetId = sheetId;
            ViewId = viewId;
            OwnerId = sheetId.Value;
            OwnerViewId = sheetId;
        }

        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Viewports;
        internal override bool DependsOn(long id) => base.DependsOn(id) || ViewId.Value == id;

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }

        /// <summary>
        /// True for a sheet and a view that is not a sheet, template or schedule, and is on no sheet
        /// yet (a legend may go on many sheets).
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet
            && document.GetElement(viewId) is View view
            && !(view is ViewSheet) && !(view is ViewSchedule) && !view.IsTemplate
            && (view.ViewType == ViewType.Legend || !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId));

        /// <summary>Places the view on the sheet with its centre at the point, in sheet feet; the stand-in does not keep the point.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (point == null) throw new ArgumentNullException(nameof(point));
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new ArgumentException("The view cannot be added to the sheet.", nameof(viewId));
            return document.Add(new Viewport(viewSheetId, viewId));
        }
    }

    /// <summary>A schedule placed on a sheet; a schedule may be on many sheets.</summary>
    public class ScheduleSheetInstance : Element
    {
        ScheduleSheetInstance(ElementId sheetId, ElementId scheduleId)
        {
            ScheduleId = scheduleId;
            OwnerId = sheetId.Value;
            OwnerViewId = sheetId;
        }

        internal override bool DependsOn(long id) => base.DependsOn(id) || ScheduleId.Value == id;

        public ElementId ScheduleId { get; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (origin == null) throw new ArgumentNullException(nameof(origin));
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new ArgumentException("viewSheetId is not a sheet.", nameof(viewSheetId));
            if (!(document.GetElement(scheduleId) is ViewSchedule schedule) || schedule.IsTemplate || schedule.IsTitleblockRevisionSchedule)
                throw new ArgumentException("scheduleId is not a schedule that can be placed on a sheet.", nameof(scheduleId));
            return document.Add(new ScheduleSheetInstance(viewSheetId, scheduleId));
        }
    }
}
