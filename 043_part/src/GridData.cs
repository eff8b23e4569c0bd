using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// One story-plan grid line, as the model has it.
/// </summary>
public class GridLine
{
    public string Id { get; set; }
    public bool AlongX { get; set; }
    public double Ordinate { get; set; }
}

/// <summary>
/// Reads a model's grid lines from the ETABS database tables — no per-project file; what the plan is
/// drawn against is whatever the model says.
/// </summary>
public static class GridData
{
    // Table and column names differ between ETABS versions.
    private static readonly string[] TableCandidates = new[] { "Grid Definitions - Grid Lines", "Grid Lines" };
    /// <summary>
    /// Candidate order is priority: the first column the table has wins.
    /// </summary>
    private static readonly string[] IdColumns = new[] { "GridID", "Grid ID", "ID", "Name" };
    private static readonly string[] TypeColumns = new[] { "Grid Line Type", "LineType", "Line Type", "AxisDir", "Axis" };
    private static readonly string[] OrdinateColumns = new[] { "Ordinate", "XRYZOrd", "Coordinate", "X Ord", "Ordinate1" };

    /// <summary>
    /// Grid lines carrying an X or Y direction, in model coordinates. Returns an empty list when the
    /// model simply has no grids — the drawer then draws no grid.
    /// </summary>
    public static List<GridLine> Read(ControlContext ctx)
    {
        var lines = new List<GridLine>();
        var tableName = PickTable(ctx);
        if (tableName == null)
        {
            ctx.Log("جدول محورها در این مدل نبود — پلان بدون محور کشیده می‌شود.");
            return lines;
        }

        Table table;
        try { table = ctx.Etabs.GetTable(tableName); }
        catch (Exception ex) { ctx.Log("جدول محورها خوانده نشد (" + tableName + "): " + ex.Message); return lines; }
        if (table == null || table.RowCount == 0) { ctx.Log("جدول محورها خالی بود."); return lines; }

        string idCol = FirstPresent(table, IdColumns);
        string typeCol = FirstPresent(table, TypeColumns);
        string ordCol = FirstPresent(table, OrdinateColumns);
        // The id column is optional. Without it ids are empty and bubbles are drawn without text.
        if (typeCol == null || ordCol == null)
        {
            ctx.Log("ستون‌های جدول محورها شناسایی نشد. ستون‌های موجود: " + string.Join("، ", table.Columns.ToArray()));
            return lines;
        }

        for (int i = 0; i < table.RowCount; i++)
        {
            var dir = table.Get(i, typeCol).Trim();
            if (dir.Length == 0) continue;
            // Only the first character is tested, so any type text starting with X or Y counts.
            var d = char.ToUpperInvariant(dir[0]);
            if (d != 'X' && d != 'Y') continue;   // only X and Y grids carry an ordinate
            lines.Add(new GridLine
            {
                Id = idCol == null ? "" : table.Get(i, idCol).Trim(),
                AlongX = d == 'X',
                Ordinate = table.GetNumber(i, ordCol, 0)
            });
        }
        ctx.Log("محورهای خوانده‌شده: " + lines.Count);
        return lines;
    }

    private static string PickTable(ControlContext ctx)
    {
        IList<string> names;
        try { names = ctx.Etabs.GetTableNames(); }
        catch (Exception ex) { ctx.Log("فهرست جدول‌های مدل خوانده نشد: " + ex.Message); return null; }
        // Exact names first, in candidate order, before the slower probing below.
        if (names != null)
            foreach (var want in TableCandidates)
                foreach (var n in names)
                    if (string.Equals(n, want, StringComparison.OrdinalIgnoreCase)) return n;
        // Name drift between versions: fall through to the first candidate the model actually has rows in.
        foreach (var want in TableCandidates)
        {
            // Each probe fetches the whole table. Failures are ignored and the next candidate is
            // tried.
            try { var t = ctx.Etabs.GetTable(want); if (t != null && t.RowCount > 0) return want; }
            catch (Exception) { }
        }
        return null;
    }

    private static string FirstPresent(Table table, string[] candidates)
    {
        foreach (var c in candidates) if (table.Has(c)) return c;
        return null;
    }
}
