// Stand-in for PdfProcessor.exe, another program of the product that is not in this repository.
// It takes the same four arguments as the real one (the PDF, the proxy URL, "-", the model id) and
// writes pdf_import.json and pdf_import.cs beside itself, in the exchange folder, where the pane
// picks them up. It reads no plan, so it finds no walls and says so, with low confidence.
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace PdfProcessor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: PdfProcessor <pdf> <proxy url> - <model id>");
                return 2;
            }
            string pdf = args[0];
            if (!File.Exists(pdf))
            {
                Console.Error.WriteLine("PDF not found: " + pdf);
                return 1;
            }
            string folder = AppContext.BaseDirectory;
            var result = new JsonObject
            {
                ["createdUtc"] = DateTime.UtcNow.ToString("o"),
                ["pdf"] = Path.GetFileName(pdf),
                ["walls"] = 0,
                ["doors"] = 0,
                ["windows"] = 0,
                ["openings"] = 0,
                ["confidence"] = "low",
                ["confidenceKind"] = "reader",
                ["confidenceReason"] = "This copy of PdfProcessor is a stand-in that does not read plans, so it found nothing to build."
            };
            File.WriteAllText(Path.Combine(folder, "pdf_import.cs"),
                "__result__ = new { success = false, message = \"Nothing was built: the PDF was not read.\", count = 0, details = new List<string>() };\n",
                Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "pdf_import.json"), result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            Console.WriteLine("Wrote pdf_import.json for " + Path.GetFileName(pdf) + ": no walls found (stand-in).");
            return 0;
        }
    }
}
