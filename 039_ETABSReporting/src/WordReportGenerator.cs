/*
 * Builds a Word (.docx) structural-control report from a StructuralReport with the Open XML SDK.
 * Generate creates the file, adds the styles and numbering parts, then appends body content in a
 * fixed order: cover page, summary, detail sections and an optional attachments list, with page
 * breaks between them. Each detail section's content items go through RenderContent, which
 * dispatches on the item's runtime type to a paragraph, table, note, formula, image, key-value or
 * status renderer. The table and figure counters are instance fields that Generate resets, so
 * numbering restarts in each generated document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ETABS.Core.Services;

namespace ETABS.Reporting
{
    public partial class WordReportGenerator
    {
        // ---------- پالت رنگ ----------
        private const string COLOR_PRIMARY = "1F4E79";
        private const string COLOR_SECONDARY = "2E75B6";
        private const string COLOR_ACCENT = "D9E1F2";
        private const string COLOR_PASS_BG = "C6EFCE";
        private const string COLOR_PASS_FG = "006100";
        private const string COLOR_FAIL_BG = "FFC7CE";
        private const string COLOR_FAIL_FG = "9C0006";
        private const string COLOR_WARN_BG = "FFEB9C";
        private const string COLOR_WARN_FG = "9C5700";
        private const string COLOR_INFO_BG = "D9E1F2";
        private const string COLOR_INFO_FG = "1F4E79";
        private const string COLOR_NOTRUN_BG = "EDEDED";
        private const string COLOR_NOTRUN_FG = "595959";

        /// <summary>
        /// Running table counter. RenderTable increments it before building the caption, so the
        /// first table in a document is numbered 1.
        /// </summary>
        private int _tableNumber;
        private int _figureNumber;

        // برند — همسان رابط (AppBrand) تا گزارش با اسم تغییرپذیر ظاهر شود
        private static string Brand { get { return ETABS.Core.Services.AppBrand.ProductName; } }

        /// <summary>تولید فایل گزارش ورد و بازگرداندن مسیر کامل</summary>
        public string Generate(StructuralReport report, string outputFolder, string fileNameWithoutExt = null)
        {
            // Arguments are checked before anything touches the disk, so invalid input never
            // creates a folder or an empty file.
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrWhiteSpace(outputFolder)) throw new ArgumentException("پوشه خروجی مشخص نشده", nameof(outputFolder));

            // CreateDirectory does nothing if the folder already exists, and it also creates any
            // missing parent folders.
            Directory.CreateDirectory(outputFolder);
            // The default name is the sanitized English control name, or "Report" if that is null,
            // plus a local timestamp, giving a name like "Report_yyyyMMdd_HHmmss". A
            // caller-supplied name is used exactly as given, without sanitizing.
            var baseName = fileNameWithoutExt ?? $"{SanitizeFileName(report.ControlNameEnglish ?? "Report")}_{DateTime.Now:yyyyMMdd_HHmmss}";
            var path = Path.Combine(outputFolder, baseName + ".docx");

            // Reset so a reused generator instance does not carry table or figure numbers over
            // from an earlier report.
            _tableNumber = 0;
            _figureNumber = 0;

            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var mainPart = doc.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());
                // Styles and numbering are added before any body content is built.
                AddStylesPart(mainPart);
                AddNumberingPart(mainPart);

                var body = mainPart.Document.Body;

                AddCoverPage(body, report);
                AddPageBreak(body);
                AddSummarySection(body, report);
                AddPageBreak(body);
                AddDetailsSections(body, report);
                if (report.Attachments != null && report.Attachments.Count > 0)
                {
                    AddPageBreak(body);
                    AddAttachmentsSection(body, report);
                }

                // Appended after all content because WordprocessingML requires the body's section
                // properties to be its last child.
                AddSectionProperties(body);
                AddFooter(mainPart, report);
                AddHeader(mainPart, report);

                // Save writes the document XML. Disposing the package at the end of the using
                // block then closes the file.
                mainPart.Document.Save();
            }
            return path;
        }

        // ---------- صفحه جلد ----------
        private void AddCoverPage(Body body, StructuralReport report)
        {
            // Empty paragraphs are used here and below as vertical spacing to place the cover text
            // on the page.
            for (int i = 0; i < 5; i++) body.AppendChild(new Paragraph());

            body.AppendChild(BuildPara($"{Brand} — کنترل‌های سازه‌ای", 32, true, false, COLOR_PRIMARY, JustificationValues.Center));
            body.AppendChild(BuildDividerLine());
            for (int i = 0; i < 2; i++) body.AppendChild(new Paragraph());

            body.AppendChild(BuildPara(report.ControlName ?? "گزارش کنترل سازه", 44, true, false, COLOR_PRIMARY, JustificationValues.Center));

            if (!string.IsNullOrWhiteSpace(report.Subtitle))
                body.AppendChild(BuildPara(report.Subtitle, 24, false, false, COLOR_SECONDARY, JustificationValues.Center));

            for (int i = 0; i < 4; i++) body.AppendChild(new Paragraph());

            // Project, model file and engineer rows are added only when they are non-blank. The
            // date and time rows are always added, so the cover table is never empty.
            var infoRows = new List<KeyValueItem>();
            if (!string.IsNullOrWhiteSpace(report.ProjectName))
                infoRows.Add(new KeyValueItem("نام پروژه", report.ProjectName));
            if (!string.IsNullOrWhiteSpace(report.EtabsFileName))
                // بر حسب نوع مدل (ETABS/SAP) برچسب صحیح داده می‌شود
                infoRows.Add(new KeyValueItem(ModelFileLabel(report.EtabsFileName), report.EtabsFileName));
            if (!string.IsNullOrWhiteSpace(report.EngineerName))
                infoRows.Add(new KeyValueItem("مهندس محاسب", report.EngineerName));
            infoRows.Add(new KeyValueItem("تاریخ گزارش", FormatPersianDate(report.ReportDate)));
            // "HH" gives 24-hour time, so 14:05:09 prints as "14:05:09" rather than 2:05.
            infoRows.Add(new KeyValueItem("ساعت", report.ReportDate.ToString("HH:mm:ss")));
            body.AppendChild(BuildKeyValueTable(infoRows, true, 6000));

            for (int i = 0; i < 6; i++) body.AppendChild(new Paragraph());
            body.AppendChild(BuildPara($"تولیدشده توسط {Brand}", 18, false, true, "808080", JustificationValues.Center));
        }

        // ---------- خلاصه ----------
        private void AddSummarySection(Body body, StructuralReport report)
        {
            AddHeading(body, "خلاصه گزارش", 1);

            // With a null Summary, only the level-1 heading is written.
            if (report.Summary != null)
            {
                // بنر وضعیت — در کنترل‌های غیرلازم موضوعیت ندارد به‌جای رد
                body.AppendChild(report.Summary.NotApplicable
                    ? BuildBanner("وضعیت: موضوعیت ندارد — این کنترل برای این سازه لازم نیست", report.Summary.Headline, null)
                    : BuildStatusBanner(report.Summary.FinalStatus, report.Summary.Headline));

                if (report.Summary.Paragraphs != null)
                {
                    foreach (var p in report.Summary.Paragraphs)
                    {
                        // Blank or whitespace-only paragraphs are skipped rather than emitted as
                        // empty lines.
                        if (!string.IsNullOrWhiteSpace(p))
                            body.AppendChild(BuildPara(p, 24));
                    }
                }

                if (report.Summary.KeyIndicators != null && report.Summary.KeyIndicators.Count > 0)
                {
                    body.AppendChild(new Paragraph());
                    AddHeading(body, "شاخص‌های کلیدی", 2);
                    body.AppendChild(BuildKeyValueTable(report.Summary.KeyIndicators, false, 8000));
                }
            }
        }

        // ---------- جزئیات ----------
        private void AddDetailsSections(Body body, StructuralReport report)
        {
            AddHeading(body, "جزییات گزارش", 1);

            // A null or empty section list produces a grey italic placeholder note instead of an
            // empty chapter.
            if (report.Sections == null || report.Sections.Count == 0)
            {
                body.AppendChild(BuildPara("جزییات اضافی برای این گزارش ثبت نشده است.", 22, false, true, "808080"));
                return;
            }
            foreach (var section in report.Sections)
            {
                // Heading levels are clamped to 2–4 so sections never compete with the level-1
                // chapter headings. For example, Level 0 or 1 gives 2, Level 2 gives 3, and Level
                // 5 gives 4.
                AddHeading(body, section.Title, Math.Min(Math.Max(section.Level + 1, 2), 4));
                if (section.Contents != null)
                {
                    foreach (var content in section.Contents)
                        RenderContent(body, content);
                }
            }
        }

        // ---------- پیوست ----------
        private void AddAttachmentsSection(Body body, StructuralReport report)
        {
            AddHeading(body, "پیوست‌ها", 1);
            body.AppendChild(BuildPara("فایل‌های زیر در پوشه خروجی برای بررسی بیشتر در دسترس هستند:"));
            // Generate calls this only when Attachments is non-null and non-empty.
            foreach (var a in report.Attachments)
            {
                var line = $"• {a.FileName}";
                if (!string.IsNullOrWhiteSpace(a.Description)) line += $" — {a.Description}";
                body.AppendChild(BuildPara(line, 22));
            }
        }

        // ---------- رندر محتوا ----------
        private void RenderContent(Body body, ReportContent content)
        {
            // Each switch tests one content type, and the first match renders the item and
            // returns. A null item, or a type not listed here, renders nothing.
            switch (content as ParagraphContent)
            {
                case ParagraphContent p:
                    RenderParagraph(body, p); return;
            }
            switch (content as TableContent)
            {
                case TableContent t:
                    RenderTable(body, t); return;
            }
            switch (content as NoteContent)
            {
                case NoteContent n:
                    body.AppendChild(BuildNoteBox(n)); return;
            }
            switch (content as FormulaContent)
            {
                case FormulaContent f:
                    RenderFormula(body, f); return;
            }
            switch (content as ImageContent)
            {
                case ImageContent i:
                    RenderImage(body, i); return;
            }
            switch (content as KeyValueContent)
            {
                // A key-value block with no items is skipped entirely, including its trailing
                // spacer paragraph.
                case KeyValueContent kv when kv.Items.Count > 0:
                    body.AppendChild(BuildKeyValueTable(kv.Items, true, 9000));
                    body.AppendChild(new Paragraph());
                    return;
            }
            switch (content as StatusContent)
            {
                case StatusContent s:
                    body.AppendChild(BuildStatusBanner(s));
                    body.AppendChild(new Paragraph());
                    return;
            }
        }

        private void RenderParagraph(Body body, ParagraphContent p)
        {
            string color = null;
            bool italic = p.Italic;
            int indentRight = 0;
            string borderRightColor = null;

            // Styles other than Quote and Reference keep the caller's italic flag and the default
            // colour.
            switch (p.Style)
            {
                case ParagraphStyle.Quote:
                    italic = true;
                    color = COLOR_NOTRUN_FG;
                    // 400 twips of right indent is 20 points.
                    indentRight = 400;
                    borderRightColor = COLOR_SECONDARY;
                    break;
                case ParagraphStyle.Reference:
                    color = COLOR_SECONDARY;
                    italic = true;
                    break;
            }

            var para = BuildPara(p.Text, 24, p.Bold, italic, color);

            if (indentRight > 0)
            {
                // The properties element is created on demand, because BuildPara may return a
                // paragraph without one.
                var pProps = para.GetFirstChild<ParagraphProperties>() ?? para.PrependChild(new ParagraphProperties());
                pProps.Indentation = new Indentation { Right = indentRight.ToString() };
            }
            if (borderRightColor != null)
            {
                // For a Quote, which sets both indent and border, this finds the properties
                // element created by the indent step above.
                var pProps = para.GetFirstChild<ParagraphProperties>();
                if (pProps == null) pProps = para.PrependChild(new ParagraphProperties());
                // Border Size is in eighths of a point, so 12 gives a 1.5 pt line; Space is in
                // points.
                pProps.ParagraphBorders = new ParagraphBorders(
                    new RightBorder { Val = BorderValues.Single, Size = 12, Color = borderRightColor, Space = 8 }
                );
            }

            body.AppendChild(para);
        }

        private void RenderTable(Body body, TableContent t)
        {
            // The counter advances for every table, even one with no caption shown, so caption
            // numbers match the count of tables so far.
            _tableNumber++;
            if (!string.IsNullOrWhiteSpace(t.DescriptionBefore))
                body.AppendChild(KeepWithNext(BuildPara(t.DescriptionBefore, 22)));

            if (t.CaptionPosition == TableCaptionPosition.Top)
                body.AppendChild(KeepWithNext(BuildTableCaption(t.Caption)));

            body.AppendChild(BuildDataTable(t));

            if (t.CaptionPosition == TableCaptionPosition.Bottom)
                body.AppendChild(BuildTableCaption(t.Caption));

            if (!string.IsNullOrWhiteSpace(t.Description))
                body.AppendChild(BuildPara(t.Description, 20, false, true, COLOR_NOTRUN_FG));
            body.AppendChild(new Paragraph());
        }

        private Paragraph BuildTableCaption(string caption)
        {
            // A null caption leaves the label and number with empty text after the colon.
            var text = $"جدول {ToPersianDigits(_tablePrefix + _tableNumber)}: {caption ?? ""}";
            return BuildPara(text, 22, true, false, COLOR_PRIMARY, JustificationValues.Center);
        }

        private void RenderFormula(Body body, FormulaContent f)
        {
            // Formulas are built as one centred, bordered, shaded paragraph with a single bold run
            // in the English font.
            var para = new Paragraph(
                new ParagraphProperties(
                    new ParagraphBorders(
                        new TopBorder { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY },
                        new LeftBorder { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY },
                        new BottomBorder { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY },
                        new RightBorder { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY }
                    ),
                    new Shading { Val = ShadingPatternValues.Clear, Fill = "D9E1F2" },
                    new BiDi { Val = false },
                    new SpacingBetweenLines { Before = "200", After = "200" },
                    new Justification { Val = JustificationValues.Center }
                ),
                new Run(
                    new RunProperties(
                        new RunFonts { Ascii = EnglishFont, HighAnsi = EnglishFont, ComplexScript = EnglishFont },
                        new Bold(),
                        new Color { Val = COLOR_PRIMARY },
                        new FontSize { Val = "26" }
                    ),
                    new Text(f.Formula ?? "") { Space = SpaceProcessingModeValues.Preserve }
                )
            );
            body.AppendChild(para);
            if (!string.IsNullOrWhiteSpace(f.Description))
                body.AppendChild(BuildPara(f.Description, 20, false, true, COLOR_NOTRUN_FG, JustificationValues.Center));
        }
    }
}
