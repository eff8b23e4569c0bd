/*
 * Predicts story drift ratios without rerunning the analysis, using unit virtual-load patterns and
 * the virtual-work integral of bending moments. For each story and direction, Start adds a load
 * pattern that pushes the story's joints by a total of +1 and the story below by -1. After an
 * analysis, Refresh reads the two drift cases' joint displacements and frame moments. It splits
 * each story's drift into per-frame terms ∫M·m/EI. Changed records section swaps, Predict scales
 * the analyzed ratio by how much those swaps stiffen the contributing frames, and SkipAnalysis
 * uses the prediction to pass over analysis while the ratio stays above a threshold. Remove
 * deletes the added patterns and cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نردبانِ سبقت: پیش\u200Cبینیِ بی\u200Cتحلیلِ r برای پله\u200Cهایی که هنوز پاسخ نگرفته\u200Cاند.
/// </summary>
public sealed class VirtualWork
{
    /// <summary>
    /// Start appends the 1-based position of the story in the list and the direction, e.g. VWU_3_X
    /// for the third listed story.
    /// </summary>
    public const string Prefix = "VWU_";
    /// <summary>زیر این r تحلیل می\u200Cشود؛ بالای آن بی\u200Cتحلیل رد می\u200Cشود.</summary>
    public const double AnalyzeBelow = 1.08;
    /// <summary>
    /// Once Blind reaches this value, SkipAnalysis refuses to skip, so at most eight steps in a row
    /// go without analysis before Refresh resets Blind.
    /// </summary>
    public const int MaxBlind = 8;

    private readonly ControlContext _ctx;
    private readonly cSapModel _sap;
    private readonly DriftState _state;
    /// <summary>
    /// _stories sets the story order used both when creating patterns and in Refresh; _eqX and _eqY
    /// name the existing drift cases whose results are the real response.
    /// </summary>
    private readonly List<string> _stories; private readonly string _eqX;
    private readonly string _eqY;
    /// <summary>
    /// Patterns this instance created; Refresh selects them for output and Remove deletes them.
    /// </summary>
    private readonly List<string> _patterns = new List<string>();
    /// <summary>
    /// Per story|dir key, each frame's signed share of the drift: [0] from M3 over the I33
    /// stiffness, [1] from M2 over the I22 stiffness.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double[]>> _c
        = new Dictionary<string, Dictionary<string, double[]>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per story|dir, the absolute difference between the average displacement of the story's
    /// joints and that of the story below, under the real drift case.
    /// </summary>
    private readonly Dictionary<string, double> _delta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drift ratios from the last Refresh, looked up with the same story|dir key; Predict scales
    /// these.
    /// </summary>
    private Dictionary<string, double> _r = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>مقطعِ هر تیر/ستون در تحلیلِ جاری (برای محاسبهٔ اثرِ تغییرِ مقطع).</summary>
    private readonly Dictionary<string, string> _analyzedSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sections assigned since the last Refresh, recorded by Changed and cleared by Refresh.
    /// </summary>
    private readonly Dictionary<string, string> _nowSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache of [E·I22, E·I33] per section name; a null entry marks a section whose properties
    /// could not be read, so it is not queried again.
    /// </summary>
    private readonly Dictionary<string, double[]> _sectI = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps story|dir to its unit pattern; stories with no joints, or whose pattern could not be
    /// added, have no entry.
    /// </summary>
    private readonly Dictionary<string, string> _unitOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Private, so instances come only from Start, after it has checked that both drift cases
    /// exist.
    /// </summary>
    private VirtualWork(ControlContext ctx, cSapModel sap, DriftState state, List<string> stories, string eqX, string eqY)
    {
        _ctx = ctx; _sap = sap; _state = state; _stories = stories; _eqX = eqX; _eqY = eqY;
    }

    /// <summary>
    /// True only after a Refresh that produced at least one drift value; while false, Predict gives
    /// NaN and SkipAnalysis gives false.
    /// </summary>
    public bool Ready { get; private set; }
    /// <summary>ردهای پی\u200Cدرپیِ بی\u200Cتحلیل؛ بیش از آن پیش\u200Cبینی کنار گذاشته می\u200Cشود.</summary>
    public int Blind { get; set; }
    /// <summary>
    /// Skips made by this instance; Remove reports the count.
    /// </summary>
    public int Skipped { get; private set; }
    /// <summary>شمارِ کلِ تحلیلِ صرفه\u200Cجویی\u200Cشده در این اجرا — آمار فقط.</summary>
    public static int SkippedTotal;

    /// <summary>
    /// Returns null without touching the model when fast mode is off, no stories are given, or
    /// either drift case is missing. Otherwise it unlocks the model and adds patterns in kN-m
    /// units, with finally restoring the caller's units. Null also comes back on an exception or
    /// when no pattern could be added.
    /// </summary>
    public static VirtualWork Start(ControlContext ctx, cSapModel sap, DriftState state, List<string> stories)
    {
        if (!ctx.GetBool("fastMode", false) || stories == null || stories.Count == 0) return null;
        eUnits units = sap.GetPresentUnits();
        try
        {
            LoadCaseNames generatedNames = state.Settings.LoadCases;
            int case_count = 0; string[] cases = null;
            sap.LoadCases.GetNameList(ref case_count, ref cases);
            // A null name list is treated as no cases, which fails the check below.
            HashSet<string> case_names = new HashSet<string>(cases ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (!case_names.Contains(generatedNames.ExDriftName) || !case_names.Contains(generatedNames.EyDriftName))
            {
                ctx.Log("   📐 کارِ مجازی: حالتِ استاتیکیِ دریفت (" + generatedNames.ExDriftName + "/" + generatedNames.EyDriftName + ") نیست — نردبانِ همیشگی.");
                return null;
            }
            VirtualWork work = new VirtualWork(ctx, sap, state, stories, generatedNames.ExDriftName, generatedNames.EyDriftName);
            sap.SetModelIsLocked(false);
            sap.SetPresentUnits(eUnits.kN_m_C);

            int index = 0;
            foreach (string story in stories)
            {
                // The index advances before the empty-joint check, so pattern numbers follow the
                // story's position in the list even when earlier stories are skipped.
                index++;
                string[] abc = Joints(sap, story);
                string below = StoryList.Below(story);
                // The opposing load is left off when there is no story below or it is the base, so
                // that pattern measures the story's displacement alone.
                string[] def = below != null && !StoryList.BelowBase(below) &&
                               !string.Equals(below, "Base", StringComparison.OrdinalIgnoreCase)
                    ? Joints(sap, below) : new string[0];
                if (abc.Length == 0) continue;
                foreach (string dir in new string[] { "X", "Y" })
                {
                    string pattern = Prefix + index + "_" + dir;
                    // A nonzero return means the pattern was not added; that direction gets no
                    // unit pattern and is never predicted.
                    if (sap.LoadPatterns.Add(pattern, eLoadPatternType.Other, 0, true) != 0) continue;
                    work._patterns.Add(pattern);

                    // Each half totals one unit: with 4 joints above and 5 below, each upper joint
                    // gets +0.25 and each lower joint -0.2, a unit couple whose virtual work
                    // equals the interstory drift.
                    Push(sap, pattern, abc, dir, 1.0 / abc.Length);
                    if (def.Length > 0) Push(sap, pattern, def, dir, -1.0 / def.Length);
                    work._unitOf[story + "|" + dir] = pattern;
                }
            }
            ctx.Log("   📐 کارِ مجازی (شروع سریع): " + work._patterns.Count + " حالتِ بارِ واحد برای " + stories.Count +
                    " طبقه — پله‌های نردبان بی‌تحلیل پیش‌بینی می‌شوند؛ حکم با تحلیلِ ایتبس.");
            return work._patterns.Count == 0 ? null : work;
        }
        catch (Exception ex)
        {
            ctx.Log("   📐 کارِ مجازی ساخته نشد: " + ex.Message + " — نردبانِ همیشگی.");
            return null;
        }
        finally { try { sap.SetPresentUnits(units); } catch { } }
    }

    /// <summary>
    /// Joint names on a story, or an empty array when the query returns none.
    /// </summary>
    private static string[] Joints(cSapModel sap, string story)
    {
        int n = 0; string[] names = null;
        sap.PointObj.GetNameListOnStory(story, ref n, ref names);
        return names != null ? names : new string[0];
    }

    /// <summary>
    /// Sets a global force f on each joint, in component F1 for X and F2 for Y, with all other
    /// components zero.
    /// </summary>
    private static void Push(cSapModel sap, string pat, string[] joints, string dir, double f)
    {
        foreach (string joint in joints)
        {
            double[] val = new double[6];
            val[dir == "X" ? 0 : 1] = f;
            sap.PointObj.SetLoadForce(joint, pat, ref val, true, "Global", eItemType.Objects);
        }
    }

    /// <summary>هر بار که تحلیل پیش می\u200Cرود فراخوانده می\u200Cشود: r های واقعی و مؤلفهٔ کژیِ تحلیل (D_u) خوانده می\u200Cشوند.</summary>
    public void Refresh()
    {
        // Resetting Blind restarts the skip allowance after each real analysis; Ready stays false
        // until the reads below succeed.
        Ready = false; Blind = 0;
        eUnits units = _sap.GetPresentUnits();
        try
        {
            // Ratios are read before the unit change, in the caller's units.
            _r = DriftPredict.Ratios(_ctx, _sap, _state);
            _sap.SetPresentUnits(eUnits.kN_m_C);
            cAnalysisResultsSetup setup = _sap.Results.Setup;
            // Only the two drift cases and the unit patterns are selected, so the force and
            // displacement queries return rows for these alone; finally selects all cases again.
            setup.DeselectAllCasesAndCombosForOutput();
            setup.SetCaseSelectedForOutput(_eqX, true); setup.SetCaseSelectedForOutput(_eqY, true);
            foreach (string pattern in _patterns) setup.SetCaseSelectedForOutput(pattern, true);
            int fc = 0; string[] frames = null, elements = null, loadCases = null, stepTypes = null;
            double[] objSta = null, elmSta = null, stepNums = null, p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
            // A failed read or zero rows leaves Ready false, so every prediction is NaN until the
            // next Refresh.
            if (_sap.Results.FrameForce("ALL", eItemTypeElm.GroupElm, ref fc, ref frames, ref objSta, ref elements,
                ref elmSta, ref loadCases, ref stepTypes, ref stepNums, ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0 || fc == 0)
            { _ctx.Log("   📐 کارِ مجازی: نیروی اعضا خوانده نشد — این بار با تحلیل."); return; }
            // Rows are grouped by frame, then by case, each as [station, M2, M3]; a frame has one
            // row per output station in each case.
            var forceRows = new Dictionary<string, Dictionary<string, List<double[]>>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fc; i++)
            {
                if (string.IsNullOrEmpty(frames[i]) || string.IsNullOrEmpty(loadCases[i])) continue;
                Dictionary<string, List<double[]>> cases;
                if (!forceRows.TryGetValue(frames[i], out cases)) forceRows[frames[i]] = cases = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
                List<double[]> rows;
                if (!cases.TryGetValue(loadCases[i], out rows)) cases[loadCases[i]] = rows = new List<double[]>();
                rows.Add(new double[] { objSta[i], m2[i], m3[i] });
            }
            int rc = 0; string[] jt = null, js = null, rco = null, step = null;
            double[] stepNum = null, u1 = null, u2 = null, u3 = null, r1 = null, r2 = null, r3 = null;
            _sap.Results.JointDispl("ALL", eItemTypeElm.GroupElm, ref rc, ref jt, ref js, ref rco, ref step,
                ref stepNum, ref u1, ref u2, ref u3, ref r1, ref r2, ref r3);
            // Each drift case contributes only its own direction, U1 for X and U2 for Y; a joint
            // with several rows keeps the last one.
            var bx = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var by = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rc; i++)
            {
                if (string.IsNullOrEmpty(jt[i]) || rco == null || string.IsNullOrEmpty(rco[i])) continue;
                if (StringComparer.OrdinalIgnoreCase.Equals(rco[i], _eqX)) bx[jt[i]] = u1[i];
                else if (StringComparer.OrdinalIgnoreCase.Equals(rco[i], _eqY)) by[jt[i]] = u2[i];
            }
            // Clearing _nowSection means only changes recorded after this Refresh affect
            // predictions.
            _c.Clear(); _delta.Clear(); _analyzedSection.Clear(); _nowSection.Clear();
            var frameEi = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string story in _stories)
            {
                foreach (string dir in new string[] { "X", "Y" })
                {
                    string pat;
                    if (!_unitOf.TryGetValue(story + "|" + dir, out pat)) continue;
                    string ea = dir == "X" ? _eqX : _eqY;
                    var u = dir == "X" ? bx : by;
                    string[] abc = Joints(_sap, story);
                    string below = StoryList.Below(story);
                    string[] def = below != null ? Joints(_sap, below) : new string[0];
                    // If the joints below have no displacement rows, Avg gives 0, so du is
                    // compared with zero.
                    double du = Avg(u, abc); double udel = def.Length > 0 ? Avg(u, def) : 0.0;
                    _delta[story + "|" + dir] = Math.Abs(du - udel);

                    var perFrame = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in forceRows)
                    {
                        List<double[]> realTable, unitTable;
                        // Only frames with output under both the real case and this unit pattern
                        // contribute.
                        if (!line.Value.TryGetValue(ea, out realTable) || !line.Value.TryGetValue(pat, out unitTable)) continue;
                        double[] ei;
                        // EI is read once per frame in each Refresh and shared by all stories and
                        // directions; a null result is cached as well and skips the frame.
                        if (!frameEi.TryGetValue(line.Key, out ei)) frameEi[line.Key] = ei = EI(line.Key);
                        if (ei == null) continue;
                        // Each term is ∫M·m dx divided by bending stiffness, pairing M3 with E·I33
                        // and M2 with E·I22; summed over frames, these terms make up the drift.
                        double eiTerm = Integral(realTable, unitTable, 2) / ei[1];
                        double impTerm = Integral(realTable, unitTable, 1) / ei[0];
                        // When the drift is negative, both terms flip sign, so they add toward the
                        // positive _delta.
                        if (du - udel < 0) { eiTerm = -eiTerm; impTerm = -impTerm; }
                        // Frames whose terms are both zero are dropped, so Predict ignores their
                        // section changes.
                        if (Math.Abs(eiTerm) + Math.Abs(impTerm) > 0) perFrame[line.Key] = new double[] { eiTerm, impTerm };
                    }
                    _c[story + "|" + dir] = perFrame;
                }
            }
            // Records the analyzed section of every frame that had rows under a drift case and a
            // unit pattern, including frames whose EI could not be read; Predict compares changes
            // against it.
            foreach (string name in frameEi.Keys)
            {
                string section = "", auto = "";
                if (_sap.FrameObj.GetSection(name, ref section, ref auto) == 0) _analyzedSection[name] = section;
            }
            Ready = _delta.Count > 0;
        }
        catch (Exception ex)
        {
            _ctx.Log("   📐 کارِ مجازی: " + ex.GetType().Name + ": " + ex.Message.Replace("\r", " ").Replace("\n", " ") + " — این بار با تحلیل.");
            Ready = false;
        }
        finally
        {
            // Output selection and units are reset on every path, including the early return after
            // a failed force read.
            try { LoadCaseSelection.SelectAllForOutput(_ctx, _sap); } catch { }
            try { _sap.SetPresentUnits(units); } catch { }
        }
    }

    /// <summary>
    /// Mean over the joints that have a value; returns 0 when none of them do.
    /// </summary>
    private static double Avg(Dictionary<string, double> u, string[] joints)
    {
        double s = 0; int n = 0;
        foreach (string joint in joints)
        {
            double value;
            if (u.TryGetValue(joint, out value)) { s += value; n++; }
        }
        return n == 0 ? 0 : s / n;
    }
    /// <summary>انتگرالِ ضربِ پاسخِ واقعی در پاسخِ بارِ واحد در طولِ عضو.</summary>
    private static double Integral(List<double[]> real, List<double[]> unit, int col)
    {
        // Rows are paired by index after sorting, and the spacing dz comes from the real table
        // only; extra rows in the longer table are ignored.
        var a = real.OrderBy(x => x[0]).ToList();
        var b = unit.OrderBy(x => x[0]).ToList();
        int n = Math.Min(a.Count, b.Count);
        double I = 0;
        for (int i = 1; i < n; i++)
        {
            double dz = a[i][0] - a[i - 1][0];
            // Repeated stations (dz 0) are skipped. Example: stations 0 and 2, real M 10 and 20,
            // unit m 1 and 3 give 0.5·2·(20·3 + 10·1) = 70.
            if (dz <= 0) continue;
            I += 0.5 * dz * (a[i][col] * b[i][col] + a[i - 1][col] * b[i - 1][col]);
        }
        return I;
    }

    /// <summary>سختیِ خمشیِ مؤثرِ عضو در دو محور؛ null اگر مقطع یا مدول خوانده نشود.</summary>
    private double[] EI(string frame)
    {
        try
        {
            string section = "", auto = "";
            if (_sap.FrameObj.GetSection(frame, ref section, ref auto) != 0) return null;
            double[] geom = SectI(section);
            if (geom == null) return null;
            double[] mods = new double[8];
            // Frame modifiers that cannot be read default to all ones.
            if (_sap.FrameObj.GetModifiers(frame, ref mods) != 0 || mods == null || mods.Length < 6)
                mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
            // Frame modifiers 4 and 5 scale the E·I22 and E·I33 values from SectI, so [0] pairs
            // with M2 and [1] with M3.
            double ei = geom[0] * mods[4], ai = geom[1] * mods[5];
            // A nonpositive stiffness returns null, so the frame is skipped rather than divided by
            // zero.
            return ei > 0 && ai > 0 ? new double[] { ei, ai } : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns [E·I22, E·I33] for a section, scaled by the section's own modifiers and cached by
    /// name. It returns null when properties cannot be read or E is not positive. Values are in the
    /// current units, which is why callers switch to kN-m first.
    /// </summary>
    private double[] SectI(string sec)
    {
        double[] cached;
        if (_sectI.TryGetValue(sec, out cached)) return cached;
        double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
        if (_sap.PropFrame.GetSectProps(sec, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33,
            ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) != 0) return _sectI[sec] = null;
        string material = ""; double E = 0, U = 0, A = 0, G = 0;
        _sap.PropFrame.GetMaterial(sec, ref material);
        _sap.PropMaterial.GetMPIsotropic(material, ref E, ref U, ref A, ref G);
        double[] mods = new double[8];
        if (_sap.PropFrame.GetModifiers(sec, ref mods) != 0 || mods == null || mods.Length < 6)
            mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
        return _sectI[sec] = E > 0
            ? new double[] { E * i22 * mods[4], E * i33 * mods[5] }
            : null;
    }
    /// <summary>
    /// Records a new section for a frame without touching the model; a later call for the same
    /// frame overwrites it, and Refresh discards all of them.
    /// </summary>
    public void Changed(string frame, string newSection)
    {
        _nowSection[frame] = newSection;
    }

    /// <summary>r پیش\u200Cبینی‌شده برای طبقه با طراحی کنونی؛ NaN یعنی پیش\u200Cبینی در دست نیست.</summary>
    public double Predict(string story, string dir)
    {
        string key = story + "|" + dir;
        double ratio, delta;
        Dictionary<string, double[]> u;
        // Returns NaN when there is no Ready result for the key or the analyzed drift is
        // effectively zero, since the ratio below divides by it.
        if (!Ready || !_r.TryGetValue(key, out ratio) || !_delta.TryGetValue(key, out delta) ||
            delta <= 1e-12 || !_c.TryGetValue(key, out u)) return double.NaN;
        eUnits units = _sap.GetPresentUnits();
        try
        {
            _sap.SetPresentUnits(eUnits.kN_m_C);
            double shift = 0;
            foreach (var changed in _nowSection)
            {
                double[] formula;
                string oldSection;
                if (!u.TryGetValue(changed.Key, out formula) || !_analyzedSection.TryGetValue(changed.Key, out oldSection) ||
                    oldSection == changed.Value) continue;
                double[] old = SectI(oldSection), now = SectI(changed.Value);
                // A stiffer section shrinks a term by 1 − old/now; if I33 doubles, half of
                // formula[0] is removed. formula[0] (M3) uses index 1 (I33), and formula[1] (M2)
                // uses index 0 (I22).
                if (old != null && now != null) shift += formula[0] * (1 - old[1] / now[1]) + formula[1] * (1 - old[0] / now[0]);
            }
            // Example: ratio 1.20, delta 0.010 and shift 0.002 give 1.20·0.8 = 0.96. The 0.05
            // floor keeps the prediction positive when shift reaches delta; a softer section gives
            // a negative shift and raises r.
            return ratio * Math.Max(0.05, (delta - shift) / delta);
        }
        finally { try { _sap.SetPresentUnits(units); } catch { } }
    }

    /// <summary>اگر همهٔ محورهای ناحیه از آستانه گذشته\u200Cاند True: بدون تحلیل رد شو.</summary>
    public bool SkipAnalysis(string story, IEnumerable<string> dirs)
    {
        // Any missing prediction, an empty dirs (worst stays 0), or a worst ratio at or below
        // AnalyzeBelow leads to analysis; a skip happens only when every direction is predicted
        // above it.
        if (!Ready || Blind >= MaxBlind) return false;
        double worst = 0;
        foreach (string dir in dirs)
        {
            double p = Predict(story, dir);
            if (double.IsNaN(p)) return false;   // بی\u200Cپیش\u200Cبینی: تحلیل لازم است
            worst = Math.Max(worst, p);
        }
        if (worst <= AnalyzeBelow) { _ctx.Log("      📐 پیش\u200Cبینی r ≈ " + worst.ToString("0.00") + " — تحلیلِ ایتبس برای حکم."); return false; }
        // Blind counts consecutive skips until Refresh resets it after the next analysis.
        Blind++; Skipped++; SkippedTotal++;
        _ctx.Log("      📐 پیش\u200Cبینی r ≈ " + worst.ToString("0.00") + " — هنوز رد؛ پلهٔ بعد بی\u200Cتحلیل.");
        return true;
    }

    /// <summary>
    /// Unlocks the model and deletes each added load case, then its pattern; a failure on one item
    /// is ignored so the rest are still deleted.
    /// </summary>
    public void Remove()
    {
        try
        {
            _sap.SetModelIsLocked(false);
            foreach (string pat in _patterns)
            {
                try { _sap.LoadCases.Delete(pat); } catch { }
                try { _sap.LoadPatterns.Delete(pat); } catch { }
            }
            _ctx.Log("   📐 کارِ مجازی: " + Skipped + " پله بی‌تحلیل رد شد؛ حالت‌های بارِ واحد پاک شد.");
        }
        catch (Exception ex) { _ctx.Log("   📐 پاک کردنِ حالت‌های بارِ واحد: " + ex.Message); }
    }
}
