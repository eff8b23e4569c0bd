/*
 * Converts the steel area ETABS concrete design asks for in each column into real bar layouts,
 * enlarging sections where the steel does not fit or the column above is wider. Each round reruns
 * analysis and design, rebuilds the section catalog, columns, demands, available bar areas and
 * below/above maps, then walks each stack from its top column downward, carrying the section
 * chosen above so the one below can be made to cover it. Candidates are tried in order until ETABS
 * accepts one, and changed columns are kept in relaid so later rounds check them against ETABS PMM
 * ratios. Rounds stop when nothing changes or the limit is reached; then the log file and model
 * are saved and counters go into the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ETABSv1;
using Etabs.Sdk;

// چیدمان میلگرد ستون‌ها:
// طراحیِ بتنیِ ایتبس برای هر ستون As ِ لازم می‌دهد؛ این کنترل آن را روی مقطعِ
// واقعیِ هر ستون به چیدمانِ میلگردِ واقعی تبدیل می‌کند:
//   ۱) تحلیل و طراحیِ ایتبس و خواندنِ نیازها (PMM Envelope و Design Summary)؛
//   ۲) پیمودنِ هر رشته ستون از بالا به پایین تا ستونِ پایینی ابعادِ ستونِ بالایی
//      را بپوشاند (سلسله‌مراتب)؛
//   ۳) اگر As در سقفِ ρ جا نشود یا ایتبس O/S بدهد، یک پله ابعادِ بزرگ‌تر
//      (در قیدِ ابعادیِ ColumnDimensionCaps)؛
//   ۴) ستونی که قبلاً چیدمانِ واقعی گرفته، اگر PMM ِ ایتبس از حد بگذرد،
//      دوباره چیدمان می‌گیرد؛
//   ۵) تکرار تا تثبیت و ذخیرهٔ گزارش و مدل.
// rho_max و حدّ PMM و دور بیشینه از ورودی‌ها.
public class RebarLayoutControl : IControl {
    // پلهٔ مصنوعیِ ابعاد برای ساختنِ نامزد وقتی هیچ مقطعی بزرگ‌تر نیست.
    const double Step = 50.0;          // mm
    /// <summary>
    /// Largest side, in mm, that Virtual will create; bigger candidates are rejected.
    /// </summary>
    const double MaxSide = 1500.0;     // mm

    public ControlResult Run(ControlContext ctx) {
        // RhoMaxPercent is clamped to 1–8 percent and turned into a fraction, e.g. 4 → 0.04 and 12
        // → 0.08.
        double rhoMax  = Math.Max(1, Math.Min(8, ctx.GetNumber("RhoMaxPercent", 4.0))) / 100.0;
        // سقفِ ρ آیین‌نامه بسته به ردهٔ قاب
        double rhoEff  = Math.Min(rhoMax, ColumnSizing.RhoCap(ctx));
        // قاب ویژه: حدّ hx (صفر = بی‌اثر)
        double hxCap   = ColumnSizing.HxCap(ctx);
        // Used only when rechecking columns this control already laid out.
        double ratioLimit = ctx.GetNumber("PMMRatioLimit", 1.0);
        // At least one round; the input is rounded, so 6.4 gives 6.
        int maxIter    = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxIterations", 6.0)));

        string capsRaw = ctx.GetText("ColumnDimensionCaps", "");
        // Falls back to the raw input value when the text read is blank.
        if (string.IsNullOrWhiteSpace(capsRaw) && ctx.Input("ColumnDimensionCaps") != null)
            capsRaw = Convert.ToString(ctx.Input("ColumnDimensionCaps"));
        DimensionCaps caps = DimensionCaps.Parse(capsRaw);

        cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
        StringBuilder detail = new StringBuilder();
        ResultTable table = new ResultTable("چیدمانِ میلگردِ ستون‌ها",
            new string[] { "ستون", "طبقه", "مقطعِ قبل", "As ایتبس (mm²)", "As مبنا (mm²)", "مقطعِ بعد", "As (mm²)", "علت" });
        List<string> failed = new List<string>();
        // ستون‌هایی که این کنترل چیدمانشان را عوض کرده؛ فقط این‌ها دوباره با PMM ِ ایتبس وارسی می‌شوند
        HashSet<string> relaid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each changed column adds to exactly one of the first four counters, chosen after
        // assignment below.
        int converted = 0, hierarchy = 0, grown = 0, verified = 0, analysesRun = 0;
        bool stable = false;

        // Units are saved here and restored both after the loop and in the catch, because each
        // round switches to N, mm, C.
        eUnits oldUnits = sap.GetPresentUnits();
        try {
            ctx.Log("چیدمانِ میلگردِ ستون‌ها — سقفِ ρ اسمی " + (rhoEff * 100.0).ToString("0.#") + "٪" +
                (rhoEff < rhoMax - 1e-9 ? " (فرم " + (rhoMax * 100.0).ToString("0.#") + "٪؛ ردهٔ قاب کمتر می‌خواهد)" : "") +
                (hxCap > 0.0 ? " — قابِ ویژه: hx ≤ ۳۵۰ mm" : ""));
            if (caps.Count > 0) ctx.Log("سقفِ ابعادی برای " + caps.Count + " ستون");
            sap.SetModelIsLocked(false);
            // همهٔ الگوها، حالت‌ها و ترکیب‌ها برای خروجی و جدول‌ها انتخاب شوند
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            // Every round starts with fresh analysis and design, so demands reflect the sections
            // assigned in the previous round.
            for (int it = 1; it <= maxIter; it++) {
                int ret = sap.Analyze.RunAnalysis();
                if (ret != 0) throw new Exception("تحلیل اجرا نشد، کد " + ret);
                analysesRun++;
                ret = sap.DesignConcrete.StartDesign();
                if (ret != 0) throw new Exception("طراحیِ بتنی اجرا نشد، کد " + ret);

                // Set after design so the catalog, columns, demands and bar areas read below are
                // in N and mm.
                sap.SetPresentUnits(eUnits.N_mm_C);
                // ۱) کاتالوگِ مقطع‌ها، ستون‌ها و نیازهای طراحیِ ایتبس
                Dictionary<string, SizingSection> baseCatalog = ColumnSizing.Catalog(sap);
                // catalog is the working set that candidates are looked up in and registered into;
                // baseCatalog feeds the column and demand readers and the Designed count.
                Dictionary<string, SizingSection> catalog = ColumnSizing.Expand(sap, baseCatalog, rhoEff, hxCap, false, null);
                Dictionary<string, SizingColumn> columns = ColumnSizing.Columns(sap, baseCatalog);
                // The delegate maps a column name to its current section name, or null for a name
                // not among the columns.
                Dictionary<string, SizingDemand> demands = ColumnSizing.ReadDemands(sap, ctx.OutputFolder, baseCatalog,
                    delegate(string colName) { return columns.ContainsKey(colName) ? columns[colName].Section : null; });
                // ستون هست ولی هیچ نیازی خوانده نشد: چیدمان بی‌معناست
                if (columns.Count > 0 && demands.Count == 0)
                    throw new Exception("جدول‌های «Concrete Column PMM Envelope» و «Concrete Column Design Summary» ِ ایتبس خوانده نشد — چیدمان انجام نشد.");
                Dictionary<double, double> areas = ColumnSizing.BarAreas(sap);
                if (areas.Count == 0) throw new Exception("هیچ میلگردِ ۱۶ تا ۳۲ mm در مدل تعریف نشده است (Define > Section Properties > Reinforcing Bar Sizes).");
                // A diameter not defined in the model gives an area of 0.
                Func<double, double> barArea = delegate(double d) { double a; return areas.TryGetValue(d, out a) ? a : 0.0; };
                // نگاشتِ ستونِ پایینی و بالاییِ هر ستون
                Dictionary<string, string> belowMap = ColumnSizing.LowerMap(sap, columns.Keys);
                // A column with no entry in above is treated as the top of its stack.
                Dictionary<string, string> above = ColumnSizing.UpperMap(belowMap);
                // Unlocked again before any section is reassigned in this round.
                sap.SetModelIsLocked(false);
                if (it == 1) ctx.Log("ستون‌ها: " + columns.Count + " — حالتِ Design: " + columns.Values.Count(delegate(SizingColumn c) { return baseCatalog[c.Section].Designed; }) +
                    " — قطرهای مدل: " + string.Join("، ", areas.Keys.OrderBy(delegate(double x) { return x; }).Select(delegate(double x) { return x.ToString("0"); }).ToArray()));

                // ۲) پردازشِ هر رشته ستون از بالا به پایین
                failed.Clear();
                // Counts columns reassigned this round; a round with none ends the loop.
                int changed = 0;

                // Stack tops are taken in descending elevation.
                foreach (SizingColumn top in columns.Values.Where(delegate(SizingColumn c) { return !above.ContainsKey(c.Name); }).OrderByDescending(delegate(SizingColumn c) { return c.Z; })) {
                    SizingSection aboveSection = null;
                    string aboveId = null;
                    // The walk follows belowMap down until the next name is missing or is not a
                    // known column.
                    for (SizingColumn col = top; col != null;
                         col = belowMap.ContainsKey(col.Name) && columns.ContainsKey(belowMap[col.Name]) ? columns[belowMap[col.Name]] : null) {
                        SizingSection cur = catalog[col.Section];
                        SizingSection up = ColumnSizing.Facing(aboveSection, col.Name);
                        string columnName = col.Name;
                        string label = col.Label + "/" + col.Story;
                        // Section sizes are in mm and caps in cm, hence the division by 10:
                        // 600x700 mm is checked as 60x70.
                        Func<SizingSection, bool> capOk = delegate(SizingSection s) { return caps.Within(columnName, s.B / 10.0, s.H / 10.0); };
                        SizingDemand demand; demands.TryGetValue(col.Name, out demand);
                        // pu is the largest first value over the demand rows, 0 when there is no
                        // demand.
                        double pu = demand == null || demand.Rows.Count == 0 ? 0.0 : demand.Rows.Max(delegate(double[] r) { return r[0]; });
                        // قاب ویژه با بار محوریِ زیاد یا بتنِ پرمقاومت
                        Func<SizingSection, bool> special = delegate(SizingSection s) { return hxCap > 0.0 && (pu > 0.3 * s.Ag * s.Fc || s.Fc >= 70.0); };
                        List<SizingSection> layouts = new List<SizingSection>();
                        string reason = null; string fAs = "—", fNeed = "—";

                        if (cur.Designed) {
                            // ستون هنوز As ِ ایتبس دارد: به چیدمانِ واقعی تبدیل می‌شود
                            bool weak = demand != null && demand.Failed && !demand.ShearError;
                            bool noP = demand == null || double.IsNaN(demand.EtabsRho);
                            SizingSection target = cur;
                            // The 0.5 mm slack keeps equal sizes with rounding noise from counting
                            // as wider.
                            if (up != null && (up.B > cur.B + 0.5 || up.H > cur.H + 0.5)) {
                                // ابعاد باید ابعادِ ستونِ بالا را بپوشاند
                                target = CoverDims(cur, up, catalog, capOk);
                                if (target == null) {
                                    failed.Add(label + ": ابعادِ ستونِ بالایی (" + up.Dims + ") را نمی‌پوشاند و قیدِ ابعادی اجازهٔ بزرگ\u200Cتر نمی‌دهد");
                                    // On failure the column keeps cur and still becomes the
                                    // reference for the column below, so the walk goes on.
                                    aboveSection = cur; aboveId = label;
                                    continue;
                                }
                            }
                            if (weak || noP) {
                                // ایتبس O/S یا As نداده: یک پله ابعاد
                                SizingSection next = (object) target != (object) cur ? target : NextDims(cur, up, catalog, capOk);
                                if (next == null) failed.Add(label + ": " + (weak ? "ایتبس O/S" : "ایتبس As نداد") + " و مقطعِ بزرگ\u200Cتری (در قیدِ ابعادی) نیست");
                                else { layouts.Add(next); reason = (weak ? "O/S ِ ایتبس" : "As ِ ایتبس نیامد") + " — یک پله ابعاد"; }
                            } else {
                                // EtabsRho is a ratio of Ag. Example: 0.008 × 250000 = 2000 mm²,
                                // raised to the 1% floor of 2500.
                                double etabsAs = demand.EtabsRho * cur.Ag;
                                double need = Math.Max(etabsAs, 0.01 * cur.Ag);
                                fAs = etabsAs.ToString("0");
                                fNeed = need.ToString("0");
                                // The 1% floor is applied again on target, which may be larger
                                // than cur.
                                layouts = ColumnSizing.PickLayouts(target, Math.Max(need, 0.01 * target.Ag), up, rhoEff, barArea, hxCap, special(target));
                                reason = (object) target == (object) cur ? "As ِ لازمِ ایتبس" : "As ِ لازم + سلسله\u200Cمراتبِ ابعاد";
                                // When no layout fits under the ρ cap, the next size is the only
                                // candidate and gets designed again next round.
                                if (layouts.Count == 0) {
                                    SizingSection g0 = NextDims(target, up, catalog, capOk);
                                    if (g0 == null) failed.Add(label + ": As ِ لازم (" + need.ToString("0") + " mm²) در سقفِ ρ جا نمی\u200Cشود و مقطعِ بزرگ\u200Cتری (در قیدِ ابعادی) نیست");
                                    else { layouts.Add(g0); reason = "As ِ لازم در سقفِ ρ جا نشد — یک پله ابعاد، طراحیِ دوباره"; }
                                }
                            }
                        } else {
                            double ratio = demand == null ? double.NaN : demand.EtabsRatio;
                            // Only columns this control changed during this run are rechecked, and
                            // only when the design failed without a shear error or the ratio
                            // exceeds the limit.
                            if (relaid.Contains(col.Name) && demand != null &&
                                (demand.Failed && !demand.ShearError || !double.IsNaN(ratio) && ratio > ratioLimit + 1e-6)) {
                                // وارسیِ PMM روی چیدمانِ واقعی: فولادِ بیشتر، وگرنه یک پله ابعاد
                                double needAs = cur.As + 1.0;
                                layouts = ColumnSizing.PickLayouts(cur, Math.Max(needAs, 0.01 * cur.Ag), up, rhoEff, barArea, hxCap, special(cur))
                                    .Where(delegate(SizingSection s) { return ColumnSizing.Covers(s, cur); }).ToList();
                                if (layouts.Count == 0) {
                                    // If no layout fits, one size step is tried, laid out with at
                                    // least the current steel.
                                    SizingSection g0 = NextDims(cur, up, catalog, capOk);
                                    if (g0 != null)
                                        layouts = ColumnSizing.PickLayouts(g0, Math.Max(cur.As, 0.01 * g0.Ag), up, rhoEff, barArea, hxCap, special(g0))
                                            .Where(delegate(SizingSection s) { return ColumnSizing.Covers(s, cur); }).ToList();
                                }
                                fNeed = needAs.ToString("0");
                                string ratioText = double.IsNaN(ratio) ? "O/S" : ratio.ToString("0.00");
                                // The reason names dimensions when the first candidate's area
                                // exceeds cur's by more than 1 mm², otherwise more steel.
                                reason = "PMM ِ ایتبس " + ratioText + " روی چیدمانِ واقعی — " + (layouts.Count > 0 && layouts[0].Ag > cur.Ag + 1.0 ? "ابعاد" : "فولادِ بیشتر");
                                if (layouts.Count == 0) failed.Add(label + ": PMM ِ ایتبس " + ratioText + " و چیدمان/مقطعِ بزرگ\u200Cتری نیست");
                            } else if (!ColumnSizing.Supports(cur, up)) {
                                // ستونِ پایینی ستونِ بالایی را نمی‌پوشاند
                                SizingSection minC = ColumnSizing.MinCover(cur, up, catalog.Values, capOk);
                                if (minC != null) layouts.Add(minC);
                                else {
                                    SizingSection cover = CoverDims(cur, up, catalog, capOk);
                                    if (cover != null)
                                        layouts = ColumnSizing.PickLayouts(cover, Math.Max(cur.As, 0.01 * cover.Ag), up, rhoEff, barArea, hxCap, special(cover))
                                            .Where(delegate(SizingSection s) { return ColumnSizing.Covers(s, cur); }).ToList();
                                }
                                reason = "سلسله\u200Cمراتب — زیرِ " + aboveId;
                                if (layouts.Count == 0) failed.Add(label + ": مقطعی که ستونِ بالایی (" + up.Name + ") را بپوشاند ساخته نشد (یا قیدِ ابعادی)");
                            }
                        }

                        // ۳) تلاش برای ساختن نامزدها به ترتیب
                        SizingSection picked = cur;
                        // At most 40 candidates are tried; the first one ETABS assigns with code 0
                        // wins, and each rejection is logged.
                        foreach (SizingSection proto in layouts.Take(40)) {
                            SizingSection final = ColumnSizing.Register(catalog, proto);
                            int rcot = ColumnSizing.Assign(sap, col.Name, final);
                            if (rcot == 0) { picked = final; break; }
                            detail.AppendLine("✖ " + label + ": " + final.Name + " ساخته/داده نشد (کد " + rcot + ") — نامزدِ بعد");
                        }
                        // Reported when candidates existed but none could be assigned, so the
                        // column keeps cur.
                        if (layouts.Count > 0 && ReferenceEquals(picked, cur)) failed.Add(label + ": هیچ\u200Cیک از " + Math.Min(40, layouts.Count) + " نامزد ساخته نشد (میلگرد یا مصالحِ مدل)");

                        if (!ReferenceEquals(picked, cur)) {
                            // A change from a Designed section to a real layout counts as a
                            // conversion first; otherwise the reason's opening words choose the
                            // counter.
                            if (cur.Designed && !picked.Designed) converted++;
                            else if (reason != null && reason.StartsWith("PMM")) verified++;
                            else if (reason != null && reason.StartsWith("سلسله")) hierarchy++;
                            else grown++;
                            changed++;
                            // Membership here is what makes later rounds run the PMM recheck on
                            // this column.
                            relaid.Add(col.Name);
                            table.AddRow(new object[] { col.Label, col.Story, cur.Name, fAs, fNeed, picked.Name,
                                picked.Designed ? "—" : picked.As.ToString("0"), reason + (it > 1 ? " (دورِ " + it + ")" : "") });
                            detail.AppendLine(label + ": " + cur.Name + " → " + picked.Name + " (" + reason + ")");
                            // Keeps the in-memory column in line with the model for the rest of
                            // this round.
                            col.Section = picked.Name;
                        }
                        // The picked section, or the unchanged cur, is what the next column down
                        // must cover.
                        aboveSection = picked; aboveId = label;
                    }
                }

                ctx.Log("دورِ " + it + ": " + changed + " تغییر" + (failed.Count > 0 ? "، " + failed.Count + " ستونِ حل\u200Cنشده" : ""));
                // stable is set only when a whole round changes nothing; exhausting maxIter leaves
                // it false.
                if (changed == 0) { stable = true; break; }
            }
            // failed holds only the last round's problems, since it is cleared each round.
            foreach (string x in failed) detail.AppendLine("⚠ " + x);
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "RebarLayout.txt"), detail.ToString(), Encoding.UTF8);
            sap.SetPresentUnits(oldUnits);
            string edb = Path.Combine(ctx.OutputFolder, "Model_RebarLayout.EDB");
            sap.File.Save(edb);
            ctx.Log("💾 مدل ذخیره شد: " + edb);
        } catch (Exception ex) {
            // Wrapped so a second failure while restoring units does not hide the first message.
            try { sap.SetPresentUnits(oldUnits); } catch { }
            ctx.Log("❌ " + ex.Message);
            return ControlResult.Failed("چیدمانِ میلگرد انجام نشد: " + ex.Message);
        }
        // The all-zero message is used when no column changed in any round.
        ControlResult cr = ControlResult.Ok(converted == 0 && hierarchy == 0 && grown == 0 && verified == 0 ? "همهٔ ستون‌ها از قبل میلگردِ واقعی داشتند"
            : converted + " ستون از «As ِ لازم» به میلگردِ واقعی رسید" + (hierarchy > 0 ? "، " + hierarchy + " ستون برای سلسله‌مراتب" : "") + (grown > 0 ? "، " + grown + " ستون با ابعادِ بزرگ‌تر" : "") + (verified > 0 ? "، " + verified + " ستون پس از وارسیِ PMM" : ""));
        // Unresolved columns or no convergence mark a warning with Passed false; only the first 20
        // failures become messages.
        if (failed.Count > 0 || !stable) {
            if (!stable) cr.AddMessage("⚠ تا سقفِ " + maxIter + " دور، وارسیِ ایتبس پس از آخرین تغییرها تمام نشد؛ دورِ بعدِ پک دوباره اجرا می‌کند.");
            foreach (string x in failed.Take(20)) cr.AddMessage("⚠ " + x);
            if (failed.Count > 20) cr.AddMessage("… و " + (failed.Count - 20) + " ستونِ دیگر (RebarLayout.txt)");
            cr.Set("Status", "warning"); cr.Passed = false;
        }
        cr.AddTable(table);
        cr.Set("ConvertedColumns", converted); cr.Set("HierarchyColumns", hierarchy); cr.Set("GrownColumns", grown);
        cr.Set("VerifiedColumns", verified); cr.Set("FailedColumns", failed.Count);
        cr.Set("AnalysesRun", analysesRun); cr.Set("RhoMaxUsed", rhoEff);
        return cr;
    }

    // کوچک‌ترین مقطعِ طراحی‌شده که ابعادِ ستونِ بالا را بپوشاند؛ وگرنه مقطعِ مصنوعی
    static SizingSection CoverDims(SizingSection cur, SizingSection up, Dictionary<string, SizingSection> catalog,
                                   Func<SizingSection, bool> capOk) {
        // Candidates are ranked with ColumnSizing.Smaller, so the smallest acceptable one comes
        // first.
        var order = Comparer<SizingSection>.Create(ColumnSizing.Smaller);
        // A catalog section qualifies if designed, accepted by NoShrink against cur, at least as
        // wide as up on each side within 0.5 mm, and within caps.
        SizingSection cover = catalog.Values
            .Where(delegate(SizingSection s) { return s.Designed && ColumnSizing.NoShrink(s, cur) && s.B >= up.B - 0.5 && s.H >= up.H - 0.5 && capOk(s); })
            .OrderBy(delegate(SizingSection s) { return s; }, order).FirstOrDefault();
        if (cover != null) return cover;
        double b, h;
        // A round section takes the largest of its diameter and both sides of up, rounded up to 50
        // mm: cur 500 under 520x480 gives 550.
        if (cur.Round) { b = h = Up(Math.Max(cur.B, Math.Max(up.B, up.H))); }
        else { b = Up(Math.Max(cur.B, up.B)); h = Up(Math.Max(cur.H, up.H)); }
        SizingSection v = Virtual(cur, b, h);
        // Virtual returns null beyond MaxSide.
        return v == null || !capOk(v) ? null : ColumnSizing.Register(catalog, v);
    }

    // بهترین نامزدِ بزرگ\u200Cتر: اگر مقطعی بزرگ\u200Cتر هست آن؛ وگرنه مصنوعی
    static SizingSection NextDims(SizingSection cur, SizingSection up, Dictionary<string, SizingSection> catalog,
                                  Func<SizingSection, bool> capOk) {
        var order = Comparer<SizingSection>.Create(ColumnSizing.Smaller);
        // As in CoverDims, but the area must exceed cur's by over 1 mm², and up may be null.
        SizingSection cover = catalog.Values
            .Where(delegate(SizingSection s) { return s.Designed && s.Ag > cur.Ag + 1.0 && ColumnSizing.NoShrink(s, cur) && (up == null || (s.B >= up.B - 0.5 && s.H >= up.H - 0.5)) && capOk(s); })
            .OrderBy(delegate(SizingSection s) { return s; }, order).FirstOrDefault();
        if (cover != null) return cover;
        List<SizingSection> syn = new List<SizingSection>();
        // Synthetic steps: a round section grows its diameter by 50 mm, a rectangle tries widening
        // each side by 50 mm in turn.
        if (cur.Round) { syn.Add(Virtual(cur, cur.B + Step, cur.B + Step)); }
        else { syn.Add(Virtual(cur, cur.B + Step, cur.H)); syn.Add(Virtual(cur, cur.B, cur.H + Step)); }
        // The shape closer to square wins, then Smaller breaks ties: from 400x500, 450x500
        // (difference 50) beats 400x550 (difference 150).
        SizingSection pick = syn.Where(delegate(SizingSection s) { return s != null && capOk(s) && (up == null || ColumnSizing.Supports(s, up)); })
            .OrderBy(delegate(SizingSection s) { return Math.Abs(s.B - s.H); })
            .ThenBy(delegate(SizingSection s) { return s; }, order).FirstOrDefault();
        return pick == null ? null : ColumnSizing.Register(catalog, pick);
    }

    /// <summary>
    /// Rounds up to a multiple of 50; the 1e-6 keeps exact multiples from moving up through
    /// floating-point noise: 600 → 600, 601 → 650.
    /// </summary>
    static double Up(double v) { return Math.Ceiling(v / Step - 1e-6) * Step; }

    // مقطعِ مصنوعیِ مستطیلی یا دایره‌ای با چیدمانِ پیش‌فرض (فاصلهٔ میلگرد حدود ۱۵۰ mm)
    static SizingSection Virtual(SizingSection proto, double b, double h) {
        if (b > MaxSide + 0.5 || h > MaxSide + 0.5) return null;
        SizingSection v = proto.Clone();
        v.B = b;
        // A round section always has equal sides.
        v.H = proto.Round ? b : h;
        // The name is built from centimetres, e.g. 600x700 mm gives "C60X70".
        v.Name = proto.Round ? ColumnSizing.RoundName(b, 0, 0) : "C" + (b / 10).ToString("0") + "X" + (h / 10).ToString("0");
        v.Designed = true; v.Virtual = true;
        // Corner bar data from the prototype is cleared.
        v.CornerBarName = null; v.CornerDia = 0; v.CornerArea = 0;
        if (!v.Round) {
            // Bars per face keep edge-bar spacing at or below 150 mm: b 600 with Edge 60 gives
            // ceil(480/150) + 1 = 5.
            v.N3 = Math.Max(2, (int)Math.Ceiling((b - 2 * proto.Edge) / 150.0) + 1);
            v.N2 = Math.Max(2, (int)Math.Ceiling((h - 2 * proto.Edge) / 150.0) + 1);
            // Corner bars are shared by two faces, hence the −4: 5 by 5 gives 16 bars, and integer
            // division gives 5/2 + 1 = 3 legs.
            v.NBars = 2 * (v.N3 + v.N2) - 4; v.Legs2 = v.N3 / 2 + 1; v.Legs3 = v.N2 / 2 + 1;
        }
        return v;
    }
}
