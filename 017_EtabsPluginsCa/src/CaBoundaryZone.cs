using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

// CSA A23.3-19 Shear Wall Boundary Zone & Rotational Capacity Check (Cl. 21.5.7).
//
// CSA A23.3-19 does NOT use the 0.2*f'c stress-ratio method found in ACI 318. Instead, Cl. 21.5.7
// verifies that the wall has sufficient inelastic rotational capacity:
//   - theta_ic (cap) >= theta_id (demand)
// Ductile walls (Rd >= 3.5) use a minimum theta_id of 0.0040, moderately ductile walls 0.0030.
//
// When theta_id > theta_ic, boundary confinement is required:
//   - eps_cu = (theta_id + 0.002) * 2c / lw, max 0.014 (unconfined limit 0.0035)
//   - kp = 0.1 + 30*eps_cu
//   - l_bz = max(c*(1 - 0.0035/eps_cu), 0.5*c, 0.15*lw)
//   - s_max: ductile min(6*d_bl, 24*d_tie, bw/2, 150mm); otherwise min(8*d_bl, 24*d_tie, bw/2, 200mm)
// Above the plastic hinge, c/lw limits apply [Cl. 21.5.7.1.2]:
//   Conventional: c<=0.6*lw;  Ductile: c<=0.4*lw;  Other: c<=0.5*lw.
//
// ETABS writes c, lw and theta_id/theta_ic in its Shear Wall Pier Design Summary. We read those values
// and recheck with gamma_wd derived from the base pier D/C ratio instead of the fixed ETABS value 1.3.

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Implements IControl. All work happens in Run, and the helpers below are static and hold no
    /// state, so every call reads the model afresh.
    /// </summary>
    public class CaBoundaryZone : IControl
    {
        // ---- Local data types ------------------------------------------------

        private sealed class WallSystemSpec
        {
            /// <summary>
            /// Bilingual display labels for the selected system; they appear only in messages and
            /// in the parameter table.
            /// </summary>
            public string LabelEn;
            public string LabelFr;
            /// <summary>
            /// Rd and Ro are fixed per system by ParseWallSystem and enter theta_id as the product
            /// Ro*Rd.
            /// </summary>
            public double Rd;
            public double Ro;
            /// <summary>
            /// IsCoupled selects the coupled-wall theta_id formula. IsConventional routes rows to
            /// the c-limit checks and keeps them out of the rotation check.
            /// </summary>
            public bool IsCoupled;
            public bool IsConventional;

            /// <summary>
            /// Rd &gt;= 3.5 selects the 0.0040 theta_id floor, the tighter tie spacing, the 0.4*lw
            /// limit above the hinge and the 1.3/0.9 factor in gamma_wd. ParseWallSystem produces
            /// this for its Rd 3.5 and 4.0 systems.
            /// </summary>
            public bool IsDuctile { get { return Rd >= 3.5; } }
            /// <summary>
            /// True for the Rd 2.0 and 2.5 systems from ParseWallSystem; it only sets the 0.0030
            /// floor and its label.
            /// </summary>
            public bool IsModDuctile { get { return Rd >= 2.0 && Rd <= 2.5; } }
        }

        /// <summary>
        /// One storey from Story Definitions. ReadStories fills in the elevations by stacking the
        /// heights from the bottom up.
        /// </summary>
        private sealed class StoryInfo
        {
            public string Name;
            public double HeightM;       // storey height in m (0 if unknown)
            public double BaseElevM;     // bottom z in m
            public double TopElevM;      // top z in m
        }

        /// <summary>
        /// One merged story/pier row of the ETABS design summary, with lengths in metres.
        /// ReadPierBoundaryTable folds several table lines for the same pair into one.
        /// </summary>
        private sealed class PierBzRow
        {
            public string Story;
            public string Pier;
            public double LwM;
            public double BwM;
            public double CDepthM;
            public double CLimitM;
            /// <summary>
            /// ETABS theta values are dimensionless rotations. They are shown for comparison and
            /// used as fallbacks when Delta_f, hw, lw or c are missing.
            /// </summary>
            public double EtabsIRotDemand;
            public double EtabsIRotCap;
            public string EtabsBoundaryZone;
            /// <summary>
            /// Flexural demand/capacity ratio; it feeds the per-pier base ratio used for gamma_wd.
            /// </summary>
            public double DcRatio;
        }

        // ---- Entry point ----------------------------------------------------

        public ControlResult Run(ControlContext ctx)
        {
            // Invariant culture keeps decimal points in every formatted number, whatever the
            // machine locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The language is resolved before the try block so that the catch block can still
            // choose the message language.
            string lang = ResolveLang(ctx);
            bool fr = CaText.IsFrench(lang);

            try
            {
                var eng = ctx.Etabs;
                var sap = (ETABSv1.cSapModel)eng.SapModel;
                // Units are switched to kN, m, C so table numbers arrive in metres. The finally
                // block below restores the previous units even when a read throws.
                var oldUnits = sap.GetPresentUnits();
                sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

                List<StoryInfo> stories;
                double totalHeightM;
                List<PierBzRow> pierRows;
                double elasticRoofM;
                string tableUsed;

                try
                {
                    // Analysis runs only when requested (the default is true) and the model is not
                    // locked. ETABS locks a model once it holds results, so a locked model is read
                    // as already analysed.
                    if (ctx.GetBool("RunAnalysisIfNeeded", true) &&
                        !sap.GetModelIsLocked())
                    {
                        ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                        eng.RunAnalysis();
                    }

                    // Selecting every load case first makes the display tables include all cases,
                    // which lets the roof displacement reader see the seismic ones.
                    SelectAllForOutput(sap);

                    // Order matters: ReadElasticRoofDisplacementMm takes the roof name from the
                    // first entry of the list read here.
                    stories    = ReadStories(ctx, out totalHeightM);
                    pierRows   = ReadPierBoundaryTable(ctx, out tableUsed);
                    elasticRoofM = ReadElasticRoofDisplacementMm(ctx, stories);
                }
                finally { sap.SetPresentUnits(oldUnits); }

                // Wall system & parameters
                WallSystemSpec sys = ParseWallSystem(ctx.GetText("WallSystem", ""));
                double gammaWd  = ctx.GetNumber("GammaWd", 0.0);         // user override; 0 = auto
                // Delta_f is in mm; zero or a negative value means it was not supplied.
                double deltaFmm = ctx.GetNumber("RoofDriftDeltaFMm", 0.0);

                // If delta_f not set, fall back to elastic-roof result from analysis
                if (deltaFmm <= 0.0) deltaFmm = elasticRoofM;

                // The simplified route only applies to rows that reach it with Rd <= 2; see the
                // branch below.
                bool useSimplified = ctx.GetBool("UseSimplified21_5_7_6", false);
                double fcMpa = Math.Max(20.0, Math.Min(80.0, ctx.GetNumber("FcMpa", 35.0)));
                double fyMpa = Math.Max(300.0, Math.Min(500.0, ctx.GetNumber("FyMpa", 400.0)));

                // Unknown bar names fall back to 20M. This bar limits tie spacing to 6 or 8 bar
                // diameters, and ties are taken as 10M for the 24*d_tie term.
                CaRebarSpec maxLongitudinal = CaRebar.Get(ctx.GetText("MaxBoundaryBarSize", "20M")) ?? CaRebar.Bar20M;
                double dbLong = maxLongitudinal.NominalDiameterMm;
                double dbTie  = CaRebar.Bar10M.NominalDiameterMm;

                // hw comes from the summed story heights. Only when no positive height was read is
                // the upstream caHeightM input used; a 0 there leaves hw to the per-row fallback.
                double heightM = totalHeightM > 0.0 ? totalHeightM : ctx.InputNumber("caHeightM", 0.0);

                // Upstream: check wall hinge irregularity flag
                bool hingeIrregular = ReadUpstreamBool(ctx, "caWallHingeIrregularity");

                // ---- Per-story boundary zone lookup ----------------------------

                var storyByName = new Dictionary<string, StoryInfo>(StringComparer.OrdinalIgnoreCase);
                // The first story of a given name wins, compared case-insensitively, so duplicate
                // names do not throw.
                foreach (StoryInfo s in stories)
                {
                    if (!storyByName.ContainsKey(s.Name))
                        storyByName[s.Name] = s;
                }

                // ---- Base D/C ratio per pier ----

                var pierSeen = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); // pier -> max D/C at base
                foreach (PierBzRow r in pierRows)
                {
                    StoryInfo si;
                    // Unknown stories get MaxValue so they can never count as base rows in this
                    // pass.
                    double baseElevM = storyByName.TryGetValue(r.Story, out si) ? si.BaseElevM : double.MaxValue;
                    // A base elevation within 5 cm of zero marks the lowest storey. Its D/C is
                    // taken as the pier's base ratio, keeping the largest positive value across
                    // that pier's base rows.
                    bool isHinge = baseElevM <= 0.05;
                    if (isHinge && r.DcRatio > 0.0)
                    {
                        double prev;
                        if (!pierSeen.TryGetValue(r.Pier, out prev) || r.DcRatio > prev)
                            pierSeen[r.Pier] = r.DcRatio;
                    }
                }
                // Piers without a base-level row: take the first positive ratio
                foreach (PierBzRow r in pierRows)
                {
                    // Second pass: a pier with no positive base ratio takes the first positive
                    // ratio in table order, whatever its story. Piers with no positive ratio at
                    // all stay absent and get the 0.85 default later.
                    if (!pierSeen.ContainsKey(r.Pier) && r.DcRatio > 0.0)
                        pierSeen[r.Pier] = r.DcRatio;
                }

                // Counters are per row, meaning one per story and pier, not per distinct pier.
                // aboveFailCount is a subset of failCount.
                int failCount = 0, confinedCount = 0, aboveFailCount = 0;
                // maxEpsCu starts at the unconfined limit 0.0035, so the reported maximum never
                // drops below it. minThetaIc starts at MaxValue and is reset after the loop if no
                // row reached the rotation check.
                double maxThetaId = 0.0, minThetaIc = double.MaxValue, maxEpsCu = 0.0035;

                var table = new ResultTable(fr
                    ? "Verification des zones de rive et capacite de rotation — CSA A23.3-19 art. 21.5.7"
                    : "Shear Wall Boundary Zone & Rotational Capacity — CSA A23.3-19 Cl. 21.5.7",
                    fr ? "Etage" : "Story", "Pier", fr ? "Zone" : "Zone",
                    "lw / c (m)", "gamma_wd", "ETABS theta_id/ic",
                    "CSA theta_id", "CSA theta_ic (0.0035)",
                    "eps_cu req / kp", fr ? "Zone de rive (l_bz, s_max)" : "Boundary Zone (l_bz, s_max)",
                    fr ? "Statut" : "Status");

                foreach (PierBzRow r in pierRows)
                {
                    StoryInfo si;
                    // Here an unknown story defaults to elevation 0, so it is treated as inside
                    // the hinge region, unlike in the D/C pass above.
                    double baseElevM = storyByName.TryGetValue(r.Story, out si) ? si.BaseElevM : 0.0;
                    // hw falls back to the top elevation of the first (roof) story, which is the
                    // stacked height, and to 10 m when no stories were read.
                    double hwForCheck = heightM > 0.0 ? heightM : (stories.Count > 0 ? stories[0].TopElevM : 10.0);

                    double lwM = r.LwM;
                    double bwM = r.BwM;
                    double cM  = r.CDepthM;

                    // Plastic hinge region: from base up to lw (conventional) or 0.5*lw + 0.1*hw
                    double hingeH = sys.IsConventional ? 1.0 * lwM : 0.5 * lwM + 0.1 * hwForCheck;
                    // Example: lw = 6 m and hw = 30 m for a non-conventional wall give hingeH = 3
                    // + 3 = 6 m, so stories whose base lies below 6 m are hinge rows. With lw
                    // unknown, only the lowest storey counts. The 1e-6 tolerance keeps a story
                    // that starts exactly at hingeH outside the hinge.
                    bool isHinge = lwM > 0.0 ? (baseElevM < hingeH - 1e-6) : (baseElevM < 0.05);

                    double dc = 0.85;
                    // TryGetValue sets dc to 0 when the pier is missing, so 0.85 must be
                    // reassigned here; the initial value alone would not survive the call.
                    if (!pierSeen.TryGetValue(r.Pier, out dc) || dc <= 0.0) dc = 0.85;
                    // gamma_wd is computed for every row for display, but it enters the demand
                    // only through the cantilever theta_id formula.
                    double gammaWdActual = ComputeActualGammaWd(sys, dc, gammaWd);

                    string zoneTag = isHinge ? (fr ? "Rotule" : "Hinge") : (fr ? "Hors rot." : "Above");
                    // ETABS rotations are shown only when at least one of them is positive.
                    string etabsIrot = r.EtabsIRotDemand > 0.0 || r.EtabsIRotCap > 0.0
                        ? string.Format(inv, "{0:0.0000} / {1:0.0000}", r.EtabsIRotDemand, r.EtabsIRotCap) : "-";

                    if (!isHinge)
                    {
                        // Above plastic hinge zone: CSA 21.5.7.1.2
                        double climFactor = sys.IsConventional ? 0.6 : (sys.IsDuctile ? 0.4 : 0.5);
                        // The factor is 0.6 for conventional walls, 0.4 for ductile walls (Rd >=
                        // 3.5) and 0.5 otherwise. For example, lw = 6 m on a ductile wall gives
                        // c_lim = 2.4 m.
                        double climM = climFactor * lwM;
                        // A missing lw or c counts as a pass. The 1e-4 m tolerance absorbs
                        // rounding in the ETABS output.
                        bool ok = lwM <= 0.0 || cM <= 0.0 || cM <= climM + 1e-4;
                        if (!ok) { failCount++; aboveFailCount++; }
                        string limitStr = lwM > 0.0 && cM > 0.0
                            ? string.Format(inv, "c <= {0:0.00}*lw ({1:0.00} m)", climFactor, climM)
                            : "-";
                        // Conventional detail note
                        if (sys.IsConventional && cM > 0.0 && lwM > 0.0 && cM > 0.3 * lwM)
                            limitStr += fr ? " [arm. rive]" : " [edge reinf]";
                        // Rotation and strain columns are left blank for c-limit rows.
                        table.AddRow(r.Story, r.Pier, zoneTag,
                            string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                            gammaWdActual.ToString("0.00", inv), etabsIrot,
                            "-", "-", "-",
                            limitStr,
                            ok ? CaText.Pass(lang) : (fr ? "NON CONFORME (c>clim)" : "FAIL (c > c_lim)"));
                        continue;
                    }

                    // In plastic hinge region, conventional walls: c limit only
                    if (sys.IsConventional)
                    {
                        // Conventional walls inside the hinge use 0.5*lw, with the same
                        // missing-data pass and tolerance as above.
                        double climM = 0.5 * lwM;
                        bool ok = lwM <= 0.0 || cM <= 0.0 || cM <= climM + 1e-4;
                        if (!ok) failCount++;
                        table.AddRow(r.Story, r.Pier, zoneTag,
                            string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                            gammaWdActual.ToString("0.00", inv), etabsIrot,
                            "-", "-", "-",
                            string.Format(inv, "Cl. 21.6.3: c <= 0.50*lw ({0:0.00} m)", climM),
                            ok ? CaText.Pass(lang) : CaText.Fail(lang));
                        continue;
                    }

                    // Simplified 21.5.7.6 check (Rd <= 2 only)
                    if (useSimplified && sys.Rd <= 2.0 && lwM > 0.0 && cM > 0.0)
                    {
                        // Only Rd = 2.0 systems from ParseWallSystem reach this branch, because
                        // conventional walls (Rd 1.5) already continued above.
                        double deltaM = deltaFmm / 1000.0;
                        // chw is 0.33 when the roof displacement is within hw/350 and 0.15
                        // otherwise; for example, hw = 30 m allows 85.7 mm. With Delta_f unknown
                        // (0), the 0.33 case holds whenever hw is positive.
                        double chw = hwForCheck > 0.0 && deltaM <= hwForCheck / 350.0 ? 0.33 : 0.15;
                        double cLimitSim = chw * lwM;
                        bool ok = cM <= cLimitSim + 1e-4;
                        if (!ok) failCount++;
                        table.AddRow(r.Story, r.Pier, zoneTag + " (21.5.7.6)",
                            string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                            gammaWdActual.ToString("0.00", inv), etabsIrot,
                            "-", "-", "-",
                            string.Format(inv, "c <= {0:0.00}*lw ({1:0.00} m)", chw, cLimitSim),
                            ok ? CaText.Pass(lang) : (fr ? "NON CONFORME (21.5.7.6)" : "FAIL (21.5.7.6)"));
                        continue;
                    }

                    // CSA 21.5.7 rotational capacity (21.5.7.1 through 21.5.7.5)
                    double thetaId = ComputeThetaId(sys, deltaFmm, hwForCheck, lwM, gammaWdActual, r.EtabsIRotDemand);
                    // maxThetaId only tracks rows that reach the rotation check.
                    if (thetaId > maxThetaId) maxThetaId = thetaId;

                    // theta_ic is the rotation at which unconfined concrete reaches 0.0035:
                    // 0.0035*lw/(2c) - 0.002, clamped to [0, 0.025]. Example: lw = 6 and c = 1.2
                    // give 0.00875 - 0.002 = 0.00675. Without lw or c, the ETABS capacity is used,
                    // or 0.025 if that is absent.
                    double epsThreshold = 0.0035;
                    double thetaIc;
                    if (lwM > 0.0 && cM > 1e-6)
                        thetaIc = Math.Max(0.0, Math.Min(0.025, epsThreshold * lwM / (2.0 * cM) - 0.002));
                    else
                        thetaIc = r.EtabsIRotCap > 0.0 ? r.EtabsIRotCap : 0.025;

                    if (thetaIc < minThetaIc) minThetaIc = thetaIc;

                    // Equality passes: a capacity equal to the demand needs no confinement.
                    if (thetaIc >= thetaId)
                    {
                        // Unconfined concrete is sufficient
                        string epsMaxStr = "0.0035 (unconf.)";
                        // ETABS's own boundary-zone text is shown when present; otherwise a
                        // generic note is used.
                        string boundaryZoneTag = string.IsNullOrEmpty(r.EtabsBoundaryZone) ? (fr ? "Non confine suffisant" : "Unconfined OK") : r.EtabsBoundaryZone;
                        table.AddRow(r.Story, r.Pier, zoneTag,
                            string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                            gammaWdActual.ToString("0.00", inv), etabsIrot,
                            thetaId.ToString("0.0000", inv), thetaIc.ToString("0.0000", inv),
                            epsMaxStr, boundaryZoneTag, CaText.Pass(lang));
                    }
                    else
                    {
                        // Boundary confinement required: eps_cu = (theta_id + 0.002) * 2*c / lw
                        double epsCu = lwM > 0.0 && cM > 0.0
                            ? (thetaId + 0.002) * (2.0 * cM) / lwM
                            : 0.0150;
                        // Example: theta_id = 0.008, c = 1.2 and lw = 6 give (0.010)(2.4)/6 =
                        // 0.004. Missing geometry yields 0.015, which exceeds 0.014 and forces the
                        // fail branch.
                        if (epsCu > maxEpsCu) maxEpsCu = epsCu;

                        // kp uses eps_cu capped at 0.014, so it never exceeds 0.52; the example
                        // above gives 0.1 + 0.12 = 0.22.
                        double kp = 0.1 + 30.0 * Math.Min(0.014, epsCu);

                        // Rows that fail here are not added to confinedCount, so the
                        // pass-with-confinement message counts only satisfiable rows.
                        if (epsCu > 0.014)
                        {
                            // Beyond maximum confined concrete strain -> FAIL
                            failCount++;
                            table.AddRow(r.Story, r.Pier, zoneTag,
                                string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                                gammaWdActual.ToString("0.00", inv), etabsIrot,
                                thetaId.ToString("0.0000", inv), thetaIc.ToString("0.0000", inv),
                                string.Format(inv, "{0:0.0000} / kp={1:0.00}", epsCu, kp),
                                fr ? "eps_cu > 0.014: augmenter lw ou bw" : "eps_cu > 0.014: increase lw or bw",
                                fr ? "NON CONFORME (>0.014)" : "FAIL (eps_cu > 0.014)");
                        }
                        else
                        {
                            // Compute l_bz: max(c*(1 - 0.0035/eps_cu), 0.5*c, 0.15*lw)
                            confinedCount++;
                            // Continuing the example: max(1.2*(1 - 0.875) = 0.15, 0.6, 0.9) gives
                            // l_bz = 0.9 m, governed by 0.15*lw.
                            double lbz = Math.Max(cM * (1.0 - epsThreshold / epsCu),
                                                  Math.Max(0.5 * cM, 0.15 * lwM));

                            // An unknown thickness is taken as 300 mm, which gives bw/2 = 150 mm.
                            double bwMm = bwM > 0.0 ? bwM * 1000.0 : 300.0;
                            double sMaxBz;
                            if (sys.IsDuctile)
                                sMaxBz = Math.Min(Math.Min(6.0 * dbLong, 24.0 * dbTie),
                                                  Math.Min(0.5 * bwMm, 150.0));
                            else
                                sMaxBz = Math.Min(Math.Min(8.0 * dbLong, 24.0 * dbTie),
                                                  Math.Min(0.5 * bwMm, 200.0));
                            // Spacing rounds down to a multiple of 5 mm with a 50 mm minimum; for
                            // example, 117 becomes 115 and 42 becomes 50.
                            sMaxBz = Math.Max(50.0, Math.Floor(sMaxBz / 5.0) * 5.0);

                            string bzDetail = string.Format(inv, "l_bz={0:0.00} m, s<={1:0} mm", lbz, sMaxBz);
                            table.AddRow(r.Story, r.Pier, zoneTag,
                                string.Format(inv, "{0:0.00} / {1:0.00}", lwM, cM),
                                gammaWdActual.ToString("0.00", inv), etabsIrot,
                                thetaId.ToString("0.0000", inv), thetaIc.ToString("0.0000", inv),
                                string.Format(inv, "{0:0.0000} / kp={1:0.00}", epsCu, kp),
                                bzDetail,
                                fr ? "CONFINEMENT REQUIS" : "CONFINEMENT REQ'D");
                        }
                    }
                }

                // When no row reached the rotation check, 0 is reported instead of MaxValue.
                if (minThetaIc == double.MaxValue) minThetaIc = 0.0;

                // Overall pass means no failing row; rows needing confinement still pass.
                bool okCount = failCount == 0;
                string sfrsLabel = fr ? sys.LabelFr : sys.LabelEn;

                string msg;
                // Message tiers are: nothing read, plain pass, pass with confinement, and fail.
                if (pierRows.Count == 0)
                {
                    msg = fr
                        ? string.Format(inv, "Aucun trumeau de mur trouve dans les tableaux ETABS ({0}). " +
                            "Executez le dimensionnement CSA A23.3-19 dans ETABS.", sfrsLabel)
                        : string.Format(inv, "No shear wall piers found in ETABS tables ({0}). " +
                            "Run CSA A23.3-19 shear wall design in ETABS first.", sfrsLabel);
                }
                else if (okCount && confinedCount == 0)
                {
                    msg = fr
                        ? string.Format(inv, "Zones de rive CONFORMES ({0}): {1} trumeaux verifies, " +
                            "theta_id max={2:0.0000}, beton non confine suffisant.",
                            sfrsLabel, pierRows.Count, maxThetaId)
                        : string.Format(inv, "Boundary zones PASS ({0}): {1} piers verified, " +
                            "max theta_id={2:0.0000}, unconfined concrete sufficient.",
                            sfrsLabel, pierRows.Count, maxThetaId);
                }
                else if (okCount)
                {
                    msg = fr
                        ? string.Format(inv, "Zones de rive CONFORMES avec confinement ({0}): " +
                            "{1} trumeau(x) exigent un confinement de rive (eps_cu max={2:0.0000} <= 0.014).",
                            sfrsLabel, confinedCount, maxEpsCu)
                        : string.Format(inv, "Boundary zones PASS with confinement ({0}): " +
                            "{1} pier(s) require special boundary confinement (max eps_cu={2:0.0000} <= 0.014).",
                            sfrsLabel, confinedCount, maxEpsCu);
                }
                else
                {
                    msg = fr
                        ? string.Format(inv, "Zones de rive NON CONFORMES ({0}): {1}/{2} trumeaux en echec " +
                            "(dont {3} hors rotule), theta_id max={4:0.0000}, eps_cu max={5:0.0000}.",
                            sfrsLabel, failCount, pierRows.Count, aboveFailCount, maxThetaId, maxEpsCu)
                        : string.Format(inv, "Boundary zones FAIL ({0}): {1}/{2} piers failed " +
                            "({3} above hinge), max theta_id={4:0.0000}, max eps_cu={5:0.0000}.",
                            sfrsLabel, failCount, pierRows.Count, aboveFailCount, maxThetaId, maxEpsCu);
                }

                // ControlResult.Ok is used in every case, and severity travels in the Status key
                // instead. It is a warning when no piers were read, a fail for any failing row,
                // and a warning for confinement or the upstream irregularity flag.
                var result = ControlResult.Ok(msg);
                if (pierRows.Count == 0) result.Set("Status", "warning");
                else if (failCount > 0) result.Set("Status", "fail");
                else if (confinedCount > 0 || hingeIrregular) result.Set("Status", "warning");

                // Parameters table
                var cmdata = new ResultTable(fr
                    ? "Parametres de verification des zones de rive — CSA A23.3-19 art. 21.5.7"
                    : "Boundary Zone Verification Parameters — CSA A23.3-19 Cl. 21.5.7",
                    fr ? "Parametre" : "Parameter", fr ? "Valeur" : "Value", fr ? "Reference" : "Reference");
                cmdata.AddRow(fr ? "Systeme SFRS" : "Wall SFRS",
                    string.Format(inv, "{0} (Rd={1:0.0}, Ro={2:0.0})", sfrsLabel, sys.Rd, sys.Ro),
                    "NBC 2020 Table 4.1.8.9");
                // The Delta_f shown here is the input value or, if none was given, the elastic
                // roof value.
                cmdata.AddRow(fr ? "Hauteur totale hw / Deplacement Delta_f" : "Total height hw / Displacement Delta_f",
                    string.Format(inv, "hw = {0:0.00} m, Delta_f = {1:0.0} mm", heightM, deltaFmm),
                    "CSA A23.3-19 Cl. 21.5.7.2");
                cmdata.AddRow(fr ? "Plancher minimal theta_id" : "Minimum theta_id floor",
                    sys.IsDuctile ? "0.0040 (Rd >= 3.5)" : sys.IsModDuctile ? "0.0030 (Rd = 2.0-2.5)" : "N/A (Cl. 21.6.3)",
                    "CSA A23.3-19 Cl. 21.5.7.2");
                cmdata.AddRow(fr ? "Limite eps_cu (non confine / confine max)" : "eps_cu limits (unconfined / max confined)",
                    "0.0035 / 0.0140 (kp = 0.1 + 30*eps_cu)",
                    "CSA A23.3-19 Cl. 21.5.7.3-5");
                cmdata.AddRow(fr ? "Limite c/lw hors rotule plastique" : "Above-hinge c/lw limit",
                    sys.IsConventional ? "0.60*lw" : sys.IsDuctile ? "0.40*lw" : "0.50*lw",
                    "CSA A23.3-19 Cl. 21.5.7.1.2");
                // tableUsed stays "none" when no summary table had both story and pier columns.
                cmdata.AddRow(fr ? "Tableau ETABS lu" : "ETABS table read",
                    tableUsed, "ETABS 22");
                result.AddTable(cmdata);

                // The per-row table is only attached when rows exist.
                if (pierRows.Count > 0) result.AddTable(table);

                result.AddMessage(fr
                    ? "NOTE CSA A23.3-19 art. 21.5.7: Contrairement a ACI 318 (methode 0.2*f'c), " +
                      "CSA A23.3-19 verifie la capacite de rotation inelastique theta_ic >= theta_id. " +
                      "ETABS 22 fixe gamma_w = 1.3 et ne calcule pas le confinement lorsque " +
                      "theta_ic < theta_id; ce module recalcule avec gamma_wd reel >= 1.3 et determine eps_cu, kp, l_bz et s_max."
                    : "CSA A23.3-19 Cl. 21.5.7 NOTE: Unlike ACI 318 (0.2*f'c stress check), CSA A23.3-19 " +
                      "checks inelastic rotational capacity theta_ic >= theta_id. ETABS 22 hardcodes " +
                      "gamma_w = 1.3 and does not compute boundary confinement when theta_ic < theta_id; " +
                      "this check re-verifies with actual gamma_wd >= 1.3 and computes required eps_cu, kp, l_bz, and tie spacing s_max.");

                if (hingeIrregular)
                    result.AddMessage(fr
                        ? "AVERTISSEMENT CSA A23.3-19 art. 21.5.2.1.3-4: Irregularite verticale detectee " +
                          "(caWallHingeIrregularity) — verifier la capacite de rotation aux niveaux d'irregularite egalement."
                        : "CSA A23.3-19 Cl. 21.5.2.1.3-4 WARNING: Vertical irregularity flagged " +
                          "(caWallHingeIrregularity) — verify rotational capacity at irregularity levels as well.");

                // Summary values set on the result; the rotations and strain are rounded to five
                // decimals.
                result.Set("caBoundaryZoneOk", okCount);
                result.Set("caBoundaryZonePierCount", pierRows.Count);
                result.Set("caBoundaryZoneConfinedCount", confinedCount);
                result.Set("caBoundaryZoneFailCount", failCount);
                result.Set("caBoundaryZoneMaxThetaId", Math.Round(maxThetaId, 5));
                result.Set("caBoundaryZoneMinThetaIc", Math.Round(minThetaIc, 5));
                result.Set("caBoundaryZoneMaxEpsCu", Math.Round(maxEpsCu, 5));
                result.Set("lang", lang);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the units switch or the analysis, becomes a
                // failed result instead of propagating.
                ctx.Log("Error in ca.boundaryzone: " + ex.Message);
                return ControlResult.Failed((fr
                    ? "Erreur lors de la verification des zones de rive: "
                    : "Boundary zone check failed: ") + ex.Message);
            }
        }

        // ---- Core CSA A23.3-19 formulas -------------------------------------

        // gamma_wd = (1.3/0.9 for ductile walls, 1.3/1.1 otherwise) / base D/C ratio,
        // with the D/C ratio clamped to [0.25, 1.5] and the result bounded to [1.3, 3.5].
        // User override: accept to allow engineer to input their specific verified value (min 1.3).
        private static double ComputeActualGammaWd(WallSystemSpec sys, double baseDc, double userOverride)
        {
            // A positive override wins, floored at 1.3; otherwise the base D/C decides. Example
            // for a ductile wall: D/C 0.85 gives (1.3/0.9)/0.85 = 1.70; D/C 0.25 gives 5.78,
            // capped to 3.5; D/C 1.5 gives 0.96, raised to 1.3.
            if (userOverride > 0.0) return Math.Max(1.3, userOverride);
            // hwDraft here holds the D/C ratio clamped to [0.25, 1.5].
            double hwDraft = Math.Max(0.25, Math.Min(1.5, baseDc));
            double omega = sys.IsDuctile ? (1.3 / 0.9) : (1.3 / 1.1);
            double gammaWd = omega / hwDraft;
            return Math.Max(1.3, Math.Min(3.5, gammaWd));
        }

        // CSA A23.3-19 Cl. 21.5.7.1 and 21.5.7.2: inelastic rotational demand theta_id,
        // never below the minimum for the wall system. Without Delta_f or hw the ETABS demand is used.
        private static double ComputeThetaId(WallSystemSpec sys, double deltaFMm, double hwM,
                                              double lwM, double gammaWd, double etabsThetaId)
        {
            // The floor is 0.0040 for Rd >= 3.5, 0.0030 for Rd 2.0 to 2.5, and none otherwise.
            double floor = sys.IsDuctile ? 0.0040 : (sys.IsModDuctile ? 0.0030 : 0.0);
            // Without Delta_f or hw, the ETABS demand is passed through, raised to the floor; an
            // ETABS value of 0 yields the floor itself.
            if (deltaFMm <= 0.0 || hwM <= 0.0) return Math.Max(floor, etabsThetaId);

            // Delta_f is converted from mm to m to match hw and lw.
            double deltaM = deltaFMm / 1000.0;
            double theta;
            if (sys.IsCoupled)
            {
                // Cl. 21.5.7.2 coupled walls: theta_id = Delta_f * Ro * Rd / hw
                theta = deltaM * sys.Ro * sys.Rd / hwM;
            }
            else
            {
                // Cl. 21.5.7.1 cantilever: theta_id = (Delta_f * Ro * Rd - Delta_f * gamma_wd) / (hw - 0.5*lw)
                // using effective height for simplified demand
                double hEff = Math.Max(0.1 * hwM, hwM - 0.5 * lwM);
                // Example: Delta_f = 50 mm, Ro*Rd = 1.6*3.5 = 5.6, gamma_wd = 1.7, hw = 30 and lw
                // = 6 give (0.28 - 0.085)/27 = 0.00722. hEff never falls below 0.1*hw, so a very
                // long wall still gives a finite result.
                theta = (deltaM * sys.Ro * sys.Rd - deltaM * gammaWd) / hEff;
            }
            // A gamma_wd larger than Ro*Rd would make theta negative; it is clamped to 0 before
            // the floor applies.
            if (theta < 0.0) theta = 0.0;
            return Math.Max(floor, theta);
        }

        // ---- Data readers ---------------------------------------------------

        private static WallSystemSpec ParseWallSystem(string text)
        {
            // Matching is by lower-case substring, and the order of tests matters. Conventional,
            // or any text containing 1.5, is tested first, then the coupled, partially coupled and
            // moderately ductile variants. Anything else, including empty text, becomes ductile
            // walls (Rd 3.5, Ro 1.6). For example, "moderately ductile coupled walls" skips the
            // second test and matches the third.
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Contains("conventional") || t.Contains("1.5"))
                return new WallSystemSpec { LabelEn = "Conventional shear walls", LabelFr = "Murs de cisaillement conventionnels", Rd = 1.5, Ro = 1.3, IsConventional = true };
            if (t.Contains("ductile coupled") && !t.Contains("moderately") && !t.Contains("partially"))
                return new WallSystemSpec { LabelEn = "Ductile coupled walls", LabelFr = "Murs couples ductiles", Rd = 4.0, Ro = 1.7, IsCoupled = true };
            if (t.Contains("moderately") && t.Contains("coupled") && !t.Contains("partially"))
                return new WallSystemSpec { LabelEn = "Moderately ductile coupled walls", LabelFr = "Murs couples a ductilite moderee", Rd = 2.5, Ro = 1.4, IsCoupled = true };
            if (t.Contains("ductile partially") && !t.Contains("moderately"))
                return new WallSystemSpec { LabelEn = "Ductile partially coupled walls", LabelFr = "Murs partiellement couples ductiles", Rd = 3.5, Ro = 1.7 };
            if (t.Contains("moderately") && t.Contains("partially"))
                return new WallSystemSpec { LabelEn = "Moderately ductile partially coupled walls", LabelFr = "Murs partiellement couples a ductilite moderee", Rd = 2.0, Ro = 1.4 };
            if (t.Contains("moderately"))
                return new WallSystemSpec { LabelEn = "Moderately ductile shear walls", LabelFr = "Murs de cisaillement a ductilite moderee", Rd = 2.0, Ro = 1.4 };
            return new WallSystemSpec { LabelEn = "Ductile shear walls", LabelFr = "Murs de cisaillement ductiles", Rd = 3.5, Ro = 1.6 };
        }

        private static List<StoryInfo> ReadStories(ControlContext ctx, out double totalHeightM)
        {
            totalHeightM = 0.0;
            var stories = new List<StoryInfo>();
            try
            {
                // A failure while reading the table is swallowed and leaves the list empty or
                // partial; Run then works with its fallbacks.
                Table t = ctx.Etabs.GetTable("Story Definitions");
                if (t != null && t.RowCount > 0)
                {
                    string cn = FindColumn(t, "Name", "Story");
                    string ch = FindColumn(t, "Height", "Story Height");
                    if (cn != null)
                        for (int i = 0; i < t.RowCount; i++)
                        {
                            string name = t.Get(i, cn).Trim();
                            double hm = ch != null ? t.GetNumber(i, ch, 0.0) : 0.0;
                            // The Base row and blank names are skipped, so only real storeys enter
                            // the elevation stack.
                            if (name.Length == 0 || name.Equals("Base", StringComparison.OrdinalIgnoreCase)) continue;
                            stories.Add(new StoryInfo { Name = name, HeightM = hm });
                            if (hm > 0.0) totalHeightM += hm;
                        }
                }
            }
            catch { /* table not available */ }

            // Compute z-elevations (stories listed top-down in ETABS database)
            double elev = 0.0;
            // Rows are listed top-down, so stacking starts from the last entry. Example: [Roof 3,
            // L2 3, L1 4] gives L1 0 to 4, L2 4 to 7 and Roof 7 to 10.
            for (int i = stories.Count - 1; i >= 0; i--)
            {
                stories[i].BaseElevM = elev;
                elev += Math.Max(0.0, stories[i].HeightM);
                stories[i].TopElevM = elev;
            }
            // This fallback applies when no positive height was summed.
            if (totalHeightM <= 0.0) totalHeightM = elev;
            return stories;
        }

        // Reads ETABS Shear Wall Pier Design Summary (CSA A23.3-19 or CSA A23.3-14).
        private static List<PierBzRow> ReadPierBoundaryTable(ControlContext ctx, out string tableUsed)
        {
            // Candidate tables are tried in order, and the first that yields at least one
            // story/pier row is used. The -19 summary is therefore preferred over -14 and over the
            // generic name.
            tableUsed = "none";
            var order = new List<string> {
                "Shear Wall Pier Design Summary - CSA A23-3-19",
                "Shear Wall Pier Design Summary - CSA A23-3-14",
                "Shear Wall Pier Design Summary"
            };
            // Accumulate per (story, pier) keep max values
            var byKey = new Dictionary<string, PierBzRow>(StringComparer.OrdinalIgnoreCase);
            var keys = new List<string>();

            foreach (string cand in order)
            {
                Table t = null;
                try { t = ctx.Etabs.GetTable(cand); } catch { t = null; }
                if (t == null || t.RowCount == 0) continue;
                string st = FindColumn(t, "Story");
                string pier = FindColumn(t, "Pier", "Pier Label", "Label");
                if (st == null || pier == null) continue;
                // tableUsed names the latest candidate that had story and pier columns, even if
                // none of its rows were kept.
                tableUsed = cand;

                // Each lookup goes through FindColumn, which prefers exact names over substrings;
                // a missing column leaves its value at 0 or empty.
                string cLength  = FindColumn(t, "Length", "Edge Length", "Lw", "Width");
                string cThick   = FindColumn(t, "Thickness", "Thick", "Bw");
                string cCDepth  = FindColumn(t, "C Depth", "CDepth", "Neutral Axis");
                string cCLimit  = FindColumn(t, "C Limit", "CLimit");
                string cIRotD   = FindColumn(t, "IRotDemand", "Rot Demand", "ThetaId");
                string cIRotC   = FindColumn(t, "IRotCap", "Rot Cap", "ThetaIc");
                string cBZ      = FindColumn(t, "Boundary Zone", "BoundaryZone", "BZ");
                string cRatio   = FindColumn(t, "D/C Ratio", "PMM Ratio", "Flexural D/C", "Ratio");

                for (int i = 0; i < t.RowCount; i++)
                {
                    string sv = t.Get(i, st).Trim();
                    string pv = t.Get(i, pier).Trim();
                    if (sv.Length == 0 || pv.Length == 0) continue;
                    // Piers with multiple sub-sections are listed more than once; we take the max.
                    double lM = cLength  != null ? Math.Abs(t.GetNumber(i, cLength,  0.0)) : 0.0;
                    double bM = cThick   != null ? Math.Abs(t.GetNumber(i, cThick,   0.0)) : 0.0;
                    double cM = cCDepth  != null ? Math.Abs(t.GetNumber(i, cCDepth,  0.0)) : 0.0;
                    double clM = cCLimit != null ? Math.Abs(t.GetNumber(i, cCLimit,  0.0)) : 0.0;
                    double idr = cIRotD  != null ? Math.Abs(t.GetNumber(i, cIRotD,   0.0)) : 0.0;
                    double icp = cIRotC  != null ? Math.Abs(t.GetNumber(i, cIRotC,   0.0)) : 0.0;
                    string bzTag = cBZ   != null ? t.Get(i, cBZ).Trim() : "";
                    double dc    = cRatio != null ? Math.Abs(t.GetNumber(i, cRatio,  0.0)) : 0.0;

                    // Unit safety: if length > 50 (mm), convert to m
                    if (lM  > 50.0) lM  /= 1000.0;
                    // Values above the thresholds are treated as mm: 50 for lengths and depths, 5
                    // for thickness. So a 6000 mm length becomes 6 m, while a true 6 m stays as it
                    // is.
                    if (bM  > 5.0)  bM  /= 1000.0;
                    if (cM  > 50.0) cM  /= 1000.0;
                    if (clM > 50.0) clM /= 1000.0;

                    // Story and pier joined by | form the merge key, compared case-insensitively.
                    // keys keeps first-seen order for the returned list.
                    string key = sv + "|" + pv;
                    PierBzRow existing;
                    if (!byKey.TryGetValue(key, out existing))
                    {
                        byKey[key] = new PierBzRow
                        {
                            Story = sv, Pier = pv,
                            LwM = lM, BwM = bM, CDepthM = cM, CLimitM = clM,
                            EtabsIRotDemand = idr, EtabsIRotCap = icp,
                            EtabsBoundaryZone = bzTag, DcRatio = dc
                        };
                        keys.Add(key);
                    }
                    else
                    {
                        // Merging is conservative: it keeps the largest geometry, c, demand and
                        // D/C, the smallest positive capacity, and the first non-empty
                        // boundary-zone text.
                        if (lM > existing.LwM)  existing.LwM  = lM;
                        if (bM > existing.BwM)  existing.BwM  = bM;
                        if (cM > existing.CDepthM) existing.CDepthM = cM;
                        if (clM > existing.CLimitM) existing.CLimitM = clM;
                        if (idr > existing.EtabsIRotDemand) existing.EtabsIRotDemand = idr;
                        if (icp > 0.0 && (existing.EtabsIRotCap <= 0.0 || icp < existing.EtabsIRotCap))
                            existing.EtabsIRotCap = icp;
                        if (dc > existing.DcRatio) existing.DcRatio = dc;
                        if (string.IsNullOrEmpty(existing.EtabsBoundaryZone) && !string.IsNullOrEmpty(bzTag))
                            existing.EtabsBoundaryZone = bzTag;
                    }
                }

                // Stop after the first table that produced rows.
                if (keys.Count > 0) break;
            }

            return keys.Select(k => byKey[k]).ToList();
        }

        // Reads the maximum roof displacement of seismic cases from Story Displacements.
        // This is the seismic elastic deflection used to compute delta_f for CSA 21.5.7.2.
        private static double ReadElasticRoofDisplacementMm(ControlContext ctx, List<StoryInfo> stories)
        {
            // Returns 0 when no stories were read; unless a Delta_f input is given, theta_id then
            // falls back to the ETABS demand.
            if (stories == null || stories.Count == 0) return 0.0;
            // The first story is the roof, because the listing is top-down.
            string roof = stories[0].Name;
            double maxUx = 0.0;

            try
            {
                Table disp = ctx.Etabs.GetTable("Story Displacements");
                if (disp != null && disp.RowCount > 0)
                {
                    string cs  = FindColumn(disp, "Story");
                    string cc  = FindColumn(disp, "Output Case", "OutputCase", "Load Case/Combo", "Case");
                    // The first column found among Maximum, Max, Ux and Uy supplies the
                    // displacement.
                    string cux = FindColumn(disp, "Maximum", "Max", "Ux", "Uy");
                    if (cs != null && cc != null && cux != null)
                    for (int i = 0; i < disp.RowCount; i++)
                    {
                        // Only roof rows of cases judged seismic by LooksSeismic count, and the
                        // largest absolute value wins.
                        if (!disp.Get(i, cs).Trim().Equals(roof, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!LooksSeismic(disp.Get(i, cc))) continue;
                        double u = Math.Abs(disp.GetNumber(i, cux, 0.0));
                        if (u > maxUx) maxUx = u;
                    }
                }
            }
            catch { }

            return maxUx * 1000.0;  // convert m -> mm
        }

        private static bool ReadUpstreamBool(ControlContext ctx, string key)
        {
            try
            {
                // Only "true" (in any case) or "1" count as set; any other value, a missing key or
                // an exception gives false.
                string v = (ctx.InputText(key, "") ?? "").Trim();
                if (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1") return true;
            }
            catch { }
            return false;
        }

        private static string ResolveLang(ControlContext ctx)
        {
            // A setting named lang wins over the upstream input, and the result is normalised to
            // fr or en.
            string lang = (ctx.GetText("lang", "") ?? "").Trim();
            if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
            return CaText.IsFrench(lang) ? "fr" : "en";
        }

        private static void SelectAllForOutput(ETABSv1.cSapModel sap)
        {
            try
            {
                // ETABS API calls return 0 on success, and only then is the selection changed.
                int n = 0; string[] names = null;
                // All load cases are selected for table display, response spectra included. A failed
                // call leaves the current selection unchanged.
                if (sap.LoadCases.GetNameList(ref n, ref names) == 0 &&
                    names != null && names.Length > 0)
                    sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
            catch { }
        }

        private static bool LooksSeismic(string caseName)
        {
            if (string.IsNullOrWhiteSpace(caseName)) return false;
            string u = caseName.ToUpperInvariant();
            // Upper-case substring and prefix tests: EQX, RSY and Spec1 count, while DEAD does
            // not. The SP prefix also catches any case name starting with SP.
            return u.Contains("EQ") || u.StartsWith("EX") || u.StartsWith("EY") ||
                   u.Contains("SPEC") || u.StartsWith("RS") || u.StartsWith("SP") ||
                   u.Contains("SEIS") || u.Contains("DRIFT");
        }

        private static string FindColumn(Table t, params string[] candidates)
        {
            // Every candidate is tried as an exact name before any substring search, so a later
            // exact candidate beats an earlier partial match.
            foreach (string c in candidates)
                if (t.Has(c)) return c;
            foreach (string cand in candidates)
            {
                // The substring search scans the columns in table order, and the first hit wins.
                string m = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
                if (m != null) return m;
            }
            return null;
        }
    }
}
