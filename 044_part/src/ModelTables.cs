/*
 * Pulls data out of the open ETABS model by exporting named database tables to CSV files in a
 * working directory, then parsing those files line by line. Columns are located by header text
 * rather than fixed position, because the loaders match either keywords or exact names. Point
 * coordinates, design sections for already-known beams, and beam or column end-point connectivity
 * are each filled from their own export. GetColumnDesignSection reads the frame-assignments CSV
 * without exporting it, so it depends on LoadDesignSections having written that file first. Rows
 * are split on plain commas, and any row that is too short or fails to parse is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

public static class ModelTables
{
    /// <summary>
    /// Display names of the ETABS database tables passed to the CSV export; they must match the
    /// table names the model exposes.
    /// </summary>
    public const string PointConnectivityTable = "Point Object Connectivity";
    public const string FrameAssignmentsTable = "Frame Assignments - Summary";
    public const string BeamConnectivityTable = "Beam Object Connectivity";
    public const string ColumnConnectivityTable = "Column Object Connectivity";

    /// <summary>
    /// Returns an empty map, never null, when the export fails, the file has no data rows, or a
    /// needed column is missing; exceptions are logged and not rethrown.
    /// </summary>
    public static Dictionary<string, PointCoordinate> LoadPointCoordinates(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        var points = new Dictionary<string, PointCoordinate>();

        try
        {
            var pathCsv = Path.Combine(workingDirectory, "PointConnectivity.csv");
            // Exports overwrite PointConnectivity.csv in the working directory on every call.
            if (!Export(sap, PointConnectivityTable, pathCsv))
            {
                ctx.Log("⚠️ جدول Point Connectivity یافت نشد");
                return points;
            }

            var csvLines = File.ReadAllLines(pathCsv);
            if (csvLines.Length < 2)
                return points;

            var csvHeaders = csvLines[0].Split(',');
            // The name column is matched by keywords, so a header such as "UniqueName" qualifies;
            // X/Y/Z use exact matching because a one-letter substring search would hit unrelated
            // headers.
            var pointIndex = FindColumnIndex(csvHeaders, "UNIQUE", "NAME");
            var xIndex = ExactColumnIndex(csvHeaders, "X");
            var yIndex = ExactColumnIndex(csvHeaders, "Y");
            var zIndex = ExactColumnIndex(csvHeaders, "Z");

            if (pointIndex < 0 || xIndex < 0 || yIndex < 0 || zIndex < 0)
                return points;

            for (var i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                if (parts.Length > Math.Max(Math.Max(xIndex, yIndex), zIndex))
                {
                    try
                    {
                        // A repeated point name overwrites the earlier entry; a row whose values
                        // throw is dropped by the empty catch, and non-numeric text becomes 0
                        // through ParseDouble.
                        points[parts[pointIndex].Trim().Trim('"')] = new PointCoordinate
                        {
                            X = ParseDouble(parts[xIndex].Trim().Trim('"')),
                            Y = ParseDouble(parts[yIndex].Trim().Trim('"')),
                            Z = ParseDouble(parts[zIndex].Trim().Trim('"'))
                        };
                    }
                    catch { }
                }
            }

            ctx.Log($"✅ مختصات {points.Count} نقطه بارگذاری شد");
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در LoadPointCoordinates: {ex.Message}");
        }

        return points;
    }

    /// <summary>
    /// Only fills DesignSection on beams already present in the dictionary; rows for other frames
    /// are ignored. Unlike the other loaders it throws when the export fails, and it logs and
    /// rethrows any error.
    /// </summary>
    public static void LoadDesignSections(ControlContext ctx, cSapModel sap, string workingDirectory, Dictionary<string, BeamRebarInfo> beams)
    {
        try
        {
            var pathCsv = Path.Combine(workingDirectory, "FrameAssignments.csv");
            if (!Export(sap, FrameAssignmentsTable, pathCsv))
                throw new Exception("جدول Frame Assignments یافت نشد");

            var csvLines = File.ReadAllLines(pathCsv);
            if (csvLines.Length < 2)
                return;

            var csvHeaders = csvLines[0].Split(',');
            var uniqueNameIndex = FindColumnIndex(csvHeaders, "UNIQUE", "NAME");
            var designSectionIndex = FindColumnIndex(csvHeaders, "DESIGN", "SECTION");

            if (uniqueNameIndex < 0 || designSectionIndex < 0)
                return;

            for (var i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                if (parts.Length <= Math.Max(uniqueNameIndex, designSectionIndex))
                    continue;

                try
                {
                    var uniqueName = parts[uniqueNameIndex].Trim().Trim('"');
                    if (beams.ContainsKey(uniqueName))
                        beams[uniqueName].DesignSection = parts[designSectionIndex].Trim().Trim('"');
                }
                catch { }
            }

            // Counts every beam that now has a non-empty design section, including any that held
            // one before this call.
            var matched = 0;
            foreach (var beam in beams.Values)
            {
                if (!string.IsNullOrEmpty(beam.DesignSection))
                    matched++;
            }

            ctx.Log($"✅ Design Section برای {matched} تیر پیدا شد");
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در LoadDesignSections: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// خواندن Design Section ستون از فایل CSV جدول Frame Assignments - Summary
    /// </summary>
    public static string GetColumnDesignSection(string workingDirectory, string columnUniqueName)
    {
        try
        {
            var pathCsvA = Path.Combine(workingDirectory, "FrameAssignments.csv");
            if (!File.Exists(pathCsvA))
                return null;

            var csvLines = File.ReadAllLines(pathCsvA);
            if (csvLines.Length < 2)
                return null;

            var csvHeaders = csvLines[0].Split(',');
            var uniqueNameIndex = FindColumnIndex(csvHeaders, "UNIQUE", "NAME");
            var designSectionIndex = FindColumnIndex(csvHeaders, "DESIGN", "SECTION");

            if (uniqueNameIndex < 0 || designSectionIndex < 0)
                return null;

            for (var i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                if (parts.Length <= Math.Max(uniqueNameIndex, designSectionIndex))
                    continue;

                if (parts[uniqueNameIndex].Trim().Trim('"') == columnUniqueName)
                    return parts[designSectionIndex].Trim().Trim('"');
            }
        }
        catch { }

        return null;
    }

    public static Dictionary<string, EndPoints> LoadBeamConnectivity(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        return LoadConnectivity(ctx, sap, BeamConnectivityTable, Path.Combine(workingDirectory, "BeamConnectivity.csv"), nameof(LoadBeamConnectivity));
    }

    public static Dictionary<string, EndPoints> LoadColumnConnectivity(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        return LoadConnectivity(ctx, sap, ColumnConnectivityTable, Path.Combine(workingDirectory, "ColumnConnectivity.csv"), nameof(LoadColumnConnectivity));
    }

    /// <summary>
    /// Shared loader for beam and column connectivity; label only names the caller in the log
    /// message. Later rows with the same unique name replace earlier ones.
    /// </summary>
    private static Dictionary<string, EndPoints> LoadConnectivity(ControlContext ctx, cSapModel sap, string tableName, string csvPath, string label)
    {
        var endPoints = new Dictionary<string, EndPoints>();

        try
        {
            if (!Export(sap, tableName, csvPath))
                return endPoints;

            var csvLines = File.ReadAllLines(csvPath);
            if (csvLines.Length < 2)
                return endPoints;

            var csvHeaders = csvLines[0].Split(',');
            var uniqueNameIndex = FindColumnIndex(csvHeaders, "UNIQUE", "NAME");
            // These single keywords select the I-end and J-end point columns by substring.
            var ptIIndex = FindColumnIndex(csvHeaders, "UNIQUEPTI");
            var ptJIndex = FindColumnIndex(csvHeaders, "UNIQUEPTJ");

            if (uniqueNameIndex < 0 || ptIIndex < 0 || ptJIndex < 0)
                return endPoints;

            for (var i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                if (parts.Length > Math.Max(ptIIndex, ptJIndex))
                {
                    endPoints[parts[uniqueNameIndex].Trim().Trim('"')] = new EndPoints
                    {
                        PtI = parts[ptIIndex].Trim().Trim('"'),
                        PtJ = parts[ptJIndex].Trim().Trim('"')
                    };
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در {label}: {ex.Message}");
        }

        return endPoints;
    }

    // ---------- کمک‌رسان مشترک ----------

    private static bool Export(cSapModel sap, string tableName, string csvPath)
    {
        var tableDatabase = sap.DatabaseTables;

        var tableKey = new string[0];
        int tableVersion = 0;
        int retCode = tableDatabase.GetTableForDisplayCSVFile(tableName, ref tableKey, "", ref tableVersion, csvPath, ",");

        return retCode == 0 && File.Exists(csvPath);
    }

    /// <summary>
    /// Case-insensitive whole-header match after stripping spaces and quotes; -1 when absent.
    /// </summary>
    public static int ExactColumnIndex(string[] headers, string name)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            if (string.Equals(headers[i].Trim().Trim('"'), name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// پیدا کردن ستون با جست‌وجوی هدری که همهٔ کلمات کلیدی را دارد
    /// </summary>
    public static int FindColumnIndex(string[] headers, params string[] keywords)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            var headerUpper = headers[i].Trim().Trim('"').ToUpper();
            bool matchesAll = true;

            foreach (var keyword in keywords)
            {
                if (!headerUpper.Contains(keyword.ToUpper()))
                {
                    matchesAll = false;
                    break;
                }
            }

            if (matchesAll)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// The outer loop runs over headers, so the earliest matching header wins no matter which of
    /// the names it matches.
    /// </summary>
    public static int FindColumnExact(string[] headers, params string[] names)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            var header = headers[i].Trim().Trim('"').ToUpper();
            foreach (var name in names)
            {
                if (header == name.Trim().ToUpper())
                    return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Uses invariant culture, so "1.5" parses with a dot separator; null, empty or unparseable
    /// text all return 0, which is indistinguishable from a real zero.
    /// </summary>
    public static double ParseDouble(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;

        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }
}
