/*
 * Data shapes for what a single control run and a whole pack run hand back to the desktop program.
 * PluginRunResult carries the outcome, messages, tables, named values, compile errors and an
 * optional designed report. The report is built from PluginReportSpec with its indicators, blocks,
 * report tables and attachments. Helpers build an error result, test whether a run declared itself
 * not applicable, and flatten compile errors to text. PackRunResult collects each step's outcome
 * and the values passed between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABS.Desktop.Platform
{
    /// <summary>The host's result.json: what one control run produced.</summary>
    public class PluginRunResult
    {
        public bool Ok { get; set; }
        /// <summary>"done" on success; "compile", "run", "cancelled" or "error" otherwise.</summary>
        public string Stage { get; set; }
        public bool Passed { get; set; }
        public string Summary { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
        public List<PluginTable> Tables { get; set; } = new List<PluginTable>();
        /// <summary>
        /// As constructed, the values dictionary ignores case on lookup, so "Status" and "status"
        /// name the same entry.
        /// </summary>
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<CompileError> Errors { get; set; } = new List<CompileError>();
        /// <summary>The model the control worked on (its copy in the output folder).</summary>
        public string ModelPath { get; set; }
        public string OutputFolder { get; set; }
        public PluginReportSpec Report { get; set; }

        /// <summary>
        /// The collection initializer adds the message to the default Messages list, so the summary
        /// and the single message carry the same text.
        /// </summary>
        public static PluginRunResult Error(string message)
        {
            return new PluginRunResult { Ok = false, Stage = "error", Summary = message, Messages = { message } };
        }

        /// <summary>A run whose reading does not apply to this model (Values.Status = notapplicable).</summary>
        public static bool IsNotApplicable(PluginRunResult result)
        {
            object status;
            return result != null && result.Values != null && result.Values.TryGetValue("Status", out status)
                && string.Equals(Convert.ToString(status), "notapplicable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One line per error: file(line,column): code message.</summary>
        public string ErrorsAsText()
        {
            return string.Join(Environment.NewLine, (Errors ?? new List<CompileError>()).Where(e => e != null).Select(e =>
                (string.IsNullOrEmpty(e.File) ? "" : e.File + "(" + e.Line + "," + e.Column + "): ") + e.Code + " " + e.Message));
        }
    }

    public class PluginTable
    {
        public string Title { get; set; }
        public List<string> Columns { get; set; }
        public List<List<string>> Rows { get; set; }
    }

    public class CompileError
    {
        public string File { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The designed report a control gives (Report in result.json).</summary>
    public class PluginReportSpec
    {
        public string Headline { get; set; }
        public string Subtitle { get; set; }
        public string Project { get; set; }
        public string EtabsFile { get; set; }
        public string Engineer { get; set; }
        public string Status { get; set; }
        public List<string> SummaryParagraphs { get; set; }
        public List<PluginIndicator> Indicators { get; set; }
        public List<PluginBlock> Blocks { get; set; }
        public List<PluginAttachment> Attachments { get; set; }

        /// <summary>
        /// This is true only when a block list exists and holds at least one block; a null list and
        /// an empty list both count as having none.
        /// </summary>
        public bool HasBlocks { get { return Blocks != null && Blocks.Count > 0; } }
    }

    public class PluginIndicator
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
    }

    public class PluginBlock
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public int Level { get; set; }
        public string Text { get; set; }
        public bool Bold { get; set; }
        public string NoteType { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public int Width { get; set; }
        public PluginRptTable Table { get; set; }
    }

    public class PluginRptTable
    {
        public string Title { get; set; }
        public List<string> Columns { get; set; }
        public List<List<PluginRptCell>> Rows { get; set; }
        public List<int> Widths { get; set; }
        public string Above { get; set; }
        public string Below { get; set; }
        public string CaptionPosition { get; set; }
    }

    public class PluginRptCell
    {
        public string Text { get; set; }
        public string Status { get; set; }
        public bool Bold { get; set; }
    }

    public class PluginAttachment
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>What a pack run produced: each step's outcome and the values handed from step to step.</summary>
    public class PackRunResult
    {
        public bool Ok { get; set; }
        public bool Stopped { get; set; }
        public string Summary { get; set; }
        public string OutputFolder { get; set; }
        public string FinalModel { get; set; }
        public string RoundsReport { get; set; }
        /// <summary>
        /// Steps has no setter, so callers add outcomes to the one list each result owns.
        /// </summary>
        public List<PackStepOutcome> Steps { get; } = new List<PackStepOutcome>();
        public Dictionary<string, object> Values { get; set; }

        /// <summary>
        /// Stopped and Values are left at their defaults here, so Values is null on an error
        /// result.
        /// </summary>
        public static PackRunResult Error(string message)
        {
            return new PackRunResult { Ok = false, Summary = message };
        }
    }
}
