/*
 * Creates two temporary Quake load patterns with free names, gives each one a user-load row per
 * story on the model's first diaphragm, then rewrites their forces so that only one chosen story
 * is loaded. EnsurePatterns must run before ApplyToStory, because ApplyToStory finds its rows
 * through the static PatternX and PatternY names. RemoveCreated, at the end, deletes whatever
 * names are listed in Created. Every table change is a round trip through Read and Write: the
 * editable table comes in as a CSV string with a version number, is split into a header and rows,
 * edited in place, joined again and applied.
 */
using Etabs.Sdk;
using ETABSv1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// الگوهای بارِ موقتِ زلزلهٔ کاربری برای سنجشِ سختیِ طبقه: یک جفت الگو (X و Y) که بارشان روی
/// نخستین دیافراگمِ هر طبقه می‌نشیند.
/// </summary>
public static class UserLoads
{
    /// <summary>
    /// Used as the table key by both Read and Write, and must match the ETABS table name exactly.
    /// </summary>
    public const string UserLoadsTable = "Load Pattern Definitions - Auto Seismic - User Loads";

    /// <summary>نام‌های پایه؛ اگر مدل همین نام را داشته باشد پسوند «_۲» و الی آخر.</summary>
    private const string BaseX = "EP_STIFF_X";
    private const string BaseY = "EP_STIFF_Y";

    /// <summary>نامِ پایه اگر آزاد باشد؛ وگرنه پسوندِ «_عدد» تا نامِ آزاد به دست آید.</summary>
    private static string Unique(string baseName, HashSet<string> taken)
    {
        // The set comes from the caller and is case-insensitive; for example, if EP_STIFF_X and
        // EP_STIFF_X_2 are both taken, the result is EP_STIFF_X_3.
        if (!taken.Contains(baseName)) return baseName;
        int i = 2;
        while (taken.Contains(baseName + "_" + i)) i++;
        return baseName + "_" + i;
    }

    /// <summary>
    /// These static names are shared state: EnsurePatterns overwrites them and ApplyToStory relies
    /// on them to find its rows.
    /// </summary>
    public static string PatternX = BaseX;
    public static string PatternY = BaseY;

    /// <summary>نام‌هایی که ساخته‌ایم (برای پاک‌سازی).</summary>
    public static List<string> Created = new List<string>();

    /// <summary>الگوهای X و Y را با نامِ آزاد می‌سازد و ردیف‌های بارشان را در جدول می‌نویسد؛ در خطا پیام برمی‌گرداند.</summary>
    public static string EnsurePatterns(Etabs.Sdk.ControlContext ctx, cSapModel sap)
    {
        try
        {
            // نام‌های گرفته‌شده: هم الگو هم حالتِ بار.
            string[] patternNames = null; int pn = 0;
            sap.LoadPatterns.GetNameList(ref pn, ref patternNames);
            string[] caseNames = null; int cn = 0;
            sap.LoadCases.GetNameList(ref cn, ref caseNames);
            // Case names are included too, because Add with true also creates an analysis case of
            // the same name, which must not collide with an existing one.
            HashSet<string> taken = new HashSet<string>(
                (patternNames ?? new string[0]).Concat(caseNames ?? new string[0]),
                StringComparer.OrdinalIgnoreCase);
            PatternX = Unique(BaseX, taken);
            taken.Add(PatternX);
            PatternY = Unique(BaseY, taken);
            List<string> names = new List<string> { PatternX, PatternY };
            Created = new List<string>();

            // The model is unlocked first, because definitions and tables cannot be edited while
            // it is locked.
            sap.SetModelIsLocked(false);
            foreach (string name in names)
            {
                // The pattern is of type Quake with self-weight multiplier 0, and the true
                // argument also adds a load case that RemoveCreated later deletes.
                int e = sap.LoadPatterns.Add(name, eLoadPatternType.Quake, 0, true);
                // This returns early, but patterns already added stay in Created, so RemoveCreated
                // can still remove them.
                if (e != 0)
                    return "ساختِ الگوی «" + name + "» نشد (کد " + e + ").";
                Created.Add(name);
            }

            // برای هر الگو و هر طبقه یک ردیفِ بار روی نخستین دیافراگم، با خروج از مرکزیتِ ۰.
            // شمارهٔ ستون‌ها از سرستون‌های همان جدول خوانده می‌شود و نبودِ هر ستونِ لازم پیامِ خطا می‌دهد.
            int nStories = 0; string[] story = null; sap.Story.GetNameList(ref nStories, ref story);
            int nD = 0; string[] diaphragms = null; sap.Diaphragm.GetNameList(ref nD, ref diaphragms);
            if (story == null || story.Length == 0) return "مدل طبقه ندارد.";
            if (diaphragms == null || diaphragms.Length == 0)
                return "مدل دیافراگم ندارد — بارِ کاربری روی دیافراگم می‌نشیند.";
            // Only the first diaphragm in the list is used, for every story.
            string diaphragm = diaphragms[0];
            List<string> hdrUl; List<List<string>> rowsUl; int verUl;
            string rUl = Read(sap, out hdrUl, out rowsUl, out verUl);
            if (rUl != null) return rUl;
            // Returns the index of the header whose trimmed text equals the key, ignoring case, or
            // -1 when it is absent.
            Func<string, int> colUl = k => hdrUl.FindIndex(h =>
                string.Equals(h.Trim(), k, StringComparison.OrdinalIgnoreCase));
            int cuName = colUl("Name"), cuNLoads = colUl("Number Load Sets"), cuSet = colUl("Load Set Number"),
                cuCm = colUl("Load at CM?"), cuEr = colUl("Eccentricity Ratio"),
                cuStory = colUl("Story"), cuDiaphragm = colUl("Diaphragm"),
                cuFx = colUl("Fx"), cuFy = colUl("Fy"), cuMz = colUl("Mz");
            // If any required column is missing, nothing is written to the table, but the patterns
            // already made stay in the model until RemoveCreated runs.
            if (new[] { cuName, cuNLoads, cuSet, cuCm, cuEr, cuStory, cuDiaphragm, cuFx, cuFy, cuMz }.Any(i => i < 0))
                return "سرستون‌های جدولِ «" + UserLoadsTable + "» با انتظار نمی‌خواند: "
                     + string.Join(",", hdrUl);
            foreach (string pattern in names)
            {
                bool first = true;
                foreach (string storyName in story)
                {
                    // Each row starts as blanks as wide as the header, so columns not set here
                    // stay empty.
                    List<string> r = Enumerable.Repeat("", hdrUl.Count).ToList();
                    r[cuName] = pattern; r[cuSet] = "1";
                    r[cuStory] = storyName; r[cuDiaphragm] = diaphragm; r[cuFx] = "0"; r[cuFy] = "0"; r[cuMz] = "0";
                    // Only the first row of each pattern gets the load-set count, the load-at-CM
                    // flag and a zero eccentricity; the remaining rows leave those blank.
                    if (first)
                    {
                        r[cuNLoads] = "1";
                        r[cuCm] = "Yes";
                        r[cuEr] = "0";
                        first = false;
                    }
                    // New rows are appended after the existing ones, so the other patterns' user
                    // loads are written back unchanged.
                    rowsUl.Add(r);
                }
            }
            rUl = Write(sap, hdrUl, rowsUl, verUl);
            if (rUl != null) return rUl;

            ctx.Log("✅ الگوهای موقتِ بارِ " + string.Join(" و ", names) +
                    " ساخته شد (زلزلهٔ کاربری روی دیافراگمِ " + diaphragm + "، " +
                    story.Length + " طبقه، خروج از مرکزیتِ صفر) — برای سنجشِ سختیِ طبقهٔ نرم.");
            return null;
        }
        catch (Exception ex)
        {
            // The message uses the current PatternX and PatternY, which may still hold the
            // previous run's names if the failure came before they were reassigned.
            return "ساختِ الگوهای موقتِ " + PatternX + "/" + PatternY + ": " + ex.Message;
        }
    }

    public static void RemoveCreated(Etabs.Sdk.ControlContext ctx, cSapModel sap)
    {
        // With nothing created there is nothing to unlock or delete.
        if (Created == null || Created.Count == 0) return;
        sap.SetModelIsLocked(false);
        foreach (string name in Created)
        {
            // The load case is deleted before the pattern, and errors from either call are
            // ignored; e stays -1 when the pattern delete throws, which is logged as not removed.
            try { sap.LoadCases.Delete(name); } catch { }
            int e = -1;
            try { e = sap.LoadPatterns.Delete(name); } catch { }
            ctx.Log(e == 0 ? "🧹 الگوی موقتِ " + name + " پاک شد."
                           : "⚠ الگوی موقتِ " + name + " پاک نشد (کد " + e + ").");
        }
        // The list is reset, so a second call does nothing.
        Created = new List<string>();
    }

    /// <summary>
    /// بارِ داده‌شده را روی الگوهای موقتِ X/Y فقط در همین طبقه می‌گذارد؛ بارِ طبقه‌های دیگر صفر می‌شود.
    /// </summary>
    public static void ApplyLateralForStiffness(Etabs.Sdk.ControlContext ctx,
        cSapModel sap, DriftState state, string storyName, double loadMagnitude)
    {
        try
        {
            ctx.Log("📊 اعمال بار " + loadMagnitude + " به طبقه " + storyName);
            ApplyToStory(ctx, sap, state, storyName, loadMagnitude);
        }
        catch (Exception ex)
        {
            // ApplyToStory already catches its own errors, so this catch only covers the logging
            // line.
            ctx.Log("خطا در اعمال بار: " + ex.Message);
        }
    }

    public static void ApplyToStory(Etabs.Sdk.ControlContext ctx, cSapModel sap, DriftState state,
        string storyName, double loadValue)
    {
        try
        {
            // بارهای کاربر در جدولِ قابلِ ویرایشِ ETABS نوشته می‌شوند.
            List<string> hdr; List<List<string>> rows; int ver;
            // The table and its version are read again on every call, so the latest state is
            // edited.
            string rUl = Read(sap, out hdr, out rows, out ver);
            if (rUl != null) { ctx.Log("⚠ " + rUl); return; }
            Func<string, int> col = k => hdr.FindIndex(h =>
                string.Equals(h.Trim(), k, StringComparison.OrdinalIgnoreCase));
            // The eccentricity column is optional here; the other four are required.
            int s = col("Name"), cvSt = col("Story"), cFx = col("Fx"), cFy = col("Fy"), cEr = col("Eccentricity Ratio");
            if (s < 0 || cvSt < 0 || cFx < 0 || cFy < 0)
            {
                ctx.Log("⚠ ستون‌های Name/Story/Fx/Fy در جدولِ بارِ کاربر نیست");
                return;
            }
            // A row with a blank Name inherits the last non-blank Name above it, so multi-row
            // entries are attributed to the right pattern.
            string currentSet = "";
            // Invariant culture keeps a "." decimal separator whatever the machine's locale.
            string su = loadValue.ToString(CultureInfo.InvariantCulture);
            foreach (List<string> row in rows)
            {
                if (row[s].Trim().Length > 0) currentSet = row[s].Trim();
                bool isX = currentSet.Equals(PatternX, StringComparison.OrdinalIgnoreCase);
                bool isY = currentSet.Equals(PatternY, StringComparison.OrdinalIgnoreCase);
                if (!isX && !isY)
                    continue;
                // Every row of both patterns is zeroed first; for example, with "Story3" and 100,
                // the X row for Story3 gets Fx=100, the Y row gets Fy=100, and every other row
                // stays 0. An empty story name leaves all of them at zero.
                row[cFx] = "0"; row[cFy] = "0";
                // The eccentricity is reset only where a value is present, which in rows built by
                // EnsurePatterns is the first row.
                if (cEr >= 0 && row[cEr].Trim().Length > 0) row[cEr] = "0";
                if (storyName.Length > 0 && row[cvSt].Trim().Equals(storyName, StringComparison.OrdinalIgnoreCase))
                {
                    if (isX)
                        row[cFx] = su;
                    else
                        row[cFy] = su;
                }
            }
            string r = Write(sap, hdr, rows, ver);
            // A write failure is logged, not thrown, so the caller carries on with whatever the
            // table now holds.
            if (r != null) ctx.Log("⚠ " + r);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در ApplyUserLoadToStory: " + ex.Message);
        }
    }

    /// <summary>جدول را برای ویرایش با SDK می‌خواند و به سرستون‌ها و ردیف‌ها می‌شکند.</summary>
    private static string Read(cSapModel sap, out List<string> hdr, out List<List<string>> rows, out int ver)
    {
        // The out values are set up front so that on failure the caller gets nulls and a zero
        // version.
        hdr = null; rows = null; ver = 0;
        string csv = "";
        // ver receives the table version, which Write must pass back.
        int e = sap.DatabaseTables.GetTableForEditingCSVString(UserLoadsTable, "", ref ver, ref csv, ",");
        if (e != 0 || string.IsNullOrEmpty(csv))
            return "جدولِ «" + UserLoadsTable + "» گرفته نشد (کد " + e + ").";
        // Carriage returns and empty lines are dropped, so the first remaining line is taken as
        // the header.
        List<string> lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        hdr = lines[0].Split(',').ToList();
        List<string> h = hdr;
        // Short rows are padded to the header width so that writing by column index cannot go out
        // of range.
        rows = lines.Skip(1).Select(l => { var v = l.Split(',').ToList(); while (v.Count < h.Count) v.Add(""); return v; }).ToList();
        return null;
    }

    /// <summary>ردیف‌ها را در جدول می‌نویسد و ویرایش را اعمال می‌کند.</summary>
    private static string Write(cSapModel sap, List<string> hdr, List<List<string>> rows, int ver)
    {
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append(string.Join(",", hdr)).Append("\r\n");
        foreach (List<string> r in rows) b.Append(string.Join(",", r)).Append("\r\n");
        string csv = b.ToString();
        // The model is unlocked again because an analysis run between Read and Write may have
        // locked it.
        sap.SetModelIsLocked(false);
        int e = sap.DatabaseTables.SetTableForEditingCSVString(UserLoadsTable, ref ver, ref csv, ",");
        if (e != 0) return "جدولِ بارِ کاربر پس داده نشد (کد " + e + ").";
        int fatal = 0, err = 0, wrn = 0, info = 0; string msg = "";
        e = sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref err, ref wrn, ref info, ref msg);
        // Warnings are accepted; a nonzero code or any fatal or error count counts as failure, and
        // the returned message is flattened onto one line.
        if (e != 0 || fatal > 0 || err > 0)
            return "اعمالِ جدولِ بارِ کاربر خطا داد (کد " + e + "، " + fatal + " جدی، " + err + " خطا): " +
                   (msg ?? "").Replace("\r", " ").Replace("\n", " ");
        return null;
    }
}
