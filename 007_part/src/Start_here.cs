/*
 * Runs a beam deflection check on an ETABS model and turns the outcome into a result for the host.
 * Run reads the form settings and selects every load case and combo for output. It then unlocks
 * the model in N-m units, exports tables, reads the beams' rebar fy once, and hands the scan to
 * BeamScan.Run, which fills a shared DeflectionCheckResponse while a text report is open. Finish
 * converts that response into a ControlResult with a table and counters. DepthRules supplies
 * minimum-depth requirements for a beam: the smallest positive beam height in the project and, for
 * beams in the special seismic direction, the depth needed to anchor the bars of a column that
 * ends at the beam's joint. LoadCaseSelection selects all patterns, cases and combos for output
 * and display, then checks the selection by reading it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// کنترل خیز تیرها — مبحث ۹ مقررات ملی ساختمان ایران.
///
/// لیبل تیرها از کادرهای فرم خوانده می‌شود، همهٔ بارها برای خروجی انتخاب می‌شوند، fy میلگرد
/// تیرها یک‌بار خوانده می‌شود و نتیجهٔ کنترل در گزارش و جدول نتیجه می‌آید. اگر اجازهٔ اصلاح
/// داده شده باشد مقاطع تیرهای مردود عوض و مدل ذخیره می‌شود.
/// </summary>
public class DeflectionControl : IControl
{
    /// <summary>
    /// The early returns (failed export, no beam checked) and the normal path all go through
    /// Finish, so the host gets a table and counters even on failure. Exceptions inside the try
    /// become a failed result carrying the exception message.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Settings are read before the try block, so an exception from FromForm or
        // SeismicSystem.Read is not caught here.
        var settings = DeflectionSettings.FromForm(ctx);
        // Success starts false and is set true only after at least one beam has actually been
        // checked.
        var response = new DeflectionCheckResponse { Success = false };

        try
        {
            ctx.Log("شروع کنترل خیز تیرها");
            ctx.Log(settings.Seismic.Describe());
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;

            // همهٔ حالت‌ها و ترکیب‌ها برای خروجی و جدول‌ها انتخاب می‌شوند
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            // The model is unlocked before anything edits it: beam-line unification, section
            // changes in the scan, and the final save all need an unlocked model.
            sap.SetModelIsLocked(false);
            ctx.Log("قفل مدل باز شد");

            // Everything below runs in N, m, C. The DepthRules helpers switch to N-mm temporarily
            // and restore whatever units were current.
            sap.SetPresentUnits(eUnits.N_m_C);

            // یکسان‌سازی خط تیرها پیش از تحلیل
            if (settings.ApplyChanges)
                BeamLines.Unify(ctx, sap, null, null);

            string lockWarn, tableReason;
            // A non-null note means the export cannot support the check, and the run stops there.
            // lockWarn and tableReason are passed on to BeamScan.Run.
            string exportNote = ModelTables.Export(ctx, sap, ctx.OutputFolder, out lockWarn, out tableReason);
            if (exportNote != null)
            {
                response.Message = exportNote;
                ctx.Log(exportNote);
                return Finish(response, settings);
            }

            // fy میلگرد تیرها یک‌بار در طول کنترل
            settings.RebarFy = RebarFy.MaxBeamFy(ctx, sap);
            // The log labels this factor (0.4 + fy/700). With fy = 420 that gives 0.4 + 0.6 = 1.0,
            // which matches the fallback message printed when RebarFy is not positive.
            settings.FyFactor = RebarFy.Factor(settings.RebarFy);
            ctx.Log(settings.RebarFy > 0
                ? "fy میلگرد تیرها = " + settings.RebarFy.ToString("F0") + " MPa ← ضریب (0.4 + fy/700) = " + settings.FyFactor.ToString("F3")
                : "⚠ fy میلگرد تیرها خوانده نشد — ضریب ۱ (fy = 420) به کار رفت");

            List<string> changedUniqueNames;
            // The report is disposed when the using block ends, even if the scan throws.
            // BeamScan.Run fills the counters and Changes on the shared response and returns the
            // unique names of changed beams, which SaveChanges writes out next.
            using (var log = TextReport.Open(ctx.OutputFolder))
            {
                TextReport.WriteHeader(log);
                TextReport.WriteSettings(log, settings);
                changedUniqueNames = BeamScan.Run(ctx, sap, settings, lockWarn, tableReason, log, response);
                TextReport.WriteSummary(log, response);
            }

            // گزارش تغییرات
            TextReport.SaveChanges(ctx.OutputFolder, changedUniqueNames, response);

            // خط تیرهایی که مقطعشان عوض شده دوباره یکسان می‌شود
            if (settings.ApplyChanges && response.ChangedBeams > 0)
                BeamLines.Unify(ctx, sap,
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(response.Changes,
                        c => !string.IsNullOrEmpty(c.NewSection)), c => c.UniqueName), null);

            // Zero checked beams is a failure even without an exception. The message separates
            // all-empty form boxes from labels that matched nothing; in the second case
            // SampleLabels shows labels that do exist in the model.
            if (response.CheckedBeams == 0)
            {
                response.Success = false;
                response.Message = settings.NothingSelected
                    ? "هیچ تیری انتخاب نشده بود. لیبل تیرها را در کادرهای فرم وارد کنید — کنترل روی " +
                      response.ProcessedBeams + " تیر مدل اجرا شد ولی هیچ‌کدام کنترل نشدند."
                    : "هیچ‌کدام از لیبل‌های واردشده با تیرهای مدل نخواند. " + response.ProcessedBeams +
                      " تیر خوانده شد و هیچ‌کدام کنترل نشد. نمونهٔ لیبل‌های موجود در مدل: " +
                      response.SampleLabels;
                ctx.Log("⚠\uFE0F " + response.Message);
                return Finish(response, settings);
            }

            response.Success = true;
            response.Message = settings.ApplyChanges
                ? "کنترل انجام شد. کنترل‌شده: " + response.CheckedBeams + " · مردود: " +
                  response.FailedBeams + " · اصلاح‌شده: " + response.ChangedBeams
                : "کنترل انجام شد. کنترل‌شده: " + response.CheckedBeams + " · مردود: " +
                  response.FailedBeams + " · مدل دست‌نخورده ماند (اجازهٔ اصلاح داده نشده)";
            ctx.Log(response.Message);

            // The model is saved only when sections were changed, to a new Model_Deflection.EDB in
            // the output folder. Success is logged only when Save returns 0; a nonzero return
            // produces no message.
            if (settings.ApplyChanges && response.ChangedBeams > 0)
            {
                sap.View.RefreshView(0, false);
                string savePath = System.IO.Path.Combine(ctx.OutputFolder, "Model_Deflection.EDB");
                if (sap.File.Save(savePath) == 0)
                    ctx.Log("💾 مدل ذخیره شد: " + savePath);
            }
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.Message = "خطا: " + ex.Message;
            ctx.Log("خطا در کنترل خیز: " + ex.Message);
        }

        return Finish(response, settings);
    }

    /// <summary>
    /// Builds the host result from the response. The table lists every entry in Changes, with a
    /// title and last column that depend on whether changes were allowed.
    /// </summary>
    private static ControlResult Finish(DeflectionCheckResponse response, DeflectionSettings settings)
    {
        var result = response.Success
            ? ControlResult.Ok(response.Message)
            : ControlResult.Failed(response.Message);

        var table = new ResultTable(
            settings.ApplyChanges ? "تیرهای ارتقاءیافته" : "تیرهای مردود",
            new[] { "ردیف", "تیر", "نوع تکیه‌گاه", "طول (m)",
                    "حداقل ارتفاع لازم (cm)", "قید حاکم", "مقطع فعلی", settings.ApplyChanges ? "مقطع جدید" : "مقطع پیشنهادی" });

        // Rows are numbered from 1, one per BeamChangeInfo. Null texts show as "—", except a null
        // label, which shows as an empty cell.
        int row = 1;
        foreach (var c in response.Changes)
        {
            table.AddRow(new object[]
            {
                row.ToString(), c.Label ?? "", c.SupportType ?? "—", c.BeamLength.ToString("F2"),
                c.AllowableDeflection.ToString("F0"), c.Governing ?? "—",
                c.OldSection ?? "—", string.IsNullOrEmpty(c.NewSection) ? "—" : c.NewSection
            });
            row++;
        }
        result.AddTable(table);

        result.Set("ProcessedBeams", response.ProcessedBeams);
        result.Set("CheckedBeams", response.CheckedBeams);
        result.Set("FailedBeams", response.FailedBeams);
        result.Set("ChangedBeams", response.ChangedBeams);
        result.Set("ApplyChanges", settings.ApplyChanges);
        result.Set("AnalysesRun", 0);

        // تیرهای مردودی که اصلاح نشده‌اند کنترل را مردود می‌کنند
        if (response.Success && response.FailedBeams > response.ChangedBeams)
        {
            result.Passed = false;
            result.Set("Status", "fail");
        }

        DeflectionReport.Build(result, response, settings);
        return result;
    }
}

#region Settings & Response

/// <summary>
/// Shared state between Run, BeamScan.Run, the text report and Finish. The scan fills the counters
/// and Changes; Run and Finish read them.
/// </summary>
public class DeflectionCheckResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int ProcessedBeams { get; set; }
    public int CheckedBeams { get; set; }
    public int ChangedBeams { get; set; }
    public int FailedBeams { get; set; }
    public string SampleLabels { get; set; }
    public List<BeamChangeInfo> Changes { get; set; }

    /// <summary>
    /// Changes is created here so Run and Finish can enumerate it on every path, including early
    /// exits.
    /// </summary>
    public DeflectionCheckResponse()
    {
        Changes = new List<BeamChangeInfo>();
    }
}

/// <summary>
/// The four text properties hold the beam labels the user typed for each support type. RebarFy and
/// FyFactor stay 0 until Run fills them after the table export.
/// </summary>
public class DeflectionSettings
{
    public string SimpleSupports { get; set; }
    public string ContinuousOneSide { get; set; }
    public string ContinuousBothSides { get; set; }
    public string Cantilevers { get; set; }
    public bool ApplyChanges { get; set; }

    /// <summary>fy میلگردِ تیرهای مدل و ضریبِ (0.4 + fy/700)</summary>
    public double RebarFy { get; set; }
    public double FyFactor { get; set; }

    /// <summary>سیستم قاب لرزه‌ای که از فرم خوانده می‌شود</summary>
    public SeismicSystem Seismic { get; set; }

    /// <summary>
    /// True only when all four label boxes are null, empty or whitespace. Run uses it to choose
    /// between the two "nothing checked" messages.
    /// </summary>
    public bool NothingSelected
    {
        get
        {
            return string.IsNullOrWhiteSpace(SimpleSupports)
                && string.IsNullOrWhiteSpace(ContinuousOneSide)
                && string.IsNullOrWhiteSpace(ContinuousBothSides)
                && string.IsNullOrWhiteSpace(Cantilevers);
        }
    }

    /// <summary>
    /// Missing form values default to empty label lists and to no model changes.
    /// </summary>
    public static DeflectionSettings FromForm(ControlContext ctx)
    {
        return new DeflectionSettings
        {
            SimpleSupports = ctx.GetText("SimpleSupports", ""),
            ContinuousOneSide = ctx.GetText("ContinuousOneSide", ""),
            ContinuousBothSides = ctx.GetText("ContinuousBothSides", ""),
            Cantilevers = ctx.GetText("Cantilevers", ""),
            ApplyChanges = ctx.GetBool("ApplyChanges", false),
            Seismic = SeismicSystem.Read(ctx)
        };
    }
}

/// <summary>
/// Works out minimum beam depths in cm, each returned as a Need with a rule label (one of the
/// constants below) and a reason text. Column rebar data and beam top cover are read from the model
/// once per section name and cached.
/// </summary>
public class DepthRules
{
    public const string TableRule = "جدولِ خیز ۹-۱۱-۱";
    public const string JointRule = "نسبتِ ابعادِ اتصال (ACI 18.8.2.4)";
    public const string AnchorRule = "مهارِ میلگردِ ستون در اتصال (ACI 18.8.2.2 / 18.8.5.1)";
    public const string SmallestRule = "کوچک‌ترین مقطعِ تیرِ پروژه";
    public const string CurrentRule = "ارتفاعِ فعلی";

    readonly AutoSupports _auto;
    readonly SeismicSystem _sys;
    /// <summary>
    /// Frame name mapped to height; the values are compared directly with depths in cm.
    /// </summary>
    readonly Dictionary<string, int> _heights;
    readonly cSapModel _sap;
    /// <summary>
    /// Cache keyed by section name. A null entry records that the section's data could not be read,
    /// so the model is not queried again.
    /// </summary>
    readonly Dictionary<string, double[]> _colRebar = new Dictionary<string, double[]>();
    readonly Dictionary<string, double> _topCover = new Dictionary<string, double>();
    public readonly int Smallest;

    public DepthRules(cSapModel sap, AutoSupports auto, SeismicSystem sys, Dictionary<string, int> heights)
    {
        _sap = sap; _auto = auto; _sys = sys; _heights = heights;
        // Minimum over positive heights only. For {B1: 50, B2: 0, B3: 40} Smallest is 40; if every
        // height is 0, DefaultIfEmpty makes it 0 and no smallest-section rule is added.
        Smallest = heights.Count > 0
            ? System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(
                System.Linq.Enumerable.Where(heights.Values, h => h > 0), 0))
            : 0;
    }

    /// <summary>سانتی‌متر را به مضربِ بالاترِ ۵ گرد می‌کند</summary>
    public static double Round5(double cm)
    {
        // Subtracting 1e-9 lets values a hair above a whole number round down to it. Example:
        // 35.63 becomes 36; 36 % 5 = 1, so (floor(7.2) + 1) × 5 = 40. 35.0 stays 35.
        double up = Math.Ceiling(cm - 1e-9);
        return up % 5 == 0 ? up : (Math.Floor(up / 5) + 1) * 5;
    }

    /// <summary>تیری که امتدادش در قابِ ویژهٔ سیستمِ لرزه‌ای است</summary>
    public bool Special(AutoSupports.Member b)
    {
        // The beam's plan direction (B minus A, x and y) decides whether it lies in a special
        // frame. With no seismic system, no beam is special.
        return _sys != null && _sys.Beam(b.B[0] - b.A[0], b.B[1] - b.A[1]) == FrameClass.Special;
    }

    /// <summary>الزام‌های کمینهٔ ارتفاع: کوچک‌ترین مقطعِ پروژه و مهارِ میلگردِ ستونی که در گرهٔ
    /// دو سرِ تیر تمام می‌شود (بزرگ‌ترین الزام از دو سر)</summary>
    public List<Need> For(AutoSupports.Result r)
    {
        // The smallest-section need is added for every beam when Smallest > 0. The anchorage need
        // applies only to special beams.
        var needs = new List<Need>();
        if (Smallest > 0)
            needs.Add(new Need
            {
                Cm = Smallest, Rule = SmallestRule,
                Why = "کم‌ارتفاع‌ترین مقطعی که به تیری از مدل داده شده"
            });
        if (r == null || !Special(r.Beam)) return needs;
        var beam = r.Beam;
        Need best = null;
        foreach (var end in new[] { r.EndA, r.EndB })
        {
            // An end with a column continuing above is skipped, because the column bars do not
            // terminate in this joint.
            if (end.ColumnsAbove.Count > 0) continue;
            foreach (var m in end.ColumnsBelow)
            {
                // A column counts if its top is the end point or its top elevation is within 0.02
                // of the end's.
                if (!m.TopIs(end.Point) && Math.Abs(m.Top[2] - end.P[2]) > 0.02) continue;
                var rb = ColumnRebar(m.Section);
                if (rb == null) continue;
                double db = rb[0], fy = rb[1], fc = rb[2], psi = rb[3];
                // ℓdh in mm is the largest of 8·db, 150 and fy·db/(5.4·ψ·√f'c). Example: db 20, fy
                // 400, f'c 25, ψ 1 gives 8000/27 ≈ 296 against 160 and 150, so ≈ 296. Adding the
                // default 60 mm cover gives 35.6 cm, which Round5 turns into 40 cm.
                double ldh = Math.Max(Math.Max(8 * db, 150), fy * db / (5.4 * psi * Math.Sqrt(fc)));
                double cover = TopCover(beam.Section);
                double cm = Round5((ldh + cover) / 10.0);
                int mine = H(beam.Name);
                // اگر تیرِ دیگری در همین گره ارتفاعِ کافی دارد یا بلندتر است، الزام به آن تیر می‌رسد
                var others = end.Beams.Where(g => !r.Chain.Contains(g)).ToList();
                // Another beam at the joint that is already at least this deep satisfies the
                // anchorage, so no requirement is placed on this one.
                if (others.Any(g => H(g.Name) >= cm)) continue;
                // A taller beam, or an equally tall one with an ordinally smaller name, takes the
                // requirement instead. Among equal heights, only the beam with the smallest name
                // keeps it.
                var taller = others.FirstOrDefault(g => H(g.Name) > mine || (H(g.Name) == mine && string.CompareOrdinal(g.Name, beam.Name) < 0));
                if (taller != null) continue;
                // Only the largest requirement across both ends and all qualifying columns is
                // kept.
                if (best != null && cm <= best.Cm) continue;
                best = new Need
                {
                    Cm = cm, Rule = AnchorRule,
                    Why = "ستونِ " + m.Tag + " در گرهٔ " + end.Point + " تمام می‌شود: میلگردِ Ø" +
                          db.ToString("0") + "، fy " + fy.ToString("0") + "، f'c " + fc.ToString("0.#") +
                          " ← ℓdh = " + ldh.ToString("0") + " mm + پوشش " + cover.ToString("0") + " mm"
                };
            }
        }
        if (best != null) needs.Add(best);
        return needs;
    }

    /// <summary>بُعدِ ستونِ متصل در امتدادِ تیر نباید از نصفِ ارتفاعِ تیر کمتر باشد
    /// (مبحثِ ۹، ۹-۲۰-۶-۵-۲-۳ پ)</summary>
    public string JointAspect(AutoSupports.Result r, int beamCm)
    {
        // Returns a message for the first column at either end that is too thin along a special
        // beam, or null. Beams that are not special, or have a non-positive depth or zero plan
        // length, are not checked.
        if (r == null || beamCm <= 0 || !Special(r.Beam)) return null;
        var beam = r.Beam;
        double ux = beam.B[0] - beam.A[0], uz = beam.B[1] - beam.A[1];
        double len = Math.Sqrt(ux * ux + uz * uz);
        if (len <= 0) return null;
        ux /= len; uz /= len;
        foreach (var e in new[] { r.EndA, r.EndB })
        foreach (var m in e.ColumnsBelow.Concat(e.ColumnsAbove).Distinct())
        {
            // The extent is multiplied by 100 and treated as cm. Example: a 60 cm beam with a 25
            // cm extent fails, since 25 < 30. A zero extent is skipped rather than reported.
            double extent = m.ExtentAlong(ux, uz) * 100;     // cm
            if (extent > 0 && extent < beamCm / 2.0 - 1e-6)
                return "ستونِ " + m.Tag + " با بُعدِ " + extent.ToString("0") + " cm در امتدادِ تیر "
                     + "< ½ × " + beamCm + " (مبحثِ ۹، ۹-۲۰-۶-۵-۲-۳ پ) — ستون بزرگ شود یا تیر کم‌ارتفاع‌تر";
        }
        return null;
    }

    /// <summary>
    /// Frames missing from the height map count as 0 cm.
    /// </summary>
    int H(string frame) { int h; return _heights.TryGetValue(frame, out h) ? h : 0; }

    /// <summary>قطر و fy میلگردِ طولیِ ستون، f'c بتن و ضریبِ بتنِ سبک (N-mm)</summary>
    double[] ColumnRebar(string sec)
    {
        double[] cached; if (_colRebar.TryGetValue(sec, out cached)) return cached;
        double[] res = null;
        var u = _sap.GetPresentUnits();
        try
        {
            _sap.SetPresentUnits(eUnits.N_mm_C);
            string matLong = "", matConf = "", barSize = "", tieSize = "";
            int pattern = 0, confType = 0, nCorner = 0, nR3 = 0, nR2 = 0, nTie2 = 0, nTie3 = 0;
            double cov = 0, tieSpacing = 0; bool toBeDesigned = false;
            if (_sap.PropFrame.GetRebarColumn(sec, ref matLong, ref matConf, ref pattern, ref confType, ref cov,
                    ref nCorner, ref nR3, ref nR2, ref barSize, ref tieSize, ref tieSpacing,
                    ref nTie2, ref nTie3, ref toBeDesigned) == 0)
            {
                double area = 0, db = 0; _sap.PropRebar.GetRebarProps(barSize, ref area, ref db);
                double fy = 0, fu = 0, efy = 0, efu = 0, strainHard = 0, strainUlt = 0; int ssType = 0, ssHys = 0; bool caltrans = false;
                _sap.PropMaterial.GetORebar(matLong, ref fy, ref fu, ref efy, ref efu, ref ssType, ref ssHys, ref strainHard, ref strainUlt, ref caltrans, 0);
                string file = "", mat = "", notes = "", guid = ""; double t3 = 0, t2 = 0; int color = 0;
                // The concrete material name comes from the section itself. If the rectangle
                // lookup fails, the circle lookup is tried.
                if (_sap.PropFrame.GetRectangle(sec, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0)
                    _sap.PropFrame.GetCircle(sec, ref file, ref mat, ref t3, ref color, ref notes, ref guid);
                double fc = 0, fcsFactor = 0, strainFc = 0, strainU = 0, finalSlope = 0, friction = 0, dilatation = 0;
                bool lightweight = false; int cSsType = 0, cSsHys = 0;
                _sap.PropMaterial.GetOConcrete_1(mat, ref fc, ref lightweight, ref fcsFactor, ref cSsType, ref cSsHys,
                    ref strainFc, ref strainU, ref finalSlope, ref friction, ref dilatation, 0);
                // A result is stored only when bar size, fy and f'c are all positive. ψ is 0.75
                // for lightweight concrete and 1.0 otherwise.
                if (db > 0 && fy > 0 && fc > 0)
                    res = new[] { db, fy, fc, lightweight ? 0.75 : 1.0 };
            }
        }
        catch { res = null; }
        finally { try { _sap.SetPresentUnits(u); } catch { } }
        return _colRebar[sec] = res;
    }

    double TopCover(string sec)
    {
        double c; if (_topCover.TryGetValue(sec, out c)) return c;
        // Top cover in mm defaults to 60 when the beam rebar data cannot be read or gives no
        // positive top cover. Either way the value is cached per section.
        c = 60;
        var u = _sap.GetPresentUnits();
        try
        {
            _sap.SetPresentUnits(eUnits.N_mm_C);
            string matLong = "", matConf = "";
            double top = 0, bot = 0, topLeft = 0, topRight = 0, botLeft = 0, botRight = 0;
            if (_sap.PropFrame.GetRebarBeam(sec, ref matLong, ref matConf, ref top, ref bot,
                    ref topLeft, ref topRight, ref botLeft, ref botRight) == 0
                && top > 0) c = top;   // فقط پوششِ بالای تیر
        }
        catch { }
        finally { try { _sap.SetPresentUnits(u); } catch { } }
        return _topCover[sec] = c;
    }

    public class Need { public double Cm; public string Rule; public string Why; }
}
#endregion

#region Load case selection — همهٔ حالت‌ها و ترکیب‌ها برای خروجی و جدول‌ها انتخاب شوند
/// <summary>
/// Prepares ETABS output so that result calls and database tables cover every load pattern, case
/// and combo. Returns whether the read-back counts match.
/// </summary>
public static class LoadCaseSelection
{
    /// <summary>
    /// همهٔ الگوهای بار، حالت‌ها و ترکیب‌ها را برای خروجی و نمایشِ جدول‌ها انتخاب می‌کند و
    /// تعدادِ انتخاب‌شده را گزارش می‌دهد.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        // A null model returns false without logging.
        if (sap == null) return false;
        bool ok = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");

            int np = 0, nl = 0, nc = 0;
            string[] patterns = null, loadCases = null, combos = null;
            sap.LoadPatterns.GetNameList(ref np, ref patterns);
            sap.LoadCases.GetNameList(ref nl, ref loadCases);
            sap.RespCombo.GetNameList(ref nc, ref combos);
            patterns = patterns ?? new string[0];
            loadCases = loadCases ?? new string[0];
            combos = combos ?? new string[0];

            // Deselecting first means the output set ends up as exactly the listed cases and
            // combos, not a union with earlier choices.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (var lc in loadCases)
                sap.Results.Setup.SetCaseSelectedForOutput(lc, true);
            foreach (var rc in combos)
                sap.Results.Setup.SetComboSelectedForOutput(rc, true);
            // The display setters are skipped for empty arrays. The null results from GetNameList
            // were already replaced by empty arrays above.
            if (patterns.Length > 0)
                sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patterns);
            if (loadCases.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref loadCases);
            if (combos.Length > 0)
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);

            AllModes(sap);

            // The display selection is read back from ETABS to confirm that it took effect, not
            // assumed from the setter calls.
            int gp = 0, gl = 0, gc = 0; string[] tmp = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref gp, ref tmp);
            tmp = null; sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref gl, ref tmp);
            tmp = null; sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref gc, ref tmp);
            // حالت‌های داخلیِ ~ در شمارشِ حالت‌های کاربر حساب نمی‌شوند
            int userLoads = 0;
            // Case names starting with "~" are left out of the expected count, so they cannot make
            // the check fail.
            foreach (var n in loadCases)
                if (!n.StartsWith("~")) userLoads++;
            ctx.Log("   الگو " + gp + "/" + patterns.Length + " · حالت " + gl + "/" + userLoads
                + (userLoads < loadCases.Length ? " (+" + (loadCases.Length - userLoads) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + gc + "/" + combos.Length);
            // Any shortfall against patterns, user cases or combos sets the result to false. The
            // run continues, but its output may be incomplete.
            if (gp < patterns.Length || gl < userLoads || gc < combos.Length)
            {
                ok = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            ok = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return ok;
    }

    /// <summary>
    /// Makes table display include all modes and all buckling modes while keeping every other
    /// output option as read. Nothing changes if the read fails or both flags are already set.
    /// </summary>
    static void AllModes(cSapModel sap)
    {
        bool userBase = false, allModes = false, allBuckling = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0, startBuckling = 0, endBuckling = 0;
        int multistep = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBase, ref baseX, ref baseY, ref baseZ,
                ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling, ref endBuckling,
                ref multistep, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo) != 0)
            return;
        if (allModes && allBuckling) return;  // همهٔ مودها از پیش انتخاب شده‌اند
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBase, baseX, baseY, baseZ, true, startMode, endMode, true,
                startBuckling, endBuckling, multistep, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
#endregion
