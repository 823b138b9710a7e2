// Stand-in for part of Revit's RevitAPI.dll: PDF export of views and sheets. The stand-in has no
// renderer: each page it writes is a placeholder of the sheet's paper size that names the view,
// so tests can check which files were made. See the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ColorDepthType { Color }

    public class PDFExportOptions
    {
        /// <summary>True: one file (FileName) for all the views; false: a file per view.</summary>
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideReferencePlane { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
    }

    public partial class Document
    {
        /// <summary>
        /// Writes the views to PDF in an existing folder. A file per view is named as Revit's
        /// default rule names it: "Project - Sheet - A101 - Name.pdf".
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                throw new ArgumentException("The folder does not exist.", nameof(folder));
            if (viewIds == null || viewIds.Count == 0) throw new ArgumentException("No views to export.", nameof(viewIds));
            List<View> views = viewIds.Select(id => GetElement(id) as View
                ?? throw new ArgumentException("viewIds holds an id that is not a view.", nameof(viewIds))).ToList();
            if (views.Any(v => v.IsTemplate)) throw new ArgumentException("A view template cannot be exported.", nameof(viewIds));

            if (options.Combine)
            {
                string name = string.IsNullOrWhiteSpace(options.FileName) ? Title : options.FileName;
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
                File.WriteAllBytes(Path.Combine(folder, SafeFileName(name)), PlaceholderPdf(views));
            }
            else
            {
                foreach (View view in views)
                {
                    string name = view is ViewSheet sheet
                        ? Title + " - Sheet - " + sheet.SheetNumber + " - " + sheet.Name
                        : Title + " - " + view.ViewType + " - " + view.Name;
                    File.WriteAllBytes(Path.Combine(folder, SafeFileName(name + ".pdf")), PlaceholderPdf(new[] { view }));
                }
            }
            return true;
        }

        static string SafeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        }

        // A valid PDF with a page per view, each the paper size and naming the view.
        static byte[] PlaceholderPdf(IEnumerable<View> views)
        {
            var objects = new List<string> { null, null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var pageNumbers = new List<int>();
            foreach (View view in views)
            {
                BoundingBoxUV outline = view.Outline;
                double width = Math.Max(1, (outline.Max.U - outline.Min.U) * 72 * 12);
                double height = Math.Max(1, (outline.Max.V - outline.Min.V) * 72 * 12);
                string label = view is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : view.Name;
                string text = "BT /F1 24 Tf 72 " + F(height - 96) + " Td (" + PdfText(label) + ") Tj 0 -32 Td /F1 12 Tf "
                    + "(Placeholder page: the Revit API stand-in has no renderer.) Tj ET";
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(text) + " >>\nstream\n" + text + "\nendstream");
                int content = objects.Count;
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(width) + " " + F(height) + "] "
                    + "/Resources << /Font << /F1 3 0 R >> >> /Contents " + content + " 0 R >>");
                pageNumbers.Add(objects.Count);
            }
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pageNumbers.Select(n => n + " 0 R")) + "] /Count " + pageNumbers.Count + " >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        // Keeps printable ASCII and escapes what a PDF string literal needs escaped.
        static string PdfText(string text) =>
            new string((text ?? "").Select(c => c >= 32 && c < 127 ? c : '?').ToArray())
                .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
