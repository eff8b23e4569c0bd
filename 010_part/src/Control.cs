/*
 * Designs a shallow foundation for an analysed ETABS model and returns an annotated pass/fail
 * result. Run checks the soil inputs, reads supports and load keys through FdData, and sets a
 * starting thickness. It then loops: FdLayout proposes strips, links, pads or a mat; FdSafe builds
 * and analyses that layout in SAFE; Punching, SoilCheck and the SAFE shear results decide whether
 * widths or thickness must grow. The shared userPads dictionary, forceMat and bump carry each
 * round's corrections into the next FdLayout.Make call. After the loop, Run assembles the report
 * tables and messages, writes the punching and shear CSV files beside the SAFE model, and stores
 * summary values on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;

public class Control : IControl
{
    /// <summary>
    /// Fixed release string; no code shown here reads it.
    /// </summary>
    public const string Version = "1.5.0";

    /// <summary>نام و لوگوی تجاری از متغیرِ محیطی؛ بدون آن همان Eldafen است.</summary>
    static string AppName { get { return BrandEnv("APP_BRAND_NAME", "Eldafen"); } }
    /// <summary>
    /// Each property getter reads the environment again, so a change to the variable is picked up
    /// on the next access rather than cached.
    /// </summary>
    static string AppLogo { get { return BrandEnv("APP_BRAND_LOGO", "ELDAFEN"); } }
    /// <summary>
    /// True whenever a brand name other than the default is set; it only changes the wording of the
    /// final drawing-step message.
    /// </summary>
    static bool Standalone { get { return AppName != "Eldafen"; } }
    /// <summary>
    /// Returns the trimmed variable value, or the fallback when the variable is unset, blank or
    /// whitespace. Any exception from the environment lookup also yields the fallback.
    /// </summary>
    static string BrandEnv(string name, string fallback)
    {
        try { string v = Environment.GetEnvironmentVariable(name); return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Every number formatted or parsed here goes through this culture so decimals use a dot
    /// whatever the machine locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public ControlResult Run(ControlContext ctx)
    {
        // ظرفیت و سختیِ بستر از گزارشِ ژئوتکنیکِ طرح — هیچ عددِ «پیش‌فرض» نیست که مهندس نفهمد
        // فرضِ کدام خاک را امضا کرده
        double qa = ctx.GetNumber("AllowableBearing", 0);
        // Both soil values default to 0 so that a missing entry fails the next check instead of
        // quietly using an assumed soil.
        double ks = ctx.GetNumber("SubgradeModulus", 0);
        if (qa <= 0 || ks <= 0) return ControlResult.Failed("ظرفیتِ باربریِ مجازِ خاک (kN/m²) و ضریبِ عکس‌العملِ بستر (kN/m³) را از گزارشِ ژئوتکنیکِ پروژه در فرم وارد کنید. مبحثِ هفتم این دو را به گزارشِ ژئوتکنیک می‌سپارد (بندهای ۷-۴-۳ و ۷-۴-۶-۲؛ مبحثِ نهم ۹-۱۵-۳-۱-۱) و برنامه برایشان عددِ فرضی نمی‌گذارد.");
        // Soil counts as cohesive when the form text contains either Persian word. A cohesive soil
        // changes the settlement limit and whether isolated pads are judged by maximum or average
        // pressure.
        bool clay = (ctx.GetText("SoilType", "") ?? "").Contains("چسبنده") || (ctx.GetText("SoilType", "") ?? "").Contains("رس");
        // The cast returns null when the host did not open an ETABS model, and the next line then
        // stops the run.
        var model = ctx.Etabs.SapModel as ETABSv1.cSapModel;
        if (model == null) return ControlResult.Failed("این پلاگین فایلِ ایتبس (EDB) می‌خواهد.");
        // یکه‌ها: kN، m، C
        model.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        // The RunAnalysis flag is passed through so FdData can run the ETABS analysis before
        // reading reactions.
        FdInput d = FdData.Read(ctx, model, ctx.GetBool("RunAnalysis", true));
        // مدل بی تکیه‌گاه
        if (d.Supports.Count == 0) return ControlResult.Failed("واکنشِ تکیه‌گاهی در مدل پیدا نشد. مدل باید تحلیل شده باشد و پای ستون‌ها و دیوارها مقید باشد؛ اگر پی را در خودِ ایتبس مدل کرده‌اید (فنر)، این پلاگین برای آن نیست.");
        // عددِ فرم، اگر داده شده باشد، بر مقاومتِ فشاریِ بتنِ خوانده‌شده از ایتبس مقدم است
        double fcForm = ctx.GetNumber("Fc", 0);
        // A positive form value overrides the concrete strength read from ETABS, and FcSource
        // records which of the two was used for the report.
        if (fcForm > 0) { d.Fc = fcForm; d.FcSource = "فرم"; }
        ctx.Log("تکیه‌گاه‌ها: " + d.Supports.Count + " (ستون " + d.Supports.Count(s => s.IsColumn) + "، دیوار " + d.WallList.Count + ")، کلیدهای بار: " + d.Keys.Count
            + " (مقاومت " + d.Keys.Count(k => k.Strength) + "، تنشِ مجاز " + d.Keys.Count(k => k.Service)
            + ")؛ ستونِ با مرکزِ جابه‌جا: " + d.ShiftedColumns);
        foreach (string n in d.Notes) ctx.Log("⚠ " + n);
        // Service keys are required for soil pressure and strength keys for punching and shear, so
        // a model lacking either kind cannot be checked.
        if (!d.Keys.Any(k => k.Service)) return ControlResult.Failed("ترکیبِ بارِ سرویس (تنشِ مجاز) در مدل نیست — فشارِ خاک بی آن کنترل نمی‌شود.");
        if (!d.Keys.Any(k => k.Strength)) return ControlResult.Failed("ترکیبِ بارِ مقاومت (طراحی) در مدل نیست.");
        List<FdLoadKey> svcKeys = d.Keys.Where(k => k.Service).ToList(), strKeys = d.Keys.Where(k => k.Strength).ToList();
        // Each delegate returns a support's largest axial load over one key set. Layout sizing
        // uses pSvc, while punching and tie design use pU.
        Func<FdSupport, double> pSvc = s => FdData.Pmax(s, svcKeys), pU = s => FdData.Pmax(s, strKeys);

        // ضخامتِ ابتدایی
        double h = Math.Max(0.30, ctx.GetNumber("MinThicknessMm", 300) / 1000.0);
        // The bar-length floor is optional. Any failure while reading column rebar is swallowed
        // and h stays as set above.
        try
        {
            double longestBar = 0;
            // Each distinct column section is queried once, with names compared
            // case-insensitively.
            foreach (string nm in d.Supports.Where(s => s.IsColumn && !string.IsNullOrEmpty(s.Section)).Select(s => s.Section).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string matLong = "", matConfine = "", rebarSize = "", tieSize = "";
                int pattern = 0, confineType = 0, nC = 0, nR3 = 0, nR2 = 0, n2Ties = 0, n3Ties = 0;
                double colCover = 0, tieSpacing = 0;
                bool toDesign = false;
                // A section is skipped when the API call returns non-zero or reports no bar size,
                // for example a section not set up for reinforcement.
                if (model.PropFrame.GetRebarColumn(nm, ref matLong, ref matConfine, ref pattern, ref confineType, ref colCover, ref nC, ref nR3, ref nR2, ref rebarSize, ref tieSize, ref tieSpacing, ref n2Ties, ref n3Ties, ref toDesign) != 0 || string.IsNullOrEmpty(rebarSize)) continue;
                System.Text.RegularExpressions.Match bm = System.Text.RegularExpressions.Regex.Match(rebarSize, @"(\d+)");
                double db;
                // Only the first run of digits in the size name counts, and only diameters from 10
                // to 40 mm are accepted.
                if (bm.Success && double.TryParse(bm.Groups[1].Value, NumberStyles.Float, Inv, out db) && db >= 10 && db <= 40) longestBar = Math.Max(longestBar, db);
            }
            if (longestBar >= 10)
            {
                double fy = Pos(ctx.GetNumber("Fy", 400), 400);
                // Takes the larger of two length expressions with a 200 mm floor, and the log
                // labels it l_dc. Example: fy 400, fc 25, 20 mm bar gives max(0.24·400/5·20 = 384,
                // max(0.043·400·20 = 344, 200)) = 384 mm. fc below 15 is raised to 15 inside the
                // root.
                double ld = Math.Max(0.24 * fy / Math.Sqrt(Math.Max(15, d.Fc)) * longestBar, Math.Max(0.043 * fy * longestBar, 200));
                double cover = Pos(ctx.GetNumber("CoverBotMm", 75), 75);
                // The bar length plus bottom cover plus 40 mm, in metres and rounded up by
                // FdLayout.Up. Example: (384+75+40)/1000 = 0.499 m before rounding.
                double lower = FdLayout.Up((ld + cover + 40) / 1000.0);
                if (lower > h)
                {
                    h = lower;
                    ctx.Log("حداقل ضخامت پی از طول مهاری میلگرد ستون (Φ" + longestBar.ToString("0", Inv) + "، l_dc=" + ld.ToString("0", Inv) + " mm): " + (h * 1000).ToString("0", Inv) + " mm");
                }
            }
        }
        catch { }
        double ov = Math.Max(0, ctx.GetNumber("OverhangM", 0.5));
        // A value of -1 means the form left the field empty. The floor load then comes from the
        // base floor found in the model, or 0 when that is NaN.
        double dead = ctx.GetNumber("FloorDead", -1), live = ctx.GetNumber("FloorLive", -1);
        string floorSrc = "فرم";
        if (dead < 0 || live < 0)
        {
            floorSrc = string.IsNullOrEmpty(d.BaseFloorSource) ? "صفر (کفی در مدل نبود)" : d.BaseFloorSource;
            if (dead < 0) dead = double.IsNaN(d.BaseFloorDead) ? 0 : d.BaseFloorDead;
            if (live < 0) live = double.IsNaN(d.BaseFloorLive) ? 0 : d.BaseFloorLive;
        }
        // Soil cover is turned into a surface pressure. Example: 1.0 m at 18 kN/m³ gives SoilOver
        // = 18 kN/m².
        double soilOverM = Math.Max(0, ctx.GetNumber("SoilOverM", 0)), soilGamma = Math.Max(0, ctx.GetNumber("SoilGamma", 18));
        var o = new FdSafeOptions
        {
            Fc = d.Fc, Fy = Pos(ctx.GetNumber("Fy", 400), 400), Ks = ks,
            CoverBot = Pos(ctx.GetNumber("CoverBotMm", 75), 75) / 1000.0,
            CoverTop = Pos(ctx.GetNumber("CoverTopMm", 50), 50) / 1000.0,
            Visible = ctx.GetBool("showEtabs", true) && !ctx.GetBool("hideEtabs", false),
            ExePath = ctx.GetText("safePath", ""),
            FloorDead = dead, FloorLive = live, SoilOver = soilOverM * soilGamma,
            WallStiffness = ctx.GetBool("WallStiffness", true), EdgeKsFactor = Math.Max(1.0, Math.Min(2.0, ctx.GetNumber("EdgeKsFactor", 2))),
            ShearRemedy = ShearRemedyOf(ctx.GetText("OneWayShearReinforcement", "") ?? "")
        };
        string remedy = (ctx.GetText("PunchReinforcement", "") ?? "");
        // The punching remedy is chosen by substring tests on the form's Persian text. The
        // cap-only wording gives "cap", a "without" or thickness wording gives "none", and
        // anything else gives "auto".
        string punchRem = remedy.Contains("فقط کتیبه") ? "cap" : (remedy.Contains("بی ") || remedy.Contains("ضخامت") ? "none" : "auto");
        string thickMode = (ctx.GetText("ThicknessMode", "خودکار") ?? "");
        // The fixed and maximum thickness modes need ThicknessMm. The check below fails the run
        // rather than treat 0 as a usable limit.
        string thickModeCs = thickMode.Contains("ثابت") ? "fixed" : (thickMode.Contains("حداکثر") ? "max" : "auto");
        double fixedH = ctx.GetNumber("ThicknessMm", 0) / 1000.0;
        if (thickModeCs != "auto" && fixedH <= 0)
            return ControlResult.Failed("ضخامتِ پی «" + (thickModeCs == "fixed" ? "ثابت" : "حداکثر") + "» انتخاب شده ولی عددِ ضخامت در فرم خالی است. ضخامت را (میلی‌متر) وارد کنید، یا حالت را «خودکار» بگذارید.");

        // The form's choice is kept here because o.ShearRemedy is rewritten each round, with
        // "practice" mapped to "auto".
        string shearRemedy = o.ShearRemedy;
        // At least one round always runs, so lay, sRes, punch and soil are never null after the
        // loop.
        int maxIt = Math.Max(1, (int)ctx.GetNumber("MaxIterations", 6));
        bool atLimit = false; double needH = 0;
        // Example: a model path ending in Tower.EDB with no output folder gives Tower-FND.FDB in
        // the model's own folder.
        string fdb = Path.Combine(string.IsNullOrWhiteSpace(ctx.OutputFolder) ? Path.GetDirectoryName(ctx.ModelPath) : ctx.OutputFolder,
            Path.GetFileNameWithoutExtension(ctx.ModelPath ?? "model") + "-FND.FDB");
        var userPads = new Dictionary<string, double>();
        bool forceMat = false;
        double bump = 0;
        FdLayoutResult lay = null;
        FdSafeResult sRes = null;
        List<FdPunchResult> punch = null;
        Dictionary<string, double[]> soil = null;
        var items = new List<string[]>();
        string workFolder = Path.Combine(string.IsNullOrWhiteSpace(ctx.OutputFolder) ? Path.GetDirectoryName(ctx.ModelPath) : ctx.OutputFolder, "safe-tables");
        // SAFE exchange files are written to a safe-tables subfolder, created here if absent.
        Directory.CreateDirectory(workFolder);
        // شروعِ هوشمند: پیِ پایهٔ کاربر و نتیجهٔ بهینهٔ دلتا، اگر داده شده باشند، حدها و ضخامتِ اولیه را تعیین می‌کنند
        double domSoilLim = 1.001;
        string userBaselineFdb = ctx.GetText("UserBaselineFdb", "") ?? "";
        FdSafe.FdBaselineInfo sb = null;
        string optMode = ctx.GetText("OptimizationMode", "optimize") ?? "";
        bool dominance = string.Equals(optMode, "dominance", StringComparison.OrdinalIgnoreCase);
        double domPunchLim = 1.0;
        double seedH = 0;
        string seedPlatform = (ctx.GetText("DeltaFndType", "") ?? "").Trim().ToLowerInvariant();
        double seedHm = ctx.GetNumber("DeltaFndHMm", 0) / 1000.0;
        // FdSafe stays alive for the whole loop so every round reuses one SAFE session. It is
        // disposed when the block ends.
        using (var safe = new FdSafe(ctx.Log)
        {
            KeepOpen = ctx.GetBool("keepSafeOpen", false), WorkFolder = workFolder
        })
        {
            safe.Start(o);
            if (!string.IsNullOrWhiteSpace(userBaselineFdb) && File.Exists(userBaselineFdb))
            {
                sb = safe.ReadBaseline(userBaselineFdb);
                // A baseline file is used only when it exists and FdSafe reports it as valid.
                if (sb != null && sb.Valid)
                {
                    if (sb.Ks > 500 && ks <= 0) { ks = sb.Ks; o.Ks = ks; }
                    if (dominance)
                    {
                        // In dominance mode the design only has to do no worse than the user's own
                        // foundation. Example: a baseline punching ratio of 1.08 sets domPunchLim
                        // to 1.10, and a baseline soil pressure of 230 against qa 200 sets
                        // domSoilLim to 1.15 + 0.02 = 1.17.
                        if (sb.PunchMax > 1.0) domPunchLim = Math.Max(1.0, sb.PunchMax + 0.02);
                        if (sb.SoilMax > qa && qa > 0) domSoilLim = Math.Max(1.001, sb.SoilMax / qa + 0.02);
                        // In automatic thickness mode, the baseline thickness becomes a maximum so
                        // the result is never thicker than the user's foundation.
                        if (thickModeCs == "auto" && sb.ThicknessM >= 0.30) { thickModeCs = "max"; fixedH = sb.ThicknessM; }
                    }
                }
            }
            // A seed type of "mat" forces a mat from the first round onward.
            if (seedPlatform == "mat") forceMat = true;
            if (seedHm >= 0.30)
            {
                // In dominance mode the seed thickness is capped at the baseline thickness so the
                // start does not already exceed the cap set above.
                seedH = (dominance && sb != null && sb.Valid && sb.ThicknessM >= 0.30)
                    ? Math.Min(seedHm, sb.ThicknessM) : seedHm;
                ctx.Log("شروع هوشمند SAFE از نتیجهٔ بهینهٔ دلتا: سیستم=" + (string.IsNullOrEmpty(seedPlatform) ? "خودکار" : seedPlatform) + "، ضخامت اولیه=" + (seedH * 1000).ToString("0", Inv) + " mm");
            }
            for (int it = 1; it <= maxIt; it++)
            {
                // The layout is rebuilt every round from the same inputs plus the widths
                // accumulated in userPads and the forceMat flag.
                lay = FdLayout.Make(d, qa, h, ov, pSvc, pU, forceMat, userPads);
                // In automatic mode a mat is kept at 0.50 m or at h, whichever is larger.
                if (lay.Mat && thickModeCs == "auto") lay.H = Math.Max(lay.H, Math.Max(0.50, h));
                // ضخامتِ شروع از نتیجهٔ دلتا کفِ ضخامت است
                if (seedH >= 0.30) lay.H = Math.Max(lay.H, seedH);
                // The order matters: the accumulated bump is added and rounded first, then the
                // mode applies its limit. Fixed mode replaces the value, max mode caps it at
                // fixedH, and auto mode caps it at 1.8 m with a warning.
                lay.H = FdLayout.Up(lay.H + bump); if (thickModeCs == "fixed") lay.H = fixedH; else if (thickModeCs == "max") lay.H = Math.Min(lay.H, fixedH); else if (lay.H > 1.8) { lay.H = 1.8; ctx.Log("⚠ ضخامت پی در حالت خودکار به سقف منطقی 180 cm محدود شد؛ در صورت نیاز سیستم پی/دیوار برشی بازبینی شود."); }
                // Marks rounds in which the thickness cannot grow any more: always in fixed mode,
                // and in the other modes once the thickness reaches the cap (with a 1e-6
                // tolerance).
                bool forcedAuto = thickModeCs == "fixed" || (thickModeCs == "max" && lay.H >= fixedH - 0.000001) || (thickModeCs == "auto" && lay.H >= 1.8 - 0.000001);
                o.ShearRemedy = shearRemedy == "practice" ? "auto" : shearRemedy;
                ctx.Log("دورِ " + it + ": " + (lay.Mat ? "گسترده" : (lay.Lines.Count + " نوار" + (lay.Links.Count > 0 ? " + " + lay.Links.Count + " نوارِ مورب" : "") + "، " + lay.Pads.Count + " منفرد")) + "، h = " + F(lay.H * 1000, "0") + " mm");
                sRes = safe.Build(d, lay, o, fdb);
                foreach (string m in sRes.Log) ctx.Log("   SAFE " + m);
                // Punching is computed from equilibrium on this round's SAFE results, not read
                // from SAFE's own punching table.
                punch = Punching(d, lay, o, sRes, punchRem);
                // فشارِ خاک هم باید کنترل شود — پانچ به تنهایی قبولی نیست
                soil = SoilCheck(sRes, qa, clay);
                List<string> fix = new List<string>();
                // Regions over the soil limit, or pads with more than a quarter of the base in
                // tension, are enlarged. The widened width goes into userPads under the key
                // FdLayout uses for that element.
                foreach (var kv in soil.Where(q => q.Value[0] > domSoilLim || q.Value[5] > 0.25))
                {
                    // Width grows with the overstress ratio, with at least 10% growth when tension
                    // is the cause. Example: a strip at ratio 1.2 and width 2.0 m is asked for
                    // Up(2.0·1.2·1.02) = Up(2.448) m.
                    double growth = Math.Max(kv.Value[0], 1.0);
                    if (kv.Value[5] > 0.25) growth = Math.Max(growth, 1.10);
                    var ln = lay.Lines.FirstOrDefault(q => q.Name == kv.Key);
                    // A straight strip is keyed by its axis letter and its coordinate, for example
                    // "X12.50".
                    if (ln != null && !lay.Mat) { userPads[(ln.AlongX ? "X" : "Y") + (ln.Coord).ToString("0.00", Inv)] = FdLayout.Up(ln.B * growth * 1.02); fix.Add(kv.Key + " عریض‌تر"); }
                    var lk = lay.Links.FirstOrDefault(q => q.Name == kv.Key);
                    if (lk != null && !lay.Mat) { userPads[lk.Key] = FdLayout.Up(lk.B * growth * 1.02); fix.Add(kv.Key + " عریض‌تر"); }
                    FdPad pd = lay.Pads.FirstOrDefault(p => "P" + p.S.Id == kv.Key);
                    // For a pad both sides grow, so the factor is the square root of the ratio.
                    // Example: ratio 1.21 gives √1.21 = 1.1, so a 2.0 m pad is asked for
                    // Up(2.0·1.1·1.02) = Up(2.244) m.
                    if (pd != null) { userPads["P" + pd.S.Id] = FdLayout.Up(Math.Max(pd.Bx, pd.By) * Math.Sqrt(growth) * 1.02); fix.Add(kv.Key + " بزرگ‌تر"); }
                }
                bool soilBad = soil.Any(q => q.Value[0] > domSoilLim);
                if (soilBad && lay.Mat) fix.Add("گسترده — فشار هنوز بیش از مجاز");
                // A trial layout with the enlarged widths is built. If FdLayout would already turn
                // it into a mat, later rounds are forced to a mat.
                if (!lay.Mat && fix.Count > 0 && FdLayout.Make(d, qa, h, ov, pSvc, pU, false, userPads).Mat) { forceMat = true; fix.Add("تبدیل به گسترده"); }
                // e1 and b1 are the ratios after local remedies and e2 and b2 the plain-concrete
                // ratios. Only e1 and b1 decide whether the thickness must grow.
                double e1 = punch.Count > 0 ? punch.Max(p => p.Final) : 0, e2 = punch.Count > 0 ? punch.Max(p => p.Ratio) : 0;
                double b1 = sRes.Shear.Keys.Count > 0 ? sRes.Shear.Keys.Max(k => sRes.ShearFinal(k)) : 0, b2 = sRes.Shear.Values.Count > 0 ? sRes.Shear.Values.Max(v => v[2]) : 0;
                bool pBad = e1 > domPunchLim || b1 > 1.0;
                if (pBad)
                {
                    // پانچ یا برشِ یک‌طرفه قبول نیست؛ عمقِ مفید و ضخامت باید رشد کند
                    double neededSf = Math.Max(0.10, lay.H - o.CoverBot - 0.02) * (Math.Max(Math.Pow(Math.Max(e1, 1.0), 0.6), Math.Max(b1, 1.0)) - 1.0);
                    // Each round's step is at least 0.05 m and at most 0.15 m once a seed is used
                    // or H is 0.50 or more, otherwise at most 0.25 m. In the example above H is
                    // 0.60, so the step is min(0.15, Up(0.086)).
                    double stp = Math.Min((seedH >= 0.30 || lay.H >= 0.50) ? 0.15 : 0.25, Math.Max(0.05, FdLayout.Up(neededSf)));
                    needH = FdLayout.Up(lay.H + Math.Max(0.05, neededSf));
                    // At the thickness limit no step is added and atLimit is set, so the loop can
                    // stop with the remaining shortfall reported. In max mode the step is reduced
                    // to the room left below fixedH.
                    if (forcedAuto) atLimit = true; else { if (thickModeCs == "max") stp = Math.Min(stp, FdLayout.Up(fixedH - lay.H)); bump += stp; fix.Add("ضخامت +" + F(stp * 1000, "0") + " mm"); }
                }
                else atLimit = false;
                // One row per round for the convergence table. A plain-concrete ratio is shown in
                // brackets only when it exceeds the final ratio by more than 0.005.
                items.Add(new[] { it.ToString(), lay.Mat ? "گسترده" : "نواری", F(lay.H * 1000, "0"), F((soil.Values.Count > 0 ? soil.Values.Max(v => v[0]) : 0), "0.00"),
                    F(e1, "0.00") + (e2 > e1 + 0.005 ? " (بتنِ تنها " + F(e2, "0.00") + ")" : ""),
                    F(b1, "0.00") + (b2 > b1 + 0.005 ? " (بتنِ تنها " + F(b2, "0.00") + ")" : ""),
                    fix.Count == 0 ? "همگرا" : string.Join("، ", fix.ToArray()) });
                // No corrections this round means the layout has converged.
                if (fix.Count == 0) break;
                // An overstressed mat with punching and shear passing cannot be improved by the
                // loop, so it stops here.
                if (soilBad && lay.Mat && !pBad) break;
            }
        }

        int spans = lay.Lines.Count + lay.Links.Count;
        string foundType = lay.Mat ? "mat" : (spans > 0 ? "strip" : "isolated");
        // The allowed uniform settlement depends on the soil kind and on the final foundation
        // type: mat, strip when any strip or link exists, and isolated otherwise.
        double sUni = FdCode7.UniformSettlement(clay, foundType);
        double sMax = sRes.Uz.Values.Count > 0 ? sRes.Uz.Values.Max() : 0;
        // Maximum settlement must not exceed the uniform limit, differential settlement must stay
        // within half of it, and rotation must not exceed 0.0033, each with a small tolerance.
        bool setOk = sMax <= sUni + 1e-6 && sRes.DiffMax <= sUni / 2.0 + 1e-6 && sRes.BetaMax <= 0.0033 + 1e-9;
        // Transfer passes only when every SAFE transfer error is 1% or less, every load key
        // appears in the transfer table, and non-envelope keys whose ETABS comparison exists and
        // is not NaN are also within 1%.
        bool transferOk = sRes.Transfer.Values.All(v => v[2] <= 0.01) && d.Keys.All(k => sRes.Transfer.ContainsKey(k)) && d.Keys.Where(k => string.IsNullOrEmpty(k.Step)).All(k => { double[] a; return !d.EtabsCheck.TryGetValue(k.Key, out a) || double.IsNaN(a[2]) || a[2] <= 0.01; });
        bool soilOk = soil.Values.All(v => v[0] <= domSoilLim && v[5] <= 0.25);
        double pMax = punch.Count > 0 ? punch.Max(p => p.Final) : 0, pPlain = punch.Count > 0 ? punch.Max(p => p.Ratio) : 0;
        bool punchOk = pMax <= domPunchLim;
        bool shearOk = sRes.Shear.Keys.All(k => sRes.ShearFinal(k) <= 1.0);
        // The final verdict also needs the 0.30 m minimum thickness to hold.
        bool ok = soilOk && punchOk && shearOk && setOk && transferOk && lay.H >= 0.30 - 1e-9;
        // The concrete volume compared with the baseline is the SAFE footing area times the final
        // thickness.
        string dominanceInfo = sb != null && sb.Valid
            ? " | مقایسه با پی کاربر (" + Path.GetFileName(userBaselineFdb) + "): ضخامت " + F(sb.ThicknessM * 1000, "0") + " → " + F(lay.H * 1000, "0") + " mm، بتن "
              + F(sb.ConcreteM3, "0.0") + " → " + F(sRes.FootingArea * lay.H, "0.0") + " m³"
            : "";
        var res = ControlResult.Ok(
            "فونداسیونِ " + (lay.Mat ? "گسترده" : (spans > 0 ? "نواری (" + spans + " نوار" + (lay.Links.Count > 0 ? "، " + lay.Links.Count + " تای آن مورب" : "") + (lay.Pads.Count > 0 ? "، " + lay.Pads.Count + " منفرد" : "") + ")" : "منفرد")) + " به ضخامتِ " + F(lay.H * 1000, "0") + " mm در SAFE ساخته، تحلیل و طراحی شد — "
            + (ok ? "کنترل‌ها قبول." : "⚠ بعضی کنترل‌ها قبول نیستند.") + dominanceInfo + " | مدلِ SAFE: " + Path.GetFileName(sRes.FdbPath) + " در پوشهٔ خروجی.");
        // res.Passed carries the verdict even though the result was created through
        // ControlResult.Ok.
        res.Passed = ok;

        // ── ضمیمهٔ مستندات — جدول‌هایی که تکیه‌گاه‌ها، ضخامت و خروجی SAFE را به هم وصل می‌کنند
        var tTransfer = new ResultTable("وارسیِ انتقالِ واکنش‌ها از ایتبس به SAFE — جمعِ تکیه‌گاه‌ها در برابرِ Base Reactions ِ ایتبس، و بارِ خوانده‌شده از جدولِ SAFE (kN)",
            new[] { "ترکیب", "نوع", "FZ ِ Base Reactions ِ ایتبس", "ΣFZ ِ تکیه‌گاه‌ها", "ΣFZ ِ واردشده به SAFE", "بیشترین اختلاف (FZ، MX، MY)", "عکس‌العملِ خاک در SAFE / مورد انتظار", "وضعیت" });
        foreach (FdLoadKey k in d.Keys)
        {
            // Missing lookups leave the arrays null, and each column then shows a dash.
            double[] etabs; d.EtabsCheck.TryGetValue(k.Key, out etabs);
            double[] sf; sRes.Transfer.TryGetValue(k, out sf);
            double[] eq; sRes.Equil.TryGetValue(k, out eq);
            bool env = !string.IsNullOrEmpty(k.Step);
            // A key missing from SAFE counts as a 100% error so its row is marked NG. The ETABS
            // comparison is ignored for envelope keys.
            double worst = Math.Max(sf != null ? sf[2] : 1, (!env && etabs != null && !double.IsNaN(etabs[2]) ? etabs[2] : 0));
            tTransfer.AddRow(k.Label, (k.Strength ? "مقاومت" : "") + (k.Service ? (k.Strength ? "+" : "") + "تنشِ مجاز" : "") + (k.Lateral ? " (جانبی)" : ""),
                etabs != null ? (env ? "پوش (" + F(etabs[1], "0") + ")" : F(etabs[1], "0.0")) : "—", etabs != null ? F(etabs[0], "0.0") : "—",
                sf != null ? F(sf[1], "0.0") : "—", F(worst * 100, "0.00") + "%",
                eq != null && !double.IsNaN(eq[1]) ? F(Math.Abs(eq[1]), "0") + " / " + F(eq[0], "0") : "—",
                worst <= 0.01 ? "OK" : "NG");
        }
        res.AddTable(tTransfer);
        var tSupp = new ResultTable("تکیه‌گاه‌ها — جای واقعیِ ستون (لبهٔ ثابت: Cardinal Point + Joint Offset)، ابعاد و بیشترین بار",
            new[] { "گره", "گره X، Y (m)", "مرکزِ ستون X، Y (m)", "جابه‌جایی (m)", "مقطع / ابعاد (m)", "لبهٔ ثابت", "دیوار", "P سرویس (kN)", "Pu (kN)" });
        // Rows are sorted by node Y, then X, so they read row by row across the plan.
        foreach (FdSupport s in d.Supports.OrderBy(q => q.NY).ThenBy(q => q.NX))
            tSupp.AddRow(s.Id, F(s.NX, "0.000") + "، " + F(s.NY, "0.000"), F(s.X, "0.000") + "، " + F(s.Y, "0.000"),
                F(Math.Sqrt((s.X - s.NX) * (s.X - s.NX) + (s.Y - s.NY) * (s.Y - s.NY)), "0.000"),
                s.IsColumn ? s.Section + " " + F(s.Cx, "0.00") + "×" + F(s.Cy, "0.00") + (s.Circular ? " (دایره ← مربعِ هم‌مساحت)" : "") : "—",
                string.Join(" ", new[] { s.FixXm ? "−X" : "", s.FixXp ? "+X" : "", s.FixYm ? "−Y" : "", s.FixYp ? "+Y" : "" }.Where(x => x != "").ToArray()),
                s.OnWall ? s.WallCount.ToString() : "", F(pSvc(s), "0"), F(pU(s), "0"));
        res.AddTable(tSupp);
        var tLoop = new ResultTable("حلقهٔ همگرایی", new[] { "دور", "نوع", "h (mm)", "نسبتِ فشارِ خاک به مجاز", "پانچ (نسبت)", "برشِ یک‌طرفه (نسبت)", "اصلاح" });
        foreach (string[] r in items) tLoop.AddRow(r.Cast<object>().ToArray());
        res.AddTable(tLoop);
        var tLines = new ResultTable("هندسهٔ شالوده (" + lay.Why + ")", new[] { "نوار/پی", "امتداد", "از (m)", "تا (m)", "عرض (m)", "h (mm)" });
        // Areas are listed in SAFE order. An index present in AreaPoly is a polygon, and it is
        // matched to a link by name to show its end points.
        for (int i = 0; i < sRes.Areas.Count; i++)
        {
            var kv = sRes.Areas[i];
            FdLink lk = sRes.AreaPoly.ContainsKey(i) ? lay.Links.FirstOrDefault(k => k.Name == kv.Key) : null;
            if (lk != null) tLines.AddRow(kv.Key, lk.AlongX ? "X (مورب)" : "Y (مورب)", F(lk.X0, "0.00") + "، " + F(lk.Y0, "0.00"), F(lk.X1, "0.00") + "، " + F(lk.Y1, "0.00"), F(lk.B, "0.00") + " × " + F(lk.Length, "0.00"), F(lay.H * 1000, "0"));
            else tLines.AddRow(kv.Key, "—", F(kv.Value[0], "0.00") + "، " + F(kv.Value[1], "0.00"), F(kv.Value[2], "0.00") + "، " + F(kv.Value[3], "0.00"), F(kv.Value[2] - kv.Value[0], "0.00") + " × " + F(kv.Value[3] - kv.Value[1], "0.00"), F(lay.H * 1000, "0"));
        }
        res.AddTable(tLines);
        if (lay.Links.Count > 0)
        {
            var tLinks = new ResultTable("نوارهای مورب — ستون‌های با افست (محور از مرکزِ ستون‌ها؛ ستون‌های تا ۱۰ سانت از خطِ دو سر یک نوارِ صاف، بقیه در محلِ ستون شکسته)",
                new[] { "نوار", "امتداد", "ستون‌ها", "زاویه با محور (درجه)", "طول (m)", "عرض (m)" });
            foreach (FdLink lk in lay.Links)
                tLinks.AddRow(lk.Name, lk.AlongX ? "X" : "Y", string.Join("، ", lk.Pts.Select(p => p.Id).ToArray()), F(lk.SkewDeg, "0.0"), F(lk.Length, "0.00"), F(lk.B, "0.00"));
            res.AddTable(tLinks);
            res.AddMessage("ستون‌هایی که با ردیفشان هم‌خط نبودند (اختلاف بیش از ۰٫۳ m) با **" + lay.Links.Count + " نوارِ مورب** به همسایه‌شان وصل شدند، نه با پیِ منفرد — پیِ نواری با پیِ منفرد قاطی نمی‌شود. جدولِ «نوارهای مورب» ستون‌ها و زاویهٔ هر نوار را دارد.");
        }
        if (!lay.Mat && spans > 0 && lay.Pads.Count > 0)
            res.AddMessage("⚠ **" + lay.Pads.Count + " تکیه‌گاه به هیچ نواری وصل نشد** و پیِ منفرد گرفت (" + string.Join("، ", lay.Pads.Select(p => p.S.Id).ToArray()) + ") — چیدمان را بازبینی کنید.");
        // Only checked for strip layouts. A column reached by strips in one direction only is
        // listed with that direction.
        if (!lay.Mat && spans > 0)
        {   // ستونِ تنها در یک امتداد — نوار در امتدادِ دیگر یا پیِ منفرد
            // Tells whether support s lies on any straight strip or link along X (al true) or
            // along Y.
            Func<FdSupport, bool, bool> on = (s, al) => lay.Lines.Any(l => l.AlongX == al && l.Pts.Contains(s)) || lay.Links.Any(l => l.AlongX == al && l.Pts.Contains(s));
            var one = d.Supports.Where(s => s.IsColumn && on(s, true) != on(s, false)).ToList();
            if (one.Count > 0) res.AddMessage("ℹ " + one.Count + " ستون فقط در یک امتداد نوار دارد (" + string.Join("، ", one.Select(s => s.Id + (on(s, true) ? " ← X" : " ← Y")).ToArray()) + ")؛ در امتدادِ دیگر ستونی در مخروطِ ۳۰ درجه نبود. اگر بستنِ دوطرفه لازم است (۷-۴-۷-۳)، کلاف یا نوار در آن امتداد اضافه کنید.");
        }
        var tSoil = new ResultTable("فشارِ خاک زیرِ ترکیب‌های تنشِ مجاز — مبحث ۷: جدولِ ۷-۴-۵ (متوسط/حداکثر)، ۷-۴-۵-۱-۳ و جدولِ ۷-۴-۷ (لرزه‌ای ×۱٫۵ جز با ضریبِ کاهنده، ۷-۴-۵-۳-۶)، ۷-۴-۵-۱-۸ (کشش ≤ ۱/۴)",
            new[] { "نوار/پی", "معیار", "تنش (kN/m²)", "مجاز (kN/m²)", "نسبت", "ترکیب", "بیشینهٔ نقطه‌ای (kN/m²)", "کسرِ کششی", "وضعیت" });
        // Rows are ordered with the worst ratio first. Index 6 picks the maximum-or-average label
        // and index 3 is the SAFE combination number.
        foreach (var kv in soil.OrderByDescending(q => q.Value[0]))
        {
            tSoil.AddRow(kv.Key, kv.Value[6] > 0 ? "حداکثر" : "متوسط", F(kv.Value[1], "0.0"), F(kv.Value[2], "0"), F(kv.Value[0], "0.00"),
                sRes.SoilCombo.ContainsKey(kv.Key) ? Combo(d, kv.Value[3]) : Combo(d, kv.Value[3]), F(kv.Value[4], "0.0"),
                kv.Key.StartsWith("P") ? F(kv.Value[5] * 100, "0") + "%" : "—", kv.Value[0] <= 1.001 && kv.Value[5] <= 0.25 ? "OK" : "NG");
        }
        res.AddTable(tSoil);
        var tP = new ResultTable("برشِ دوطرفه (پانچ) — مبحث ۹: مقطعِ بحرانی d/2 (۹-۸-۵-۲)، vc ِ رابطهٔ ۹-۸-۲۰، γv ِ ۹-۱۰-۶-۴-۵ با Vu = Pu − q·A از تعادل؛ ستونِ SAFE فقط برای مقایسه",
            new[] { "ستون", "X، Y (m)", "محل", "b0 (m)", "d (m)", "Vu (kN)", "vu (kN/m²)", "φvc (kN/m²)", "نسبتِ بتنِ تنها", "ترکیب", "SAFE (محل، نسبت)", "راهِ حل (۹-۸-۵-۴ / ۹-۱۰-۶-۶-۵)", "نسبتِ نهایی", "وضعیت" });
        foreach (FdPunchResult p in punch.OrderByDescending(q => q.Ratio))
        {
            // When SAFE reports a punching row for the column, index 4 holding "Not" means SAFE
            // did not compute it. Otherwise indices 6 and 3 are shown for comparison only.
            string[] v; sRes.PunchBySupport.TryGetValue(p.S.Id, out v);
            // Beam-action rows have no punching values; the strip's one-way shear check covers
            // them.
            if (p.Kind == "Beam action") tP.AddRow(p.S.Id, F(p.S.X, "0.00") + "، " + F(p.S.Y, "0.00"), "نوارِ باریک (کارِ تیری)", "—", "—", "—", "—", "—", "—", "—", "—", "—", "—", "در برشِ یک‌طرفه");
            else tP.AddRow(p.S.Id, F(p.S.X, "0.00") + "، " + F(p.S.Y, "0.00"), p.Kind + " (" + p.SafeLocation + ")", F(p.B0, "0.000"), F(p.D, "0.000"),
                F(p.Vu, "0"), F(p.Vmax, "0"), F(p.PhiVc, "0"), F(p.Ratio, "0.00"), p.Combo,
                v == null ? "—" : (v[4].IndexOf("Not", StringComparison.OrdinalIgnoreCase) >= 0 ? "حساب نکرد" : v[6] + " " + v[3]),
                p.Remedy == "" ? "لازم نیست" : p.RemedyText, F(p.Final, "0.00"), p.Final <= 1.0 ? "OK" : "NG");
        }
        res.AddTable(tP);
        var tS = new ResultTable("برشِ یک‌طرفه در فاصلهٔ d از بَرِ ستون (۹-۸-۴؛ بی خاموت رابطهٔ ۹-۸-۱۳ با λs = ۱ طبقِ ۹-۱۵-۲-۵-۲؛ نوارِ پیِ نواری با خاموت: ۹-۸-۱۲ + Vs ِ ۹-۸-۱۶، Av,min ِ ۹-۱۱-۵-۲-۲-۳، فاصله ۹-۱۱-۶-۵-۳؛ φ = ۰٫۷۵)",
            new[] { "نوار", "Vu (kN)", "φVc (kN)", "نسبتِ بتنِ تنها", "محل (m)", "As کششی (mm²)", "خاموت", "راهِ حلِ گسترده", "نسبتِ نهایی", "وضعیت" });
        // Strip rows are sorted by plain-concrete ratio. Index 6 above zero means the strip takes
        // stirrups, and indices 7 to 9 feed the stirrup sizing.
        foreach (var kv in sRes.Shear.OrderByDescending(q => q.Value[2]))
        {
            double[] v = kv.Value;
            string sw = v[6] > 0 ? Stirrups(v[7], v[8], v[9], o.Fc, o.Fy) : "لازم نیست";
            var fx = sRes.ShearFix.Where(q => q.Strip == kv.Key).ToList();
            // ShearFinal gives the ratio after any remedy and decides OK or NG, not the plain
            // ratio in v[2].
            double fin = sRes.ShearFinal(kv.Key);
            tS.AddRow(kv.Key, F(v[0], "0"), F(v[1], "0"), F(v[2], "0.00"), F(v[3], "0.00") + "," + F(v[4], "0.00"), F(v[5], "0"),
                sw, fx.Count == 0 ? (v[2] <= 1.0 || v[6] > 0 ? "لازم نیست" : "—") : string.Join(" | ", fx.Select(q => ShearFixText(q, o)).ToArray()),
                F(fin, "0.00"), fin <= 1.0 ? "OK" : "NG");
        }
        res.AddTable(tS);
        var tSt = new ResultTable("میلگردِ خمشیِ لازم از طراحیِ نواریِ SAFE (بیشینه در عرضِ نوار، mm²) — حداقلِ ۰٫۰۰۱۸Ag (۹-۱۵-۳-۱-۷) را foundationplan اعمال می‌کند", new[] { "نوار", "بالا", "پایین" });
        foreach (var kv in sRes.Steel.OrderBy(q => q.Key)) tSt.AddRow(kv.Key, F(kv.Value[0], "0"), F(kv.Value[1], "0"));
        res.AddTable(tSt);
        if (sRes.StripM.Count > 0)
        {   // لنگرِ نواریِ SAFE در ترکیب‌های مقاومت
            var tM = new ResultTable("لنگرِ نوارهای طراحی در ترکیب‌های مقاومت (kN·m در عرضِ نوار، Strip Forces ِ SAFE)", new[] { "نوار", "بیشترین مثبت", "بیشترین منفی" });
            foreach (var kv in sRes.StripM.OrderBy(q => q.Key)) tM.AddRow(kv.Key, F(kv.Value[0], "0"), F(kv.Value[1], "0"));
            res.AddTable(tM);
        }
        var tD = new ResultTable("نشست و چرخش زیرِ ترکیب‌های سرویسِ ثقلی (فنرِ خاک) — مبحث ۷: جدولِ ۷-۴-۲ ("
            + (clay ? "رس" : "ماسه") + "، " + (foundType == "mat" ? "گسترده" : (foundType == "strip" ? "نواری" : "منفرد")) + ")، ۷-۴-۴-۲ (غیریکنواخت = نصف)، جدولِ ۷-۴-۳",
            new[] { "کنترل", "مقدار", "مجاز", "وضعیت" });
        tD.AddRow("نشستِ یکنواختِ بیشینه (mm)", F(sMax, "0.0"), F(sUni, "0"), sMax <= sUni ? "OK" : "NG");
        tD.AddRow("نشستِ غیریکنواخت بینِ ستون‌های مجاور (mm)", F(sRes.DiffMax, "0.0"), F(sUni / 2, "0"), sRes.DiffMax <= sUni / 2 ? "OK" : "NG");
        // Rotation is shown as 1/x. Example: β 0.002 prints as 1/500 against the 1/303 limit.
        tD.AddRow("چرخش β (حدِ ترکِ غیرسازه‌ای)", sRes.BetaMax > 0 ? "1/" + F(1 / sRes.BetaMax, "0") : "0", "1/" + F(1 / 0.0033, "0"), sRes.BetaMax <= 0.0033 ? "OK" : "NG");
        tD.AddRow("چرخش β (حدِ خرابی، با اسکلت)", sRes.BetaMax > 0 ? "1/" + F(1 / sRes.BetaMax, "0") : "0", "1/" + F(1 / 0.0067, "0"), sRes.BetaMax <= 0.0067 ? "OK" : "NG");
        res.AddTable(tD);
        var tDis = new ResultTable("نشستِ نسبی و چرخش بینِ ستون‌های مجاور", new[] { "خط", "ستون‌ها", "Δ نشست (mm)", "فاصله (m)", "β" });
        foreach (string[] v in sRes.Distortion.OrderBy(q => q[0])) tDis.AddRow(v.Cast<object>().ToArray());
        res.AddTable(tDis);
        // Ties returns an empty table when the layout has no pads, and the table is then left out.
        var tTie = Ties(d, lay, pU, o.Fy);
        if (tTie.Rows.Count > 0) res.AddTable(tTie);

        res.AddMessage("داده‌های ایتبس: " + d.Supports.Count + " تکیه‌گاه و " + d.Keys.Count + " ترکیب (" + d.Keys.Count(k => k.Strength) + " مقاومت از " + d.StrengthSource + "، "
            + d.Keys.Count(k => k.Service) + " تنشِ مجاز از " + d.ServiceSource + "؛ ترکیب‌های طیفی با گامِ Max و Min جدا). "
            + (transferOk ? "جمعِ بارِ واردشده به SAFE در همهٔ ترکیب‌ها با جمعِ واکنش‌های ایتبس یکی است (اختلافِ FZ و لنگرِ کل کمتر از ۱٪)." : "⚠ **جمعِ بارِ SAFE در بعضی ترکیب‌ها با ایتبس نمی‌خواند** — جدولِ «وارسیِ انتقال» را ببینید."));
        if (d.Keys.Any(k => !string.IsNullOrEmpty(k.Step)))
            res.AddMessage("ℹ ترکیب‌های طیفی پوش‌اند (گامِ Max و Min): پوشِ واکنشِ هر تکیه‌گاه با پوشِ برشِ پایه جمع‌پذیر نیست، پس برای آن‌ها فقط برابریِ «تکیه‌گاه‌های ایتبس = بارِ SAFE» سنجیده شد.");
        if (d.ShiftedColumns > 0)
            res.AddMessage("مرکزِ " + d.ShiftedColumns + " ستون با گرهٔ ایتبس فرق دارد (لبهٔ ثابت؛ بیشترین " + F(d.MaxShift * 1000, "0") + " mm). بارِ این ستون‌ها در مرکزِ واقعی گذاشته و لنگرشان به همان نقطه منتقل شد؛ پی از لبهٔ بیرونیِ ثابت (مرزِ زمین) بیرون نمی‌زند" + (lay.Bounded ? "" : "") + " و نوار و پیِ ستونِ مرزی از همان لبه به داخل است.");
        if (d.WallList.Count > 0)
            res.AddMessage("بارِ " + d.WallList.Count + " تکهٔ دیوار (ایتبس آن را فقط در گره‌های پای هر تکه می‌دهد) با همان برآیند و لنگر به‌صورتِ بارِ خطیِ ذوزنقه‌ای در " + sRes.WallStations + " نقطه در طولِ دیوار گذاشته شد؛ پانچ برای دیوار نیست. "
                + (sRes.WallBeams.Count > 0 ? "**سختیِ دیوار:** روی خطِ " + sRes.WallBeams.Count + " تکه تیرِ معادلِ بی‌وزن به مقطعِ ضخامتِ دیوار × ارتفاعِ طبقهٔ اول (" + F(d.FirstStoryH, "0.00") + " m) با E ِ بتنِ دیوار × ضریبِ سختیِ درون‌صفحهٔ همان دیوار در مدلِ ایتبس (" + string.Join("، ", sRes.WallBeams.Select(b => F(b[3] / 1e6, "0.0")).Distinct().ToArray()) + " GPa) گذاشته شد؛ پی زیرِ دیوار آزادانه خم نمی‌شود. بار و وزنِ دیوار همان واکنش‌های ایتبس است." : (!o.WallStiffness ? "سختیِ دیوار در SAFE نیست (تیکِ «سختیِ دیوار» خاموش است)، پس خمشِ پیِ زیرِ دیوارهای بلند محافظه‌کارانه است." : "⚠ دیواری روی پی نبود که تیرِ معادلِ سختی بگیرد.")));
        // بارِ خودِ پی و کفِ روی را SAFE از خودِ هندسه و بتن می‌سازد؛ اینجا فقط عدد و مبنا گزارش می‌شود
        res.AddMessage("وزنِ خودِ پی " + F(sRes.FootingWeight, "0") + " kN (۲۴٫۵ kN/m³، مبحث ۶ جدولِ پ۶-۲-۲) با ضریبِ مردهٔ هر ترکیب. "
            + (lay.Mat ? "بارِ کفِ روی گسترده: مرده " + F(o.FloorDead, "0.0") + " و زنده " + F(o.FloorLive, "0.0") + " kN/m² (" + floorSrc + ")، با ضریبِ مرده و زندهٔ هر ترکیب. " : "")
            + (o.SoilOver > 0 ? "خاکِ رویِ پی " + F(o.SoilOver, "0.0") + " kN/m² (" + F(soilOverM, "0.00") + " m × " + F(soilGamma, "0.0") + " kN/m³)." : "خاکِ رویِ پی صفر گذاشته شد (عمقِ خاکِ رویِ پی در فرم صفر است)."));
        res.AddMessage("Ec = 4700√fc (۹-۳-۶-۱ ب)، ν = ۰٫۲ (۹-۳-۷-۱)، fc = " + F(d.Fc, "0.#") + " MPa (" + d.FcSource + ")، پوششِ پایین " + F(o.CoverBot * 1000, "0") + " و بالا " + F(o.CoverTop * 1000, "0") + " mm (جدولِ ۹-۴-۶)؛ فنرِ خاکِ خطی ks = " + F(ks, "0") + " kN/m³ (۷-۴-۶-۱).");
        // The trial flag is copied into the result so later steps can see the soil values are not
        // from a report.
        bool soilTrial = ctx.GetBool("SoilTrial", false);
        if (soilTrial) res.AddMessage("⚠ **qa = " + F(qa, "0") + " kN/m² و ks = " + F(ks, "0") + " kN/m³ آزمایشی‌اند**، نه از گزارشِ ژئوتکنیک. ابعاد، ضخامت، فشار و نشستِ این پی برای اجرا معتبر نیست؛ پس از گرفتنِ گزارشِ ژئوتکنیک با عددهای آن دوباره اجرا کنید.");
        res.Set("SoilTrial", soilTrial);
        res.AddMessage("خاک: " + (clay ? "صرفاً چسبنده (رس)" : "دانه‌ای (ماسه)") + (soilTrial ? " (آزمایشی)" : "") + "، qa = " + F(qa, "0") + " kN/m²؛ در ترکیب‌های زلزله/بادِ بی‌ضریبِ کاهنده " + F(qa * 1.5, "0")
            + " (جدولِ ۷-۴-۷). ترکیب‌های مبحثِ ششم با 0.7E و 0.75W ضریبِ کاهنده دارند و طبقِ ۷-۴-۵-۳-۶ افزایش نمی‌گیرند. نوار و گسترده انعطاف‌پذیرند و با تنشِ متوسط سنجیده می‌شوند (جدولِ ۷-۴-۵ و ۷-۴-۵-۱-۹)؛ گسترده در باندِ هر نوارِ X جدا.");
        if (!soilOk)
            res.AddMessage("⚠ **فشارِ خاک در " + soil.Count(q => q.Value[0] > 1.001 || q.Value[5] > 0.25) + " ناحیه قبول نیست** — " + (lay.Mat ? "پیِ گسترده هم کافی نیست؛ با مشاورِ ژئوتکنیک (بهسازی یا شمع) تصمیم بگیرید." : "تعدادِ دورها را بیشتر کنید."));
        if (sRes.Uplift > 0.5 && lay.Mat) res.AddMessage("⚠ در بعضی ترکیب‌ها خاک کشش دارد (تا " + F(sRes.Uplift, "0.0") + " kN/m²، یعنی بلند شدنِ پی). فنرِ خطی کشش را می‌پذیرد؛ در SAFE تحلیلِ «Allow Uplift» را برای این ترکیب‌ها بررسی کنید.");
        // Reported only for fixed or maximum thickness. Either the limit held, with local remedies
        // noted, or the design failed at the limit and needH gives an estimate of the thickness
        // needed.
        if (thickModeCs != "auto")
            res.AddMessage(!atLimit
                ? "ضخامتِ پی " + F(lay.H * 1000, "0") + " mm است — " + (thickModeCs == "fixed" ? "همان ضخامتِ ثابتِ فرم؛ برنامه آن را عوض نکرد" : "حداکثرِ فرم " + F(fixedH * 1000, "0") + " mm رعایت شد")
                    + (sRes.ShearFix.Any(q => q.Remedy > 0) || punch.Any(p => p.Remedy == "Stirrups" || p.Remedy == "Cap") ? "، و کمبودها با راهِ حلِ موضعی (کتیبه، خاموت، آرماتور) جبران شد." : ".")
                : "⚠ **با ضخامتِ " + (thickModeCs == "fixed" ? "ثابتِ" : "حداکثرِ") + " " + F(fixedH * 1000, "0") + " mm (فرم) پی قبول نیست** — حتی با کتیبه، خاموت و آرماتورِ اضافه. ضخامتِ لازم حدودِ " + F(needH * 1000, "0") + " mm است؛ قیدِ ضخامت را بازبینی کنید یا ابعادِ ستون/مقطع را.");
        // حداقلِ ضخامتِ پی — ۹-۱۵-۳-۱-۲: پی نباید کمتر از ۳۰۰ mm باشد
        if (lay.H < 0.30 - 1e-9)
            res.AddMessage("⚠ **ضخامتِ پی کمتر از حداقلِ ۳۰۰ mm است** (۹-۱۵-۳-۱-۲).");
        if (!punchOk)
            res.AddMessage("⚠ **برشِ پانچ قبول نیست** (بیشینه " + F(pMax, "0.00") + ") حتی بعد از " + items.Count + " دور — تعدادِ دورها یا ابعادِ ستون را بازبینی کنید.");

        // ستون‌هایی که پانچشان با خاموت یا کتیبهٔ برشی جبران شد
        var pStir = punch.Where(p => p.Remedy == "Stirrups").ToList();
        var pCap = punch.Where(p => p.Remedy == "Cap").ToList();
        if (pStir.Count + pCap.Count > 0)
            res.AddMessage("پانچِ " + (pStir.Count + pCap.Count) + " ستون با بتنِ تنها قبول نبود (بیشینه " + F(pPlain, "0.00") + ") و به‌جای ضخیم کردنِ کلِ پی، راهِ مجازِ مبحثِ نهم گذاشته شد: "
                + (pStir.Count > 0 ? "**خاموتِ برشی** (۹-۸-۵-۴-۱؛ vc ≤ 0.17√fc رابطهٔ ۹-۸-۲۱، vu ≤ 0.5φ√fc رابطهٔ ۹-۸-۲۳ الف، جدولِ ۹-۱۰-۴) برای " + string.Join("، ", pStir.Select(p => p.S.Id).ToArray()) + (pCap.Count > 0 ? "؛ " : "") : "")
                + (pCap.Count > 0 ? "**کتیبهٔ برشی** زیرِ پی (۹-۱۰-۶-۶-۵؛ مقطعِ دوم در لبهٔ کتیبه طبقِ ۹-۸-۵-۲-۱) برای " + string.Join("، ", pCap.Select(p => p.S.Id).ToArray()) : "")
                + ". جزئیاتِ هر کدام در جدولِ پانچ و روی نقشهٔ پی است. کتیبه در مدلِ SAFE نیامده؛ سختیِ موضعیِ بیشترش نادیده و وزنش مستقیم روی خاک است.");
        res.AddMessage("ℹ پانچ را این برنامه از تعادل حساب می‌کند، نه از SAFE: SAFE لبه را حساب نمی‌کند و Vu ِ کنارِ بارِ متمرکز را کم می‌گیرد. ستونِ «SAFE» برای مقایسه است.");
        // برشِ یک‌طرفه — راهِ مجازِ مبحثِ نهم به‌جایِ ضخیم کردنِ کل
        var sAs = sRes.ShearFix.Where(q => q.Remedy == 1).ToList();
        var sSt = sRes.ShearFix.Where(q => q.Remedy == 2).ToList();
        if (sAs.Count + sSt.Count > 0)
            res.AddMessage("برشِ یک‌طرفهٔ گسترده با بتنِ تنها قبول نبود (بیشینه " + F(sRes.Shear.Values.Count > 0 ? sRes.Shear.Values.Max(v => v[2]) : 0, "0.00") + ") و به‌جای ضخیم کردنِ کلِ پی، راهِ مجازِ مبحثِ نهم گذاشته شد: "
                + (sAs.Count > 0 ? "**آرماتورِ طولیِ کششیِ بیشتر** در " + string.Join("، ", sAs.Select(q => q.Strip + (q.Top ? " بالا" : " پایین")).ToArray()) + " (ρw ِ رابطهٔ ۹-۸-۱۳؛ سقفِ کشش‌کنترل ۹-۹-۳-۳-۱ و ۹-۷-۴-۲؛ طولِ مهاری از دو سو روی نقشه)" + (sSt.Count > 0 ? "؛ " : "") : "")
                + (sSt.Count > 0 ? "**خاموت** در " + string.Join("، ", sSt.Select(q => q.Strip).Distinct().ToArray()) + " (۹-۹-۶-۲-۱ ← فصلِ ۹-۱۱؛ Vc ِ ۹-۸-۱۲، ابعادِ مقطع ۹-۸-۴-۱-۳)" : "")
                + ". ناحیه و میلگرد در جدولِ «برشِ یک‌طرفه» و روی نقشهٔ پی است.");
        if (!shearOk)
            res.AddMessage("⚠ **برشِ یک‌طرفه در " + sRes.Shear.Count(q => sRes.ShearFinal(q.Key) > 1.0) + " نوار قبول نیست.** شالوده خاموت ندارد، پس Vc از رابطهٔ ۹-۸-۱۳ است (۹-۸-۴-۴-۲) و با ρw^(1/3) کم می‌شود. دو راهِ مجاز: ضخامت بیشتر (دورهای بیشتر)، یا میلگردِ طولیِ کششی تا ستونِ «As برای قبولِ برش» در همان ناحیه.");
        if (sRes.Shear.Count == 0)
            res.AddMessage("ℹ جدولِ برشِ یک‌طرفه خالی است چون همهٔ ایستگاه‌های نوارها در فاصلهٔ d از بَرِ ستون یا دیوارند (d = " + F(lay.H * 1000 - o.CoverBot * 1000 - 20, "0") + " mm)؛ مقطعِ بحرانیِ ۹-۱۵-۲-۶-۲ در هیچ دهانه‌ای پیدا نمی‌شود و برشِ یک‌طرفه حاکم نیست — کنترل‌نشده نیست.");
        // Strips whose shear row has index 6 above zero were given stirrups like a foundation
        // beam.
        List<string> stir = sRes.Shear.Where(q => q.Value[6] > 0).Select(q => q.Key).ToList();
        if (stir.Count > 0)
            res.AddMessage("ℹ نوارهای " + string.Join("، ", stir.ToArray()) + " با بتنِ تنها (رابطهٔ ۹-۸-۱۳) برش را نمی‌گیرند و مثلِ تیرِ پی **خاموت** گرفتند (۹-۸-۴-۴-۱، ۹-۸-۱۶، Av,min ِ ۹-۱۱-۵-۲-۲-۳)؛ ضخامت فقط برای ابعادِ مقطع (۹-۸-۴-۱-۳) بالا می‌رود. خاموت در ستونِ «خاموت» ِ جدولِ برشِ یک‌طرفه است.");
        if (!setOk) res.AddMessage("⚠ **نشست یا چرخش از حدِ مبحثِ ۷ بیشتر است** (جدولِ «نشست و چرخش»). نشست با ks ِ فرم حساب شده؛ با ژئوتکنیک بازبینی کنید.");
        if (!transferOk) res.AddMessage("⚠ **انتقالِ داده کامل نیست** — نتیجه را تا رفعِ اختلافِ جدولِ «وارسیِ انتقال» نپذیرید.");
        // Edge bands exist only when SAFE applied an edge factor above 1. Otherwise the message
        // warns that ks is uniform over the mat.
        if (lay.Mat) res.AddMessage(sRes.EdgeBands.Count > 0
            ? "ks ِ لبهٔ گسترده (مبحث ۷، ۷-۴-۶-۳: ks ِ یکنواخت «صحیح نمی‌باشد و … باید تغییر کند»؛ «تا دو برابر» در نوارِ لبه به پهنای «حدودِ ۱/۱۰» ِ پهنای پی): در " + sRes.EdgeBands.Count + " نوارِ لبه ks = " + F(ks * sRes.EdgeKsFactor, "0") + " kN/m³ (×" + F(sRes.EdgeKsFactor, "0.##") + ") گذاشته شد و در وسط " + F(ks, "0") + ". نشست هم با ks ِ همان محل."
            : "⚠ ks ِ گسترده یکنواخت است (ضریبِ نوارِ لبه = ۱ در فرم)؛ ۷-۴-۶-۳ می‌گوید ks ِ یکنواخت در گسترده صحیح نیست.");
        // The drawing step reads the same FDB file named in this message.
        res.AddMessage("نقشه: " + (Standalone ? "مرحلهٔ «نقشه‌های اجرایی»" : "eldafen.foundationplan") + " همین **" + Path.GetFileName(sRes.FdbPath) + "** را می‌خواند (نتیجهٔ طراحیِ SAFE در آن ذخیره است) — ستون‌ها در جای واقعی، میلگرد از طراحیِ نواری، پانچ روی برگه.");
        // فایلِ پانچ برای foundationplan
        try
        {
            var punchCsv = new List<string> { "Point,X,Y,Location,SafeLocation,Ratio,Status,Combo,PlainRatio,Remedy,RemedyText,CapX0,CapY0,CapX1,CapY1,CapDepth,StirZone,Cx,Cy" };
            // One line per punching result in the header's column order. Commas inside the remedy
            // text become semicolons so the column count stays fixed.
            punchCsv.AddRange(punch.Select(p => string.Join(",", new[] { p.S.Id, F(p.S.X, "0.000"), F(p.S.Y, "0.000"), p.Kind, p.SafeLocation, F(p.Final, "0.000"), p.Final <= 1.0 ? "OK" : "NG",
                p.Combo, F(p.Ratio, "0.000"), p.Remedy, (p.RemedyLatin ?? "").Replace(",", ";"),
                F(p.CapX0, "0.000"), F(p.CapY0, "0.000"), F(p.CapX1, "0.000"), F(p.CapY1, "0.000"), F(p.CapDepth, "0.000"), F(p.StirZone, "0.000"), F(p.S.Cx, "0.000"), F(p.S.Cy, "0.000") })));
            string foundFolder = Path.GetDirectoryName(sRes.FdbPath);
            string punchPath = Path.Combine(foundFolder, Path.GetFileNameWithoutExtension(sRes.FdbPath) + "-punching.csv");
            // Files are written as UTF-8 without a byte-order mark.
            File.WriteAllLines(punchPath, punchCsv.ToArray(), new System.Text.UTF8Encoding(false));
            res.Set("PunchingCsv", punchPath);
        }
        catch (Exception fe) { ctx.Log("فایلِ پانچ نوشته نشد: " + fe.Message); }
        // فایلِ راهِ حلِ برشِ یک‌طرفه برای foundationplan
        try
        {
            string foundFolder = Path.GetDirectoryName(sRes.FdbPath);
            var shCsv = new List<string> { "Strip,AlongX,Remedy,Face,A0,A1,Coord,Width,AsReq,Text" };
            // Only strips with a remedy get a line. The face column is written for both remedy
            // kinds.
            shCsv.AddRange(sRes.ShearFix.Where(q => q.Remedy > 0).Select(q => string.Join(",", new[] {
                q.Strip, q.AlongX ? "1" : "0", q.Remedy == 1 ? "As" : "Stirrups", q.Top ? "Top" : "Bottom",
                F(q.A0, "0.000"), F(q.A1, "0.000"), F(q.Coord, "0.000"), F(q.Width, "0.000"),
                F(q.AsReq, "0"), ShearFixLatin(q, o).Replace(",", ";") })));
            File.WriteAllLines(Path.Combine(foundFolder, Path.GetFileNameWithoutExtension(sRes.FdbPath) + "-shear.csv"), shCsv.ToArray(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception fe) { ctx.Log("فایلِ برشِ یک‌طرفه نوشته نشد: " + fe.Message); }
        // Summary values are stored under fixed keys for later steps. Ratios are rounded to three
        // decimals and pressures and settlements to one.
        res.Set("ShearRatioPlain", Math.Round(sRes.Shear.Values.Count > 0 ? sRes.Shear.Values.Max(v => v[2]) : 0, 3));
        res.Set("ShearRatioMax", Math.Round(sRes.Shear.Keys.Count > 0 ? sRes.Shear.Keys.Max(k => sRes.ShearFinal(k)) : 0, 3));
        res.Set("ThicknessMode", thickModeCs);
        res.Set("SafeModelPath", sRes.FdbPath);
        res.Set("FoundationType", foundType);
        res.Set("FoundationThicknessMm", Math.Round(lay.H * 1000));
        res.Set("FoundationDepthMm", Math.Round(lay.H * 1000));
        res.Set("SoilPressureMax", Math.Round(sRes.SoilMax.Values.Count > 0 ? sRes.SoilMax.Values.Max() : 0, 1));
        res.Set("SoilRatioMax", Math.Round(soil.Values.Count > 0 ? soil.Values.Max(v => v[0]) : 0, 3));
        res.Set("PunchingRatioMax", Math.Round(pMax, 3));
        res.Set("PunchingRatioPlain", Math.Round(pPlain, 3));
        res.Set("PunchStirrupColumns", pStir.Count);
        res.Set("PunchCapColumns", pCap.Count);
        res.Set("WallStiffnessBeams", sRes.WallBeams.Count);
        res.Set("EdgeKsFactor", sRes.EdgeBands.Count > 0 ? sRes.EdgeKsFactor : 1.0);
        res.Set("SettlementMaxMm", Math.Round(sMax, 1));
        res.Set("TransferOk", transferOk);
        res.Set("FoundationOk", ok);
        res.Set("AnalysesRun", items.Count);
        return res;
    }

    /// <summary>پانچِ هر ستون از مقطعِ d/2 — مبنا خودِ برنامه است، نه خروجیِ SAFE که بارِ کنارِ متمرکز را کم می‌گیرد.</summary>
    static List<FdPunchResult> Punching(FdInput d, FdLayoutResult lay, FdSafeOptions o, FdSafeResult res, string remedy)
    {
        // Effective depth is the thickness less the bottom cover and 0.02, never below 0.1.
        // Example: H 0.60 and cover 0.075 give 0.505 m.
        double dd = Math.Max(0.1, lay.H - o.CoverBot - 0.02);
        var str = d.Keys.Where(k => k.Strength).ToList();
        // Only columns not standing on walls are checked. Every column gets its own FdPunch.Check,
        // which reads the SAFE results through the footprint, edge and soil-pressure callbacks.
        return d.Supports.Where(s => s.IsColumn && !s.OnWall).Select(s =>
            FdPunch.Check(s, dd, o.Fc, str, (x, y) => res.Inside(x, y), side => res.EdgeFrom(s, side),
                (k, a, b, c, dd2) => res.SoilQ(k, a, b, c, dd2), remedy, o.Fy)).ToList();
    }

    /// <summary>فشارِ خاک زیرِ هر نوار/پی در هر ترکیب — مبحث ۷: تنشِ متوسط برای نوار و گسترده (۷-۴-۵ و ۷-۴-۵-۱-۹)
    /// و تنشِ حداکثر برای پیِ منفرد (۷-۴-۵-۱-۳)؛ فشارِ مجازِ هر ترکیب از FdCode7.Qa، و سهمِ کششیِ پیِ منفرد جدا.</summary>
    static Dictionary<string, double[]> SoilCheck(FdSafeResult res, double qa, bool clay)
    {
        // Each entry maps a region name to a seven-slot array: ratio, governing stress, allowed
        // stress, combination number, peak point stress, tension fraction, and criterion flag.
        var soil = new Dictionary<string, double[]>();
        foreach (var kv in res.Soil)
        {
            bool pAd = kv.Key.StartsWith("P");
            // Names starting with "P" are pads, and FdCode7.UseMax decides from that and the soil
            // kind whether the maximum or the average pressure governs.
            bool byMax = FdCode7.UseMax(pAd, clay);
            // The allowed stress starts at qa and the combination number at -1, so a region with
            // no combinations reports ratio 0 and no combination.
            double[] b = { 0, 0, qa, -1, 0, 0, byMax ? 1 : 0 };       // نسبت، تنش، مجاز، ترکیب، بیشینهٔ نقطه‌ای، کسرِ کششی، معیار
            foreach (var c in kv.Value)
            {
                // The allowed pressure differs per combination, so the governing combination is
                // the one with the highest stress-to-allowed ratio, not the highest stress.
                double al = FdCode7.Qa(qa, c.Key);
                double q = byMax ? c.Value[0] : c.Value[1];
                b[4] = Math.Max(b[4], c.Value[0]);
                if (pAd) b[5] = Math.Max(b[5], c.Value[2]);
                // The combination number is the SAFE name without its first letter. Example:
                // "R012" is stored as 12.
                if (q / al > b[0]) { b[0] = q / al; b[1] = q; b[2] = al; b[3] = int.Parse(c.Key.SafeName.Substring(1)); }
            }
            soil[kv.Key] = b;
        }
        return soil;
    }

    /// <summary>
    /// Rebuilds the SAFE name from the stored number. Example: 12 becomes "R012", and the matching
    /// key's label is returned, or a dash when none matches.
    /// </summary>
    static string Combo(FdInput d, double idx)
    {
        FdLoadKey k = d.Keys.FirstOrDefault(q => q.SafeName == "R" + ((int)idx).ToString("000"));
        return k != null ? k.Label : "—";
    }

    /// <summary>کلافِ رابطِ پی‌های منفرد — مبحث ۹ بند ۹-۱۵-۳-۶ و مبحث ۷ بند ۷-۴-۷-۳: کششِ کلاف ۱۰٪ ِ بزرگ‌ترین
    /// بارِ قائمِ دو ستونِ دو سرِ آن؛ As = T/(0.9 fy).</summary>
    static ResultTable Ties(FdInput d, FdLayoutResult lay, Func<FdSupport, double> pU, double fy)
    {
        var t = new ResultTable("کلافِ رابطِ پی‌های منفرد — مبحث ۷ بند ۷-۴-۷-۳ و مبحث ۹ بند ۹-۱۵-۳-۶ (کشش = ۱۰٪ ِ بزرگ‌ترین Pu ِ دو ستون؛ ≥ ۲۵۰ mm؛ ≥ ۴Φ12؛ خاموت Φ≥6 @≤250)",
            new[] { "کلاف", "امتداد", "ستون‌ها", "Pu بزرگ‌تر (kN)", "T = 0.1Pu (kN)", "As لازم (mm²)", "میلگردِ طولی", "مقطع" });
        // Ties start only from pad supports, but the far end can be any column.
        var pads = lay.Pads.Select(p => p.S).ToList();
        if (pads.Count == 0) return t;
        var cols = d.Supports.Where(s => s.IsColumn).ToList();
        var done = new HashSet<string>();
        int n = 0;
        int[] dias = { 12, 14, 16, 18, 20, 22, 25, 28 };
        foreach (FdSupport s in pads)
            foreach (bool al in new[] { true, false })
                foreach (int sg in new[] { -1, 1 })
                {
                    // The partner is the nearest column on the given side whose offset across the
                    // tie line is 0.3 m or less and whose distance along it is more than 0.5 m.
                    FdSupport r = cols.Where(q => q != s && Math.Abs(al ? q.NY - s.NY : q.NX - s.NX) <= 0.3 && sg * (al ? q.NX - s.NX : q.NY - s.NY) > 0.5)
                        .OrderBy(q => Math.Abs(al ? q.NX - s.NX : q.NY - s.NY)).FirstOrDefault();
                    if (r == null) continue;
                    // The pair id puts the two ids in ordinal order, so a tie found from both ends
                    // is added once.
                    string id = string.CompareOrdinal(s.Id, r.Id) < 0 ? s.Id + "-" + r.Id : r.Id + "-" + s.Id;
                    if (!done.Add(id)) continue;
                    double pmax = Math.Max(pU(s), pU(r));
                    // Example: a larger Pu of 1500 kN gives T = 150 kN and As = 150000/(0.9·400) ≈
                    // 417 mm² for fy 400.
                    double T = 0.1 * pmax, asReq = T * 1000 / (0.9 * fy);    // kN، mm²
                    // Four bars of the smallest listed diameter that give the area are tried
                    // first. In the example, 4Φ12 gives 452 mm², which is enough.
                    int nbar = 4, bar = dias.FirstOrDefault(x => nbar * Math.PI * x * x / 4 >= asReq);
                    // If even 28 mm bars fall short, the count rises by two each pass. Past 12
                    // bars the search stops at 28 mm with the current count.
                    while (bar == 0) { nbar += 2; bar = dias.FirstOrDefault(x => nbar * Math.PI * x * x / 4 >= asReq); if (nbar > 12) { bar = 28; break; } }
                    t.AddRow("TB" + (++n), al ? "X" : "Y", id, F(pmax, "0"), F(T, "0"), F(asReq, "0"), nbar + "Φ" + bar, "≥ 250×250 (۹-۱۵-۳-۶-۳)");
                }
        return t;
    }

    /// <summary>
    /// Overload for table text that discards the stirrup capacity.
    /// </summary>
    static string Stirrups(double vsKn, double bw, double d, double fc, double fy) { double vs; return Stirrups(vsKn, bw, d, fc, fy, out vs); }

    /// <summary>vs: Vs (kN) of the stirrups chosen, 0 when none fits.</summary>
    internal static string Stirrups(double vsKn, double bw, double d, double fc, double fy, out double vs)
    {
        // bw and d are in mm and fc and fy in MPa, so vsKn·1000/(fy·d) gives the required Av/s in
        // mm²/mm.
        vs = 0;
        double sq = Math.Sqrt(fc), avMin = Math.Max(0.062 * sq * bw / fy, 0.35 * bw / fy);   // ۹-۱۱-۵-۲-۲-۳
        double avs = Math.Max(vsKn * 1000 / (fy * d), avMin);
        // The tighter spacing limit applies when the required force exceeds 0.33√fc·bw·d.
        double smax = vsKn * 1000 > 0.33 * sq * bw * d ? Math.Min(d / 4, 300) : Math.Min(d / 2, 600);  // ۹-۱۱-۶-۵-۳
        // Leg count grows with width so legs are no further apart than d or 600 mm. Example: bw
        // 1000 and d 500 give ceil(2) + 1 = 3 legs.
        int legs = Math.Max(2, (int)Math.Ceiling(bw / Math.Min(d, 600)) + 1);                // ۹-۱۱-۶-۶-۳-۲
        foreach (int bar in new[] { 10, 12, 14, 16, 18, 20 })
        {
            double ab = legs * Math.PI * bar * bar / 4;
            // Spacing is rounded down to a multiple of 25 mm, and the smallest bar giving at least
            // 100 mm wins. Example: vs 200 kN, bw 1000, d 500, fc 25, fy 400 give Av/s 1.0 and
            // smax 250. With 3Φ10, Ab = 235.6 mm², s = 225 and Vs ≈ 209 kN.
            double s = Math.Floor(Math.Min(smax, ab / avs) / 25) * 25;
            if (s >= 100) { vs = ab / s * fy * d / 1000; return legs + " ساق Φ" + bar + "@" + F(s, "0") + " (Av/s لازم " + F(avs, "0.00") + " mm²/mm)"; }
        }
        // No bar up to 20 mm reaches 100 mm spacing. vs stays 0 and a warning is returned in place
        // of a stirrup size.
        return "⚠ با Φ20@100 هم کافی نیست";
    }

    static string ShearRemedyOf(string t)
    {
        // An empty form choice and the "practice" wording both give "practice", which Run later
        // passes to SAFE as "auto".
        if (t.Length == 0 || t.Contains("عرف")) return "practice";
        if (t.Contains("فقط خاموت")) return "stirrups";
        if (t.Contains("بی ") || t.Contains("ضخامتِ کلِ")) return "none";
        return "auto";
    }

    /// <summary>متنِ فارسیِ مسیرِ اصلاحِ برشِ یک‌طرفه.</summary>
    static string ShearFixText(FdShearFix q, FdSafeOptions o)
    {
        // A0 and A1 bound the strip stretch that needs the remedy, in metres along the strip.
        string where = " در " + F(q.A0, "0.00") + " تا " + F(q.A1, "0.00") + " m";
        if (q.Remedy == 1)
            return "As ِ " + (q.Top ? "بالا" : "پایین") + " " + F(q.AsReq, "0") + " mm² در عرضِ " + F(q.Width, "0.00") + " m ("
                + F(q.AsReq / q.Width, "0") + " mm²/m؛ حداکثرِ کشش‌کنترل/اجرایی " + F(q.AsMax / q.Width, "0") + ")" + where;
        if (q.Remedy == 2) return "خاموت " + Stirrups(q.VsReq, q.Bw, q.D, o.Fc, o.Fy) + where + " (عرضِ نوار " + F(q.Width, "0.00") + " m)";
        // Any other remedy code means neither extra bars nor stirrups were enough, so only more
        // thickness remains.
        return "نه آرماتورِ طولی و نه خاموت بس نیست — ضخامت";
    }

    /// <summary>همان راهِ حل به لاتین برای فایلِ نقشه.</summary>
    static string ShearFixLatin(FdShearFix q, FdSafeOptions o)
    {
        if (q.Remedy == 1) return "ONE-WAY SHEAR: " + (q.Top ? "TOP" : "BOTTOM") + " As >= " + F(q.AsReq / q.Width, "0") + " mm2/m (9-8-13)";
        string s = Stirrups(q.VsReq, q.Bw, q.D, o.Fc, o.Fy);
        // Pulls the leg count, bar diameter and spacing out of the Persian stirrup text. Example:
        // "3 … Φ10@225" becomes "3 LEGS T10 @225". When the pattern fails, as for the warning
        // text, the text is kept as is.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s, @"(\d+)\D+Φ(\d+)@(\d+)");
        return "ONE-WAY SHEAR STIRRUPS " + (m.Success ? m.Groups[1].Value + " LEGS T" + m.Groups[2].Value + " @" + m.Groups[3].Value : s) + " (9-9-6-2-1)";
    }

    /// <summary>
    /// Any zero or negative form value falls back to the default.
    /// </summary>
    static double Pos(double v, double f) { return v > 0 ? v : f; }
    static string F(double v, string f) { return v.ToString(f, Inv); }
}
