/*
 * Checks the shear resistance and hoop confinement of each concrete column in an ETABS model
 * against CSA A23.3-19 rules chosen by the frame's ductility class. Run reads settings and
 * optionally runs the analysis and concrete design. With the model units temporarily switched, it
 * then reads section and material data, frame geometry, the column design summary table and the
 * column force table, and restores the caller's units afterwards. ExtractColumnForces reduces the
 * force rows to per-column envelopes. BuildColumnChecks matches design rows, geometry, sections
 * and envelopes by unique name or story|label keys, and EvaluateColumn turns each match into a row
 * of demands, resistance and pass flags. Run then counts failures, orders rows for the two report
 * tables and publishes the counts; shear failures fail the control, while confinement shortfalls
 * only add a warning status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Plugins.Ca;
using Etabs.Sdk;

// ca.columnshear - Column Shear Design Check (CSA A23.3-19 / NBC 2020)
//
// Clause applied by ductility class:
//     Ductile columns            -> CSA A23.3-19 Cl. 21.3.2.7.1
//     Moderately-ductile columns -> CSA A23.3-19 Cl. 21.4.5
//     Conventional columns       -> CSA A23.3-19 Cl. 21.6.2.3
//                                   (exempt when IE*S(0.2) < 0.20)
//
// The seismic part of the design shear is amplified by Rd*Ro/1.3
// (NBC 2020 Cl. 4.1.8.15.(8)).
//
// Data flow:
//   1. Concrete Column Design Summary supplies PMM ratio, Av/s and messages.
//   2. Element Forces - Columns supplies P, V2/V3 and M2/M3 envelopes,
//      split into gravity and seismic cases.
//   3. Section dimensions and f'c come from the ETABS frame section and
//      material definitions.

public class CaColumnShear : IControl
{
    /// <summary>
    /// Dimensions and concrete strength of one frame section, keyed by section name in the map
    /// built by ReadConcreteSectionsMm. Width and depth are in mm and f'c in MPa because the reader
    /// runs with N/mm units. For circular sections both WidthMm and DepthMm hold the diameter.
    /// </summary>
    private sealed class SectionProps
    {
        public string Name;
        public bool IsCircular;
        public double WidthMm;
        public double DepthMm;
        public double FcMpa;
        /// <summary>
        /// False only when ETABS reports a non-concrete material type; unknown or unreadable
        /// materials count as concrete, and BuildColumnChecks skips sections where this is false.
        /// </summary>
        public bool IsConcrete;
    }

    /// <summary>
    /// Geometry of one frame object from ReadColumnMetadata; the same instance is stored under its
    /// unique name and under a story|label alias, which is why the fallback path de-duplicates by
    /// UniqueName.
    /// </summary>
    private sealed class ColMeta
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        /// <summary>
        /// Absolute vertical distance between the frame's two end points in mm, not reduced by beam
        /// or slab depth; frames under 100 mm are never stored.
        /// </summary>
        public double ClearHeightMm;
    }

    /// <summary>
    /// One evaluated column as produced by EvaluateColumn and consumed by Run for the counts, the
    /// ordering and both report tables.
    /// </summary>
    private sealed class ColShearRow
    {
        public string Story;
        public string Column;
        public string UniqueName;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double ClearHeightMm;
        public double FcMpa;
        public double PmmRatio;
        public double EtabsAvOverS;
        public string EtabsMsg;

        // Demands (kN, kN*m)
        public double PfKn;
        public double VGravKn;
        public double VSeisKn;
        public double VFactoredKn;
        public double VCap13Kn;       // Rd*Ro = 1.3 capped capacity shear
        public double VConvCapKn;     // design shear V_des
        public double VrProvidedKn;   // Vc + Vs, limited to Vr,max

        // Stirrup requirements
        public double AshReqMm2;
        public double AshProvMm2;

        /// <summary>
        /// Gross over confined-core area and Pf/(f'c*Ag), kept for display in the Ash report only.
        /// </summary>
        public double AgOverAch;
        public double AxialRatio;

        public bool ShearPass;
        public bool AshPass;          // Ash_prov >= Ash_req
        public bool Cap13Governs;
    }

    /// <summary>
    /// Selects beta and theta, the moment over-strength factor in the capacity-shear estimate, and
    /// whether the Av/s and Ash checks count.
    /// </summary>
    private enum FrameDuctility { Ductile, Moderate, Conventional }

    /// <summary>
    /// Orchestrates the whole check; any exception escaping the steps below becomes a failed result
    /// carrying the exception message instead of propagating to the host.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);

        try
        {
            // Unrecognised text parses as Ductile, and the class sets the default Rd and Ro used
            // when neither settings nor inputs give a positive value.
            var ductChoice = ParseDuctility(ctx.GetText("DuctilityClass", "Ductile"));
            double rdDefault = ductChoice == FrameDuctility.Ductile ? 4.0 :
                               ductChoice == FrameDuctility.Moderate ? 2.5 : 1.5;
            double roDefault = ductChoice == FrameDuctility.Ductile ? 1.7 :
                               ductChoice == FrameDuctility.Moderate ? 1.4 : 1.3;
            // Positive settings win; otherwise the caRdX and caRoX inputs are asked, and a
            // non-positive input falls back to the class default, so rd and ro are always positive
            // once these four assignments finish.
            double rd = ctx.GetNumber("Rd", 0);
            double ro = ctx.GetNumber("Ro", 0);
            if (rd <= 0) rd = ctx.InputNumber("caRdX", rdDefault);
            if (ro <= 0) ro = ctx.InputNumber("caRoX", roDefault);
            if (rd <= 0) rd = rdDefault;
            if (ro <= 0) ro = roDefault;

            double ieS02 = ctx.GetNumber("IeS02", 0.5);
            // A setting left at exactly 0.5 is treated as not given: if a caSa02 input exists,
            // IE*S(0.2) is rebuilt from the caIE and caSa02 inputs, e.g. IE 1.3 and Sa 0.25 give
            // 0.325.
            if (ctx.HasInput("caSa02") && Math.Abs(ieS02 - 0.5) < 1e-6)
                ieS02 = ctx.InputNumber("caIE", 1.0) * ctx.InputNumber("caSa02", ieS02);

            // Inputs are clamped: default f'c at least 20 MPa, fyh between 300 and 500 MPa, cover
            // at least 20 mm and hoop spacing at least 40 mm; spacing is a divisor later, so its
            // floor also keeps it non-zero.
            double defaultFc = Math.Max(20.0, ctx.GetNumber("DefaultFcMpa", 35));
            double fyh = Math.Min(Math.Max(300.0, ctx.GetNumber("FyhMpa", 400)), 500.0);
            double coverMm = Math.Max(20, ctx.GetNumber("ClearCoverMm", 40));
            double sMm = Math.Max(40, ctx.GetNumber("HoopSpacingMm", 100));
            // An unknown bar designation falls back to the 10M bar. The leg count is rounded and
            // kept at two or more, and it sets both Ash_prov and the kp factor.
            var tieBar = CaRebar.Get(ctx.GetText("TieBarSize", "10M")) ?? CaRebar.Bar10M;
            int tieLegs = Math.Max(2, (int)Math.Round(ctx.GetNumber("TieLegs", 3)));
            bool runDesign = ctx.GetBool("RunDesignIfNeeded", true);

            // Conventional frames are exempt from capacity shear when IE*S(0.2) < 0.20.
            bool convExempt = (ductChoice == FrameDuctility.Conventional) && (ieS02 < 0.20);
            // Multiplier that scales the seismic shear to Rd*Ro = 1.3 and never drops below 1. The
            // defaults give 4.0*1.7 = 6.8 -> 5.23 for ductile, 2.5*1.4 = 3.5 -> 2.69 for moderate
            // and 1.95 -> 1.50 for conventional.
            double cap13Mult = (rd * ro) > 1.3 ? (rd * ro) / 1.3 : 1.0;

            ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // The caller's units are saved here and restored in the finally block, even when a
            // read throws, because the steps below switch the model to N/mm and then to kN/m.
            ETABSv1.eUnits prevUnits = sap.GetPresentUnits();

            Dictionary<string, SectionProps> sections;
            Dictionary<string, ColMeta> columns;
            Dictionary<string, ColForces> forceByCol;
            Table designTbl;
            Table forceTbl;

            try
            {
                // Analysis runs only when the model is unlocked; a locked model is read as it
                // stands.
                if (runDesign && !sap.GetModelIsLocked())
                {
                    ctx.Log(CaText.T(lang, "Running ETABS analysis...",
                        "Lancement de l'analyse ETABS..."));
                    ctx.Etabs.RunAnalysis();
                }

                // Geometry and materials are read in N / mm (MPa).
                sap.SetPresentUnits(eUnits.N_mm_C);

                // Sections and frame geometry must be read while units are N/mm so dimensions come
                // back in mm and f'c in MPa.
                sections = ReadConcreteSectionsMm(sap, defaultFc);
                columns = ReadColumnMetadata(sap);

                designTbl = FindDesignTable(ctx,
                    "Concrete Column Design Summary - CSA A23 3-19",
                    "Concrete Column Design Summary");

                if (runDesign)
                {
                    // Design is started only when no usable summary table was found. A failure of
                    // StartDesign is ignored, and the table lookup is simply repeated.
                    if (designTbl == null || designTbl.RowCount == 0)
                    {
                        ctx.Log(CaText.T(lang, "Starting ETABS concrete frame design...",
                            "Lancement du dimensionnement beton ETABS..."));
                        try { sap.DesignConcrete.StartDesign(); } catch { }
                        designTbl = FindDesignTable(ctx,
                            "Concrete Column Design Summary - CSA A23 3-19",
                            "Concrete Column Design Summary");
                    }
                }

                // Force tables are read in kN / kN*m.
                sap.SetPresentUnits(eUnits.kN_m_C);
                // Every load case and combination is selected for display so the force table holds
                // rows for all of them, which the gravity/seismic split depends on.
                SelectAllForOutput(sap);

                forceTbl = SafeGetTable(ctx, "Element Forces - Columns");
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }

            // The check gives up only when both tables are empty. With forces but no design table,
            // BuildColumnChecks falls back to frame geometry; with a design table but no forces,
            // all demands become zero.
            if ((designTbl == null || designTbl.RowCount == 0) &&
                (forceTbl == null || forceTbl.RowCount == 0))
            {
                return ControlResult.Failed(CaText.T(lang,
                    "Neither 'Concrete Column Design Summary - CSA A23 3-19' nor 'Element Forces - Columns' returned data in ETABS.",
                    "Aucune donnee dans 'Concrete Column Design Summary - CSA A23 3-19' ni 'Element Forces - Columns' dans ETABS."));
            }

            // Runs after units are restored; it only reads the table already fetched, so the unit
            // state no longer matters.
            forceByCol = ExtractColumnForces(forceTbl, columns);

            var checks = BuildColumnChecks(designTbl, columns, sections, forceByCol,
                ductChoice, convExempt, rd, ro, cap13Mult,
                defaultFc, fyh, coverMm, sMm, tieBar, tieLegs);

            if (checks.Count == 0)
            {
                return ControlResult.Failed(CaText.T(lang,
                    "No concrete columns were matched between ETABS design/force tables and section definitions.",
                    "Aucun poteau en beton n'a ete associe entre les tables ETABS et les definitions de sections."));
            }

            int shearFail = checks.Count(r => !r.ShearPass);
            // Confinement is not reported for conventional frames, so their Ash flags are never
            // counted even though EvaluateColumn still computes them.
            int ashFail = (ductChoice != FrameDuctility.Conventional)
                          ? checks.Count(r => !r.AshPass)
                          : 0;
            int cap13Gov = checks.Count(r => r.Cap13Governs);

            // Only shear decides pass or fail; Ash shortfalls on a passing run turn the status
            // into a warning.
            bool pass = (shearFail == 0);
            string clauseSummary = ductChoice == FrameDuctility.Moderate ? "Cl. 21.4.5" :
                                   ductChoice == FrameDuctility.Ductile ? "Cl. 21.3.2.7.1" :
                                   /* Conventional */ "Cl. 21.6.2.3";
            string summary = pass
                ? string.Format(inv,
                    CaText.T(lang,
                    "Column shear PASS (CSA A23.3-19 {0}, Rd*Ro = {1:0.00}, cap at Rd*Ro = 1.3): all {2} column(s) pass shear check; {3} Ash confinement warning(s).",
                    "Cisaillement des poteaux CONFORME (CSA A23.3-19 {0}, Rd*Ro = {1:0.00}, plafond Rd*Ro = 1.3) : tous les {2} poteau(x) conformes; {3} avertissement(s) de confinement Ash."),
                    clauseSummary, rd * ro, checks.Count, ashFail)
                : string.Format(inv,
                    CaText.T(lang,
                    "Column shear FAIL (CSA A23.3-19 {0}): {1} of {2} column(s) fail shear resistance / ETABS check; {3} Ash confinement warning(s).",
                    "Cisaillement des poteaux NON CONFORME (CSA A23.3-19 {0}) : {1} sur {2} poteau(x) en echec de cisaillement; {3} avertissement(s) de confinement Ash."),
                    clauseSummary, shearFail, checks.Count, ashFail);

            var result = pass ? ControlResult.Ok(summary) : ControlResult.Failed(summary);
            if (pass && ashFail > 0) result.Set("Status", "warning");

            if (ductChoice == FrameDuctility.Ductile)
                result.AddMessage(string.Format(inv,
                    CaText.T(lang,
                    "CSA A23.3-19 Cl. 21.3.2.7.1 (Ductile): Capacity shear Ve from probable moments Mpr (1.25*fy, phi=1.0), capped at seismic force for Rd*Ro = 1.3 (NBC 2020 Cl. 4.1.8.15.(8); multiplier Rd*Ro/1.3 = {0:0.00}). In plastic hinge zone lo, beta <= 0.10 and theta >= 45 deg.",
                    "CSA A23.3-19 art. 21.3.2.7.1 (Ductile) : Effort tranchant de capacite Ve issu des moments probables Mpr (1.25*fy, phi=1.0), plafonne a l'effort sismique pour Rd*Ro = 1.3 (CNB 2020 art. 4.1.8.15.(8); multiplicateur Rd*Ro/1.3 = {0:0.00}). Dans la zone plastique lo, beta <= 0.10 et theta >= 45 deg."),
                    cap13Mult));
            else if (ductChoice == FrameDuctility.Moderate)
                result.AddMessage(string.Format(inv,
                    CaText.T(lang,
                    "CSA A23.3-19 Cl. 21.4.5 (Moderately Ductile): Capacity shear Ve = min(shear from nominal moments Mn at 1.0*fy + gravity, seismic force for Rd*Ro = 1.3 per NBC 4.1.8.15.(8); multiplier Rd*Ro/1.3 = {0:0.00}).",
                    "CSA A23.3-19 art. 21.4.5 (Ductilite moderee) : Effort tranchant de capacite Ve = min(cisaillement des moments nominaux Mn a 1.0*fy + gravite, effort sismique pour Rd*Ro = 1.3 selon CNB 4.1.8.15.(8); multiplicateur Rd*Ro/1.3 = {0:0.00})."),
                    cap13Mult));
            else if (convExempt)
                result.AddMessage(string.Format(inv,
                    CaText.T(lang,
                    "CSA A23.3-19 Cl. 21.6.2.3 (Conventional): EXEMPT from capacity shear because IE*S(0.2) = {0:0.00} < 0.20. Standard factored shear check applies.",
                    "CSA A23.3-19 art. 21.6.2.3 (Conventionnel) : EXEMPTE du cisaillement de capacite car IE*S(0.2) = {0:0.00} < 0.20. Verification standard du cisaillement pondere appliquee."),
                    ieS02));
            else
                result.AddMessage(string.Format(inv,
                    CaText.T(lang,
                    "CSA A23.3-19 Cl. 21.6.2.3 (Conventional, IE*S(0.2) = {0:0.00} >= 0.20): ETABS 22 does NOT compute Cl. 21.6.2.3 capacity shear for conventional frames. Independent check performed: V_design = min(shear from factored resistances Mr at both ends, seismic force for Rd*Ro = 1.3 per NBC 4.1.8.15.(8)).",
                    "CSA A23.3-19 art. 21.6.2.3 (Conventionnel, IE*S(0.2) = {0:0.00} >= 0.20) : ETABS 22 ne calcule pas le cisaillement de capacite art. 21.6.2.3 pour les cadres conventionnels. Verification independante : V_design = min(cisaillement des resistances ponderees Mr aux deux extremites, effort sismique pour Rd*Ro = 1.3 selon CNB 4.1.8.15.(8))."),
                    ieS02));

            if (ductChoice != FrameDuctility.Conventional)
            {
                // Ch is 0.2 when Rd exceeds 2.5 and 0.15 otherwise, the same rule
                // BuildColumnChecks applies, so the message reports the value actually used.
                double ch = (rd > 2.5) ? 0.2 : 0.15;
                result.AddMessage(string.Format(inv,
                    CaText.T(lang,
                    "CSA A23.3-19 Cl. 21.2.8.2 Confinement Check: Ash >= max(Ch*kn*kp*(Ag/Ach)*(f'c/fyh)*s*hc, 0.09*(f'c/fyh)*s*hc) with Ch = {0:0.00}, fyh = {1:0} MPa (<= 500 MPa), provided {2} legs of {3} @ {4:0} mm (Ash_prov = {5:0} mm2). {6} column(s) flagged.",
                    "Verification de confinement CSA A23.3-19 art. 21.2.8.2 : Ash >= max(Ch*kn*kp*(Ag/Ach)*(f'c/fyh)*s*hc, 0.09*(f'c/fyh)*s*hc) avec Ch = {0:0.00}, fyh = {1:0} MPa (<= 500 MPa), fourni {2} brins de {3} @ {4:0} mm (Ash_prov = {5:0} mm2). {6} poteau(x) signale(s)."),
                    ch, fyh, tieLegs, tieBar.Designation, sMm, tieLegs * tieBar.AreaMm2, ashFail));
            }

            var tbl = new ResultTable(CaText.T(lang,
                "Column Capacity Shear & Rd*Ro = 1.3 Cap Check (CSA A23.3-19 / NBC 4.1.8.15.(8))",
                "Cisaillement de capacite des poteaux et plafond Rd*Ro = 1.3 (CSA A23.3-19 / CNB 4.1.8.15.(8))"),
                CaText.Story(lang), CaText.Column(lang), CaText.T(lang, "Section (mm)", "Section (mm)"),
                "lu (mm)", "ETABS Av/s (mm2/mm)", "V_grav (kN)", "V_seis (kN)",
                "V_cap(1.3) (kN)", "V_des (kN)", "Vr_prov (kN)", CaText.T(lang, "Status", "Statut"));

            // Failing columns come first (true sorts after false, hence descending), then those
            // with the highest demand-to-resistance ratio. The denominator is floored at 1 kN so a
            // zero resistance cannot divide by zero.
            foreach (var r in checks.OrderByDescending(x => !x.ShearPass)
                                    .ThenByDescending(x => x.VConvCapKn / Math.Max(1.0, x.VrProvidedKn)))
            {
                // A passing column whose moment-based estimate exceeded the Rd*Ro = 1.3 shear is
                // labelled as governed by that cap; a failing one shows the ETABS message when
                // there is one.
                string status = r.ShearPass
                    ? (r.Cap13Governs
                        ? CaText.T(lang, "PASS (Rd*Ro=1.3 cap)", "CONFORME (plafond 1.3)")
                        : CaText.Pass(lang))
                    : (string.IsNullOrEmpty(r.EtabsMsg)
                        ? CaText.Fail(lang)
                        : CaText.Fail(lang) + " (" + r.EtabsMsg + ")");

                string sec = string.Format(inv, "{0:0}x{1:0}", r.WidthMm, r.DepthMm);
                // A zero or absent ETABS Av/s is shown as a dash.
                tbl.AddRow(r.Story, r.Column, sec,
                    r.ClearHeightMm.ToString("0", inv),
                    r.EtabsAvOverS > 0 ? r.EtabsAvOverS.ToString("0.000", inv) : "-",
                    r.VGravKn.ToString("0.0", inv),
                    r.VSeisKn.ToString("0.0", inv),
                    r.VCap13Kn.ToString("0.0", inv),
                    r.VConvCapKn.ToString("0.0", inv),
                    r.VrProvidedKn.ToString("0.0", inv),
                    status);
            }
            result.AddTable(tbl);

            if (ductChoice != FrameDuctility.Conventional)
            {
                var ashTbl = new ResultTable(CaText.T(lang,
                    "Column Confinement Ash Warning Check — CSA A23.3-19 Cl. 21.2.8.2",
                    "Verification du confinement Ash des poteaux — CSA A23.3-19 art. 21.2.8.2"),
                    CaText.Story(lang), CaText.Column(lang),
                    "Ag / Ach", "Pf / (f'c*Ag)",
                    "Ash_req (mm2)", "Ash_prov (mm2)", "Ash_prov / Ash_req",
                    CaText.T(lang, "Status", "Statut"));

                // Ash failures come first (false sorts before true), then rows with the smallest
                // provided-to-required ratio.
                foreach (var r in checks.OrderBy(x => x.AshPass)
                                        .ThenBy(x => x.AshProvMm2 / Math.Max(1.0, x.AshReqMm2)))
                {
                    // A zero requirement shows a ratio of 9.99 instead of dividing by zero.
                    double ratio = r.AshReqMm2 > 0 ? r.AshProvMm2 / r.AshReqMm2 : 9.99;
                    string status = r.AshPass
                        ? CaText.Pass(lang)
                        : CaText.T(lang, "WARNING: INCREASE Ash / REDUCE s", "AVERTISSEMENT : AUGMENTER Ash / REDUIRE s");
                    ashTbl.AddRow(r.Story, r.Column,
                        r.AgOverAch.ToString("0.00", inv),
                        r.AxialRatio.ToString("0.000", inv),
                        r.AshReqMm2.ToString("0.0", inv),
                        r.AshProvMm2.ToString("0.0", inv),
                        ratio.ToString("0.00", inv),
                        status);
                }
                result.AddTable(ashTbl);
            }

            // Numeric results exposed to the host; the Ash count is zero for conventional frames.
            result.Set("caColShearChecked", checks.Count);
            result.Set("caColShearFailCount", shearFail);
            result.Set("caColShearAshWarnCount", ashFail);
            result.Set("caColShearCap13GovCount", cap13Gov);
            result.Set("caColShearConvExempt", convExempt);
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            // The log line is always English, while the returned message is localised.
            ctx.Log("Error in ca.columnshear: " + ex.Message);
            return ControlResult.Failed(CaText.T(lang,
                "Column shear check failed: ",
                "Echec du controle de cisaillement des poteaux : ") + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Core: one row per concrete column, using
    //   (a) Concrete Column Design Summary for PMM ratio, Av/s and
    //       ETABS messages,
    //   (b) Element Forces - Columns for P/V/M envelopes (kN, kN*m),
    //   (c) section dimensions from the ETABS section listing.
    // ------------------------------------------------------------------
    private static List<ColShearRow> BuildColumnChecks(
        Table designTbl,
        Dictionary<string, ColMeta> columns,
        Dictionary<string, SectionProps> sections,
        Dictionary<string, ColForces> forceByCol,
        FrameDuctility duct,
        bool convExempt,
        double rd,
        double ro,
        double cap13Mult,
        double defaultFc,
        double fyh,
        double coverMm,
        double sMm,
        CaRebarSpec tieBar,
        int tieLegs)
    {
        var results = new List<ColShearRow>();
        // Keys are story plus unique name (or label when the unique name is blank), compared
        // case-insensitively, so only the first design-table row for a column is evaluated and
        // later rows for it are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Provided hoop area is the leg count times one bar area; for example 3 legs of a 100 mm2
        // bar give 300 mm2 at each spacing.
        double ashProv = tieLegs * tieBar.AreaMm2;
        double ch = (rd > 2.5) ? 0.2 : 0.15;
        // nTies is 2*legs + 2 but at least 4, and kp = nTies/(nTies - 2): 3 legs give 8 and kp =
        // 8/6 = 1.33, and 2 legs give 6 and kp = 6/4 = 1.5.
        int nTies = Math.Max(4, tieLegs * 2 + 2);
        double kp = nTies / (nTies - 2.0);

        if (designTbl != null && designTbl.RowCount > 0)
        {
            // Each field is looked up from a list of candidate headers; a header that is not found
            // leaves that value blank or zero for every row.
            string cStory = FindColumn(designTbl, "Story");
            // If no label-like header exists, the unique-name header is used as the column label.
            string cCol = FindColumn(designTbl, "Label", "Column", "Frame", "UniqueName", "Unique Name");
            string cUname = FindColumn(designTbl, "UniqueName", "Unique Name");
            string cSect = FindColumn(designTbl, "DesignSect", "Design Section", "Section", "PropName");
            string cPmm = FindColumn(designTbl, "PMMRatio", "PMM Ratio", "Ratio");
            string cAvMaj = FindColumn(designTbl, "AVMaj", "AvMaj", "MajShear", "Major Shear", "ShearMaj");
            string cAvMin = FindColumn(designTbl, "AVMin", "AvMin", "MinShear", "Minor Shear", "ShearMin");
            string cMsg = FindColumn(designTbl, "ErrMsg", "Error", "Status");

            for (int i = 0; i < designTbl.RowCount; i++)
            {
                string story = cStory != null ? designTbl.Get(i, cStory).Trim() : "";
                string col = cCol != null ? designTbl.Get(i, cCol).Trim() : "";
                string uname = cUname != null ? designTbl.Get(i, cUname).Trim() : "";
                string sect = cSect != null ? designTbl.Get(i, cSect).Trim() : "";

                // Blank fields in a design row are filled from the geometry record found by unique
                // name or story|label, which also supplies the section name needed below.
                var meta = LookupCol(columns, uname, story, col);
                if (meta != null && sect.Length == 0) sect = meta.SectionName;
                if (meta != null && uname.Length == 0) uname = meta.UniqueName;
                if (meta != null && col.Length == 0) col = meta.Label;
                if (meta != null && story.Length == 0) story = meta.Story;

                string key = (story + "|" + (uname.Length > 0 ? uname : col)).ToUpperInvariant();
                if (!seen.Add(key)) continue;

                SectionProps sec;
                // Rows whose section is blank, absent from the map (any shape other than rectangle
                // or circle) or not concrete are dropped without a message.
                if (string.IsNullOrEmpty(sect) || !sections.TryGetValue(sect, out sec)) continue;
                if (!sec.IsConcrete) continue;

                double pmm = cPmm != null ? designTbl.GetNumber(i, cPmm, 0) : 0.0;
                // Use the larger of the major and minor shear reinforcement demands.
                double pmmAvMaj = cAvMaj != null ? designTbl.GetNumber(i, cAvMaj, 0) : 0.0;
                double pmmAvMin = cAvMin != null ? designTbl.GetNumber(i, cAvMin, 0) : 0.0;
                // ETABS reports shear reinforcement per unit length; the larger of the two
                // directions is later compared with Ash_prov / s.
                double pmmEtabsAvOverS = Math.Max(pmmAvMaj, pmmAvMin);
                string etabsMsg = cMsg != null ? designTbl.Get(i, cMsg).Trim() : "";
                // The literal "No Messages" is cleared so it neither appears in the status nor
                // triggers the message-based failure.
                if (etabsMsg.Equals("No Messages", StringComparison.OrdinalIgnoreCase))
                    etabsMsg = "";

                var fc = LookupForces(forceByCol, uname, story, col);
                // Clear height falls back to 3000 mm when no geometry record is found or its
                // extent is 100 mm or less.
                double lu = (meta != null && meta.ClearHeightMm > 100.0) ? meta.ClearHeightMm : 3000.0;

                results.Add(EvaluateColumn(story,
                    col.Length > 0 ? col : uname,
                    uname, sec, lu, pmm,
                    pmmEtabsAvOverS, etabsMsg, fc,
                    duct, convExempt, cap13Mult,
                    defaultFc, fyh, coverMm, sMm, tieBar, ashProv, ch, kp));
            }
        }

        // Fallback: any concrete columns from the frame geometry.
        if (results.Count == 0)
        {
            // Runs whenever the design table produced no rows, including when every row was
            // skipped. The geometry map holds each record twice (unique name and story|label
            // alias), so grouping by unique name evaluates each frame once. PMM ratio and Av/s are
            // zero here, so the capacity estimate uses the factored moment unscaled and the Av/s
            // check always passes.
            foreach (var c in columns.Values.GroupBy(c => c.UniqueName).Select(g => g.First()))
            {
                SectionProps sec;
                if (!sections.TryGetValue(c.SectionName, out sec)) continue;
                if (!sec.IsConcrete) continue;
                var fc = LookupForces(forceByCol, c.UniqueName, c.Story, c.Label);
                double lu = (c.ClearHeightMm > 100.0) ? c.ClearHeightMm : 3000.0;
                results.Add(EvaluateColumn(c.Story, !string.IsNullOrEmpty(c.Label) ? c.Label : c.UniqueName,
                    c.UniqueName, sec, lu, 0.0, 0.0, "",
                    fc, duct, convExempt, cap13Mult,
                    defaultFc, fyh, coverMm, sMm, tieBar, ashProv, ch, kp));
            }
        }

        return results;
    }

    // Core evaluator: computes the Rd*Ro = 1.3 capped seismic shear and the
    // capacity shear demand, the provided shear resistance, and the
    // confinement Ash margin.
    private static ColShearRow EvaluateColumn(string story, string colLabel, string uname,
        SectionProps sec, double luMm, double pmmRatio,
        double etabsAvOverS, string etabsMsg, ColForces cf,
        FrameDuctility duct, bool convExempt,
        double cap13Mult,
        double defaultFc, double fyh, double coverMm, double sMm, CaRebarSpec tieBar,
        double ashProv, double ch, double kp)
    {
        // Section dimensions are in mm and f'c in MPa; a non-positive section f'c falls back to
        // the default.
        double b = sec.WidthMm;
        double h = sec.DepthMm;
        double fc = sec.FcMpa > 0 ? sec.FcMpa : defaultFc;
        // sqrt(f'c) is capped at 8 MPa, which takes effect from f'c = 64 MPa upward.
        double sqrtFc = Math.Min(Math.Sqrt(fc), 8.0);
        // For circular sections WidthMm is the diameter, so Ag = pi*b^2/4.
        double ag = sec.IsCircular ? Math.PI * b * b / 4.0 : b * h;

        // Without a force envelope every demand is zero, including V_factored.
        double pf = cf != null ? cf.MaxAxialKn : 0.0;
        double vGrav = cf != null ? cf.MaxGravShearKn : 0.0;
        double V_seis = cf != null ? cf.MaxSeisShearKn : 0.0;
        double V_factored = cf != null ? cf.MaxFactoredShearKn : Math.Max(vGrav, V_seis);
        double Mf = cf != null ? cf.MaxMomentKnM : 0.0;

        // Step 1: gravity shear plus seismic shear amplified by Rd*Ro/1.3,
        // not less than the factored shear.
        double V_seis_cap13 = vGrav + V_seis * cap13Mult;
        // Example: V_grav 50 kN, V_seis 40 kN and a multiplier of 2.69 give 50 + 107.6 = 157.6 kN.
        // If the envelope's largest factored shear were 180 kN, 180 would be used instead.
        if (V_seis_cap13 < V_factored) V_seis_cap13 = V_factored;

        // Step 2: Capacity-shear demand from end moments over the clear height (m).
        // The resisting moment is estimated from the factored moment and the ETABS
        // PMM ratio, scaled by 1.25/0.85 (Ductile) or 1.0/0.85 (Moderate).
        double clearLu = Math.Max(0.5, luMm / 1000.0);
        // A PMM ratio above 0.05 scales the factored moment up to an estimated resistance, with
        // the ratio capped at 1.5: Mf 200 kN*m at ratio 0.8 gives 250 kN*m. Small or missing
        // ratios leave Mf unscaled.
        double Mpr_scaled = pmmRatio > 0.05 && Mf > 0 ?
            Mf / Math.Min(pmmRatio, 1.5) : Mf;
        double chCap13Ve;
        // Two end moments over the clear height: with 250 kN*m and lu 3.0 m, the ductile case
        // gives 2*250*1.471/3.0 = 245 kN, the moderate case 196 kN and the conventional case 167
        // kN.
        if (duct == FrameDuctility.Ductile)
            chCap13Ve = (2.0 * Mpr_scaled * (1.25 / 0.85)) / clearLu;
        else if (duct == FrameDuctility.Moderate)
            chCap13Ve = (2.0 * Mpr_scaled * (1.0 / 0.85)) / clearLu;
        else
            chCap13Ve = (2.0 * Mpr_scaled) / clearLu;

        double vConvCapKn;
        bool cap13Governs = false;
        // Exempt conventional columns are designed for the factored shear only.
        if (duct == FrameDuctility.Conventional && convExempt)
        {
            vConvCapKn = V_factored;
        }
        else if (chCap13Ve > 0)
        {
            // Cap13Governs records that the moment-based estimate exceeded the capped seismic
            // shear, so the smaller cap is used; the result is never below V_factored. With 245
            // kN, 157.6 kN and 90 kN, the design shear is 157.6 kN and the cap governs.
            cap13Governs = (chCap13Ve > V_seis_cap13);
            vConvCapKn = Math.Max(V_factored,
                Math.Min(chCap13Ve, V_seis_cap13));
        }
        else
        {
            // With no moment data the capped seismic shear is used directly, and it counts as
            // governing whenever there is any seismic shear.
            vConvCapKn = V_seis_cap13;
            cap13Governs = (V_seis > 0);
        }

        // Step 3: Shear resistance Vr_prov (kN)
        double beta = (duct == FrameDuctility.Ductile) ? 0.10 : 0.18;
        double tanTheta = (duct == FrameDuctility.Ductile) ? 1.0 : 1.0 / Math.Tan(35.0 * Math.PI / 180.0);
        // Effective depth estimate: depth less cover, tie diameter and a further 10 mm, floored at
        // 100 mm. dv is then the larger of 0.9 times that value and 0.72h, so for h = 500 mm dv is
        // at least 360 mm.
        double dvApprox = Math.Max(100.0, h - coverMm - tieBar.NominalDiameterMm - 10.0);
        double dv = Math.Max(0.9 * dvApprox, 0.72 * h);

        // Vc = 0.65*beta*sqrt(f'c)*b*dv in N, divided by 1000 for kN; 0.65 and 0.85 are the
        // concrete and steel resistance factors.
        double vcMpaShear = 0.65 * beta * sqrtFc;
        double vcKn = (vcMpaShear * b * dv) / 1000.0;
        double vsKn = (0.85 * ashProv * fyh * dv * tanTheta / sMm) / 1000.0;
        // The upper limit 0.25*0.65*f'c*b*dv = 0.1625*f'c*b*dv is applied to the sum Vc + Vs.
        double vs_max = 0.1625 * fc * b * dv / 1000.0;
        double vrProvidedKn = Math.Min(vcKn + vsKn, vs_max);

        // Step 4: Shear pass/fail.
        // The column fails when the ETABS message reports an overstress, shear
        // or exceedance, when Vr_prov < V_des, or (for ductile and moderately
        // ductile frames) when the provided Av/s is below the ETABS requirement.
        bool etabsClean = (!string.IsNullOrEmpty(etabsMsg) &&
            (etabsMsg.IndexOf("Overstress", StringComparison.OrdinalIgnoreCase) >= 0 ||
             etabsMsg.IndexOf("Shear", StringComparison.OrdinalIgnoreCase) >= 0 ||
             etabsMsg.IndexOf("Exceed", StringComparison.OrdinalIgnoreCase) >= 0));

        // Passes when ETABS gave no Av/s or when Ash_prov/s reaches it: 300 mm2 at s = 100 mm
        // gives 3.0 mm2/mm. The 1e-6 tolerance absorbs rounding of the table values.
        bool etabsPass = etabsAvOverS <= 0 || ashProv / sMm >= etabsAvOverS - 1e-6;

        // Conventional frames skip the Av/s comparison; the resistance check allows a 0.001 kN
        // tolerance.
        bool shearPass = (!etabsClean && vrProvidedKn >= vConvCapKn - 1e-3 &&
                          (duct == FrameDuctility.Conventional || etabsPass));

        // Step 5: CSA A23.3-19 Cl. 21.2.8.2 confinement-Ash warning margin.
        //   Ash_req = max( Ch*kp*kn*(Ag/Ach)*(f'c/fyh)*s*hc ,
        //                  0.09*(f'c/fyh)*s*hc )
        double hc = Math.Max(50.0, b - 2.0 * coverMm);
        // Core dimensions are the section dimensions less twice the cover, each at least 50 mm.
        // For circles the core diameter comes from b, and Ach = pi*hc^2/4.
        double hcY = Math.Max(50.0, h - 2.0 * coverMm);
        double ach = sec.IsCircular ? Math.PI * hc * hc / 4.0 : hc * hcY;
        double agAch = (ach > 0) ? ag / ach : 1.5;

        // hc in the Ash formula is the larger core dimension less one tie diameter, floored at 50
        // mm.
        double hcore = Math.Max(hc, hcY) - tieBar.NominalDiameterMm;
        if (hcore < 50.0) hcore = 50.0;

        // Pf is converted from kN to N so the ratio is dimensionless: 2000 kN on a 500x500 section
        // with f'c 35 MPa gives 2e6/(35*250000) = 0.229.
        double axialRatio = (fc > 0 && ag > 0) ? (pf * 1000.0) / (fc * ag) : 0.0;
        double kn = Math.Max(0.2, axialRatio);     // axial-load factor, not less than 0.2

        // Example with Ch 0.2, kp 1.33, kn 0.229, Ag/Ach 1.42, f'c/fyh 35/400, s 100 mm and hcore
        // 400 mm: the first term is about 303 mm2 and the minimum 0.09*0.0875*100*400 is 315 mm2,
        // so 315 mm2 is required.
        double AshReq1 = ch * kp * kn * agAch * (fc / fyh) * sMm * hcore;
        double AshMin   = 0.09 * (fc / fyh) * sMm * hcore;
        double AshReqMm2 = Math.Max(AshReq1, AshMin);
        bool ashPass = (ashProv >= AshReqMm2 - 1e-3);

        return new ColShearRow
        {
            Story = story,
            Column = colLabel,
            UniqueName = uname,
            SectionName = sec.Name,
            WidthMm = b,
            DepthMm = h,
            ClearHeightMm = luMm,
            FcMpa = fc,
            PmmRatio = pmmRatio,
            EtabsAvOverS = etabsAvOverS,
            EtabsMsg = etabsMsg,
            PfKn = pf,
            VGravKn = vGrav,
            VSeisKn = V_seis,
            VFactoredKn = V_factored,
            VCap13Kn = V_seis_cap13,
            VConvCapKn = vConvCapKn,
            VrProvidedKn = vrProvidedKn,
            AshReqMm2 = AshReqMm2,
            AshProvMm2 = ashProv,
            AgOverAch = agAch,
            AxialRatio = axialRatio,
            ShearPass = shearPass,
            AshPass = ashPass,
            Cap13Governs = cap13Governs,
        };
    }

    // ------------------------------------------------------------------
    // Force table reader: per column, pick max axial Pf, max moment,
    // gravity Vf (gravity cases only), seismic Vf (seismic cases only).
    // ------------------------------------------------------------------
    private static Dictionary<string, ColForces> ExtractColumnForces(Table t, Dictionary<string, ColMeta> columns)
    {
        var map = new Dictionary<string, ColForces>(StringComparer.OrdinalIgnoreCase);
        // An empty map makes every later lookup return null, which EvaluateColumn treats as zero
        // demand.
        if (t == null || t.RowCount == 0) return map;

        string cStory = FindColumn(t, "Story");
        string cCol = FindColumn(t, "Column", "Frame", "Label");
        string cUname = FindColumn(t, "UniqueName", "Unique Name");
        string cCase = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string cP = FindColumn(t, "P");
        string cV2 = FindColumn(t, "V2");
        string cV3 = FindColumn(t, "V3");
        string cM2 = FindColumn(t, "M2");
        string cM3 = FindColumn(t, "M3");
        // Without a shear column or any column identifier no row can be used, so nothing is
        // collected.
        if ((cV2 == null && cV3 == null) || (cCol == null && cUname == null)) return map;

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string col = cCol != null ? t.Get(i, cCol).Trim() : "";
            string uname = cUname != null ? t.Get(i, cUname).Trim() : "";
            string caseName = cCase != null ? t.Get(i, cCase).Trim() : "";

            // Negative P is taken as compression and stored positive; tension rows contribute
            // zero.
            double pf = (cP != null) ? Math.Max(0, -t.GetNumber(i, cP)) : 0.0;
            double v2 = (cV2 != null) ? Math.Abs(t.GetNumber(i, cV2)) : 0.0;
            double v3 = (cV3 != null) ? Math.Abs(t.GetNumber(i, cV3)) : 0.0;
            // Each row is reduced to its larger shear and larger moment across both local axes;
            // direction is not tracked.
            double vf = Math.Max(v2, v3);
            double m2 = (cM2 != null) ? Math.Abs(t.GetNumber(i, cM2)) : 0.0;
            double m3 = (cM3 != null) ? Math.Abs(t.GetNumber(i, cM3)) : 0.0;
            double mf = Math.Max(m2, m3);

            bool isSeismic = LooksSeismic(caseName);
            // Seismic is tested first, so a combination matching both patterns counts towards
            // neither the gravity nor the seismic shear. Cases matching neither pattern still feed
            // the axial, moment and factored-shear envelopes.
            bool isGravity = !isSeismic && LooksGravity(caseName);

            // Prefer UniqueName match; fall back to (story|label).
            string key = uname.Length > 0 ? uname : story + "|" + col;
            ColForces acc;
            // When a unique name exists, the envelope is also reachable as story|label, matching
            // the second attempt in LookupForces; the alias is written only when the envelope is
            // first created.
            if (!map.TryGetValue(key, out acc))
            {
                acc = new ColForces();
                map[key] = acc;
                // Also alias by (story|label) so design table rows match.
                if (col.Length > 0) map[story + "|" + col] = acc;
            }

            // Axial, factored-shear and moment maxima are taken over every row and case; only the
            // two split shears are filtered by case name.
            if (pf > acc.MaxAxialKn) acc.MaxAxialKn = pf;
            if (vf > acc.MaxFactoredShearKn) acc.MaxFactoredShearKn = vf;
            if (mf > acc.MaxMomentKnM) acc.MaxMomentKnM = mf;
            if (isSeismic && !LooksGravity(caseName) && vf > acc.MaxSeisShearKn) acc.MaxSeisShearKn = vf;
            // Only cases recognised as gravity (DEAD, LIVE, SNOW, 1.4D, 1.25D,
            // 1.0D) count towards the gravity shear.
            if (isGravity && vf > acc.MaxGravShearKn) acc.MaxGravShearKn = vf;
        }
        return map;
    }

    /// <summary>
    /// Per-column envelope of absolute forces in kN and kN*m; all maxima start at zero.
    /// </summary>
    private sealed class ColForces
    {
        public double MaxAxialKn;
        public double MaxGravShearKn;
        public double MaxSeisShearKn;
        public double MaxFactoredShearKn;
        public double MaxMomentKnM;
    }

    // Match forces to a column either by UniqueName first, then by
    // (story|label) fallback.
    private static ColForces LookupForces(Dictionary<string, ColForces> map,
        string uname, string story, string label)
    {
        ColForces f;
        // Lookup order matches the keys written by ExtractColumnForces: unique name first, then
        // story|label.
        if (!string.IsNullOrEmpty(uname) && map.TryGetValue(uname, out f)) return f;
        if (!string.IsNullOrEmpty(label) && map.TryGetValue(story + "|" + label, out f)) return f;
        return null;
    }

    // ------------------------------------------------------------------
    // Section property (dimension) reader — ETABS units are mm here.
    // ------------------------------------------------------------------
    private static Dictionary<string, SectionProps> ReadConcreteSectionsMm(ETABSv1.cSapModel sap, double defaultFc)
    {
        var map = new Dictionary<string, SectionProps>(StringComparer.OrdinalIgnoreCase);
        var fcCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var concCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] names = null;
            // ETABS API calls return 0 on success; on failure an empty map is returned and no
            // column can be evaluated.
            if (sap.PropFrame.GetNameList(ref n, ref names) != 0 || names == null) return map;

            foreach (var nm in names)
            {
                string propName = "", mat = "", shape = "", color = "";
                double t3 = 0, t2 = 0;
                int nc = 0;

                // Each section is tried as a rectangle first (t3 depth, t2 width) and then as a
                // circle (t3 diameter); other shapes are not stored, so columns using them are
                // skipped.
                if (sap.PropFrame.GetRectangle(nm, ref propName, ref mat, ref t3, ref t2, ref nc, ref shape, ref color) == 0 && t3 > 0 && t2 > 0)
                {
                    bool isConc = ReadMaterialFc(sap, mat, defaultFc, concCache, fcCache);
                    map[nm] = new SectionProps
                    {
                        Name = nm,
                        IsCircular = false,
                        WidthMm = t2,
                        DepthMm = t3,
                        FcMpa = fcCache.ContainsKey(mat) ? fcCache[mat] : defaultFc,
                        IsConcrete = isConc,
                    };
                    continue;
                }
                if (sap.PropFrame.GetCircle(nm, ref propName, ref mat, ref t3, ref nc, ref shape, ref color) == 0 && t3 > 0)
                {
                    bool isConc = ReadMaterialFc(sap, mat, defaultFc, concCache, fcCache);
                    map[nm] = new SectionProps
                    {
                        Name = nm,
                        IsCircular = true,
                        WidthMm = t3,
                        DepthMm = t3,
                        FcMpa = fcCache.ContainsKey(mat) ? fcCache[mat] : defaultFc,
                        IsConcrete = isConc,
                    };
                }
            }
        }
        catch { }
        // Any exception ends the scan but keeps the sections already read.
        return map;
    }

    /// <summary>
    /// Returns whether the material is concrete and caches that flag and its f'c per material name,
    /// so each material is queried once. Blank names return true without a cache entry, and the
    /// caller then uses the default f'c.
    /// </summary>
    private static bool ReadMaterialFc(ETABSv1.cSapModel sap, string matName,
        double defaultFc,
        Dictionary<string, bool> concCache,
        Dictionary<string, double> fcCache)
    {
        if (string.IsNullOrWhiteSpace(matName)) return true; // can't tell, assume conc
        bool isConc;
        if (concCache.TryGetValue(matName, out isConc)) return isConc;

        isConc = true;
        double fc = defaultFc;
        try
        {
            eMatType mt = eMatType.Concrete;
            int color = 0; string notes = "", guid = "";
            // If the type query fails, the material is still treated as concrete.
            if (sap.PropMaterial.GetMaterial(matName, ref mt, ref color, ref notes, ref guid) == 0)
                isConc = (mt == eMatType.Concrete);
            if (isConc)
            {
                double fcVal = 0, lam = 0;
                bool light = false;
                int typ = 0, so = 0;
                double sIs = 0, sSs = 0, cs = 0, ci = 0;
                // f'c arrives in MPa because units are N/mm at this point; a failed read or a zero
                // value keeps the default.
                if (sap.PropMaterial.GetOConcrete(matName, ref fcVal, ref light, ref lam, ref typ, ref so, ref sIs, ref sSs, ref cs, ref ci) == 0 && fcVal > 0)
                    fc = fcVal;
            }
        }
        catch { }
        concCache[matName] = isConc;
        fcCache[matName] = fc;
        return isConc;
    }

    // ------------------------------------------------------------------
    // Frames geometry reader: unique name/story/section, vertical extent -> lu.
    // ------------------------------------------------------------------
    private static Dictionary<string, ColMeta> ReadColumnMetadata(ETABSv1.cSapModel sap)
    {
        var map = new Dictionary<string, ColMeta>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] name = null, prop = null, storyNames = null, pt1 = null, pt2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[] ang = null, off1X = null, off2X = null, off1Y = null, off2Y = null, off1Z = null, off2Z = null;
            int[] cardinal = null;

            // Coordinates are global and in mm because the caller has switched units to N/mm.
            if (sap.FrameObj.GetAllFrames(ref n, ref name, ref prop, ref storyNames, ref pt1, ref pt2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref ang,
                ref off1X, ref off2X, ref off1Y, ref off2Y, ref off1Z, ref off2Z,
                ref cardinal, "Global") != 0 || name == null) return map;

            for (int i = 0; i < n; i++)
            {
                // Frames with under 100 mm of vertical extent, such as level beams, are skipped;
                // any frame with enough height, including a sloped member, is kept.
                double clearHeight = Math.Abs(z2[i] - z1[i]);
                if (clearHeight < 100) continue;

                string labelStr = "";
                string storyId = "";

                try
                {
                    string retLabel = "";
                    // If the label lookup fails, the label stays blank and the frame is stored
                    // only under its unique name.
                    sap.FrameObj.GetLabelFromName(name[i], ref retLabel, ref storyId);
                    labelStr = retLabel;
                }
                catch { }

                var meta = new ColMeta
                {
                    UniqueName = name[i],
                    Label = labelStr,
                    Story = storyNames != null && i < storyNames.Length ? storyNames[i] : storyId,
                    SectionName = prop != null && i < prop.Length ? prop[i] : "",
                    ClearHeightMm = clearHeight
                };
                map[name[i]] = meta;
                // The story|label alias lets design and force rows without unique names find this
                // record.
                if (!string.IsNullOrEmpty(labelStr)) map[meta.Story + "|" + labelStr] = meta;
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Tries the unique name, then story|label, then the label alone; the last can only match a
    /// unique name equal to the label, since no other keys are stored.
    /// </summary>
    private static ColMeta LookupCol(Dictionary<string, ColMeta> map,
        string uname, string story, string label)
    {
        ColMeta m;
        if (!string.IsNullOrEmpty(uname) && map.TryGetValue(uname, out m)) return m;
        if (!string.IsNullOrEmpty(label) && map.TryGetValue(story + "|" + label, out m)) return m;
        if (!string.IsNullOrEmpty(label) && map.TryGetValue(label, out m)) return m;
        return null;
    }

    /// <summary>
    /// Conventional is tested first, so text containing both "conv" and "mod" is conventional;
    /// anything unrecognised, including empty text, is Ductile.
    /// </summary>
    private static FrameDuctility ParseDuctility(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("conv") || t.Contains("21.6")) return FrameDuctility.Conventional;
        if (t.Contains("mod") || t.Contains("21.4")) return FrameDuctility.Moderate;
        return FrameDuctility.Ductile;
    }

    /// <summary>
    /// Classifies a case name as seismic by upper-case substring or prefix patterns: "EQX", "EX",
    /// "RS1", "SPEC" and "1.0D+1.0EY" (through "+E") all match. Only the name is examined, so a
    /// case named outside these patterns counts as neither seismic nor gravity.
    /// </summary>
    private static bool LooksSeismic(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string n = caseName.ToUpperInvariant();
        return n.Contains("EQ") || n.StartsWith("EX") || n.StartsWith("EY") ||
               n.Contains("SPEC") || n.StartsWith("RS") || n.StartsWith("SP") ||
               n.Contains("SEIS") || n.Contains("+E") || n.Contains("-E");
    }

    // Helper: detect gravity load cases
    private static bool LooksGravity(string caseName)
    {
        // Upper-case substring test; a combination such as "1.25D+1.5L" matches through "1.25D".
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string n = caseName.ToUpperInvariant();
        return n.Contains("DEAD") || n.Contains("LIVE") || n.Contains("SNOW") ||
               n.Contains("1.4D") || n.Contains("1.25D") || n.Contains("1.0D");
    }

    /// <summary>
    /// The display selection controls which rows the database tables return. Any API error is
    /// ignored and the current selection stays.
    /// </summary>
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int nC = 0;
            string[] cN = null;
            if (sap.LoadCases.GetNameList(ref nC, ref cN) == 0 &&
                cN != null && cN.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cN);

            int nO = 0;
            string[] oN = null;
            if (sap.RespCombo.GetNameList(ref nO, ref oN) == 0 && oN != null && oN.Length > 0)
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref oN);
        }
        catch { }
    }

    // ---------- Table helpers ----------
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        // A missing table or an API error becomes null, which callers treat like an empty table.
        try { return ctx.Etabs.GetTable(name); }
        catch { return null; }
    }

    /// <summary>
    /// Tries the exact name first and accepts it only with rows. Otherwise it returns the first
    /// table whose name contains the fallback text and "CSA", which may itself be empty.
    /// </summary>
    private static Table FindDesignTable(ControlContext ctx,
        string exactName, string fallbackPrefix)
    {
        try
        {
            var t = ctx.Etabs.GetTable(exactName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }
        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                string found = names.FirstOrDefault(n =>
                    n.IndexOf(fallbackPrefix, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    n.IndexOf("CSA", StringComparison.OrdinalIgnoreCase) >= 0);
                if (found != null) return ctx.Etabs.GetTable(found);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The "lang" setting wins, then the "lang" input, with "en" whenever both are blank.
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        string l = (ctx.GetText("lang", "") ?? "").Trim();
        if (l.Length == 0) l = (ctx.InputText("lang", "en") ?? "en").Trim();
        return l.Length == 0 ? "en" : l;
    }

    /// <summary>
    /// Exact header matches are tried for all candidates before any substring match, and candidates
    /// are tried in the order given, so earlier names win. When no exact header exists, a short
    /// candidate such as "P" matches the first header containing it.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates) if (t.Has(c)) return c;
        foreach (var c in candidates)
        {
            var f = t.Columns.FirstOrDefault(x => x.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
            if (f != null) return f;
        }
        return null;
    }
}
