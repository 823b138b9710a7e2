// Stand-in for part of Revit's RevitAPI.dll: the application, its document events and the
// namespaces that Dalnero's files name. See the README.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application { }

    public class ControlledApplication
    {
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        /// <summary>The host's part: Revit raises DocumentOpened once a document is open.</summary>
        public void RaiseDocumentOpened(Document document) =>
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal override BuiltInCategory BuiltInCategory => BuiltInCategory.OST_Rooms;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A room (or space). As in Revit, Name reads "name number" (e.g. "Office 101"), while setting
    /// it, or reading the ROOM_NAME parameter, deals with the name alone. Made by
    /// doc.Create.NewRoom; the stand-in has no boundaries, so its Area parameter stays 0.
    /// </summary>
    public class SpatialElement : Element
    {
        public override string Name
        {
            get
            {
                Parameter name = LookupParameter("Name");
                if (name == null) return base.Name;
                return string.IsNullOrEmpty(Number) ? name.AsString() ?? "" : (name.AsString() + " " + Number).Trim();
            }
            set
            {
                Parameter name = LookupParameter("Name");
                if (name == null) base.Name = value;
                else name.Set(value ?? "");
            }
        }

        public string Number
        {
            get => LookupParameter("Number")?.AsString() ?? "";
            set => LookupParameter("Number")?.Set(value ?? "");
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum AnalysisDisplayStyleType { }
}
