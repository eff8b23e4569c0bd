/*
 * Reads the ETABS column force table in N-mm and builds a case-insensitive map from column
 * UniqueName to its largest compression. If the PUSH combination appears anywhere in the table,
 * only its rows count; otherwise every output case counts. The present units are switched for the
 * read and always restored in the finally block, including on early returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>نیروی محوریِ فشاریِ ستون‌ها (N) از جدولِ «Element Forces - Columns»</summary>
public static class AxialForces
{
    public const string TableName = "Element Forces - Columns";

    /// <summary>
    /// بیشینهٔ فشار در ترکیبِ PUSH اگر در جدول باشد، وگرنه در همهٔ حالت‌های خروجی.
    /// </summary>
    public static Dictionary<string, double> Load(ControlContext ctx, cSapModel sap, string workingDirectory, SCWBSettings settings)
    {
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        eUnits prev = sap.GetPresentUnits();
        try
        {
            // Switching units here makes P come back in N.
            sap.SetPresentUnits(eUnits.N_mm_C);
            string[] fields = new string[0], keys = null, data = null;
            int version = 0, records = 0;
            // A failed call, missing keys or zero records give an empty map, so no axial force is
            // applied downstream.
            if (sap.DatabaseTables.GetTableForDisplayArray(TableName, ref fields, "", ref version, ref keys, ref records, ref data) != 0
                || keys == null || records == 0)
            {
                ctx.Log($"⚠ جدولِ «{TableName}» خوانده نشد — معافیتِ نیروی محوری اعمال نمی‌شود");
                return map;
            }
            // The table data is one flat row-major array of w fields per record: cell (r, col)
            // sits at r * w + col. For example, with w = 10, record 3, column 2 is at index 32.
            int w = keys.Length;
            int iName = Array.IndexOf(keys, "UniqueName"), iCase = Array.IndexOf(keys, "OutputCase"), iP = Array.IndexOf(keys, "P");
            // If any required column is missing, an empty map is returned without a log line.
            if (iName < 0 || iCase < 0 || iP < 0) return map;
            // The whole table is scanned first so the filter is fixed before any value is kept.
            bool hasPush = Enumerable.Range(0, records).Any(r => string.Equals(data[r * w + iCase], settings.PushLoadComboName, StringComparison.OrdinalIgnoreCase));
            ctx.Log(hasPush ? $"💪 نیروی محوری از ترکیبِ {settings.PushLoadComboName}" : "💪 ترکیبِ PUSH نیست — بیشینهٔ همهٔ ترکیب‌ها");
            for (int r = 0; r < records; r++)
            {
                if (hasPush && !string.Equals(data[r * w + iCase], settings.PushLoadComboName, StringComparison.OrdinalIgnoreCase)) continue;
                double p;
                if (!double.TryParse(data[r * w + iP], NumberStyles.Any, CultureInfo.InvariantCulture, out p)) continue;
                // فشار منفی است؛ بزرگیِ فشار نگه داشته می‌شود
                double c = Math.Max(0, -p);
                string name = data[r * w + iName];
                double old;
                // Each name keeps the largest compression over all its remaining rows (cases and
                // stations).
                if (!map.TryGetValue(name, out old) || c > old) map[name] = c;
            }
        }
        finally { sap.SetPresentUnits(prev); }
        return map;
    }
}
