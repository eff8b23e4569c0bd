/*
 * Builds a StructuralReport through chained calls and hands it out from Build. ReportBuilder holds
 * one report, created in Create, and a cursor, _currentSection, that decides where content calls
 * such as Paragraph, Formula, Note, Image and Table land. Section moves the cursor to a new
 * section and EndSection clears it. Summary and attachment calls write straight to the report and
 * ignore the cursor. TableBuilder collects headers and rows, turns mixed cell values into
 * TableCell objects, and its result is added through Table.
 */
using System;
using System.Collections.Generic;

namespace ETABS.Reporting
{
    /// <summary>
    /// سازنده گزارش با الگوی Fluent
    /// </summary>
    public class ReportBuilder
    {
        /// <summary>
        /// The single report every call changes; Build returns this same instance, so calls made on
        /// the builder afterwards still change the returned report.
        /// </summary>
        private readonly StructuralReport _report;
        /// <summary>
        /// Target of content calls; it is null at the start and after EndSection, and then
        /// EnsureSection creates a fallback section on the next content call.
        /// </summary>
        private ReportSection _currentSection;

        /// <summary>
        /// Private, so instances come only from Create; the report's own initialisers start its
        /// summary, section and attachment lists empty.
        /// </summary>
        private ReportBuilder(string controlName, string controlNameEnglish)
        {
            _report = new StructuralReport
            {
                ControlName = controlName,
                ControlNameEnglish = controlNameEnglish
            };
        }

        public static ReportBuilder Create(string controlName, string controlNameEnglish)
        {
            return new ReportBuilder(controlName, controlNameEnglish);
        }

        public ReportBuilder SetSubtitle(string subtitle)
        {
            _report.Subtitle = subtitle;
            return this;
        }

        public ReportBuilder SetProject(string projectName)
        {
            _report.ProjectName = projectName;
            return this;
        }

        public ReportBuilder SetEtabsFile(string fileName)
        {
            _report.EtabsFileName = fileName;
            return this;
        }

        public ReportBuilder SetEngineer(string name)
        {
            _report.EngineerName = name;
            return this;
        }

        /// <summary>
        /// Sets headline and status together; it does not clear the separate NotApplicable flag.
        /// </summary>
        public ReportBuilder SummaryHeadline(string headline, ReportStatus status)
        {
            _report.Summary.Headline = headline;
            _report.Summary.FinalStatus = status;
            return this;
        }

        public ReportBuilder SummaryNotApplicable()
        {
            _report.Summary.NotApplicable = true;
            return this;
        }

        /// <summary>
        /// Null, empty or whitespace-only text is dropped without notice, unlike section
        /// paragraphs, which are added as given.
        /// </summary>
        public ReportBuilder SummaryParagraph(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _report.Summary.Paragraphs.Add(text);
            }
            return this;
        }

        public ReportBuilder AddIndicator(string key, string value, CellStatus status = CellStatus.None)
        {
            _report.Summary.KeyIndicators.Add(new KeyValueItem(key, value, status));
            return this;
        }

        public ReportBuilder AddIndicator(string key, int value, CellStatus status = CellStatus.None)
        {
            return AddIndicator(key, value.ToString(), status);
        }

        /// <summary>
        /// Fixed-point with the given digits in the current culture: 0.12345 with the default 3
        /// gives "0.123", or "0,123" under a comma-decimal culture.
        /// </summary>
        public ReportBuilder AddIndicator(string key, double value, int decimals = 3, CellStatus status = CellStatus.None)
        {
            return AddIndicator(key, value.ToString($"F{decimals}"), status);
        }

        /// <summary>
        /// Sections form a flat list, and level is only stored as a number, so one section is never
        /// placed inside another. Each call appends a new section even when the title repeats.
        /// </summary>
        public ReportBuilder Section(string title, int level = 1)
        {
            _currentSection = new ReportSection
            {
                Title = title,
                Level = level
            };
            _report.Sections.Add(_currentSection);
            return this;
        }

        /// <summary>
        /// The next content call after this starts a new section with the default title; it does
        /// not go back to the previous section.
        /// </summary>
        public ReportBuilder EndSection()
        {
            _currentSection = null;
            return this;
        }

        public ReportBuilder Paragraph(string text, bool bold = false)
        {
            EnsureSection();
            _currentSection.Contents.Add(new ParagraphContent { Text = text, Bold = bold });
            return this;
        }

        public ReportBuilder Quote(string text)
        {
            EnsureSection();
            _currentSection.Contents.Add(new ParagraphContent { Text = text, Style = ParagraphStyle.Quote });
            return this;
        }

        public ReportBuilder Reference(string text)
        {
            EnsureSection();
            _currentSection.Contents.Add(new ParagraphContent { Text = text, Style = ParagraphStyle.Reference });
            return this;
        }

        public ReportBuilder Formula(string formula, string description = null)
        {
            EnsureSection();
            _currentSection.Contents.Add(new FormulaContent { Formula = formula, Description = description });
            return this;
        }

        public ReportBuilder Note(string text, NoteType type = NoteType.Info, string title = null)
        {
            EnsureSection();
            _currentSection.Contents.Add(new NoteContent { Text = text, Type = type, Title = title });
            return this;
        }

        /// <summary>
        /// Gives the same result as the other Note overload, with the type passed first.
        /// </summary>
        public ReportBuilder Note(NoteType type, string text, string title = null)
        {
            EnsureSection();
            _currentSection.Contents.Add(new NoteContent { Text = text, Type = type, Title = title });
            return this;
        }

        public ReportBuilder Image(string imagePath, string caption = null, int width = 400)
        {
            EnsureSection();
            _currentSection.Contents.Add(new ImageContent { ImagePath = imagePath, Caption = caption, Width = width });
            return this;
        }

        public ReportBuilder Table(TableContent table)
        {
            EnsureSection();
            _currentSection.Contents.Add(table);
            return this;
        }

        /// <summary>
        /// The caption is set before configure runs, so configure may overwrite it. The table is
        /// built as soon as configure returns and is added to the current section.
        /// </summary>
        public ReportBuilder Table(string caption, Action<TableBuilder> configure)
        {
            var tb = new TableBuilder { Caption = caption };
            configure(tb);
            return Table(tb.Build());
        }

        public ReportBuilder AddAttachment(string fileName, string filePath, string description = null)
        {
            _report.Attachments.Add(new ReportAttachment
            {
                FileName = fileName,
                FilePath = filePath,
                Description = description
            });
            return this;
        }

        public StructuralReport Build()
        {
            return _report;
        }

        /// <summary>
        /// Gives content a home when no section is open: it appends a level-1 section with a fixed
        /// default title and makes it current, so later calls share it until Section or EndSection.
        /// Content added after each EndSection therefore gets its own new default section.
        /// </summary>
        private void EnsureSection()
        {
            if (_currentSection == null)
            {
                _currentSection = new ReportSection { Title = "نتایج", Level = 1 };
                _report.Sections.Add(_currentSection);
            }
        }
    }

    /// <summary>
    /// Collects a table's caption, descriptions, headers, rows and column width ratios until Build
    /// wraps them in a TableContent.
    /// </summary>
    public class TableBuilder
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string DescriptionBefore { get; set; }
        public int[] Widths { get; set; }
        public TableCaptionPosition CaptionPos { get; set; }
        public List<string> HeaderList { get; set; } = new List<string>();
        public List<List<TableCell>> RowList { get; set; } = new List<List<TableCell>>();

        public TableBuilder Headers(params string[] headers)
        {
            HeaderList.AddRange(headers);
            return this;
        }

        /// <summary>
        /// Each argument becomes one cell. Null gives an empty cell, and a TableCell is kept as the
        /// same instance. Any other RptCell is copied into a new TableCell with its text, status
        /// and bold flag, and anything else uses ToString. TableCell is tested first because it
        /// derives from RptCell. Example: Row("Story1", 3, RptCell.Pass()) gives "Story1", "3" and
        /// "OK" with Pass status. Row length is not checked against the header count.
        /// </summary>
        public TableBuilder Row(params object[] cells)
        {
            var rowCells = new List<TableCell>();
            foreach (var c in cells)
            {
                if (c == null) rowCells.Add(new TableCell(""));
                else if (c is TableCell tc) rowCells.Add(tc);
                else if (c is RptCell pc) rowCells.Add(new TableCell(pc.Text, pc.Status) { Bold = pc.Bold });
                else rowCells.Add(new TableCell(c.ToString()));
            }
            RowList.Add(rowCells);
            return this;
        }

        public TableBuilder RowWithCells(params TableCell[] cells)
        {
            var rowCells = new List<TableCell>();
            foreach (var c in cells) rowCells.Add(c ?? new TableCell(""));
            RowList.Add(rowCells);
            return this;
        }

        public TableBuilder RowWithCells(IEnumerable<TableCell> cells)
        {
            var rowCells = new List<TableCell>();
            foreach (var c in cells) rowCells.Add(c ?? new TableCell(""));
            RowList.Add(rowCells);
            return this;
        }

        /// <summary>
        /// Stores the array itself, not a copy.
        /// </summary>
        public TableBuilder ColumnWidthRatios(params int[] ratios)
        {
            Widths = ratios;
            return this;
        }

        public TableBuilder DescribeAbove(string description)
        {
            DescriptionBefore = description;
            return this;
        }

        public TableBuilder DescribeBelow(string description)
        {
            Description = description;
            return this;
        }

        /// <summary>
        /// The new table shares HeaderList, RowList and Widths with the builder, so later Headers
        /// or Row calls also change a table already built. CaptionPos has no fluent setter and
        /// keeps its enum default unless assigned directly.
        /// </summary>
        public TableContent Build()
        {
            return new TableContent
            {
                Caption = Caption,
                Description = Description,
                DescriptionBefore = DescriptionBefore,
                Headers = HeaderList,
                Rows = RowList,
                ColumnWidths = Widths,
                CaptionPosition = CaptionPos
            };
        }
    }
}
