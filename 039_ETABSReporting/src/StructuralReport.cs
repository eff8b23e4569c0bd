/*
 * Holds the data a structural check report is made of: header fields, a summary, a flat list of
 * sections and a list of attachments. Section content is a list of ReportContent subclasses, so
 * paragraphs, notes, formulas, images and tables can be mixed in order. ReportBuilder fills these
 * objects, and the collections start non-null so items can be added without checks.
 */
using System;
using System.Collections.Generic;

namespace ETABS.Reporting
{
    /// <summary>
    /// گزارش ساختاری
    /// </summary>
    public class StructuralReport
    {
        public string ControlName { get; set; }
        public string ControlNameEnglish { get; set; }
        public string Subtitle { get; set; }
        public string ProjectName { get; set; }
        public string EtabsFileName { get; set; }
        public string EngineerName { get; set; }
        /// <summary>
        /// Taken in local time when the object is constructed, which with ReportBuilder happens at
        /// Create, not at Build.
        /// </summary>
        public DateTime ReportDate { get; set; } = DateTime.Now;
        public SummarySection Summary { get; set; } = new SummarySection();
        public List<ReportSection> Sections { get; set; } = new List<ReportSection>();
        public List<ReportAttachment> Attachments { get; set; } = new List<ReportAttachment>();
    }

    /// <summary>
    /// FinalStatus and NotApplicable are independent; nothing here reconciles a status with the
    /// not-applicable flag.
    /// </summary>
    public class SummarySection
    {
        public ReportStatus FinalStatus { get; set; }
        public bool NotApplicable { get; set; }
        public string Headline { get; set; }
        public List<string> Paragraphs { get; set; } = new List<string>();
        public List<KeyValueItem> KeyIndicators { get; set; } = new List<KeyValueItem>();
    }

    public class ReportSection
    {
        public string Title { get; set; }
        public int Level { get; set; } = 1;
        public List<ReportContent> Contents { get; set; } = new List<ReportContent>();
    }

    /// <summary>
    /// Has no members, so a consumer tells content kinds apart by their concrete type.
    /// </summary>
    public abstract class ReportContent { }

    public class ParagraphContent : ReportContent
    {
        public string Text { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public ParagraphStyle Style { get; set; }
    }

    public class NoteContent : ReportContent
    {
        public string Text { get; set; }
        public NoteType Type { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// Rows hold one list of cells per row and are not required to match Headers in length;
    /// ColumnWidths may be null and holds ratios as given.
    /// </summary>
    public class TableContent : ReportContent
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string DescriptionBefore { get; set; }
        public TableCaptionPosition CaptionPosition { get; set; }
        public List<string> Headers { get; set; } = new List<string>();
        public List<List<TableCell>> Rows { get; set; } = new List<List<TableCell>>();
        public int[] ColumnWidths { get; set; }
    }

    /// <summary>
    /// Pass and Fail set a status with fixed default texts, while Warn needs its text passed in.
    /// ToString turns a null Text into an empty string.
    /// </summary>
    public class RptCell
    {
        public string Text { get; set; }
        public CellStatus Status { get; set; }
        public bool Bold { get; set; }

        public RptCell() { }

        public RptCell(string text)
        {
            Text = text;
        }

        public RptCell(string text, CellStatus status)
        {
            Text = text;
            Status = status;
        }

        public static RptCell Pass(string text = "OK") => new RptCell(text, CellStatus.Pass);
        public static RptCell Fail(string text = "NOT OK") => new RptCell(text, CellStatus.Fail);
        public static RptCell Warn(string text) => new RptCell(text, CellStatus.Warning);

        public override string ToString() => Text ?? "";
    }

    /// <summary>
    /// Adds no members; it is the cell type that tables store, and TableBuilder copies a plain
    /// RptCell into one.
    /// </summary>
    public class TableCell : RptCell
    {
        public TableCell() { }
        public TableCell(string text) : base(text) { }
        public TableCell(string text, CellStatus status) : base(text, status) { }
    }

    public class FormulaContent : ReportContent
    {
        public string Formula { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The default width of 400 matches the default of ReportBuilder.Image.
    /// </summary>
    public class ImageContent : ReportContent
    {
        public string ImagePath { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; } = 400;
    }

    /// <summary>
    /// ReportBuilder creates neither this nor StatusContent; summary indicators go into
    /// SummarySection.KeyIndicators instead.
    /// </summary>
    public class KeyValueContent : ReportContent
    {
        public List<KeyValueItem> Items { get; set; } = new List<KeyValueItem>();
    }

    public class StatusContent : ReportContent
    {
        public ReportStatus Status { get; set; }
        public string Label { get; set; }
        public string Text { get; set; }
        public bool NotRun { get; set; }
    }

    /// <summary>
    /// The two-argument constructor leaves Status at its enum default.
    /// </summary>
    public class KeyValueItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public CellStatus Status { get; set; }

        public KeyValueItem() { }
        public KeyValueItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public KeyValueItem(string key, string value, CellStatus status)
        {
            Key = key;
            Value = value;
            Status = status;
        }
    }

    public class ReportAttachment
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string Description { get; set; }
    }
}
