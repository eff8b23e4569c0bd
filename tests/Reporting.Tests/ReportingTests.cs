/*
 * Tests of the reporting layer. Each test builds a report model, either from a template, from
 * ReportBuilder, or through BookletRouter from a copied run folder. It renders the model to a
 * .docx in a fresh temp folder, reopens the file read-only with the Open XML SDK and checks its
 * paragraph text and table cell texts. BodyText and TableRows flatten the document for these
 * checks. DriftResult supplies a two-story drift result whose Story3 row fails or passes by a
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.Booklet;
using ETABS.Reporting.ReportTemplates;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Reporting.Tests
{
    public class ReportingTests
    {
        /// <summary>
        /// Gives each test its own new folder under the system temp path, named by a Guid in "N"
        /// format (32 hex digits, no dashes), so no two tests share output files.
        /// </summary>
        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "rpt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Descendants walks the whole tree, so paragraphs inside table cells are joined in too;
        /// the tests only use Contains on the result.
        /// </summary>
        static string BodyText(string docx)
        {
            using (var doc = WordprocessingDocument.Open(docx, false))
                return string.Join("\n", doc.MainDocumentPart.Document.Body.Descendants<W.Paragraph>().Select(p => p.InnerText));
        }

        /// <summary>Rows of every table, as cell texts.</summary>
        static List<string[]> TableRows(string docx)
        {
            // ToList runs the query before the using block disposes the document; a lazy Select
            // would read a closed package.
            using (var doc = WordprocessingDocument.Open(docx, false))
                return doc.MainDocumentPart.Document.Body.Descendants<W.TableRow>()
                    .Select(r => r.Elements<W.TableCell>().Select(c => c.InnerText).ToArray()).ToList();
        }

        /// <summary>
        /// Story3 gets ratio 0.0312 with HasProblem when problem is true, else 0.0181; Story2 is
        /// always 0.0215 with no flag. Only the static report is filled.
        /// </summary>
        static DriftAnalysisResult DriftResult(bool problem)
        {
            var rep = new DriftReport();
            rep.StoryDrifts.Add(new StoryDriftData { StoryName = "Story3", LoadCase = "EX", Direction = "X", MaxDrift = 99.84, DriftRatio = problem ? 0.0312 : 0.0181, HasProblem = problem });
            rep.StoryDrifts.Add(new StoryDriftData { StoryName = "Story2", LoadCase = "EX", Direction = "X", MaxDrift = 68.8, DriftRatio = 0.0215 });
            // This single entry is what the first test's key indicator counts as "1".
            if (problem) rep.ProblematicStories.Add("Story3");
            return new DriftAnalysisResult { StaticReport = rep };
        }

        [Fact]
        public void GenerateAll_WritesDocxHoldingTheControlResult_WithoutWordForPdf()
        {
            var report = DriftReportTemplate.Build(DriftResult(true),
                new DriftAnalysisParameters { FloorCount = 3, AnalysisType = 2, BaseStoryName = "Base" }, "Tower A", "Tower.EDB");
            var dir = TempDir();
            var logs = new List<string>();

            // The log receives the progress lines, and a test below expects one of them to name
            // the Word path.
            var paths = new ReportRouter().GenerateAll(report, dir, "drift", log: logs.Add);

            Assert.Null(paths.WordError);
            Assert.True(paths.HasWord);
            // The Word file is the output folder plus the base name "drift" with a .docx
            // extension.
            Assert.Equal(Path.Combine(dir, "drift.docx"), paths.WordPath);
            var text = BodyText(paths.WordPath);
            Assert.Contains("Tower A", text);
            Assert.Contains("Tower.EDB", text);
            Assert.Contains("نامطلوب", text);           // Danger renders as a failing banner
            var rows = TableRows(paths.WordPath);
            // Contains on a string[] matches whole cells, so "OK" in the next check cannot match a
            // "NOT OK" cell.
            Assert.Contains(rows, r => r.Contains("Story3") && r.Contains("0.0312") && r.Contains("NOT OK"));
            Assert.Contains(rows, r => r.Contains("Story2") && r.Contains("0.0215") && r.Contains("OK"));
            // Key indicator: one problematic story in the static analysis.
            Assert.Contains(rows, r => r.Length == 2 && r[0] == "طبقات مشکل‌دار (استاتیکی)" && r[1] == "1");
            // No Word here: the PDF step reports its error and never throws.
            Assert.False(paths.HasPdf);
            Assert.False(string.IsNullOrEmpty(paths.PdfError));
            Assert.Contains(logs, l => l.Contains(paths.WordPath));
            // Section properties must be the body's last child; content appended after them would
            // break this check.
            using (var doc = WordprocessingDocument.Open(paths.WordPath, false))
                Assert.IsType<W.SectionProperties>(doc.MainDocumentPart.Document.Body.LastChild);
        }

        [Fact]
        public void StatusAliases_RenderAsTheirBaseStatus()
        {
            // With no problem and default parameters the summary resolves to Pass.
            var ok = DriftReportTemplate.Build(DriftResult(false), new DriftAnalysisParameters());
            Assert.Equal(ReportStatus.Pass, ok.Summary.FinalStatus);
            var text = BodyText(new ReportRouter().GenerateWordOnly(ok, TempDir(), "ok"));
            Assert.Contains("وضعیت: مطلوب", text);
            Assert.DoesNotContain("نامطلوب", text);

            // A not-applicable summary shows the grey banner with its headline, not a failure.
            var na = ReportBuilder.Create("کنترل", "X").SummaryHeadline("not needed here", ReportStatus.Fail).SummaryNotApplicable().Build();
            // SummaryNotApplicable is called after a Fail headline, and the rendered banner must
            // follow it while keeping the headline text.
            text = BodyText(new ReportRouter().GenerateWordOnly(na, TempDir(), "na"));
            Assert.Contains("موضوعیت ندارد", text);
            Assert.Contains("not needed here", text);
            Assert.DoesNotContain("نامطلوب", text);
        }

        [Fact]
        public void GenerateAll_EmbedAttachments_CopiesThemBesideTheReport()
        {
            var src = TempDir();
            var file = Path.Combine(src, "drifts.csv");
            File.WriteAllText(file, "Story3,0.0312");
            // The attachment's display name and description later appear together as "drifts.csv —
            // all stories".
            var report = ReportBuilder.Create("کنترل", "X").AddAttachment("drifts.csv", file, "all stories").Build();
            var dir = TempDir();

            // With false as the fourth argument no PDF is attempted: both PdfPath and PdfError
            // stay null, unlike the first test, where the failed attempt sets PdfError.
            var paths = new ReportRouter().GenerateAll(report, dir, "r", false, embedAttachments: true);

            // The attachment is copied into the output folder under its display name.
            Assert.Equal("Story3,0.0312", File.ReadAllText(Path.Combine(dir, "drifts.csv")));
            Assert.Contains("drifts.csv — all stories", BodyText(paths.WordPath));
            Assert.Null(paths.PdfPath);
            Assert.Null(paths.PdfError);
        }

        [Fact]
        public void BookletRouter_WritesBookletAndChartsFromPackResults()
        {
            var run = Path.Combine(TempDir(), "Tower-run");
            // The fixture is copied so that the Booklet folder and its charts are written into a
            // throwaway copy, not into the test data.
            CopyDir(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Tower-run"), run);
            var logs = new List<string>();

            var o = BookletRouter.Generate(new[] { run }, null, "Eng. R", false, logs.Add);

            Assert.True(File.Exists(o.WordPath));
            Assert.Equal(Path.Combine(run, "Booklet"), Path.GetDirectoryName(o.WordPath));
            // The file name carries the project "Tower A" with its space as an underscore.
            Assert.StartsWith("Calculation-Booklet_Tower_A_", Path.GetFileName(o.WordPath));
            Assert.Null(o.PdfPath);
            var charts = Directory.GetFiles(Path.Combine(run, "Booklet", "charts"), "*.png");
            Assert.Equal(2, charts.Length);            // design spectrum + drift profile

            var text = BodyText(o.WordPath);
            Assert.Contains("Tower A", text);
            Assert.Contains("Eng. R", text);
            Assert.Contains("1 story exceeds the drift limit", text);
            Assert.Contains("Enlarge Story3 columns.", text);
            Assert.Contains("1.2 Dead + EX", text);    // combo formula from the model
            var rows = TableRows(o.WordPath);
            // SequenceEqual requires the exact cell count and order, unlike the Contains checks.
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "Story3", "0.0312", "0.0180" }));
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "X", "0.842", "0.913" }));
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "Story1", "3.6", "0" }));
            Assert.Contains(rows, r => r.Length == 2 && r[0] == "Importance factor I" && r[1] == "1.2");
            // Summary table: the failed drift step and the passed period step.
            Assert.Contains(rows, r => r.Length == 5 && r[1] == "Story drift" && r[3] == "نیاز به اصلاح");
            Assert.Contains(rows, r => r.Length == 5 && r[1] == "Period check" && r[3] == "قبول");
            // The two image parts match the two chart PNGs counted above.
            using (var doc = WordprocessingDocument.Open(o.WordPath, false))
                Assert.Equal(2, doc.MainDocumentPart.ImageParts.Count());
        }

        [Fact]
        public void GeneratedReport_PassesTheOpenXmlSchemaValidator()
        {
            // Banner, key-value, data and note tables, formula, header and footer all keep their
            // children in schema order.
            var report = DriftReportTemplate.Build(DriftResult(true),
                new DriftAnalysisParameters { FloorCount = 3, AnalysisType = 2, BaseStoryName = "Base" }, "Tower A", "Tower.EDB");
            // Each validation error is projected to its XPath and description, so a failure names
            // the offending element.
            var path = new ReportRouter().GenerateWordOnly(report, TempDir(), "valid");
            using (var doc = WordprocessingDocument.Open(path, false))
                Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc)
                    .Select(e => e.Path.XPath + " " + e.Description));
        }

        [Fact]
        public void BoundaryZoneReport_HeadsTheLeftAndRightEdgeColumns()
        {
            // The collection initializer adds to the Results list the response already holds
            // rather than assigning a new one.
            var report = BoundaryZoneReportTemplate.Build(new BoundaryZoneResponse
            {
                Success = true, TotalPiers = 1, LengthUnit = "mm",
                Results = { new BoundaryZoneResult { Story = "Story1", PierLabel = "P1", MaxBoundaryZoneLeft = 450, MaxBoundaryZoneRight = 300 } }
            });
            var rows = TableRows(new ReportRouter().GenerateWordOnly(report, TempDir(), "bz"));
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "ردیف", "طبقه", "Pier Label", "ناحیه مرزی چپ (mm)", "ناحیه مرزی راست (mm)" }));
            // Zone lengths print with one decimal (450 → "450.0") and rows are numbered from 1.
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "1", "Story1", "P1", "450.0", "300.0" }));
        }

        [Fact]
        public void Wall25Report_FailedCheck_DoesNotConcludeTheDualSystemIsSatisfactory()
        {
            // A failed check with only a message must yield the execution-error text and never the
            // satisfactory conclusion.
            var report = Wall25ReportTemplate.Build(new Wall25CheckResponse { Success = false, Message = "خطا در تحلیل یا طراحی مدل ۲۵٪" }, new Wall25Settings());
            var text = BodyText(new ReportRouter().GenerateWordOnly(report, TempDir(), "w25"));
            Assert.Contains("خطا در اجرای کنترل ۲۵٪ قاب", text);
            Assert.DoesNotContain("مطلوب است", text);
        }

        /// <summary>
        /// Maps each path by replacing the source prefix with the target. Folders are created
        /// before files so that every File.Copy has its target directory.
        /// </summary>
        static void CopyDir(string from, string to)
        {
            foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(from, to));
            // Creates the root even when the source has no subfolders.
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(f, f.Replace(from, to));
        }
    }
}
