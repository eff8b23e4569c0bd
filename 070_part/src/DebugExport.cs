/*
 * Dumps four ETABS database tables to CSV files in the working directory and records each step in
 * DEBUG_LOG.txt alongside them. Run resets the log, lists the directory's files before and after,
 * and calls Export once per table. Export asks ETABS to write the table as CSV, then logs the
 * return code, whether the file exists and its size. Every failure inside Export, ListFiles and
 * Log is caught and at most logged, so one bad table does not stop the rest. Only a failure to
 * create the log makes Run return before exporting anything.
 */
using System;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// خروجی اشکال‌زدایی: گرفتن جدول‌های خام ایتبس به CSV که مربوط به طراحیِ اتصال است
/// </summary>
public static class DebugExport
{
    /// <summary>
    /// همه جدول‌های خام ایتبس را به CSV می‌ریزد تا خطا قابل جستجو باشد
    /// </summary>
    public static void Run(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        // The log is overwritten on each run, so it only ever covers the latest export.
        string logPath = Path.Combine(workingDirectory, "DEBUG_LOG.txt");
        try
        {
            File.WriteAllText(logPath, "=== SCWB Debug Log ===\n");
            File.AppendAllText(logPath, "Start: " + DateTime.Now + "\n\n");
        }
        catch { return; }

        // Comparing this listing with the one after the exports shows which CSV files appeared.
        ListFiles(logPath, workingDirectory, "Files BEFORE Export");

        // [1] خلاصه طراحیِ اتصال — نام جدول بر اساس آیین‌نامهٔ فعالِ طراحی
        Export(logPath, sap, workingDirectory, "1_JointDesignSummary.csv",
               JointDesignSummary.ActiveTableName(sap), "[1] Joint Design Summary");

        // [2] نیروهای المان‌های ستون
        Export(logPath, sap, workingDirectory, "2_ElementForces.csv",
               "Element Forces - Columns", "[2] Element Forces - Columns");

        // [3] اتصال المان‌های ستون
        Export(logPath, sap, workingDirectory, "3_ColumnConnectivity.csv",
               "Column Object Connectivity", "[3] Column Object Connectivity");

        // [4] اتصال پوینت‌ها
        Export(logPath, sap, workingDirectory, "4_PointConnectivity.csv",
               "Point Object Connectivity", "[4] Point Object Connectivity");

        ListFiles(logPath, workingDirectory, "Files AFTER Export");
        Log(logPath, "\n=== END ExportAllDataToCSV ===\n");
        ctx.Log("✅ خروجی جدول‌های خام گرفته شد");
    }

    private static void Export(string logPath, cSapModel sap, string workingDirectory,
                               string fileName, string tableName, string title)
    {
        Log(logPath, "\n" + title + "...");
        try
        {
            string csvPath = Path.Combine(workingDirectory, fileName);
            cDatabaseTables db = sap.DatabaseTables;
            // An empty field-key array requests every field of the table.
            string[] fieldKeys = new string[0];
            int tableVersion = 0;
            int ret = db.GetTableForDisplayCSVFile(tableName, ref fieldKeys, "", ref tableVersion, csvPath, ",");
            Log(logPath, "  Return code: " + ret);
            Log(logPath, "  File exists: " + File.Exists(csvPath));
            // The result is judged by whether the file is on disk, and the return code is only
            // logged.
            if (File.Exists(csvPath))
            {
                Log(logPath, "  File size: " + new FileInfo(csvPath).Length + " bytes");
                Log(logPath, "  ✅ SUCCESS");
            }
            else Log(logPath, "  ❌ FAILED - File not created");
        }
        catch (Exception ex) { Log(logPath, "  ❌ EXCEPTION: " + ex.Message); }
    }

    private static void ListFiles(string logPath, string workingDirectory, string title)
    {
        try
        {
            // Only top-level files are listed; a missing directory skips the listing silently.
            string[] files = Directory.GetFiles(workingDirectory);
            Log(logPath, title + ": " + files.Length);
            foreach (var f in files) Log(logPath, "  - " + Path.GetFileName(f));
        }
        catch { }
    }

    private static void Log(string logPath, string message)
    {
        try
        {
            // Only the time of day is stamped, since the header line already holds the full start
            // time.
            File.AppendAllText(logPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + "\n");
        }
        catch { }
    }
}
