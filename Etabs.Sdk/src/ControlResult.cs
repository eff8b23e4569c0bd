/*
 * ControlResult gathers what a control returns: a pass flag, a summary, messages, result tables,
 * an optional designed report and named Values that later steps read. Ok and Failed also set a
 * Status value, and Passed reads both the flag and that value. ResultTable stores every cell as
 * invariant text when the row is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>نتیجهٔ یک کنترل؛ میزبان آن را در result.json می‌نویسد.</summary>
    public class ControlResult
    {
        public ControlResult()
        {
            Messages = new List<string>();
            Tables = new List<ResultTable>();
            Values = new Dictionary<string, object>();
        }

        /// <summary>
        /// Both factories record Status as well as the flag, so the outcome survives in Values.
        /// </summary>
        public static ControlResult Ok(string summary) { var r = new ControlResult { Passed = true, Summary = summary }; r.Set("Status", "pass"); return r; }
        public static ControlResult Failed(string summary) { var r = new ControlResult { Passed = false, Summary = summary }; r.Set("Status", "fail"); return r; }

        bool _passed;
        /// <summary>نتیجه‌ای که Status آن "fail" است قبول نیست.</summary>
        public bool Passed
        {
            // A Status of "fail" in any case overrides the flag: after Failed, setting Passed =
            // true still reads false. A result made with new has no Status and follows the flag
            // alone.
            get { object s; return _passed && !(Values.TryGetValue("Status", out s) && string.Equals(Convert.ToString(s, CultureInfo.InvariantCulture), "fail", StringComparison.OrdinalIgnoreCase)); }
            set { _passed = value; }
        }
        public string Summary { get; set; }
        public List<string> Messages { get; private set; }
        public List<ResultTable> Tables { get; private set; }
        /// <summary>مقادیری که گام‌های بعدیِ بسته می‌خوانند.</summary>
        public Dictionary<string, object> Values { get; private set; }
        public Report Report { get; set; }

        public void AddMessage(string message) { Messages.Add(message); }
        public void AddTable(ResultTable table) { Tables.Add(table); }
        /// <summary>
        /// Overwrites any value already stored under the key.
        /// </summary>
        public void Set(string key, object value) { Values[key] = value; }

        /// <summary>گزارشِ طراحی‌شده را آغاز می‌کند؛ اگر هست، همان را برمی‌گرداند.</summary>
        public Report BeginReport()
        {
            // Created on first call; later calls return the same Report, so several helpers can
            // add to one report.
            if (Report == null) Report = new Report();
            return Report;
        }
    }

    /// <summary>جدولِ سادهٔ نتیجه.</summary>
    public class ResultTable
    {
        public ResultTable() { Columns = new List<string>(); Rows = new List<List<string>>(); }

        public ResultTable(string title, params string[] columns) : this()
        {
            Title = title;
            if (columns != null) Columns.AddRange(columns);
        }

        public string Title { get; set; }
        public List<string> Columns { get; private set; }
        public List<List<string>> Rows { get; private set; }
        public int RowCount { get { return Rows.Count; } }

        public void AddRow(params object[] cells)
        {
            var row = new List<string>();
            if (cells != null) foreach (object c in cells) row.Add(CellText(c));
            Rows.Add(row);
        }

        /// <summary>
        /// A ReportCell gives only its text, dropping its status. Doubles and floats keep up to
        /// three decimals, so 1.23456 becomes "1.235" and 2.0 becomes "2"; null becomes an empty
        /// cell.
        /// </summary>
        internal static string CellText(object c)
        {
            if (c == null) return "";
            if (c is ReportCell) return ((ReportCell)c).Text;
            if (c is double) return ((double)c).ToString("0.###", CultureInfo.InvariantCulture);
            if (c is float) return ((float)c).ToString("0.###", CultureInfo.InvariantCulture);
            return Convert.ToString(c, CultureInfo.InvariantCulture);
        }
    }
}
