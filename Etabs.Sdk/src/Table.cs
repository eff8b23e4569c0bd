/*
 * Table holds an ETABS table as a list of column names and rows of strings, with columns found by
 * case-insensitive name. Get and GetNumber read one cell and fall back to empty text or a default
 * instead of throwing. RowCount can be capped below the rows actually held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>یک جدولِ ایتبس: نامِ ستون‌ها و ردیف‌های متنی.</summary>
    public class Table
    {
        public Table() { Columns = new List<string>(); Rows = new List<string[]>(); }

        public Table(string name, string[] fields) : this()
        {
            Name = name;
            if (fields != null) Columns.AddRange(fields);
        }

        public string Name { get; set; }
        public List<string> Columns { get; private set; }
        public List<string[]> Rows { get; private set; }

        int _rowCount = -1;
        public int RowCount
        {
            // -1 means no cap, so RowCount is the number of rows. A cap of 10 over 6 rows gives 6;
            // setting a negative value removes the cap.
            get { return _rowCount >= 0 ? Math.Min(_rowCount, Rows.Count) : Rows.Count; }
            set { _rowCount = value; }
        }

        int IndexOf(string col)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (string.Equals(Columns[i], col, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public bool Has(string col) { return IndexOf(col) >= 0; }

        /// <summary>مقدارِ خانه؛ ستونِ ناموجود null و ردیفِ بیرون از جدول رشتهٔ خالی می‌دهد.</summary>
        public string Get(int row, string col)
        {
            // A missing column gives null, while a row outside the table or a row shorter than the
            // column index gives an empty string, so callers can tell the two apart.
            int c = IndexOf(col);
            if (c < 0) return null;
            if (row < 0 || row >= Rows.Count) return "";
            string[] r = Rows[row];
            return c < r.Length ? (r[c] ?? "") : "";
        }

        public double GetNumber(int row, string col) { return GetNumber(row, col, 0); }

        public double GetNumber(int row, string col, double def)
        {
            double d;
            // A missing column, empty cell or text that is not an invariant number all give def,
            // with 0 as def in the two-argument overload.
            return double.TryParse((Get(row, col) ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
        }
    }
}
