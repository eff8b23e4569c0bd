/*
 * Exports an ETABS database table to a comma-separated file through the API, and parses such a
 * file back into rows of string fields. ExportTable returns the path only when the call returns 0
 * and the file exists. Read splits each line on commas that fall outside double quotes.
 */
using System.Collections.Generic;
using System.IO;

public static class CsvReader
{
    public static string ExportTable(ETABSv1.cSapModel sap, string tableKey, string filePath)
    {
        try
        {
            string[] fields = null;
            string tableVersion = "";
            int fieldsKeysCount = 0;

            // The field list is passed by reference, and the separator is a comma, which is what
            // Read splits on.
            int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(
                tableKey, ref fields, tableVersion, ref fieldsKeysCount, filePath, ",");

            if (ret != 0) return null;
            if (!File.Exists(filePath)) return null;
            return filePath;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
    public static List<string[]> Read(string filePath)
    {
        List<string[]> rows = new List<string[]>();
        try
        {
            using (StreamReader sr = new StreamReader(filePath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    List<string> fields = new List<string>();
                    bool inQuotes = false;
                    string current = "";
                    foreach (char c in line)
                    {
                        // A double quote only flips inQuotes and is then dropped, so the text
                        // "a,b" gives the single field a,b.
                        if (c == '"') { inQuotes = !inQuotes; continue; }
                        if (c == ',' && !inQuotes) { fields.Add(current); current = ""; continue; }
                        current += c;
                    }
                    // The last field is added after the loop, so an empty line gives one empty
                    // field rather than none.
                    fields.Add(current);
                    rows.Add(fields.ToArray());
                }
            }
        }
        catch (System.Exception) { }
        // If reading throws, the rows read so far are returned; a missing file gives an empty
        // list.
        return rows;
    }
}
