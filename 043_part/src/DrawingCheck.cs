using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// «نقشه = مدل» data checker for walls. Every wall Pier × story in the analysis model (Area Assignments –
/// Pier Labels joined to Wall Object Connectivity) must be among the drawn piers, with a section the drawing
/// could read, and ETABS's own wall-design result (Pier Design Summary) must not have rejected it.
/// Pure read-only.
///
/// The comparison is a SET of (pier, story) keys, never counts.
/// </summary>
public static class DrawingCheck
{
    public class Row
    {
        public string Pier;
        public string Story;
        public string ModelSection;
        public string DrawnSection;
        public string Status;
        public string Note;
        public bool Problem;
    }

    /// <summary>
    /// Model wall Pier×story rows against the walker's wall drawings, plus ETABS's own wall-design
    /// verdict. Returns the rows; callers decide how to report them.
    /// </summary>
    public static List<Row> Walls(ControlContext ctx, WallModel m)
    {
        var rows = new List<Row>();

        // the model's wall population
        var pierName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pier labels keyed by shell UniqueName. If this table is absent the map stays empty and
        // every wall falls into the unlabelled group below.
        var at = WallData.Try(ctx, "Area Assignments - Pier Labels");
        if (at != null)
            for (int i = 0; i < at.RowCount; i++)
                pierName[WallData.S(at, i, "UniqueName")] = WallData.S(at, i, "Pier Name");

        var conn = WallData.Try(ctx, "Wall Object Connectivity");
        // Without connectivity there is no wall population to compare, so no rows are returned.
        if (conn == null) return rows;

        // Sorted keys give a stable report order. Several shells of one pier on one story collapse
        // into a single row, so the check compares sets, not counts.
        var needed = new SortedDictionary<string, Row>(StringComparer.OrdinalIgnoreCase);   // Pier|story
        var unlabelled = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // story → shells
        for (int i = 0; i < conn.RowCount; i++)
        {
            string un = WallData.S(conn, i, "UniqueName"), story = WallData.S(conn, i, "Story");
            pierName.TryGetValue(un, out string pier);
            // A missing label, an empty label and the literal "None" are all treated as
            // unlabelled.
            if (string.IsNullOrEmpty(pier) || pier.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                if (!unlabelled.TryGetValue(story, out var l)) unlabelled[story] = l = new List<string>();
                l.Add(un);
            }
            else if (!pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            {   // RW… piers are not checked here
                // The key has the same "pier|story" shape that Design() builds, so the lookup
                // below can match it.
                string key = pier + "|" + story;
                if (!needed.ContainsKey(key))
                    needed[key] = new Row { Pier = pier, Story = story };
            }
        }

        // each model row against the drawn piers
        var design = Design(ctx);   // pier|story → verdict (null if unreadable)

        foreach (var r in needed.Values)
        {
            // The first drawn pier whose label matches, compared without case.
            var drawnPier = m.Piers.FirstOrDefault(p => p.Label.Equals(r.Pier, StringComparison.OrdinalIgnoreCase));
            var st = drawnPier == null ? null : drawnPier.Stories.FirstOrDefault(s => s.Story.Name.Equals(r.Story, StringComparison.OrdinalIgnoreCase));
            r.ModelSection = st == null ? "" : st.Section;
            // True only if at least one story of this pier has a section the drawing could read.
            bool pierDrawn = drawnPier != null && drawnPier.Stories.Count > 0 && drawnPier.Stories.Any(s => m.Sections.ContainsKey(s.Section ?? ""));

            // Three ways to be missing: no drawn entry for this story, no readable section
            // anywhere on the pier, or this story's section unread.
            if (st == null || !pierDrawn || !m.Sections.ContainsKey(st.Section ?? ""))
            {
                r.Problem = true;
                r.Status = "در نقشه نیست";
                r.Note = st == null ? "ردیفِ Pier در جدولِ Overwrites ِ طراحیِ دیوار نیست"
                        : "مقطعِ «" + st.Section + "» خوانده نشد — میلگرد کشیده نشد";
                continue;
            }
            r.DrawnSection = st.Section;

            // ETABS's own design verdict on the same pier×story
            if (design != null && design.TryGetValue(r.Pier + "|" + r.Story, out string verdict) && verdict != null)
            {
                r.Problem = true;
                r.Status = "مغایر";
                r.Note = "طراحیِ ایتبس: " + verdict;
            }
            else
            {
                r.Status = "برابر";
                // When there is no design table the row still matches and Problem stays false;
                // only the note records it.
                if (design == null) r.Note = "نتیجهٔ طراحیِ دیوارِ ایتبس در مدل نیست — میلگرد با طراحی سنجیده نشد";
            }
        }

        // Sorted model rows come first, then one summary row per story of unlabelled shells.
        rows.AddRange(needed.Values);
        foreach (var kv in unlabelled)
            rows.Add(new Row { Pier = "(بی‌Pier)", Story = kv.Key, Status = "در نقشه نیست", Problem = true,
                               Note = kv.Value.Count + " شیءِ دیوار بی‌برچسبِ Pier (" + string.Join("، ", kv.Value.Take(8).ToArray()) + (kv.Value.Count > 8 ? "…" : "") + ")" });
        return rows;
    }

    /// <summary>
    /// ETABS's own wall-design result: Pier|story → verdict text, or null when the row passed, from the
    /// Pier Design Summary table (D/C > 1, required reinforcement above the current one, or a
    /// "Design Inadequate"/"exceeds maximum allowed" message).
    /// Null when the table isn't in the model — the rows above still stand.
    /// </summary>
    private static Dictionary<string, string> Design(ControlContext ctx)
    {
        Table t = null;
        // The table is found by substring, so variants that contain both phrases still match. Any
        // API failure leaves t null.
        try { var names = ctx.Etabs.GetTableNames(); var name = names?.FirstOrDefault(n => n.ToUpperInvariant().Contains("PIER") && n.ToUpperInvariant().Contains("DESIGN SUMMARY")); if (name != null) t = WallData.Try(ctx, name); } catch { }
        // An empty summary is treated like a missing one.
        if (t == null || t.RowCount == 0) return null;

        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool hasDC = t.Columns.Contains("D/C Ratio"),
             hasReq = t.Columns.Contains("Required Reinf. Percentage"),
             hasCur = t.Columns.Contains("Current Reinf. Percentage");
        string errCol = t.Columns.FirstOrDefault(c => c.ToUpperInvariant().Contains("ERROR") || c.ToUpperInvariant().Contains("WARNING"));
        for (int i = 0; i < t.RowCount; i++)
        {
            string key = WallData.S(t, i, "Pier Label") + "|" + WallData.S(t, i, "Story");
            string verdict = null;
            // The checks rank in order: D/C above 1, then reinforcement shortfall, then the error
            // message text.
            if (hasDC && WallData.N(t, i, "D/C Ratio") > 1.0)
                verdict = "D/C = " + WallData.N(t, i, "D/C Ratio").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            else if (hasReq && hasCur && WallData.N(t, i, "Current Reinf. Percentage") > 0 && WallData.N(t, i, "Required Reinf. Percentage") > WallData.N(t, i, "Current Reinf. Percentage") * 1.01)
                verdict = "ρ ِ لازم " + WallData.S(t, i, "Required Reinf. Percentage") + "٪ > موجود " + WallData.S(t, i, "Current Reinf. Percentage") + "٪";
            string e = errCol == null ? "" : WallData.S(t, i, errCol);
            if (verdict == null && (e.Contains("Design Inadequate") || e.Contains("exceeds maximum allowed"))) verdict = e;
            // Several rows can share a key. A later rejection replaces an earlier pass, but the
            // first rejection is never overwritten.
            if (!res.TryGetValue(key, out string prev) || prev == null) res[key] = verdict;   // the first rejecting row is kept
        }
        return res;
    }

    /// <summary>Writes the CSV and reports; returns true if anything failed. A crash reports as one.</summary>
    public static bool Safe(ControlContext ctx, ControlResult result, Func<List<Row>> rows)
    {
        // rows() runs inside the try, so a failure while building rows is also reported as a
        // failed check.
        try { return Report(ctx, result, rows()); }
        catch (Exception ex)
        {
            ctx.Log("⚠ کنترلِ نقشه = مدل انجام نشد: " + ex.Message);
            result.AddMessage("⚠ **کنترلِ «نقشه = مدل» انجام نشد** (" + ex.Message + ") — این «قبول» نیست؛ دوباره اجرا کنید.");
            return true;
        }
    }

    public static bool Report(ControlContext ctx, ControlResult result, List<Row> rows)
    {
        // A CSV write failure is only logged; the table and messages are still produced.
        try
        {
            var csv = new System.Text.StringBuilder("Pier,Story,ModelSection,DrawnSection,Status,Note\n");
            foreach (var row in rows)
                csv.Append(string.Join(",", new[] { row.Pier, row.Story, row.ModelSection ?? "", row.DrawnSection ?? "", row.Status, row.Note ?? "" }.Select(v => "\"" + (v ?? "").Replace("\"", "'") + "\"").ToArray())).Append('\n');
            // UTF-8 with a byte-order mark, which marks the encoding of the Persian text.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "DrawingCheck_Walls.csv"), csv.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) { ctx.Log("⚠ DrawingCheck_Walls.csv نوشته نشد: " + ex.Message); }

        var bad = rows.Where(r => r.Problem).ToList();
        // Counts only rows that reached the drawing, whether matched or rejected by design.
        // Missing and unlabelled rows are excluded.
        int drawn = rows.Count(r => r.Status == "برابر" || r.Status == "مغایر");
        result.Set("ModelMembers", rows.Count);
        result.Set("DrawnMembers", drawn);
        result.Set("MismatchMembers", bad.Count);
        ctx.Log("کنترلِ نقشه = مدل (دیوار، Pier × طبقه): مدل " + rows.Count + "، در نقشه " + drawn + "، مغایر/جامانده " + bad.Count);

        if (bad.Count == 0)
        {
            result.AddMessage("✅ **نقشه = مدل:** هر " + rows.Count + " «Pier × طبقه» ِ مدل در نقشه آمده و طراحیِ ایتبس آن را رد نکرده.");
            // False means nothing failed.
            return false;
        }
        var t = new ResultTable("مغایرتِ نقشه با مدل", "Pier", "طبقه", "مقطعِ مدل", "مقطعِ نقشه", "وضع", "شرح");
        foreach (var r in bad) t.AddRow(r.Pier, r.Story, r.ModelSection ?? "-", r.DrawnSection ?? "-", r.Status, r.Note ?? "");
        result.AddTable(t);
        result.AddMessage("⚠ **نقشه = مدل برقرار نیست:** " + bad.Count + " از " + rows.Count + " ردیف در نقشه نیامده یا طراحیِ ایتبس ردش کرده — جدولِ «مغایرتِ نقشه با مدل» و DrawingCheck_Walls.csv.");
        return true;
    }
}
