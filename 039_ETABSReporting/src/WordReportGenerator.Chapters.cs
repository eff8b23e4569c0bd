/*
 * Renders a booklet into the Word body one chapter at a time. AddChapter resets the per-chapter
 * table and figure counters and the caption prefix, writes a level-1 heading that starts on a new
 * page, then for each section writes a heading, the code reference, the source, an optional status
 * banner and the section contents. BuildStatusBanner turns a section state into a label, and
 * BuildBanner draws it as a one-cell coloured table. The font properties and _tablePrefix are
 * instance state shared with the rest of the partial class.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ETABS.Reporting.Booklet;

namespace ETABS.Reporting
{
    /// <summary>
    /// Generates a professional Persian Word report using .NET 4.8 and DocumentFormat.OpenXml.
    /// Uses the Persian fonts "B Nazanin" or "Tahoma" and defines RTL settings to follow Persian writing rules.
    /// </summary>
    public partial class WordReportGenerator
    {
        /// <summary>بوکلت — رندر یک فصل: آغاز فصل روی برگ تازه، سپس برای هر بخش
        /// مرجعِ آیین‌نامه، منبع، بنر وضعیت و محتوای آن.
        /// «اجرا نشده» یک وضعیت جداگانه است نه صفر و نه قبول.</summary>
        private void AddChapter(Body body, ETABS.Reporting.Booklet.BookletChapter chapter)
        {
            // جدول و شکل هر فصل، شماره خودش را می‌گیرند («جدول 3-2»).
            _tableNumber = 0; _figureNumber = 0;
            // For chapter 3 the prefix becomes "3-", so the counters restart and numbering within
            // the chapter begins again from that prefix.
            _tablePrefix = chapter.Number + "-";
            // The page-break insert below works on the body's last paragraph and places
            // PageBreakBefore after its KeepNext, so it relies on this heading paragraph being
            // last and carrying paragraph properties.
            AddHeading(body, ToPersianDigits("فصل " + chapter.Number + " — ") + chapter.Title, 1);
            // هر فصل روی برگِ تازه آغاز می‌شود.
            body.Elements<Paragraph>().Last().GetFirstChild<ParagraphProperties>()
                .InsertAfter(new PageBreakBefore(), (OpenXmlElement)body.Elements<Paragraph>().Last()
                .GetFirstChild<ParagraphProperties>().GetFirstChild<KeepNext>());
            // A blank or whitespace-only intro adds nothing.
            if (!string.IsNullOrWhiteSpace(chapter.Intro))
                body.AppendChild(BuildPara(chapter.Intro, fontSize: 24));
            foreach (var section in chapter.Sections)
            {
                AddHeading(body, ToPersianDigits(section.Number) + "  " + section.Title, 2);
                // Clauses are written as a "reference" line in the secondary colour; the
                // positional arguments follow BuildPara's order.
                if (!string.IsNullOrWhiteSpace(section.Clauses))
                    body.AppendChild(BuildPara("مرجع: " + section.Clauses, 22, false, true,
                        COLOR_SECONDARY));
                if (!string.IsNullOrWhiteSpace(section.Source))
                    body.AppendChild(BuildPara(section.Source, fontSize: 18, color: "808080"));
                // Info sections get no banner at all; every other state produces one.
                if (section.State != SectionState.Info)
                {
                    // NotRun and NotApplicable fall to Fail in the Status mapping but set NotRun,
                    // so BuildStatusBanner ignores that Fail. For example, NotApplicable gives a
                    // grey banner labelled "not relevant" that also shows the Headline. The
                    // Headline appears only in these two states, because BuildBanner prints text
                    // only when the status is null.
                    body.AppendChild(BuildStatusBanner(new StatusContent
                    {
                        Status = section.State == SectionState.Pass    ? ReportStatus.Pass
                               : section.State == SectionState.Warning ? ReportStatus.Warning
                               : ReportStatus.Fail,
                        NotRun = section.State == SectionState.NotRun
                              || section.State == SectionState.NotApplicable,
                        Label = section.State == SectionState.NotApplicable ? "موضوعیت ندارد" : null,
                        Text  = section.Headline
                    }));
                    // The empty paragraph keeps the banner table from sitting directly against the
                    // next table or block.
                    body.AppendChild(new Paragraph());
                }
                foreach (var c in section.Contents)
                {
                    // Subheadings become level-3 headings here instead of going through
                    // RenderContent.
                    if (c is ETABS.Reporting.Booklet.SubHeadingContent sh) { AddHeading(body, sh.Text, 3); continue; }
                    RenderContent(body, c);
                }
            }
        }

        /// <summary>یک ردیف رنگی «قبول» / «نیاز به اصلاح» / «اجرا نشده».</summary>
        private Table BuildStatusBanner(StatusContent st)
        {
            string label;
            // A custom label without NotRun keeps the status colours, and the text is dropped.
            if (st.NotRun || !string.IsNullOrWhiteSpace(st.Label))
            {
                if (st.NotRun)
                    return BuildBanner(string.IsNullOrWhiteSpace(st.Label)
                        ? "اجرا نشده" : st.Label, st.Text, null);
                return BuildBanner(st.Label, st.Text, st.Status);
            }
            switch (st.Status)
            {
                case ReportStatus.Pass:
                    label = "قبول";
                    break;
                case ReportStatus.Warning:
                    label = "انجام شد — نکته‌ای برای وارسی";
                    break;
                default:
                    label = "نیاز به اصلاح";
                    break;
            }
            return BuildBanner(label, st.Text, st.Status);

        }

        /// <summary>
        /// A null status selects the not-run colours; any other status also keeps them, because
        /// only Pass, Warning and Fail have their own colours.
        /// </summary>
        private Table BuildBanner(string label, string text, ReportStatus? status)
        {
            string fill2 = COLOR_NOTRUN_BG, fg2 = COLOR_NOTRUN_FG;
            if (status == ReportStatus.Pass) { fill2 = COLOR_PASS_BG;  fg2 = COLOR_PASS_FG; }
            else if (status == ReportStatus.Warning) { fill2 = COLOR_WARN_BG; fg2 = COLOR_WARN_FG; }
            else if (status == ReportStatus.Fail) { fill2 = COLOR_FAIL_BG;  fg2 = COLOR_FAIL_FG; }
            var table = new Table();
            // Widths are in twentieths of a point, so 9000 is 6.25 inches. The right border is
            // size 24 (3 pt) against 4 (0.5 pt) on the other sides, which gives a thick accent
            // stripe on the right edge where the RTL table starts.
            table.AppendChild(new TableProperties(
                new BiDiVisual(),
                new TableWidth { Width = "9000", Type = TableWidthUnitValues.Dxa },
                new TableJustification { Val = TableRowAlignmentValues.Right },
                new TableBorders(
                    new TopBorder    { Val = BorderValues.Single, Size = 4, Color = fg2 },
                    new LeftBorder   { Val = BorderValues.Single, Size = 4, Color = fg2 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4, Color = fg2 },
                    new RightBorder  { Val = BorderValues.Single, Size = 24, Color = fg2 })));
            table.AppendChild(new TableGrid(new GridColumn { Width = "9000" }));
            var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();
            cell.AppendChild(new TableCellProperties(
                new TableCellWidth { Width = "9000", Type = TableWidthUnitValues.Dxa },
                new Shading { Val = ShadingPatternValues.Clear, Fill = fill2 },
                new TableCellMargin(
                    new TopMargin    { Width = "100", Type = TableWidthUnitValues.Dxa },
                    new LeftMargin   { Width = "200", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                    new RightMargin  { Width = "200", Type = TableWidthUnitValues.Dxa })));
            cell.AppendChild(BuildPara(label, fontSize: 24, bold: true, color: fg2));
            // بنر وضعیت فقط در حالت «اجرا نشده» متن می‌گیرد.
            if (!string.IsNullOrWhiteSpace(text) && status == null)
                cell.AppendChild(BuildPara(text, fontSize: 22, bold: false, color: fg2));
            table.AppendChild(new TableRow(cell));
            return table;
        }
        /// <summary>کوتاه‌کننده متن تک‌خطی.</summary>
        private static string Shorten(string s, int max)
        {
            // Null or empty input gives an empty string, not null.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            // With max 10, a 15-character string keeps its first 9 characters plus the ellipsis,
            // 10 in total. A max of 0 on non-empty input makes Substring throw.
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }

        /// <summary>
        /// These are the default font names, and callers may replace them before generating.
        /// </summary>
        public string PrimaryFont { get; set; } = "B Nazanin";
        public string FallbackFont { get; set; } = "Tahoma";
        public string EnglishFont { get; set; } = "Times New Roman";
        /// <summary>
        /// Holds the current chapter's table-caption prefix, for example "3-". It starts empty
        /// until AddChapter sets it.
        /// </summary>
        private string _tablePrefix = "";
    }
}
