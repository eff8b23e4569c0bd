/*
 * Checks seismic shear wall piers and coupling beams in an ETABS model. It forces kN-m units,
 * optionally runs the analysis, and reads story heights, pier and spandrel design rows, and roof
 * displacement from ETABS tables, restoring the caller's units before any design math. Run then
 * combines those rows with upstream inputs (wall system text, degree of coupling, concrete
 * strength, period, spectral ratio) to derive one omega_v and one amplification cap for the whole
 * building. It then checks each pier row and each spandrel row on its own. Results return as a
 * ControlResult with a parameter table, the verification tables when they have rows, advisory
 * messages and numeric outputs for later controls; any exception becomes a Failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs;
using Etabs.Sdk;
using Etabs.Plugins.Ca;
using ETABSv1;

/// <summary>
/// Shear wall pier / coupling beam verification CSA A23.3-19.
/// Reads ETABS "Shear Wall Pier Design Summary" and "Shear Wall Spandrel Design Summary" tables
/// (CSA A23-3-19, CSA A23-3-14 or generic naming) together with the "Pier Forces" table.
///
///  * the chosen wall system sets the drift modification factor Rd and overstrength Ro
///    (Conventional 1.5/1.3, Moderately ductile 2.0/1.4, Ductile 3.5/1.6, plus coupled and
///    partially coupled variants)
///  * higher-mode shear factor omega_v = 1 + 0.25(RdRo/gamma_ws - 1) interpolated between TL and TU
///    (Cl. 21.5.2.2.7), coupled walls exempt
///  * flexural overstrength from the base D/C ratio, amplification capped at Rd*Ro/1.3 (Cl. 21.5.2.2.5)
///  * per pier: plastic hinge zone hp, minimum wall thickness and amplified shear vs wall shear capacity
///  * coupling beams: rotation demand theta_id vs theta_ic and diagonal reinforcement demand (Cl. 21.5.8)
///  * vertical irregularity flag adds a hinge distribution notice (Cl. 21.5.2.1)
///  * coupled walls with DOC < 66% fail per Cl. 21.5.8
///  * squat-wall notice (hw/lw <= 2.0 with Rd > 2.0, Cl. 21.5.1.4)
///  * PassLabel uses the active language (CaText.Pass) so French reports do not embed the English word PASS
///
/// Locale-robust numeric formatting, language routed through the appended "lang" output.
/// </summary>
public class CaShearWall : IControl
{
    /// <summary>
    /// All ETABS reads happen first, and the checks follow. Failures are counted per category
    /// during the two loops so that the summary text and Status can be chosen once both loops are
    /// done.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        // Language is resolved outside the try so that the catch block can still choose French or
        // English failure text.
        string lang = ResolveLang(ctx);
        bool isFr = CaText.IsFrench(lang);

        try
        {
            cSapModel model = (cSapModel)ctx.Etabs.SapModel;
            // The user's unit setting is saved and kN, m, C is forced, so every number read below
            // is in kN and metres. The inner finally puts the saved units back even if a read
            // throws.
            eUnits previousUnits = model.GetPresentUnits();
            model.SetPresentUnits(eUnits.kN_m_C);

            List<StoryInfo> stories;
            double totalHeightM;
            List<PierRow> pierRows;
            List<SpandrelRow> spandrelRows;
            double elasticRoofDisplMm;
            string pierTableSrc, spandTableSrc;

            try
            {
                // The analysis runs only when the option is on (default true) and the model does
                // not report itself locked.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !model.GetModelIsLocked())
                {
                    ctx.Log(isFr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                // Load cases are selected for display before any table is read, so the result
                // tables cover every defined case.
                SelectAllForOutput(model);
                stories = ReadStories(ctx, out totalHeightM);
                pierRows = ReadPierDesignAndForces(ctx, out pierTableSrc);
                spandrelRows = ReadSpandrelDesign(ctx, out spandTableSrc);
                // This needs the story list already built, because the roof is taken as
                // stories[0].
                elasticRoofDisplMm = ReadElasticRoofDisplacementMm(ctx, stories);
            }
            finally
            {
                model.SetPresentUnits(previousUnits);
            }

            // ---- upstream context ----
            var sys = ParseWallSystem(ctx.GetText("WallSystem", ""));
            // A default of 0 means no DOC was supplied. The DOC failure below requires docPct > 0,
            // so a missing value never triggers it.
            double docPct = ctx.GetNumber("DegreeOfCouplingPct", 0.0);
            // fc is clamped to 20..80 MPa. For example, an input of 100 becomes 80 and an input of
            // 15 becomes 20.
            double fc = Math.Max(20.0, Math.Min(80.0, ctx.GetNumber("FcMpa", 35.0)));
            double fy = Math.Max(300.0, Math.Min(500.0, ctx.GetNumber("FyMpa", 400.0))); // not directly used here
            double gammaWs = ctx.GetNumber("GammaWs", 1.30);
            // gammaWsSafe is never below 1.30, so a smaller input cannot enlarge the RdRo/gamma_ws
            // term in omega_v. For example, an input of 1.1 is used as 1.30.
            double gammaWsSafe = Math.Max(1.30, gammaWs);
            // A value of 0 or less means no override, and ComputeFlexuralOverstrength then derives
            // the factor from the pier D/C ratio.
            double overstrengthUser = ctx.GetNumber("OverstrengthRatio", 0.0);

            // Height from the Story Definitions table is preferred. The upstream caHeightM input
            // is used only when that table gave no positive total.
            double hwTotalM = totalHeightM > 0 ? totalHeightM : ctx.InputNumber("caHeightM", 0.0);
            double taSec = ctx.GetNumber("PeriodTaSec", 0.0);
            // Ta fallback order: the explicit PeriodTaSec, then the larger of caTaX and caTaY,
            // then the empirical formula from the height, and finally 0.5 s when the height is
            // also unknown.
            if (taSec <= 0)
            {
                // fall back to plugin-authored inputs caTaX/caTaY, or the Cl. 4.1.8.11 empirical Ta = 0.02*hn^0.75
                double caTa = Math.Max(ctx.InputNumber("caTaX", 0.0), ctx.InputNumber("caTaY", 0.0));
                if (caTa > 0) taSec = caTa;
                else if (hwTotalM > 0) taSec = CaSeismic.EmpiricalPeriodTa(CaPeriodFormulaType.ShearWallOrOther, hwTotalM);
                else taSec = 0.5;
            }

            // The default ratio of 10 selects the TL = 0.2 s, TU = 0.5 s pair below. A site ratio
            // replaces it only when both caSa02 and caSa20 are positive, which avoids dividing by
            // zero.
            double sa02Over20 = ctx.GetNumber("Sa02OverSa20", 10.0);
            double sa02 = ctx.InputNumber("caSa02", 0.0), sa20 = ctx.InputNumber("caSa20", 0.0);
            if (sa02 > 0 && sa20 > 0) sa02Over20 = sa02 / sa20; // prefer computed site-specific ratio

            // A user-given Delta_f wins. Otherwise the largest seismic roof displacement read from
            // ETABS is used; when that is 0, theta_id stays 0 for every coupling beam.
            double roofDisplFmm = ctx.GetNumber("RoofDriftDeltaFMm", 0.0);
            if (roofDisplFmm <= 0) roofDisplFmm = elasticRoofDisplMm;

            // This flag only changes Status to warning and adds a message; it never makes the
            // check fail.
            bool hingeIrregularity = ReadUpstreamBool(ctx, "caWallHingeIrregularity");

            var storyByName = new Dictionary<string, StoryInfo>(StringComparer.OrdinalIgnoreCase);
            // The first story with a given name is kept. Lookups ignore case, matching how pier
            // keys are built.
            foreach (var s in stories) if (!storyByName.ContainsKey(s.Name)) storyByName[s.Name] = s;

            // ---- omega_v per wall system (CSA A23.3-19 Cl. 21.5.2.2.7) ----
            double tL = sa02Over20 < 10.0 ? 0.5 : 0.2;
            double tU = sa02Over20 < 10.0 ? 1.0 : 0.5;
            // omega_v is computed once for the building and applied to every pier row.
            double omegaV = ComputeOmegaV(sys, taSec, tL, tU, gammaWsSafe);

            // amplification cap Rd*Ro / 1.30
            double maxAmpCap = Math.Max(1.0, (sys.Rd * sys.Ro) / 1.30);

            // True in the failing case: a coupled system whose DOC was supplied and is below 66%.
            // It forces overallOk to false and adds the DOC message.
            bool coupledDocOk = sys.IsCoupled && docPct > 0.0 && docPct < 66.0;

            // ---- per-pier wall design check ----
            double maxAmp = 1.0;
            int failCountPier = 0;
            int failCountThinWall = 0;
            int failCountShear = 0;
            int warnCountSlender = 0;

            // per-pier Lw fallback: largest Length reported for the same pier on any story
            var pierLwM = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // The base story is one whose base elevation is at most 0.05 m. ReadStories builds
            // elevations from the bottom up, so normally only the lowest story qualifies.
            var pierDcRatio = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var pr in pierRows)
            {
                if (pr.LwM <= 0) continue;
                if (!pierLwM.ContainsKey(pr.Pier) || pr.LwM > pierLwM[pr.Pier]) pierLwM[pr.Pier] = pr.LwM;
            }
            // per-pier D/C ratio: max at the base story
            foreach (var pr in pierRows)
            {
                StoryInfo sFoundForDc;
                bool isBase = storyByName.TryGetValue(pr.Story, out sFoundForDc) ? sFoundForDc.BaseElevM <= 0.05 : false;
                if (isBase && pr.DcRatio > 0)
                {
                    double prevDc;
                    if (!pierDcRatio.TryGetValue(pr.Pier, out prevDc) || pr.DcRatio > prevDc)
                        pierDcRatio[pr.Pier] = pr.DcRatio;
                }
            }
            // fill pierDcRatio with the first story found for any pier not yet set (base story may be missing)
            foreach (var pr in pierRows)
            {
                if (!pierDcRatio.ContainsKey(pr.Pier) && pr.DcRatio > 0)
                    pierDcRatio[pr.Pier] = pr.DcRatio;
            }
            // average Lw used for the coupling beam lever arm
            double avgLwM = pierLwM.Count > 0 ? pierLwM.Values.Average() : 4.0;

            // The largest hinge height over all piers. It is reported in the summary and in
            // caShearWallHpM.
            double hpMaxM = 0.0;

            var reinfTbl = new ResultTable(
                isFr ? "Verification des murs de cisaillement — CSA A23.3-19 art. 21.5 / 21.6.3" : "Shear Wall Pier Verification — CSA A23.3-19 Cl. 21.5 / 21.6.3",
                isFr
                    ? new[] { "Etage", "Mur (Pier)", "lw x bw (m)", "hp (m) / Zone", "bw_min (mm)", "Epais.", "M_cap/Mf", "omega_v", "Amp (plaf. 1.3)", "Vf_amp (kN)", "Vr_max (kN)", "Statut" }
                    : new[] { "Story", "Pier", "lw x bw (m)", "hp (m) / Zone", "bw_min (mm)", "Thick.", "M_cap/Mf", "omega_v", "Amp (1.3 cap)", "Vf_amp (kN)", "Vr_max (kN)", "Status" });

            // sqrt(fc) is capped at 8 MPa. Since fc is at most 80, the cap only takes effect for
            // fc above 64 MPa.
            double sqrtFcCapped = Math.Min(Math.Sqrt(fc), 8.0);

            for (int i = 0; i < pierRows.Count; i++)
            {
                var pr = pierRows[i];
                StoryInfo s;
                bool foundStory = storyByName.TryGetValue(pr.Story, out s);
                // 3.2 m is used when the story is unknown or has no height. This same value drives
                // the minimum thickness check.
                double storyH = foundStory && s.HeightM > 0 ? s.HeightM : 3.2;
                double baseElevM = foundStory ? s.BaseElevM : 0.0;
                // Uses the row's own length, else the largest length of the same pier on any
                // story, else 0. A length of 0 switches hinge detection to the base story only and
                // blocks the local shear capacity estimate.
                double lwM = pr.LwM > 0 ? pr.LwM : (pierLwM.ContainsKey(pr.Pier) ? pierLwM[pr.Pier] : 0.0);

                // plastic hinge zone height hp per CSA Cl. 21.5.2.1
                double effectiveHw = hwTotalM > 0 ? hwTotalM : (stories.Count > 0 ? stories[0].TopElevM : storyH);
                // Example with lw = 6 m and hw = 30 m: ductile gives hp = 3 + 3 = 6 m, and
                // conventional gives 1.0 x 6 = 6 m.
                double hpCandidateM = sys.IsConventional ? 1.0 * lwM : (0.5 * lwM + 0.1 * effectiveHw);
                if (hpCandidateM > hpMaxM) hpMaxM = hpCandidateM;

                // boolean: is this pier inside its plastic hinge zone?
                bool inHinge = lwM > 0 ? baseElevM < hpCandidateM - 1e-6 : baseElevM < 0.05;

                // squat wall flag: Cl. 21.5.1.4 / Cl. 21.5.10
                bool slender = lwM > 0 && effectiveHw > 0 && (effectiveHw / lwM) <= 2.0 && sys.Rd > 2.0;
                if (slender) warnCountSlender++;

                // thickness check
                double thicknessMinM = ComputeMinWallThicknessM(sys, storyH, inHinge);
                bool thicknessChecked = pr.BwM > 0 && storyH > 0;
                // A row without a thickness counts as passing. The 0.1 mm tolerance absorbs
                // rounding from the mm-to-m conversion in the reader.
                bool thicknessOk = !thicknessChecked || pr.BwM >= thicknessMinM - 1e-4;
                if (!thicknessOk) failCountThinWall++;

                double dcPierTmp;
                // 0.85 is assumed when the pier has no positive D/C ratio from any story.
                if (!pierDcRatio.TryGetValue(pr.Pier, out dcPierTmp) || dcPierTmp <= 0) dcPierTmp = 0.85;

                double overstrengthCoef = ComputeFlexuralOverstrength(sys, dcPierTmp, overstrengthUser);
                // For example, an overstrength of 1.73 times an omega_v of 1.5 gives 2.60, which
                // is below the ductile cap of 4.31. The result is then floored at 1.0 and tracked
                // in maxAmp.
                double ampFactor = Math.Min(overstrengthCoef * omegaV, maxAmpCap);
                if (ampFactor < 1.0) ampFactor = 1.0;
                if (ampFactor > maxAmp) maxAmp = ampFactor;

                // Vf here is the largest shear merged from the design summary and the Pier Forces
                // tables for this story and pier.
                double amplifiedShearKn = pr.VfKn * ampFactor;

                // wall shear capacity per CSA Cl. 21.5.3.2
                // conventional: alpha = 0.2 (no seismic derating); plastic hinge: 0.1 (ductile) or 0.125 (moderately ductile)
                double lh = 0.8 * lwM;
                double alpha;
                if (sys.IsConventional) alpha = 0.2;
                else if (!inHinge) alpha = 0.2;  // above plastic hinge
                else if (sys.IsDuctile) alpha = 0.1;
                else alpha = 0.125;
                // alpha x 0.65 x fc (MPa) x bw x 0.8 lw (m) gives MN, so x1e3 converts to kN. For
                // example, alpha 0.1, fc 35, bw 0.3 and lw 6 give 0.1 x 0.65 x 35 x 0.3 x 4.8 x
                // 1000 = 3276 kN.
                double vrWallKn = lwM > 0.0 && pr.BwM > 0.0
                    ? alpha * 0.65 * fc * pr.BwM * lh * 1e3
                    : 0.0;
                // cross-check with ETABS capacity when available (take the more conservative)
                if (pr.VrKn > 0.0)
                {
                    // The smaller of this estimate and the ETABS Vr governs. The ETABS value also
                    // stands in when no local estimate could be made.
                    if (vrWallKn <= 0 || pr.VrKn < vrWallKn) vrWallKn = pr.VrKn;
                }
                // The shear check passes when either the demand or the capacity is zero, meaning
                // it was not available.
                bool shearOk = amplifiedShearKn > 0.0 && vrWallKn > 0.0
                    ? amplifiedShearKn <= vrWallKn
                    : true;
                if (!shearOk) failCountShear++;

                // The ETABS status fails the pier if it contains O/S, Fail or Error in any letter
                // case. An empty status passes.
                bool etabsOk = string.IsNullOrEmpty(pr.EtabsStatus)
                    || (pr.EtabsStatus.IndexOf("O/S", StringComparison.OrdinalIgnoreCase) < 0
                        && pr.EtabsStatus.IndexOf("Fail", StringComparison.OrdinalIgnoreCase) < 0
                        && pr.EtabsStatus.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0);

                bool pierPassed = thicknessOk && shearOk && etabsOk;
                if (!pierPassed) failCountPier++;

                string hingeLabel = inHinge
                    ? (isFr ? "Rotule" : "Hinge")
                    : (isFr ? "Hors" : "Above");
                string checkStatus = !pierPassed
                    ? (isFr ? "NON CONFORME" : "FAIL")
                    : CaText.Pass(lang);

                // WARN replaces only a PASS; failing piers keep their FAIL label.
                if (pierPassed && slender)
                    checkStatus = isFr ? "AVERT. (hw/lw<=2)" : "WARN (hw/lw<=2)";

                reinfTbl.AddRow(
                    pr.Story,
                    pr.Pier,
                    string.Format(inv, "{0:0.00} x {1:0.00}", lwM, pr.BwM),
                    string.Format(inv, "{0:0.00} ({1})", hpCandidateM, hingeLabel),
                    (thicknessMinM * 1e3).ToString("0", inv),
                    thicknessChecked ? (thicknessOk ? "OK" : (isFr ? "FAIBLE" : "THIN")) : "-",
                    overstrengthCoef.ToString("0.00", inv),
                    omegaV.ToString("0.00", inv),
                    ampFactor.ToString("0.00", inv),
                    amplifiedShearKn > 0.0 ? amplifiedShearKn.ToString("0.0", inv) : "-",
                    vrWallKn > 0.0 ? vrWallKn.ToString("0.0", inv) : "-",
                    checkStatus);
            }

            // ---- per-spandrel coupling beam check ----
            // reinforcement type: user choice, or auto from ETABS ADiag
            string cplBeamUserVal = ctx.GetText("CouplingBeamReinforcement", "Auto (from ETABS ADiag)") ?? "";
            int couplingBeamWarnFailCount = 0;

            var spr = new ResultTable(
                isFr ? "Verification des linteaux de couplage (Spandrels) — CSA A23.3-19 art. 21.5.8" : "Coupling Beam (Spandrel) Verification — CSA A23.3-19 Cl. 21.5.8",
                isFr
                    ? new[] { "Etage", "Spandrel", "lu x h x bw (m)", "Type", "Vf (kN)", "ADiag (mm2)", "Av/s", "theta_id", "theta_ic", "Statut" }
                    : new[] { "Story", "Spandrel", "lu x h x bw (m)", "Type", "Vf (kN)", "ADiag (mm2)", "Av/s", "theta_id", "theta_ic", "Status" });

            foreach (var sp in spandrelRows)
            {
                bool isDiagonal;
                // Diagonal is tested before Conventional, so text that contains both words selects
                // diagonal.
                if (cplBeamUserVal.IndexOf("Diagonal", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isDiagonal = true;
                }
                else if (cplBeamUserVal.IndexOf("Conventional", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isDiagonal = false;
                }
                else
                {
                    // auto: diagonal if ETABS reported diagonal bars above a trivial residual
                    isDiagonal = sp.ADiagMm2 > 1.0;
                }

                // approximate inelastic demand drift angle per Cl. 21.5.8.3.2
                // theta_id = (Delta_f * Ro * Rd / hw) * (ly/lu)
                double luM = sp.LuM > 0 ? sp.LuM : 1.5;
                double dcM = sp.DepthM > 0 ? 0.85 * sp.DepthM : 0.6;
                // ly adds the average pier length to the clear span, so ly/lu grows as the span
                // gets shorter.
                double lyM = luM + avgLwM;
                double thetaId = 0.0;
                if (roofDisplFmm > 0 && hwTotalM > 0 && luM > 0)
                {
                    // Example: Delta_f 50 mm, Ro 1.7, Rd 4.0, hw 40 m, lu 1.5 m and avgLw 4 m give
                    // 0.05 x 6.8 / 40 = 0.0085, times 5.5 / 1.5 = 0.0312. That passes the diagonal
                    // limit of 0.040 and fails the conventional limit of 0.020.
                    thetaId = (roofDisplFmm / 1000.0) * sys.Ro * sys.Rd / hwTotalM * (lyM / luM);
                }
                // capacity limit: diagonal 0.040 / conventional 0.020 (Cl. 21.5.8.3.2)
                double thetaIc = isDiagonal ? 0.040 : 0.020;
                // A theta_id of 0 (no displacement or height available) passes.
                bool angleOk = thetaId <= 0.0 || thetaId <= thetaIc;

                // Cl. 21.5.8.5(a) shear demand: Vf <= 0.1 (lu/dc) sqrt(fc') bw dc, sqrt(fc') limited to 8 MPa
                bool needsDiagonalByShear = false;
                if (!isDiagonal && sp.VfKn > 0 && sp.BwM > 0 && dcM > 0)
                {
                    // dc cancels out, leaving 0.1 x lu x sqrt(fc) x bw x 1000 kN. For example, lu
                    // 1.5 m, fc 35 (sqrt 5.92) and bw 0.3 m give about 266 kN. Only conventionally
                    // reinforced beams are tested.
                    double vcGoverDiag = 0.1 * (luM / dcM) * sqrtFcCapped * sp.BwM * dcM * 1000.0;
                    if (sp.VfKn > vcGoverDiag) needsDiagonalByShear = true;
                }
                // Both a theta failure and a diagonal-required result count here, and either one
                // makes overallOk false.
                if (!angleOk || needsDiagonalByShear) couplingBeamWarnFailCount++;

                string couplingType = isDiagonal ? (isFr ? "Diagonal" : "Diagonal") : (isFr ? "Conventionnel" : "Conventional");
                string checkStatus;
                // When both conditions hold, the theta failure takes priority in the label.
                if (!angleOk) checkStatus = isFr ? "NON CONFORME (theta)" : "FAIL (theta_id > theta_ic)";
                else if (needsDiagonalByShear) checkStatus = isFr ? "DIAGONAL REQUIS" : "DIAGONAL REQ'D";
                else checkStatus = CaText.Pass(lang);

                // Dimensions are printed from the raw row values, so the 1.5 m and 0.6 m defaults
                // used above do not appear in the table.
                spr.AddRow(
                    sp.Story,
                    sp.Spandrel,
                    sp.LuM.ToString("0.00", inv) + " x " + sp.DepthM.ToString("0.00", inv) + " x " + sp.BwM.ToString("0.00", inv),
                    couplingType,
                    sp.VfKn > 0.0 ? sp.VfKn.ToString("0.0", inv) : "-",
                    sp.ADiagMm2 > 0.0 ? sp.ADiagMm2.ToString("0", inv) : "0",
                    sp.AvOverS > 0.0 ? sp.AvOverS.ToString("0.00", inv) : "-",
                    thetaId > 0.0 ? thetaId.ToString("0.0000", inv) : "-",
                    thetaIc.ToString("0.00", inv),
                    checkStatus);
            }

            // ---- summarise ----
            bool overallOk = failCountPier == 0 && couplingBeamWarnFailCount == 0 && !coupledDocOk;
            string systemLabel = isFr ? sys.LabelFr : sys.LabelEn;

            string summary;
            // With no rows at all the summary asks for the ETABS design run, and Status becomes
            // warning rather than fail.
            if (pierRows.Count == 0 && spandrelRows.Count == 0)
                summary = isFr
                    ? string.Format(inv, "Aucun mur de cisaillement trouve dans les tableaux ETABS ({0}). Executez le dimensionnement des murs CSA A23.3-19 dans ETABS.", systemLabel)
                    : string.Format(inv, "No shear wall piers or spandrels found in ETABS tables ({0}). Run CSA A23.3-19 shear wall design in ETABS first.", systemLabel);
            else if (overallOk)
                summary = isFr
                    ? string.Format(inv, "Murs de cisaillement CONFORMES ({0}, Rd={1:0.0}, Ro={2:0.0}): {3} trumeaux, {4} linteaux, omega_v={5:0.00}, hp_max={6:0.00} m.", systemLabel, sys.Rd, sys.Ro, pierRows.Count, spandrelRows.Count, omegaV, hpMaxM)
                    : string.Format(inv, "Shear walls PASS ({0}, Rd={1:0.0}, Ro={2:0.0}): {3} piers, {4} coupling beams, omega_v={5:0.00}, max hp={6:0.00} m.", systemLabel, sys.Rd, sys.Ro, pierRows.Count, spandrelRows.Count, omegaV, hpMaxM);
            else
                summary = isFr
                    ? string.Format(inv, "Murs de cisaillement NON CONFORMES ({0}): {1}/{2} trumeaux en echec (epais.={3}, cisail.={4}), {5}/{6} linteaux en echec.", systemLabel, failCountPier, pierRows.Count, failCountThinWall, failCountShear, couplingBeamWarnFailCount, spandrelRows.Count)
                    : string.Format(inv, "Shear walls FAIL ({0}): {1}/{2} piers failed (thickness={3}, shear={4}), {5}/{6} coupling beams failed.", systemLabel, failCountPier, pierRows.Count, failCountThinWall, failCountShear, couplingBeamWarnFailCount, spandrelRows.Count);

            // The result starts as Ok. Status is then overridden in this order: warning for no
            // rows, fail when overallOk is false, warning for irregularity or squat piers.
            var res = ControlResult.Ok(summary);
            if (pierRows.Count == 0 && spandrelRows.Count == 0)
                res.Set("Status", "warning");
            else if (!overallOk)
                res.Set("Status", "fail");
            else if (hingeIrregularity || warnCountSlender > 0)
                res.Set("Status", "warning");

            // Context table describing the applied design parameters
            var ctxTbl = new ResultTable(
                isFr ? "Parametres de calcul — CSA A23.3-19 art. 21.5 / 21.6.3" : "Design Parameters — CSA A23.3-19 Cl. 21.5 / 21.6.3",
                new[] { isFr ? "Parametre" : "Parameter", isFr ? "Valeur" : "Value", isFr ? "Reference" : "Reference" });
            ctxTbl.AddRow(
                isFr ? "Systeme SFRS" : "Wall SFRS",
                string.Format(inv, "{0} (Rd={1:0.0}, Ro={2:0.0})", systemLabel, sys.Rd, sys.Ro),
                "NBC 2020 Table 4.1.8.9");
            ctxTbl.AddRow(
                isFr ? "Hauteur totale hw / Periode Ta" : "Total height hw / Period Ta",
                string.Format(inv, "hw = {0:0.00} m, Ta = {1:0.00} s", hwTotalM, taSec),
                "NBC 4.1.8.11");
            ctxTbl.AddRow(
                isFr ? "Facteur modes superieurs omega_v" : "Higher-mode shear factor omega_v",
                string.Format(inv, "{0:0.000} (TL={1:0.0}s, TU={2:0.0}s, S0.2/S2.0={3:0.0}, gamma_ws={4:0.00})", omegaV, tL, tU, sa02Over20, gammaWsSafe),
                "CSA A23.3-19 Cl. 21.5.2.2.7");
            ctxTbl.AddRow(
                isFr ? "Plafond d'amplification (Rd*Ro = 1.3)" : "Shear amplification cap (Rd*Ro = 1.3)",
                string.Format(inv, "{0:0.00} (max applique = {1:0.00})", maxAmpCap, maxAmp),
                "CSA A23.3-19 Cl. 21.5.2.2.5");
            ctxTbl.AddRow(
                isFr ? "Deplacement elastique au toit Delta_f" : "Elastic roof displacement Delta_f",
                roofDisplFmm > 0 ? string.Format(inv, "{0:0.0} mm", roofDisplFmm) : (isFr ? "Non disponible" : "Unavailable"),
                "CSA A23.3-19 Cl. 21.5.8.4.4");
            ctxTbl.AddRow(
                isFr ? "Tableaux ETABS lus" : "ETABS tables read",
                string.Format(inv, "Pier: {0}; Spandrel: {1}", pierTableSrc, spandTableSrc),
                "ETABS 22");
            // The parameter table is added first, and each verification table is added only when
            // it has rows.
            res.AddTable(ctxTbl);

            if (pierRows.Count > 0) res.AddTable(reinfTbl);
            if (spandrelRows.Count > 0) res.AddTable(spr);

            // advisory messages
            if (hingeIrregularity)
                res.AddMessage(
                    isFr
                        ? "AVERTISSEMENT CSA A23.3-19 art. 21.5.2.1.3-21.5.2.1.4: Irregularite verticale detectee (caWallHingeIrregularity = true — Type 1/3/4/5). Des zones de rotule plastique supplementaires sont requises a chaque niveau d'irregularite en plus de la base du mur."
                        : "CSA A23.3-19 Cl. 21.5.2.1.3-21.5.2.1.4 WARNING: Vertical irregularity flagged (caWallHingeIrregularity = true — Type 1/3/4/5). Additional plastic hinge zones are required at each irregularity level in addition to the wall base.");
            if (coupledDocOk)
                res.AddMessage(
                    isFr
                        ? string.Format(inv, "NON CONFORME CSA A23.3-19 art. 21.5.8: Degre de couplage DOC = {0:0.0}% < 66%. Un mur couple (Rd={1:0.0}) exige DOC >= 66%; reclasser en mur partiellement couple.", docPct, sys.Rd)
                        : string.Format(inv, "CSA A23.3-19 Cl. 21.5.8 FAIL: Degree of coupling DOC = {0:0.0}% < 66%. Coupled walls (Rd={1:0.0}) require DOC >= 66%; reclassify as partially coupled walls.", docPct, sys.Rd));
            if (warnCountSlender > 0)
                res.AddMessage(
                    isFr
                        ? string.Format(inv, "AVERTISSEMENT CSA A23.3-19 art. 21.5.1.4 / 21.5.10: {0} trumeau(x) presentent hw/lw <= 2.0 (mur court) avec Rd = {1:0.0} > 2.0.", warnCountSlender, sys.Rd)
                        : string.Format(inv, "CSA A23.3-19 Cl. 21.5.1.4 / 21.5.10 WARNING: {0} pier(s) have hw/lw <= 2.0 (squat wall) while Rd = {1:0.0} > 2.0.", warnCountSlender, sys.Rd));
            // This note is added whenever a coupled system is chosen, whatever the DOC value.
            if (sys.IsCoupled)
                res.AddMessage(
                    isFr
                        ? "NOTE CSA A23.3-19 art. 21.5.2.2.7: Les murs couples (DOC >= 66%) sont exemptes du facteur d'amplification des modes superieurs omega_v (omega_v = 1.00)."
                        : "CSA A23.3-19 Cl. 21.5.2.2.7 NOTE: Coupled shear walls (DOC >= 66%) are exempt from higher-mode shear magnification omega_v (omega_v = 1.00).");

            // Outputs for downstream controls. omega_v and the maximum amplification are rounded
            // to 4 decimals and hp to 3.
            res.Set("caShearWallOk", overallOk);
            res.Set("caShearWallPierCount", pierRows.Count);
            res.Set("caShearWallFailCount", failCountPier);
            res.Set("caShearWallOmegaV", Math.Round(omegaV, 4));
            res.Set("caShearWallMaxAmp", Math.Round(maxAmp, 4));
            res.Set("caShearWallHpM", Math.Round(hpMaxM, 3));
            res.Set("caShearWallHingeIrregularity", hingeIrregularity);
            res.Set("caCouplingBeamCount", spandrelRows.Count);
            res.Set("caCouplingBeamFailCount", couplingBeamWarnFailCount);
            res.Set("caWallRd", sys.Rd);
            res.Set("caWallRo", sys.Ro);
            // The resolved language is published so that later controls report in the same
            // language.
            res.Set("lang", lang);
            return res;
        }
        catch (Exception ex)
        {
            // This catch covers both reading and computing. Units have already been restored by
            // the inner finally.
            ctx.Log("Error in ca.shearwall: " + ex.Message);
            return ControlResult.Failed((isFr ? "Erreur lors de la verification des murs de cisaillement: " : "Shear wall check failed: ") + ex.Message);
        }
    }

    // -------------------- system parameters per CSA A23.3-19 Cl. 21.5.2.2.5 / 21.5.2.2.7 --------------------
    // omega_v interpolates between 1.0 (T <= TL) and the value at T >= TU for the chosen Rd.
    // Conventional and coupled walls are exempt; Rd < 2.0 always 1.0.
    static double ComputeOmegaV(WallSystemSpec sys, double taSec, double tL, double tU, double gammaWs)
    {
        // Only IsCoupled is exempt, so partially coupled systems with Rd of 2.0 or more still get
        // omega_v.
        if (sys.IsConventional || sys.IsCoupled || sys.Rd < 2.0) return 1.0;
        if (taSec <= tL) return 1.0;

        // value at T >= TU, limited to 1.0 .. 1.5
        double omegaVFully = 1.0 + 0.25 * ((sys.Rd * sys.Ro) / gammaWs - 1.0);
        double omegaVClamped = Math.Max(1.0, Math.Min(1.5, omegaVFully));

        if (taSec >= tU) return omegaVClamped;

        // Linear interpolation. With TL 0.2, TU 0.5 and Ta 0.35, frac is 0.5, so a ductile wall
        // gets 1 + 0.5 x 0.5 = 1.25. The 1e-6 floor guards against TU equal to TL.
        double frac = (taSec - tL) / Math.Max(1e-6, (tU - tL));
        return 1.0 + (omegaVClamped - 1.0) * frac;
    }

    // CSA A23.3-19 Cl. 21.5.2.2.5: flexural overstrength from the base D/C ratio, normalised by a 0.85 reference ratio.
    // Ductile >= 1.25, otherwise >= 1.0. User may override with OverstrengthRatio (>= 1.0).
    static double ComputeFlexuralOverstrength(WallSystemSpec sys, double baseDc, double userOverride)
    {
        if (userOverride > 0) return Math.Max(1.0, userOverride);
        double dc = Math.Max(0.20, Math.Min(1.50, baseDc));
        if (sys.IsDuctile) return Math.Max(1.25, (1.25 / 0.85) / dc);                      // ductile: Md/Mu >= 1.25
        if (sys.IsModDuctile) return Math.Max(1.0, (1.0 / 0.85) / dc);                     // moderately ductile
        return Math.Max(1.0, 1.0 / dc);                                                    // conventional
    }

    /// <summary>
    /// Run passes the story height as luM. Divisors are 20/25 for conventional walls, 10/14 when
    /// IsDuctile (Rd 3.5 or 4.0), and 14/20 for every other system (Rd 2.0 or 2.5), in and above
    /// the hinge zone respectively. A height of 0 or less gives 0, meaning no minimum.
    /// </summary>
    static double ComputeMinWallThicknessM(WallSystemSpec sys, double luM, bool inHinge)
    {
        if (luM <= 0.0) return 0.0;
        if (sys.IsConventional)
        {
            return inHinge ? luM / 20.0 : luM / 25.0;
        }
        if (sys.IsDuctile)
        {
            return inHinge ? luM / 10.0 : luM / 14.0;
        }
        // moderately ductile
        return inHinge ? luM / 14.0 : luM / 20.0;
    }

    /// <summary>
    /// IsDuctile and IsModDuctile are derived from Rd: 3.5 and 4.0 count as ductile, 2.0 and 2.5 as
    /// moderately ductile, and 1.5 as neither. The conventional case is marked only by the
    /// IsConventional flag.
    /// </summary>
    sealed class WallSystemSpec
    {
        public double Rd;
        public double Ro;
        public string LabelEn;
        public string LabelFr;
        public bool IsCoupled;
        public bool IsPartiallyCoupled;
        public bool IsConventional;
        public bool IsDuctile { get { return Rd >= 3.5; } }
        public bool IsModDuctile { get { return Rd >= 2.0 && Rd <= 2.5; } }
    }

    /// <summary>
    /// Matches lowercase substrings in a fixed order, and the first hit wins. Any text containing
    /// "conventional" or "1.5" selects conventional walls, and empty or unrecognised text falls
    /// back to ductile walls (3.5 / 1.6).
    /// </summary>
    static WallSystemSpec ParseWallSystem(string text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Contains("conventional") || t.Contains("1.5"))
        {
            return new WallSystemSpec
            {
                LabelEn = "Conventional shear walls",
                LabelFr = "Murs de cisaillement conventionnels",
                Rd = 1.5,
                Ro = 1.3,
                IsConventional = true,
            };
        }
        // "coupled" also appears in partially coupled texts, which is why the coupled branches
        // exclude hasPartial. For example, "moderately ductile coupled walls" contains "ductile
        // coupled", but because hasModerate is set it skips the first branch and reaches the
        // moderately ductile coupled one.
        var hasCouple = t.Contains("coupled");
        var hasDuctileCouple = t.Contains("ductile coupled");
        var hasDuctilePartial = t.Contains("ductile partially");
        var hasPartial = t.Contains("partially");
        var hasModerate = t.Contains("moderately");
        if (hasDuctileCouple && !hasModerate && !hasPartial)
        {
            return new WallSystemSpec
            {
                LabelEn = "Ductile coupled walls",
                LabelFr = "Murs couples ductiles",
                Rd = 4.0,
                Ro = 1.7,
                IsCoupled = true,
            };
        }
        if (hasModerate && hasCouple && !hasPartial)
        {
            return new WallSystemSpec
            {
                LabelEn = "Moderately ductile coupled walls",
                LabelFr = "Murs couples a ductilite moderee",
                Rd = 2.5,
                Ro = 1.4,
                IsCoupled = true,
            };
        }
        if (hasDuctilePartial && !hasModerate)
        {
            return new WallSystemSpec
            {
                LabelEn = "Ductile partially coupled walls",
                LabelFr = "Murs partiellement couples ductiles",
                Rd = 3.5,
                Ro = 1.7,
                IsPartiallyCoupled = true,
            };
        }
        if (hasModerate && hasPartial)
        {
            return new WallSystemSpec
            {
                LabelEn = "Moderately ductile partially coupled walls",
                LabelFr = "Murs partiellement couples a ductilite moderee",
                Rd = 2.0,
                Ro = 1.4,
                IsPartiallyCoupled = true,
            };
        }
        if (hasModerate)
        {
            return new WallSystemSpec
            {
                LabelEn = "Moderately ductile shear walls",
                LabelFr = "Murs de cisaillement a ductilite moderee",
                Rd = 2.0,
                Ro = 1.4,
            };
        }
        // default to ductile
        return new WallSystemSpec
        {
            LabelEn = "Ductile shear walls",
            LabelFr = "Murs de cisaillement ductiles",
            Rd = 3.5,
            Ro = 1.6,
        };
    }

    // -------------------- story geometry --------------------

    sealed class StoryInfo
    {
        public string Name;
        public double HeightM;
        public double BaseElevM;
        public double TopElevM;
    }

    /// <summary>
    /// Any read error is swallowed, leaving an empty list and a height of 0. Elevations are
    /// accumulated from the last row to the first. For example, rows [Roof 3, L2 3, L1 4] give L1
    /// 0..4 m, L2 4..7 m and Roof 7..10 m, so stories[0] is the highest.
    /// </summary>
    static List<StoryInfo> ReadStories(ControlContext ctx, out double totalHeightM)
    {
        totalHeightM = 0.0;
        var stories = new List<StoryInfo>();
        try
        {
            var t = ctx.Etabs.GetTable("Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                string nameCol = FindColumn(t, "Name", "Story");
                string htCol = FindColumn(t, "Height", "Story Height");
                if (nameCol != null)
                {
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        string name = t.Get(i, nameCol).Trim();
                        double h = htCol != null ? t.GetNumber(i, htCol, 0.0) : 0.0;
                        // The Base row and blank names are skipped, so only real stories receive
                        // elevations.
                        if (name.Length == 0 || name.Equals("Base", StringComparison.OrdinalIgnoreCase)) continue;
                        stories.Add(new StoryInfo { Name = name, HeightM = h });
                        if (h > 0) totalHeightM += h;
                    }
                }
            }
        }
        catch { }

        double elev = 0.0;
        for (int i = stories.Count - 1; i >= 0; i--)
        {
            stories[i].BaseElevM = elev;
            elev += Math.Max(0.0, stories[i].HeightM);
            stories[i].TopElevM = elev;
        }
        // When no positive heights were read, elev is also 0, so totalHeightM stays 0 and Run
        // falls back to the caHeightM input.
        if (totalHeightM <= 0) totalHeightM = elev;
        return stories;
    }

    // -------------------- wall pier design rows --------------------

    sealed class PierRow
    {
        public string Story;
        public string Pier;
        public double LwM;
        public double BwM;
        public double DcRatio;
        public double VrKn;
        public double VfKn;
        public double MfKnM;
        public double PfKn;
        public string EtabsStatus;
    }

    // -------------------- spandrel (coupling beam) design rows --------------------

    sealed class SpandrelRow
    {
        public string Story;
        public string Spandrel;
        public double LuM;
        public double DepthM;
        public double BwM;
        public double VfKn;
        public double VrKn;
        public double AvOverS;
        public double ADiagMm2;
        public string EtabsStatus;
    }

    // -------------------- table reading --------------------

    static List<PierRow> ReadPierDesignAndForces(ControlContext ctx, out string tableUsed)
    {
        tableUsed = "none";
        var byKey = new Dictionary<string, PierRow>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();

        // ---- Table A: Shear Wall Pier Design Summary (CSA A23.3-19/14, multiple ETABS naming conventions)
        var pierTableNames = new[]
        {
            "Shear Wall Pier Design Summary - CSA A23-3-19",
            "Shear Wall Pier Design Summary - CSA A23-3-14",
            "Shear Wall Pier Design Summary"
        };
        foreach (var tableName in pierTableNames)
        {
            Table pdt = null;
            try { pdt = ctx.Etabs.GetTable(tableName); } catch { pdt = null; }
            if (pdt == null || pdt.RowCount == 0) continue;
            string sCol = FindColumn(pdt, "Story");
            string pCol = FindColumn(pdt, "Pier", "Pier Label", "Label");
            if (sCol == null || pCol == null) continue;
            tableUsed = tableName;
            string lCol = FindColumn(pdt, "Length", "Edge Length", "Lw", "Width");
            string bCol = FindColumn(pdt, "Thickness", "Thick", "Bw");
            string dcCol = FindColumn(pdt, "D/C Ratio", "PMM Ratio", "Flexural D/C", "Ratio");
            string vrCol = FindColumn(pdt, "Vr", "Shear Cap", "Shear Capacity", "Vcap");
            string vfCol = FindColumn(pdt, "Vf", "Shear Force", "V2", "Vu");
            string statusCol = FindColumn(pdt, "Design Status", "Status", "Message", "Warning");
            for (int i = 0; i < pdt.RowCount; i++)
                {
                    string story = pdt.Get(i, sCol).Trim();
                    string pier = pdt.Get(i, pCol).Trim();
                    if (story.Length == 0 || pier.Length == 0) continue;
                    // Rows are keyed by story and pier, ignoring case, so repeated combos from
                    // several load rows collapse into one entry.
                    string key = story + "|" + pier;
                    double lw = lCol != null ? Math.Abs(pdt.GetNumber(i, lCol, 0.0)) : 0.0;
                    double bw = bCol != null ? Math.Abs(pdt.GetNumber(i, bCol, 0.0)) : 0.0;
                    double dc = dcCol != null ? Math.Abs(pdt.GetNumber(i, dcCol, 0.0)) : 0.0;
                    double vr = vrCol != null ? Math.Abs(pdt.GetNumber(i, vrCol, 0.0)) : 0.0;
                    double vf = vfCol != null ? Math.Abs(pdt.GetNumber(i, vfCol, 0.0)) : 0.0;
                    string status = statusCol != null ? pdt.Get(i, statusCol).Trim() : "";
                    // Unit heuristic: a length above 50 is taken as mm (6000 becomes 6.0 m), and a
                    // thickness above 5 likewise (300 becomes 0.3 m). Values up to those limits
                    // stay as metres.
                    if (lw > 50) lw = lw / 1000.0;
                    if (bw > 5) bw = bw / 1000.0;
                    PierRow pr;
                    if (!byKey.TryGetValue(key, out pr))
                    {
                        pr = new PierRow { Story = story, Pier = pier, LwM = lw, BwM = bw, DcRatio = dc, VrKn = vr, VfKn = vf, EtabsStatus = status };
                        byKey[key] = pr;
                        order.Add(key);
                    }
                    else
                    {
                        // Duplicate keys keep the largest length, thickness, D/C and Vf, the
                        // smallest positive Vr, and the first non-empty status, so each merged row
                        // holds the governing values.
                        if (lw > pr.LwM) pr.LwM = lw;
                        if (bw > pr.BwM) pr.BwM = bw;
                        if (dc > pr.DcRatio) pr.DcRatio = dc;
                        if (vf > pr.VfKn) pr.VfKn = vf;
                        if (vr > 0 && (pr.VrKn <= 0 || vr < pr.VrKn)) pr.VrKn = vr;
                        if (string.IsNullOrEmpty(pr.EtabsStatus) && !string.IsNullOrEmpty(status)) pr.EtabsStatus = status;
                    }
                }
            // Later table names are tried only when this one produced no rows.
            if (order.Count > 0) break;
        }

        // ---- Table B: Pier Forces - merge maximum quantities (Vf, Mf, Pf)
        try
        {
            // Pier Forces rows whose key is not yet known create new entries holding only forces.
            // Those rows have no length or thickness, so Run skips their thickness check and uses
            // only the ETABS-free fallbacks for them.
            var forceTbl = ctx.Etabs.GetTable("Pier Forces");
            if (forceTbl != null && forceTbl.RowCount > 0)
            {
                string fSCol = FindColumn(forceTbl, "Story");
                string fPCol = FindColumn(forceTbl, "Pier");
                string v2Col = FindColumn(forceTbl, "V2");
                string m3Col = FindColumn(forceTbl, "M3");
                string pCol = FindColumn(forceTbl, "P");
                if (fSCol != null && fPCol != null)
                {
                    for (int i = 0; i < forceTbl.RowCount; i++)
                    {
                        string story = forceTbl.Get(i, fSCol).Trim();
                        string pier  = forceTbl.Get(i, fPCol).Trim();
                        if (story.Length == 0 || pier.Length == 0) continue;
                        double v2   = v2Col   != null ? Math.Abs(forceTbl.GetNumber(i, v2Col,   0.0)) : 0.0;
                        double m3   = m3Col   != null ? Math.Abs(forceTbl.GetNumber(i, m3Col,   0.0)) : 0.0;
                        double p    = pCol    != null ? Math.Abs(forceTbl.GetNumber(i, pCol,    0.0)) : 0.0;
                        string key = story + "|" + pier;
                        PierRow pr;
                        if (!byKey.TryGetValue(key, out pr))
                        {
                            pr = new PierRow { Story = story, Pier = pier, VfKn = v2, MfKnM = m3, PfKn = p };
                            byKey[key] = pr;
                            order.Add(key);
                        }
                        else
                        {
                            if (v2 > pr.VfKn) pr.VfKn = v2;
                            if (m3 > pr.MfKnM) pr.MfKnM = m3;
                            if (p > pr.PfKn) pr.PfKn = p;
                        }
                    }
                }
            }
        }
        catch { }

        return order.Select(k => byKey[k]).ToList();
    }

    /// <summary>
    /// Follows the same table-name order, column search and keyed merge as the pier reader, without
    /// a force table. Duplicate keys keep the largest Vf, ADiag and Av/s, and take geometry from
    /// the first row. Lengths above 50, depths above 20 and thicknesses above 5 are treated as mm.
    /// </summary>
    static List<SpandrelRow> ReadSpandrelDesign(ControlContext ctx, out string tableUsed)
    {
        tableUsed = "none";
        var byKey = new Dictionary<string, SpandrelRow>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var spTableNames = new[]
        {
            "Shear Wall Spandrel Design Summary - CSA A23-3-19",
            "Shear Wall Spandrel Design Summary - CSA A23-3-14",
            "Shear Wall Spandrel Design Summary"
        };
        foreach (var tableName in spTableNames)
        {
            Table sdt = null;
            try { sdt = ctx.Etabs.GetTable(tableName); } catch { sdt = null; }
            if (sdt == null || sdt.RowCount == 0) continue;
            string sCol = FindColumn(sdt, "Story");
            string spCol = FindColumn(sdt, "Spandrel", "Spandrel Label", "Label");
            if (sCol == null || spCol == null) continue;
            tableUsed = tableName;
            string lCol = FindColumn(sdt, "Length", "Span", "Lu");
            string hCol = FindColumn(sdt, "Depth", "Height", "H");
            string bCol = FindColumn(sdt, "Thickness", "Thick", "Bw");
            string vfCol = FindColumn(sdt, "Vf", "Shear", "V2", "Vu");
            string vrCol = FindColumn(sdt, "Vr", "Shear Cap", "Vcap");
            string avCol = FindColumn(sdt, "Av/s", "Shear Reinf", "Av");
            string adCol = FindColumn(sdt, "ADiag", "Diag Reinf", "Diagonal");
            string statusCol = FindColumn(sdt, "Design Status", "Status", "Message");
            for (int i = 0; i < sdt.RowCount; i++)
                {
                    string story = sdt.Get(i, sCol).Trim();
                    string sp = sdt.Get(i, spCol).Trim();
                    if (story.Length == 0 || sp.Length == 0) continue;
                    double lu   = lCol   != null ? Math.Abs(sdt.GetNumber(i, lCol,   0.0)) : 0.0;
                    double dep  = hCol   != null ? Math.Abs(sdt.GetNumber(i, hCol,   0.0)) : 0.0;
                    double bw   = bCol   != null ? Math.Abs(sdt.GetNumber(i, bCol,   0.0)) : 0.0;
                    double vf   = vfCol  != null ? Math.Abs(sdt.GetNumber(i, vfCol,  0.0)) : 0.0;
                    double vr   = vrCol  != null ? Math.Abs(sdt.GetNumber(i, vrCol,  0.0)) : 0.0;
                    double av   = avCol  != null ? Math.Abs(sdt.GetNumber(i, avCol,  0.0)) : 0.0;
                    double ad   = adCol  != null ? Math.Abs(sdt.GetNumber(i, adCol,  0.0)) : 0.0;
                    string status = statusCol != null ? sdt.Get(i, statusCol).Trim() : "";
                    if (lu  > 50) lu  /= 1000.0;
                    if (dep > 20) dep /= 1000.0;
                    if (bw  > 5) bw  /= 1000.0;
                    // ADiag values below 0.5 are taken as m^2 and converted to mm^2
                    if (ad > 0 && ad < 0.5) ad *= 1e6;
                    string key = story + "|" + sp;
                    SpandrelRow r;
                    if (!byKey.TryGetValue(key, out r))
                    {
                        r = new SpandrelRow { Story = story, Spandrel = sp, LuM = lu, DepthM = dep, BwM = bw, VfKn = vf, VrKn = vr, AvOverS = av, ADiagMm2 = ad, EtabsStatus = status };
                        byKey[key] = r;
                        order.Add(key);
                    }
                    else
                    {
                        if (vf > r.VfKn) r.VfKn = vf;
                        if (ad > r.ADiagMm2) r.ADiagMm2 = ad;
                        if (av > r.AvOverS) r.AvOverS = av;
                    }
                }
            if (order.Count > 0) break;
        }
        return order.Select(k => byKey[k]).ToList();
    }

    // Roof displacement Delta_f (Cl. 21.5.8.4.4): max seismic displacement at the top story, m -> mm
    static double ReadElasticRoofDisplacementMm(ControlContext ctx, List<StoryInfo> stories)
    {
        if (stories == null || stories.Count == 0) return 0.0;
        string roof = stories[0].Name;
        double maxRoof = 0.0;
        try
        {
            var disp = ctx.Etabs.GetTable("Story Displacements");
            if (disp != null && disp.RowCount > 0)
            {
                string sCol = FindColumn(disp, "Story");
                string cCol = FindColumn(disp, "Output Case", "OutputCase", "Load Case/Combo", "Case");
                string uCol = FindColumn(disp, "Maximum", "Max", "Ux", "Uy");
                if (sCol != null && cCol != null && uCol != null)
                {
                    for (int i = 0; i < disp.RowCount; i++)
                    {
                        if (!disp.Get(i, sCol).Trim().Equals(roof, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!LooksSeismic(disp.Get(i, cCol))) continue;
                        double u = Math.Abs(disp.GetNumber(i, uCol, 0.0));
                        if (u > maxRoof) maxRoof = u;
                    }
                }
            }
        }
        catch { }
        return maxRoof * 1000.0; // mm
    }

    // read optional upstream boolean as strict "true"/"1", other values = false
    static bool ReadUpstreamBool(ControlContext ctx, string key)
    {
        // A throw from InputText is swallowed and read as false.
        try
        {
            var v = (ctx.InputText(key, "") ?? "").Trim();
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1") return true;
        }
        catch { }
        return false;
    }

    // -------------------- lang --------------------

    static string ResolveLang(ControlContext ctx)
    {
        var v = (ctx.GetText("lang", "") ?? "").Trim();
        if (v.Length == 0) v = (ctx.InputText("lang", "en") ?? "en").Trim();
        return CaText.IsFrench(v) ? "fr" : "en";
    }

    // -------------------- ETABS table output switched on --------------------

    static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null && names.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
        } catch { }
    }

    // -------------------- heuristics --------------------

    static bool LooksSeismic(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string u = caseName.ToUpperInvariant();
        return u.Contains("EQ") || u.StartsWith("EX") || u.StartsWith("EY")
               || u.Contains("SPEC") || u.StartsWith("RS") || u.StartsWith("SP")
               || u.Contains("SEIS") || u.Contains("DRIFT");
    }

    /// <summary>
    /// Exact names are checked first via Has, in candidate order. Next, each candidate is searched
    /// case-insensitively as a substring of the column headers, in header order; for example,
    /// "Ratio" can match "D/C Ratio". Returns null when nothing matches, which callers treat as a
    /// missing column.
    /// </summary>
    static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var cand in candidates)
        {
            string hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
