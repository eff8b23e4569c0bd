/*
 * Report is a fluent builder for a designed report: each call appends to or sets the report and
 * returns it, so calls chain. Body content is one ordered Blocks list, with sections opened and
 * closed by separate marker blocks. Result tables are converted to ReportTable, whose cells carry
 * a text and an optional pass, fail or warning status. Indicator values and plain table cells use
 * ResultTable.CellText, so numbers format the same as in result tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>
    /// گزارشِ طراحی‌شدهٔ یک کنترل (زنجیره‌ای). میزبان آن را به شکلِ PluginReportSpec در result.json می‌نویسد
    /// و برنامهٔ رومیزی از آن گزارشِ Word می‌سازد.
    /// </summary>
    public class Report
    {
        public Report()
        {
            SummaryParagraphs = new List<string>();
            Indicators = new List<ReportIndicator>();
            Blocks = new List<ReportBlock>();
        }

        public string Headline { get; private set; }
        public string Status { get; private set; }
        public string Subtitle { get; private set; }
        public List<string> SummaryParagraphs { get; private set; }
        public List<ReportIndicator> Indicators { get; private set; }
        public List<ReportBlock> Blocks { get; private set; }

        public Report SetSubtitle(string text) { Subtitle = text; return this; }

        /// <param name="status">pass، fail یا warning</param>
        public Report SetHeadline(string text, string status) { Headline = text; Status = status; return this; }

        public Report SummaryParagraph(string text) { SummaryParagraphs.Add(text); return this; }

        /// <summary>
        /// The value is stored as text through CellText, so 0.12345 shows as 0.123.
        /// </summary>
        public Report Indicator(string label, object value, string status = null)
        {
            Indicators.Add(new ReportIndicator { Key = label, Value = ResultTable.CellText(value), Status = status });
            return this;
        }

        public Report Section(string title, int level = 1, bool collapsed = false)
        {
            // Section and EndSection only append markers; nothing here pairs them, so each Section
            // needs its own EndSection in the right order.
            return Add(new ReportBlock { Kind = "section", Title = title, Level = level });
        }

        public Report EndSection() { return Add(new ReportBlock { Kind = "endsection" }); }

        public Report Paragraph(string text, bool bold = false) { return Add(new ReportBlock { Kind = "paragraph", Text = text, Bold = bold }); }

        public Report Reference(string text) { return Add(new ReportBlock { Kind = "reference", Text = text }); }

        public Report Formula(string text, string caption = null) { return Add(new ReportBlock { Kind = "formula", Text = text, Description = caption }); }

        /// <param name="kind">info، success، warning یا danger</param>
        public Report Note(string text, string kind = "info", string title = null)
        {
            return Add(new ReportBlock { Kind = "note", Text = text, NoteType = kind, Title = title });
        }

        /// <summary>
        /// A null table adds no block and still returns the report, so the chain goes on.
        /// </summary>
        public Report Table(ReportTable table) { return table == null ? this : Add(new ReportBlock { Kind = "table", Table = table }); }

        /// <summary>
        /// Cells become ReportCells without status; a null ResultTable gives null from From and so
        /// adds nothing.
        /// </summary>
        public Report Table(ResultTable table) { return Table(ReportTable.From(table)); }

        Report Add(ReportBlock block) { Blocks.Add(block); return this; }
    }

    public class ReportIndicator
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
    }

    public class ReportBlock
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public int Level { get; set; }
        public string Text { get; set; }
        public bool Bold { get; set; }
        public string NoteType { get; set; }
        public string Description { get; set; }
        public ReportTable Table { get; set; }
    }

    /// <summary>جدولِ گزارش: هر خانه متن و وضعیت (pass/fail/warning) دارد.</summary>
    public class ReportTable
    {
        public ReportTable(string title, params string[] columns)
        {
            Title = title;
            // Null columns give an empty column list rather than a null one.
            Columns = new List<string>(columns ?? new string[0]);
            Rows = new List<List<ReportCell>>();
            Widths = new List<int>();
        }

        public string Title { get; private set; }
        public List<string> Columns { get; private set; }
        public List<List<ReportCell>> Rows { get; private set; }
        public List<int> Widths { get; private set; }
        public string Above { get; private set; }
        public string Below { get; private set; }

        public ReportTable AddRow(params object[] cells)
        {
            var row = new List<ReportCell>();
            if (cells != null)
                foreach (object c in cells)
                    row.Add(c as ReportCell ?? new ReportCell(ResultTable.CellText(c), null));
            Rows.Add(row);
            return this;
        }

        public ReportTable DescribeAbove(string text) { Above = text; return this; }
        public ReportTable DescribeBelow(string text) { Below = text; return this; }

        public ReportTable SetWidths(params int[] widths)
        {
            // Replaces any earlier widths; null leaves the list empty.
            Widths.Clear();
            if (widths != null) Widths.AddRange(widths);
            return this;
        }

        public static ReportTable From(ResultTable table)
        {
            if (table == null) return null;
            var t = new ReportTable(table.Title, table.Columns.ToArray());
            foreach (var row in table.Rows) t.AddRow(row.ToArray());
            return t;
        }
    }

    /// <summary>خانهٔ جدولِ گزارش با وضعیت.</summary>
    public class ReportCell
    {
        public ReportCell(string text, string status)
        {
            // Null text becomes empty, so Text is never null.
            Text = text ?? "";
            Status = status;
        }

        public string Text { get; private set; }
        public string Status { get; private set; }
        public bool Bold { get; set; }

        public static ReportCell Pass(string text) { return new ReportCell(text, "pass"); }
        public static ReportCell Fail(string text) { return new ReportCell(text, "fail"); }
        public static ReportCell Warn(string text) { return new ReportCell(text, "warning"); }
        /// <summary>
        /// A pass or fail cell chosen by the test, for example ReportCell.If(ratio &lt;= 1,
        /// "0.87").
        /// </summary>
        public static ReportCell If(bool ok, string text) { return ok ? Pass(text) : Fail(text); }

        public override string ToString() { return Text; }
    }
}
