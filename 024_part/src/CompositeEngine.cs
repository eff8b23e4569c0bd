/*
 * Checks steel beams acting compositely with a concrete slab in two stages: the bare steel beam
 * carrying wet concrete, and the composite section in service. DetectGravityCases sorts the
 * model's linear static cases into dead and live lists by pattern type or by name. EvaluateAll
 * takes those lists and reads each beam's moment and deflection from the analysis results through
 * SumMomentAndDeflection. It then builds one result row per beam. Composite capacity is evaluated
 * repeatedly by ComputeCompositeMn while a bisection finds the least shear connection that is
 * enough, and stud strength with deck factors sets the stud count and spacing.
 */
using System;
using System.Collections.Generic;
using ETABSv1;

/// <summary>
/// موتور طراحی تیر مختلط — مراحل پیش و پس از عملکرد مختلط
/// </summary>
public static class CompositeEngine
{
    /// <summary>
    /// Resistance factor applied to every nominal moment capacity here, bare and composite alike.
    /// </summary>
    const double PhiB = 0.9;
    // ────────────────────────────────────────────
    // تشخیص بارهای ثقلی از مدل ETABS
    // ────────────────────────────────────────────
    public static void DetectGravityCases(cSapModel sap,
        out List<string> deadCases, out List<string> liveCases)
    {
        // Both lists are created before any model query, so a caller gets empty, non-null lists
        // even when the case list cannot be read.
        deadCases = new List<string>();
        liveCases = new List<string>();

        // نوع هر الگوی بار
        var patTypes = new Dictionary<string, eLoadPatternType>(
            StringComparer.OrdinalIgnoreCase);
        // Pattern types are looked up later by case name, so a case gets a type only when a load
        // pattern of the same name, ignoring case, exists. A pattern whose type query fails is
        // left out of the map.
        int np = 0; string[] pn = null;
        if (sap.LoadPatterns.GetNameList(ref np, ref pn) == 0 && pn != null)
            foreach (string p in pn)
            {
                eLoadPatternType t = eLoadPatternType.Other;
                if (sap.LoadPatterns.GetLoadType(p, ref t) == 0) patTypes[p] = t;
            }

        int ncs = 0; string[] cs = null;
        // A nonzero return or a null array from the case list query ends detection with both lists
        // still empty.
        if (sap.LoadCases.GetNameList(ref ncs, ref cs, default(eLoadCaseType)) != 0
            || cs == null) return;

        foreach (string c in cs)
        {
            // If the type query throws, ct keeps this LinearStatic default, so the case is still
            // sorted by its name rather than dropped.
            eLoadCaseType ct = eLoadCaseType.LinearStatic;
            int si = 0, sr = 0, auto = 0; eLoadPatternType dummy = eLoadPatternType.Other;
            try { sap.LoadCases.GetTypeOAPI_1(c, ref ct, ref si, ref dummy, ref sr, ref auto); }
            catch { }
            // Only linear static cases go on; modal, nonlinear and other kinds are skipped.
            if (ct != eLoadCaseType.LinearStatic) continue;

            // Name tests use a trimmed, upper-cased copy, so "dl " passes the exact DL test, while
            // the untouched name is what gets stored.
            string up = c.Trim().ToUpperInvariant();
            eLoadPatternType pt;
            bool known = patTypes.TryGetValue(c, out pt);

            // A case counts as dead from its pattern type or from name tokens. Contains-tests
            // match anywhere, as in "WALL_LOAD", while DL and D must be the whole name.
            bool isDead = (known && (pt == eLoadPatternType.Dead || pt == eLoadPatternType.SuperDead))
                          || up.Contains("DEAD") || up == "DL" || up == "D"
                          || up.StartsWith("SDL") || up.Contains("WALL") || up.Contains("PARTITION");
            bool isLive = (known && (pt == eLoadPatternType.Live || pt == eLoadPatternType.ReduceLive))
                          || up.Contains("LIVE") || up == "LL" || up == "L"
                          || up.StartsWith("LROOF");

            // Dead is tested first, so a name matching both rules, such as "DEAD+LIVE", goes only
            // to the dead list.
            if (isDead) deadCases.Add(c);
            else if (isLive) liveCases.Add(c);
        }
    }

    // ────────────────────────────────────────────
    // ارزیابی کل تیرها
    // ────────────────────────────────────────────
    public static List<CompositeBeamResult> EvaluateAll(cSapModel sap,
        List<CompositeBeamInfo> beams,
        Dictionary<string, CompositeSectionDef> catalog,
        List<string> deadCases, List<string> liveCases,
        CompositeDesignOptions opt)
    {
        // All later arithmetic and every value read back from the analysis is in newtons and
        // millimetres, so this unit switch must precede the result reads.
        sap.SetPresentUnits(eUnits.N_mm_C);
        var results = new List<CompositeBeamResult>();

        // Concrete strength is floored at 15 MPa before the modulus and the stud and slab
        // capacities are derived from it.
        double fc = Math.Max(opt.ConcreteFcMPa, 15.0);
        double ec = 4700.0 * Math.Sqrt(fc);        // E بتن (MPa) — ACI 318

        // هندسه دال/برگشت
        double hr = opt.IsSteelDeck
            ? Math.Max(0.0, Math.Min(opt.DeckRibHeightMm, opt.SlabThicknessMm - 40.0))
            : 0.0;
        // Concrete above the ribs is never taken as less than 40 mm, and for a flat slab hr is
        // zero. For example, a 150 mm slab on 75 mm ribs gives tc 75 and tcMid 112.5, the average
        // depth used for the wet-concrete weight.
        double tc = Math.Max(opt.SlabThicknessMm - hr, 40.0);  // بتن روی کنگره‌ها
        double tcMid = tc + 0.5 * hr;

        // The minimum composite fraction is clamped to 0.25–1.0, so an input of 10 % becomes 0.25
        // and 120 % becomes 1.0.
        double minPctFrac = Math.Max(0.25, Math.Min(1.0, opt.MinCompositePercent / 100.0));

        // سطح سرچفت
        double dStud = Math.Max(opt.StudDiameterMm, 10.0);
        // Stud shank area uses a diameter floored at 10 mm; 19 mm gives about 283.5 mm².
        double asa = Math.PI * dStud * dStud / 4.0;
        double fu = Math.Max(opt.StudFuMPa, 350.0);

        foreach (CompositeBeamInfo beam in beams)
        {
            CompositeSectionDef sec;
            // Beams whose section is missing from the catalog, or has non-positive I33 or area,
            // produce no result row, so the output can be shorter than the input.
            if (!catalog.TryGetValue(beam.Section, out sec)
                || sec.I33 <= 0 || sec.Area <= 0) continue;

            double L = beam.LengthMm;
            double s = beam.SpacingMm;         // فاصلهٔ تیرها (عرض بارگیر)
            double bEff = beam.BeffMm;

            double ei = sec.EMod * sec.I33;

            // ── پاسخ خطی از مدل تحلیلی ETABS ──
            double mDeadLin, wDeadLin;
            // Dead and live responses are each summed, unfactored, over every case in their list.
            SumMomentAndDeflection(sap, beam.UniqueName, deadCases, ei,
                out mDeadLin, out wDeadLin);

            double mLiveLin, wLiveLin;
            SumMomentAndDeflection(sap, beam.UniqueName, liveCases, ei,
                out mLiveLin, out wLiveLin);

            // ── مرحلهٔ ساخت (پیش از عملکرد مختلط) ──
            double wDeckN = 0.000024 * tcMid * s;                    // بتن تازه
            double wDeckExtraN = opt.IsSteelDeck ? (0.00015 * s) : 0.0; // برگشت فولادی
            double wSelfN = 0.0000785 * sec.Area;                    // تیر فولادی
            // The construction line load adds wet concrete, deck and beam self-weight; all but the
            // self-weight scale with the tributary spacing s.
            double wConstN = wDeckN + wDeckExtraN + wSelfN;
            double wLiveConstN = Math.Max(opt.ConstructionLiveKnM2, 0.0) * 0.001 * s;

            // The construction moment takes the larger of two factored combinations and applies
            // the simply supported uniform-load moment wL²/8.
            double muConstN = Math.Max(1.4 * wConstN, 1.2 * wConstN + 1.6 * wLiveConstN) * L * L / 8.0;

            double phiMnBare = PhiB * ComputeBareSteelMn(sec);    // مقاومت تیر فولادی تنها
            // 9.99 is reported when the bare capacity is not above 1 N·mm, avoiding division by a
            // zero or tiny capacity.
            double constRatio = phiMnBare > 1.0 ? muConstN / phiMnBare : 9.99;

            // Wet deflection uses the simply supported uniform-load formula 5wL⁴/384EI on the bare
            // steel and is checked against span/240.
            double deltaWet = 5.0 * wConstN * Math.Pow(L, 4) / (384.0 * ei);
            double allowWet = L / 240.0;

            // ── مرحلهٔ مختلط ──
            double muCompN = Math.Max(1.4 * mDeadLin, 1.2 * mDeadLin + 1.6 * mLiveLin);
            // When the analysis moments are under half the construction moment, a load based on s
            // sets a floor on the demand. If the summed live deflection is also near zero, it is
            // recomputed from that load on the bare section.
            if (muCompN < muConstN * 0.5)
            {
                // جایگزینی: بار مردهٔ سنگین‌تر
                double rawDead = 0.002 * s;
                double wTotDead = wConstN + 0.0015 * s;
                muCompN = Math.Max(muCompN, (1.2 * wTotDead + 1.6 * rawDead) * L * L / 8.0);
                if (wLiveLin < 0.0001)
                {
                    wLiveLin = 5.0 * rawDead * Math.Pow(L, 4) / (384.0 * ei);
                }
            }

            // ضرایب کاهندهٔ برگشت
            double rg, rp;
            // Stud reduction factors are first taken for one stud per rib; they are recomputed if
            // two studs per row become necessary.
            ComputeDeckFactors(opt, hr, studsPerRib: 1, out rg, out rp);

            double qn = ComputeStudQn(asa, fc, ec, fu, rg, rp);

            // ظرفیت بتن
            double vc = 0.85 * fc * bEff * tc;

            // ظرفیت فولاد
            double af = sec.Area;
            double vs = af * sec.Fy;

            double pnaTopSteel;
            string pnaLoc;
            // Full composite action is limited by the weaker of slab crushing and steel yielding,
            // and every interaction level below is a fraction of this force.
            double qS = Math.Min(vc, vs);
            double mPartialCap = ComputeCompositeMn(sec, bEff, tc, hr, fc, qS, out pnaTopSteel, out pnaLoc);
            double phiMnPartial = PhiB * mPartialCap;

            double ratio;
            // When even full interaction falls short of the demand, the ratio stays 1.0 and the
            // shortfall appears later as a flexure ratio above one.
            if (muCompN >= phiMnPartial)
            {
                ratio = 1.0;
            }
            else
            {
                double tmp;
                string tmpLoc;
                double phiMnMin = PhiB * ComputeCompositeMn(sec, bEff, tc, hr, fc, minPctFrac * qS, out tmp, out tmpLoc);
                // If the minimum allowed interaction already carries the demand, no search is
                // needed.
                if (muCompN <= phiMnMin)
                {
                    ratio = minPctFrac;
                }
                else
                {
                    // جستجوی دوبخشی برای کمترین درصد اندرکنش کافی
                    double lo = minPctFrac;
                    double hi = 1.0;
                    // Each pass halves the bracket [lo, hi], keeping hi at a level that carries
                    // the demand. Twenty-two passes shrink a 0.75-wide bracket to about 1.8e-7.
                    for (int it = 0; it < 22; it++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if (PhiB * ComputeCompositeMn(sec, bEff, tc, hr, fc, mid * qS, out tmp, out tmpLoc) >= muCompN)
                            hi = mid;
                        else
                            lo = mid;
                    }
                    ratio = hi;
                }
            }

            // چیدن سرچفت
            double halfSpan = 0.5 * L;
            // Maximum spacing is eight slab thicknesses capped at 900 mm, so a 150 mm slab gives
            // 900. Minimum spacing is six stud diameters, so 19 mm gives 114.
            double sMaxRule = Math.Min(8.0 * opt.SlabThicknessMm, 900.0);
            double sMinRule = 6.0 * dStud;

            int studsPerRow = 1;
            double qnPerScan = qn;

            // Studs per half span is the required shear divided by one stud's strength, rounded
            // up. For example, ratio 0.5, qS 1,000,000 N and qn 80,000 N give ceil(6.25) = 7.
            int studsPerHalf = Math.Max(1, (int)Math.Ceiling(ratio * qS / Math.Max(qnPerScan, 1.0)));
            // Enough studs are also forced so that spacing stays within the maximum: a 6000 mm
            // span with the 900 mm limit needs ceil(3000/900) = 4 per half.
            int req = Math.Max(1, (int)Math.Ceiling(halfSpan / Math.Max(sMaxRule, 100.0)));
            if (studsPerHalf < req) studsPerHalf = req;

            double studSpacing = halfSpan / studsPerHalf;
            // Spacing below the minimum switches to pairs of studs. The count is recomputed with
            // the paired reduction factors and rounded up to an even number, and spacing is then
            // measured between rows.
            if (studSpacing < sMinRule)
            {
                studsPerRow = 2;
                ComputeDeckFactors(opt, hr, studsPerRow, out rg, out rp);
                qnPerScan = ComputeStudQn(asa, fc, ec, fu, rg, rp);
                studsPerHalf = Math.Max(2, (int)Math.Ceiling(ratio * qS / Math.Max(qnPerScan, 1.0)));
                if (studsPerHalf % 2 != 0) studsPerHalf += 1;
                int rows = studsPerHalf / 2;
                studSpacing = halfSpan / Math.Max(rows, 1);
            }

            // Provided connection is capped at the full-interaction force, so extra studs from
            // rounding or spacing rules do not raise capacity past full composite.
            double qSprov = Math.Min(qS, studsPerHalf * qnPerScan);
            double ratioProv = qS > 1.0 ? Math.Min(1.0, qSprov / qS) : 1.0;

            // Final capacity and the reported neutral axis come from the provided connection, not
            // from the searched ratio.
            double mCompFinal = ComputeCompositeMn(sec, bEff, tc, hr, fc,
                                                    qSprov, out pnaTopSteel, out pnaLoc);
            double phiMnComp = PhiB * mCompFinal;
            double flexRatio = phiMnComp > 1.0 ? muCompN / phiMnComp : 9.99;

            // ── خیز بار زنده در حالت مختلط ──
            double ecRatio = sec.EMod / ec;
            // Slab width is divided by the modular ratio to express the concrete as equivalent
            // steel. Heights are measured up from the beam bottom, with the slab centroid at beam
            // depth plus rib height plus half of tc.
            double bTr = bEff / ecRatio;
            double aTr = bTr * tc;

            double yBar = 0.5 * sec.Depth;
            double yDeck = sec.Depth + hr + 0.5 * tc;
            double yComp = (sec.Area * yBar + aTr * yDeck) / (sec.Area + aTr);

            double iTr = sec.I33
                       + sec.Area * Math.Pow(yBar - yComp, 2)
                       + (bTr * Math.Pow(tc, 3) / 12.0)
                       + aTr * Math.Pow(yDeck - yComp, 2);

            // Effective inertia interpolates between the bare and transformed values by the square
            // root of the provided fraction: 25 % adds half the gain and 100 % adds all of it.
            double iEff = sec.I33 + Math.Sqrt(Math.Max(0, ratioProv)) * Math.Max(0, iTr - sec.I33);

            // Live deflection from the analysis, based on bare-steel EI, is scaled by I33/Ieff;
            // the floor keeps that scale at most one.
            double deltaLive = wLiveLin * (sec.I33 / Math.Max(iEff, sec.I33));
            double allowLive = L / 360.0;

            results.Add(new CompositeBeamResult
            {
                UniqueName = beam.UniqueName,
                Label = beam.Label,
                Story = beam.Story,
                Section = beam.Section,
                LengthMm = L,
                SpacingMm = s,
                BeffMm = bEff,
                MuConstKnM = muConstN / 1e6,
                PhiMnConstKnM = phiMnBare / 1e6,
                ConstFlexRatio = constRatio,
                DeltaWetMm = deltaWet,
                AllowWetMm = allowWet,
                MuCompKnM = muCompN / 1e6,
                PhiMnCompKnM = phiMnComp / 1e6,
                CompFlexRatio = flexRatio,
                CompositePercent = ratioProv * 100.0,
                PnaFromTopSteelMm = pnaTopSteel,
                PnaLocation = pnaLoc,
                StudQnKn = qnPerScan / 1000.0,
                RgFactor = rg,
                RpFactor = rp,
                StudsPerHalfSpan = studsPerHalf,
                StudSpacingMm = studSpacing,
                StudsPerRow = studsPerRow,
                IeffMm4 = iEff,
                DeltaLiveCompMm = deltaLive,
                AllowLiveCompMm = allowLive
            });
        }
        return results;
    }

    // ────────────────────────────────────────────
    // ضرایب کاهش ظرفیت سرچفت روی برگشت
    // ────────────────────────────────────────────
    private static void ComputeDeckFactors(CompositeDesignOptions opt, double hr, int studsPerRib,
                                           out double rg, out double rp)
    {
        // Without a deck, or with ribs no taller than 1 mm, rg is 1.0 and rp is 0.75.
        if (!opt.IsSteelDeck || hr <= 1.0)
        {
            rg = 1.0;       // فاقد برگشت
            rp = 0.75;
            return;
        }

        if (opt.DeckPerpendicular)
        {
            // With ribs perpendicular to the beam, one stud per rib keeps rg at 1.0, more than one
            // drops it to 0.85, and rp is 0.6.
            rg = (studsPerRib <= 1) ? 1.0 : 0.85;
            rp = 0.6;
        }
        else
        {
            // With parallel ribs, a rib width-to-height ratio of at least 1.5 keeps rg at 1.0; for
            // example, 150/75 = 2.
            double ratio = hr > 1.0 ? opt.DeckRibWidthMm / hr : 2.0;
            rg = ratio >= 1.5 ? 1.0 : 0.85;
            rp = 0.75;
        }
    }

    // مقاومت برشی یک سرچفت
    private static double ComputeStudQn(double asa, double fc, double ec, double fu,
                                        double rg, double rp)
    {
        // Stud strength is the smaller of the concrete-bearing limit and the stud tensile limit
        // reduced by rg and rp.
        double qn1 = 0.5 * asa * Math.Sqrt(fc * ec);
        double qn2 = rg * rp * asa * fu;
        return Math.Min(qn1, qn2);
    }

    // مقاومت خمشی تیر فولادی تنها با کنترل لاغری بال
    private static double ComputeBareSteelMn(CompositeSectionDef sec)
    {
        double mSquash = sec.Z33 * sec.Fy;
        // Flange slenderness is half the flange width over its thickness. Between limits of 0.38
        // and 1.0 times sqrt(E/Fy), the moment drops linearly from Z·Fy toward 0.7·Fy·S.
        double slenderness = 0.5 * sec.Width / Math.Max(sec.Tf, 0.1);
        double lpd = 0.38 * Math.Sqrt(sec.EMod / Math.Max(sec.Fy, 1));
        double lrd = 1.00 * Math.Sqrt(sec.EMod / Math.Max(sec.Fy, 1));
        if (slenderness <= lpd) return mSquash;
        double mY = 0.7 * sec.Fy * sec.S33;
        if (slenderness < lrd)
            return mSquash - (mSquash - mY) * ((slenderness - lpd) / Math.Max(lrd - lpd, 1e-6));
        return Math.Min(mSquash, mY);
    }

    // محاسبهٔ مقاومت خمشی مقطع مختلط با PNA نسبت به بالای تیرِ فولادی
    private static double ComputeCompositeMn(CompositeSectionDef sec,
                                              double bEff, double tc, double hr,
                                              double fc, double qSumN, out double pnaFromTopSteelMm,
                                              out string pnaLocation)
    {
        // asteel holds the slab compression capacity. The compression block force a is the least
        // of the connection force, the slab capacity and the steel capacity.
        double asteel = 0.85 * fc * bEff * tc;          // ظرفیت بتن
        double asteelSteel = sec.Area * sec.Fy;        // ظرفیت فولاد
        double a = Math.Min(qSumN, Math.Min(asteel, asteelSteel));
        // Block depth is capped at tc, so the stress block never extends into the ribs.
        double aNeutral = a / Math.Max(0.85 * fc * bEff, 1.0);           // تنش ۸۵٪ fc روی همهٔ دال
        if (aNeutral > tc) aNeutral = tc;

        double yC = sec.Depth + hr + tc - 0.5 * aNeutral;               // بازوی بتنی
        // Half the steel force not balanced by the slab must act as compression in the steel so
        // that the section stays in equilibrium. Zero or less means the neutral axis lies in the
        // slab.
        double qTension = 0.5 * (asteelSteel - a);                      // بخش فشاری فولاد

        if (qTension <= 0.001)
        {
            pnaFromTopSteelMm = 0.0;
            pnaLocation = "داخل دال بتنی";
            // With the neutral axis in the slab, the moment is the slab force times its lever arm
            // to the steel centroid at half depth.
            return a * (yC - 0.5 * sec.Depth);
        }

        double qFlangeTop = sec.Width * sec.Tf * sec.Fy;
        double resultant;
        double armSteel;
        // Steel compression that fits within the top flange places the neutral axis at depth y
        // inside it. Otherwise the flange is fully compressed and the rest goes into the web, with
        // its depth capped at half the clear web height.
        if (qTension <= qFlangeTop)
        {
            double y = qTension / Math.Max(sec.Width * sec.Fy, 1.0);
            pnaFromTopSteelMm = y;
            pnaLocation = "بال بالایی تیر";
            var yc = sec.Depth - 0.5 * y;
            resultant = qTension * yc;
            armSteel = resultant;
        }
        else
        {
            double qweb = qTension - qFlangeTop;
            double hwb = Math.Max(sec.Depth - 2.0 * sec.Tf, 1.0);
            double yw = Math.Min(qweb / Math.Max(sec.Tw * sec.Fy, 1.0), 0.5 * hwb);
            pnaFromTopSteelMm = sec.Tf + yw;
            pnaLocation = "جان تیر فولادی";
            double ycf = sec.Depth - 0.5 * sec.Tf;
            double ycw = sec.Depth - sec.Tf - 0.5 * yw;
            resultant = qFlangeTop * ycf + qweb * ycw;
            armSteel = resultant;
        }

        // Moments are taken about the beam bottom: slab force times its height, plus twice the
        // steel compression moment, minus the whole steel yield force at mid-depth. The result is
        // compared with Z33·Fy and the larger is returned.
        double clc = a * yC + 2 * armSteel - asteelSteel * (0.5 * sec.Depth);
        double cmax = sec.Z33 * sec.Fy;
        return Math.Max(clc, cmax);
    }

    // ────────────────────────────────────────────
    // خوانش لنگر و خیز برای همهٔ حالت‌های بار یک تیر
    // ────────────────────────────────────────────
    private static void SumMomentAndDeflection(cSapModel sap, string frameName,
        List<string> cases, double ei,
        out double totalPosMomentNmm, out double totalDeflMm)
    {
        totalPosMomentNmm = 0.0;
        totalDeflMm = 0.0;
        foreach (string c in cases)
        {
            // Output selection is reset for each case so that each extraction sees only that case;
            // totals are plain sums across cases.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            double m, d;
            ExtractMomentAndDeflection(sap, frameName, ei, out m, out d);
            totalPosMomentNmm += m;
            totalDeflMm += d;
        }
    }

    // استخراج خیز حداکثر و لنگر مثبت حداکثر
    private static void ExtractMomentAndDeflection(cSapModel sap, string frameName,
        double ei, out double posMomentNmm, out double maxDeflMm)
    {
        posMomentNmm = 0.0;
        maxDeflMm = 0.0;

        int n = 0;
        string[] obj = null, elm = null, loadCase = null, stepType = null;
        double[] objSta = null, elmSta = null, stepNum = null;
        double[] p = null, v2 = null, v3 = null;
        double[] t = null, m2 = null;
        double[] m3 = null;

        // A failed query, fewer than two stations, or missing arrays leave both outputs at zero.
        if (sap.Results.FrameForce(frameName, eItemTypeElm.ObjectElm,
                ref n, ref obj, ref objSta, ref elm, ref elmSta, ref loadCase, ref stepType, ref stepNum,
                ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0 || n < 2 || objSta == null || m3 == null)
            return;

        var pairs = new List<KeyValuePair<double, double>>();
        for (int i = 0; i < n; i++) pairs.Add(new KeyValuePair<double, double>(objSta[i], m3[i]));
        // Stations are sorted by distance along the object so that the integration runs from start
        // to end.
        pairs.Sort((a, b) => a.Key.CompareTo(b.Key));
        double x0 = pairs[0].Key;
        double L = pairs[pairs.Count - 1].Key - x0;
        if (L <= 1.0) return;

        int m = pairs.Count;
        double[] xAbs = new double[m];
        double[] kappa = new double[m];
        double maxPos = 0.0;
        double midVal = 0.0;
        for (int i = 0; i < m; i++)
        {
            xAbs[i] = pairs[i].Key - x0;
            double mom = pairs[i].Value;
            kappa[i] = mom / ei;
            if (mom > maxPos) maxPos = mom;
            double rel = xAbs[i] / L;
            // The largest absolute moment between 20 % and 80 % of the length is used only when no
            // positive moment above 0.001 N·mm exists.
            if (rel >= 0.2 && rel <= 0.8 && Math.Abs(mom) > midVal) midVal = Math.Abs(mom);
        }
        posMomentNmm = maxPos > 0.001 ? maxPos : midVal;

        // انتگرال دوگانه → خیز حداکثر
        double[] theta = new double[m];
        double[] defl = new double[m];
        // Curvature M/EI is integrated twice by the trapezoidal rule, starting from zero slope and
        // zero deflection at the first station.
        for (int i = 1; i < m; i++)
        {
            double dx = xAbs[i] - xAbs[i - 1];
            theta[i] = theta[i - 1] + 0.5 * (kappa[i - 1] + kappa[i]) * dx;
            defl[i] = defl[i - 1] + 0.5 * (theta[i - 1] + theta[i]) * dx;
        }
        double last = defl[m - 1];
        for (int i = 0; i < m; i++)
        {
            // Subtracting the chord x/L times the end value forces zero deflection at both ends,
            // as for simple supports, and the largest absolute remaining value is kept. For
            // example, if last is −10 mm, 5 mm is added back at midspan.
            double corrected = Math.Abs(defl[i] - xAbs[i] / L * last);
            if (corrected > maxDeflMm) maxDeflMm = corrected;
        }
    }
}
