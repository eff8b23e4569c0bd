/*
 * Checks a building against seismic-code restrictions and works out separation-joint distances for
 * each storey. Sdc follows one of two paths. For edition 4 it checks the hazard-zone and
 * site-class restriction; otherwise it uses the design category from RedundancyFactor.Categorize.
 * On either path it lists a very soft storey or severe torsion in Forbidden when the restriction
 * applies. Separation reads storey elevations and, when a joint is required, earthquake
 * displacements from the ETABS model in N-m units, and it restores the units before returning. The
 * Summary and Table overloads turn each outcome into a text line and a ResultTable, and the CSV
 * helpers at the end serve only Separation.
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
/// Holds no state of its own; Separation also reads the shared RoofStories.Last result and
/// increments DriftCounter.Analyses when it has to run an analysis.
/// </summary>
public static class SeismicCategoryChecks
{
    // The displacement table read for the separation joint.
    public const string DisplacementTable = "Story Max Over Avg Displacements";

    // ---- ویرایش ۴ بند ۱-۷-۳ — محدودیتِ اختیاریِ احداثِ ساختمانِ نامنظم ----

    /// <summary>
    /// 2800 4th edition, clause 1.7.3: the restriction on irregular buildings applies when
    /// 1 ≤ hazard zone ≤ 3 and the site type is IV.
    /// </summary>
    public static bool Forbidden4(int hazardZone, int siteClass)
    {
        // Any site class of 4 or higher counts, not only exactly 4. For example, zone 2 with site
        // 4 gives true, zone 4 with site 4 gives false, and zone 0 gives false.
        return hazardZone >= 1 && hazardZone <= 3 && siteClass >= 4;
    }

    /// <summary>2800 ـ ۴ ِ بند ۱-۷-۳: محدودیتِ احداثِ ساختمانِ نامنظم در خطرِ متوسط و بالاتر روی زمینِ نوعِ IV.</summary>
    private static SdcOutcome Restriction4(ControlContext ctx, BuildingParameters bp, SoftStoryOutcome soft,
                                           PlanIrregularityOutcome plan)
    {
        // Known and Category are not set on this path, so Summary and Table test Edition == 4
        // before they look at Known.
        SdcOutcome o = new SdcOutcome
        {
            Edition = 4,
            HazardZone = bp.HazardZone,
            SiteClass = bp.SiteClass,
            Ie = bp.ImportanceFactor,
            ImportanceGroup = bp.ImportanceGroup
        };
        // When the zone and site pair is not restricted, Forbidden stays empty whatever the
        // soft-storey and torsion results are.
        if (Forbidden4(o.HazardZone, o.SiteClass))
        {
            // A soft-storey level of 2 or more is treated as very soft, and a null outcome adds
            // nothing.
            if (soft != null && soft.Level >= 2) o.Forbidden.Add("طبقهٔ خیلی نرم (" + string.Join("، ", soft.SoftStories) + ")");
            // Torsion counts only if the plan result was actually read, so an unread outcome never
            // forbids.
            if (plan != null && plan.Read && plan.Level == TorsionLevel.Severe)
                o.Forbidden.Add("نامنظمیِ پیچشیِ شدید (TIR = " + plan.MaxTIR.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }
        ctx.Log("🔹 ویرایش ۴ بند ۱-۷-۳: " + o.Zone4Label + "، زمینِ نوعِ " + o.SiteClass
              + (o.Forbidden.Count > 0 ? " — مجاز نیست: " + string.Join(" و ", o.Forbidden) : " — محدودیتِ احداث شامل نمی‌شود"));
        return o;
    }

    /// <summary>
    /// 2800 ـ بند ۲-۷ و جدول ۲-۶: گروهِ طراحیِ لرزه‌ای از ترکیبِ خطرِ نسبی و گروهِ خاک، با Ie·SDS و Ie·SD1
    /// (و مرزهایِ Ie·S1=0.6). بند ۳-۳-۳-ب: در گروهِ ۳ طبقه الزاماً نباید «خیلی نرم» و نباید پیچشِ «شدید» باشد.
    /// در ویرایش ۴ همان بند ۱-۷-۳ است.
    /// </summary>
    public static SdcOutcome Sdc(ControlContext ctx, BuildingParameters bp, SoftStoryOutcome soft,
                                 PlanIrregularityOutcome plan)
    {
        // Edition 4 returns here, so no design category, SDS or SD1 is computed for it.
        if (bp.IsEdition4) return Restriction4(ctx, bp, soft, plan);
        SdcOutcome o = new SdcOutcome();
        // Known becomes true only after Categorize returns. An ArgumentException leaves every
        // value unset and stores its message in Problem, while other exceptions propagate to the
        // caller.
        try { double sds, sd1; o.Category = RedundancyFactor.Categorize(bp, out sds, out sd1); o.Sds = sds; o.Sd1 = sd1; o.Ie = bp.ImportanceFactor; o.S1 = bp.S1; o.ImportanceGroup = bp.ImportanceGroup; o.Known = true; }
        catch (ArgumentException ex) { o.Problem = ex.Message; return o; }
        // The soft-storey and torsion restriction applies only to category 3; other categories
        // leave Forbidden empty.
        if (o.Category == SeismicDesignCategory.Sdc3)
        {
            if (soft != null && soft.Level >= 2) o.Forbidden.Add("طبقهٔ خیلی نرم (" + string.Join("، ", soft.SoftStories) + ")");
            if (plan != null && plan.Read && plan.Level == TorsionLevel.Severe)
                o.Forbidden.Add("نامنظمیِ پیچشیِ شدید (TIR = " + plan.MaxTIR.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }
        // Each spectral value is multiplied by Ie before logging. For example, Ie 1.2 and SDS 0.70
        // give 0.840.
        ctx.Log("🔹 گروهِ طراحیِ لرزه‌ای (جدول ۲-۶): " + o.Label + string.Format(CultureInfo.InvariantCulture,
              " — Ie·SDS = {0:0.000}، Ie·SD1 = {1:0.000}، Ie·S1 = {2:0.000}", o.Ie * o.Sds, o.Ie * o.Sd1, o.Ie * o.S1));
        return o;
    }

    public static string Summary(SdcOutcome o)
    {
        // A null outcome yields an empty string rather than a message.
        if (o == null) return "";
        // The edition-4 branch must come before the Known test, because edition-4 outcomes never
        // set Known.
        if (o.Edition == 4)
        {
            string head = "محدودیتِ احداثِ ساختمانِ نامنظم (۲۸۰۰ ویرایش ۴ بند ۱-۷-۳) — " + o.Zone4Label + "، زمینِ نوعِ " + o.SiteClass;
            if (o.Forbidden.Count > 0)
                return "✖ " + head + ": " + string.Join(" و ", o.Forbidden) + " در خطرِ متوسط و بالاتر فقط روی زمینِ نوعِ I تا III مجاز است (بند ۱-۷-۳-ب). سختیِ طبقه یا چیدمانِ لرزه‌بر باید عوض شود.";
            // There are three cases: forbidden entries give a failure line, a restricted pair with
            // no findings gives a pass, and an unrestricted pair is reported as not applicable.
            return "✅ " + head + (Forbidden4(o.HazardZone, o.SiteClass)
                ? ": طبقهٔ خیلی نرم و پیچشِ شدید ندارد (بند ۱-۷-۳-ب)."
                : ": بند ۱-۷-۳-ب شامل نمی‌شود.") + " «طبقهٔ خیلی ضعیف» (بند ۱-۷-۳-الف) را برنامه نمی‌سنجد.";
        }
        // An uncategorised outcome falls back to the Problem text that Sdc captured from
        // Categorize.
        if (!o.Known) return "ℹ گروهِ طراحیِ لرزه‌ای تعیین نشد: " + o.Problem;
        // The summary uses two decimals, while the log and the table use three.
        string basis = string.Format(CultureInfo.InvariantCulture,
            "گروهِ طراحیِ لرزه‌ای {0} (بند ۲-۷، جدول ۲-۶؛ Ie·SDS = {1:0.00}، Ie·SD1 = {2:0.00}، Ie·S1 = {3:0.00})",
            o.Label, o.Ie * o.Sds, o.Ie * o.Sd1, o.Ie * o.S1);
        if (o.Forbidden.Count > 0)
            return "✖ " + basis + ": " + string.Join(" و ", o.Forbidden) + " در این گروه مجاز نیست (بند ۳-۳-۳-ب). سیستم یا چیدمانِ لرزه‌بر باید عوض شود — مثلاً دیوارِ برشی در امتدادِ ضعیف.";
        // A pass outside category 3 says the restriction does not apply, not that the checks were
        // met.
        return "✅ " + basis + (o.Category == SeismicDesignCategory.Sdc3
            ? ": طبقهٔ خیلی نرم و پیچشِ شدید ندارد (بند ۳-۳-۳-ب)."
            : ": محدودیتِ بند ۳-۳-۳-ب (فقط برای گروهِ ۳) شامل نمی‌شود.");
    }

    public static ResultTable Table(SdcOutcome o)
    {
        // The edition-4 table is built even though Known is unset, which is why the null and Known
        // test comes afterwards.
        if (o != null && o.Edition == 4)
        {
            ResultTable t = new ResultTable("محدودیتِ احداث — ۲۸۰۰ ویرایش ۴ بند ۱-۷-۳",
                new string[] { "پارامتر", "مقدار", "بند" });
            t.AddRow(new object[] { "پهنهٔ خطرِ نسبی", o.Zone4Label, "جدول ۲-۱" });
            t.AddRow(new object[] { "نوعِ زمین", o.SiteClass.ToString(CultureInfo.InvariantCulture), "جدول ۲-۳" });
            // This row shows only whether the zone and site pair triggers the restriction; the
            // next row shows what was actually found in this structure.
            t.AddRow(new object[] { "خیلی نرم / پیچشیِ شدید", Forbidden4(o.HazardZone, o.SiteClass) ? "مجاز نیست (خطرِ متوسط و بالاتر، زمینِ IV)" : "مجاز", "۱-۷-۳-ب" });
            t.AddRow(new object[] { "ممنوعیتِ این سازه", o.Forbidden.Count == 0 ? "ندارد" : string.Join("، ", o.Forbidden), "۱-۷-۳-ب" });
            t.AddRow(new object[] { "طبقهٔ خیلی ضعیف", "سنجیده نمی‌شود", "۱-۷-۳-الف" });
            return t;
        }
        // Returns null for a null or uncategorised outcome, so callers must handle a missing
        // table.
        if (o == null || !o.Known) return null;
        CultureInfo cu = CultureInfo.InvariantCulture;
        ResultTable r = new ResultTable("گروهِ طراحیِ لرزه‌ای — بند ۲-۷ و جدول ۲-۶",
            new string[] { "پارامتر", "مقدار", "مرز / بند" });
        r.AddRow(new object[] { "گروهِ اهمیت", o.ImportanceGroup.ToString(cu), "بند ۱-۴-۱" });
        r.AddRow(new object[] { "Ie", o.Ie.ToString("0.0", cu), "جدول ۱-۱" });
        // The third column shows the limit each product is set against; this method only displays
        // the values and makes no comparison.
        r.AddRow(new object[] { "Ie·SDS", (o.Ie * o.Sds).ToString("0.000", cu), "۰٫۷۵" });
        r.AddRow(new object[] { "Ie·SD1", (o.Ie * o.Sd1).ToString("0.000", cu), "۰٫۴۰" });
        r.AddRow(new object[] { "Ie·S1", (o.Ie * o.S1).ToString("0.000", cu), "۰٫۶" });
        r.AddRow(new object[] { "گروهِ طراحیِ لرزه‌ای", o.Label, "جدول ۲-۶" });
        // The clause column marks whether this category is the one the restriction covers.
        r.AddRow(new object[] { "ممنوعیتِ بند ۳-۳-۳-ب", o.Forbidden.Count == 0 ? "ندارد" : string.Join("، ", o.Forbidden), o.Category == SeismicDesignCategory.Sdc3 ? "SDC-3" : "فقط SDC-3" });
        return r;
    }

    // ---- بند ۱-۶-۱ تبصرهٔ ۴ — درزِ انقطاع (separation joint) ----

    /// <summary>
    /// Separation joint (2800 clause 1-6-1 note 4; 4th edition clause 3-5-6). The joint is required for
    /// importance groups 1 and 2, or for more than 5 storeys or more than 18 m above the base level
    /// (more than 8 storeys in the 4th edition). When required, the earthquake displacements δeu relative
    /// to the base level give δM = Cd·δeu (4th edition) or max(Cd·δeu / Ie, 0.005·h) per storey;
    /// otherwise every storey is reported with 0.005·h.
    /// </summary>
    public static SeparationOutcome Separation(ControlContext ctx, cSapModel sap,
                                               DriftSettings settings, string folder)
    {
        SeparationOutcome o = new SeparationOutcome();
        // A missing BuildingParameters is replaced by a default instance, so the later reads of
        // Cd, Ie and the importance group never meet null.
        BuildingParameters bp = settings.BuildingParameters ?? new BuildingParameters();
        // With no detected load cases, the X and Y case sets below end up empty and no
        // displacement rows can match.
        SeismicCases cs = settings.LoadCases == null ? null : settings.LoadCases.Detected;
        bool ed4 = bp.IsEdition4;
        o.Edition = ed4 ? 4 : 5;
        // Edition 4 pins Ie to 1, and a non-positive factor also falls back to 1 so that the
        // division in the δM formula stays finite.
        o.Ie = ed4 ? 1.0 : (bp.ImportanceFactor > 0 ? bp.ImportanceFactor : 1.0);  // δM = Cd·δeu is not divided by Ie
        o.CdX = bp.SystemInfoX.Cd;
        o.CdY = bp.SystemInfoY.Cd;

        // Falls back to N_m_C if the current units cannot be read; the finally block restores
        // whichever value is held here.
        eUnits keep = eUnits.N_m_C;
        try { keep = sap.GetPresentUnits(); } catch { }
        try
        {
            // Working in metres makes the 18 m limit, the 0.005·h floor and the later ×100
            // conversion to centimetres hold.
            sap.SetPresentUnits(eUnits.N_m_C);
            // storey elevations
            int n = 0; string[] nm = null, similar = null; double[] el = null, h = null, ht = null;
            bool[] isMaster = null, splice = null;
            sap.Story.GetStories(ref n, ref nm, ref el, ref h, ref isMaster, ref similar, ref splice, ref ht);
            Dictionary<string, double> elev = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Bounding the loop by the shorter array guards against arrays of different length; a
            // storey name repeated in another letter case overwrites the earlier entry.
            for (int i = 0; i < Math.Min(nm == null ? 0 : nm.Length, el == null ? 0 : el.Length); i++)
                elev[nm[i]] = el[i];
            // Returns early with a problem message, and the finally block still restores the
            // units.
            if (elev.Count == 0) { o.Problem = "ترازِ طبقه‌ها خوانده نشد"; return o; }

            // top of the base — the storey just below the declared base story, else the lowest storey
            string baseStory = null;
            // The base storey is the highest storey strictly below the declared one. With storeys
            // at -3, 0 and 3 and the declared base at 3, it is the storey at 0. If nothing lies
            // below, it stays null and the lowest elevation is used.
            if (!string.IsNullOrEmpty(settings.BaseStoryName) && elev.ContainsKey(settings.BaseStoryName))
            {
                double be = elev[settings.BaseStoryName];
                baseStory = elev.Where(kv => kv.Value < be - 1e-6).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
            }
            double topOfBase = baseStory != null ? elev[baseStory] : elev.Values.Min();

            // upper storeys actually in the model, skipping ignored ones
            List<KeyValuePair<string, double>> up = elev.Where(kv => kv.Value > topOfBase + 1e-6 && !settings.IsIgnored(kv.Key))
                                                       .OrderBy(kv => kv.Value).ToList();
            o.Stories = up.Count;
            // Height is the top kept storey's elevation minus topOfBase, or zero when no storey is
            // kept.
            o.Height = up.Count == 0 ? 0 : up.Last().Value - topOfBase;

            // ---- storey count and height from the roof-storey reading, when available ----
            RoofStoriesOutcome rs = RoofStories.Last;
            // A successful roof-storey reading overrides the storey count and height, while the
            // rows still come from the list above. Edition 4 prefers the counted storey count when
            // it is positive.
            if (rs != null && rs.Read)
            {
                o.Stories = ed4 && rs.CountedStoryCount > 0 ? rs.CountedStoryCount : rs.StoriesToHeightTop;
                o.Height = rs.Height;
            }
            // Edition 4 requires the joint for importance groups 1 and 2 or for more than 8
            // storeys, and it ignores height.
            if (ed4)
            {
                if (bp.ImportanceGroup == 1 || bp.ImportanceGroup == 2)
                { o.Required = true; o.Why = "اهمیتِ «" + (bp.ImportanceGroup == 1 ? "خیلی زیاد" : "زیاد") + "» — با هر تعداد طبقه (ویرایش ۴ بند ۳-۵-۶)"; }
                else if (o.Stories > 8)
                { o.Required = true; o.Why = string.Format(CultureInfo.InvariantCulture, "{0} طبقه — بیش از ۸ طبقه (ویرایش ۴ بند ۳-۵-۶)", o.Stories); }
                else
                    o.Why = string.Format(CultureInfo.InvariantCulture, "{0} طبقه — هشت طبقه و کمتر، مشمولِ بند ۱-۴-۱ ِ ویرایش ۴", o.Stories);
            }
            else if (bp.ImportanceGroup == 1 || bp.ImportanceGroup == 2)
            { o.Required = true; o.Why = "اهمیتِ «" + (bp.ImportanceGroup == 1 ? "خیلی زیاد" : "زیاد") + "» — با هر تعداد طبقه"; }
            else if (o.Stories > 5 || o.Height > 18.0 + 1e-6)
            { o.Required = true; o.Why = string.Format(CultureInfo.InvariantCulture, "{0} طبقه و {1:0.0} m از ترازِ پایه (بیش از ۵ طبقه یا ۱۸ m)", o.Stories, o.Height); }
            else
                o.Why = string.Format(CultureInfo.InvariantCulture, "{0} طبقه و {1:0.0} m — مشمولِ بند ۱-۶-۱ (تبصرهٔ ۴)", o.Stories, o.Height);

            // ---- the X and Y EARTHQUAKE cases (the rule uses the seismic displacement δu) ----
            HashSet<string> qX = new HashSet<string>(new string[] { cs == null ? null : cs.EX, cs == null ? null : cs.EXP, cs == null ? null : cs.EXN }.Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
            // Empty case names are dropped and matching ignores case, so the sets may hold zero to
            // three names each.
            HashSet<string> qY = new HashSet<string>(new string[] { cs == null ? null : cs.EY, cs == null ? null : cs.EYP, cs == null ? null : cs.EYN }.Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> eqX = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> eqY = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Displacements are read only when the joint is required; otherwise every row uses the
            // 0.005·h floor.
            if (o.Required)
            {
                // Runs an analysis only when the model is unlocked and counts it in the shared
                // analysis counter.
                if (!sap.GetModelIsLocked()) { ctx.Log("   مدل تحلیل‌شده نیست — یک تحلیل برای درزِ انقطاع"); sap.Analyze.RunAnalysis(); DriftCounter.Analyses++; }
                // Output is narrowed to the earthquake cases before the table export; a failure to
                // set the display selection is ignored.
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (string c in qX.Concat(qY)) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
                try { string[] selc = qX.Concat(qY).ToArray(); sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref selc); } catch { }
                Tuple<List<string>, List<List<string>>> dt = Display(sap, DisplacementTable, Path.Combine(folder, "SeparationJoint_Displacements.csv"));
                if (dt == null) o.Problem = "جدولِ «" + DisplacementTable + "» گرفته نشد";
                else
                {
                    // Columns are located by header name, and a missing column gives -1, which
                    // Cell turns into an empty string.
                    int iSt = Idx(dt.Item1, "Story"), iCase = Idx(dt.Item1, "Output Case"), iDir = Idx(dt.Item1, "Direction"), iMx = Idx(dt.Item1, "Maximum");
                    foreach (List<string> r in dt.Item2)
                    {
                        string st = Cell(r, iSt), c = Cell(r, iCase), dir = Cell(r, iDir).ToUpperInvariant(); double v;
                        // Rows with a non-numeric Maximum are skipped.
                        if (!double.TryParse(Cell(r, iMx), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                        v = Math.Abs(v);
                        // Each storey keeps the largest absolute Maximum over all X cases in
                        // direction X; rows in the other direction are ignored for that set.
                        if (qX.Contains(c) && dir == "X") eqX[st] = Math.Max(eqX.ContainsKey(st) ? eqX[st] : 0.0, v);
                        if (qY.Contains(c) && dir == "Y") eqY[st] = Math.Max(eqY.ContainsKey(st) ? eqY[st] : 0.0, v);
                    }
                    o.Read = eqX.Count + eqY.Count > 0;
                    if (!o.Read) o.Problem = "ردیفی برای " + string.Join("/", qX.Concat(qY)) + " در جدولِ تغییرمکان نبود";
                }
                // Output selection is reset to all cases after the read, so later checks see every
                // case again.
                LoadCaseSelection.SelectAllForOutput(ctx, sap);
            }

            // ---- per-storey distance — every story, in both editions ----
            double baseX = baseStory != null && eqX.ContainsKey(baseStory) ? eqX[baseStory] : 0.0;
            double baseY = baseStory != null && eqY.ContainsKey(baseStory) ? eqY[baseStory] : 0.0;
            foreach (KeyValuePair<string, double> kv in up)
            {
                SeparationRow r = new SeparationRow { Story = kv.Key, H = kv.Value - topOfBase };
                // The floor is 0.005 times the height above the base; for example, H = 12 m gives
                // 0.06 m, which is 6 cm.
                double floor = 0.005 * r.H;
                if (o.Required)
                {
                    // δeu = earthquake displacement relative to the base level
                    r.DeuX = Math.Max(0.0, (eqX.ContainsKey(kv.Key) ? eqX[kv.Key] : 0.0) - baseX);
                    r.DeuY = Math.Max(0.0, (eqY.ContainsKey(kv.Key) ? eqY[kv.Key] : 0.0) - baseY);
                    // Edition 5 takes the larger of Cd·δeu/Ie and the floor. For example, Cd 5.5,
                    // δeu 0.02 m and Ie 1.2 give 0.0917 m, which beats 0.06 m. Edition 4 has no
                    // floor.
                    r.DmX = ed4 ? o.CdX * r.DeuX : Math.Max(o.CdX * r.DeuX / o.Ie, floor);
                    r.DmY = ed4 ? o.CdY * r.DeuY : Math.Max(o.CdY * r.DeuY / o.Ie, floor);
                }
                else r.DmX = r.DmY = floor;
                o.Rows.Add(r);
            }
            // Read is set for the not-required case because its rows depend on no displacement
            // data.
            if (!o.Required) o.Read = true;            // the distance-from-boundary table stands on its own
        }
        catch (Exception ex) { o.Problem = ex.Message; }
        finally { try { sap.SetPresentUnits(keep); } catch { } }

        ctx.Log("🔹 درزِ انقطاع (بند ۳-۱۲-۷): " + (o.Required ? "مشمول — " : "") + o.Why
             + (o.Rows.Count > 0 ? string.Format(CultureInfo.InvariantCulture,
                 " — بیشینهٔ δM: X {0:0.0} cm، Y {1:0.0} cm", o.MaxDmX * 100.0, o.MaxDmY * 100.0) : ""));
        return o;
    }

    public static string Summary(SeparationOutcome o)
    {
        if (o == null) return "";
        CultureInfo cu = CultureInfo.InvariantCulture;
        // A required joint whose displacements could not be read still has rows, but Read is
        // false, so the Problem text is reported instead.
        if (!o.Read || o.Rows.Count == 0)
            return "ℹ درزِ انقطاع (بند ۳-۱۲-۷) حساب نشد" + (string.IsNullOrEmpty(o.Problem) ? "" : ": " + o.Problem) + ".";
        // For this case the last row is the roof, and its DmX equals the 0.005·h floor.
        if (!o.Required)
            return string.Format(cu,
                "ℹ درزِ انقطاع: {0}؛ فاصلهٔ هر طبقه از مرزِ زمینِ همسایه دست‌کم ۰٫۰۰۵ ِ ارتفاعش از ترازِ پایه — بام {1:0.0} cm.",
                o.Why, o.Rows.Last().DmX * 100.0);
        // Uses the larger direction for the 70% figure; for example, a maximum of 9.17 cm gives
        // 6.4 cm.
        double bridge = Math.Max(o.MaxDmX, o.MaxDmY);
        if (o.Edition == 4)
            return string.Format(cu,
                "ℹ درزِ انقطاع (۲۸۰۰ ویرایش ۴ بند ۳-۵-۶، δM = Cd·δeu): {0}. بیشینهٔ δM: X {1:0.0} cm، Y {2:0.0} cm. اگر مشخصاتِ ساختمانِ همسایه در دست نیست، فاصلهٔ هر طبقه از زمینِ همسایه دست‌کم ۷۰٪ δM همان طبقه — در بام {3:0.0} cm؛ اگر هست، عرضِ درز = جذرِ مجموعِ مربعاتِ δM ِ دو ساختمان.",
                o.Why, o.MaxDmX * 100.0, o.MaxDmY * 100.0, 0.7 * bridge * 100.0);
        return string.Format(cu,
            "ℹ درزِ انقطاع (بند ۳-۱۲-۷، رابطهٔ ۳-۲۰): {0}. بیشینهٔ δM: X {1:0.0} cm، Y {2:0.0} cm. اگر مشخصاتِ ساختمانِ همسایه در دست نیست، فاصلهٔ هر طبقه از مرزِ مشترک دست‌کم ۷۰٪ δM همان طبقه (تبصرهٔ ۲) — در بام {3:0.0} cm؛ اگر هست، عرضِ درز = جذرِ مجموعِ مربعاتِ δM ِ دو ساختمان. جدولِ طبقه‌به‌طبقه پایین‌تر است.",
            o.Why, o.MaxDmX * 100.0, o.MaxDmY * 100.0, 0.7 * bridge * 100.0);
    }

    public static ResultTable Table(SeparationOutcome o)
    {
        if (o == null || o.Rows.Count == 0) return null;
        CultureInfo cu = CultureInfo.InvariantCulture;
        // DmX and DmY are equal here, so a single distance column is enough.
        if (!o.Required)
        {
            ResultTable close = new ResultTable(o.Edition == 4 ? "فاصله از مرزِ زمینِ همسایه — ویرایش ۴ بند ۱-۴-۱" : "فاصله از مرزِ زمینِ همسایه — بند ۱-۶-۱",
                new string[] { "طبقه", "ارتفاع از ترازِ پایه (m)", "حداقلِ فاصله ۰٫۰۰۵h (cm)" });
            foreach (SeparationRow r in o.Rows)
                close.AddRow(new object[] { r.Story, r.H.ToString("0.00", cu), (r.DmX * 100.0).ToString("0.0", cu) });
            return close;
        }
        ResultTable t = new ResultTable(o.Edition == 4
            ? string.Format(cu, "درزِ انقطاع — ویرایش ۴ بند ۳-۵-۶ (δM = Cd·δeu؛ Cd: X {0:0.0}، Y {1:0.0})", o.CdX, o.CdY)
            : string.Format(cu, "درزِ انقطاع — بند ۳-۱۲-۷ (Cd: X {0:0.0}، Y {1:0.0}؛ Ie {2:0.0})", o.CdX, o.CdY, o.Ie),
            new string[] { "طبقه", "ارتفاع از ترازِ پایه (m)", "δeu X (cm)", "δM X (cm)", "δeu Y (cm)", "δM Y (cm)", "فاصله از مرز ۰٫۷δM (cm)" });
        // The last column is 0.7 times the larger of the two δM values on that storey.
        foreach (SeparationRow r in o.Rows)
            t.AddRow(new object[] { r.Story, r.H.ToString("0.00", cu),
                (r.DeuX * 100.0).ToString("0.00", cu), (r.DmX * 100.0).ToString("0.0", cu),
                (r.DeuY * 100.0).ToString("0.00", cu), (r.DmY * 100.0).ToString("0.0", cu),
                (0.7 * Math.Max(r.DmX, r.DmY) * 100.0).ToString("0.0", cu) });
        return t;
    }

    // ---------------------------------------------------------------- table plumbing

    private static Tuple<List<string>, List<List<string>>> Display(cSapModel sap, string key, string path)
    {
        // Returns null on any exception, a nonzero return code, a missing file, or fewer than two
        // non-blank lines (a header alone).
        try
        {
            string[] f = new string[0]; int cnt = 0;
            // ETABS writes the table as a comma-separated file at the given path, and that file is
            // then read back from disk.
            if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref f, "", ref cnt, path, ",") != 0 || !File.Exists(path)) return null;
            List<string> lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count < 2) return null;
            return Tuple.Create(Split(lines[0]), lines.Skip(1).Select(Split).ToList());
        }
        catch { return null; }
    }

    private static int Idx(List<string> hdr, string name)
    {
        // Matching trims each header and ignores case, and the first match wins.
        for (int i = 0; i < hdr.Count; i++) if (string.Equals(hdr[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
    /// <summary>
    /// An out-of-range or negative index gives an empty string rather than throwing.
    /// </summary>
    private static string Cell(List<string> row, int i) { return i < 0 || i >= row.Count ? "" : row[i].Trim(); }

    private static List<string> Split(string line)
    {
        List<string> out_ = new List<string>(); StringBuilder sb = new StringBuilder(); bool quoted = false;
        foreach (char ch in line)
        {
            // A quote toggles quoting and is dropped, so a,"b,c",d splits into a, b,c and d, and a
            // doubled quote leaves nothing behind.
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == ',' && !quoted) { out_.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        // The last field is always added, so a trailing comma gives a final empty field and an
        // empty line gives one empty field.
        out_.Add(sb.ToString());
        return out_;
    }
}
