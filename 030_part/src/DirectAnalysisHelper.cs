/*
 * Reads, and on request rewrites, an ETABS model's setup for the direct analysis method: the P-Δ
 * option table, the notional load patterns and the AISC 360-16 steel design analysis-method
 * preference. InspectAndApply fills one shared DirectAnalysisOutcome through three inspectors.
 * When apply is true, it then runs three appliers, which use the gravity-pattern map from
 * GetGravityPatterns and the flags the inspectors just set. It then inspects again, so the outcome
 * describes the model after editing. Each table edit follows the same sequence: read the table as
 * CSV, split it with SplitCsv, change cells, rebuild it with QuoteCsv, write it back, then call
 * ApplyEditedTables. Most failures become Warnings or are swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Etabs.Sdk;

/// <summary>
/// پشتیبانی از روش تحلیل مستقیم به عنوان گزینه جایگزین روش پی-دلتا (مبحث دهم، بند ۱۰-۲-۱):
/// • تنظیم P-Delta مدل به «Iterative Based on Loads» با ضریب حداقل ۱.۰ برای بارهای مرده و ۰.۵ برای بارهای زنده
/// • ایجاد/تنظیم الگوهای بار فرضی (ضریب ۰.۰۰۲ Yi) به‌طور خودکار در جهت‌های X و Y
/// • فعال‌سازی و بررسی تنظیمات روش تحلیل مستقیم طراحی فولاد (AISC 360-16) در ETABS (اعمال کاهش سختی 0.8τbEI و 0.8EA)
/// • بازرسی و گزارش تنظیمات واقعی P-Δ، بارهای فرضی و روش تحلیل فولاد در مدل
/// </summary>
public static class DirectAnalysisHelper
{
    /// <summary>نام جدول تنظیمات P-Δ در ETABS</summary>
    public const string PDeltaTableName = "P-Delta Option Definition";

    /// <summary>ضریب بار فرضی Ni = 0.002 Yi</summary>
    public const double NotionalRatio = 0.002;

    /// <summary>
    /// بازرسی تنظیمات و بارهای مدل و در صورت درخواست، اعمال خودکار الزامات روش تحلیل مستقیم.
    /// </summary>
    public static DirectAnalysisOutcome InspectAndApply(ControlContext ctx, ETABSv1.cSapModel sap, bool apply)
    {
        // One outcome object is passed to every step; each inspector resets its own fields before
        // reading, while Changes and Warnings keep growing across steps.
        var outcome = new DirectAnalysisOutcome();

        // ابتدا الگوهای بار ثقلی را شناسایی می‌کنیم
        var gravity = GetGravityPatterns(sap);

        // Inspection must come before applying, because ApplyNotionalLoads creates a direction's
        // pattern only when HasNotionalX or HasNotionalY is still false after this pass.
        InspectPDelta(sap, outcome);
        InspectNotionalLoads(sap, outcome);
        InspectDirectAnalysisPrefs(sap, outcome);

        // With apply false the model is only read and the outcome holds the inspected state.
        if (apply)
        {
            ctx.Log("🔧 شروع اعمال تنظیمات روش تحلیل مستقیم (مبحث ۱۰ بند ۱۰-۲-۱)...");
            // The return value of the unlock call is not checked; later edits report their own
            // failures.
            sap.SetModelIsLocked(false);

            // Each applier catches its own exceptions, so a failure in the P-Δ step does not stop
            // the notional-load or preference steps.
            ApplyPDeltaIterative(ctx, sap, gravity, outcome);
            ApplyNotionalLoads(ctx, sap, gravity, outcome);
            ApplyDirectAnalysisPrefs(ctx, sap, outcome);

            // بازخوانی نهایی برای گزارش‌دهیِ دقیق وضعیت مدل پس از اعمال
            InspectPDelta(sap, outcome);
            // The second pass picks up created patterns by name: NX_DAM contains X and NY_DAM
            // contains Y, so both flags turn true once they exist.
            InspectNotionalLoads(sap, outcome);
            InspectDirectAnalysisPrefs(sap, outcome);
            // Applied is set even when every applier only added warnings; ModifiedModel tells
            // whether anything was actually written.
            outcome.Applied = true;
        }

        return outcome;
    }

    /// <summary>
    /// تشخیص الگوهای بار ثقلی (مرده/زنده) در مدل بر اساس نوع الگو
    /// </summary>
    public static Dictionary<string, string> GetGravityPatterns(ETABSv1.cSapModel sap)
    {
        // Keys compare case-insensitively so P-Δ table rows match regardless of case; values are
        // only "Dead" or "Live".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0; string[] names = null;
            // A failed name query gives an empty map, which later makes ApplyPDeltaIterative warn
            // and TryConfigureNotionalTable return without editing.
            if (sap.LoadPatterns.GetNameList(ref n, ref names) != 0 || names == null) return result;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;

                // The initial Dead value is only a placeholder for the ref argument; a pattern
                // whose type query fails is skipped.
                ETABSv1.eLoadPatternType type = ETABSv1.eLoadPatternType.Dead;
                if (sap.LoadPatterns.GetLoadType(name, ref type) == 0)
                {
                    // Dead and SuperDead both map to "Dead"; any type not listed in either branch,
                    // such as Notional, is left out of the map.
                    if (type == ETABSv1.eLoadPatternType.Dead || type == ETABSv1.eLoadPatternType.SuperDead)
                    {
                        // Keys are trimmed, so two names that differ only by spaces or case
                        // collapse into one entry, and the later one's type wins.
                        result[name.Trim()] = "Dead";
                    }
                    else if (type == ETABSv1.eLoadPatternType.Live || 
                             type == ETABSv1.eLoadPatternType.ReduceLive || 
                             type == ETABSv1.eLoadPatternType.PatternLive || 
                             type == ETABSv1.eLoadPatternType.Rooflive)
                    {
                        result[name.Trim()] = "Live";
                    }
                }
            }
        }
        catch { }
        // If an exception is swallowed, the entries collected before it are still returned.
        return result;
    }

    // ------------------------------------------------------------------
    //  بازرسی وضعیت فعلی
    // ------------------------------------------------------------------

    private static void InspectPDelta(ETABSv1.cSapModel sap, DirectAnalysisOutcome outcome)
    {
        // Resetting first keeps values from an earlier pass from surviving when the table read
        // fails.
        outcome.PDeltaDefined = false;
        outcome.PDeltaLoadBased = false;
        outcome.PDeltaMethod = "تعریف‌نشده";
        try
        {
            string[] fields = new string[0];
            string[] headers = null, data = null;
            int tVer = 0, nRec = 0;
            // A failed read or an empty table leaves the defaults set above.
            if (sap.DatabaseTables.GetTableForDisplayArray(PDeltaTableName, ref fields, "", ref tVer, ref headers, ref nRec, ref data) != 0 || nRec == 0) return;

            // The table data is a flat row-major array, so row r, column c sits at r*nCols+c; with
            // 3 columns, row 2 column 1 is index 7.
            int nCols = headers.Length;
            int cMethod = FindCol(headers, "Method");
            int cPattern = FindCol(headers, "Load Pattern");

            for (int r = 0; r < nRec; r++)
            {
                // Only some rows may carry method text; the loop keeps the last non-empty value it
                // sees.
                string method = (cMethod >= 0 ? (data[r * nCols + cMethod] ?? "").Trim() : "");
                if (method.Length > 0)
                {
                    outcome.PDeltaMethod = method;
                    // Any method other than "None" counts as P-Δ being defined.
                    if (!string.Equals(method, "None", StringComparison.OrdinalIgnoreCase))
                        outcome.PDeltaDefined = true;
                    // Load-based mode is detected by prefix match only.
                    if (method.StartsWith("Iterative Based on Loads", StringComparison.OrdinalIgnoreCase))
                        outcome.PDeltaLoadBased = true;
                }
                // A row that names a load pattern also marks P-Δ as defined, even with no method
                // text.
                if (cPattern >= 0 && !string.IsNullOrWhiteSpace(data[r * nCols + cPattern]))
                    outcome.PDeltaDefined = true;
            }
        }
        catch { }
    }

    private static void InspectNotionalLoads(ETABSv1.cSapModel sap, DirectAnalysisOutcome outcome)
    {
        // Clearing here lets the second pass rebuild the list from scratch.
        outcome.NotionalPatterns.Clear();
        outcome.HasNotionalX = false;
        outcome.HasNotionalY = false;
        try
        {
            int n = 0; string[] names = null;
            if (sap.LoadPatterns.GetNameList(ref n, ref names) == 0 && names != null)
            {
                foreach (var name in names)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    ETABSv1.eLoadPatternType type = ETABSv1.eLoadPatternType.Dead;
                    // Only patterns of Notional type are collected.
                    if (sap.LoadPatterns.GetLoadType(name, ref type) == 0 && type == ETABSv1.eLoadPatternType.Notional)
                    {
                        outcome.NotionalPatterns.Add(name.Trim());
                        // Direction is inferred from the letters in the name: "NX_DAM" sets only
                        // X, and a name such as "NOTIONAL XY" sets both flags.
                        string up = name.Trim().ToUpperInvariant();
                        if (up.Contains("X")) outcome.HasNotionalX = true;
                        if (up.Contains("Y")) outcome.HasNotionalY = true;
                    }
                }
            }

            // تشخیص پشتیبان از روی جدول پارامترهای بارهای فرضی
            string[] fields = new string[0];
            string[] headers = null, data = null;
            int tVer = 0, nRec = 0;
            // Two table names are tried in order; the first that returns rows is the only one
            // used.
            foreach (var tableName in new[] { "Load Pattern Definitions - Auto Notional", "Auto Notional Loads" })
            {
                // headers, data, tVer and nRec are reused across both attempts and are overwritten
                // by each call.
                if (sap.DatabaseTables.GetTableForDisplayArray(tableName, ref fields, "", ref tVer, ref headers, ref nRec, ref data) == 0 && nRec > 0)
                {
                    int nCols = headers.Length;
                    int cDir = FindCol(headers, "Dir");
                    if (cDir < 0) cDir = FindCol(headers, "Direction");
                    // If the first table with rows has no direction column, the search ends
                    // without trying the second name.
                    if (cDir < 0) break;
                    for (int r = 0; r < nRec; r++)
                    {
                        string d = (data[r * nCols + cDir] ?? "").Trim().ToUpperInvariant();
                        // These flags are only turned on here, never off, so results from the
                        // pattern names stand.
                        if (d.Contains("X")) outcome.HasNotionalX = true;
                        if (d.Contains("Y")) outcome.HasNotionalY = true;
                    }
                    // Stops after the first table that returned rows.
                    break;
                }
            }
        }
        catch { }
    }

    private static void InspectDirectAnalysisPrefs(ETABSv1.cSapModel sap, DirectAnalysisOutcome outcome)
    {
        // All four fields are reset so that a failed read reports "unknown" and "not set" rather
        // than stale values.
        outcome.DirectAnalysisPrefEnabled = false;
        outcome.StiffnessReductionVerified = false;
        outcome.AnalysisMethodText = "نامشخص";
        outcome.StiffnessReductionNote = "تنظیم نشده";

        try
        {
            double pref27 = 0;
            // Reads preference item 27 of AISC 360-16 steel design, the same item
            // ApplyDirectAnalysisPrefs writes.
            int ret27 = sap.DesignSteel.AISC360_16.GetPreference(27, ref pref27);
            if (ret27 == 0)
            {
                // The preference comes back as a double and is rounded before comparing, so 0.9999
                // counts as 1.
                int code = (int)Math.Round(pref27);
                // Stiffness reduction is marked verified from this preference alone; frame
                // modifiers are not read here.
                if (code == 1)
                {
                    outcome.DirectAnalysisPrefEnabled = true;
                    outcome.AnalysisMethodText = "Direct Analysis (تحلیل مستقیم)";
                    outcome.StiffnessReductionVerified = true;
                    outcome.StiffnessReductionNote = "کاهش سختی خودکار ETABS (0.8 τb EI و 0.8 EA) در روش تحلیل مستقیم فعال است";
                }
                else if (code == 2) { outcome.AnalysisMethodText = "Effective Length (طول مؤثر)"; outcome.StiffnessReductionNote = "روش طول مؤثر فعال است (کاهش سختی تحلیل مستقیم غیرفعال)"; }
                else if (code == 3) { outcome.AnalysisMethodText = "First Order (مرتبه اول)"; outcome.StiffnessReductionNote = "روش مرتبه اول فعال است"; }
                else { outcome.AnalysisMethodText = "کد " + code; }
            }
        }
        catch (Exception ex)
        {
            // Unlike the other inspectors, this one reports exceptions as warnings; a nonzero
            // return code alone leaves the defaults with no warning.
            outcome.Warnings.Add("خواندن تنظیمات Direct Analysis از AISC 360-16 ممکن نشد: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    //  اعمال تنظیمات P-Delta
    // ------------------------------------------------------------------

    private static void ApplyPDeltaIterative(ControlContext ctx, ETABSv1.cSapModel sap, Dictionary<string, string> gravity, DirectAnalysisOutcome outcome)
    {
        // With no gravity patterns there is nothing to add, so the table, including its method
        // cell, is left untouched.
        if (gravity.Count == 0)
        {
            outcome.Warnings.Add("الگوی بار ثقلی (مرده/زنده) برای تنظیم P-Δ پیدا نشد.");
            return;
        }
        try
        {
            int tVer = 0;
            string csv = "";
            // tVer from this read is passed back when the table is written.
            int ret = sap.DatabaseTables.GetTableForEditingCSVString(PDeltaTableName, "", ref tVer, ref csv, ",");
            if (ret != 0 || string.IsNullOrEmpty(csv))
            {
                outcome.Warnings.Add("جدول «" + PDeltaTableName + "» برای ویرایش در دسترس نبود (کد " + ret + ").");
                return;
            }

            // CR characters are stripped and blank lines dropped before the first line is taken as
            // the header.
            var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return;
            var header = SplitCsv(lines[0]);
            // Short rows are padded to the header width so that indexing any found column never
            // goes out of range.
            var rows = lines.Skip(1).Select(SplitCsv).Select(r => { while (r.Count < header.Count) r.Add(""); return r; }).ToList();

            // Columns are located by upper-case substring and the first match wins; for example, a
            // "Load Pattern" header is found by PATTERN.
            int cPattern = header.FindIndex(h => h.ToUpperInvariant().Contains("PATTERN"));
            int cScale = header.FindIndex(h => h.ToUpperInvariant().Contains("SCALE"));
            int cConv = header.FindIndex(h => h.ToUpperInvariant().Contains("CONVERGENCE"));
            int cMethod = header.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));

            // Without a pattern or scale column nothing can be written, and the method returns
            // with no warning.
            if (cPattern < 0 || cScale < 0) return;

            // The current method and convergence are read from the first row that has them, which
            // matches the rewrite below storing them only on the first row.
            string curMethod = cMethod >= 0 ? rows.Select(r => r[cMethod].Trim()).FirstOrDefault(x => x.Length > 0) : "";
            string curConv = cConv >= 0 ? rows.Select(r => r[cConv].Trim()).FirstOrDefault(x => x.Length > 0) : "";

            // پاک‌سازی ردیف‌های خالی موجود
            rows = rows.Where(r => r[cPattern].Trim().Length > 0).ToList();

            // Change texts stay local until ApplyEditedTables succeeds; only then are they copied
            // to the outcome.
            var changes = new List<string>();

            // A wrong or missing method alone counts as a change, so a table with adequate scales
            // is still rewritten to set the method.
            if (string.IsNullOrEmpty(curMethod) || !curMethod.StartsWith("Iterative Based on Loads", StringComparison.OrdinalIgnoreCase))
            {
                changes.Add("روش P-Δ به «Iterative Based on Loads» تنظیم شد");
            }

            // Every pattern already in the table is recorded, gravity or not, so the append loop
            // below never adds a duplicate row.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                string pName = r[cPattern].Trim();
                handled.Add(pName);

                if (gravity.TryGetValue(pName, out string type))
                {
                    // Dead patterns need at least 1.0 and Live patterns at least 0.5.
                    double required = (type == "Dead") ? 1.0 : 0.5;
                    double cur;
                    // Larger scales are kept and only unparseable or smaller values are raised;
                    // for example, Live 0.3 becomes 0.5, Dead 1.2 stays, and 0.4999999999 stays
                    // within the 1e-9 tolerance.
                    if (!double.TryParse(r[cScale].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out cur) || cur < required - 1e-9)
                    {
                        // "0.###" writes 1.0 as "1" and 0.5 as "0.5".
                        r[cScale] = required.ToString("0.###", CultureInfo.InvariantCulture);
                        changes.Add("ضریب P-Δ الگوی " + pName + " به " + r[cScale] + " ارتقا یافت");
                    }
                }
            }

            // Gravity patterns missing from the table are appended with their minimum scale and
            // all other cells empty.
            foreach (var kvp in gravity)
            {
                if (!handled.Contains(kvp.Key))
                {
                    double required = (kvp.Value == "Dead") ? 1.0 : 0.5;
                    var nr = Enumerable.Repeat("", header.Count).ToList();
                    nr[cPattern] = kvp.Key;
                    nr[cScale] = required.ToString("0.###", CultureInfo.InvariantCulture);
                    rows.Add(nr);
                    changes.Add("الگوی " + kvp.Key + " با ضریب " + nr[cScale] + " به P-Δ افزوده شد");
                }
            }

            // When nothing needs changing, the table is not written back at all.
            if (changes.Count == 0) return;

            if (rows.Count > 0)
            {
                // The method and convergence are placed on the first row only and cleared on the
                // others; convergence keeps its existing value or falls back to 0.001.
                if (cMethod >= 0) rows[0][cMethod] = "Iterative Based on Loads";
                if (cConv >= 0) rows[0][cConv] = string.IsNullOrEmpty(curConv) ? "0.001" : curConv;

                for (int i = 1; i < rows.Count; i++)
                {
                    if (cMethod >= 0) rows[i][cMethod] = "";
                    if (cConv >= 0) rows[i][cConv] = "";
                }
            }

            // The header and every row are re-quoted and joined with CRLF line ends.
            var sb = new StringBuilder();
            sb.Append(string.Join(",", header.Select(QuoteCsv))).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join(",", r.Select(QuoteCsv))).Append("\r\n");
            string newCsv = sb.ToString();

            // If this write itself returns nonzero, neither Warnings nor Changes receive anything.
            ret = sap.DatabaseTables.SetTableForEditingCSVString(PDeltaTableName, ref tVer, ref newCsv, ",");
            if (ret == 0)
            {
                int numFatalErrors = 0, numErrorMsgs = 0, numWarnMsgs = 0, numInfoMsgs = 0; string importLog = "";
                // Changes are reported only when the call returns 0 and both numFatalErrors and numErrorMsgs are
                // zero. Otherwise a warning is added and the change list is discarded.
                if (sap.DatabaseTables.ApplyEditedTables(true, ref numFatalErrors, ref numErrorMsgs, ref numWarnMsgs, ref numInfoMsgs, ref importLog) == 0 && numFatalErrors == 0 && numErrorMsgs == 0)
                {
                    outcome.ModifiedModel = true;
                    outcome.Changes.AddRange(changes);
                    foreach (var c in changes) ctx.Log("   • " + c);
                }
                else outcome.Warnings.Add("اعمال جدول P-Δ با خطا مواجه شد: " + (importLog ?? "").Trim());
            }
        }
        catch (Exception ex) { outcome.Warnings.Add("خطا در تنظیم P-Δ: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    //  بارهای فرضی (Ni = 0.002 Yi)
    // ------------------------------------------------------------------

    private static void ApplyNotionalLoads(ControlContext ctx, ETABSv1.cSapModel sap, Dictionary<string, string> gravity, DirectAnalysisOutcome outcome)
    {
        try
        {
            // The base is the first Dead key the dictionary enumerates, otherwise its first key of
            // any type, and null when the map is empty.
            string baseDead = gravity.Keys.FirstOrDefault(k => gravity[k] == "Dead") ?? gravity.Keys.FirstOrDefault();

            // جهت X
            if (!outcome.HasNotionalX)
            {
                // A fixed name is used, and the pattern is created only when inspection found no
                // X-direction notional load.
                string nx = "NX_DAM";
                // Adds a Notional pattern with self-weight multiplier 0; the final true asks ETABS
                // to also add an analysis case for it.
                if (sap.LoadPatterns.Add(nx, ETABSv1.eLoadPatternType.Notional, 0, true) == 0)
                {
                    // The model counts as modified once the pattern exists, whether or not its
                    // table settings are applied afterwards.
                    outcome.ModifiedModel = true;
                    outcome.Changes.Add("الگوی بار فرضی جهت X (" + nx + " با ضریب 0.002) ایجاد شد");
                    ctx.Log("   • الگوی بار فرضی " + nx + " ایجاد شد (Ni = 0.002 Yi)");
                    // Failures while writing or applying the table are added to Warnings, and the
                    // change text above mentions 0.002 either way.
                    TryConfigureNotionalTable(sap, nx, baseDead, "X", outcome);
                }
            }

            // جهت Y
            if (!outcome.HasNotionalY)
            {
                // Same steps as the X direction, created only when no Y-direction notional load
                // was found.
                string ny = "NY_DAM";
                if (sap.LoadPatterns.Add(ny, ETABSv1.eLoadPatternType.Notional, 0, true) == 0)
                {
                    outcome.ModifiedModel = true;
                    outcome.Changes.Add("الگوی بار فرضی جهت Y (" + ny + " با ضریب 0.002) ایجاد شد");
                    ctx.Log("   • الگوی بار فرضی " + ny + " ایجاد شد (Ni = 0.002 Yi)");
                    TryConfigureNotionalTable(sap, ny, baseDead, "Y", outcome);
                }
            }
        }
        catch (Exception ex) { outcome.Warnings.Add("خطا در تعریف بارهای فرضی: " + ex.Message); }
    }

    private static void TryConfigureNotionalTable(ETABSv1.cSapModel sap, string patternName, string baseGravity, string dir, DirectAnalysisOutcome outcome)
    {
        // With no gravity pattern, the new notional pattern keeps whatever settings ETABS gave it,
        // and no warning is added.
        if (string.IsNullOrEmpty(baseGravity)) return;
        try
        {
            // Only this table name is edited, although inspection also tries a second name.
            string tName = "Load Pattern Definitions - Auto Notional";
            int tVer = 0; string csv = "";
            if (sap.DatabaseTables.GetTableForEditingCSVString(tName, "", ref tVer, ref csv, ",") != 0 || string.IsNullOrEmpty(csv)) return;

            var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return;
            var header = SplitCsv(lines[0]);
            var rows = lines.Skip(1).Select(SplitCsv).Select(r => { while (r.Count < header.Count) r.Add(""); return r; }).ToList();

            // Name, ratio and direction columns are required; the base column is optional. Each is
            // found by the first header containing the keyword.
            int cName = header.FindIndex(h => h.ToUpperInvariant().Contains("NAME"));
            int cBase = header.FindIndex(h => h.ToUpperInvariant().Contains("BASE"));
            int cRatio = header.FindIndex(h => h.ToUpperInvariant().Contains("RATIO"));
            int cDir = header.FindIndex(h => h.ToUpperInvariant().Contains("DIR"));

            if (cName < 0 || cRatio < 0 || cDir < 0) return;

            bool foundRow = false;
            foreach (var r in rows)
            {
                // Every row whose name matches is updated, not just the first.
                if (string.Equals(r[cName].Trim(), patternName, StringComparison.OrdinalIgnoreCase))
                {
                    if (cBase >= 0) r[cBase] = baseGravity;
                    // Formatting with "0.000" writes the ratio as "0.002".
                    r[cRatio] = NotionalRatio.ToString("0.000", CultureInfo.InvariantCulture);
                    r[cDir] = dir;
                    foundRow = true;
                }
            }

            // If the table has no row for the pattern yet, one is appended with the same values.
            if (!foundRow)
            {
                var nr = Enumerable.Repeat("", header.Count).ToList();
                nr[cName] = patternName;
                if (cBase >= 0) nr[cBase] = baseGravity;
                nr[cRatio] = NotionalRatio.ToString("0.000", CultureInfo.InvariantCulture);
                nr[cDir] = dir;
                rows.Add(nr);
            }

            var sb = new StringBuilder();
            sb.Append(string.Join(",", header.Select(QuoteCsv))).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join(",", r.Select(QuoteCsv))).Append("\r\n");
            string newCsv = sb.ToString();

            // Writes back using the table version from the read above.
            if (sap.DatabaseTables.SetTableForEditingCSVString(tName, ref tVer, ref newCsv, ",") == 0)
            {
                int numFatalErrors = 0, numErrorMsgs = 0, numWarnMsgs = 0, numInfoMsgs = 0; string importLog = "";
                // A failed apply is reported in Warnings.
                if (sap.DatabaseTables.ApplyEditedTables(true, ref numFatalErrors, ref numErrorMsgs, ref numWarnMsgs, ref numInfoMsgs, ref importLog) != 0 || numFatalErrors != 0 || numErrorMsgs != 0)
                    outcome.Warnings.Add("اعمال جدول بار فرضی " + patternName + " با خطا مواجه شد: " + (importLog ?? "").Trim());
            }
            else outcome.Warnings.Add("تنظیم جدول بار فرضی " + patternName + " ناموفق بود.");
        }
        catch (Exception ex) { outcome.Warnings.Add("خطا در تنظیم جدول بار فرضی " + patternName + ": " + ex.Message); }
    }

    // ------------------------------------------------------------------
    //  تنظیمات Direct Analysis در AISC 360-16
    // ------------------------------------------------------------------

    private static void ApplyDirectAnalysisPrefs(ControlContext ctx, ETABSv1.cSapModel sap, DirectAnalysisOutcome outcome)
    {
        try
        {
            // تنظیم کد استاندارد AISC 360-16
            sap.DesignSteel.SetCode("AISC 360-16");
            // The return of SetCode is not checked; only this preference call decides whether the
            // fallback runs, and an exception in either call skips the fallback entirely.
            int ret = sap.DesignSteel.AISC360_16.SetPreference(27, 1); // Analysis Type Method: 1 = Direct Analysis
            if (ret == 0)
            {
                outcome.ModifiedModel = true;
                outcome.Changes.Add("روش تحلیل طراحی فولاد در ETABS به «Direct Analysis (تحلیل مستقیم)» تنظیم شد (کاهش سختی 0.8τbEI و 0.8EA)");
                ctx.Log("   • تنظیمات Direct Analysis ایتبس (AISC 360-16، کاهش سختی 0.8τbEI و 0.8EA) فعال شد");
            }
            else
            {
                // در صورت عدم موفقیت در اعمال پرفرنس، ضرایب کاهش سختی 0.8 روی مقاطع فولادی اعمال می‌شوند
                int changed = ApplyDirectStiffnessModifiers(sap);
                // The fallback reports how many sections changed; zero changes turn into a warning
                // that carries SetPreference's return code.
                if (changed > 0)
                {
                    outcome.ModifiedModel = true;
                    outcome.Changes.Add("ضریب کاهش سختی 0.8 (محوری و خمشی) روی " + changed + " مقطع فولادی اعمال شد");
                    ctx.Log("   • ضریب کاهش سختی 0.8 روی " + changed + " مقطع فولادی اعمال شد");
                }
                else outcome.Warnings.Add("تنظیم روش تحلیل مستقیم در ETABS با کد " + ret + " ناموفق بود.");
            }
        }
        catch (Exception ex) { outcome.Warnings.Add("خطا در تنظیم Direct Analysis: " + ex.Message); }
    }

    private static int ApplyDirectStiffnessModifiers(ETABSv1.cSapModel sap)
    {
        // Counts only sections whose modifiers were actually lowered and written back.
        int changed = 0;
        try
        {
            int count = 0; string[] names = null;
            // A failed name query returns 0, which the caller reports as a warning.
            if (sap.PropFrame.GetNameList(ref count, ref names) != 0 || names == null) return 0;

            foreach (var name in names)
            {
                string material = "";
                // Each section's material is looked up and then its type, so only sections made of
                // Steel are touched.
                if (sap.PropFrame.GetMaterial(name, ref material) == 0 && !string.IsNullOrEmpty(material))
                {
                    // Concrete is only a placeholder for the ref argument.
                    ETABSv1.eMatType type = ETABSv1.eMatType.Concrete;
                    int color = 0; string notes = "", guid = "";
                    if (sap.PropMaterial.GetMaterial(material, ref type, ref color, ref notes, ref guid) == 0 && type == ETABSv1.eMatType.Steel)
                    {
                        // The modifier array has eight entries and is filled by GetModifiers.
                        double[] mod = new double[8];
                        if (sap.PropFrame.GetModifiers(name, ref mod) == 0 && mod != null && mod.Length >= 8)
                        {
                            bool modified = false;
                            // Entries 0, 4 and 5 are capped at 0.8 and never raised: 1.0 becomes
                            // 0.8, while 0.8 and 0.5 stay. Values up to 0.8001 count as already
                            // reduced, and the other entries are untouched.
                            if (mod[0] > 0.8001) { mod[0] = 0.8; modified = true; }
                            if (mod[4] > 0.8001) { mod[4] = 0.8; modified = true; }
                            if (mod[5] > 0.8001) { mod[5] = 0.8; modified = true; }

                            // A section counts only if some entry was lowered and SetModifiers
                            // returned 0.
                            if (modified && sap.PropFrame.SetModifiers(name, ref mod) == 0) changed++;
                        }
                    }
                }
            }
        }
        catch { }
        // After a swallowed exception, the count reached so far is returned.
        return changed;
    }

    // ------------------------------------------------------------------
    //  ابزارهای کمکی
    // ------------------------------------------------------------------

    private static int FindCol(string[] headers, string keyword)
    {
        // Exact matches are preferred over substring matches: with headers "Direction" and "Dir",
        // keyword "Dir" returns index 1, not 0.
        if (headers == null) return -1;
        for (int i = 0; i < headers.Length; i++)
            if (string.Equals(headers[i], keyword, StringComparison.OrdinalIgnoreCase)) return i;
        for (int i = 0; i < headers.Length; i++)
            if (headers[i] != null && headers[i].IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return i;
        // -1 means not found; callers check for it before indexing.
        return -1;
    }

    /// <summary>
    /// Parses a single CSV line, handling double-quoted fields; it does not join lines.
    /// </summary>
    public static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        // Null gives an empty list, while an empty string gives one empty field because of the
        // final add.
        if (line == null) return result;
        var sb = new StringBuilder();
        bool inQ = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote is a literal quote, so "a""b" yields a"b; any
                // other quote toggles quoted mode and is not kept.
                if (inQ && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQ = !inQ;
            }
            else if (c == ',' && !inQ)
            {
                // A comma outside quotes ends the current field.
                result.Add(sb.ToString());
                sb.Length = 0;
            }
            else sb.Append(c);
        }
        // The last field is always added, so "a,b," yields three fields with the last one empty.
        result.Add(sb.ToString());
        return result;
    }

    /// <summary>
    /// Produces a field that SplitCsv reads back unchanged.
    /// </summary>
    public static string QuoteCsv(string value)
    {
        // Null is written as an empty field.
        if (value == null) return "";
        // Only a comma, quote or LF triggers quoting; inner quotes are doubled, so a"b becomes
        // "a""b".
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
