// Stand-in for part of Revit's RevitAPI.dll (Autodesk.Revit.DB), which is not on any package
// registry. It holds only the members that Dalnero, its vault scripts and its tests call: the
// document keeps its elements in memory and the collector filters them for real. See the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        readonly List<FailureMessage> warnings = new List<FailureMessage>();
        long nextId = 1000;
        long nextContentId = 100;
        internal int openTransactions;

        /// <summary>
        /// Revit's Document has no public constructor, because documents come from the application
        /// opening or creating them. Here a test builds one directly, and it already holds the
        /// template content.
        /// </summary>
        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName;
            ProjectInformation = new ProjectInfo(this);
            SiteLocation = new SiteLocation(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            AddTemplateContent();
        }

        public string Title { get; }
        public string PathName { get; }
        public bool IsModifiable => openTransactions > 0;
        public View ActiveView { get; set; }
        public ProjectInfo ProjectInformation { get; }
        public SiteLocation SiteLocation { get; }
        /// <summary>The factory for rooms and family instances.</summary>
        public Autodesk.Revit.Creation.Document Create { get; }

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out Element e) ? e : null;

        public IList<FailureMessage> GetWarnings() => warnings.ToList();

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            RequireTransaction();
            var deleted = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                if (elements.Remove(id.Value)) deleted.Add(id);
                // Elements hosted by, placed in or showing a deleted element go with it, as in Revit.
                foreach (Element child in elements.Values.Where(e => e.DependsOn(id.Value)).ToList())
                    deleted.AddRange(Delete(child.Id));
            }
            // An elevation marker whose last view was deleted goes too, as in Revit.
            foreach (ElevationMarker marker in elements.Values.OfType<ElevationMarker>()
                         .Where(m => m.CurrentViewCount == 0 && deleted.Any(d => m.HadView(d.Value))).ToList())
                deleted.AddRange(Delete(marker.Id));
            // A warning goes away with the elements it is about.
            warnings.RemoveAll(w => w.FailingElements.Any(e => !elements.ContainsKey(e.Value)));
            return deleted;
        }

        /// <summary>Writes a blank PNG the width of PixelSize: the stand-in has no renderer.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            int width = Math.Max(1, options.PixelSize);
            // The height here is always three quarters of the width (a PixelSize of 800 gives 800
            // by 600), whereas Revit follows the proportions of the exported view.
            int height = Math.Max(1, width * 3 / 4);
            File.WriteAllBytes(options.FilePath + ".png", BlankPng(width, height));
        }

        internal T Add<T>(T element) where T : Element
        {
            RequireTransaction();
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements[element.Id.Value] = element;
            return element;
        }

        internal IEnumerable<Element> AllElements => elements.Values;

        // Adds content that every new project has, as a project template gives it: it is there
        // before any transaction and takes ids below the model's.
        internal T AddContent<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextContentId++);
            element.Document = this;
            elements[element.Id.Value] = element;
            return element;
        }

        // Posts a warning about the given elements, as Revit does when a change leaves a problem.
        internal void PostWarning(string description, params ElementId[] failingElements) =>
            warnings.Add(new FailureMessage(description) { FailingElements = failingElements.ToList() });

        internal void RequireTransaction()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        static byte[] BlankPng(int width, int height)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width * 3; x++) raw.WriteByte(255);
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteChunk(Stream png, string type, byte[] data)
        {
            var buffer = new byte[4];
            WriteBigEndian(buffer, 0, (uint)data.Length);
            png.Write(buffer);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes);
            png.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeBytes.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBigEndian(buffer, 0, ~crc);
            png.Write(buffer);
        }

        static void WriteBigEndian(byte[] target, int offset, uint value)
        {
            target[offset] = (byte)(value >> 24);
            target[offset + 1] = (byte)(value >> 16);
            target[offset + 2] = (byte)(value >> 8);
            target[offset + 3] = (byte)value;
        }
    }

    public class FailureMessage
    {
        readonly string description;
        public FailureMessage(string description) { this.description = description; }
        public string GetDescriptionText() => description;
        internal List<ElementId> FailingElements { get; set; } = new List<ElementId>();
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        bool started;

        /// <summary>
        /// The name is ignored here; Revit shows it in the undo list.
        /// </summary>
        public Transaction(Document document, string name) { this.document = document; }

        public TransactionStatus Start()
        {
            // Only a second start of this same transaction is refused. Another transaction may
            // still start while one is open, unlike Revit, which refuses a new transaction while
            // one is running in the document.
            if (started) throw new InvalidOperationException("The transaction has already been started.");
            started = true;
            document.openTransactions++;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        /// <summary>
        /// Rolling back here only closes the transaction, and changes made inside it stay in the
        /// model, unlike Revit, which undoes them.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        TransactionStatus End(TransactionStatus status)
        {
            if (!started) throw new InvalidOperationException("The transaction has not been started.");
            started = false;
            document.openTransactions--;
            return status;
        }

        public void Dispose()
        {
            if (started) RollBack();
        }
    }

    public enum TransactionStatus { Started, RolledBack, Committed }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
