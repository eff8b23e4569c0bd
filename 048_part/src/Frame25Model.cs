using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// مدلِ ۲۵٪ سیستمِ دوگانه (قاب و دیوار برشی). ابتدا برشِ پایهٔ مدلِ دوگانه خوانده می‌شود. سپس سختیِ دیوارها
/// کاهش می‌یابد. در پایان ضرایبِ حالت‌های زلزلهٔ استاتیکی و طیفی مقیاس می‌گیرند تا برشِ پایهٔ قاب به سهمِ مقرر
/// (پیش‌فرض ۲۵٪) از برشِ سیستمِ دوگانه برسد.
///
/// الگوریتم (برش‌ها مطلق خوانده می‌شوند):
///   ۱) تحلیلِ مدلِ دوگانه و خواندنِ برشِ پایهٔ هر حالتِ جانبی.
///   ۲) سختیِ دیوارها × WallFactor. جرم و وزن دست نمی‌خورند. P-Delta غیرفعال می‌شود و مدل دوباره تحلیل می‌شود.
///   ۳) ضریبِ هر حالت برابر است با هدف (سهم × برشِ دوگانهٔ همان جهت) تقسیم بر برشِ مدلِ فقط قاب.
///      حالت‌های جهتی که دوگانه نیست ضریبِ OffFactor می‌گیرند.
///   ۴) تحلیلِ تأیید انجام می‌شود. اگر برش بیش از ۲٪ با هدف فاصله داشته باشد، هشدار ثبت می‌شود.
/// </summary>
public static class Frame25Model
{
    public const double Share = 0.25; // سهمِ مدلِ ۲۵٪

    /// <summary>
    /// ضریبِ سختیِ دیوارها در پاسِ فقط قاب. ضرایبِ جرم و وزن دست نمی‌خورند.
    /// </summary>
    public const double WallFactor = 0.001;

    public const string BaseReactionsTable = "Base Reactions";

    /// <summary>
    /// ضریبِ ناچیز برای حالت‌های جهتی که دوگانه نیست. با این ضریب آن حالت‌ها عملاً اثری ندارند.
    /// </summary>
    public const double OffFactor = 0.000001;

    /// <param name="share">
    /// سهمِ برشِ مدل از برشِ سیستمِ دوگانه. اگر داده شود، پس از خواندنِ برشِ دوگانه فراخوانده می‌شود.
    /// </param>
    public static Frame25Outcome Prepare(ControlContext ctx, cSapModel sap, string folder, bool dualX = true,
        bool dualY = true, Func<double> share = null)
    {
        var o = new Frame25Outcome();
        var cases = SeismicCases.Detect(ctx, sap);
        foreach (var n in cases.Notes) o.Notes.Add(n);

        var stX = Existing(sap, new[] { cases.EX, cases.EXP, cases.EXN });
        var stY = Existing(sap, new[] { cases.EY, cases.EYP, cases.EYN });
        // The SPXD and SPYD spectral cases are excluded, so they are neither measured nor scaled.
        var rsX = cases.SpectralX.Where(s => !string.Equals(s, cases.SPXD, StringComparison.OrdinalIgnoreCase)).ToList();
        var rsY = cases.SpectralY.Where(s => !string.Equals(s, cases.SPYD, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only directions flagged as dual need a seismic case.
        if ((dualX && stX.Count == 0 && rsX.Count == 0) || (dualY && stY.Count == 0 && rsY.Count == 0))
            throw new Exception("حالت\u200Cهای زلزلهٔ X و Y در مدل شناخته نشد — مدلِ ۲۵٪ ساخته نشد. " + cases.Describe());
        // Distinct keeps a case listed in more than one group from being scaled twice.
        var jobs = stX.Concat(stY).Concat(rsX).Concat(rsY).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // ۱) برشِ پایهٔ مدلِ دوگانه (ضرایبِ حالت دست‌نخورده).
        Analyze(sap);
        var dual = BaseShears(sap, jobs, Path.Combine(folder, "Frame25_BaseReactions_Dual.csv"));
        // Get returns 0 for a missing or unread case, so the larger of the two values wins. If
        // both are missing, the result is 0 and the check below throws.
        o.DualX = Math.Max(Get(dual, cases.EX, "FX"), Get(dual, cases.SPX, "FX"));
        o.DualY = Math.Max(Get(dual, cases.EY, "FY"), Get(dual, cases.SPY, "FY"));
        if ((dualX && o.DualX <= 0) || (dualY && o.DualY <= 0))
            throw new Exception("برشِ پایهٔ " + cases.EX + "/" + cases.SPX + " یا " + cases.EY + "/" + cases.SPY +
                " خوانده نشد — مدلِ ۲۵٪ ساخته نشد.");
        // The share callback runs only after the dual shears are read and validated. Without a
        // callback, the default share stays.
        if (share != null) o.Share = share();
        ctx.Log(string.Format(CultureInfo.InvariantCulture, "برش پایهٔ سیستم دوگانه — X: {0:0} ، Y: {1:0} ← {4}: {2:0} و {3:0}",
            o.DualX, o.DualY, o.Share * o.DualX, o.Share * o.DualY, o.Share == Frame25Model.Share ? "۲۵٪" : "۳۰٪"));

        // ۲) سختیِ دیوارها × WallFactor و یک پاسِ فقط قاب با P-Delta غیرفعال روی همان مدلِ دوگانه.
        o.WallsSoftened = SoftenWalls(sap);
        // This aborts before any load factor is edited, although the dual analysis has already
        // run.
        if (o.WallsSoftened == 0)
            throw new Exception("هیچ دیواری (سطح با جهتِ طراحیِ Wall) پیدا نشد — سیستم دوگانهٔ دیواردار نیست یا دیوارها Wall تعریف نشده\u200Cاند.");
        ctx.Log("سختی " + o.WallsSoftened + " دیوار به " + Frame25Model.WallFactor + " رسید (جرم و وزن دست نخورد)");
        // P-Delta is turned off before the frame-only pass, so that pass runs without it.
        PDeltaNone.Apply(ctx, sap);
        Analyze(sap);
        var frame = BaseShears(sap, jobs, Path.Combine(folder, "Frame25_BaseReactions_FrameOnly.csv"));

        // ۳) ضرایبِ مقیاس و درجِ آن در جدول‌ها.
        var f = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var cs in jobs)
        {
            // A case is X only if it is in an X list. Everything else is treated as Y.
            bool isX = stX.Contains(cs, StringComparer.OrdinalIgnoreCase) || rsX.Contains(cs, StringComparer.OrdinalIgnoreCase);
            double before = Get(frame, cs, isX ? "FX" : "FY");
            if (!(isX ? dualX : dualY))
            {
                // حالتِ این جهت در مبنا دوگانه نیست و به ضریبِ ناچیز می‌رسد.
                f[cs] = OffFactor;
                // Off rows carry Target 0, so the verification loop skips them.
                o.Rows.Add(new Frame25Row { Case = cs, Direction = (isX ? "X" : "Y") + " (غیردوگانه)",
                    Kind = (stX.Contains(cs, StringComparer.OrdinalIgnoreCase) || stY.Contains(cs, StringComparer.OrdinalIgnoreCase)) ? "استاتیکی" : "طیفی",
                    DualShear = Get(dual, cs, isX ? "FX" : "FY"), FrameShearBefore = before, Target = 0, Factor = OffFactor });
                continue;
            }
            // The target comes from the direction's governing dual shear, the larger of the static
            // and spectral values. It does not come from this case's own dual shear, so every case
            // in one direction aims at the same base shear.
            double target = o.Share * (isX ? o.DualX : o.DualY);
            // A zero frame-only shear gives no factor and no row, so this case is neither scaled
            // nor verified.
            if (before <= 0)
            {
                o.Notes.Add("⚠ برشِ پایهٔ «" + cs + "» در مدلِ فقط\u200Cقاب خوانده نشد — مقیاس نگرفت.");
                continue;
            }
            // Worked example: a dual shear of 1000 at share 0.25 gives a target of 250. A
            // frame-only shear of 200 then gives a factor of 1.25, and a frame-only shear of 400
            // gives 0.625.
            f[cs] = target / before;
            o.Rows.Add(new Frame25Row { Case = cs, Direction = isX ? "X" : "Y",
                Kind = (stX.Contains(cs, StringComparer.OrdinalIgnoreCase) || stY.Contains(cs, StringComparer.OrdinalIgnoreCase)) ? "استاتیکی" : "طیفی",
                DualShear = Get(dual, cs, isX ? "FX" : "FY"), FrameShearBefore = before, Target = target, Factor = target / before });
        }
        ScaleStatic(sap, f, o);
        ScaleSpectra(sap, f, o);

        // ۴) یک پاسِ تأیید: برشِ پایهٔ مدلِ ۲۵٪ باید برابرِ هدف درآمده باشد.
        Analyze(sap);
        var q = BaseShears(sap, jobs, Path.Combine(folder, "Frame25_BaseReactions_25pct.csv"));
        foreach (var r in o.Rows)
        {
            // Rows with Target 0 (non-dual directions) are not checked.
            if (r.Target <= 0) continue;
            double got = Get(q, r.Case, r.Direction == "X" ? "FX" : "FY");
            // The tolerance is 2% of the target. A target of 250 accepts 245 to 255. A shear read
            // as 0 is not reported.
            if (got > 0 && Math.Abs(got - r.Target) > 0.02 * r.Target)
                o.Notes.Add(string.Format(CultureInfo.InvariantCulture, "⚠ برشِ «{0}» پس از مقیاس {1:0} شد، نه {2:0} — جدول ویرایش نشد؟", r.Case, got, r.Target));
        }
        WriteCsv(folder, o);
        // BaseShears narrowed the output selection, so it is widened again before returning.
        SelectAll(sap); // همهٔ حالت‌ها و ترکیب‌ها برای خروجی برگزیده می‌شوند.
        return o;
    }

    // ------------------------------------------------------------ اجزای ساخت مدل

    private static void Analyze(cSapModel sap)
    {
        sap.SetModelIsLocked(false);
        var ret = sap.Analyze.RunAnalysis();
        // The counter is incremented even when the analysis returns an error.
        Wall25Control.Analyses++;
        if (ret != 0) throw new Exception("تحلیل ناموفق بود — کد " + ret);
    }

    /// <summary>از این میان فقط حالت‌های موجود در مدل بازگردانده می‌شوند.</summary>
    private static List<string> Existing(cSapModel sap, IEnumerable<string> names)
    {
        int n = 0; string[] all = null;
        sap.LoadCases.GetNameList(ref n, ref all);
        var have = new HashSet<string>(all ?? new string[0], StringComparer.OrdinalIgnoreCase);
        return names.Where(x => !string.IsNullOrEmpty(x) && have.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// برای همهٔ سطح‌هایی که جهتِ طراحیِ «دیوار» دارند، اصلاح‌کننده‌های ۱ تا ۸ × WallFactor می‌شوند.
    /// جرم و وزن (۹ و ۱۰) دست نمی‌خورند. دیوارِ حائل (Pier با پیشوند RW) کنار گذاشته می‌شود.
    /// </summary>
    private static int SoftenWalls(cSapModel sap)
    {
        int n = 0; string[] all = null;
        // A failed name list returns 0, which makes Prepare throw as if no walls existed.
        if (sap.AreaObj.GetNameList(ref n, ref all) != 0 || all == null) return 0;
        sap.SetModelIsLocked(false);
        int done = 0;
        for (int i = 0; i < n; i++)
        {
            eAreaDesignOrientation o = eAreaDesignOrientation.Null;
            if (sap.AreaObj.GetDesignOrientation(all[i], ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
            if (IsRetainingWall(sap, all[i])) continue;
            // Modifiers 1 to 8 carry stiffness and are scaled. Modifiers 9 and 10 (mass and
            // weight) stay 1.0, so seismic mass and the loads derived from it match the dual
            // model.
            var m = new[] { WallFactor, WallFactor, WallFactor, WallFactor, WallFactor, WallFactor, WallFactor, WallFactor, 1.0, 1.0 };
            if (sap.AreaObj.SetModifiers(all[i], ref m) == 0) done++;
        }
        return done;
    }

    /// <summary>
    /// آیا نامِ Pier این سطح با RW (دیوارِ حائل) آغاز می‌شود؟
    /// </summary>
    public static bool IsRetainingWall(cSapModel sap, string area)
    {
        string pier = "";
        // Pier names are trimmed and compared case-insensitively. A surface with no pier or a
        // failed lookup counts as not retaining.
        return sap.AreaObj.GetPier(area, ref pier) == 0 && pier != null && pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// برشِ پایهٔ هر حالت به تفکیکِ جهت (بیشینهٔ مقدارِ مطلق) از جدولِ «Base Reactions». ستون‌ها از
    /// سرتیترِ جدول یافته می‌شوند.
    /// </summary>
    private static Dictionary<string, double[]> BaseShears(cSapModel sap, List<string> cases, string path)
    {
        // Only the requested cases are selected, so the exported table holds just their rows.
        // Another case sharing a name cannot leak in.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (var c in cases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        var map = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        string[] fieldsKeysIncluded = new string[0];
        int rec = 0;
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(BaseReactionsTable, ref fieldsKeysIncluded, "", ref rec, path, ",") != 0 || !File.Exists(path))
            return map;
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        // A header-only or empty table gives an empty map, and every later Get then returns 0.
        if (lines.Count < 2) return map;
        var hdr = Split(lines[0]);
        int iC = Idx(hdr, "Output Case"), iFX = Idx(hdr, "FX"), iFY = Idx(hdr, "FY");
        if (iC < 0 || iFX < 0 || iFY < 0) return map;
        foreach (var line in lines.Skip(1))
        {
            var r = Split(line);
            // Rows shorter than the needed columns are skipped.
            if (r.Count <= Math.Max(iC, Math.Max(iFX, iFY))) continue;
            double fx; double.TryParse(r[iFX], NumberStyles.Float, CultureInfo.InvariantCulture, out fx);
            double fy; double.TryParse(r[iFY], NumberStyles.Float, CultureInfo.InvariantCulture, out fy);
            double[] v; if (!map.TryGetValue(r[iC].Trim(), out v)) map[r[iC].Trim()] = v = new double[2];
            // Values are absolute and maximised over every row of a case (for example multiple
            // steps). An unparseable cell reads as 0.
            v[0] = Math.Max(v[0], Math.Abs(fx)); v[1] = Math.Max(v[1], Math.Abs(fy));
        }
        return map;
    }

    /// <summary>برشِ پایهٔ یک حالت در جهتِ داده‌شده (مطلق)؛ صفر اگر حالت در نتایج نباشد.</summary>
    private static double Get(Dictionary<string, double[]> t, string c, string dir)
    {
        double[] v;
        if (string.IsNullOrEmpty(c) || !t.TryGetValue(c, out v)) return 0;
        return dir == "FX" ? v[0] : v[1];
    }

    private static void ScaleStatic(cSapModel sap, Dictionary<string, double> f, Frame25Outcome o)
    {
        // ضریبِ C هر الگو در ضریبِ حالتِ خطیِ متناظرش ضرب می‌شود. اگر حالتِ متناظری نبود، حالتِ هم‌نام به کار می‌رود.
        var caseOf = PatternCases(sap);
        Edit(sap, "Load Pattern Definitions - Auto Seismic - User Coefficient", o, (hdr, rows) =>
        {
            int iN = Idx(hdr, "Name"), iC = Idx(hdr, "C");
            if (iN < 0 || iC < 0) return "ستون Name یا C نیست";
            foreach (var r in rows)
            {
                var pat = r[iN].Trim();
                // With no mapped case, the pattern name itself is looked up as a case. A pattern
                // with no matching factor keeps its C unchanged.
                string cs; if (!caseOf.TryGetValue(pat, out cs)) cs = pat;
                double mult; double cur;
                if (f.TryGetValue(cs, out mult) && double.TryParse(r[iC], NumberStyles.Float, CultureInfo.InvariantCulture, out cur))
                {
                    // The "R" format round-trips the double, so the written coefficient loses no
                    // precision.
                    r[iC] = (cur * mult).ToString("R", CultureInfo.InvariantCulture);
                    if (!string.Equals(cs, pat, StringComparison.OrdinalIgnoreCase))
                        o.Notes.Add("الگوی «" + pat + "» ضریبِ حالتِ «" + cs + "» را گرفت (نامِ حالت و الگو یکی نیست).");
                }
            }
            return null;
        });
    }

    /// <summary>
    /// نامِ هر الگوی بار را به حالتِ خطیِ استاتیکی نگاشت می‌کند که فقط همان الگو را با ضریبِ ۱ دارد.
    /// حالتی که با الگوی خود هم‌نام است مقدم است.
    /// </summary>
    private static Dictionary<string, string> PatternCases(cSapModel sap)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int rec = 0; string csv = "";
        if (sap.DatabaseTables.GetTableForEditingCSVString("Load Case Definitions - Linear Static", "", ref rec, ref csv, ",") != 0 ||
            string.IsNullOrEmpty(csv)) return map;
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        if (lines.Count < 2) return map;
        var hdr = Split(lines[0]);
        int iN = Idx(hdr, "Name"), iL = Idx(hdr, "Load Name"), iF = Idx(hdr, "Load SF");
        if (iN < 0 || iL < 0) return map;
        Func<List<string>, int, string> at = (row, i) => i >= 0 && i < row.Count ? row[i].Trim() : "";
        // همهٔ جفت‌های الگو و ضریبِ هر حالت گرد می‌آیند.
        var terms = new Dictionary<string, List<Tuple<string, double>>>(StringComparer.OrdinalIgnoreCase);
        string cur = null;
        foreach (var row in lines.Skip(1).Select(Split))
        {
            // Continuation rows have an empty Name and inherit the last case name seen. Rows
            // before any name are skipped.
            var n = at(row, iN); if (n.Length > 0) cur = n;   // نامِ حالت فقط در سطرِ نخستین همان حالت می‌آید
            if (cur == null) continue;
            var pat = at(row, iL); if (pat.Length == 0) continue;
            // A missing or unreadable Load SF counts as 1.
            double sf; if (!double.TryParse(at(row, iF), NumberStyles.Float, CultureInfo.InvariantCulture, out sf)) sf = 1;
            List<Tuple<string, double>> l; if (!terms.TryGetValue(cur, out l)) terms[cur] = l = new List<Tuple<string, double>>();
            l.Add(Tuple.Create(pat, sf));
        }
        // OrderByDescending on a bool puts the cases named like their single pattern first. The
        // ContainsKey check below keeps the first mapping, so that case wins over any other
        // single-pattern case.
        foreach (var kv in terms.OrderByDescending(kv => kv.Value.Count == 1 && string.Equals(kv.Key, kv.Value[0].Item1, StringComparison.OrdinalIgnoreCase)))
            if (kv.Value.Count == 1 && Math.Abs(kv.Value[0].Item2 - 1.0) < OffFactor && !map.ContainsKey(kv.Value[0].Item1))
                map[kv.Value[0].Item1] = kv.Key;
        return map;
    }

    /// <summary>
    /// «شتابِ جانبی» (Trans Accel SF) در ضریبِ حالت ضرب می‌شود تا برشِ پایهٔ طیفی به هدف برسد.
    /// جدول ردیف‌های ادامهٔ هر حالت را با نامِ خالی می‌آورد. این ردیف‌ها به آخرین نامِ دیده‌شده نسبت داده می‌شوند.
    /// </summary>
    private static void ScaleSpectra(cSapModel sap, Dictionary<string, double> f, Frame25Outcome o)
    {
        Edit(sap, "Load Case Definitions - Response Spectrum", o, (hdr, rows) =>
        {
            int iN = Idx(hdr, "Name"), iS = Idx(hdr, "Trans Accel SF");
            if (iN < 0 || iS < 0) return "ستون Name یا Trans Accel SF نیست";
            string cur = null;
            foreach (var r in rows)
            {
                if (r[iN].Trim().Length > 0) cur = r[iN].Trim();
                double mult;
                if (cur != null && f.TryGetValue(cur, out mult) &&
                    double.TryParse(r[iS], NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s != 0)
                    r[iS] = (s * mult).ToString("R", CultureInfo.InvariantCulture);
            }
            return null;
        });
    }

    /// <summary>
    /// مراحل: خواندن ← تغییر در حافظه ← پس‌دادن ← اعمالِ جدولِ ویرایش‌شده.
    /// </summary>
    private static void Edit(cSapModel sap, string key, Frame25Outcome o, Func<List<string>, List<List<string>>, string> edit)
    {
        int rec = 0; string csv = "";
        int ret = sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref rec, ref csv, ",");
        if (ret != 0 || string.IsNullOrEmpty(csv)) { o.Notes.Add("⚠ جدولِ «" + key + "» گرفته نشد (کد " + ret + ")."); return; }
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        var hdr = Split(lines[0]);
        // Short rows are padded to header width, so edit callbacks can index any header column.
        var rows = lines.Skip(1).Select(Split).Select(x => { while (x.Count < hdr.Count) x.Add(""); return x; }).ToList();
        string msg = edit(hdr, rows);
        if (msg != null) { o.Notes.Add("⚠ جدولِ «" + key + "» اصلاح نشد: " + msg); return; }
        var sb = new StringBuilder();
        sb.Append(string.Join(",", hdr.Select(Q))).Append("\r\n");
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(Q))).Append("\r\n");
        string data = sb.ToString();
        // The model is unlocked before writing, because analysis runs leave it locked.
        sap.SetModelIsLocked(false);
        ret = sap.DatabaseTables.SetTableForEditingCSVString(key, ref rec, ref data, ",");
        if (ret != 0) { o.Notes.Add("⚠ جدولِ «" + key + "» پس داده نشد (کد " + ret + ")."); return; }
        int fy = 0, fc = 0, wc = 0, ic = 0; string info = "";
        // Only fatal errors (fy) are reported. Warnings and import counts are ignored.
        ret = sap.DatabaseTables.ApplyEditedTables(true, ref fy, ref fc, ref wc, ref ic, ref info);
        if (ret != 0 || fy > 0) o.Notes.Add("⚠ اعمالِ جدولِ «" + key + "» ناموفق: " + (info ?? "").Trim());
    }

    /// <summary>همهٔ حالت‌ها و ترکیب‌های بار برای خروجی برگزیده می‌شوند.</summary>
    private static void SelectAll(cSapModel sap)
    {
        int n = 0; string[] names = null;
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (var c in names) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        n = 0; names = null;
        if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (var c in names) sap.Results.Setup.SetComboSelectedForOutput(c, true);
    }

    // ------------------------------------------------------------ خروجیِ CSV

    private static void WriteCsv(string folder, Frame25Outcome o)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("Case,Direction,Kind,V_dual,V_frame_before,V_target_25pct,Factor\r\n");
        foreach (var r in o.Rows)
            sb.AppendLine(string.Format(inv, "{0},{1},{2},{3:0},{4:0},{5:0},{6:0.0000}",
                r.Case, r.Direction, r.Kind, r.DualShear, r.FrameShearBefore, r.Target, r.Factor));
        // Encoding.UTF8 writes a byte-order mark, which keeps the Persian Direction and Kind text
        // readable in spreadsheet tools.
        File.WriteAllText(Path.Combine(folder, "Frame25_Scaling.csv"), sb.ToString(), Encoding.UTF8);
    }

    // ------------------------------------------------------------ خواندنِ CSV

    private static int Idx(List<string> hdr, string name)
    {
        // The header cell is trimmed and matched case-insensitively. The first match wins, and -1
        // means absent.
        for (int i = 0; i < hdr.Count; i++) if (string.Equals(hdr[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static string Q(string v)
    {
        v = v ?? "";
        // A value is quoted only when it contains a comma or quote, with inner quotes doubled.
        return v.IndexOfAny(new[] { ',', '"' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    private static List<string> Split(string line)
    {
        var row = new List<string>(); var cell = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (q)
            {
                // Inside quotes, a doubled quote is one literal quote, and a single quote closes
                // the field.
                if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else q = false; }
                else cell.Append(c);
            }
            else if (c == '"') q = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        row.Add(cell.ToString()); return row;
    }

    /// <summary>
    /// مقادیرِ ستونِ UniqueName (یا ستونِ نخست) از یک جدولِ قابلِ ویرایش.
    /// </summary>
    public static HashSet<string> Members(cSapModel sap, string table)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int rec = 0, fc = 0; string[] keys = null, data = null;
        if (sap.DatabaseTables.GetTableForEditingArray(table, "", ref rec, ref keys, ref fc, ref data) != 0 || keys == null || data == null) return set;
        int u = Array.IndexOf(keys, "UniqueName"); if (u < 0) u = 0;
        for (int r = 0; r < fc; r++) set.Add(data[r * keys.Length + u]);
        return set;
    }
}
