/*
 * Exports an ETABS display table to a comma-separated file through the database-tables API, and
 * parses such a file back into rows of cells. ExportTable throws on a nonzero return code and
 * returns the same path it was given, so its result can be passed straight to Read, as the
 * design-data readers do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// خروجی گرفتنِ جدول‌های نمایشِ ایتبس به CSV و خواندنِ آن؛ ستون‌ها با «,» جدا می‌شوند و متنِ داخلِ «"» یک خانه است.
/// </summary>
public static class CsvReader
{
    public static string ExportTable(cSapModel sap, string tableKey, string filePath)
    {
        string[] fields = null;
        string version = "";
        int count = 0;
        int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(tableKey, ref fields, version, ref count, filePath, ",");
        if (ret != 0)
        {
            throw new Exception("خطا در گرفتن " + tableKey);
        }
        return filePath;
    }

    public static List<string[]> Read(string filePath)
    {
        List<string[]> rows = new List<string[]>();
        try
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    List<string> parts = new List<string>();
                    bool inQuote = false;
                    string current = "";
                    // A double quote only toggles inQuote and is dropped, so a comma inside quotes
                    // stays in the cell: the line a,"b,c",d yields a, b,c and d.
                    foreach (char ch in line)
                    {
                        if (ch == '"')
                        {
                            inQuote = !inQuote;
                        }
                        else if (ch == ',' && !inQuote)
                        {
                            parts.Add(current);
                            current = "";
                        }
                        else
                        {
                            current += ch;
                        }
                    }
                    parts.Add(current);
                    rows.Add(parts.ToArray());
                }
            }
        }
        catch (Exception)
        {
        }
        // Any open or read failure is swallowed, so the caller gets the rows collected before it,
        // which may be none.
        return rows;
    }
}
