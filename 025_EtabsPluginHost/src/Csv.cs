/*
 * Reads a separator-delimited text file into a Table: the first non-empty line gives column names
 * and each later non-empty line a row of cells, with quoted cells split by a small state machine.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Etabs.Sdk;

namespace Etabs.PluginHost
{
    /// <summary>خواندنِ CSV ای که ایتبس از یک جدول می‌نویسد: سطرِ اول نامِ ستون‌ها.</summary>
    static class Csv
    {
        public static Table Read(string path, char separator)
        {
            var table = new Table();
            bool header = true;
            // The whole file is read as UTF-8 first; each line is split on its own, so a quoted
            // cell cannot span lines.
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length == 0) continue;
                string[] cells = Split(line, separator);
                if (header) { table.Columns.AddRange(cells); header = false; }
                else table.Rows.Add(cells);
            }
            return table;
        }

        static string[] Split(string line, char separator)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote becomes one literal quote and a separator is
                    // kept as text. For example, a,"b,""c""" splits into a and b,"c".
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == separator) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(c);
            }
            // The last cell is always added, so an empty line would give one empty cell and a
            // trailing separator gives a final empty cell.
            cells.Add(cell.ToString());
            return cells.ToArray();
        }
    }
}
