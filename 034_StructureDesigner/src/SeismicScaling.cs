/*
 * Computes the accidental-torsion amplification Aj and rescales the response-spectrum load cases
 * of an open ETABS model through its database-table API, for the 2800 code in edition 4 or 5. Run
 * drives a fixed order: optionally install the code design spectrum (CodeSpectrum), set static
 * eccentricity to 0.05, analyse, read the story max/avg displacement ratios, compute the scale
 * factors, write 0.05·Aj eccentricities and new SF values, analyse again and write CSV and text
 * reports. Every table change goes through Edit (fetch CSV, modify rows, set, apply), and every
 * result table goes through Display, which exports to a file in the output folder. SF0 and the
 * last written SF are kept as tags in each case's Notes, stored in metres, so ReadBases can
 * recover SF0 on a later run and scaling never multiplies onto an already scaled SF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Aj (ضریبِ تشدیدِ پیچشِ اتفاقی) و همپایه‌سازیِ طیف — ویرایش ۵، بند ۳-۹-۴-۳ تبصره ۲.
///
/// ترتیب (خودکار):
///   1) خروج‌ازمرکزِ الگوهای زلزلهٔ استاتیکی ۰٫۰۵ و تحلیل؛
///   2) Aj از بزرگ‌ترین نسبتِ δmax/δavg در هر طبقه، به‌ازای هر جهت (X از EXP/EXN، Y از EYP/EYN):
///      Aj = (نسبت/1٫۲)² با کف ۱ و کران بالایِ ۳ (رابطه ۳-۱۴)؛
///   3) همپایه‌سازیِ طیف روی SF0 (بند ۳-۱۰-۱-۴)؛
///   4) خروج‌ازمرکزِ ۰٫۰۵·Aj روی الگوهای استاتیکی و حالت‌های طیفیِ خروج‌ازمرکزدار، SF ِ تازه و تحلیلِ دوباره.
/// SF0 پشتِ Notes ذخیره می‌شود تا اجرای دوباره ضریب را روی خودش ضرب نکند.
/// </summary>
public static class SeismicScaling
{
    /// <summary>فاصلهٔ خروج‌ازمرکز در حالتِ Aj=1: ۰٫۰۵</summary>
    public const double BaseEcc = 0.05;

    /// <summary>
    /// Exact ETABS table keys passed to Display; the column names read from them are looked up
    /// case-insensitively by Col.
    /// </summary>
    public const string DisplacementTable = "Story Max Over Avg Displacements";
    public const string BaseReactionsTable = "Base Reactions";
    /// <summary>نسبتِ پیچشِ قضاوتِ بند ۳-۴-۱-۴ الف ِ ویرایش ۴: Δmax,x/Δavg,x (جدولِ ETABS)</summary>
    public const string DiaphragmDriftsTable = "Diaphragm Max Over Avg Drifts";

    /// <summary>برچسبِ SF0 پشتِ Notes</summary>
    public const string BaseTag = "fgSF0=";
    /// <summary>آخرین مقدارِ SF که روی جدول نوشته شد — برای تشخیصِ دست‌خوردنِ جدول</summary>
    public const string LastTag = "fgSF=";
    /// <summary>نامِ تابعِ طیفِ طرحِ ویرایش ۵ (بند ۲-۵)</summary>
    public const string CodeFunction = "2800v5-Site";
    /// <summary>
    /// Standard gravity in m/s²; CodeSpectrum divides it by LengthToM to get g in the model's
    /// current length unit.
    /// </summary>
    public const double G = 9.80665;

    /// <summary>نامِ تابعِ طیفِ طرحِ ویرایش ۴ (بند ۲-۳)</summary>
    public const string CodeFunction4 = "2800v4-Site";

    /// <summary>جزئیاتِ همپایه‌سازی برای گزارش</summary>
    public class SfRows
    {
        /// <summary>SF0 — مبنای همپایه‌سازی</summary>
        public List<double> Base = new List<double>();
        /// <summary>SF ِ فعلیِ جدول</summary>
        public List<double> Cur = new List<double>();
    }

    /// <param name="counted">طبقه‌هایی که در سنجشِ نسبت‌ها شمرده می‌شوند (null: همه)؛ فقط در ویرایش ۴.</param>
    /// <param name="softLevel">اندیسِ طبقهٔ نرم (-1: وجود ندارد)</param>
    public static SeismicScalingResult Run(Etabs.Sdk.ControlContext ctx, cSapModel sap, SeismicCases sc, string folder,
        BuildingParameters bp = null, int softLevel = -1, Func<string, bool> counted = null)
    {
        // Collects every measured value, factor and warning; Notes grows as each step reports a
        // problem instead of throwing.
        var r = new SeismicScalingResult();
        // Display and WriteReport both write files here, so the folder must exist before the first
        // table export.
        Directory.CreateDirectory(folder);
        // Form parameters win over the context flag when both are present.
        bool e4 = bp != null ? bp.IsEdition4 : ctx.Is2800Edition4;
        r.Edition = e4 ? 4 : 5;
        // The story filter applies only to edition 4; clearing it makes every story count in
        // edition 5.
        if (!e4) counted = null;

        // Runs before any analysis so the first analysis already uses the code spectrum; null here
        // means nothing was installed and SF0 later comes from ReadBases.
        var spec = CodeSpectrum(sap, bp, sc, r);

        // ── الگوهای خروج‌ازمرکز (EXP/EXN و EYP/EYN) ─────────────────
        var etabX = sc.EccPatternsX;
        var etabY = sc.EccPatternsY;
        // With no eccentric static patterns the run still continues; Aj stays 1 and only the
        // spectrum scaling has effect.
        if (etabX.Count == 0 && etabY.Count == 0)
            r.Notes.Add("⚠ الگوی زلزلهٔ استاتیکیِ خروج‌ازمرکزدار در مدل نیست — Aj حساب نشد.");

        // Table edits and analysis need an unlocked model; the private Run and Edit unlock again
        // before their own writes.
        sap.SetModelIsLocked(false);

        // First pass uses the plain 0.05 ratio so the measured δmax/δavg ratios correspond to Aj =
        // 1.
        SetStaticEcc(ctx, sap, etabX.Concat(etabY), p => BaseEcc, r);

        // The private overload throws on a non-zero analysis code, so a failed analysis leaves
        // this method by exception and no result object is returned.
        Run(ctx, sap);

        string[] xIn = { sc.EXP, sc.EXN, sc.EYP, sc.EYN, sc.EX, sc.EY, sc.SPX, sc.SPY, sc.EXD, sc.EYD, sc.SPXD, sc.SPYD };
        // Unset case names are dropped and repeats removed before they are selected for output.
        string[] inputsIn = xIn.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
        // Restricts output to these cases so the exported tables only hold their rows.
        SelectCases(sap, inputsIn);

        // ── Aj ────────────────────────────────────────────────────
        var disp = Display(sap, DisplacementTable, Path.Combine(folder, "StoryMaxOverAvgDisplacements.csv"));
        // A null table means export failed; Aj then stays at 1 and a warning is added.
        if (disp != null)
        {
            // A missing column gives -1, and Cell then returns an empty string, so such rows fail
            // the ratio parse and are skipped.
            int iStory = Col(disp, "Story"), iCase = Col(disp, "Output Case"), iDir = Col(disp, "Direction"), iRatio = Col(disp, "Ratio");
            var etabXSet = new HashSet<string>(new[] { sc.EXP, sc.EXN }, StringComparer.OrdinalIgnoreCase);
            var etabYSet = new HashSet<string>(new[] { sc.EYP, sc.EYN }, StringComparer.OrdinalIgnoreCase);
            foreach (var row in disp.Item2)
            {
                string story = Cell(row, iStory), sc0 = Cell(row, iCase), dir = Cell(row, iDir).ToUpperInvariant();
                // In edition 4 stories rejected by the caller's filter do not take part in Aj.
                if (counted != null && !counted(story)) continue;
                if (!double.TryParse(Cell(row, iRatio), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio)) continue;
                // Stories are added in first-seen order with an exact, case-sensitive name match;
                // the report lists them in this order.
                var st = r.Stories.FirstOrDefault(s => s.Story == story);
                if (st == null) { st = new AjStory { Story = story }; r.Stories.Add(st); }
                // X keeps the larger ratio of the positive and negative eccentricity cases,
                // counting only rows whose Direction is X; Y works the same way with EYP/EYN.
                if (etabXSet.Contains(sc0) && dir == "X") st.RatioX = Math.Max(st.RatioX, ratio);
                if (etabYSet.Contains(sc0) && dir == "Y") st.RatioY = Math.Max(st.RatioY, ratio);
            }
            foreach (var st in r.Stories)
            {
                // Example: ratio 1.5 gives (1.5/1.2)² = 1.5625; ratio 1.1 gives 0.84, raised to 1;
                // ratio 2.2 gives 3.36, capped at 3.
                st.AjX = Aj(st.RatioX);
                st.AjY = Aj(st.RatioY);
                // The model-wide Aj per direction is the largest story Aj, and it is what gets
                // written as eccentricity later.
                r.AjX = Math.Max(r.AjX, st.AjX);
                r.AjY = Math.Max(r.AjY, st.AjY);
                // Strict comparison keeps the earlier story on ties.
                if (st.RatioX > r.MaxRatioX) { r.MaxRatioX = st.RatioX; r.AjStoryX = st.Story; }
                if (st.RatioY > r.MaxRatioY) { r.MaxRatioY = st.RatioY; r.AjStoryY = st.Story; }
            }
        }
        else r.Notes.Add("⚠ جدولِ «" + DisplacementTable + "» گرفته نشد — Aj = 1 ماند.");

        // Rows existed but none matched the four eccentric cases, so every story ratio is 0 and
        // Aj(0) returns 1.
        if (r.Stories.Count > 0 && r.MaxRatioX == 0 && r.MaxRatioY == 0)
            r.Notes.Add("⚠ ردیفی برای " + sc.EXP + "/" + sc.EXN + "/" + sc.EYP + "/" + sc.EYN + " در جدولِ تغییرمکان نبود — Aj = 1 ماند.");

        // ── همپایه‌سازی (روی SF0) ───────────────
        // در ویرایش ۴ ضریبِ c از بند ۳-۴-۱-۴ می‌آید
        string sptLabel = e4 ? "بند ۳-۴-۱-۴ ِ ویرایش ۴" : "بند ۳-۱۰-۱-۴-۱";
        // Tir is read from results of the first analysis, where eccentricity is still 0.05.
        if (e4) MeasureTir(sap, sc, folder, counted, r);

        if (e4)
        {
            // A missing form is treated as an irregular building; the method returns the
            // coefficient and a text explaining how it was chosen.
            r.Coefficient = Ed4Scaling.Coefficient(bp == null || bp.IrregularBuilding, r.Tir, softLevel, out string why);
            r.CoefficientWhy = why;
            r.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                "ℹ همپایه‌سازیِ ویرایش ۴ ({0}): c = {1:0.00} — {2}.", sptLabel, r.Coefficient, why));
            if (bp == null)
                r.Notes.Add("⚠ پارامترهای فرم نرسید — «ساختمان نامنظم است» پیش‌فرض (۹۰٪) گرفته شد.");
        }

        // Shears before scaling; the same exported table also feeds the drift-spectrum check
        // below.
        var vb = Display(sap, BaseReactionsTable, Path.Combine(folder, "Base_Reactions_before.csv"));
        // Shear returns the largest absolute value over the case's rows, or 0 when the case is
        // unset or missing.
        r.Vx = Shear(vb, sc.EX, "FX"); r.Vy = Shear(vb, sc.EY, "FY");
        r.VdX = Shear(vb, sc.SPX, "FX"); r.VdY = Shear(vb, sc.SPY, "FY");

        // SF0 از طیفِ آیین‌نامه اگر نشست، وگرنه از برچسب‌های جدول
        var base0 = spec ?? ReadBases(sap, r);
        // CurX is current SF divided by SF0 on the case's first row, or 1 when either is unknown.
        r.CurX = CurOverBase(base0, sc.SPX);
        r.CurY = CurOverBase(base0, sc.SPY);
        // Dividing by CurX brings the measured spectral shear back to what SF0 alone would give;
        // e.g. VdX 600 with CurX 1.2 means 500 at SF0.
        if (r.Vx > 0 && r.VdX > 0)
            r.FactorX = Ed4Scaling.Factor(r.Coefficient, r.Vx, r.VdX / r.CurX);
        else
        {
            // Falling back to CurX makes EditSpectra write SF0 × CurX, which for the first row
            // reproduces the SF already in the table.
            r.FactorX = r.CurX;
            r.Notes.Add("⚠ برشِ پایهٔ " + sc.EX + " یا " + sc.SPX + " خوانده نشد — طیفِ X همپایه نشد.");
        }
        if (r.Vy > 0 && r.VdY > 0)
            r.FactorY = Ed4Scaling.Factor(r.Coefficient, r.Vy, r.VdY / r.CurY);
        else
        {
            r.FactorY = r.CurY;
            r.Notes.Add("⚠ برشِ پایهٔ " + sc.EY + " یا " + sc.SPY + " خوانده نشد — طیفِ Y همپایه نشد.");
        }

        // ── همپایه‌سازیِ ویژهٔ طیف دریفت — بند ۳-۱۰-۱-۴-۲ ─────────
        // طیفِ دریفت وقتی حالت‌های جداگانه دارد با برشِ استاتیکیِ خودش همپایه می‌شود؛ FG_DRIFT_SF_OLD=1 این را خاموش می‌کند
        bool driftOldRef = string.Equals(Environment.GetEnvironmentVariable("FG_DRIFT_SF_OLD"), "1", StringComparison.Ordinal);
        // The separate drift spectrum scaling is done for edition 5 only.
        if (!e4 && !driftOldRef)
        {
            r.VxD = Shear(vb, sc.EXD, "FX"); r.VyD = Shear(vb, sc.EYD, "FY");
            r.VdXD = Shear(vb, sc.SPXD, "FX"); r.VdYD = Shear(vb, sc.SPYD, "FY");
            // A drift spectrum counts as separate only when its spectral case and its static
            // reference case both differ from the strength ones.
            bool driftXSeparate = !string.IsNullOrEmpty(sc.SPXD) && !string.Equals(sc.SPXD, sc.SPX, StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(sc.EXD, sc.EX, StringComparison.OrdinalIgnoreCase);
            bool driftYSeparate = !string.IsNullOrEmpty(sc.SPYD) && !string.Equals(sc.SPYD, sc.SPY, StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(sc.EYD, sc.EY, StringComparison.OrdinalIgnoreCase);
            // Drift scaling uses coefficient 1; when it is skipped DriftFactorX keeps its initial
            // value and the NaN checks below fall back to FactorX.
            if (driftXSeparate && r.VxD > 0 && r.VdXD > 0)
                r.DriftFactorX = Ed4Scaling.Factor(1d, r.VxD, r.VdXD / CurOverBase(base0, sc.SPXD));
            if (driftYSeparate && r.VyD > 0 && r.VdYD > 0)
                r.DriftFactorY = Ed4Scaling.Factor(1d, r.VyD, r.VdYD / CurOverBase(base0, sc.SPYD));
        }

        // ضریب همیشه روی SF0 حساب می‌شود، پس ممکن است از ضریبِ قبلی کمتر شود
        if (r.SpectrumReplaced.Count == 0 && r.FactorX < r.CurX - 1e-6)
            r.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                "ℹ ضریبِ همپایه‌سازیِ X از ×{0:0.000} ِ قبلی به ×{1:0.000} برگشت ({2} با برشِ طیفِ پایهٔ همین سازه).", r.CurX, r.FactorX, sptLabel));
        if (r.SpectrumReplaced.Count == 0 && r.FactorY < r.CurY - 1e-6)
            r.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                "ℹ ضریبِ همپایه‌سازیِ Y از ×{0:0.000} ِ قبلی به ×{1:0.000} برگشت ({2} با برشِ طیفِ پایهٔ همین سازه).", r.CurY, r.FactorY, sptLabel));

        // ── خروج‌ازمرکزِ ۰٫۰۵·Aj و SF ِ تازه ─────────
        sap.SetModelIsLocked(false);
        // Patterns in the X set get AjX; every other pattern in the list gets AjY.
        var eccXSet = new HashSet<string>(etabX, StringComparer.OrdinalIgnoreCase);
        SetStaticEcc(ctx, sap, etabX.Concat(etabY), p => BaseEcc * (eccXSet.Contains(p) ? r.AjX : r.AjY), r);

        // Spectrum SF and eccentricity edits must be in place before the second analysis, whose
        // shears are then read back.
        EditSpectra(ctx, sap, sc, r, base0);
        Run(ctx, sap);
        // Output selection is set again so the after-scaling table covers the same cases as the
        // first one.
        SelectCases(sap, inputsIn);

        // ── برشِ طیف پس از همپایه‌سازی ──────────
        var vbAfter = Display(sap, BaseReactionsTable, Path.Combine(folder, "Base_Reactions_after.csv"));
        r.VdX2 = Shear(vbAfter, sc.SPX, "FX"); r.VdY2 = Shear(vbAfter, sc.SPY, "FY");
        // Leaves every load case and combination selected for output once the run is done.
        SelectAll(sap);
        // Reached only when both analyses completed.
        r.Ok = true;
        // When a drift factor is NaN the message shows the strength factor, since EditSpectra then
        // uses that factor for the drift case.
        r.Message = string.Format(CultureInfo.InvariantCulture,
            "Aj: X {0:0.00}، Y {1:0.00} — همپایه‌سازی (روی SF ِ پایه): X ×{2:0.000}، Y ×{3:0.000}",
            r.AjX, r.AjY, r.FactorX, r.FactorY) +
            (e4 ? string.Format(CultureInfo.InvariantCulture,
                " — ویرایش ۴: {0:0}٪ ِ برشِ استاتیکی (بند ۳-۴-۱-۴)", r.Coefficient * 100) : "") +
            (!double.IsNaN(r.DriftFactorX) || !double.IsNaN(r.DriftFactorY)
                ? string.Format(CultureInfo.InvariantCulture,
                    "؛ طیفِ دریفت (۳-۱۰-۱-۴-۲، با الگوی دریفت): {0} ×{1:0.000}، {2} ×{3:0.000}",
                    sc.SPXD, double.IsNaN(r.DriftFactorX) ? r.FactorX : r.DriftFactorX,
                    sc.SPYD, double.IsNaN(r.DriftFactorY) ? r.FactorY : r.DriftFactorY)
                : "");
        // Reports are written after Ok is set, so a file-write exception leaves Ok already true on
        // the result.
        WriteReport(folder, sc, r);
        return r;
    }

    /// <summary>ویرایش ۴، بند ۳-۴-۱-۴ الف: Tir = بیشترین Δmax,x/Δavg,x در مدل (جدولِ ETABS «Diaphragm Max Over Avg Drifts») — فقط برای سنجشِ پیچش</summary>
    private static void MeasureTir(cSapModel sap, SeismicCases sc, string folder, Func<string, bool> counted,
        SeismicScalingResult r)
    {
        // Exported while results of the first (Aj = 1) analysis are still current.
        var diag = Display(sap, DiaphragmDriftsTable, Path.Combine(folder, "DiaphragmMaxOverAvgDrifts_Aj1.csv"));
        if (diag == null)
        {
            r.Notes.Add("⚠ جدولِ «" + DiaphragmDriftsTable + "» گرفته نشد — پیچش در ضریبِ همپایه‌سازی سنجیده نشد.");
            return;
        }
        int iStory = Col(diag, "Story"), iCase = Col(diag, "Output Case"), iItem = Col(diag, "Item");
        int iRatio = Col(diag, "Ratio");
        // Falls back to a column named H when no Ratio column exists.
        if (iRatio < 0) iRatio = Col(diag, "H");   // نامِ جایگزینِ ستونِ نسبت
        // The story column may be missing; Cell then gives an empty story name, which reaches the
        // filter unchanged.
        if (iCase < 0 || iRatio < 0) { r.Notes.Add("⚠ ستون‌های جدولِ «" + DiaphragmDriftsTable + "» خوانده نشد — پیچش سنجیده نشد."); return; }
        var xCases = new HashSet<string>(new[] { sc.EXP, sc.EXN }.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
        var yCases = new HashSet<string>(new[] { sc.EYP, sc.EYN }.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
        double tir = double.NaN; string where = "";
        foreach (var row in diag.Item2)
        {
            string story = Cell(row, iStory), c = Cell(row, iCase), item = Cell(row, iItem).ToUpperInvariant();
            if (counted != null && !counted(story)) continue;
            // Direction comes from the last letter of Item; an Item ending in neither X nor Y is
            // accepted for both case sets.
            string dir = item.EndsWith("X") ? "X" : item.EndsWith("Y") ? "Y" : "";
            if (!((xCases.Contains(c) && (dir == "X" || dir == "")) || (yCases.Contains(c) && (dir == "Y" || dir == ""))))
                continue;
            if (!double.TryParse(Cell(row, iRatio), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
            // NaN marks "nothing seen yet", so the first valid value always wins; e.g. values 1.1,
            // 1.35, 1.2 leave Tir = 1.35 at its story and case.
            if (double.IsNaN(tir) || v > tir) { tir = v; where = story + " (" + c + ")"; }
        }
        if (double.IsNaN(tir))
            r.Notes.Add("⚠ ردیفی برای " + string.Join("/", xCases.Concat(yCases)) + " در «" + DiaphragmDriftsTable + "» نبود — پیچش سنجیده نشد.");
        // Tir stays NaN when no row matched, and that NaN is passed on to Ed4Scaling.Coefficient.
        r.Tir = tir; r.TirStory = where;
    }

    private static double CurOverBase(Dictionary<string, SfRows> b, string caseName)
    {
        // Missing or empty names, unknown cases and a zero SF0 all give 1, so the measured shear
        // is used unchanged.
        if (string.IsNullOrEmpty(caseName) || !b.TryGetValue(caseName, out var rows) || rows.Base.Count == 0 || rows.Base[0] == 0) return 1;
        // Example: current SF 1.5 over SF0 1.2 gives 1.25.
        return rows.Cur[0] / rows.Base[0];
    }

    /// <summary>SF0 و SF ِ خامِ جدولِ طیف را می‌خواند. SF0 از برچسبِ پشتِ Notes می‌آید که خودِ برنامه
    /// نوشته و فقط وقتی پذیرفته می‌شود که برچسبِ SF هنوز با جدول بخواند؛ وگرنه SF ِ فعلی مبنا می‌شود.</summary>
    public static Dictionary<string, SfRows> ReadBases(cSapModel sap, SeismicScalingResult r)
    {
        // Case names are matched without regard to case, as in EditSpectra and CurOverBase.
        var raw = new Dictionary<string, SfRows>(StringComparer.OrdinalIgnoreCase);
        int ver = 0; string cur = "";
        // A failed or empty fetch gives an empty map, so CurOverBase then returns 1 for every
        // case.
        if (sap.DatabaseTables.GetTableForEditingCSVString("Load Case Definitions - Response Spectrum", "", ref ver, ref cur, ",") != 0
            || string.IsNullOrEmpty(cur)) return raw;
        var lines = cur.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        var hdr = Split(lines[0]);
        // Notes is optional; without it SF0 cannot be recovered and the current SF becomes the
        // base.
        int iName = Idx(hdr, "Name"), iSf = Idx(hdr, "Trans Accel SF"), iNote = Idx(hdr, "Notes");
        if (iName < 0 || iSf < 0) return raw;

        // نام فقط در ردیفِ اولِ هر حالت می‌آید
        var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Metres per current length unit; the tags are stored in metres and converted back here.
        double m = LengthToM(sap);
        string grp = null;
        // A case can span several rows, and only its first row carries the name, so unnamed rows
        // belong to the last named case.
        foreach (var row in lines.Skip(1).Select(Split))
        {
            // Notes are read from the named row only, the same row EditSpectra writes the tags to.
            if (Cell(row, iName).Length > 0) { grp = Cell(row, iName); notes[grp] = Cell(row, iNote); }
            if (grp == null) continue;
            // Rows with a non-numeric SF are skipped, so Cur indices count only parsed rows,
            // matching the gi counter in EditSpectra.
            if (!double.TryParse(Cell(row, iSf), NumberStyles.Float, CultureInfo.InvariantCulture, out double sfCsv)) continue;
            if (!raw.TryGetValue(grp, out var rows)) raw[grp] = rows = new SfRows();
            rows.Cur.Add(sfCsv);
        }
        foreach (var kv in raw)
        {
            notes.TryGetValue(kv.Key, out var nt);
            // Example: in inches a stored 9.80665 becomes 9.80665 / 0.0254 ≈ 386.09.
            var sf0 = Scale(Tag(nt, BaseTag), 1d / m);
            var last = Scale(Tag(nt, LastTag), 1d / m);
            // SF0 is accepted only if both tags parse, both have one value per row, no SF0 is zero
            // and the last-written SF still equals the table within a 1e-6 relative tolerance; any
            // manual SF edit makes the current SF the new base.
            bool owned = iNote >= 0 && sf0 != null && last != null
                && sf0.Count == kv.Value.Cur.Count && last.Count == kv.Value.Cur.Count
                && sf0.All(x => x != 0)
                && last.Select((x, i) => Math.Abs(x - kv.Value.Cur[i]) <= 1e-6 * Math.Max(1d, Math.Abs(x))).All(t => t);
            // A copy is stored so later changes to Base cannot change Cur.
            kv.Value.Base = owned ? sf0 : new List<double>(kv.Value.Cur);
        }
        // Reported once per run, and only when the column is absent entirely.
        if (iNote < 0 && r != null)
            r.Notes.Add("⚠ ستونِ Notes در جدولِ طیف نیست — SF ِ فعلی پایه گرفته شد (همپایه‌سازیِ قبلی برنمی‌گردد).");
        return raw;
    }

    private static List<double> Tag(string notes, string tag)
    {
        if (string.IsNullOrEmpty(notes)) return null;
        // Tags are separated from other Notes text by spaces, semicolons or the Persian semicolon;
        // only the first part with the tag prefix is read.
        foreach (string part in notes.Split(new[] { ' ', ';', '؛' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!part.StartsWith(tag, StringComparison.Ordinal)) continue;
            var vals = new List<double>();
            // Values are joined by '|'; one unparsable value makes the whole tag count as missing.
            foreach (string x in part.Substring(tag.Length).Split('|'))
            {
                if (!double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return null;
                vals.Add(v);
            }
            return vals;
        }
        return null;
    }

    /// <summary>
    /// Null passes through, so a missing tag stays missing after unit conversion.
    /// </summary>
    private static List<double> Scale(List<double> v, double k) { return v == null ? null : v.Select(x => x * k).ToList(); }

    /// <summary>یک متر بر حسبِ یکایِ جاریِ نرم‌افزار؛ مقدارهای tag همیشه به متر ذخیره می‌شوند</summary>
    public static double LengthToM(cSapModel sap)
    {
        // The units enum name is split on underscores and the second piece is taken as the length
        // unit; e.g. kN_m_C gives m.
        string[] u = sap.GetPresentUnits().ToString().Split('_');
        string len = u.Length > 1 ? u[1].ToLowerInvariant() : "m";
        switch (len)
        {
            case "in": return 0.0254;
            case "ft": return 0.3048;
            case "cm": return 0.01;
            case "mm": return 0.001;
            // Metres and any unrecognised unit both map to 1.
            default: return 1.0;
        }
    }

    /// <summary>برچسب‌های SF0 و SF را (به متر) پشتِ Notes می‌نویسد و برچسب‌های قبلی را برمی‌دارد</summary>
    public static string WithTags(string notes, IList<double> sf0, IList<double> sf, double L)
    {
        // Splits on spaces only, drops earlier tags and keeps the other words, rejoined with
        // single spaces, so repeated writes never stack tags.
        var head = (notes ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith(BaseTag, StringComparison.Ordinal) && !p.StartsWith(LastTag, StringComparison.Ordinal));
        // Values are converted to metres and written in round-trip format; e.g. 386.09 in/s² ×
        // 0.0254 gives about 9.80665.
        Func<IList<double>, string> j = v => string.Join("|", v.Select(x => (x * L).ToString("R", CultureInfo.InvariantCulture)));
        return string.Join(" ", head.Concat(new[] { BaseTag + j(sf0), LastTag + j(sf) }));
    }

    /// <summary>برچسبِ SF را به‌روز می‌کند و SF0 ِ موجود را نگه می‌دارد؛ بی‌برچسب یا با تعدادِ ناهمخوان Notes دست نمی‌خورد.</summary>
    public static string WithLast(string notes, IList<double> sf, double L)
    {
        // The stored SF0 is converted back to the current unit before being written again with the
        // new SF.
        var prev = Scale(Tag(notes, BaseTag), 1d / L);   // SF0 به یکای جاری
        // Notes without an SF0 tag, or with a count different from the SF list, are returned
        // unchanged.
        if (prev != null && prev.Count == sf.Count) return WithTags(notes, prev, sf, L);
        return notes;
    }

    /// <summary>Aj = (δmax/δavg ÷ ۱٫۲)² با کف ۱ و سقف ۳ (رابطهٔ ۳-۱۴)</summary>
    public static double Aj(double maxOverAvg)
    {
        // A ratio of 0 (no data for a story or direction) gives 1.
        if (maxOverAvg <= 0) return 1;
        double aj = Math.Pow(maxOverAvg / 1.2, 2);
        // Clamped to [1, 3], per the formula in the summary above.
        return Math.Max(1, Math.Min(3, aj));
    }

    private static void Run(Etabs.Sdk.ControlContext ctx, cSapModel sap)
    {
        // Analysis needs an unlocked model; callers may have left it locked after reading results.
        sap.SetModelIsLocked(false);
        int ret = sap.Analyze.RunAnalysis();
        if (ret != 0) throw new Exception("تحلیل ناموفق بود — کد " + ret);
    }

    private static void SelectCases(cSapModel sap, string[] cases)
    {
        // Clears every selection first so only the listed cases appear in exported result tables.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in cases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
    }

    public static void SelectAll(cSapModel sap)
    {
        // n and names are ref outputs, so they are reset before being reused for the combination
        // list.
        int n = 0; string[] names = null;
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string c in names) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        n = 0; names = null;
        if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string c in names) sap.Results.Setup.SetComboSelectedForOutput(c, true);
    }

    private static void SetStaticEcc(ControlContext ctx, cSapModel sap, IEnumerable<string> patterns, Func<string, double> ecc, SeismicScalingResult r)
    {
        // Names are matched case-insensitively; an empty list skips the table edit entirely.
        var set = new HashSet<string>(patterns, StringComparer.OrdinalIgnoreCase);
        if (set.Count == 0) return;
        Edit(sap, "Load Pattern Definitions - Auto Seismic - User Coefficient", (hdr, rows) =>
        {
            int iName = Idx(hdr, "Name"), iEcc = Idx(hdr, "Ecc Ratio");
            if (iName < 0 || iEcc < 0) return "ستونِ Name یا Ecc Ratio نیست";
            foreach (var row in rows)
                if (set.Contains(row[iName].Trim()))
                    row[iEcc] = ecc(row[iName].Trim()).ToString("0.#####", CultureInfo.InvariantCulture);
            return null;
        }, r);
    }

    /// <summary>پارامترهای ساختمان از تنظیمات یا ورودی‌های فرم؛ null اگر کافی نباشند</summary>
    public static BuildingParameters ParamsFrom(Etabs.Sdk.ControlContext ctx)
    {
        string[] keys = { "Ss", "S1", "SiteClass", "ImportanceGroup", "LateralSystemX", "LateralSystemY", "HasInfillX", "HasInfillY", "HazardZone", "IrregularBuilding", "Code2800Edition" };
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (string key in keys)
        {
            object v = null;
            // Settings take priority, but blank values there fall through to the form input for
            // the same key.
            if (ctx.Settings != null && ctx.Settings.TryGetValue(key, out v) && v != null
                && Convert.ToString(v, CultureInfo.InvariantCulture).Trim().Length > 0)
                merged[key] = v;
            else
            {
                v = ctx.Input(key);
                if (v != null && Convert.ToString(v, CultureInfo.InvariantCulture).Trim().Length > 0) merged[key] = v;
            }
        }
        // Missing or non-numeric values read as 0, which the checks below treat as "not given".
        Func<string, double> num = k => merged.TryGetValue(k, out object o)
            && double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0d;
        // Without an explicit edition, the context's edition-4 flag decides.
        if (!merged.ContainsKey("Code2800Edition") && ctx.Is2800Edition4) merged["Code2800Edition"] = 4;
        bool e4 = num("Code2800Edition") == 4;
        if (!merged.ContainsKey("LateralSystemX")) return null;
        // Edition 4 needs a hazard zone; edition 5 needs positive Ss and S1; otherwise there are
        // not enough parameters.
        if (e4 ? !merged.ContainsKey("HazardZone") : num("Ss") <= 0 || num("S1") <= 0) return null;
        // The Y system defaults to the X system.
        if (!merged.ContainsKey("LateralSystemY")) merged["LateralSystemY"] = merged["LateralSystemX"];
        var saved = ctx.Settings;
        try
        {
            // FromForm reads ctx.Settings, so the merged values are swapped in temporarily and
            // restored in finally even if it throws.
            ctx.Settings = merged;
            return BuildingParameters.FromForm(ctx);
        }
        finally
        {
            ctx.Settings = saved;
        }
    }

    /// <summary>طیفِ طرحِ آیین‌نامه را به‌صورتِ تابع در مدل می‌نشاند، حالت‌های طیفی را به آن وصل می‌کند و SF0 = g·I/Ru را برمی‌گرداند</summary>
    private static Dictionary<string, SfRows> CodeSpectrum(cSapModel sap, BuildingParameters bp, SeismicCases sc, SeismicScalingResult r)
    {
        // No parameters means the model's own spectrum is left as it is.
        if (bp == null) return null;
        bool e4 = bp.IsEdition4;
        if (e4)
        {
            string err = Code2800Ed4.SiteClassError(bp.SiteClass);
            if (err != null) { r.Notes.Add("⚠ " + err + " — طیفِ مدل دست نخورد."); return null; }
            if (bp.DesignAcceleration <= 0) return null;
        }
        else
        {
            if (bp.Ss <= 0 || bp.S1 <= 0) return null;
            // Site class 6 has no standard design spectrum, so the model's own spectrum stays in
            // use.
            if (bp.SiteClass == 6)
            {
                r.Notes.Add("⚠ زمینِ نوعِ VI: طیفِ طرحِ استاندارد ندارد (بند ۲-۸) — طیفِ ویژهٔ ساختگاهِ مدل به کار رفت.");
                return null;
            }
        }
        var all = new HashSet<string>(sc.SpectralX.Concat(sc.SpectralY), StringComparer.OrdinalIgnoreCase);
        // Without spectral cases there is nothing to attach the function to.
        if (all.Count == 0) return null;

        double sds = 0, sd1 = 0, t0, ts;
        double A = bp.DesignAcceleration;
        if (e4)
            Code2800Ed4.SpectrumParameters(bp.SiteClass, A, out t0, out ts, out _, out _);
        else
        {
            double fa = Standard2800Calculator.SiteFactorShort(bp.SiteClass, bp.Ss);
            double fv = Standard2800Calculator.SiteFactorLong(bp.SiteClass, bp.S1);
            // Example: Ss 1.0 with Fa 1.0 gives SDS ≈ 0.667; S1 0.4 with Fv 1.5 gives SD1 = 0.4,
            // so T0 = 0.12 and Ts = 0.6.
            sds = 2.0 / 3.0 * fa * bp.Ss;
            sd1 = 2.0 / 3.0 * fv * bp.S1;
            t0 = 0.2 * sd1 / sds;
            ts = sd1 / sds;
        }
        string fnName = e4 ? CodeFunction4 : CodeFunction;
        var periods = new List<double> { 0, t0, ts };
        // The bound just below 4 keeps this loop from adding a value near 4.0; the next loop adds
        // 4 to 10 in 0.25 steps.
        for (double t = 0.05; t < 3.999999999; t += 0.05) periods.Add(t);
        for (double t = 4; t <= 10.000000001; t += 0.25) periods.Add(t);
        // Rounding to four decimals and Distinct remove duplicates such as t0 or Ts falling on a
        // grid point; the sorted list has at most 107 periods.
        double[] T = periods.Select(x => Math.Round(x, 4)).Distinct().OrderBy(x => x).ToArray();
        var inv = CultureInfo.InvariantCulture;

        bool fnOk = true;
        // Edit reports every failure only as a note, so a grown note count is how a failed
        // function write is detected.
        int fnNotes = r.Notes.Count;
        Edit(sap, "Functions - Response Spectrum - User Defined", (hdr, rows) =>
        {
            int iName = Idx(hdr, "Name"), iPeriod = Idx(hdr, "Period"), iValue = Idx(hdr, "Value"), iDamp = Idx(hdr, "Damping Ratio");
            if (iName < 0 || iPeriod < 0 || iValue < 0) { fnOk = false; return "ستون‌های Name/Period/Value نیست"; }
            string grp = null;
            var keep = new List<List<string>>();
            foreach (var row in rows)
            {
                if (row[iName].Trim().Length > 0) grp = row[iName].Trim();
                // Every row of an existing function with this name, its named row and its
                // continuation rows, is dropped before the fresh rows are appended.
                if (grp != fnName) keep.Add(row);
            }
            rows.Clear();
            rows.AddRange(keep);
            for (int t = 0; t < T.Length; t++)
            {
                var row = Enumerable.Repeat("", hdr.Count).ToList();
                row[iName] = fnName;
                row[iPeriod] = T[t].ToString("0.####", inv);
                double sa = e4 ? Code2800Ed4.SpectralAcceleration(T[t], bp.SiteClass, A)
                               : Standard2800Calculator.SpectralAcceleration(T[t], sds, sd1, t0, ts);
                row[iValue] = sa.ToString("0.#####", inv);
                // Damping is written only on the first row, the one that carries the function
                // name.
                if (t == 0 && iDamp >= 0) row[iDamp] = "0.05";
                rows.Add(row);
            }
            return null;
        }, r);
        // Without the function in the model, the cases are not pointed at it.
        if (!fnOk || r.Notes.Count > fnNotes) return null;

        // g in model units; e.g. in inches 9.80665 / 0.0254 ≈ 386.09.
        double g = G / LengthToM(sap);
        double ruX = bp.SystemInfoX.Ru, ruY = bp.SystemInfoY.Ru;
        var res = new Dictionary<string, SfRows>(StringComparer.OrdinalIgnoreCase);
        bool caseOk = true;
        Edit(sap, "Load Case Definitions - Response Spectrum", (hdr, rows) =>
        {
            int iName = Idx(hdr, "Name"), iLoad = Idx(hdr, "Load Name"), iFn = Idx(hdr, "Function"), iSF = Idx(hdr, "Trans Accel SF");
            if (iName < 0 || iFn < 0 || iSF < 0) { caseOk = false; return "ستونِ Name، Function یا Trans Accel SF نیست"; }
            string grp = null;
            foreach (var row in rows)
            {
                if (row[iName].Trim().Length > 0) grp = row[iName].Trim();
                if (grp == null || !all.Contains(grp) || !double.TryParse(row[iSF], NumberStyles.Float, inv, out double sf)) continue;
                string old = row[iFn].Trim();
                // Each function name that gets replaced is recorded once; this list later
                // suppresses the "factor went down" notes.
                if (old.Length > 0 && old != fnName && !r.SpectrumReplaced.Contains(old)) r.SpectrumReplaced.Add(old);
                row[iFn] = fnName;
                string dir = iLoad >= 0 ? row[iLoad].Trim().ToUpperInvariant() : "";
                // Load direction U2 uses the Y system's Ru and U1 the X system's; any other
                // direction falls back to which spectral list the case is in.
                double ru = dir == "U2" ? ruY : dir == "U1" ? ruX
                    : sc.SpectralY.Contains(grp, StringComparer.OrdinalIgnoreCase) ? ruY : ruX;
                if (!res.TryGetValue(grp, out var acc)) res[grp] = acc = new SfRows();
                acc.Cur.Add(sf);
                // SF0 per row is g·I/Ru; e.g. I = 1, Ru = 5 in metres gives 1.961.
                acc.Base.Add(g * bp.ImportanceFactor / ru);
            }
            return null;
        }, r);
        // A failed case edit or no matching case returns null, so Run falls back to ReadBases.
        if (!caseOk || res.Count == 0) return null;

        if (e4)
        {
            r.A = A;
            r.Notes.Add(string.Format(inv,
                "ℹ طیفِ طرحِ ۲۸۰۰ ویرایش ۴ (بند ۲-۳، جدول ۲-۲): A = {0:0.##}، زمینِ نوعِ {1}، T0 = {2:0.##}، Ts = {3:0.##} — A·B(T) با B = B1·N؛ «{4}» روی {5}؛ SF ِ پایه g·I/Ru (جدول ۳-۴): X {6:0.###}، Y {7:0.###} m/s².",
                A, bp.SiteClass, t0, ts, fnName, string.Join("، ", res.Keys), G * bp.ImportanceFactor / ruX, G * bp.ImportanceFactor / ruY));
            if (r.SpectrumReplaced.Count > 0)
                r.Notes.Add("⚠ تابعِ طیفِ مدل («" + string.Join("»، «", r.SpectrumReplaced) + "») طیفِ طرحِ ویرایش ۴ ِ این پروژه نبود — جایش طیفِ بند ۲-۳ نشست.");
            return res;
        }
        r.SDS = sds;
        r.SD1 = sd1;
        r.Notes.Add(string.Format(inv,
            "ℹ طیفِ طرحِ استانداردِ ۲۸۰۰ ویرایش ۵ (بند ۲-۵): SDS = {0:0.###}، SD1 = {1:0.###}، T0 = {2:0.###}، Ts = {3:0.###} — «{4}» روی {5}؛ SF ِ پایه g·Ie/Ru (بند ۳-۱۰-۱-۳): X {6:0.###}، Y {7:0.###} m/s².",
            sds, sd1, t0, ts, CodeFunction, string.Join("، ", res.Keys), G * bp.ImportanceFactor / ruX, G * bp.ImportanceFactor / ruY));
        if (r.SpectrumReplaced.Count > 0)
            r.Notes.Add("⚠ تابعِ طیفِ مدل («" + string.Join("»، «", r.SpectrumReplaced) + "») طیفِ طرحِ ویرایش ۵ نبود — جایش طیفِ بند ۲-۵ نشست.");
        return res;
    }

    /// <summary>SF ِ حالت‌های طیفی = SF0 × ضریب، خروج‌ازمرکزِ حالت‌های طیفیِ خروج‌ازمرکزدار = ۰٫۰۵·Aj و برچسب‌های Notes</summary>
    private static void EditSpectra(ControlContext ctx, cSapModel sap, SeismicCases sc, SeismicScalingResult r, Dictionary<string, SfRows> bases)
    {
        // X and Y sets choose the scale factor; the Ecc sets choose which cases get a 0.05·Aj
        // eccentricity.
        var setX = new HashSet<string>(sc.SpectralX, StringComparer.OrdinalIgnoreCase);
        var setY = new HashSet<string>(sc.SpectralY, StringComparer.OrdinalIgnoreCase);
        var exX = new HashSet<string>(sc.EccSpectralX, StringComparer.OrdinalIgnoreCase);
        var exY = new HashSet<string>(sc.EccSpectralY, StringComparer.OrdinalIgnoreCase);
        Edit(sap, "Load Case Definitions - Response Spectrum", (hdr, rows) =>
        {
            int iName = Idx(hdr, "Name"), iSF = Idx(hdr, "Trans Accel SF"), iEcc = Idx(hdr, "Eccentricity Ratio"), iNote = Idx(hdr, "Notes");
            if (iName < 0 || iSF < 0) return "ستونِ Name یا Trans Accel SF نیست";

            // برای هر حالت، ردیفِ نام‌دار (جای Notes) و مقدارهای نوشته‌شده نگه داشته می‌شوند
            string grp = null;
            List<string> meta = null;
            // gi counts parsed rows within the current case, so row gi pairs with Base[gi] as
            // built by ReadBases or CodeSpectrum.
            int gi = 0;
            var written = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            var metaByGrp = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (row[iName].Trim().Length > 0) { grp = row[iName].Trim(); meta = row; gi = 0; }
                if (grp == null) continue;

                bool x = setX.Contains(grp), y = setY.Contains(grp);
                // Only cases with a known base and a numeric SF are rescaled; other rows are left
                // as they are.
                if ((x || y) && bases.TryGetValue(grp, out var acc)
                    && double.TryParse(row[iSF], NumberStyles.Float, CultureInfo.InvariantCulture, out double sfIn))
                {
                    // A case in both sets uses the X factor; the matching drift case then takes
                    // its own drift factor when one was computed.
                    double f = x ? r.FactorX : r.FactorY;
                    if (x && !double.IsNaN(r.DriftFactorX) && string.Equals(grp, sc.SPXD, StringComparison.OrdinalIgnoreCase)) f = r.DriftFactorX;
                    if (y && !double.IsNaN(r.DriftFactorY) && string.Equals(grp, sc.SPYD, StringComparison.OrdinalIgnoreCase)) f = r.DriftFactorY;
                    // Rows past the end of the base list keep their incoming SF.
                    double newSf = gi < acc.Base.Count ? acc.Base[gi] * f : sfIn;
                    // Round-trip format keeps the SF exact, so ReadBases can later match it
                    // against the LastTag value.
                    row[iSF] = newSf.ToString("R", CultureInfo.InvariantCulture);
                    if (!written.TryGetValue(grp, out var list)) written[grp] = list = new List<double>();
                    list.Add(newSf);
                    metaByGrp[grp] = meta;
                    gi++;
                }

                // Eccentricity is written only on the named row of a listed eccentric case.
                if (iEcc >= 0 && row[iName].Trim().Length > 0 && (exX.Contains(grp) || exY.Contains(grp)))
                    row[iEcc] = (BaseEcc * (exX.Contains(grp) ? r.AjX : r.AjY)).ToString("0.#####", CultureInfo.InvariantCulture);
            }

            if (iNote >= 0)
                foreach (var kv in written)
                {
                    var b = bases[kv.Key];
                    // Tags are written only when every row of the case got a new SF, so SF0 and SF
                    // stay aligned with the table rows.
                    if (b.Base.Count == kv.Value.Count)
                        metaByGrp[kv.Key][iNote] = WithTags(metaByGrp[kv.Key][iNote], b.Base, kv.Value, LengthToM(sap));
                }
            return null;
        }, r);
    }

    private static void Edit(cSapModel sap, string key, Func<List<string>, List<List<string>>, string> edit, SeismicScalingResult r)
    {
        int ret = 0; string txt = "";
        int c = sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref ret, ref txt, ",");
        // Failures add a note and return without throwing; callers detect them through Notes.
        if (c != 0 || string.IsNullOrEmpty(txt)) { r.Notes.Add("⚠ جدولِ «" + key + "» گرفته نشد (کد " + c + ")."); return; }
        var lines = txt.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        var hdr = Split(lines[0]);
        // Short rows are padded to the header width so callbacks can index any column.
        var rows = lines.Skip(1).Select(Split).Select(x => { while (x.Count < hdr.Count) x.Add(""); return x; }).ToList();
        // The callback edits rows in place and returns an error text to stop, or null to write
        // back.
        string err = edit(hdr, rows);
        if (err != null) { r.Notes.Add("⚠ جدولِ «" + key + "» اصلاح نشد: " + err); return; }
        var sb = new StringBuilder();
        sb.Append(string.Join(",", hdr.Select(Q))).Append("\r\n");
        foreach (var row in rows) sb.Append(string.Join(",", row.Select(Q))).Append("\r\n");
        string payload = sb.ToString();
        sap.SetModelIsLocked(false);
        // The table version from the fetch is passed back with the edited CSV.
        int wret = sap.DatabaseTables.SetTableForEditingCSVString(key, ref ret, ref payload, ",");
        if (wret != 0) { r.Notes.Add("⚠ جدولِ «" + key + "» پس داده نشد (کد " + wret + ")."); return; }
        int f = 0, w = 0, e = 0, nw = 0; string m = "";
        int aret = sap.DatabaseTables.ApplyEditedTables(true, ref f, ref w, ref e, ref nw, ref m);
        // A non-zero fatal-error count counts as a failure even when the call itself returns 0.
        if (aret != 0 || f > 0)
            r.Notes.Add("⚠ اعمالِ جدولِ «" + key + "» ناموفق: " + (m ?? "").Trim());
    }

    private static Tuple<List<string>, List<List<string>>> Display(cSapModel sap, string key, string path)
    {
        try
        {
            string[] fields = new string[0];
            int ver = 0;
            // The table is exported to the given path and read back, so a CSV copy stays in the
            // output folder.
            if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref fields, "", ref ver, path, ",") != 0 || !File.Exists(path)) return null;
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            // A header without data rows counts as no table.
            if (lines.Count < 2) return null;
            return Tuple.Create(Split(lines[0]), lines.Skip(1).Select(Split).ToList());
        }
        catch
        {
            return null;
        }
    }

    private static double Shear(Tuple<List<string>, List<List<string>>> t, string caseName, string col)
    {
        if (t == null || string.IsNullOrEmpty(caseName)) return 0;
        int iCase = Col(t, "Output Case"), iCol = Col(t, col);
        double v = 0;
        foreach (var row in t.Item2)
            if (string.Equals(Cell(row, iCase), caseName, StringComparison.OrdinalIgnoreCase)
                && double.TryParse(Cell(row, iCol), NumberStyles.Float, CultureInfo.InvariantCulture, out double f))
                v = Math.Max(v, Math.Abs(f));
        // 0 means missing, which Run treats as "could not read".
        return v;
    }

    private static void WriteReport(string folder, SeismicCases sc, SeismicScalingResult r)
    {
        var inv = CultureInfo.InvariantCulture;
        var csv = new StringBuilder();
        // One line per story with both ratios and both Aj values to three decimals.
        csv.AppendLine("Story,MaxOverAvg_X,Aj_X,MaxOverAvg_Y,Aj_Y");
        foreach (var st in r.Stories)
            csv.AppendLine(string.Format(inv, "{0},{1:0.000},{2:0.000},{3:0.000},{4:0.000}", st.Story, st.RatioX, st.AjX, st.RatioY, st.AjY));
        File.WriteAllText(Path.Combine(folder, "Aj_Stories.csv"), csv.ToString(), Encoding.UTF8);

        var txt = new StringBuilder();
        bool e4 = r.Edition == 4;
        txt.AppendLine(e4 ? "ضریبِ تشدیدِ پیچشِ اتفاقی Aj — ۲۸۰۰ ویرایش ۴ بند ۳-۳-۷-۳، رابطهٔ ۳-۹"
                          : "ضریبِ تشدیدِ پیچشِ اتفاقی Aj — ۲۸۰۰ ویرایش ۵ بند ۳-۹-۴-۳ تبصرهٔ ۲، رابطهٔ ۳-۱۴");
        txt.AppendLine(string.Format(inv, "  X: بیشترین δmax/δavg = {0:0.000} ({1}) ← Aj = {2:0.000} ← خروج‌ازمرکز {3:0.####} روی {4}",
            r.MaxRatioX, r.AjStoryX, r.AjX, BaseEcc * r.AjX, string.Join("، ", sc.EccPatternsX.Concat(sc.EccSpectralX))));
        txt.AppendLine(string.Format(inv, "  Y: بیشترین δmax/δavg = {0:0.000} ({1}) ← Aj = {2:0.000} ← خروج‌ازمرکز {3:0.####} روی {4}",
            r.MaxRatioY, r.AjStoryY, r.AjY, BaseEcc * r.AjY, string.Join("، ", sc.EccPatternsY.Concat(sc.EccSpectralY))));
        txt.AppendLine();
        txt.AppendLine(e4
            ? string.Format(inv, "همپایه‌سازیِ طیف — بند ۳-۴-۱-۴ ِ ویرایش ۴: SF = SF0 × max(1, c·V/Vd0)، c = {0:0.00} ({1})", r.Coefficient, r.CoefficientWhy)
            : "همپایه‌سازیِ طیف — بند ۳-۱۰-۱-۴");
        // Prints shears before and after together with the earlier and the new SF as multiples of
        // SF0.
        txt.AppendLine(string.Format(inv, "  X: V({0}) = {1:0} ، Vd({2}) = {3:0} (SF ِ پیشین = SF0 ×{7:0.0000}) ← SF = SF0 ×{4:0.0000} روی {5} ← پس از آن Vd = {6:0}",
            sc.EX, r.Vx, sc.SPX, r.VdX, r.FactorX, string.Join("، ", sc.SpectralX), r.VdX2, r.CurX));
        txt.AppendLine(string.Format(inv, "  Y: V({0}) = {1:0} ، Vd({2}) = {3:0} (SF ِ پیشین = SF0 ×{7:0.0000}) ← SF = SF0 ×{4:0.0000} روی {5} ← پس از آن Vd = {6:0}",
            sc.EY, r.Vy, sc.SPY, r.VdY, r.FactorY, string.Join("، ", sc.SpectralY), r.VdY2, r.CurY));
        // Drift lines are written only when a separate drift factor was computed.
        if (!double.IsNaN(r.DriftFactorX))
            txt.AppendLine(string.Format(inv, "  دریفتِ X (بند ۳-۱۰-۱-۴-۲): V({0}) = {1:0} ، Vd({2}) = {3:0} ← SF = SF0 ×{4:0.0000} روی {2}",
                sc.EXD, r.VxD, sc.SPXD, r.VdXD, r.DriftFactorX));
        if (!double.IsNaN(r.DriftFactorY))
            txt.AppendLine(string.Format(inv, "  دریفتِ Y (بند ۳-۱۰-۱-۴-۲): V({0}) = {1:0} ، Vd({2}) = {3:0} ← SF = SF0 ×{4:0.0000} روی {2}",
                sc.EYD, r.VyD, sc.SPYD, r.VdYD, r.DriftFactorY));
        // Warnings and notes from every step are appended in the order they were added.
        foreach (string note in r.Notes) txt.AppendLine(note);
        File.WriteAllText(Path.Combine(folder, "Aj_Scaling_Report.txt"), txt.ToString(), Encoding.UTF8);
    }

    private static int Col(Tuple<List<string>, List<List<string>>> t, string name) { return Idx(t.Item1, name); }

    public static int Idx(List<string> hdr, string name)
    {
        // Headers are trimmed and compared case-insensitively; the first match wins and -1 means
        // missing.
        for (int i = 0; i < hdr.Count; i++)
            if (string.Equals(hdr[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Out-of-range indexes, -1 included, read as an empty string.
    /// </summary>
    private static string Cell(List<string> row, int i) { return i < 0 || i >= row.Count ? "" : row[i].Trim(); }

    public static string Q(string v)
    {
        v = v ?? "";
        // Values with a comma or quote are wrapped in quotes and inner quotes doubled; e.g. a"b
        // becomes "a""b".
        return v.IndexOfAny(new[] { ',', '"' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }
    public static List<string> Split(string line)
    {
        var o = new List<string>(); var cur = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            // Inside quotes a doubled quote gives one quote and a single quote ends quoting; e.g.
            // a,"b,""c""" splits into a and b,"c".
            if (q) { if (ch == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } else q = false; } else cur.Append(ch); }
            else if (ch == '"') q = true; else if (ch == ',') { o.Add(cur.ToString()); cur.Clear(); } else cur.Append(ch);
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives an empty last field.
        o.Add(cur.ToString()); return o;
    }
}
