/*
 * Builds a booklet from start to finish: it loads a BookletProject from the folders, picks an
 * output folder, composes the booklet with charts in a "charts" subfolder, writes a Word file, and
 * can also export a PDF. It returns the paths and the composed booklet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ETABS.Reporting.Booklet
{
    public static class BookletRouter
    {
        public const string FolderName = "Booklet";

        public class Output
        {
            public string WordPath, PdfPath, PdfError;
            public CalcBooklet Booklet;
        }

        public static Output Generate(IEnumerable<string> folders, string outputFolder = null,
                                      string engineer = null, bool pdf = true, Action<string> log = null)
        {
            var p = BookletProject.Load(folders);
            // Throws when none of the given folders exists.
            if (p.Folders.Count == 0)
                throw new InvalidOperationException("هیچ پوشهٔ خروجی‌ای پیدا نشد.");
            if (!string.IsNullOrWhiteSpace(engineer)) p.Engineer = engineer;

            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                // در کنار جدیدترین گزارش
                var latest = p.Folders[0];
                foreach (var f in p.Folders)
                    if (Directory.GetLastWriteTime(f) > Directory.GetLastWriteTime(latest)) latest = f;
                // The default target is a Booklet subfolder of the folder with the newest write
                // time.
                outputFolder = Path.Combine(latest, FolderName);
            }
            Directory.CreateDirectory(outputFolder);

            var booklet = new BookletComposer(p, Path.Combine(outputFolder, "charts")).Compose();
            // Example: project "Tower A" gives Calculation-Booklet_Tower_A_ followed by the local
            // time stamp.
            var baseName = "Calculation-Booklet_" + Safe(p.ProjectName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            var o = new Output { Booklet = booklet };

            o.WordPath = new WordReportGenerator().GenerateBooklet(booklet, outputFolder, baseName);
            if (log != null) log("Word: " + o.WordPath);

            if (pdf)
            {
                // A PDF failure does not throw: a null PdfPath signals it, and PdfError carries
                // the reason.
                o.PdfPath = new PdfReportGenerator().TryUpdateAndExportBooklet(o.WordPath, out o.PdfError);
                if (log != null) log(o.PdfPath != null ? "PDF: " + o.PdfPath : "PDF ساخته نشد: " + o.PdfError);
            }
            return o;
        }

        /// <summary>
        /// Turns invalid file name characters and spaces into underscores, drops non-ASCII
        /// characters and trims _-. from the ends; an all-Persian name therefore becomes "Project".
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Project";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            var sb = new StringBuilder();
            foreach (var c in s.Replace(' ', '_'))
                if (c < 128) sb.Append(c);
            var latin = sb.ToString().Trim('_', '-', '.');
            return latin.Length > 0 ? latin : "Project";
        }
    }
}
