/*
 * Sizes and checks a foundation for each loaded base support in an ETABS model against NBC 2020
 * and CSA A23.3-19, then reports the results and writes a SAFE 20 handoff file. Run gathers the
 * inputs and switches the model to kN-m units while it reads the Base Reactions and Joint
 * Reactions tables. It restores the user's units afterward. Each joint's envelope goes through
 * DesignSupport, which grows the plan and thickness until the bearing and punching checks are met,
 * calls ComputePunchingCapacityMpa and SelectFootingRebar, and returns one row. Run then turns the
 * rows into messages, two tables, named result values and the JSON built by
 * BuildSafe20HandoffJson, with all user text localised through CaText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;
using Etabs.Plugins.Ca;

// ============================================================
//  CaFoundationDesign.cs  --  ETABS .NET Control (plugin)
//  -- Canada NBC 2020 / CSA A23.3-19 / A23.1-19 foundation design & SAFE 20 handoff --
//
//   * NBC 2020 Clause 4.2.4.1 ULS/SLS soil-bearing checks from ETABS joint reactions
//     (isolated footings, mat/raft, pile caps).
//   * NBC 2020 Clause 4.1.8.16 capacity-protected bearing (1.5*qr) and tie-beam force
//     T = 0.1 * IE * S(0.2) * P.
//   * Punching shear per CSA A23.3-19 Clause 13.3.4 (footing size-effect exemption
//     per Clause 13.3.4.4) with footing thickness iteration.
//   * Writes safe20-ca-handoff.json to the output folder.
//
//  ALL USER-FACING TEXT and the Status result are selected by the
//  external "lang" text input ("en" / "fr"), defaulting to English.
// ============================================================

public class CaFoundationDesign : IControl
{
    // NBC 2020 Comm. K Table K-1: geotechnical resistance factors phi_g
    private const double PhiGBearing = 0.50;
    /// <summary>
    /// The sliding and cohesion factors appear in the Status messages and the handoff JSON; their
    /// numeric values are also reused by ParseIE and by the S(0.2) fallback in Run.
    /// </summary>
    private const double PhiGSliding = 0.80;
    private const double PhiGCohesion = 0.60;

    // NBC 2020 Clause 4.1.8.16.(3): Capacity protected demand multipliers
    private const double CapBearingMult = 1.50;
    /// <summary>
    /// CapBearingMult (1.5) turns qr into qrCap; the same 1.5 also serves as the mat footprint
    /// margin, the mat moment length and a ParseIE value. CapOtherMult is read only by ParseIE.
    /// </summary>
    private const double CapOtherMult = 1.30;

    /// <summary>
    /// Effective depth in DesignSupport is total thickness minus this cover minus a further 20 mm;
    /// the cover is also exported to the JSON.
    /// </summary>
    private const double BottomCoverMm = 75.0;        // CSA A23.1 Table 17
    /// <summary>
    /// Multiplied by the thickness in metres to add slab self-weight to the SLS and
    /// capacity-protected pressures, e.g. a 900 mm slab adds 21.6 kPa.
    /// </summary>
    private const double ConcreteUnitWeightKnM3 = 24.0;

    /// <summary>
    /// Returns Ok only when every support passes all checks and Failed otherwise; anything thrown
    /// after the language is resolved also yields Failed with the exception text.
    /// </summary>
    public Etabs.Sdk.ControlResult Run(Etabs.Sdk.ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Resolved before the try block so that the catch block can still localise its error
        // message.
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);

        try
        {
            // ---- 1. INPUTS -------------------------------------------
            string typeText = ctx.GetText("FoundationType", "Isolated Spread Footings");
            // The label is mapped by substring; see ParseFoundationKind for which keyword takes
            // precedence.
            FoundationKind kind = ParseFoundationKind(typeText);

            // Soil inputs are floored rather than rejected: an entered qr,ULS of 10 kPa is used as
            // 30 kPa, an SLS limit below 20 kPa becomes 20, and ks below 2000 kN/m³ becomes 2000.
            double qrUls = Math.Max(30.0, ctx.GetNumber("QrUlsKpa", 250.0)); // NBC Comm. K default
            double qSlsLim = Math.Max(20.0, ctx.GetNumber("QSlsKpa", 150.0));
            double ksKnM3 = Math.Max(2000.0, ctx.GetNumber("SubgradeModulusKnM3", 25000.0));

            // The control's own text field is read first; only when it is blank does the shared
            // model-level input apply, followed by the literal defaults SC3 and XC.
            string seismicText = ctx.GetText("SeismicCategory", "");
            if (string.IsNullOrWhiteSpace(seismicText))
                seismicText = ctx.InputText("caSeismicCategory", "SC3");
            // ParseSeismicCategory treats any unmatched text as SC3.
            CaSeismicCategory sc = ParseSeismicCategory(seismicText);

            string siteClassText = ctx.GetText("SiteClass", "");
            if (string.IsNullOrWhiteSpace(siteClassText))
                siteClassText = ctx.InputText("caSiteClass", "XC");
            // Upper-casing makes the XE/XF comparison in the tie-beam rule case-insensitive.
            siteClassText = siteClassText.Trim().ToUpperInvariant();
            // Site Vs30 (m/s) drives the SC4 isolated-footing tie-beam trigger.
            double vs30 = ctx.GetNumber("Vs30Ms", 360.0);
            // A non-positive Vs30 falls back to 360 m/s, which is above the 180 m/s tie-beam
            // trigger.
            if (vs30 <= 0.0) vs30 = 360.0;

            // When the control has no ImportanceCategory text, the default label parses to 1.0.
            // The shared caIE value then replaces it if that input exists.
            double ie = ParseIE(ctx.GetText("ImportanceCategory", "Normal (IE = 1.0)"));
            if (ctx.HasInput("caIE") && string.IsNullOrWhiteSpace(ctx.GetText("ImportanceCategory", "")))
                ie = ctx.InputNumber("caIE", ie);

            // S(0.2) falls back first to the shared caSa02 input and then to 0.60 whenever the
            // previous value is zero or negative, so the tie force never uses a non-positive
            // S(0.2).
            double s02 = ctx.GetNumber("S02", PhiGCohesion);
            if (s02 <= 0.0) s02 = ctx.InputNumber("caSa02", PhiGCohesion);
            if (s02 <= 0.0) s02 = PhiGCohesion;

            // Rd and Ro use the same fallback chain but with no final literal default, so a
            // non-positive shared value is kept; their product is floored at 1.0 below.
            double rdX = ctx.GetNumber("Rd", 3.5);
            if (rdX <= 0.0) rdX = ctx.InputNumber("caRdX", 3.5);

            double roX = ctx.GetNumber("Ro", 1.6);
            if (roX <= 0.0) roX = ctx.InputNumber("caRoX", 1.6);

            // Capacity-design demand multiplier, capped at Rd*Ro
            double rdtimesRo = Math.Max(1.0, rdX * roX);
            // The overstrength input is clamped to the range 1.0 to Rd*Ro. With Rd = 3.5 and Ro =
            // 1.6 the cap is 5.6, so the default 1.4 passes unchanged, and the overturning factor
            // becomes max(0.75*1.4, 5.6/2) = 2.8. The clamped factor goes to DesignSupport as the
            // capacity-protected moment multiplier.
            double fSfrsOverstrength = Math.Min(
                Math.Max(1.0, ctx.GetNumber("SfrsOverstrengthFactor", 1.4)), rdtimesRo);
            // Overturning factor = max(0.75 * overstrength, Rd*Ro / 2)
            double overturningMinFactor = Math.Max(0.75 * fSfrsOverstrength, rdtimesRo / 2.0);

            // Capacity-protected bearing limit: the default 250 kPa gives 375 kPa.
            double qrCap = CapBearingMult * qrUls; // NBC 4.1.8.16.(3)

            // Concrete strength is floored at 20 MPa and steel yield at 300 MPa.
            double fcMpa = Math.Max(20.0, ctx.GetNumber("FcMpa", 30.0));
            double fyMpa = Math.Max(300.0, ctx.GetNumber("FyMpa", 400.0));
            // Only the presence of "C_A" in the exposure label matters: it raises top cover to 50
            // mm, and any other text gives 40 mm. Top cover is reported and exported; the depth
            // calculations use bottom cover.
            string exposureText = ctx.GetText("ExposureClass", "F_S (40 mm top cover)");
            double topCoverMm = exposureText.IndexOf("C_A", StringComparison.OrdinalIgnoreCase) >= 0
                ? 50.0 : 40.0;

            // This size is assigned to both the width and the depth of every joint's column in
            // ReadJointReactions; it is floored at 200 mm.
            double defaultColMm = Math.Max(200.0, ctx.GetNumber("DefaultColumnSizeMm", 500.0));
            // The trial thickness is used as-is for a mat/raft and floored at 300 mm. Isolated
            // footings and pile caps derive their own thickness.
            double trialMatHmm = Math.Max(300.0, ctx.GetNumber("MatThicknessMm", 900.0));

            // NBC 2020 Clause 4.1.8.16: Tie-beam/strut requirement (SC3/SC4, piles/pile caps)
            bool tieBeamRequired = false;
            // Ties default to not required, and mat/raft systems and SC1/SC2 stay that way. The
            // reason is kept in both languages and chosen when the message is built.
            string tieReqReasonEn = "Not required for current Seismic Category / Site Class.";
            string tieReqReasonFr = "Non requis pour la categorie sismique / classe de site actuelle.";
            // Pile caps need ties in SC3 or SC4 whatever the site class.
            if (kind == FoundationKind.PileCap && (sc == CaSeismicCategory.SC3 || sc == CaSeismicCategory.SC4))
            {
                tieBeamRequired = true;
                tieReqReasonEn = "Required: piles / pile caps in SC3 or SC4 (NBC 2020 Cl. 4.1.8.16.(6)).";
                tieReqReasonFr = "Requis : pieux / semelles sur pieux en SC3 ou SC4 (CNB 2020 art. 4.1.8.16.(6)).";
            }
            else if (kind == FoundationKind.IsolatedFooting
                     && sc == CaSeismicCategory.SC4)
            {
                // SC4 isolated footings on Site Class XE/XF or Vs30 <= 180 m/s also need ties.
                if (siteClassText == "XE" || siteClassText == "XF" || vs30 <= 180.0)
                {
                    // Any one of the three conditions is enough; e.g. Site Class XD with Vs30 =
                    // 150 m/s qualifies through the Vs30 test.
                    tieBeamRequired = true;
                    tieReqReasonEn = "Required: isolated footings in SC4 on Site Class XE/XF "
                        + "or Vs30 <= 180 m/s (NBC 2020 Cl. 4.1.8.16.(8)).";
                    tieReqReasonFr = "Requis : semelles isolees en SC4 sur classe XE/XF "
                        + "ou Vs30 <= 180 m/s (CNB 2020 art. 4.1.8.16.(8)).";
                }
            }

            // ---- 2. LOAD BASE REACTIONS AND JOINT REACTIONS FROM ETABS -------
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            // Every table value read below is in kN and metres because of this unit switch. The
            // finally block restores the caller's units even when the analysis or the table reads
            // throw.
            ETABSv1.eUnits savedUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            List<SupportReaction> supports;
            BaseReactionSummary baseSummary;
            try
            {
                // Analysis runs only when it is requested and the model is unlocked; a locked
                // model is read as it stands, without rerunning.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Etabs.RunAnalysis();
                }

                // Done before the table reads so that the reaction tables include rows for every
                // load case and combination.
                SelectAllForOutput(sap);

                baseSummary = ReadBaseReactions(ctx);
                // Joint reactions drive the per-support design; base reactions only supply the
                // totals used for mats and for the JSON summary.
                supports = ReadJointReactions(ctx, sap, defaultColMm);
            }
            finally { sap.SetPresentUnits(savedUnits); }

            // With no supports the run stops here, which also guarantees that rows is non-empty
            // for the Max calls further down.
            if (supports.Count == 0)
            {
                return ControlResult.Failed(CaText.T(lang,
                    "No base support reactions were found in ETABS ('Joint Reactions'). Analyze the model with support restraints before running foundation design.",
                    "Aucune reaction d'appui a la base n'a ete trouvee dans ETABS ('Joint Reactions'). Analysez le modele avec des appuis avant le calcul des fondations."));
            }

            // ---- 3. FOUNDATION DESIGN CALCULATIONS -------
            double minDepthMm = kind == FoundationKind.PileCap ? 300.0 : 150.0; // min depth above bottom rebar

            bool isMatRaft = (kind == FoundationKind.MatRaft);
            // Mat area and total loads are computed once and shared by every support, so each mat
            // row gets the same plan size and average pressure.
            double matAreaEstM2 = EstimateMatAreaM2(supports);
            // Base-reaction maxima are preferred. If that table was missing or gave zero, the sum
            // of each joint's own maximum is used, and those maxima can come from different
            // combinations.
            double maxUlsNow = baseSummary.MaxUlsFzKn > 0.0 ? baseSummary.MaxUlsFzKn : supports.Sum(s => s.MaxUlsFzKn);
            double maxSlsNow = baseSummary.MaxSlsFzKn > 0.0 ? baseSummary.MaxSlsFzKn : supports.Sum(s => s.MaxSlsFzKn);

            List<FootingDesignRow> rows = new List<FootingDesignRow>();
            // Supports are designed independently; their order only affects the row list, which is
            // sorted again for display.
            foreach (SupportReaction sp in supports)
            {
                // The clamped overstrength factor is passed as capDemandMult, and !isMatRaft is
                // passed as the size-effect exemption flag.
                FootingDesignRow row = DesignSupport(sp, kind, qrUls, qSlsLim, qrCap,
                    fSfrsOverstrength, fcMpa, fyMpa, minDepthMm, !isMatRaft,
                    trialMatHmm, matAreaEstM2, maxUlsNow, maxSlsNow,
                    ie, s02, tieBeamRequired, lang);
                rows.Add(row);
            }

            // Each maximum is taken across all rows separately, so the reported worst ratios can
            // come from different supports.
            double maxUlsRatio = rows.Max(r => r.UlsBearingRatio);
            double maxSlsRatio = rows.Max(r => r.SlsBearingRatio);
            double maxCapRatio = rows.Max(r => r.CapBearingRatio);
            double maxPunchRatio = rows.Max(r => r.PunchRatio);
            // The tie force is zero on every row when ties are not required, so this maximum is
            // zero too.
            double maxTieForce = rows.Max(r => r.TieForceKn);
            int failCount = rows.Count(r => !r.Pass);
            bool pass = failCount == 0;

            // The export is optional: a blank output folder skips it. An I/O failure is logged and
            // the path cleared, so the design result is still returned, only without the export
            // message.
            string exportPath = "";
            try
            {
                if (!string.IsNullOrWhiteSpace(ctx.OutputFolder))
                {
                    if (!Directory.Exists(ctx.OutputFolder)) Directory.CreateDirectory(ctx.OutputFolder);
                    // The fixed file name overwrites any earlier handoff in the same folder.
                    exportPath = Path.Combine(ctx.OutputFolder, "safe20-ca-handoff.json");
                    string jsonHandoff = BuildSafe20HandoffJson(
                        typeText, qrUls, qSlsLim, qrCap, ksKnM3,
                        sc, siteClassText, vs30, ie, s02, rdX, roX,
                        fSfrsOverstrength, overturningMinFactor,
                        tieBeamRequired, maxTieForce, fcMpa, fyMpa, topCoverMm,
                        baseSummary, rows);
                    File.WriteAllText(exportPath, jsonHandoff, Encoding.UTF8);
                }
            }
            catch (Exception exIo)
            {
                ctx.Log("SAFE 20 handoff JSON warning: " + exIo.Message);
                exportPath = "";
            }

            // The pass message reports the SLS ratio; the fail message reports the failing-support
            // count in its place. Invariant culture makes decimals print with a period in both
            // languages.
            string message = pass
                ? string.Format(inv, CaText.T(lang,
                    "Foundation design PASS (NBC 2020 Cl. 4.2.4.1 & 4.1.8.16 / CSA A23.3-19): {0} support(s) checked; max ULS bearing = {1:0.00}, max SLS = {2:0.00}, max Cap-Protected = {3:0.00}, max punching = {4:0.00}.",
                    "Conception des fondations CONFORME (CNB 2020 art. 4.2.4.1 et 4.1.8.16 / CSA A23.3-19) : {0} appui(s) verifie(s); max portance ELU = {1:0.00}, ELS = {2:0.00}, capacite protegee = {3:0.00}, poinconnement = {4:0.00}."),
                    rows.Count, maxUlsRatio, maxSlsRatio, maxCapRatio, maxPunchRatio)
                : string.Format(inv, CaText.T(lang,
                    "Foundation design FAIL (NBC 2020 / CSA A23.3-19): {0} of {1} support(s) exceed limits; max ULS bearing = {2:0.00}, max Cap-Protected = {3:0.00}, max punching = {4:0.00}.",
                    "Conception des fondations NON CONFORME (CNB 2020 / CSA A23.3-19) : {0} sur {1} appui(s) depassent les limites; max portance ELU = {2:0.00}, capacite protegee = {3:0.00}, poinconnement = {4:0.00}."),
                    failCount, rows.Count, maxUlsRatio, maxCapRatio, maxPunchRatio);

            // A Failed result still carries the messages and tables added below.
            ControlResult result = pass
                ? ControlResult.Ok(message)
                : ControlResult.Failed(message);

            // The "mult" shown in this message is the clamped overstrength factor computed above.
            result.AddMessage(string.Format(inv, CaText.T(lang,
                "Geotechnical (NBC 4.2.4.1 / Comm. K Table K-1): qr,ULS = {0:0} kPa (phi_g = {1:0.0} bearing, {2:0.0} friction sliding, {3:0.0} cohesion), q_SLS = {4:0} kPa, Capacity-Protected bearing = 1.5*qr = {5:0} kPa (1.3x other resistances, capped at Rd*Ro = 1.0 -> mult = {6:0.00}).",
                "Geotechnique (CNB 4.2.4.1 / Comm. K Tableau K-1) : qr,ELU = {0:0} kPa (phi_g = {1:0.0} portance, {2:0.0} glissement frottement, {3:0.0} cohesion), q_ELS = {4:0} kPa, portance protegee = 1.5*qr = {5:0} kPa (1.3x autres resistances, plafond Rd*Ro = 1.0 -> mult = {6:0.00})."),
                qrUls, PhiGBearing, PhiGSliding, PhiGCohesion, qSlsLim, qrCap, fSfrsOverstrength));
            // The punching wording follows the foundation kind, matching the exemption flag passed
            // to DesignSupport.
            result.AddMessage(string.Format(inv, CaText.T(lang,
                "Overturning (NBC 4.1.8.16.(4)): foundation overturning resistance >= 75% of SFRS capacity and >= Rd*Ro = 2.0 (min demand factor = {0:0.00}). Punching (A23.3 Cl. 13.3.4): {1}.",
                "Renversement (CNB 4.1.8.16.(4)) : resistance au renversement >= 75% de la capacite du SFRS et >= Rd*Ro = 2.0 (facteur min = {0:0.00}). Poinconnement (A23.3 art. 13.3.4) : {1}."),
                overturningMinFactor,
                isMatRaft
                    ? CaText.T(lang, "Mat/raft d > 300 mm size-effect factor 1300/(1000+d) applied per Cl. 13.3.4.4", "Facteur d'effet d'echelle radier 1300/(1000+d) applique selon art. 13.3.4.4")
                    : CaText.T(lang, "Cl. 13.3.4.4 footing exemption applied (no d > 300 mm size-effect reduction)", "Exemption semelle art. 13.3.4.4 appliquee (sans reduction d > 300 mm)")));
            // The reason is chosen with the fr flag rather than CaText.T because both strings were
            // prepared when the tie rule was evaluated.
            result.AddMessage(string.Format(inv, CaText.T(lang,
                "Tie-beams (NBC 4.1.8.16.(6)/(8)/(9)): {0} | Max tie force T = 0.1*IE*S(0.2)*P_col = {1:0.0} kN.",
                "Longrines de liaison (CNB 4.1.8.16.(6)/(8)/(9)) : {0} | Force max T = 0.1*IE*S(0.2)*P_col = {1:0.0} kN."),
                fr ? tieReqReasonFr : tieReqReasonEn, maxTieForce));
            // The minimum depth is 300 mm for pile caps and 150 mm otherwise.
            result.AddMessage(string.Format(inv, CaText.T(lang,
                "Detailing (CSA A23.3-19 Ch. 15 & A23.1 Table 17): min depth above bottom rebar >= {0:0} mm, bottom earth cover = 75 mm, top cover = {1:0} mm, phi_c = 0.65, phi_s = 0.85.", "Details (CSA A23.3-19 Ch. 15 et A23.1 Tableau 17) : hauteur min au-dessus des armatures inf. >= {0:0} mm, enrobage inf. sol = 75 mm, enrobage sup. = {1:0} mm, phi_c = 0.65, phi_s = 0.85."), minDepthMm, topCoverMm));
            // Added only when the JSON was actually written.
            if (!string.IsNullOrEmpty(exportPath))
            {
                result.AddMessage(string.Format(inv, CaText.T(lang,
                    "SAFE 20 Canadian handoff written to: {0}",
                    "Fichier de transfert SAFE 20 Canada genere : {0}"), exportPath));
            }

            // ---- Result tables ------------------------------
            ResultTable canTable = new ResultTable(
                CaText.T(lang, "Canadian Foundation Criteria (NBC 2020 & CSA A23.3-19)", "Criteres de fondation Canada (CNB 2020 et CSA A23.3-19)"),
                new string[] { CaText.T(lang, "Parameter", "Parametre"), CaText.T(lang, "Value", "Valeur"), CaText.T(lang, "Code Reference", "Reference") });
            // The criteria table shows the inputs after flooring and defaults, that is, the values
            // the checks actually used.
            canTable.AddRow(new object[] { CaText.T(lang, "Foundation system", "Systeme de fondation"), typeText, "CSA A23.3-19 Ch. 15" });
            canTable.AddRow(new object[] { CaText.T(lang, "ULS factored bearing qr", "Portance ponderee ELU qr"), qrUls.ToString("0.0", inv) + " kPa", "NBC 4.2.4.1.(3) / Comm. K (phi_g = 0.5)" });
            canTable.AddRow(new object[] { CaText.T(lang, "SLS settlement bearing q_sls", "Portance ELS q_sls"), qSlsLim.ToString("0.0", inv) + " kPa", "NBC 4.2.4.1.(5)" });
            canTable.AddRow(new object[] { CaText.T(lang, "Capacity-protected bearing (1.5*qr)", "Portance protegee (1.5*qr)"), qrCap.ToString("0.0", inv) + " kPa", "NBC 4.1.8.16.(3) / A23.3 Cl. 21.10.3.2.2" });
            canTable.AddRow(new object[] { CaText.T(lang, "Other capacity resistances", "Autres resistances protegees"), "1.3x (Rd*Ro <= 1.0)", "NBC 4.1.8.16.(3) / Comm. K (0.8 / 0.6)" });
            canTable.AddRow(new object[] { CaText.T(lang, "Overturning requirement", "Exigence renversement"), ">= 75% cap & >= Rd*Ro=2.0", "NBC 4.1.8.16.(4)" });
            canTable.AddRow(new object[] { CaText.T(lang, "Tie-beam requirement", "Longrines de liaison"), (tieBeamRequired ? CaText.T(lang, "REQUIRED", "REQUIS") : CaText.T(lang, "Optional", "Optionnel")) + string.Format(inv, " (T_max = {0:0.0} kN)", maxTieForce), "NBC 4.1.8.16.(6)/(8)/(9)" });
            canTable.AddRow(new object[] { CaText.T(lang, "Min depth above bot. rebar / Cover", "Hauteur min / Enrobage"), string.Format(inv, ">= {0:0} mm / Bot 75 mm, Top {1:0} mm", minDepthMm, topCoverMm), "A23.3 Cl. 15.7 / A23.1 Table 17" });
            result.AddTable(canTable);

            // The schedule has one row per retained support.
            ResultTable matTable = new ResultTable(
                CaText.T(lang, "Preliminary Foundation Sizing & Verification Schedule", "Tableau de dimensionnement et verification des fondations"),
                new string[] { CaText.T(lang, "Joint", "Noeud"), "P_ULS (kN)", "P_SLS (kN)", "B x L x h (m / mm)", "q_ULS / qr", "q_SLS / q_lim", "q_Cap / 1.5qr", "vf / vc (13.3.4)", CaText.T(lang, "Bot. Rebar", "Armature inf."), CaText.T(lang, "Status", "Statut") });
            // Failing supports come first, because sorting descending on !Pass puts true first.
            // Rows are then ordered worst-first by the larger of the ULS bearing and punching
            // ratios.
            foreach (FootingDesignRow r in rows.OrderByDescending(x => !x.Pass).ThenByDescending(x => Math.Max(x.UlsBearingRatio, x.PunchRatio)))
            {
                // Mat rows show only thickness because every support shares the same estimated
                // plan.
                string footSlabDim = isMatRaft
                    ? string.Format(inv, "Mat h={0:0} mm", r.Hmm)
                    : string.Format(inv, "{0:0.00}x{1:0.00}m / {2:0}mm", r.Bm, r.Lm, r.Hmm);
                matTable.AddRow(new object[]
                {
                    r.JointId,
                    r.PUlsKn.ToString("0.0", inv),
                    r.PSlsKn.ToString("0.0", inv),
                    footSlabDim,
                    r.UlsBearingRatio.ToString("0.00", inv),
                    r.SlsBearingRatio.ToString("0.00", inv),
                    r.CapBearingRatio.ToString("0.00", inv),
                    r.PunchRatio.ToString("0.00", inv),
                    r.RebarCallout,
                    r.Pass ? CaText.Pass(lang) : CaText.Fail(lang)
                });
            }
            result.AddTable(matTable);

            // Named outputs for downstream controls; ratios are rounded to three decimals and the
            // tie force to one.
            result.Set("caFndPass", pass);
            result.Set("caFndMaxUlsRatio", Math.Round(maxUlsRatio, 3));
            result.Set("caFndMaxPunchRatio", Math.Round(maxPunchRatio, 3));
            result.Set("caFndTieForceKn", Math.Round(maxTieForce, 1));
            result.Set("caFoundationFailCount", failCount);
            result.Set("caFoundationUlsBearingKpa", qrUls);
            // Status holds the lowercase pass/fail token; lang records the resolved language code.
            result.Set("Status", pass ? "pass" : "fail");
            result.Set("lang", fr ? "fr" : "en");

            return result;
        }
        catch (Exception ex)
        {
            // Catches anything thrown during input, analysis, table reading or design. Units have
            // already been restored by the inner finally block at that point.
            return ControlResult.Failed(CaText.T(lang,
                "Foundation design error: " + ex.Message,
                "Erreur de calcul des fondations : " + ex.Message));
        }
    }

    // ============================================================
    //  Per-support foundation sizing & verification (NBC 2020 / A23.3-19)
    // ============================================================
    private static FootingDesignRow DesignSupport(SupportReaction sp, FoundationKind kind,
        double qrUls, double qSlsLim, double qrCap,
        double capDemandMult, double fcMpa, double fyMpa, double minDepthAboveRebar,
        bool isFootExemptSizeEffect, double trialMatHmm, double matAreaM2,
        double matTotalUlsFz, double matTotalSlsFz,
        double ie, double s02, bool tieBeamRequired, string lang)
    {
        // Designs one support: loads and moments, plan size, thickness from the punching
        // iteration, final pressures, punching ratio, bottom bars and tie force. It then compares
        // every ratio with 1.0 to set Pass.
        CultureInfo inv = CultureInfo.InvariantCulture;

        // The axial load is floored at 1 kN so that the pressure divisions stay finite for lightly
        // loaded joints.
        double pUls = Math.Max(1.0, sp.MaxUlsFzKn);
        // Without SLS combinations the service load is the ULS load divided by 1.35, e.g. 1350 kN
        // gives 1000 kN; the same divisor applies to the moment below.
        double pSls = sp.HasExplicitSls && sp.MaxSlsFzKn > 0.0 ? sp.MaxSlsFzKn : pUls / 1.35;

        // Biaxial moments are combined as a vector resultant, e.g. 30 and 40 kN·m give 50 kN·m,
        // which is then applied about one axis of the square footing.
        double mUlsTotal = Math.Sqrt(sp.UlsMxAtMaxFzKnM * sp.UlsMxAtMaxFzKnM + sp.UlsMyAtMaxFzKnM * sp.UlsMyAtMaxFzKnM);
        // SLS moments come from the row that produced the largest SLS compression, not from the
        // ULS row.
        double mSlsTotal = sp.HasExplicitSls
            ? Math.Sqrt(sp.SlsMxAtMaxFzKnM * sp.SlsMxAtMaxFzKnM + sp.SlsMyAtMaxFzKnM * sp.SlsMyAtMaxFzKnM)
            : mUlsTotal / 1.35;

        // Seismic Mx and My are independent maxima, possibly from different combinations. The
        // seismic axial never drops below the ULS axial.
        double mSeisTotal = Math.Sqrt(sp.MaxSeisMxKnM * sp.MaxSeisMxKnM + sp.MaxSeisMyKnM * sp.MaxSeisMyKnM);
        double pSeis = sp.MaxSeisFzKn > 0.0 ? Math.Max(sp.MaxSeisFzKn, pUls) : pUls;

        // NBC 4.1.8.16.(3): capacity-protected moment demand; without seismic moments
        // the ULS moment is scaled instead.
        double mCapD = mSeisTotal > 0 ? mSeisTotal * capDemandMult : mUlsTotal * capDemandMult;

        // Column sides are floored at 200 mm. betaC is the long-to-short ratio, e.g. 600 x 400
        // gives 1.5, and it lowers the v1 term of the punching capacity.
        double c1 = Math.Max(200.0, sp.ColWidthMm);
        double c2 = Math.Max(200.0, sp.ColDepthMm);
        double betaC = Math.Max(c1, c2) / Math.Max(1.0, Math.Min(c1, c2));

        // Footing footprint / thickness and soil pressures
        double bmInit, lmInit, hmInit, qUlsKpa, qSlsKpa, qCapKpa;
        // Mat/raft: the plan is a square of the estimated mat area and the thickness stays at the
        // trial value. Pressures come from the total base load spread uniformly, so the joint
        // moments play no part.
        if (kind == FoundationKind.MatRaft)
        {
            double side = Math.Sqrt(Math.Max(1.0, matAreaM2));
            bmInit = side;
            lmInit = side;
            hmInit = trialMatHmm;
            // ULS adds 30 kPa per metre of thickness and SLS adds concrete self-weight, e.g. 900
            // mm adds 27 and 21.6 kPa. The capacity pressure is 1.15 times the average ULS
            // pressure plus self-weight.
            double overburdenUls = 30.0 * (hmInit / 1000.0);
            double selfWeightSls = ConcreteUnitWeightKnM3 * (hmInit / 1000.0);
            // The area is floored at 1 m² to keep the divisions finite.
            qUlsKpa = matTotalUlsFz / Math.Max(1.0, matAreaM2) + overburdenUls;
            qSlsKpa = matTotalSlsFz / Math.Max(1.0, matAreaM2) + selfWeightSls;
            qCapKpa = matTotalUlsFz / Math.Max(1.0, matAreaM2) * 1.15 + selfWeightSls;
        }
        else
        {
            // Initial sizing subtracts fixed 18 and 14.4 kPa from the allowable pressures, with
            // each denominator floored at 10 kPa. The final check further down uses
            // thickness-based terms instead.
            double rebarWeight = 18.0;
            double selfWeight = 14.4;
            double qDesign = pUls / Math.Max(10.0, qrUls - rebarWeight);
            double qSlsDesign = pSls / Math.Max(10.0, qSlsLim - selfWeight);
            double qCapDesign = pSeis / Math.Max(10.0, qrCap - selfWeight);
            // The required side is the square root of the largest required area, rounded up to 0.1
            // m: P = 1000 kN and qr = 250 give 1000/232 = 4.31 m² and a side of 2.076, rounded to
            // 2.1 m. A 1.2 m minimum applies.
            double sideReq = Math.Ceiling(Math.Sqrt(Math.Max(qDesign, Math.Max(qSlsDesign, qCapDesign))) * 10.0) / 10.0;
            if (sideReq < 1.20) sideReq = 1.20;

            double epsBv, epsBl, epsCap;
            // The moment term 6M/B³ is added to P/B², and the side grows in 0.1 m steps up to 15
            // times. If it still fails after the last step, the enlarged size is kept and the
            // final ratios decide Pass.
            for (int it = 0; it < 15; it++)
            {
                double area = sideReq * sideReq;
                epsBv = pUls / area + 6.0 * mUlsTotal / (sideReq * sideReq * sideReq) + rebarWeight;
                epsBl = pSls / area + 6.0 * mSlsTotal / (sideReq * sideReq * sideReq) + selfWeight;
                epsCap = pSeis / area + 6.0 * mCapD / (sideReq * sideReq * sideReq) + selfWeight;
                if (epsBv <= qrUls && epsBl <= qSlsLim && epsCap <= qrCap) break;
                sideReq += 0.10;
            }
            bmInit = sideReq;
            lmInit = sideReq;
            // Starting thickness is (100 + minimum depth) rounded up to 50 mm, with a 350 mm
            // minimum. E.g. 150 mm gives 250, raised to 350 mm, and the pile-cap 300 mm gives 400
            // mm.
            hmInit = Math.Ceiling((100.0 + minDepthAboveRebar) / 50.0) * 50.0;
            if (hmInit < 350.0) hmInit = 350.0;

            // Punching-thickness iteration: increase in 50 mm steps until v_f <= v_c
            // and the effective depth reaches the minimum depth.
            for (int i = 0; i < 30; i++)
            {
                // With h = 350 and 500 mm columns, d = 255, b0 = 2(755 + 755) = 3020 mm and the
                // critical area is 0.570 m². Load inside that area is deducted at the average soil
                // pressure, and kN·1000/(mm·mm) gives MPa. Thickness grows 50 mm per pass for up
                // to 30 passes.
                double solidD = hmInit - BottomCoverMm - 20.0;
                double vCap = ComputePunchingCapacityMpa(c1, c2, solidD, fcMpa, betaC, 4.0, isFootExemptSizeEffect);
                double bo = 2.0 * (c1 + solidD + (c2 + solidD));
                double aCrit = (c1 + solidD) * (c2 + solidD) / 1.0e6;
                double vfFoot = pUls / (bmInit * lmInit);
                double minusV = Math.Max(0.0, pUls - vfFoot * Math.Min(aCrit, bmInit * lmInit));
                // A non-positive depth or perimeter gives 99 MPa, so the loop keeps thickening.
                double vfPunch = bo > 0.0 && solidD > 0.0 ? (minusV * 1000.0) / (bo * solidD) : 99.0;
                if (vfPunch <= vCap && solidD >= minDepthAboveRebar) break;
                hmInit += 50.0;
            }

            // Final pressures use the chosen plan and thickness: ULS adds 30 kPa per metre, and
            // SLS and capacity add 24 kN/m³ self-weight. With B = L, the term 6M/(B·L²) equals
            // 6M/B³.
            double footArea = bmInit * lmInit;
            double overburdenUls = 30.0 * (hmInit / 1000.0);
            double selfWeightSls = ConcreteUnitWeightKnM3 * (hmInit / 1000.0);
            qUlsKpa = pUls / footArea + 6.0 * mUlsTotal / (bmInit * lmInit * lmInit) + overburdenUls;
            qSlsKpa = pSls / footArea + 6.0 * mSlsTotal / (bmInit * lmInit * lmInit) + selfWeightSls;
            qCapKpa = pSeis / footArea + 6.0 * mCapD / (bmInit * lmInit * lmInit) + selfWeightSls;
        }

        // Effective depth and punching are recomputed outside the branches, so mat rows also get a
        // punching check at the mat thickness.
        double dmm = hmInit - BottomCoverMm - 20.0; // effective depth
        double punchCap = ComputePunchingCapacityMpa(c1, c2, dmm, fcMpa, betaC, 4.0, isFootExemptSizeEffect);
        double bo2 = 2.0 * (c1 + dmm + (c2 + dmm));
        double aCrit2 = (c1 + dmm) * (c2 + dmm) / 1.0e6;

        // Mats deduct the load inside the critical area at the average mat pressure. Footings use
        // P/(B·L) with the area floored at 0.1 m².
        double qUl = kind == FoundationKind.MatRaft
            ? matTotalUlsFz / Math.Max(1.0, matAreaM2)
            : pUls / Math.Max(0.1, bmInit * lmInit);
        double minusVSup = Math.Max(0.0, pUls - qUl * Math.Min(aCrit2, bmInit * lmInit)) * 1000.0;
        double vDemand = bo2 > 0.0 && dmm > 0.0 ? minusVSup / (bo2 * dmm) : 99.0;
        // The ratio becomes 99 when the capacity is zero (d ≤ 0), which fails the support.
        double punchRatio = punchCap > 0.0 ? vDemand / punchCap : 99.0;

        // The cantilever length for footings is 0.5(L − c2); e.g. L = 2.1 m and c2 = 0.5 m give
        // 0.8 m. With q = 226.8 kPa, 0.5·q·l² gives 72.6 kN·m/m. Mats use a fixed length of 1.5 m.
        double mfDesign = kind == FoundationKind.MatRaft
            ? CapBearingMult
            : Math.Max(0.1, 0.5 * (lmInit - c2 / 1000.0));

        // The moment passed in is per metre width, 0.5·qUl·l², paired with the final h and d.
        string rebarCallout = SelectFootingRebar(0.5 * qUl * mfDesign * mfDesign, hmInit, dmm, fcMpa, fyMpa, lang);

        // NBC 2020: Tie-beam force T = 0.1*IE*S(0.2)*P per Cl. 4.1.8.16.(6)/(8).
        double tieForce = 0.1 * ie * s02 * pUls;

        // Ratios are compared with 1.000001, so a value that reaches the limit only through
        // rounding still passes; depth uses a 1e-6 mm tolerance. Pass needs all four ratios and
        // the depth test to hold.
        double bearRatio = qUlsKpa / qrUls;
        double slsBearvf = qSlsKpa / qSlsLim;
        double capRatio2 = qCapKpa / qrCap;
        bool depthOk = dmm >= minDepthAboveRebar - 1.0e-6;
        bool pass = bearRatio <= 1.000001
                 && slsBearvf <= 1.000001
                 && capRatio2 <= 1.000001
                 && punchRatio <= 1.000001
                 && depthOk;

        // TieForceKn is zero when ties are not required; otherwise, e.g., IE = 1.0, S(0.2) = 0.6
        // and P = 1000 kN give 0.1·1.0·0.6·1000 = 60 kN.
        return new FootingDesignRow
        {
            JointId = sp.JointId,
            ColC1Mm = c1,
            ColC2Mm = c2,
            PUlsKn = pUls,
            PSlsKn = pSls,
            MUlsKnM = mUlsTotal,
            MCapKnM = mCapD,
            Bm = bmInit,
            Lm = lmInit,
            Hmm = hmInit,
            Dmm = dmm,
            MinDepthAboveRebarMm = minDepthAboveRebar,
            QUlsKpa = qUlsKpa,
            UlsBearingRatio = bearRatio,
            QSlsKpa = qSlsKpa,
            SlsBearingRatio = slsBearvf,
            QCapKpa = qCapKpa,
            CapBearingRatio = capRatio2,
            PunchDemandMpa = vDemand,
            PunchCapacityMpa = punchCap,
            PunchRatio = punchRatio,
            RebarCallout = rebarCallout,
            TieForceKn = tieBeamRequired ? tieForce : 0.0,
            Pass = pass
        };
    }

    // ---------- CSA A23.3-19 Clause 13.3.4: two-way (punching) shear capacity ----------
    // Returns the punching shear capacity v_c (MPa) at the critical perimeter b0 of an
    // interior column. The size-effect factor 1300/(1000+d) for d > 300 mm is applied
    // unless the footing exemption of Clause 13.3.4.4 applies.
    private static double ComputePunchingCapacityMpa(double c1Mm, double c2Mm, double dMm, double fcMpa,
        double betaC, double alphaS, bool isFootingExempt)
    {
        // A non-positive depth or strength returns 0, which the caller turns into a punching ratio
        // of 99.
        if (dMm <= 0.0 || fcMpa <= 0.0) return 0.0;
        // sqrt(f'c) is capped at 8 MPa. The capacity is phi_c = 0.65 times lambda = 1.0 times
        // sqrt(f'c) times the smallest of the three stress factors.
        double sqrtFc = Math.Min(Math.Sqrt(fcMpa), 8.0);
        double bo = 2.0 * (c1Mm + dMm + (c2Mm + dMm));
        // Worked: f'c = 30, betaC = 1, d = 255 and b0 = 3020 give v1 = 0.57, v2 = 4·255/3020 +
        // 0.19 = 0.528 and v3 = 0.38, so v_c = 0.38·0.65·5.477 = 1.35 MPa. Both callers pass
        // alphaS = 4.
        double v1 = (1.0 + 2.0 / Math.Max(1.0, betaC)) * 0.19;
        double v2 = (alphaS * dMm / Math.Max(1.0, bo)) + 0.19;
        double v3 = 0.38;
        double capacity = Math.Min(v1, Math.Min(v2, v3)) * 1.0 * 0.65 * sqrtFc;
        // The reduction applies only when the exemption is off (mats) and d > 300 mm; d = 500 mm
        // multiplies by 1300/1500 = 0.867.
        if (!isFootingExempt && dMm > 300.0)
        {
            capacity *= 1300.0 / (1000.0 + dMm);
        }
        return capacity;
    }

    // ---------- Footing bottom reinforcement ----------
    private static string SelectFootingRebar(double mfKnMPerM, double hMm, double dMm, double fcMpa, double fyMpa, string lang)
    {
        // Returns a bar and spacing callout per metre width. It computes the required steel from
        // the factored moment, with 0.002·b·h as a floor, then scans bar sizes smallest first and
        // spacings widest first, returning the first combination that meets the area and the
        // clear-spacing rule.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // For f'c = 30, alpha1 is 0.805; the 0.67 floor governs only from 120 MPa up.
        double alpha1 = Math.Max(0.67, 0.85 - 0.0015 * fcMpa); // A23.3 Cl. 10.1.7
        double b = 1000.0;
        // Minimum steel is taken on the gross thickness, e.g. h = 350 mm gives 700 mm²/m.
        double asMin = 0.002 * b * hMm; // minimum reinforcement 0.002*b*h
        double asReq = asMin;
        if (mfKnMPerM > 0.0 && dMm > 0.0)
        {
            // The moment in kN·m per metre becomes N·mm for a 1000 mm strip.
            double mu = mfKnMPerM * 1e6; // N.mm per m width
            // k compares the moment with the concrete block capacity, and the block depth is a =
            // d(1 − sqrt(1 − k)). Worked: Mf = 72.6 kN·m/m, d = 255 and f'c = 30 give k ≈ 0.142, a
            // ≈ 18.8 mm, z ≈ 245.6 mm and As ≈ 869 mm²/m, which exceeds the 700 mm²/m minimum.
            double k = 2.0 * mu / (alpha1 * 0.65 * fcMpa * b * dMm * dMm);
            if (k < 0.95)
            {
                double a = dMm * (1.0 - Math.Sqrt(Math.Max(0.0, 1.0 - k)));
                // The lever arm is floored at 0.5d.
                double zCalc = Math.Max(0.5 * dMm, dMm - 0.5 * a);
                double asCalc = mu / (0.85 * fyMpa * zCalc);
                if (asCalc > asReq) asReq = asCalc;
            }
            else
            {
                // At k ≥ 0.95 the stress-block solution is skipped and a lever arm of 0.85d is
                // used instead.
                asReq = Math.Max(asMin, mu / (0.85 * fyMpa * 0.85 * dMm));
            }
        }

        // Each bar is tried at spacings from 250 down to 100 mm before the next larger bar. A
        // smaller bar at close spacing therefore wins over a larger bar at wide spacing.
        var bars = new CaRebarSpec[] { CaRebar.Bar15M, CaRebar.Bar20M, CaRebar.Bar25M, CaRebar.Bar30M };
        int[] spacings = new int[] { 250, 200, 175, 150, 125, 100 };
        foreach (var bar in bars)
        {
            foreach (int sp in spacings)
            {
                // A spacing is skipped when its clear gap, centre spacing minus bar diameter, is
                // below CaConcrete.MinClearBarSpacingMm for that diameter.
                if (sp - bar.NominalDiameterMm < CaConcrete.MinClearBarSpacingMm(bar.NominalDiameterMm, 20.0)) continue; // min clear bar spacing
                // The area provided per metre is bar area × 1000/s.
                if (bar.AreaMm2 * (b / sp) >= asReq)
                {
                    return string.Format(inv, "{0} @ {1} {2} {3}", bar.Designation, sp, CaText.Cc(lang), CaText.EachWay(lang));
                }
            }
        }
        // When no combination reaches the required area, the heaviest listed option is returned
        // without a further area check.
        return string.Format(inv, "30M @ 100 {0} {1}", CaText.Cc(lang), CaText.EachWay(lang));
    }

    // ---------- Mat/raft preliminary area over the support footprint ----------
    private static double EstimateMatAreaM2(List<SupportReaction> supports)
    {
        // Empty input gives 100 m². Otherwise each side of the bounding box of support coordinates
        // is lengthened by 1.5 m and floored at 4 m; supports spanning 20 m by 12 m give 21.5 ×
        // 13.5 = 290.25 m². Joints whose coordinates could not be read sit at (0,0) and widen the
        // box.
        if (supports == null || supports.Count == 0) return 100.0;
        double minX = supports.Min(s => s.Xm);
        double maxX = supports.Max(s => s.Xm);
        double minY = supports.Min(s => s.Ym);
        double maxY = supports.Max(s => s.Ym);
        double lx = Math.Max(4.0, (maxX - minX) + CapBearingMult);
        double ly = Math.Max(4.0, (maxY - minY) + CapBearingMult);
        return lx * ly;
    }

    // ============================================================
    //  ETABS reaction readers (kN-m)
    // ============================================================
    private static BaseReactionSummary ReadBaseReactions(ControlContext ctx)
    {
        // Scans every Base Reactions row using absolute values and keeps separate SLS and non-SLS
        // maximum FZ. A missing or empty table leaves every maximum at zero, which makes Run fall
        // back to summed joint reactions.
        BaseReactionSummary s = new BaseReactionSummary();
        Table tbl = SafeGetTable(ctx, "Base Reactions");
        if (tbl == null || tbl.RowCount == 0) return s;

        for (int i = 0; i < tbl.RowCount; i++)
        {
            // Each value is looked up under several column aliases, and the first alias present is
            // used.
            string ol = GetFirstText(tbl, i, "OutputCase", "LoadCase", "Case", "Combo");
            double fx = Math.Abs(GetFirstNum(tbl, i, "FX", "Fx"));
            double fy = Math.Abs(GetFirstNum(tbl, i, "FY", "Fy"));
            double fz = Math.Abs(GetFirstNum(tbl, i, "FZ", "Fz"));
            double mx = Math.Abs(GetFirstNum(tbl, i, "MX", "Mx"));
            double my = Math.Abs(GetFirstNum(tbl, i, "MY", "My"));

            bool isSls = IsSlsComboName(ol);
            bool isSeismic = IsSeismicComboName(ol);

            // Any row not named as SLS counts as ULS, so plain load cases also feed the ULS
            // maximum.
            if (isSls)
            {
                if (fz > s.MaxSlsFzKn) s.MaxSlsFzKn = fz;
            }
            else
            {
                if (fz > s.MaxUlsFzKn)
                {
                    s.MaxUlsFzKn = fz;
                    s.GoverningUlsCombo = ol;
                }
            }
            // A row enters this block when its name looks seismic or its FX sets a new maximum.
            // Inside, the four maxima update independently, and GoverningSeisCombo records the
            // last row that raised either shear.
            if (isSeismic || fx > s.MaxBaseShearXKn)
            {
                if (fx > s.MaxBaseShearXKn)
                {
                    s.MaxBaseShearXKn = fx;
                    s.GoverningSeisCombo = ol;
                }
                if (fy > s.MaxBaseShearYKn)
                {
                    s.MaxBaseShearYKn = fy;
                    s.GoverningSeisCombo = ol;
                }
                if (mx > s.MaxBaseMxKnM) s.MaxBaseMxKnM = mx;
                if (my > s.MaxBaseMyKnM) s.MaxBaseMyKnM = my;
            }
        }
        return s;
    }

    private static List<SupportReaction> ReadJointReactions(ControlContext ctx, cSapModel sap, double defaultColMm)
    {
        // Builds one SupportReaction per joint name, case-insensitive, from every Joint Reactions
        // row. For each category it keeps the largest compression together with the moments from
        // that same row, so Mx and My stay paired with their axial load.
        List<SupportReaction> list = new List<SupportReaction>();
        Table tbl = SafeGetTable(ctx, "Joint Reactions");
        if (tbl == null || tbl.RowCount == 0) return list;

        Dictionary<string, SupportReaction> byJoint = new Dictionary<string, SupportReaction>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tbl.RowCount; i++)
        {
            string joint = GetFirstText(tbl, i, "UniqueName", "Joint", "Label");
            // Rows without a joint name are skipped.
            if (string.IsNullOrWhiteSpace(joint)) continue;

            string ol = GetFirstText(tbl, i, "OutputCase", "LoadCase", "Case", "Combo");
            double fx = Math.Abs(GetFirstNum(tbl, i, "FX", "Fx"));
            double fy = Math.Abs(GetFirstNum(tbl, i, "FY", "Fy"));
            // Negative FZ (tension) is clipped to zero below, so uplift never becomes the
            // governing axial; shears and moments use absolute values.
            double fz = GetFirstNum(tbl, i, "FZ", "Fz"); // compression positive
            double mx = Math.Abs(GetFirstNum(tbl, i, "MX", "Mx"));
            double my = Math.Abs(GetFirstNum(tbl, i, "MY", "My"));

            // compression magnitude
            double fzComp = Math.Max(0.0, fz);

            // Coordinates are read once, when a joint is first seen; a failed lookup leaves (0,0).
            if (!byJoint.TryGetValue(joint, out SupportReaction sr))
            {
                sr = new SupportReaction
                {
                    JointId = joint,
                    ColWidthMm = defaultColMm,
                    ColDepthMm = defaultColMm
                };
                TryReadPointCoords(sap, joint, out sr.Xm, out sr.Ym);
                byJoint[joint] = sr;
            }

            bool isSls = IsSlsComboName(ol);
            bool isSeismic = IsSeismicComboName(ol);

            if (isSls)
            {
                sr.HasExplicitSls = true;
                // The >= comparison lets a later row with equal compression replace the stored
                // moments, so when all compressions are zero the last row wins.
                if (fzComp >= sr.MaxSlsFzKn)
                {
                    sr.MaxSlsFzKn = fzComp;
                    sr.SlsMxAtMaxFzKnM = mx;
                    sr.SlsMyAtMaxFzKnM = my;
                    sr.SlsCombo = ol;
                }
            }
            else
            {
                // Shears are kept as their own maxima, independent of the row that governs the
                // axial load.
                if (fzComp >= sr.MaxUlsFzKn)
                {
                    sr.MaxUlsFzKn = fzComp;
                    sr.UlsMxAtMaxFzKnM = mx;
                    sr.UlsMyAtMaxFzKnM = my;
                    sr.UlsCombo = ol;
                }
                if (fx > sr.MaxUlsVxKn) sr.MaxUlsVxKn = fx;
                if (fy > sr.MaxUlsVyKn) sr.MaxUlsVyKn = fy;

                // Seismic axial and moments are separate maxima; SeisCombo names the last
                // combination that raised either moment.
                if (isSeismic)
                {
                    if (fzComp > sr.MaxSeisFzKn) sr.MaxSeisFzKn = fzComp;
                    if (mx > sr.MaxSeisMxKnM)
                    {
                        sr.MaxSeisMxKnM = mx;
                        sr.SeisCombo = ol;
                    }
                    if (my > sr.MaxSeisMyKnM)
                    {
                        sr.MaxSeisMyKnM = my;
                        sr.SeisCombo = ol;
                    }
                }
            }
        }

        // Joints with no more than 1 kN of compression in every combination are dropped, which
        // also removes joints that are only in tension.
        foreach (SupportReaction s in byJoint.Values)
        {
            if (s.MaxUlsFzKn > 1.0 || s.MaxSlsFzKn > 1.0) list.Add(s);
        }
        return list;
    }

    private static void TryReadPointCoords(cSapModel sap, string pointName, out double x, out double y)
    {
        // Outputs default to 0 and are overwritten only when GetCoordCartesian returns 0 in the
        // Global system; exceptions are swallowed.
        x = 0.0; y = 0.0;
        try
        {
            double px = 0.0, py = 0.0, pz = 0.0;
            if (sap.PointObj.GetCoordCartesian(pointName, ref px, ref py, ref pz, "Global") == 0)
            {
                x = px; y = py;
            }
        }
        catch { }
    }

    // ============================================================
    //  SAFE 20 handoff JSON
    // ============================================================
    private static string BuildSafe20HandoffJson(string foundationType, double qrUls, double qSlsLim, double qrCap, double ksKnM3,
        CaSeismicCategory sc, string siteClass, double vs30, double ie, double s02, double rd, double ro,
        double capDemandMult, double overturningMinFactor, bool tieBeamRequired, double maxTieForceKn,
        double fcMpa, double fyMpa, double topCoverMm, BaseReactionSummary baseSummary, List<FootingDesignRow> rows)
    {
        // Builds the JSON by hand with invariant formatting so that numbers always use a period.
        // Braces inside format strings are doubled, string values pass through EscapeJson, and
        // each array puts a comma after every element except the last.
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"brarovel.ca.safe20.handoff.v1\",");
        sb.AppendLine("  \"country\": \"ca\",");
        sb.AppendLine("  \"designCode\": \"CSA A23.3-19\",");
        sb.AppendLine("  \"buildingCode\": \"NBC 2020\",");
        sb.AppendLine("  \"units\": \"kN-m-mm-MPa\",");
        sb.AppendFormat(inv, "  \"foundationType\": \"{0}\",\n", EscapeJson(foundationType));

        sb.AppendLine("  \"safe20Preferences\": {");
        sb.AppendLine("    \"concreteDesignCode\": \"CSA A23.3-19\",");
        sb.AppendFormat(inv, "    \"phiC\": {0:0.00},\n", 0.65);
        sb.AppendFormat(inv, "    \"phiS\": {0:0.00},\n", 0.85);
        sb.AppendFormat(inv, "    \"fcMpa\": {0:0.0},\n", fcMpa);
        sb.AppendFormat(inv, "    \"fyMpa\": {0:0.0},\n", fyMpa);
        // The elastic modulus uses CaConcrete.EcNormal up to 40 MPa and the density-based Ec with
        // 2400 kg/m³ above that.
        sb.AppendFormat(inv, "    \"ecMpa\": {0:0.0},\n",
            fcMpa <= 40.0 ? CaConcrete.EcNormal(fcMpa) : CaConcrete.Ec(fcMpa, 2400.0));
        sb.AppendFormat(inv, "    \"bottomCoverMm\": {0:0.0},\n", BottomCoverMm);
        sb.AppendFormat(inv, "    \"topCoverMm\": {0:0.0},\n", topCoverMm);
        sb.AppendLine("    \"preferredRebarSizes\": [\"15M\", \"20M\", \"25M\", \"30M\"],");
        sb.AppendLine("    \"footingPunchingSizeEffectExemptCl13_3_4_4\": true");
        sb.AppendLine("  },");

        sb.AppendLine("  \"geotechnicalNbc4_2_4_1\": {");
        sb.AppendFormat(inv, "    \"qrUlsKpa\": {0:0.0},\n", qrUls);
        sb.AppendFormat(inv, "    \"qSlsKpa\": {0:0.0},\n", qSlsLim);
        sb.AppendFormat(inv, "    \"qrCapacityProtectedKpa\": {0:0.0},\n", qrCap);
        sb.AppendFormat(inv, "    \"subgradeModulusKnM3\": {0:0.0},\n", ksKnM3);
        sb.AppendFormat(inv, "    \"phiGBearing\": {0:0.00},\n", PhiGBearing);
        sb.AppendFormat(inv, "    \"phiGSlidingFriction\": {0:0.00},\n", PhiGSliding);
        sb.AppendFormat(inv, "    \"phiGCohesion\": {0:0.00}\n", PhiGCohesion);
        sb.AppendLine("  },");

        sb.AppendLine("  \"seismicNbc4_1_8_16\": {");
        sb.AppendFormat(inv, "    \"seismicCategory\": \"{0}\",\n", sc.ToString());
        sb.AppendFormat(inv, "    \"siteClass\": \"{0}\",\n", EscapeJson(siteClass));
        sb.AppendFormat(inv, "    \"vs30Ms\": {0:0.0},\n", vs30);
        sb.AppendFormat(inv, "    \"importanceFactorIE\": {0:0.00},\n", ie);
        sb.AppendFormat(inv, "    \"s02\": {0:0.000},\n", s02);
        sb.AppendFormat(inv, "    \"rd\": {0:0.00},\n", rd);
        sb.AppendFormat(inv, "    \"ro\": {0:0.00},\n", ro);
        sb.AppendFormat(inv, "    \"capacityDemandMultiplier\": {0:0.00},\n", capDemandMult);
        sb.AppendFormat(inv, "    \"overturningMinFactor\": {0:0.00},\n", overturningMinFactor);
        sb.AppendFormat(inv, "    \"tieBeamRequired\": {0},\n", tieBeamRequired ? "true" : "false");
        sb.AppendFormat(inv, "    \"maxTieBeamForceKn\": {0:0.0}\n", maxTieForceKn);
        sb.AppendLine("  },");

        // Combination factors come from CaSeismic's NBC 2020 lists, not from the combinations
        // defined in the ETABS model.
        CaLoadCombination[] ulsCombos = CaSeismic.GetUlsCombinations2020(false);
        CaLoadCombination[] slsCombos = CaSeismic.GetSlsCombinations2020();
        const string comboFormat =
            "      {{ \"name\": \"{0}\", \"clause\": \"{1}\", \"D\": {2:0.00}, \"L\": {3:0.00}, \"S\": {4:0.00}, \"W\": {5:0.00}, \"E\": {6:0.00} }}{7}\n";
        sb.AppendLine("  \"loadCombinations\": {");
        sb.AppendLine("    \"uls\": [");
        for (int i = 0; i < ulsCombos.Length; i++)
        {
            CaLoadCombination c = ulsCombos[i];
            sb.AppendFormat(inv, comboFormat, EscapeJson(c.Name), EscapeJson(c.Clause),
                c.D, c.L, c.S, c.W, c.E, i < ulsCombos.Length - 1 ? "," : "");
        }
        sb.AppendLine("    ],");
        sb.AppendLine("    \"sls\": [");
        for (int i = 0; i < slsCombos.Length; i++)
        {
            CaLoadCombination c = slsCombos[i];
            sb.AppendFormat(inv, comboFormat, EscapeJson(c.Name), EscapeJson(c.Clause),
                c.D, c.L, c.S, c.W, c.E, i < slsCombos.Length - 1 ? "," : "");
        }
        sb.AppendLine("    ]");
        sb.AppendLine("  },");

        sb.AppendLine("  \"baseReactionsSummary\": {");
        sb.AppendFormat(inv, "    \"maxUlsFzKn\": {0:0.0},\n", baseSummary.MaxUlsFzKn);
        sb.AppendFormat(inv, "    \"maxSlsFzKn\": {0:0.0},\n", baseSummary.MaxSlsFzKn);
        sb.AppendFormat(inv, "    \"maxBaseShearXKn\": {0:0.0},\n", baseSummary.MaxBaseShearXKn);
        sb.AppendFormat(inv, "    \"maxBaseShearYKn\": {0:0.0},\n", baseSummary.MaxBaseShearYKn);
        sb.AppendFormat(inv, "    \"maxBaseMxKnM\": {0:0.0},\n", baseSummary.MaxBaseMxKnM);
        sb.AppendFormat(inv, "    \"maxBaseMyKnM\": {0:0.0}\n", baseSummary.MaxBaseMyKnM);
        sb.AppendLine("  },");

        // The schedule exports a subset of each row; the SLS and capacity ratios are not included.
        sb.AppendLine("  \"preliminarySchedule\": [");
        for (int i = 0; i < rows.Count; i++)
        {
            FootingDesignRow r = rows[i];
            sb.AppendFormat(inv,
                "    {{ \"joint\": \"{0}\", \"pUlsKn\": {1:0.0}, \"pSlsKn\": {2:0.0}, \"bM\": {3:0.00}, \"lM\": {4:0.00}, \"hMm\": {5:0}, \"ulsBearingRatio\": {6:0.00}, \"punchRatio\": {7:0.00}, \"rebar\": \"{8}\", \"pass\": {9} }}{10}\n",
                EscapeJson(r.JointId), r.PUlsKn, r.PSlsKn, r.Bm, r.Lm, r.Hmm,
                r.UlsBearingRatio, r.PunchRatio, EscapeJson(r.RebarCallout),
                r.Pass ? "true" : "false", i < rows.Count - 1 ? "," : "");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static string EscapeJson(string s)
    {
        // Null or empty input gives an empty string. Backslashes are escaped first so that those
        // added for quotes are not doubled again. CR is dropped and LF becomes a space, which
        // keeps each value on one line.
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
    }

    // Ensures ETABS reports forces/reactions for every case and combo.
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            // Each call needs a non-empty name list. If a lookup fails or throws, the table reads
            // go ahead with whatever selection ETABS already has.
            int nLC = 0; string[] lcNames = null;
            if (sap.LoadCases.GetNameList(ref nLC, ref lcNames) == 0 && lcNames != null && lcNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref lcNames);
            }
            int nC = 0; string[] cNames = null;
            if (sap.RespCombo.GetNameList(ref nC, ref cNames) == 0 && cNames != null && cNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref cNames);
            }
        }
        catch { }
    }

    // ============================================================
    //  ETABS table helpers
    // ============================================================
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try
        {
            // Any exception, such as an unknown table name, becomes null, which the readers treat
            // as an empty table.
            return ctx.Etabs.GetTable(name);
        }
        catch
        {
            return null;
        }
    }

    private static string GetFirstText(Table tbl, int row, params string[] cols)
    {
        // Returns the first present column whose value is not blank, trimmed, or "" when there is
        // none.
        foreach (string col in cols)
        {
            if (tbl.Has(col))
            {
                string v = tbl.Get(row, col);
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        return "";
    }

    private static double GetFirstNum(Table tbl, int row, params string[] cols)
    {
        foreach (string col in cols)
        {
            // Unlike GetFirstText, this uses the first column that exists even if its cell is
            // empty, with 0.0 passed as the default, and does not try later aliases.
            if (tbl.Has(col)) return tbl.GetNumber(row, col, 0.0);
        }
        return 0.0;
    }

    // Combination naming heuristics
    private static bool IsSlsComboName(string name)
    {
        // Case-insensitive substring test plus an exact match for "D+L"; a blank name counts as
        // ULS.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string u = name.ToUpperInvariant();
        return u.Contains("SLS") || u.Contains("SERV") || u.Contains("SVC") || u == "D+L";
    }

    private static bool IsSeismicComboName(string name)
    {
        // Any upper-cased name containing one of these fragments counts as seismic, e.g. "ULS-5"
        // or "RSX".
        if (string.IsNullOrWhiteSpace(name)) return false;
        string u = name.ToUpperInvariant();
        return u.Contains("EQ") || u.Contains("EX") || u.Contains("EY") || u.Contains("SEIS")
            || u.Contains("RSX") || u.Contains("RSY") || u.Contains("SPEC") || u.Contains("ULS-5");
    }

    // ============================================================
    //  Input parsing helpers
    // ============================================================
    private enum FoundationKind { IsolatedFooting, MatRaft, PileCap }

    private static FoundationKind ParseFoundationKind(string text)
    {
        // Mat or Raft is checked before Pile, so "Piled Raft" is treated as a mat; blank or
        // unmatched text gives an isolated footing.
        if (string.IsNullOrWhiteSpace(text)) return FoundationKind.IsolatedFooting;
        if (text.IndexOf("Mat", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0)
            return FoundationKind.MatRaft;
        if (text.IndexOf("Pile", StringComparison.OrdinalIgnoreCase) >= 0)
            return FoundationKind.PileCap;
        return FoundationKind.IsolatedFooting;
    }

    private static CaSeismicCategory ParseSeismicCategory(string text)
    {
        // SC1, SC2 and SC4 are matched by substring in that order; anything else, including blank
        // text, is SC3.
        if (string.IsNullOrWhiteSpace(text)) return CaSeismicCategory.SC3;
        string u = text.Trim().ToUpperInvariant();
        if (u.Contains("SC1")) return CaSeismicCategory.SC1;
        if (u.Contains("SC2")) return CaSeismicCategory.SC2;
        if (u.Contains("SC4")) return CaSeismicCategory.SC4;
        return CaSeismicCategory.SC3;
    }

    private static double ParseIE(string text)
    {
        // Maps by keyword: "Post" gives 1.5, "High" 1.3, "Low" 0.8 and anything else 1.0. The
        // checks run in that order, so text containing both "Post" and "High" gives 1.5.
        if (string.IsNullOrWhiteSpace(text)) return 1.0;
        if (text.IndexOf("Post", StringComparison.OrdinalIgnoreCase) >= 0) return CapBearingMult;
        if (text.IndexOf("High", StringComparison.OrdinalIgnoreCase) >= 0) return CapOtherMult;
        if (text.IndexOf("Low", StringComparison.OrdinalIgnoreCase) >= 0) return PhiGSliding;
        return 1.0;
    }

    private static string ResolveLang(ControlContext ctx)
    {
        // The control's own lang text wins over the shared input, and the result is normalised to
        // "fr" or "en".
        string lang = ctx.GetText("lang", "");
        if (string.IsNullOrWhiteSpace(lang)) lang = ctx.InputText("lang", "en");
        return CaText.IsFrench(lang) ? "fr" : "en";
    }

    // ============================================================
    //  Data records
    // ============================================================
    private sealed class SupportReaction
    {
        /// <summary>
        /// Per-joint envelope in kN and m, filled by ReadJointReactions; each AtMaxFz moment comes
        /// from the same row as the stored maximum axial load.
        /// </summary>
        public string JointId;
        public double Xm;
        public double Ym;
        /// <summary>
        /// Set from the default column size for every joint.
        /// </summary>
        public double ColWidthMm;
        public double ColDepthMm;
        public double MaxUlsFzKn;
        public double UlsMxAtMaxFzKnM;
        public double UlsMyAtMaxFzKnM;
        public double MaxUlsVxKn;
        public double MaxUlsVyKn;
        public string UlsCombo;
        public double MaxSeisFzKn;
        public double MaxSeisMxKnM;
        public double MaxSeisMyKnM;
        public string SeisCombo;
        public double MaxSlsFzKn;
        public double SlsMxAtMaxFzKnM;
        public double SlsMyAtMaxFzKnM;
        public string SlsCombo;
        /// <summary>
        /// Becomes true once any SLS-named row is seen for the joint; DesignSupport then uses the
        /// stored SLS values instead of ULS/1.35.
        /// </summary>
        public bool HasExplicitSls;
    }

    private sealed class FootingDesignRow
    {
        /// <summary>
        /// One design result per support: B and L in metres, h and d in mm, pressures in kPa and
        /// punching stresses in MPa.
        /// </summary>
        public string JointId;
        public double ColC1Mm;
        public double ColC2Mm;
        public double PUlsKn;
        public double PSlsKn;
        public double MUlsKnM;
        public double MCapKnM;
        public double Bm;
        public double Lm;
        public double Hmm;
        public double Dmm;
        public double MinDepthAboveRebarMm;
        public double QUlsKpa;
        public double UlsBearingRatio;
        public double QSlsKpa;
        public double SlsBearingRatio;
        public double QCapKpa;
        public double CapBearingRatio;
        public double PunchDemandMpa;
        public double PunchCapacityMpa;
        public double PunchRatio;
        public string RebarCallout;
        /// <summary>
        /// Zero when ties are not required.
        /// </summary>
        public double TieForceKn;
        public bool Pass;
    }

    private sealed class BaseReactionSummary
    {
        /// <summary>
        /// Absolute maxima across the Base Reactions rows, in kN and kN·m; all zeros mean the table
        /// was missing or empty.
        /// </summary>
        public double MaxUlsFzKn;
        public double MaxSlsFzKn;
        public double MaxBaseShearXKn;
        public double MaxBaseShearYKn;
        public double MaxBaseMxKnM;
        public double MaxBaseMyKnM;
        public string GoverningUlsCombo;
        public string GoverningSeisCombo;
    }
}
