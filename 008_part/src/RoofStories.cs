using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Etabs.Sdk;

using ETABSv1;

/// <summary>
/// بام و خرپشته را از روی ترازِ طبقه\u200Cها، نام، بارِ بام و وزن می\u200Cشناسد و ارتفاعِ ساختمان (H) و تعدادِ طبقات را طبقِ
/// استاندارد ۲۸۰۰ تعیین می\u200Cکند: خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام در H می\u200Cآید. در ویرایش ۴ خرپشتهٔ سبک بخشی از بام است؛
/// در ویرایش ۵ خرپشته در توزیعِ برش همیشه طبقهٔ مستقل است. ترتیبِ نشانه\u200Cها: نام ← بارِ بام ← وزن ← بالاترین تراز.
/// مقادیرِ فرم را عوض نمی\u200Cکند و فقط هشدار می\u200Cدهد؛ Top Story ِ الگوهای زلزله را در صورتِ درخواست اصلاح می\u200Cکند.
/// </summary>
public static class RoofStories
{
    /// <summary>سهمِ خرپشته از وزنِ بامِ طبقه که طبقهٔ مستقل می\u200Cشود «بیش از ۲۵٪» است.</summary>
    public const double PenthouseWeightShare = .25;

    /// <summary>حدّاکثرِ تعدادِ ترازهای بالای بام که خرپشته شمرده می\u200Cشوند.</summary>
    public const int MaxPenthouseLevels = 2;

    /// <summary>سهمِ مساحتِ بام که با بارِ پوسته پوشانده شده تا «حاویِ بار» حساب شود.</summary>
    private const double RoofLoadedShare = .5;

    /// <summary>جدولِ الگوهای زلزلهٔ خودکار با ضریبِ کاربر.</summary>
    public const string AutoSeismicTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";

    /// <summary>هشدارِ ۲۸۰۰ ویرایش ۵ وقتی الگوهای زلزله تا زیرِ بام می\u200Cآیند: خرپشته در توزیعِ برش همیشه طبقهٔ مستقل است ← Top Story باید بالاترین تراز باشد.</summary>
    private const string TopStoryWarningPrefix =
        "⚠ تبصرهٔ بندِ ۳-۹-۳ (رابطهٔ ۳-۱۳): خرپشته در توزیعِ برش همیشه طبقهٔ مستقل است، پس Top Story ِ الگوهای زلزله باید ";

    /// <summary>هشدارِ ۲۸۰۰ ویرایش ۴ وقتی الگوهای زلزله تا زیرِ بام می\u200Cآیند: سبک بودنِ خرپشته (≤ ٪۲۵ وزن) آن را بخشی از بام می\u200Cکند ← Top Story باید خودِ بام باشد.</summary>
    private const string TopStoryWarningPrefix4 =
        "⚠ تبصرهٔ بندِ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴: خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام طبقهٔ مستقل است، وگرنه بخشی از بام؛ پس Top Story ِ الگوهای زلزله باید ";

    /// <summary>نتیجهٔ آخرین بار.</summary>
    public static RoofStoriesOutcome Last { get; private set; }

    /// <summary>
    /// Clears the cache so the next Get reads the model again.
    /// </summary>
    public static void Reset() => Last = null;

    /// <summary>نتیجهٔ خوانده\u200Cشده را تا Reset نگه می\u200Cدارد؛ وگرنه بام و خرپشته را دوباره تشخیص می\u200Cدهد.</summary>
    public static RoofStoriesOutcome Get(ControlContext ctx, cSapModel sap, string baseStoryName)
    {
        // Only a successful read is cached. A failed one has Read false, so the next call detects
        // again.
        if (Last != null && Last.Read) return Last;
        Last = Detect(ctx, sap, baseStoryName);
        return Last;
    }

    private static RoofStoriesOutcome Detect(ControlContext ctx, cSapModel sap, string baseStoryName)
    {
        var o = new RoofStoriesOutcome();
        // ۲۸۰۰ ویرایش ۴ (اکسل) یا ویرایش ۵ (نمونه) — تعریفِ H و طبقهٔ مستقلِ خرپشته در توزیعِ برش عوض می\u200Cشود.
        o.Edition = ctx.Is2800Edition4 ? 4 : 5;
        eUnits old = eUnits.N_m_C;
        // If the current units cannot be read, N_m_C is what gets restored afterwards.
        try { old = sap.GetPresentUnits(); } catch { }
        try
        {
            // Elevations and heights are read in metres; H is later compared with the form value
            // in metres.
            sap.SetPresentUnits(eUnits.N_m_C);
            int n = 0; string[] names = null; double[] elev = null; double[] height = null; double[] mass = null;
            bool[] gradeF = null, active = null; string[] similar = null;
            sap.Story.GetStories(ref n, ref names, ref elev, ref height, ref gradeF, ref similar, ref active, ref mass);
            var levels = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Guards arrays of different lengths. A repeated name, compared case-insensitively,
            // keeps the later elevation.
            int m = Math.Min(names == null ? 0 : names.Length, elev == null ? 0 : elev.Length);
            for (int i = 0; i < m; i++) levels[names[i]] = elev[i];
            if (levels.Count == 0)
            {
                o.Problem = "ترازِ طبقه\u200Cها خوانده نشد";
                return o;
            }
            double topOfBase = TopOfBase(levels, baseStoryName);
            // The base level itself is excluded; the 1e-6 tolerance keeps a level at the same
            // elevation from counting as above. Ascending order makes Rows[0] the lowest counted
            // level and Last() the top level.
            var above = levels.Where(kv => kv.Value > topOfBase + 1e-6).OrderBy(kv => kv.Value).ToList();
            if (above.Count == 0)
            {
                o.Problem = "ترازی بالای ترازِ پایه نیست";
                return o;
            }
            // Elevation is stored relative to the top of the base, so H is a height above the
            // base, not an absolute level.
            foreach (var kv in above) o.Rows.Add(new RoofStoryRow { Story = kv.Key, Elevation = kv.Value - topOfBase });
            // Cannot hit duplicate keys, because levels already merged names case-insensitively.
            var row = o.Rows.ToDictionary(r => r.Story, StringComparer.OrdinalIgnoreCase);
            o.TopLevel = o.Rows.Last().Story;

            bool haveMass = ReadMass(ctx, row);
            ReadArea(ctx, row);
            ReadRoofLoads(ctx, row);

            // بام و حداکثر دو خرپشته — پس سه ترازِ بالایی کافی است
            int look = Math.Min(o.Rows.Count, 3);
            var top = o.Rows.Skip(o.Rows.Count - look).ToList();
            // LastOrDefault makes the highest roof-named level among the top three win.
            var namedBy = top.LastOrDefault(r => LooksRoof(r.Story));
            string byName = namedBy == null ? null : namedBy.Story;
            // FirstOrDefault makes the lowest roof-loaded level among the top three win.
            var byLoad = top.FirstOrDefault(r => r.RoofLoaded);
            string byLoadStory = byLoad == null ? null : byLoad.Story;
            string byWeight = null;
            // Walks down from the highest level through at most three levels. The first level
            // whose mass is at least 25% of the level below it is taken as the roof. Example:
            // masses 1000, 900, 150 from the bottom up; 150 < 0.25·900 = 225, so move down; 900 ≥
            // 0.25·1000 = 250, so the middle level is the roof. A level below with zero mass never
            // qualifies.
            if (haveMass)
                for (int i = o.Rows.Count - 1; i >= o.Rows.Count - look && i >= 0; i--)
                {
                    // Reaching index 0 means nothing lies below to compare against, so the lowest
                    // level above the base becomes the roof.
                    if (i == 0) { byWeight = o.Rows[0].Story; break; }          // پایین\u200Cترین تراز
                    var below = o.Rows[i - 1];
                    if (below.Mass > 0 && o.Rows[i].Mass >= PenthouseWeightShare * below.Mass) { byWeight = o.Rows[i].Story; break; }
                }

            // Cue priority is name, then roof load, then weight, then the top level. A
            // lower-priority cue only produces a disagreement warning below.
            if (byName != null) { o.Roof = byName; o.Source = "نامِ تراز"; }
            else if (byLoadStory != null) { o.Roof = byLoadStory; o.Source = "بارِ بام روی دال\u200Cها"; }
            else if (byWeight != null) { o.Roof = byWeight; o.Source = "وزن (≥ ۲۵٪ ِ ترازِ زیرین)"; }
            else
            {
                o.Roof = o.TopLevel;
                o.Source = "بالاترین تراز (نشانهٔ دیگری نبود)";
                o.Warnings.Add("⚠ بام از نام، بارِ بام یا وزن شناخته نشد؛ بالاترین تراز بام فرض شد.");
            }
            foreach (var key in new[] { Tuple.Create("نام", byName), Tuple.Create("بارِ بام", byLoadStory), Tuple.Create("وزن", byWeight) })
                if (key.Item2 != null && !string.Equals(key.Item2, o.Roof, StringComparison.OrdinalIgnoreCase))
                    o.Warnings.Add("⚠ نشانهٔ «" + key.Item1 + "» بام را " + key.Item2 + " نشان می\u200Cدهد، ولی بام از «" + o.Source + "» " + o.Roof + " شد — وارسی شود.");

            // Must run before the form and Top Story checks, which read Penthouses, Height,
            // counted stories and SeismicTopStory.
            AboveRoof(o, haveMass);

            FormWarnings(ctx, o);
            TopStoryWarnings(ctx, o);
            // Read is set only after every step succeeded. An exception leaves it false and
            // records Problem instead.
            o.Read = true;
            ctx.Log("🏠 بام و خرپشته (۲۸۰۰): بام " + o.Roof + " (" + o.Source + ")" + (o.Penthouses.Count > 0 ? "، خرپشته: " + string.Join("، ", o.Penthouses) : "، بی\u200Cخرپشته") + " — H = " + o.Height.ToString("0.00", CultureInfo.InvariantCulture) + " m تا " + o.HeightTop);
            foreach (var w in o.Warnings) ctx.Log("   " + w);
        }
        catch (Exception ex) { o.Problem = "تشخیصِ بام و خرپشته: " + ex.Message; ctx.Log("⚠ " + o.Problem); }
        finally { try { sap.SetPresentUnits(old); } catch { } }
        return o;
    }

    /// <summary>
    /// ترازهای بالای بام را خرپشته می\u200Cگیرد؛ H تا خودِ بام است و هر خرپشته\u200Cای که وزنش بیش از ۲۵٪ ِ وزنِ بام باشد در H می\u200Cآید.
    /// نام\u200Cها را تغییر نمی\u200Cدهد. بدونِ جرمِ طبقه\u200Cها H تا بام گرفته می\u200Cشود.
    /// </summary>
    public static void AboveRoof(RoofStoriesOutcome o, bool haveMass)
    {
        // Precondition: o.Roof must name a row, otherwise bi is -1 and the next line throws.
        // Detect only passes names taken from Rows.
        int bi = o.Rows.FindIndex(r => string.Equals(r.Story, o.Roof, StringComparison.OrdinalIgnoreCase));
        var roof = o.Rows[bi];
        roof.Role = "بام";
        // Counts levels from the first one above the base up to and including the roof.
        o.StoriesToRoof = bi + 1;
        o.HeightTop = roof.Story;
        for (int i = bi + 1; i < o.Rows.Count; i++)
        {
            var r = o.Rows[i];
            r.Role = "خرپشته";
            o.Penthouses.Add(r.Story);
            // The share here is against the roof's mass, not the level just below. Roof 800 and
            // penthouse 240 give 0.30 > 0.25, so it counts in H. Exactly 25% stays out because the
            // test is strict. Without mass, MassToRoof and InHeight are left untouched.
            if (haveMass && roof.Mass > 0) { r.MassToRoof = r.Mass / roof.Mass; r.InHeight = r.MassToRoof > PenthouseWeightShare; }
            // HeightTop only moves up. A heavy upper penthouse raises H even when a lighter one
            // lies between it and the roof.
            if (r.InHeight) o.HeightTop = r.Story;
        }
        if (o.Penthouses.Count > MaxPenthouseLevels) o.Warnings.Add("⚠ " + o.Penthouses.Count + " تراز بالای بام (" + o.Roof + ") است؛ خرپشته حداکثر " + MaxPenthouseLevels + " تراز است — تشخیصِ بام وارسی شود.");
        if (!haveMass && o.Penthouses.Count > 0)
            o.Warnings.Add("⚠ جرمِ طبقه\u200Cها خوانده نشد؛ سهمِ وزنِ خرپشته از بام (تعریفِ ارتفاعِ ساختمان) سنجیده نشد و H تا بام گرفته شد.");
        var top = o.Rows.First(r => string.Equals(r.Story, o.HeightTop, StringComparison.OrdinalIgnoreCase));
        o.Height = top.Elevation;
        o.StoriesToHeightTop = o.Rows.IndexOf(top) + 1;
        Classify(o, haveMass);
    }

    /// <summary>
    /// در ۲۸۰۰ ویرایش ۴ خرپشتهٔ سبک (وزن ≤ ۲۵٪ ِ بام) بخشی از بام است و در شمارشِ طبقات نمی\u200Cآید؛ بقیه طبقهٔ شمارش\u200Cشده\u200Cاند و
    /// Top Story ِ الگوهای زلزله آخرینِ آن\u200Cهاست. در ویرایش ۵ خرپشته همیشه طبقهٔ مستقل است. نتیجه را هشدار می\u200Cدهد.
    /// </summary>
    public static void Classify(RoofStoriesOutcome o, bool haveMass)
    {
        // Cleared so a repeated call does not accumulate entries.
        o.LightPenthouses.Clear();
        o.CountedStories.Clear();
        foreach (var r in o.Rows)
        {
            // A penthouse is part of the roof only in edition 4, with mass read and not in H.
            // Without mass every penthouse is counted, which is the conservative side.
            r.PartOfRoof = o.IsEdition4 && haveMass && r.Role == "خرپشته" && !r.InHeight;
            if (r.PartOfRoof) o.LightPenthouses.Add(r.Story); else o.CountedStories.Add(r.Story);
        }
        // In edition 5 nothing is part of the roof, so this is always the top level. In edition 4
        // it is the highest counted level, which may be a heavy penthouse above a light one.
        o.SeismicTopStory = o.CountedStories.Count > 0 ? o.CountedStories.Last() : o.TopLevel;
        // Edition 5 or no penthouse: the classification stands and no edition-4 warning applies.
        if (!o.IsEdition4 || o.Penthouses.Count == 0) return;      // ویرایش ۵: خرپشته همیشه طبقهٔ مستقل
        if (!haveMass)
        {
            o.Warnings.Add("⚠ ۲۸۰۰ ویرایش ۴ (تبصرهٔ ۳-۳-۶): جرمِ طبقه\u200Cها خوانده نشد؛ سبک یا سنگین بودنِ خرپشته (۲۵٪ ِ وزنِ بام) سنجیده نشد و خرپشته (" + string.Join("، ", o.Penthouses) + ") طبقهٔ مستقل گرفته شد (سمتِ اطمینان).");
            return;
        }
        if (o.LightPenthouses.Count > 0)
            o.Warnings.Add("⚠ ۲۸۰۰ ویرایش ۴ (تبصرهٔ ۳-۳-۶): خرپشتهٔ سبک (" + string.Join("، ", o.LightPenthouses) + "، وزن ≤ ۲۵٪ ِ بام) بخشی از بام است: Top Story ِ الگوهای زلزله " + o.SeismicTopStory + " است و وزنِ خرپشتهٔ سبک در W نیامده؛ در شمارشِ طبقه، دریفت، نرمی، پیچش، ρ و Aj طبقه حساب نمی\u200Cشود.");
    }

    /// <summary>
    /// ترازِ پایه: ترازِ طبقهٔ زیرِ طبقهٔ پایه\u200Cای که نامش داده شده؛ اگر نامی داده نشده یا زیرش ترازی نیست، پایین\u200Cترین تراز.
    /// </summary>
    public static double TopOfBase(Dictionary<string, double> levels, string baseStoryName)
    {
        string under = null;
        if (!string.IsNullOrEmpty(baseStoryName) && levels.ContainsKey(baseStoryName))
        {
            double baseElev = levels[baseStoryName];
            // The nearest level strictly below the named base story. Example: BASE 0, STORY1 3.2,
            // STORY2 6.4 with base STORY1 gives 0, so STORY1 is the first counted level.
            under = levels.Where(kv => kv.Value < baseElev - 1e-6).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
        }
        // With no name, an unknown name or nothing below it, the lowest level is the base and is
        // itself not counted. Min throws on an empty dictionary, so levels must be non-empty.
        return under == null ? levels.Values.Min() : levels[under];
    }

    // ---------------------- Helpers ----------------------
    private static bool LooksRoof(string story) { var u = (story ?? "").ToUpperInvariant(); return (u.Contains("ROOF") || u.Contains("بام")) && !u.Contains("PEN"); }

    /// <summary>
    /// Any failure to read a table is treated as the table being absent.
    /// </summary>
    private static Table TryTable(ControlContext ctx, string name) { try { return ctx.Etabs.GetTable(name); } catch { return null; } }

    /// <summary>
    /// Takes the first of the alternative column names present. A missing column yields an empty
    /// string, which matches no story.
    /// </summary>
    private static string Cell(Table t, int i, params string[] cols) { foreach (var c in cols) if (t.Has(c)) return (t.Get(i, c) ?? "").Trim(); return ""; }

    private static bool ReadMass(ControlContext ctx, Dictionary<string, RoofStoryRow> row)
    {
        // جرمِ هر طبقه از جدولِ «Mass Summary by Story» (ستونِ UX).
        var t = TryTable(ctx, "Mass Summary by Story");
        // Without the table no mass is known, and the weight cue and 25% tests are skipped.
        if (t == null) return false;
        bool any = false;
        for (int i = 0; i < t.RowCount; i++)
            if (row.TryGetValue(Cell(t, i, "Story"), out var r))
            {
                r.Mass = t.GetNumber(i, "UX", 0);
                // Returns true only if some level got a positive mass. All zeros count as no mass.
                any |= r.Mass > 0;
            }
        return any;
    }

    private static void ReadArea(ControlContext ctx, Dictionary<string, RoofStoryRow> row)
    {
        // سطحِ کفِ هر طبقه از جمعِ سطحِ دال\u200Cها (m²)
        var t = TryTable(ctx, "Floor Object Connectivity");
        if (t == null) return;
        for (int i = 0; i < t.RowCount; i++)
            if (row.TryGetValue(Cell(t, i, "Story"), out var r)) r.Area += Math.Abs(t.GetNumber(i, "Area", 0));
    }

    /// <summary>طبقه\u200Cای که دست\u200Cکم نیمی از سطحِ دال\u200Cهایش بارِ بام/برف یا مجموعه\u200Cبارِ بام دارد «حاویِ بارِ بام» علامت می\u200Cخورد.</summary>
    private static void ReadRoofLoads(ControlContext ctx, Dictionary<string, RoofStoryRow> row)
    {
        var fo = TryTable(ctx, "Floor Object Connectivity");
        if (fo == null) return;
        var area = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);      // دالِ بام ← طبقه
        var floorArea = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); // سطحِ دالِ بام
        for (int i = 0; i < fo.RowCount; i++)
        {
            string f = Cell(fo, i, "Unique Name", "UniqueName");
            if (f.Length == 0) continue;
            // A repeated unique name keeps the later story and area.
            area[f] = Cell(fo, i, "Story");
            floorArea[f] = Math.Abs(fo.GetNumber(i, "Area", 0));
        }
        var rp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);                    // الگوهای بام/برف
        var lp = TryTable(ctx, "Load Pattern Definitions");
        if (lp != null) for (int i = 0; i < lp.RowCount; i++)
            {
                string ty = Cell(lp, i, "Type").ToLowerInvariant();
                // Matches load pattern types containing roof or snow in any case.
                if (ty.Contains("roof") || ty.Contains("snow")) rp.Add(Cell(lp, i, "Name"));
            }
        var sloads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);                // مجموعه\u200Cبارهای بام از روی نام و نوع\u200Cبار
        var shell = TryTable(ctx, "Shell Uniform Load Sets");
        if (shell != null) for (int i = 0; i < shell.RowCount; i++)
            {
                string nm = Cell(shell, i, "Name");
                if (LooksRoof(nm) || rp.Contains(Cell(shell, i, "Load Pattern"))) sloads.Add(nm);
            }
        var roofAreas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);             // دالِ بام
        var aut = TryTable(ctx, "Area Load Assignments - Uniform Load Sets");
        if (aut != null) for (int i = 0; i < aut.RowCount; i++)
            {
                string set = Cell(aut, i, "Load Set");
                // A slab counts as roof-loaded if its load set is roof-named or uses a roof or
                // snow pattern.
                if (sloads.Contains(set) || LooksRoof(set)) roofAreas.Add(Cell(aut, i, "UniqueName", "Unique Name"));
            }
        if (rp.Count > 0)
        {
            var au = TryTable(ctx, "Area Load Assignments - Uniform");
            if (au != null) for (int i = 0; i < au.RowCount; i++)
                    if (rp.Contains(Cell(au, i, "Load Pattern"))) roofAreas.Add(Cell(au, i, "UniqueName", "Unique Name"));
        }
        var all = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);        // سطحِ کلِ دالِ طبقه
        var loaded = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);     // سطحِ دال\u200Cهای حاویِ بار
        foreach (var kv in area)
        {
            // Always present, because floorArea is filled with every key of area.
            double a = floorArea[kv.Key];
            all[kv.Value] = (all.TryGetValue(kv.Value, out var p1) ? p1 : 0) + a;
            if (roofAreas.Contains(kv.Key)) loaded[kv.Value] = (loaded.TryGetValue(kv.Value, out var p2) ? p2 : 0) + a;
        }
        foreach (var r in row.Values)
            if (all.TryGetValue(r.Story, out var a) && a > 0 && loaded.TryGetValue(r.Story, out var l2)) r.RoofLoaded = l2 >= RoofLoadedShare * a;
    }

    /// <summary>نام\u200Cهای خوانده از فرم (IgnoreStory و TrussFloorName) را با مدل می\u200Cسنجد و ارتفاع و تعداد طبقات را کنترل می\u200Cکند (بند ۳-۳-۴ و تبصرهٔ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴).</summary>
    private static void FormWarnings(ControlContext ctx, RoofStoriesOutcome o)
    {
        var penth = new HashSet<string>(o.Penthouses, StringComparer.OrdinalIgnoreCase);
        string penthStr = o.Penthouses.Count == 0 ? "بی\u200Cخرپشته" : string.Join("، ", o.Penthouses);
        var light = new HashSet<string>(o.LightPenthouses, StringComparer.OrdinalIgnoreCase);   // خرپشتهٔ سبک = بخشی از بام در ۲۸۰۰ ویرایش ۴
        string lightStr = o.LightPenthouses.Count == 0 ? "بی\u200Cخرپشتهٔ سبک" : string.Join("، ", o.LightPenthouses);
        foreach (string key in new[] { "IgnoreStory", "TrussFloorName" })
        {
            string s = ctx.GetText(key, "");
            if (string.IsNullOrWhiteSpace(s)) continue;
            // Entries may be split by comma, Arabic comma or semicolon. Entries starting with "("
            // are ignored. Comparison is as a case-insensitive set, so order and repeats do not
            // matter.
            var parts = new HashSet<string>(s.Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("(")), StringComparer.OrdinalIgnoreCase);
            // Only IgnoreStory in edition 4 is compared with light penthouses. TrussFloorName is
            // always compared with all penthouses.
            bool f4 = o.IsEdition4 && key == "IgnoreStory";                             // در ویرایش ۴ «طبقه ایگنور» با خرپشتهٔ سبک سنجیده می\u200Cشود
            var expected = f4 ? light : penth;
            if (parts.Count == 0 && expected.Count == 0) continue;
            if (!parts.SetEquals(expected))
                o.Warnings.Add(f4
                    ? "⚠ «طبقه ایگنور» ِ فرم «" + s + "» است، ولی طبقِ تبصرهٔ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴ خرپشتهٔ سبک (بخشی از بام) " + lightStr + " است — مقدارِ فرم عوض نشد."
                    : "⚠ «" + (key == "IgnoreStory" ? "طبقه ایگنور" : "طبقهٔ خرپشته") + "» ِ فرم «" + s + "» است، ولی مدل خرپشته را " + penthStr + " نشان می\u200Cدهد — مقدارِ فرم عوض نشد.");
        }
        // Zero means not entered. Differences up to 5 cm are accepted.
        double h = ctx.GetNumber("BuildingHeightMeters", 0);
        if (h > 0 && Math.Abs(h - o.Height) > .05)
            o.Warnings.Add("⚠ «ارتفاعِ ساختمان» ِ فرم " + h.ToString("0.00", CultureInfo.InvariantCulture) +
                " m است، ولی طبقِ تعریفِ ۲۸۰۰ (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام) H = " + o.Height.ToString("0.00", CultureInfo.InvariantCulture) + " m تا " + o.HeightTop + " است.");
        double c = ctx.GetNumber("FloorCount", 0);
        // Edition 4 compares with stories up to SeismicTopStory. Edition 5 compares with stories
        // up to the roof, with penthouses excluded.
        if (o.IsEdition4)                                                              // طبقِ ویرایش ۴: خرپشتهٔ سبک جزو طبقات نیست
        {
            if (c > 0 && (int)Math.Round(c) != o.CountedStoryCount)
                o.Warnings.Add("⚠ «تعداد طبقات» ِ فرم " + (int)Math.Round(c) + " است، ولی طبقِ ۲۸۰۰ ویرایش ۴ از ترازِ پایه تا " +
                    o.SeismicTopStory + " " + o.CountedStoryCount + " طبقه است (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام طبقه است" +
                    (o.LightPenthouses.Count > 0 ? "؛ " + string.Join("، ", o.LightPenthouses) + " بخشی از بام" : "") + ").");
        }
        else if (c > 0 && (int)Math.Round(c) != o.StoriesToRoof)
            o.Warnings.Add("⚠ «تعداد طبقات» ِ فرم " + (int)Math.Round(c) + " است، ولی از ترازِ پایه تا بام (" + o.Roof + ") " + o.StoriesToRoof + " طبقه است" +
                (o.Penthouses.Count > 0 ? " (به\u200Cاضافهٔ " + o.Penthouses.Count + " ترازِ خرپشته)" : "") + ".");
    }

    /// <summary>
    /// وقتی خرپشته طبقهٔ مستقل است (۲۸۰۰ ویرایش ۵ یا ویرایش ۴ با خرپشتهٔ سنگین) الگوهای زلزله باید تا بالاترین تراز بالا
    /// روند؛ ویرایش ۴ با خرپشتهٔ سبک تا خودِ بام. اگر جای دیگری مانده\u200Cاند هشدار می\u200Cدهد.
    /// </summary>
    private static void TopStoryWarnings(ControlContext ctx, RoofStoriesOutcome o)
    {
        var t = TryTable(ctx, AutoSeismicTable);
        // Without the table or its Top Story column no check is made.
        if (t == null || !t.Has("Top Story")) return;
        var pats = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < t.RowCount; i++) pats.Add(new KeyValuePair<string, string>(Cell(t, i, "Name"), Cell(t, i, "Top Story")));
        TopStoryCheck(o, pats);
    }

    /// <summary>
    /// Top Story ِ هر الگو را با بالاترین طبقهٔ شمارش\u200Cشده مقایسه می\u200Cکند و الگوهای ناهمخوان را با هشدارِ بند ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴/بند ۳-۹-۳ ِ ویرایش ۵ ثبت می\u200Cکند.
    /// </summary>
    public static void TopStoryCheck(RoofStoriesOutcome o, IEnumerable<KeyValuePair<string, string>> patterns)
    {
        foreach (var kv in patterns)
        {
            string cur = (kv.Value ?? "").Trim();
            // Any difference is recorded, not only a lower Top Story. An empty value is skipped,
            // and a repeated pattern name keeps the last value.
            if (cur.Length > 0 && !string.Equals(cur, o.SeismicTopStory, StringComparison.OrdinalIgnoreCase))
                o.LowTopStory[kv.Key] = cur;
        }
        // All mismatches go into one warning. Its prefix is what FixTopStory uses to remove it.
        if (o.LowTopStory.Count > 0)
            o.Warnings.Add(TopStoryWarningPrefixOf(o) + o.SeismicTopStory + " باشد؛ این\u200Cها " + (o.IsEdition4 ? "جای دیگری\u200Cاند" : "پایین\u200Cترند") + ": " +
                string.Join("، ", o.LowTopStory.Select(kv => kv.Key + " تا " + kv.Value)) + ".");
    }

    private static string TopStoryWarningPrefixOf(RoofStoriesOutcome o) => o.IsEdition4 ? TopStoryWarningPrefix4 : TopStoryWarningPrefix;

    /// <summary>
    /// Top Story ِ الگوهای زلزلهٔ ناهمخوان را از راهِ جدولِ ویرایش\u200Cپذیرِ الگوهای زلزله به بالاترین طبقهٔ شمارش\u200Cشده می\u200Cبرد؛
    /// الگوهای خودکار (Is Auto Load = Yes) و الگوهای شماره\u200Cدار «(m/n)» دست نمی\u200Cخورند. فقط یک بار اجرا می\u200Cشود.
    /// </summary>
    public static bool FixTopStory(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        var o = Last;
        if (o == null || !o.Read || o.LowTopStory.Count == 0 || o.TopStoryFixed) return false;
        // Set before trying, so a failed or empty attempt is not retried in this session.
        o.TopStoryFixed = true;
        try
        {
            string file = Path.Combine(workingDirectory, "TopStory_AutoSeismic.csv");
            int ftType = 0;
            int nPat = 0;
            string[] pats = null;                                       // همهٔ الگوها برای نمایش انتخاب می\u200Cشوند تا جدول کامل خوانده شود
            if (sap.LoadPatterns.GetNameList(ref nPat, ref pats) == 0 && pats != null && pats.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pats);
            // A nonzero return from the ETABS API means failure.
            if (sap.DatabaseTables.GetTableForEditingCSVFile(AutoSeismicTable, "", ref ftType, file, ",") != 0 || !File.Exists(file))
            { o.Warnings.Add("⚠ جدولِ الگوهای زلزله برای اصلاحِ Top Story گرفته نشد — اصلاح نشد."); return false; }
            string[] lines = File.ReadAllLines(file);
            if (lines.Length < 2) return false;
            var headers = lines[0].Split(',');
            // Headers are matched trimmed, unquoted and case-insensitive. The Is Auto Load column
            // is optional.
            int nameCol = Array.FindIndex(headers, x => x.Trim().Trim('"').Equals("Name", StringComparison.OrdinalIgnoreCase));
            int topCol = Array.FindIndex(headers, x => x.Trim().Trim('"').Equals("Top Story", StringComparison.OrdinalIgnoreCase));
            int autoCol = Array.FindIndex(headers, x => x.Trim().Trim('"').Equals("Is Auto Load", StringComparison.OrdinalIgnoreCase));
            if (nameCol < 0 || topCol < 0) { o.Warnings.Add("⚠ ستونِ Top Story در جدولِ الگوهای زلزله نیست — اصلاح نشد."); return false; }
            var changed = new List<string>();
            var outLines = new List<string> { lines[0] };
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var f = lines[i].Split(',');
                string pname = f.Length > nameCol ? f[nameCol].Trim().Trim('"') : "";
                // الگوهای خودکار (Is Auto Load = Yes) و الگوهای شماره\u200Cدار «(m/n)» دست\u200Cنخورده می\u200Cمانند.
                bool isAuto = autoCol >= 0 && f.Length > autoCol && f[autoCol].Trim().Trim('"').Equals("Yes", StringComparison.OrdinalIgnoreCase);
                bool numbered = System.Text.RegularExpressions.Regex.IsMatch(pname, @"\(\d+/\d+\)$");
                if (isAuto || numbered) { outLines.Add(lines[i]); continue; }
                // Only patterns recorded as mismatched and rows long enough to hold both columns
                // are rewritten.
                if (f.Length > Math.Max(nameCol, topCol) && o.LowTopStory.ContainsKey(pname))
                {
                    changed.Add(pname + ": " + f[topCol].Trim() + " ← " + o.SeismicTopStory);
                    f[topCol] = o.SeismicTopStory;
                    outLines.Add(string.Join(",", f));
                    continue;
                }
                outLines.Add(lines[i]);
            }
            // No rewritten row means the model is not touched.
            if (changed.Count == 0) return false;
            // The model is unlocked before the edited table is applied.
            sap.SetModelIsLocked(false);
            File.WriteAllLines(file, outLines.ToArray());
            if (sap.DatabaseTables.SetTableForEditingCSVFile(AutoSeismicTable, ref ftType, file, ",") != 0)
            { o.Warnings.Add("⚠ اصلاحِ Top Story به ایتبس نرسید (SetTableForEditing)."); return false; }
            int ferr = 0, werr = 0, fw = 0, rr = 0;
            string fmsg = "";
            // Any fatal error or warning counted by ETABS is treated as failure.
            if (sap.DatabaseTables.ApplyEditedTables(true, ref ferr, ref werr, ref fw, ref rr, ref fmsg) != 0 || ferr > 0 || werr > 0)
            { o.Warnings.Add("⚠ اصلاحِ Top Story در ایتبس خطا داد: " + (fmsg ?? "").Trim()); return false; }
            o.LowTopStory.Clear();
            string prefix = TopStoryWarningPrefixOf(o);
            // The combined Top Story warning is dropped once the patterns were moved.
            o.Warnings.RemoveAll(w => w.StartsWith(prefix));
            o.Changes.Add(o.IsEdition4
                ? "✔ Top Story ِ الگوهای زلزله " + o.SeismicTopStory + " شد — تبصرهٔ بندِ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴ (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام طبقهٔ مستقل، وگرنه بخشی از بام): " + string.Join("، ", changed) + "."
                : "✔ Top Story ِ الگوهای زلزله به بالاترین تراز (" + o.TopLevel + ") برده شد — تبصرهٔ بندِ ۳-۹-۳ ِ ۲۸۰۰ ویرایش ۵ (خرپشته در توزیعِ برش همیشه طبقهٔ مستقل): " + string.Join("، ", changed) + ".");
            ctx.Log("   " + o.Changes.Last());
            return true;
        }
        catch (Exception ex) { o.Warnings.Add("⚠ اصلاحِ Top Story: " + ex.Message); return false; }
    }

    public static ResultTable Table(RoofStoriesOutcome o)
    {
        var t = new ResultTable(o != null && o.IsEdition4 ? "بام و خرپشته — تعریفِ ارتفاعِ ساختمان و تبصرهٔ بندِ ۳-۳-۶ (۲۸۰۰ ویرایش ۴)" : "بام و خرپشته — تعریفِ ارتفاعِ ساختمان و تبصرهٔ رابطهٔ ۳-۱۳ (۲۸۰۰ ویرایش ۵)", "تراز", "ارتفاع از پایه (m)", "سطحِ کف (m²)", "جرم", "بارِ بام", "نقش", "وزن ÷ بام", "در H");
        if (o == null || !o.Read)
        {
            t.AddRow("—", "—", "—", "—", "—", "—", "—", o != null ? (o.Problem ?? "بررسی نشد") : "بررسی نشد");
            return t;
        }
        // Rows are listed top-down.
        for (int i = o.Rows.Count - 1; i >= 0; i--)
        {
            var r = o.Rows[i];
            t.AddRow(r.Story, r.Elevation.ToString("0.00", CultureInfo.InvariantCulture), r.Area > 0 ? r.Area.ToString("0.0", CultureInfo.InvariantCulture) : "—", r.Mass > 0 ? r.Mass.ToString("0.0", CultureInfo.InvariantCulture) : "—", r.RoofLoaded ? "دارد" : "—",
                r.Role.Length == 0 ? "—" : (r.PartOfRoof ? r.Role + " (بخشی از بام)" : r.Role), double.IsNaN(r.MassToRoof) ? "—" : (r.MassToRoof * 100).ToString("0.0", CultureInfo.InvariantCulture) + "٪",
                r.Role == "خرپشته" ? (r.InHeight ? "می\u200Cآید" : "نمی\u200Cآید") : "—");
        }
        return t;
    }

    public static string Summary(RoofStoriesOutcome o)
    {
        // Empty when detection did not complete.
        if (o == null || !o.Read) return "";
        return "🏠 بام " + o.Roof + " (از " + o.Source + ")" + (o.Penthouses.Count > 0 ? "؛ خرپشته: " + string.Join("، ", o.Penthouses) : "؛ بی\u200Cخرپشته")
            + string.Format(CultureInfo.InvariantCulture, "؛ ارتفاعِ ساختمان H = {0:0.00} m تا {1}", o.Height, o.HeightTop)
            + (o.IsEdition4
                ? "؛ " + o.CountedStoryCount + " طبقه تا " + o.SeismicTopStory + " (۲۸۰۰ ویرایش ۴: خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام در H می\u200Cآید و طبقهٔ مستقل است؛ وگرنه بخشی از بام)."
                : " (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام در H می\u200Cآید؛ در توزیعِ برش همیشه طبقهٔ مستقل).");
    }
}
