/*
 * Data model of a composed booklet: cover details and numbered chapters, each chapter holding
 * sections with their own clause references, state, summary flag and ordered list of report
 * content.
 */
using System;
using System.Collections.Generic;

namespace ETABS.Reporting.Booklet
{
    public class CalcBooklet
    {
        public string ProjectName { get; set; }
        public string ModelFile { get; set; }
        public string Engineer { get; set; }
        /// <summary>
        /// Defaults to the moment the booklet object is created.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now;
        public List<KeyValueItem> CoverInfo { get; set; } = new List<KeyValueItem>();
        public List<BookletChapter> Chapters { get; set; } = new List<BookletChapter>();
    }

    public class BookletChapter
    {
        public int Number { get; set; }
        public string Title { get; set; }
        public string Intro { get; set; }
        public List<BookletSection> Sections { get; set; } = new List<BookletSection>();
    }

    /// <summary>
    /// A content item that carries only heading text, so it can sit in a section's Contents among
    /// other items.
    /// </summary>
    public class SubHeadingContent : ReportContent
    {
        public string Text { get; set; }
    }

    public class BookletSection
    {
        public string Number { get; set; }
        public string Title { get; set; }
        public string Clauses { get; set; }
        public string Headline { get; set; }
        public string Source { get; set; }
        public bool InSummary { get; set; }
        /// <summary>
        /// Sections start in the Info state unless the composer sets another one.
        /// </summary>
        public SectionState State { get; set; } = SectionState.Info;
        public List<ReportContent> Contents { get; set; } = new List<ReportContent>();
    }
}
