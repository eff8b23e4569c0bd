/*
 * Produces the story-drift check for an ETABS model in two stages that share one CSV file. Export
 * first makes sure analysis results exist. It then writes a drift table to the given path,
 * preferring the per-joint table reduced to one maximum per story, case, step and direction, and
 * otherwise falling back to the Story Drifts table. BuildReport reads that CSV and keeps the rows
 * of the two drift cases for the chosen analysis type. It may swap in edge drift and add a
 * cross-direction term, checks each ratio against the limits, and returns a DriftReport with a
 * text summary that Save can write out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

public static class StoryDrifts
{
    /// <summary>
    /// Table used by the fallback export; BuildReport expects its CSV to contain Story, Output Case
    /// and Drift columns, and optionally Direction.
    /// </summary>
    public const string TableName = "Story Drifts";

    /// <summary>
    /// Per-joint table read first; its rows carry DriftX and DriftY side by side for each joint and
    /// are collapsed into the same column layout before BuildReport reads them.
    /// </summary>
    public const string JointTableName = "Joint Drifts";

    // جهت طبقه از نام ترکیب‌بار (EX→x، EY→y). اگر نام‌ها در تنظیمات
    // عوض شده باشد با همان نام‌ها تشخیص داده می‌شود.
    public static string DirectionOf(string loadCase, LoadCaseNames loadCases)
    {
        // Lower-casing both sides makes every match case-insensitive; a null case becomes empty
        // and ends in the X fallback.
        string lc = (loadCase ?? "").ToLower();

        if (loadCases != null)
        {
            // Matching is by substring and Y names are tested first, so a case name containing
            // both a Y and an X drift name resolves to Y.
            if (lc.Contains(loadCases.SpyDriftName.ToLower())
                || lc.Contains(loadCases.EyDriftName.ToLower())) return "Y";
            if (lc.Contains(loadCases.SpxDriftName.ToLower())
                || lc.Contains(loadCases.ExDriftName.ToLower())) return "X";
        }

        // Letter fallback: "EQY" gives Y, while "EXY" or "DRIFT" gives X, because any x, or no y
        // at all, defaults to X.
        return (lc.Contains("y") && !lc.Contains("x")) ? "Y" : "X";
    }

    /// <summary>
    /// خروجی جدول استوری دریفت ای تبز را در یک فایل موقت CSV ذخیره می‌کند.
    /// </summary>
    /// <param name="ctx">محدودهٔ عمر قرارداد Etabs.Sdk</param>
    /// <param name="sap">مدل ای تبز باز</param>
    /// <param name="csvFilePath">مسیر فایل CSV موقت</param>
    public static void Export(ControlContext ctx, cSapModel sap, string csvFilePath)
    {
        // Every failure, including a nonzero return code, is logged here and then rethrown so the
        // caller still sees it.
        try
        {
            // Runs the analysis when results are missing, because either drift table would
            // otherwise come back empty.
            EnsureAnalyzed(ctx, sap);

            // ترجیحاً جدول دقیق جوینت-به-جوینت؛ اگر گرفته نشد، همان
            // Story Drifts قدیمی.
            if (ExportFromJoints(ctx, sap, csvFilePath))
            {
                return;
            }

            cDatabaseTables dbTables = sap.DatabaseTables;
            string[] fieldsKeysIncluded = new string[0];
            int numberRecords = 0;

            // Writes the table straight to csvFilePath with comma separators; zero means success
            // and anything else becomes an exception.
            int ret = dbTables.GetTableForDisplayCSVFile(
                TableName,
                ref fieldsKeysIncluded,
                "",
                ref numberRecords,
                csvFilePath,
                ","
            );

            if (ret != 0)
            {
                throw new Exception("خطا در دریافت جدول Story Drifts، کد خطا: " + ret);
            }
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در دریافت استوری دریفت: {ex.Message}");
            throw;
        }
    }

    // اگر مدل قفل نباشد (نتیجهٔ تحلیل ندارد) پیش از خواندنِ جدول‌های
    // دریفت تحلیل اجرا می‌شود.
    public static void EnsureAnalyzed(ControlContext ctx, cSapModel sap)
    {
        bool analyzed = true;
        // If the lock state cannot be read, analyzed stays true and no analysis is run.
        try { analyzed = sap.GetModelIsLocked(); } catch { }

        if (analyzed)
        {
            return;
        }

        ctx.Log("   ↻ مدل نتیجهٔ تحلیل نداشت (پس از تغییرِ مقطع) — تحلیل پیش از خواندنِ دریفت");
        // A failing RunAnalysis is only logged and the export goes on. The counter is incremented
        // whether or not the analysis succeeded.
        int ret = sap.Analyze.RunAnalysis();
        DriftCounter.Analyses++;
        if (ret != 0)
        {
            ctx.Log("   ⚠️ تحلیل کد " + ret + " برگرداند — جدولِ دریفت ممکن است خالی باشد.");
        }
    }

    // جدول Joint Drifts: هر جوینت را جدا می‌خواند، نقاطِ بی‌اتصال را کنار
    // می‌گذارد و بیشینهٔ هر (طبقه، ترکیب، جهت) را در فایل CSV می‌نویسد.
    // بازگشتِ false یعنی جدول گرفته نشد و روالِ قدیمی کار را می‌کند.
    static bool ExportFromJoints(ControlContext ctx, cSapModel sap, string csvFilePath)
    {
        // The raw joint table lands beside the target CSV under a fixed name, so each call
        // overwrites it; an empty directory part gives a path relative to the working directory.
        string jointPath = Path.Combine(Path.GetDirectoryName(csvFilePath) ?? "", "JointDrifts.csv");
        string[] fk = new string[0];
        int nr = 0;
        // Success needs both a zero return code and the file actually present on disk.
        bool got = sap.DatabaseTables.GetTableForDisplayCSVFile(
            JointTableName, ref fk, "", ref nr, jointPath, ",") == 0
            && File.Exists(jointPath);

        if (!got)
        {
            ctx.Log("⚠ جدولِ Joint Drifts گرفته نشد — دریفت از Story Drifts (نقطهٔ بی‌اتصال کنار نمی‌رود).");
            return false;
        }

        string[] rows = File.ReadAllLines(jointPath);
        // A header with no data rows also falls back to Story Drifts, without a log line.
        if (rows.Length < 2) return false;

        // Headers are normalised by removing spaces and upper-casing, so "Unique Name" matches
        // UNIQUENAME and "Output Case" matches OUTPUTCASE.
        string[] header = rows[0].Split(',')
            .Select(x => x.Replace(" ", "").Trim().ToUpperInvariant()).ToArray();
        int iStory = Array.IndexOf(header, "STORY");
        int iLabel = Array.IndexOf(header, "LABEL");
        int iName = Array.IndexOf(header, "UNIQUENAME");
        int iCase = Array.IndexOf(header, "OUTPUTCASE");
        int iCaseType = Array.IndexOf(header, "CASETYPE");
        int iStepType = Array.IndexOf(header, "STEPTYPE");
        int iStepNum = Array.IndexOf(header, "STEPNUMBER");
        int iDriftX = Array.IndexOf(header, "DRIFTX");
        int iDriftY = Array.IndexOf(header, "DRIFTY");

        // Label, CaseType, StepType and StepNumber are optional: a missing label falls back to the
        // unique name, and the others come out empty through cell below.
        if (iStory < 0 || iName < 0 || iCase < 0 || iDriftX < 0 || iDriftY < 0)
        {
            ctx.Log("⚠ ستون‌های جدولِ Joint Drifts نخواند — دریفت از Story Drifts.");
            return false;
        }

        // اتصالِ هندسیِ هر جوینت، یک بار.
        Dictionary<string, bool> connected = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Holds "story/label" for each joint found unconnected; it is recorded only on the joint's
        // first lookup, because later lookups are answered from the cache.
        List<string> orphans = new List<string>();

        // Answers once per joint name and caches the result. A nonzero return from GetConnectivity
        // counts as connected, so a joint whose connectivity cannot be read is kept. Otherwise the
        // joint is connected when any of its first nc objects has a type code of 2 or more.
        Func<string, string, bool> isConnected = (name, where) =>
        {
            bool ok;
            if (connected.TryGetValue(name, out ok))
            {
                return ok;
            }

            int nc = 0;
            int[] cTypes = null;
            int[] assigned = null;
            string[] connames = null;

            ok = sap.PointObj.GetConnectivity(name, ref nc, ref cTypes, ref connames, ref assigned) != 0
              || (cTypes != null
              && cTypes.Take(nc).Any(t => t >= 2));

            connected[name] = ok;
            if (!ok) orphans.Add(where);
            return ok;
        };

        // بیشینهٔ هر (طبقه، ترکیب، جهت).
        Dictionary<string, Tuple<string[], double, string, string>> best =
            new Dictionary<string, Tuple<string[], double, string, string>>();
        // Keys are kept in first-seen order, so the output follows the table's row order.
        List<string> order = new List<string>();

        // Highest required column index; shorter rows are skipped so these indexes stay in range.
        int need = new[] { iStory, iName, iCase, iDriftX, iDriftY }.Max();

        for (int i = 1; i < rows.Length; i++)
        {
            string[] cols = rows[i].Split(',');
            if (cols.Length <= need)
            {
                continue;
            }

            string story = cols[iStory].Trim();
            string unique = cols[iName].Trim();
            string display = iLabel >= 0 ? cols[iLabel].Trim() : unique;
            string loadCase = cols[iCase].Trim();

            // Rows without a story or joint name, and joints attached to no object, are dropped
            // before any drift is read.
            if (story.Length == 0 || unique.Length == 0 || !isConnected(unique, story + "/" + display))
            {
                continue;
            }

            // Reads an optional column, giving empty text when its index is -1 or past the end of
            // this row.
            Func<int, string> cell = k => k >= 0 && k < cols.Length ? cols[k].Trim() : "";

            // d = 0 handles DriftX and d = 1 handles DriftY, so one joint row can feed two keys;
            // an unparsable value skips only that direction.
            for (int d = 0; d < 2; d++)
            {
                double drift;
                if (!double.TryParse(cols[d == 0 ? iDriftX : iDriftY].Trim(),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out drift))
                {
                    continue;
                }

                // The sign is dropped so the maximum is taken by magnitude.
                drift = Math.Abs(drift);
                string direction = d == 0 ? "X" : "Y";

                // Step fields are part of the key, so each step of a multi-step case keeps its own
                // maximum. Example: Story3, EX, X with joint A at -0.004 and joint B at 0.003
                // gives one key holding 0.004 with A's label.
                string key = string.Join("|", new[]
                {
                    story,
                    cell(iCase),
                    cell(iCaseType),
                    cell(iStepType),
                    cell(iStepNum),
                    direction
                });

                Tuple<string[], double, string, string> cur;
                // A new key is added to order; an existing key is replaced only by a strictly
                // larger drift, so on a tie the earlier joint stays.
                if (!best.TryGetValue(key, out cur))
                {
                    order.Add(key);
                }
                else if (drift <= cur.Item2)
                {
                    continue;
                }

                best[key] = Tuple.Create(
                    new[] { story, cell(iCase), cell(iCaseType), cell(iStepType), cell(iStepNum), direction },
                    drift, display, unique
                );
            }
        }

        // Nothing usable, for example when every joint is unconnected, falls back to Story Drifts.
        if (best.Count == 0)
        {
            return false;
        }

        // XYZ هر جوینتِ نماینده — کنارِ شماره
        Dictionary<string, string> xyz = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        StringBuilder sb = new StringBuilder();
        // The column names match what BuildReport searches for; X, Y and Z are the global
        // coordinates of the joint that gave the maximum.
        sb.Append("Story,Output Case,Case Type,Step Type,Step Number,Direction,Drift,Label,X,Y,Z\n");

        foreach (string key in order)
        {
            Tuple<string[], double, string, string> cur = best[key];

            string coords;
            // Coordinates are fetched once per joint and reused when the same joint wins several
            // keys.
            if (!xyz.TryGetValue(cur.Item4, out coords))
            {
                double px = 0, py = 0, pz = 0;
                sap.PointObj.GetCoordCartesian(cur.Item4, ref px, ref py, ref pz, "Global");
                xyz[cur.Item4] = coords = px.ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + py.ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + pz.ToString("0.###", CultureInfo.InvariantCulture);
            }

            // Drift uses round-trip format so BuildReport parses back exactly the same double.
            sb.Append(string.Join(",", cur.Item1.Take(5))).Append(',')
              .Append(cur.Item1[5]).Append(',')
              .Append(cur.Item2.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(cur.Item3).Append(',')
              .Append(coords).Append('\n');
        }

        // Overwrites csvFilePath as UTF-8 without a byte-order mark.
        File.WriteAllText(csvFilePath, sb.ToString(), new UTF8Encoding(false));

        // Add returns false for descriptions already in the static set, so each unconnected joint
        // is reported once per process even across repeated exports; the log names at most 12.
        List<string> reported = orphans.Where(o => _reportedOrphans.Add(o)).ToList();
        if (reported.Count > 0)
        {
            ctx.Log("ℹ دریفت: " + reported.Count + " نقطهٔ بی‌اتصال (به هیچ تیر، ستون یا سطحی وصل نیست) کنار ماند: "
                + string.Join("، ", reported.Take(12)) + (reported.Count > 12 ? "، …" : "")
                + " — جابه‌جاییِ صفرشان دریفتِ ساختگی می‌سازد.");
        }

        return true;
    }

    /// <summary>
    /// طبقهٔ زیرِ ترازِ پایه، طبقهٔ سبکِ بام در ویراست ۴ یا طبقهٔ ایگنورشده
    /// از کنترلِ دریفت کنار می‌رود.
    /// </summary>
    public static bool Skipped(DriftState state, string storyName)
    {
        // Below-base stories are always skipped. When roof stories have been read, only the
        // Edition 4 light-penthouse rule decides. Otherwise the ignore setting applies, and a null
        // state or null settings skip nothing.
        if (StoryList.BelowBase(storyName)) return true;
        RoofStoriesOutcome rs = RoofStories.Last;
        if (rs != null && rs.Read)
        {
            // طبقهٔ سبکِ بام (ویراست ۴، بند ۳-۵-۲) معاف است، نه ایگنورِ کاربر.
            return rs.IsEdition4 && rs.LightPenthouses.Any(p =>
                string.Equals(p, storyName, StringComparison.OrdinalIgnoreCase));
        }
        return state != null && state.Settings != null && state.Settings.IsIgnored(storyName);
    }

    /// <summary>
    /// آیا جهتِ ردیف با جهتِ ترکیب‌بار یکی است؟ جهتِ خالی پذیرفته می‌شود.
    /// </summary>
    public static bool OwnDirection(string rowDirection, string caseDirection)
    {
        // A null or empty row direction always passes; otherwise the value is trimmed and compared
        // ignoring case, so " y " matches "Y".
        return string.IsNullOrEmpty(rowDirection)
            || string.Equals(rowDirection.Trim(), caseDirection,
                StringComparison.OrdinalIgnoreCase);
    }

    // آیا این ترکیب‌بار یکی از چهار حالتِ دریفت است؟
    public static bool IsDriftCase(string loadCase, LoadCaseNames lc)
    {
        // Unlike DirectionOf, this needs an exact name match (ignoring case), not a substring.
        return new[] { lc.ExDriftName, lc.EyDriftName, lc.SpxDriftName, lc.SpyDriftName }
            .Any(n => string.Equals(loadCase, n, StringComparison.OrdinalIgnoreCase));
    }

    // تغییرمکانِ لبهٔ دورافتاده که آئین‌نامه (ویراست ۵، بند ۳-۱۲) و
    // ویراست ۴ (بند ۳-۵) نسبتِ دریفت را از آن می‌سنجند؛ اگر برای این
    // (طبقه، ترکیب‌بار، جهت) سنجش در دست است بزرگ‌تر آن به‌جای مرکزِ جرم
    // می‌نشیند، وگرنه مقدارِ مرکزِ جرم می‌ماند.
    static double EdgeDriftFor(DriftState state, string story, string loadCase,
                               string direction, double centerOfMass)
    {
        var plan = state.PlanIrregularity;
        // With no plan-irregularity result, or one that does not ask for edge drift, the
        // centre-of-mass drift is used unchanged.
        if (plan == null || !plan.NeedsEdgeDrift)
        {
            return centerOfMass;
        }

        double edge;
        if (!plan.EdgeDrift.TryGetValue(
                PlanIrregularityOutcome.Key(story, loadCase, direction), out edge))
        {
            return centerOfMass;
        }

        // The larger value wins: a centre drift of 0.012 with an edge of 0.015 gives 0.015, while
        // an edge of 0.010 leaves 0.012.
        return edge > centerOfMass ? edge : centerOfMass;
    }

    // جملهٔ ترکیبِ امتدادها این مؤلفه را با ضریبِ ۰٫۳ از ترکیبِ مخالف
    // می‌گیرد (آئین‌نامه، بند ۳-۱۲؛ ویراست ۴، بند ۶-۴). اگر برای آن طبقه
    // در ترکیبِ مخالف مقداری نیامده باشد، صفر برمی‌گردد.
    static string PartnerCase(string loadCase, LoadCaseNames lc)
    {
        // Pairs EX with EY and SPX with SPY both ways; a case that is none of the four gives null,
        // and CrossTerm then adds nothing.
        if (string.Equals(loadCase, lc.ExDriftName, StringComparison.OrdinalIgnoreCase))
            return lc.EyDriftName;
        if (string.Equals(loadCase, lc.EyDriftName, StringComparison.OrdinalIgnoreCase))
            return lc.ExDriftName;
        if (string.Equals(loadCase, lc.SpxDriftName, StringComparison.OrdinalIgnoreCase))
            return lc.SpyDriftName;
        if (string.Equals(loadCase, lc.SpyDriftName, StringComparison.OrdinalIgnoreCase))
            return lc.SpxDriftName;
        return null;
    }

    /// <summary>
    /// Returns 0.3 times the inelastic ratio of the partner case's edge drift. That drift is looked
    /// up under the same story and the current direction, and is converted with the opposite
    /// direction's limit. A ratio of 0.010 gives 0.003. It is zero when combination is not
    /// required, when there is no partner, or when no edge drift is stored for that key.
    /// </summary>
    static double CrossTerm(DriftState state, string story, string loadCase,
                            string direction, DriftLimit limitX, DriftLimit limitY)
    {
        var plan = state.PlanIrregularity;
        if (plan == null || !plan.NeedsCombination)
        {
            return 0.0;
        }

        string other = direction == "Y" ? "X" : "Y";
        string otherCase = PartnerCase(loadCase, state.Settings.LoadCases);
        if (otherCase == null)
        {
            return 0.0;
        }

        double edge;
        if (!plan.EdgeDrift.TryGetValue(
                PlanIrregularityOutcome.Key(story, otherCase, direction), out edge))
        {
            return 0.0;
        }

        DriftLimit otherLimit = other == "Y" ? limitY : limitX;
        return 0.3 * otherLimit.InelasticRatio(edge);
    }

    /// <summary>
    /// تبدیل CSV به گزارش کامل
    /// </summary>
    /// <param name="ctx">محدودهٔ عمر قرارداد Etabs.Sdk</param>
    /// <param name="state">وضعیت مشترک افزونه</param>
    /// <param name="csvFilePath">مسیر فایل CSV</param>
    /// <param name="floorCount">تعداد طبقات</param>
    /// <param name="analysisType">نوع تحلیل (استاتیکی/دینامیکی)</param>
    public static DriftReport BuildReport(ControlContext ctx, DriftState state,
        string csvFilePath, int floorCount, string analysisType, bool quiet = false)
    {
        var result = new DriftReport();
        result.AnalysisType = analysisType;

        // Each direction's limit is built once from settings and reused for every row.
        DriftLimit limitX = DriftLimit.ForX(state.Settings);
        DriftLimit limitY = DriftLimit.ForY(state.Settings);
        LoadCaseNames lc = state.Settings.LoadCases;

        try
        {
            // A missing file, a header-only file or missing columns all return an empty report
            // marked NoData instead of throwing.
            if (!File.Exists(csvFilePath))
            {
                ctx.Log($"فایل CSV یافت نشد: {csvFilePath}");
                result.NoData = true;
                return result;
            }

            string[] lines = File.ReadAllLines(csvFilePath);
            if (lines.Length < 2)
            {
                result.NoData = true;
                return result;
            }

            string[] header = lines[0].Split(',');
            int storyIdx = -1, outputCaseIdx = -1, driftIdx = -1, directionIdx = -1;

            // Columns are found by name. Any header cell containing STORY matches, and the last
            // such cell wins; DRIFT and DIRECTION must match exactly.
            for (int i = 0; i < header.Length; i++)
            {
                string col = header[i].Trim().ToUpper();
                if (col.Contains("STORY")) storyIdx = i;
                // ستونِ ترکیب‌بار با هر دو واژهٔ OUTPUT و CASE شناخته می‌شود.
                if (col.Contains("OUTPUT") && col.Contains("CASE")) outputCaseIdx = i;
                if (col == "DRIFT") driftIdx = i;
                if (col == "DIRECTION") directionIdx = i;
            }

            // Only the two drift cases of the chosen analysis type count: the static label selects
            // the EX and EY names, and any other value selects the SPX and SPY names.
            var drifts = new HashSet<string>(
                analysisType == "استاتیکی"
                    ? new[] { lc.ExDriftName, lc.EyDriftName }
                    : new[] { lc.SpxDriftName, lc.SpyDriftName },
                StringComparer.OrdinalIgnoreCase);

            // Direction is optional; without it, every row of a drift case is used.
            if (storyIdx < 0 || outputCaseIdx < 0 || driftIdx < 0)
            {
                ctx.Log("⚠️ ستون‌های لازم در جدول Story Drifts پیدا نشد");
                result.NoData = true;
                return result;
            }

            Dictionary<string, StoryDriftData> storyDriftMax =
                new Dictionary<string, StoryDriftData>();

            for (int i = 1; i < lines.Length; i++)
            {
                string[] cols = lines[i].Split(',');
                // Rows too short to hold the story, case and drift cells are skipped.
                if (cols.Length <= Math.Max(Math.Max(storyIdx, outputCaseIdx), driftIdx))
                    continue;

                string storyName = cols[storyIdx].Trim();
                string loadCase = cols[outputCaseIdx].Trim();
                string driftStr = cols[driftIdx].Trim();

                if (string.IsNullOrEmpty(storyName) || string.IsNullOrEmpty(loadCase))
                    continue;

                // طبقات زیرِ پایه و طبقهٔ معاف یا ایگنورشده اصلاً پردازش نمی‌شوند.
                if (Skipped(state, storyName))
                    continue;

                bool isDriftCase = drifts.Contains(loadCase);

                // ردیفی که ستونِ Direction آن با جهتِ ترکیب‌بار نمی‌خواند
                // کنار می‌رود.
                string direction = DirectionOf(loadCase, lc);
                // When a row's Direction differs from its case's direction, the row is ignored. An
                // EX row labelled Y therefore adds nothing, which also drops the off-axis rows
                // written by the joint export.
                bool columnOwnsIt = directionIdx >= 0 && directionIdx < cols.Length;
                if (columnOwnsIt && !string.Equals(cols[directionIdx].Trim(), direction,
                    StringComparison.OrdinalIgnoreCase))
                {
                    isDriftCase = false;
                }

                double driftValue;
                if (isDriftCase && double.TryParse(driftStr,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out driftValue))
                {
                    // The key is story plus case only, so all steps of the same story and case
                    // compete for one maximum.
                    string uniqueKey = storyName + "|" + loadCase;
                    DriftLimit limit = direction == "Y" ? limitY : limitX;

                    // Edge drift replaces the value before comparison, so MaxDrift reports the
                    // larger of edge and centre drift.
                    driftValue = EdgeDriftFor(state, storyName, loadCase, direction, driftValue);

                    // نسبتِ غیر کشسان از روی تغییرمکان و آستانهٔ همان جهت
                    // سنجیده می‌شود و سهمِ جملهٔ ترکیبِ امتدادها هم روی این
                    // نسبت جمع می‌خورد.
                    double score = limit.InelasticRatio(driftValue);
                    score += CrossTerm(state, storyName, loadCase, direction, limitX, limitY);

                    double allowable = limit.AllowableRatio();
                    // A ratio exactly equal to the allowable ratio still passes.
                    bool ok = score <= allowable;

                    // اولین حالت‌بار برای این طبقه ثبت و سپس بیشینه نگه داشته می‌شود
                    if (!storyDriftMax.ContainsKey(uniqueKey))
                    {
                        StoryDriftData data = new StoryDriftData
                        {
                            StoryName = storyName,
                            LoadCase = loadCase,
                            Direction = direction,
                            MaxDrift = driftValue,
                            DriftRatio = score,
                            AllowableRatio = allowable,
                            HasProblem = !ok,
                            Status = ok ? "OK" : "دارای مشکل"
                        };
                        storyDriftMax[uniqueKey] = data;
                        // The same object is held by both the dictionary and result.StoryDrifts,
                        // so later updates through the dictionary also change the report list.
                        result.StoryDrifts.Add(data);
                    }
                    else if (driftValue > storyDriftMax[uniqueKey].MaxDrift)
                    {
                        // اگر مقدار جدید بزرگتر باشد، بهروزرسانی شود
                        StoryDriftData existing = storyDriftMax[uniqueKey];
                        existing.MaxDrift = driftValue;
                        existing.DriftRatio = score;
                        existing.AllowableRatio = allowable;
                        existing.HasProblem = !ok;
                        existing.Status = ok ? "OK" : "دارای مشکل";
                    }

                    // Any failing row marks the report and the story, and each story name is added
                    // once, in the order it is first found.
                    if (!ok)
                    {
                        result.HasProblems = true;
                        if (!result.ProblematicStories.Contains(storyName))
                            result.ProblematicStories.Add(storyName);
                    }
                }
            }

            // مرتبسازی از پایینترین به بالاترین طبقه
            var allStories = storyDriftMax.Values.Select(v => v.StoryName).Distinct().ToList();
            // Stories are ordered by cached elevation where StoryList has one, otherwise by the
            // number in the name.
            List<string> stories = StoryList.BottomToTop(allStories);

            // ایگنورِ کاربر فقط زمانی گزارش می‌شود که بام خوانده نشده باشد.
            if (!quiet && !string.IsNullOrWhiteSpace(state.Settings.IgnoreStory))
            {
                if (RoofStories.Last == null || !RoofStories.Last.Read)
                {
                    ctx.Log("طبقهٔ ایگنور (" + state.Settings.IgnoreStory + ") در کنترلِ دریفت نیست.");
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("📊 گزارش کامل دریفت - تحلیل " + analysisType + "\n");
            // The header lines come from the limits: the Edition 4 or Edition 5 basis text, then
            // each direction's limit description.
            sb.Append(limitX.IsEdition4
                ? "مبنا: آیین‌نامه ۲۸۰۰ ویرایش ۴، بند ۳-۵ (رابطهٔ ۳-۱۱: ΔM = Cd·Δeu؛ بند ۳-۵-۲: تا ۵ طبقه 0.025h، بقیه 0.020h)\n"
                : "مبنا: آیین‌نامه ۲۸۰۰ ویرایش ۵، بند ۳-۱۲ (جدول ۳-۵ و رابطهٔ ۳-۱۹)\n");
            sb.Append("امتداد X: " + limitX.Describe() + "\n");
            sb.Append("امتداد Y: " + limitY.Describe() + "\n");
            sb.Append($"تعداد کل طبقات: {stories.Count}\n");
            sb.Append($"تعداد طبقات مشکل‌دار: {result.ProblematicStories.Count}\n");

            // ردیفی نیامده یعنی رأیِ درستی نداریم، نه این‌که سالم است.
            if (stories.Count == 0)
            {
                // The message lists all four configured drift case names to show what was searched
                // for.
                result.NoData = true;
                sb.Append("\n⚠ هیچ ردیفی از حالت‌های دریفت ("
                    + lc.ExDriftName + "، " + lc.EyDriftName + "، "
                    + lc.SpxDriftName + "، " + lc.SpyDriftName + ") در جدولِ دریفتِ طبقات پیدا نشد — دریفت کنترل نشد.\n");
            }
            else if (result.HasProblems)
            {
                sb.Append("\n🔴 طبقات با مشکل دریفت:\n");
                foreach (string story in result.ProblematicStories)
                {
                    sb.Append("  - " + story + "\n");
                }
            }
            else
            {
                sb.Append("\n🎉 تبریک! تمامی دریفت‌ها در محدوده مجاز هستند.\n");
            }

            result.Summary = sb.ToString();
            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در تولید گزارش دریفت: " + ex.Message);
            // On an unexpected error the partly filled report is returned; it counts as NoData
            // only if no story row was recorded, and Summary stays unset.
            if (result.StoryDrifts.Count == 0) result.NoData = true;
            return result;
        }
    }

    /// <summary>
    /// ذخیره گزارش در فایل متنی
    /// </summary>
    /// <param name="ctx">محدودهٔ عمر قرارداد Etabs.Sdk</param>
    /// <param name="state">وضعیت مشترک افزونه</param>
    /// <param name="report">گزارش تولید شده</param>
    /// <param name="analysisType">نوع تحلیل</param>
    public static void Save(ControlContext ctx, DriftState state, DriftReport report, string analysisType)
    {
        // The file name depends only on whether analysisType is the static label, so repeated
        // saves of one type overwrite the same file in the folder chosen by state.FilePath.
        string filePath = state.FilePath("DriftReport_" + (analysisType == "استاتیکی" ? "Static" : "Dynamic") + ".txt");

        try
        {
            // Write errors are logged and swallowed, so a failed save does not stop the caller.
            File.WriteAllText(filePath, report.Summary, System.Text.Encoding.UTF8);
            ctx.Log("گزارش Drift ذخیره شد: " + filePath);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در ذخیره فایل گزارش: " + ex.Message);
        }
    }

    /// <summary>
    /// Process-wide set of unconnected-joint descriptions already logged, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> _reportedOrphans =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
