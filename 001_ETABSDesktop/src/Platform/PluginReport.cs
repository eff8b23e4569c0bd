/*
 * Turns a control run's result, and the optional report spec it carries, into a structural report,
 * and gathers a successful run's deliverables into a "Final" folder. Generate and
 * PrepareCleanOutputFolder both call BuildReport, which drives one ReportBuilder through header,
 * summary, body, attachments and signature in a fixed order. Both then pass the built report to
 * ReportRouter.GenerateAll. Small helpers map the status words found in specs, table cells and
 * result values to pass, fail, warning or plain value. Both public methods derive the output
 * folder name the same way: from the manifest Id when set, otherwise from the Key, then passed
 * through SafeName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Services;
using ETABS.Reporting;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// Builds the structural report of a control run from its PluginRunResult / PluginReportSpec,
    /// with signature, attachments and tables.
    /// </summary>
    public static class PluginReport
    {
        /// <summary>
        /// Recomputed on every read, so it always points at the current user's local application
        /// data. Generate writes reports under it, and PrepareCleanOutputFolder falls back to it
        /// when a run has no usable output folder.
        /// </summary>
        public static string ReportsRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Core.Services.AppBrand.DataFolderName,
                    "Reports");
            }
        }

        /// <summary>
        /// Generates the structural report into the reports folder and returns its paths.
        /// </summary>
        public static ETABS.Reporting.ReportPaths Generate(
            ControlManifest manifest,
            PluginRunResult result,
            string modelPath,
            Action<string> log)
        {
            // Only manifest and result are required. A blank modelPath just leaves the header's
            // project and file to the spec.
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (result == null) throw new ArgumentNullException("result");

            var report = BuildReport(manifest, result, modelPath);

            // A blank Id falls back to the Key. SafeName then replaces invalid file-name
            // characters, and a still-blank name becomes "control".
            var folder = SafeName(string.IsNullOrWhiteSpace(manifest.Id)
                ? manifest.Key
                : Core.Services.AppBrand.RunFolderName(manifest.Id));
            var root = Path.Combine(ReportsRoot, folder);
            Directory.CreateDirectory(root);

            // The second-resolution timestamp keeps repeated reports of one control apart in the
            // same folder. Two runs within the same second would share a base name.
            var stamped = folder + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return new ReportRouter().GenerateAll(report, root, stamped, embedAttachments: true, log: log);
        }

        /// <summary>
        /// Collects the model, the FDB file, the drawings and the report of a successful run into
        /// a "Final" folder and returns its path.
        /// </summary>
        public static string PrepareCleanOutputFolder(
            ControlManifest manifest,
            PluginRunResult result,
            string modelPath,
            Action<string> log,
            out string pdfPath)
        {
            pdfPath = null;
            // A failed or missing result gets no Final folder and pdfPath stays null. The run's
            // own folder is returned, or null when there is no result at all.
            if (manifest == null || result == null || !result.Ok) return result == null ? null : result.OutputFolder;

            var folder = SafeName(string.IsNullOrWhiteSpace(manifest.Id)
                ? manifest.Key
                : Core.Services.AppBrand.RunFolderName(manifest.Id));
            var source = result.OutputFolder;
            // The fallback folder is written back into result.OutputFolder, so the caller's result
            // object is changed and later users of it see the new folder.
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            {
                source = Path.Combine(ReportsRoot, folder, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(source);
                result.OutputFolder = source;
            }

            // Final sits inside the run folder itself, which is why the FDB search below has to
            // exclude it.
            var cleanDir = Path.Combine(source, "Final");
            Directory.CreateDirectory(cleanDir);

            // Each collection step has its own catch, so a failure in one still lets the others
            // and the report run. Errors here are swallowed without logging.
            try
            {
                string model = null;
                // The result's own model path is used only when it exists and is an .edb.
                // Otherwise the newest top-level .edb is taken, skipping names that contain
                // "WorkingCopy" in any case.
                if (!string.IsNullOrWhiteSpace(result.ModelPath) && File.Exists(result.ModelPath) &&
                    result.ModelPath.EndsWith(".edb", StringComparison.OrdinalIgnoreCase))
                    model = result.ModelPath;
                else
                    model = Directory.GetFiles(source, "*.edb", SearchOption.TopDirectoryOnly)
                        .Where(f => Path.GetFileName(f).IndexOf("WorkingCopy", StringComparison.OrdinalIgnoreCase) < 0)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(model) && File.Exists(model))
                    CopyClean(model, Path.Combine(cleanDir, Path.GetFileName(model)));
            }
            catch { }

            // The newest FDB file of the run goes into the clean set as well.
            try
            {
                var candidates = new List<string>();
                // A top-level "x-FND.FDB" is matched by both searches. That is harmless because
                // only the single newest candidate is kept.
                candidates.AddRange(Directory.GetFiles(source, "*-FND.FDB", SearchOption.AllDirectories));
                candidates.AddRange(Directory.GetFiles(source, "*.FDB", SearchOption.TopDirectoryOnly));
                // Excluding Final stops a copy left by an earlier call from being picked as the
                // newest file.
                var fdb = candidates
                    .Where(f => !f.StartsWith(cleanDir, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(fdb) && File.Exists(fdb))
                    CopyClean(fdb, Path.Combine(cleanDir, Path.GetFileName(fdb)));
            }
            catch { }

            // Drawings are part of the clean set too (نقشه‌ها جزو هسته‌ی تمیز هستند).
            try
            {
                // Drawings are taken from the run folder's top level and from its Drawings
                // subfolder. A name found in both ends up as the Drawings copy, because it is
                // copied last with overwrite.
                var drawingDirs = new List<string> { source };
                var drawings = Path.Combine(source, "Drawings");
                if (Directory.Exists(drawings)) drawingDirs.Add(drawings);
                foreach (var d in drawingDirs)
                    foreach (var dwg in Directory.GetFiles(d, "*.dwg", SearchOption.TopDirectoryOnly))
                        CopyClean(dwg, Path.Combine(cleanDir, Path.GetFileName(dwg)));
            }
            catch { }

            // Structural report goes into the clean set; the PDF is what gets exported.
            try
            {
                // The report is built again here rather than reused from Generate. It is written
                // straight into Final under the name folder + "-Report".
                var report = BuildReport(manifest, result, modelPath);
                var finalName = folder + "-Report";
                var paths = new ReportRouter().GenerateAll(report, cleanDir, finalName, embedAttachments: true, log: log);
                // When a PDF exists, it becomes the returned path and the Word file is deleted.
                // When only Word was produced, pdfPath carries the Word path despite its name.
                if (paths != null && paths.HasPdf)
                {
                    pdfPath = paths.PdfPath;
                    // Keep a single report: PDF only. The intermediate Word file is removed.
                    try { if (paths.HasWord && File.Exists(paths.WordPath)) File.Delete(paths.WordPath); } catch { }
                }
                else if (paths != null && paths.HasWord)
                {
                    pdfPath = paths.WordPath;
                }
            }
            catch (Exception ex)
            {
                // A report failure is only logged. The Final folder is still returned with
                // whatever files were copied.
                if (log != null) log("⚠ خطا در ساخت خودکار گزارش PDF: " + ex.Message);
            }

            return cleanDir;
        }

        private static void CopyClean(string src, string dst)
        {
            // Skips copying a file onto itself, which File.Copy would reject. The full paths are
            // compared ignoring case.
            if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// The spec may be null. In that case the header and summary fall back to manifest and
        /// result fields, and the body comes from the plain result tables.
        /// </summary>
        static StructuralReport BuildReport(ControlManifest manifest, PluginRunResult result, string modelPath)
        {
            var spec = result.Report;

            // The manifest Title is used, falling back to Key when Title is null.
            var builder = ReportBuilder.Create(manifest.Title ?? manifest.Key, manifest.Key);
            WriteHeader(builder, manifest, spec, modelPath);
            WriteSummary(builder, result, spec);

            if (spec != null && spec.HasBlocks) WriteBlocks(builder, spec.Blocks);
            else WriteDefaultBody(builder, result);

            WriteAttachments(builder, spec);
            WriteSignature(builder, manifest);

            return builder.Build();
        }

        // ── Header ───────────────────────────────────────────────────────────

        static void WriteHeader(ReportBuilder builder, ControlManifest manifest, PluginReportSpec spec, string modelPath)
        {
            // The spec's subtitle wins. Otherwise the manifest subtitle and author are used, and
            // SetSubtitle receives null if all of these are blank.
            builder.SetSubtitle(Pick(spec == null ? null : spec.Subtitle, BuildSubtitle(manifest)));

            var project = spec == null ? null : spec.Project;
            var file = spec == null ? null : spec.EtabsFile;
            // The model path only fills gaps the spec leaves. For example, "D:\Jobs\Tower.edb"
            // gives project "Tower" and file "Tower.edb".
            if (!string.IsNullOrWhiteSpace(modelPath))
            {
                project = Pick(project, Path.GetFileNameWithoutExtension(modelPath));
                file = Pick(file, Path.GetFileName(modelPath));
            }

            if (!string.IsNullOrWhiteSpace(project)) builder.SetProject(project);
            if (!string.IsNullOrWhiteSpace(file)) builder.SetEtabsFile(file);
            if (spec != null && !string.IsNullOrWhiteSpace(spec.Engineer)) builder.SetEngineer(spec.Engineer);
        }

        // ── Summary ──────────────────────────────────────────────────────────

        static void WriteSummary(ReportBuilder builder, PluginRunResult result, PluginReportSpec spec)
        {
            // The headline is taken from the first non-blank of: the spec headline, the result
            // summary, or the localized default.
            var verdict = Pick(spec == null ? null : spec.Headline, result.Summary, Services.Lang.T(""));
            builder.SummaryHeadline(AppBrand.Unbrand(verdict), StatusOfReport(spec, result));
            // The not-applicable marker is added on top of the headline and status. It does not
            // replace them.
            if (PluginRunResult.IsNotApplicable(result)) builder.SummaryNotApplicable();

            // A non-empty list of spec paragraphs replaces result.Messages entirely. Blank lines
            // are skipped in either case.
            var paragraphs = spec != null && spec.SummaryParagraphs != null && spec.SummaryParagraphs.Count > 0
                ? spec.SummaryParagraphs
                : result.Messages;
            if (paragraphs != null)
                foreach (var line in paragraphs)
                    if (!string.IsNullOrWhiteSpace(line)) builder.SummaryParagraph(AppBrand.Unbrand(line));

            // Spec indicators replace the default status indicator, and the early return also
            // skips the table-count indicator below.
            if (spec != null && spec.Indicators != null && spec.Indicators.Count > 0)
            {
                foreach (var ind in spec.Indicators)
                    if (ind != null && !string.IsNullOrWhiteSpace(ind.Key))
                        builder.AddIndicator(ind.Key, ind.Value ?? "", CellStatusOf(ind.Status));
                return;
            }
            else if (!result.Passed && DeclaresWarning(result))
            {
                // A declared Warning is shown as a warning, not a fail.
                builder.AddIndicator(Services.Lang.T("browser.state"), "هشدار", CellStatus.Warning);
            }
            else
            {
                // Reached when the spec gives no indicators and no Warning is declared. A passed
                // run shows Pass and anything else shows Fail.
                builder.AddIndicator(Services.Lang.T("browser.state"),
                    result.Passed ? Services.Lang.T("") : Services.Lang.T("r5212b0929"),
                    result.Passed ? CellStatus.Pass : CellStatus.Fail);
            }

            // Only added on the default path. Every entry in Tables is counted, including null
            // ones.
            if (result.Tables != null && result.Tables.Count > 0)
                builder.AddIndicator(Services.Lang.T("r5feb73036"), result.Tables.Count, CellStatus.Value);
        }

        static void WriteBlocks(ReportBuilder builder, List<PluginBlock> blocks)
        {
            foreach (var b in blocks)
            {
                if (b == null) continue;
                // Kind is matched after trimming and lower-casing, so "Table " and "TABLE" both
                // work. Unknown kinds and null blocks are ignored without notice.
                switch ((b.Kind ?? "").Trim().ToLowerInvariant())
                {
                    case "section":
                        // Levels below 1 are raised to 1. For example, a level of 0 or -2 both
                        // become a level-1 section.
                        builder.Section(string.IsNullOrWhiteSpace(b.Title) ? Services.Lang.T("") : b.Title, b.Level < 1 ? 1 : b.Level);
                        break;
                    case "endsection":
                        builder.EndSection();
                        break;
                    case "paragraph":
                        if (!string.IsNullOrWhiteSpace(b.Text)) builder.Paragraph(b.Text, b.Bold);
                        break;
                    case "quote":
                        if (!string.IsNullOrWhiteSpace(b.Text)) builder.Quote(b.Text);
                        break;
                    case "reference":
                        if (!string.IsNullOrWhiteSpace(b.Text)) builder.Reference(b.Text);
                        break;
                    case "note":
                        // The note type string goes through NoteTypeOf, so an unknown or missing
                        // type becomes Info.
                        if (!string.IsNullOrWhiteSpace(b.Text)) builder.Note(b.Text, NoteTypeOf(b.NoteType), b.Title);
                        break;
                    case "formula":
                        if (!string.IsNullOrWhiteSpace(b.Text)) builder.Formula(b.Text, b.Description);
                        break;
                    case "image":
                        // Images whose file is missing are dropped. Widths under 20 become 400: a
                        // width of 0 gives 400, while 250 stays 250.
                        if (!string.IsNullOrWhiteSpace(b.Path) && File.Exists(b.Path))
                            builder.Image(b.Path, b.Title, b.Width < 20 ? 400 : b.Width);
                        break;
                    case "table":
                        if (b.Table != null) builder.Table(BuildTable(b.Table));
                        break;
                }
            }
        }

        /// <summary>
        /// Controls without a designed report still get a body from their plain tables.
        /// </summary>
        static void WriteDefaultBody(ReportBuilder builder, PluginRunResult result)
        {
            if (result.Tables == null) return;
            foreach (var plain in result.Tables)
            {
                // Tables with no columns are skipped. Each remaining table gets its own level-1
                // section, opened and closed around it.
                if (plain == null || plain.Columns == null || plain.Columns.Count == 0) continue;
                var caption = string.IsNullOrWhiteSpace(plain.Title) ? Services.Lang.T("browser.results") : plain.Title;
                builder.Section(caption, 1);
                builder.Table(BuildPlainTable(plain, caption));
                builder.EndSection();
            }
        }

        // ── Attachments ──────────────────────────────────────────────────────

        static void WriteAttachments(ReportBuilder builder, PluginReportSpec spec)
        {
            if (spec == null || spec.Attachments == null) return;
            foreach (var a in spec.Attachments)
            {
                // Attachments whose file no longer exists are skipped. A blank display name falls
                // back to the file's own name.
                if (a == null || string.IsNullOrWhiteSpace(a.FilePath) || !File.Exists(a.FilePath)) continue;
                var name = string.IsNullOrWhiteSpace(a.FileName) ? Path.GetFileName(a.FilePath) : a.FileName;
                builder.AddAttachment(name, a.FilePath, a.Description);
            }
        }

        // ── Signature ────────────────────────────────────────────────────────

        static void WriteSignature(ReportBuilder builder, ControlManifest manifest)
        {
            // The signature always closes the report as a level-2 section. Author and version
            // lines appear only when set.
            builder.Section(Services.Lang.T(""), 2);
            builder.Paragraph(Services.Lang.T(""), false);

            if (!string.IsNullOrWhiteSpace(manifest.Author))
                builder.Paragraph(Services.Lang.T("run.author") + manifest.Author, false);
            if (!string.IsNullOrWhiteSpace(manifest.Version))
                builder.Paragraph(Services.Lang.T("r54be89654") + manifest.Version, false);
            // Controls that are not built in get an extra warning note in the signature.
            if (!manifest.IsBuiltIn)
                builder.Note(Services.Lang.T("r59ce43021"), NoteType.Warning, Services.Lang.T("r5e5510990"));

            builder.EndSection();
        }

        // ── Conversion helpers ───────────────────────────────────────────────

        static TableContent BuildTable(PluginRptTable source)
        {
            // The caption goes to the bottom only for "bottom" (trimmed, any case). Any other
            // value or null puts it at the top.
            var table = new TableContent
            {
                Caption = string.IsNullOrWhiteSpace(source.Title) ? Services.Lang.T("browser.results") : source.Title,
                DescriptionBefore = source.Above,
                Description = source.Below,
                CaptionPosition = IsBottom(source.CaptionPosition) ? TableCaptionPosition.Bottom : TableCaptionPosition.Top,
            };

            if (source.Columns != null) table.Headers.AddRange(source.Columns);
            // Widths are passed only when some are given, leaving the builder's default sizing
            // otherwise.
            if (source.Widths != null && source.Widths.Count > 0) table.ColumnWidths = source.Widths.ToArray();

            if (source.Rows != null)
            {
                foreach (var row in source.Rows)
                {
                    var cells = new List<TableCell>();
                    if (row != null)
                        foreach (var cell in row)
                        {
                            // A null cell becomes an empty cell so later cells keep their column
                            // positions. A null row is added as an empty row.
                            if (cell == null) { cells.Add(new TableCell("")); continue; }
                            var text = cell.Text ?? "";
                            // An explicit cell status wins. Otherwise the status is inferred from
                            // the cell text.
                            var status = string.IsNullOrWhiteSpace(cell.Status)
                                ? StatusOfText(text)
                                : CellStatusOf(cell.Status);
                            cells.Add(new TableCell(text, status) { Bold = cell.Bold });
                        }
                    table.Rows.Add(cells);
                }
            }

            return table;
        }

        static TableContent BuildPlainTable(PluginTable source, string caption)
        {
            var table = new TableContent { Caption = caption };
            // Columns is known to be non-empty here, because WriteDefaultBody skips tables without
            // columns.
            table.Headers.AddRange(source.Columns);

            if (source.Rows != null)
                foreach (var row in source.Rows)
                {
                    var cells = new List<TableCell>();
                    // Each row is fitted to the column count. For example, with 3 columns, the row
                    // ["A","OK"] becomes "A", "OK", "" with "OK" marked Pass, and any extra cells
                    // are dropped.
                    for (int i = 0; i < source.Columns.Count; i++)
                    {
                        var text = row != null && i < row.Count ? row[i] ?? "" : "";
                        cells.Add(new TableCell(text, StatusOfText(text)));
                    }
                    table.Rows.Add(cells);
                }

            return table;
        }

        static CellStatus StatusOfText(string text)
        {
            // The match is exact after trimming and case-sensitive. "OK" is Pass, but "ok" stays a
            // plain Value, unlike CellStatusOf, which lower-cases first.
            var t = (text ?? "").Trim();
            if (t == "قبول" || t == "OK" || t == "Pass") return CellStatus.Pass;
            if (t == "رد" || t == "مردود" || t == "NOT OK" || t == "Fail") return CellStatus.Fail;
            if (t == "هشدار" || t == "مشروط" || t == "Warning") return CellStatus.Warning;
            return CellStatus.Value;
        }

        static CellStatus CellStatusOf(string status)
        {
            // Status names are compared in lower case. "danger" maps to Fail, and anything
            // unknown, including null, becomes Value.
            switch ((status ?? "").Trim().ToLowerInvariant())
            {
                case "pass": case "ok": case "قبول": return CellStatus.Pass;
                case "fail": case "danger": case "مردود": case "رد": return CellStatus.Fail;
                case "warning": case "warn": case "هشدار": case "مشروط": return CellStatus.Warning;
                default: return CellStatus.Value;
            }
        }

        static NoteType NoteTypeOf(string type)
        {
            // A null or unknown note type becomes Info.
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "success": return NoteType.Success;
                case "warning": return NoteType.Warning;
                case "danger": return NoteType.Danger;
                default: return NoteType.Info;
            }
        }

        static ReportStatus StatusOfReport(PluginReportSpec spec, PluginRunResult result)
        {
            var status = spec == null ? null : spec.Status;
            // An explicit spec status wins. Unlike CellStatusOf, "ok" and "danger" are not
            // recognised here, so they fall through to the result's own outcome.
            switch ((status ?? "").Trim().ToLowerInvariant())
            {
                case "pass": case "قبول": return ReportStatus.Pass;
                case "warning": case "warn": case "مشروط": case "هشدار": return ReportStatus.Warning;
                case "fail": case "مردود": case "رد": return ReportStatus.Fail;
                default:
                    // A failed run whose values declare a Warning is reported as Warning.
                    // Otherwise Passed alone decides between Pass and Fail.
                    if (!result.Passed && DeclaresWarning(result)) return ReportStatus.Warning;
                    return result.Passed ? ReportStatus.Pass : ReportStatus.Fail;
            }
        }

        static bool DeclaresWarning(PluginRunResult result)
        {
            object status;
            // The Status value is converted to text and compared to "warning" ignoring case. It is
            // not trimmed, so " warning" does not match.
            return result != null && result.Values != null
                && result.Values.TryGetValue("Status", out status)
                && string.Equals(Convert.ToString(status), "warning", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsBottom(string position)
        {
            // Trims the value and compares it to "bottom" ignoring case.
            return string.Equals((position ?? "").Trim(), "bottom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first candidate that is not null or whitespace, or null when every candidate
        /// is blank.
        /// </summary>
        static string Pick(params string[] candidates)
        {
            foreach (var c in candidates)
                if (!string.IsNullOrWhiteSpace(c)) return c;
            return null;
        }

        static string BuildSubtitle(ControlManifest manifest)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(manifest.Subtitle)) parts.Add(manifest.Subtitle);
            if (!string.IsNullOrWhiteSpace(manifest.Author)) parts.Add(Services.Lang.T("run.author") + manifest.Author);
            // For example, a subtitle "Drift check" with author "X" gives "Drift check", a
            // long-dash separator, then the author line. The result is null when both are blank.
            return parts.Count > 0 ? string.Join("  —  ", parts.ToArray()) : null;
        }

        static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "control";
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes '_'. For example, "A/B:1" becomes "A_B_1"
            // on Windows.
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
