/*
 * Declares the status and style enums used by reporting.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using System.IO.Compression;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ETABS.Reporting
{
    /// <summary>
    /// Alias members share the number of the member they name, so Error == Fail and NeedsReview ==
    /// Warning.
    /// </summary>
    public enum ReportStatus { Pass, Warning, Fail, Success = Pass, PartialSuccess = Warning, NeedsReview = Warning, Error = Fail, Danger = Fail }
    public enum NoteType { Info, Success, Warning, Danger }
    public enum CellStatus { None, Pass, Fail, Warning, Value = None, Good = Pass, OK = Pass, Success = Pass, Critical = Fail, Modified = Warning }
    public enum TableCaptionPosition { Top, Bottom }
    public enum ParagraphStyle { Normal, Quote, Reference }
}
