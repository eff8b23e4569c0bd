/*
 * Multiplies seismic load values by the wall share through the model's editable database tables.
 * Reduce scales the C column of user-coefficient auto seismic patterns and the translational
 * acceleration scale factor of response spectrum cases, then returns the total number of cells
 * changed. Scale reads one table, edits matching numeric cells in the flat array, writes the array
 * back and applies it; any failure returns 0 for that table. Calling it again multiplies the
 * values again.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>ضریبِ بارهای زلزله (C ِ الگوهای خودکار و ضریبِ شتابِ طیف) در سهمِ دیوار ضرب می‌شود.</summary>
public static class SeismicFactors
{
    /// <summary>تعدادِ بارهای زلزلهٔ کاهش‌یافته.</summary>
    public static int Reduce(ControlContext ctx, cSapModel sap, double share, string workFolder)
    {
        int n = Scale(ctx, sap, "Load Pattern Definitions - Auto Seismic - User Coefficient", "C", share)
              + Scale(ctx, sap, "Load Case Definitions - Response Spectrum", "TransAccSF|TransAccelSF", share);
        ctx.Log("بارهای زلزله × " + share.ToString("0.##") + ": " + n);
        return n;
    }

    private static int Scale(ControlContext ctx, cSapModel sap, string table, string field, double share)
    {
        string[] keys = null, data = null;
        int tv = 0, nr = 0;
        if (sap.DatabaseTables.GetTableForEditingArray(table, "", ref tv, ref keys, ref nr, ref data) != 0
            || keys == null || data == null) return 0;
        // field may list alternatives separated by '|', and column keys are compared with spaces
        // removed and case ignored.
        int ic = Array.FindIndex(keys, k => Array.Exists(field.Split('|'),
            a => k.Replace(" ", "").Equals(a, StringComparison.OrdinalIgnoreCase)));
        if (ic < 0) return 0;
        int done = 0;
        for (int r = 0; r < nr; r++)
        {
            double v;
            // data is row-major, so the cell in row r and column ic sits at r * keys.Length + ic.
            string cell = data[r * keys.Length + ic];
            // Cells that do not parse or that equal zero are left alone and not counted.
            if (!double.TryParse(cell, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) || v == 0) continue;
            // The "R" format with the invariant culture writes a value that parses back to the
            // same double in any locale.
            data[r * keys.Length + ic] = (v * share).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            done++;
        }
        if (done == 0) return 0;
        // The model is unlocked only when at least one cell was edited.
        sap.SetModelIsLocked(false);
        if (sap.DatabaseTables.SetTableForEditingArray(table, ref tv, ref keys, nr, ref data) != 0) return 0;
        int fatal = 0, err = 0, warn = 0, info = 0; string log = "";
        // A fatal count above zero counts as failure even when the call itself returns 0; the
        // table name and the import log are logged.
        if (sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref err, ref warn, ref info, ref log) != 0 || fatal > 0)
        { ctx.Log("⚠ " + table + " اعمال نشد " + log); return 0; }
        return done;
    }
}
