/*
 * Checks gravity (non-SFRS) members for seismic drift compatibility against the clauses quoted in
 * its messages, and returns a pass, warning or fail result with a per-story schedule. Run first
 * reads the importance factor, S(0.2), Rd/Ro, section and slab inputs from the context. It gets
 * inelastic story drifts through ReadStoryDrifts, which tries a manual value, then the ETABS
 * "Story Drifts" table, then pack memory. Run then fills each story's c_max, moment-ratio tier,
 * two-curtain flag and punching factor, and builds the verdict from the aggregates. Text helpers
 * and AddCompatibilityTable turn these into bilingual messages, a table and rounded "caGravity*"
 * result values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Plugins.Ca;
using Etabs.Sdk;

/// <summary>
/// ca.gravityframes — CSA A23.3-19 Clause 21.11 (Gravity / Non-SFRS Compatibility).
/// </summary>
public class CaGravityFrames : IControl
{
    /// <summary>
    /// The IE*S(0.2) ceiling at or below which the exemption applies; hazard must also be above
    /// zero for it to count.
    /// </summary>
    private const double ExemptionHazardLimit = 0.35;
    /// <summary>
    /// The 0.005 inelastic-drift limit has four uses: the drift exemption, the two-curtain wall
    /// trigger, the base of the punching RE power law and the divisor of the drift-based
    /// moment-ratio estimate.
    /// </summary>
    private const double ExemptionDriftLimit = 0.005;

    /// <summary>
    /// Returns a failed result instead of throwing: every exception inside the try is logged and
    /// turned into a failure message.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Invariant culture keeps a '.' decimal point in every formatted number, including the
        // French strings, whatever the machine locale.
        var inv = CultureInfo.InvariantCulture;
        // Resolved before the try so the catch block can still word its failure in the right
        // language.
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);
        try
        {
            // 1) Read seismic parameters
            double ie = ParseIE(ctx.GetText("ImportanceCategory", "Normal (IE = 1.0)"));
            // The caIE input replaces the parsed factor only when ImportanceCategory is explicitly
            // blank; a missing key falls back to the "Normal" default text instead.
            if (ctx.HasInput("caIE") && string.IsNullOrWhiteSpace(ctx.GetText("ImportanceCategory", "")))
                ie = ctx.InputNumber("caIE", ie);

            // If S02 is still zero after both lookups, hazard is read directly from caIES02 as an
            // already IE-scaled value. When all three are zero, hazard stays 0 and the hazard
            // exemption cannot apply.
            double S02 = ctx.GetNumber("S02", 0.0);
            if (S02 <= 0.0) S02 = ctx.InputNumber("caSa02", 0.0);
            double hazard = S02 > 0 ? ie * S02 : ctx.InputNumber("caIES02", 0.0);

            double rdX = ctx.GetNumber("RdX", 0.0);
            double roX = ctx.GetNumber("RoX", 0.0);
            double rdY = ctx.GetNumber("RdY", 0.0);
            double roY = ctx.GetNumber("RoY", 0.0);
            if (rdX <= 0) rdX = ctx.InputNumber("caRdX", 3.5);
            if (roX <= 0) roX = ctx.InputNumber("caRoX", 1.6);
            if (rdY <= 0) rdY = ctx.InputNumber("caRdY", 3.5);
            if (roY <= 0) roY = ctx.InputNumber("caRoY", 1.6);

            // Inelastic Magnification Multiplier: Rd * Ro / IE
            double multX = (rdX * roX) / ie;
            // These factors turn elastic table drifts into inelastic ones. Example: Rd 3.5, Ro
            // 1.6, IE 1.0 gives 5.6, so an elastic drift of 0.001 becomes 0.0056.
            double multY = (rdY * roY) / ie;

            // 2) Read Mass/Stiffness balanced gravity parameters
            double colDepthMm = ctx.GetNumber("ColumnDepthMm", 500.0);
            // Column depth h only scales c_max into millimetres; a non-positive value would make
            // every c_max zero, so it resets to 500 mm.
            if (colDepthMm <= 0) colDepthMm = 500.0;
            double epsCu = ctx.GetNumber("EpsilonCu", 0.0035);
            // epsilon_cu is clamped to [0.0035, 0.014]; any value below the range, including zero,
            // becomes 0.0035.
            if (epsCu < 0.0035) epsCu = 0.0035;
            if (epsCu > 0.014) epsCu = 0.014;

            // A value of zero or less means "not given", and each story then uses the drift-based
            // estimate.
            double inducedMomentRatio = ctx.GetNumber("InducedMomentRatio", 0.0); // M_ind / Mr
            bool hasGravityWalls = ctx.GetBool("HasGravityWalls", true);

            double fcMpa = ctx.GetNumber("FcMpa", 30.0);
            if (fcMpa <= 0) fcMpa = 30.0;
            // This value is the gravity punching shear ratio Vf/Vc compared against RE; a negative
            // value resets to 0.4, but zero is kept and then never triggers punching
            // reinforcement.
            double g000 = ctx.GetNumber("GravityPunchingRatio", 0.4);
            if (g000 < 0) g000 = 0.4;
            bool hasFlatSlabs = ctx.GetBool("HasFlatSlabs", true);

            // 3) Fetch story drifts
            double manualDrift = ctx.GetNumber("ManualMaxDrift", 0.0);
            // A positive ManualMaxDrift makes ReadStoryDrifts skip ETABS and pack memory entirely.
            string driftSource;
            var stories = ReadStoryDrifts(ctx, multX, multY, manualDrift, out driftSource);

            // The early return also protects the Max/Min aggregates below, which would throw on an
            // empty sequence.
            if (stories.Count == 0)
                return ControlResult.Failed(fr
                    ? "Aucun deplacement inter-etage disponible dans ETABS ('Story Drifts') ni en memoire (caMaxDrift). Analysez le modele ou saisissez ManualMaxDrift."
                    : "No interstorey drift data available from ETABS ('Story Drifts') or pack memory (caMaxDrift). Analyze the model or specify ManualMaxDrift.");

            // 4) Calculate structural bounds and ratios
            double sqrtFc = Math.Min(Math.Sqrt(fcMpa), 8.0);
            // sqrt(f'c) is capped at 8, so any f'c above 64 MPa is treated as 64. Example: f'c 30
            // gives 0.30 * 5.477 = 1.643 MPa; f'c 100 gives 0.30 * 8 = 2.40 MPa.
            double minVsMpa = 0.30 * sqrtFc;

            foreach (var s in stories)
            {
                // DeltaI is already the larger of the X and Y inelastic drifts for the story.
                double di = s.DeltaI;

                // Eq. 21.17: c_max = epsilon_cu / (2*delta_i + 0.004) * h
                double cmaxRatio = (2.0 * di + 0.004) > 0 ? epsCu / (2.0 * di + 0.004) : 1.0;
                if (cmaxRatio > 1.0) cmaxRatio = 1.0;
                s.CMaxRatio = cmaxRatio;
                s.CMaxMm = cmaxRatio * colDepthMm;

                // Tier determination: user M_ind/Mr if given, otherwise drift-based estimate (delta_i / 0.005)
                double calculatedMomentRatio = inducedMomentRatio > 0 ? inducedMomentRatio : di / ExemptionDriftLimit;
                s.MomentRatio = calculatedMomentRatio;
                s.DetailingTier = ClassifyDetailingTier(calculatedMomentRatio);

                // Determine seismic detailing compatibilities on a per-story level
                s.WallTwoCurtainsRequired = hasGravityWalls && (di > ExemptionDriftLimit);

                // Eq. 21.18 reciprocal punching exemption: RE = min(1.0, (0.005/delta_i)^0.85)
                double punchingRE = 1.0;
                // Example: di 0.01 gives 0.5^0.85 = 0.555, and di 0.02 gives 0.25^0.85 = 0.308.
                // Drifts at or below 0.005 keep RE = 1.0.
                if (di > ExemptionDriftLimit && di > 0)
                    punchingRE = Math.Min(1.0, Math.Pow(ExemptionDriftLimit / di, 0.85));
                else if (di <= ExemptionDriftLimit)
                    punchingRE = 1.0;

                s.PunchingRE = punchingRE;
                // Reinforcement is flagged when the gravity shear ratio exceeds RE. Example: with
                // the default 0.4, a story at di 0.01 (RE 0.555) passes, while one at di 0.02 (RE
                // 0.308) needs studs or stirrups.
                s.PunchingReinforcementRequired = hasFlatSlabs && (g000 > punchingRE);
            }

            // These whole-building aggregates drive the verdict, the messages and the published
            // result values. The governing values are the largest drift and tier and the smallest
            // c_max ratio and RE.
            double maxDrift = stories.Max(s => s.DeltaI);
            double minCMaxRatio = stories.Min(s => s.CMaxRatio);
            double minPunchingRE = stories.Min(s => s.PunchingRE);

            int maxTier = stories.Max(s => s.DetailingTier);
            int storiesWithWall2Curtain = stories.Count(s => s.WallTwoCurtainsRequired);
            int storiesWithPunchingReinf = stories.Count(s => s.PunchingReinforcementRequired);
            // Tier 4 means a moment ratio above 5.0 Mr; each such story counts toward the redesign
            // failure.
            int storiesRedesign = stories.Count(s => s.DetailingTier >= 4);

            // 5) Evaluate exemption thresholds (High-Seismic Safeguard)
            bool isHazardExempt = hazard > 0.0 && hazard <= ExemptionHazardLimit;
            bool isDriftExempt = maxDrift < ExemptionDriftLimit;
            // Either condition alone is enough to exempt. When exempt, the per-story flags are
            // still computed, but they do not affect the verdict or the messages.
            bool isExempt = isHazardExempt || isDriftExempt;

            ControlResult result;
            if (isExempt)
            {
                // The parenthetical names only the condition(s) that actually granted the
                // exemption, in both languages.
                string hazText = "", hazFr = "";
                if (isHazardExempt && isDriftExempt)
                {
                    hazText = string.Format(inv, "IE*S(0.2) = {0:0.000} <= 0.35 AND max inelastic drift = {1:0.0000} < 0.005", hazard, maxDrift);
                    hazFr = string.Format(inv, "IE*S(0,2) = {0:0.000} <= 0,35 ET derive inelastique max = {1:0.0000} < 0,005", hazard, maxDrift);
                }
                else if (isHazardExempt)
                {
                    hazText = string.Format(inv, "IE*S(0.2) = {0:0.000} <= 0.35", hazard);
                    hazFr = string.Format(inv, "IE*S(0,2) = {0:0.000} <= 0,35", hazard);
                }
                else // isDriftExempt
                {
                    hazText = string.Format(inv, "max inelastic drift = {0:0.0000} < 0.005", maxDrift);
                    hazFr = string.Format(inv, "derive inelastique max = {0:0.0000} < 0,005", maxDrift);
                }

                result = ControlResult.Ok(CaText.T(lang,
                    "EXEMPT (PASS) — CSA A23.3-19 Cl. 21.11.1.1: Gravity / non-SFRS members are exempt (" + hazText + ").",
                    "EXEMPT (CONFORME) — CSA A23.3-19 art. 21.11.1.1 : Membrures gravitaires hors SFRS exemptees (" + hazFr + ")."));
                result.AddMessage(CaText.T(lang,
                    "Cl. 21.11.1.1 applies independent of Rd, except where IE*S(0.2) <= 0.35 or max inelastic story drift (including accidental torsion and foundation movement) < 0.005.",
                    "L'art. 21.11.1.1 s'applique independamment de Rd, sauf lorsque IE*S(0,2) <= 0,35 ou que la derive inter-etage inelastique max (incluant torsion accidentelle et mouvement des fondations) < 0,005."));
                result.AddMessage(CaText.T(lang,
                    "NBC 2020 Cl. 4.1.8.3.(5): Gravity members remain elastic or have adequate deformation capacity under design displacements.",
                    "CNB 2020 art. 4.1.8.3.(5) : Les membrures gravitaires demeurent elastiques ou disposent d'une capacite de deformation adequate sous les deplacements de calcul."));
            }
            else
            {
                // Redesign stories or punching shortfalls fail the control. Walls needing two
                // curtains, or any tier of 1 or more, only produce a passing result marked as a
                // warning.
                bool transgression = storiesRedesign > 0 || storiesWithPunchingReinf > 0;
                bool pedWarning = !transgression && (maxTier >= 1 || storiesWithWall2Curtain > 0);

                string overallMsg;
                // Message precedence is redesign, then punching, then detailing warning, then
                // plain pass. A run with both failures reports the redesign one as the headline.
                if (storiesRedesign > 0)
                {
                    overallMsg = CaText.T(lang,
                        string.Format(inv, "FAIL — CSA A23.3 Cl. 21.11: {0} story(ies) exceed 5.0 Mr (redesign required); max drift = {1:0.0000}, min RE = {2:0.000}.", storiesRedesign, maxDrift, minPunchingRE),
                        string.Format(inv, "NON CONFORME — CSA A23.3 art. 21.11 : {0} etage(s) depassent 5,0 Mr (reconception requise); derive max = {1:0.0000}, RE min = {2:0.000}.", storiesRedesign, maxDrift, minPunchingRE));
                }
                else if (storiesWithPunchingReinf > 0)
                {
                    overallMsg = CaText.T(lang,
                        string.Format(inv, "ACTION REQUIRED (FAIL) — CSA A23.3 Cl. 21.11.4.1: {0} story(ies) exceed slab punching limit RE*Vc (min RE = {1:0.000}); stud rails/stirrups required to 4d with vs >= {2:0.00} MPa.", storiesWithPunchingReinf, minPunchingRE, minVsMpa),
                        string.Format(inv, "ACTION REQUISE (NON CONFORME) — CSA A23.3 art. 21.11.4.1 : {0} etage(s) depassent la limite de poinconnement RE*Vc (RE min = {1:0.000}); armatures de cisaillement requises jusqu'a 4d avec vs >= {2:0.00} MPa.", storiesWithPunchingReinf, minPunchingRE, minVsMpa));
                }
                else if (pedWarning)
                {
                    overallMsg = CaText.T(lang,
                        string.Format(inv, "PASS WITH DETAILING — CSA A23.3 Cl. 21.11: max drift = {0:0.0000}, min c_max/h = {1:0.000}, governing tier = {2}, min RE = {3:0.000}.", maxDrift, minCMaxRatio, FormatTierShort(maxTier, lang), minPunchingRE),
                        string.Format(inv, "CONFORME AVEC DETAILS — CSA A23.3 art. 21.11 : derive max = {0:0.0000}, c_max/h min = {1:0.000}, niveau = {2}, RE min = {3:0.000}.", maxDrift, minCMaxRatio, FormatTierShort(maxTier, lang), minPunchingRE));
                }
                else
                {
                    overallMsg = CaText.T(lang,
                        string.Format(inv, "PASS — CSA A23.3 Cl. 21.11: max drift = {0:0.0000}, min c_max/h = {1:0.000}, min RE = {2:0.000}.", maxDrift, minCMaxRatio, minPunchingRE),
                        string.Format(inv, "CONFORME — CSA A23.3 art. 21.11 : derive max = {0:0.0000}, c_max/h min = {1:0.000}, RE min = {2:0.000}.", maxDrift, minCMaxRatio, minPunchingRE));
                }

                // A warning keeps an Ok result and only overrides the "Status" value, so callers
                // reading pass/fail still see a pass.
                result = transgression ? ControlResult.Failed(overallMsg) : ControlResult.Ok(overallMsg);
                if (pedWarning) result.Set("Status", "warning");

                // This message is reached only when neither exemption applied, and it reports the
                // hazard and maximum drift that were checked.
                result.AddMessage(CaText.T(lang,
                    string.Format(inv, "Cl. 21.11.1.1 (NOT EXEMPT): IE*S(0.2) = {0:0.000} (> 0.35) and max inelastic drift = {1:0.0000} (>= 0.005). Cl. 21.11 applies independent of Rd.", hazard, maxDrift),
                    string.Format(inv, "Art. 21.11.1.1 (NON EXEMPT) : IE*S(0,2) = {0:0.000} (> 0,35) et derive inelastique max = {1:0.0000} (>= 0,005). L'art. 21.11 s'applique independamment de Rd.", hazard, maxDrift)));

                // driftSource comes from ReadStoryDrifts and tells the reader whether the drifts
                // came from the table, a manual override or pack memory.
                result.AddMessage(CaText.T(lang,
                    string.Format(inv, "Cl. 21.11.2 / NBC 4.1.8.3.(5): Drift source = {0}; Rd*Ro/IE (X) = {1:0.00}, (Y) = {2:0.00}. Use upper-bound stiffness for gravity members displaced to Delta_f*Rd*Ro; within SFRS wall plastic hinge regions take drift >= 0.6*theta_id.", driftSource, multX, multY),
                    string.Format(inv, "Art. 21.11.2 / CNB 4.1.8.3.(5) : Source de derive = {0}; Rd*Ro/IE (X) = {1:0.00}, (Y) = {2:0.00}. Utiliser une rigidite borne superieure pour les membrures gravitaires sous Delta_f*Rd*Ro; dans la rotule plastique d'un mur SFRS prendre derive >= 0,6*theta_id.", driftSource, multX, multY)));

                // c_max in millimetres is rebuilt from the governing ratio times h, which matches
                // the smallest per-story CMaxMm.
                result.AddMessage(CaText.T(lang,
                    string.Format(inv, "Cl. 21.11.3.2 (Eq. 21.17): Governing c_max / h = {0:0.000} (c_max = {1:0.0} mm for h = {2:0.0} mm, epsilon_cu = {3:0.0000}). Verify gravity column/wall neutral axis depth c <= c_max.", minCMaxRatio, minCMaxRatio * colDepthMm, colDepthMm, epsCu),
                    string.Format(inv, "Art. 21.11.3.2 (Eq. 21.17) : c_max / h determinant = {0:0.000} (c_max = {1:0.0} mm pour h = {2:0.0} mm, epsilon_cu = {3:0.0000}). Verifier c <= c_max pour les poteaux et murs gravitaires.", minCMaxRatio, minCMaxRatio * colDepthMm, colDepthMm, epsCu)));

                // States which moment-ratio basis produced the tiers: the user ratio when it is
                // positive, otherwise the drift estimate.
                string mrSource = inducedMomentRatio > 0 ? CaText.T(lang, string.Format(inv, "user input M_ind/Mr = {0:0.00}", inducedMomentRatio), string.Format(inv, "saisie utilisateur M_ind/Mr = {0:0.00}", inducedMomentRatio)) : CaText.T(lang, "drift-based screening estimate (delta_i / 0.005)", "estimation par derive (delta_i / 0,005)");
                result.AddMessage(CaText.T(lang,
                    string.Format(inv, "Cl. 21.11.3.3 (Table 21.11.3.3.3): Governing detailing tier = {0} ({1}). Note: single-curtain walls are capped at 0.7 Mr; ductile columns/beams capped at 5.0 Mr (dependent on Ps/(f'c*Ag)).", FormatTierDetail(maxTier, lang), mrSource),
                    string.Format(inv, "Art. 21.11.3.3 (Tableau 21.11.3.3.3) : Niveau de details determinant = {0} ({1}). Note : murs a une nappe limites a 0,7 Mr; poteaux/poutres ductiles limites a 5,0 Mr (selon Ps/(f'c*Ag)).", FormatTierDetail(maxTier, lang), mrSource)));

                // The wall and slab messages are emitted only when those member types are
                // declared, both defaulting to true.
                if (hasGravityWalls)
                {
                    if (storiesWithWall2Curtain > 0)
                    {
                        result.AddMessage(CaText.T(lang,
                            string.Format(inv, "Cl. 21.11.3.4 (GRAVITY WALLS): {0} story(ies) have inelastic drift > 0.005 — provide 2 curtains of reinforcement ({1}) in gravity bearing walls.", storiesWithWall2Curtain, CaText.EachFace(lang)),
                            string.Format(inv, "Art. 21.11.3.4 (MURS GRAVITAIRES) : {0} etage(s) ont une derive inelastique > 0,005 — fournir 2 nappes d'armature ({1}) dans les murs porteurs gravitaires.", storiesWithWall2Curtain, CaText.EachFace(lang))));
                    }
                    else
                    {
                        result.AddMessage(CaText.T(lang,
                            "Cl. 21.11.3.4 (GRAVITY WALLS): No story exceeds 0.005 drift; 2-curtain seismic compatibility trigger not exceeded.",
                            "Art. 21.11.3.4 (MURS GRAVITAIRES) : Aucun etage ne depasse 0,005; exigence de 2 nappes non declenchee."));
                    }
                }

                if (hasFlatSlabs)
                {
                    if (storiesWithPunchingReinf > 0)
                    {
                        result.AddMessage(CaText.T(lang,
                            string.Format(inv, "Cl. 21.11.4.1 (Eq. 21.18 SLAB PUNCHING): {0} story(ies) have Vf_grav/Vc = {1:0.00} > RE (min RE = {2:0.000}). Provide shear reinforcement (headed stud rails or stirrups) extending >= 4d from column face with vs >= 0.3*sqrt(f'c) = {3:0.00} MPa (f'c = {4:0.0} MPa).", storiesWithPunchingReinf, g000, minPunchingRE, minVsMpa, fcMpa),
                            string.Format(inv, "Art. 21.11.4.1 (Eq. 21.18 POINCONNEMENT DALLE) : {0} etage(s) ont Vf_grav/Vc = {1:0.00} > RE (RE min = {2:0.000}). Fournir des armatures de poinconnement (goujons ou etriers) sur >= 4d depuis la face du poteau avec vs >= 0,3*sqrt(f'c) = {3:0.00} MPa (f'c = {4:0.0} MPa).", storiesWithPunchingReinf, g000, minPunchingRE, minVsMpa, fcMpa)));
                    }
                    else
                    {
                        result.AddMessage(CaText.T(lang,
                            string.Format(inv, "Cl. 21.11.4.1 (Eq. 21.18 SLAB PUNCHING): PASS — Vf_grav/Vc = {0:0.00} <= min RE = {1:0.000} on all stories.", g000, minPunchingRE),
                            string.Format(inv, "Art. 21.11.4.1 (Eq. 21.18 POINCONNEMENT DALLE) : CONFORME — Vf_grav/Vc = {0:0.00} <= RE min = {1:0.000} a tous les etages.", g000, minPunchingRE)));
                    }
                }
            }

            // The schedule is added in both exempt and non-exempt branches. In the exempt case the
            // per-story numbers still appear, but the status cells read "Exempt".
            AddCompatibilityTable(result, stories, colDepthMm, hasGravityWalls, hasFlatSlabs, g000, minVsMpa, isExempt, lang);

            // Rounded values are published under fixed keys so that other consumers of the result
            // can read them.
            result.Set("caGravityExempt", isExempt);
            result.Set("caGravityMaxDrift", Math.Round(maxDrift, 5));
            result.Set("caGravityMinCMaxRatio", Math.Round(minCMaxRatio, 4));
            result.Set("caGravityMaxTier", maxTier);
            result.Set("caGravityWall2CurtainStories", storiesWithWall2Curtain);
            result.Set("caGravityMinRE", Math.Round(minPunchingRE, 4));
            result.Set("caGravityPunchingFailStories", storiesWithPunchingReinf);
            result.Set("caGravityMinVsMpa", Math.Round(minVsMpa, 3));
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the log and the result; the stack trace is
            // dropped.
            ctx.Log("Error in ca.gravityframes: " + ex.Message);
            return ControlResult.Failed(CaText.T(lang, "Gravity / non-SFRS compatibility control failed: ", "Erreur lors du controle de compatibilite gravitaire (art. 21.11) : ") + ex.Message);
        }
    }

    // ---- subordinate per-story schedule columns ----
    private sealed class StoryCompatibility
    {
        /// <summary>
        /// ReadStoryDrifts fills Story through DeltaI; Run fills every field from CMaxRatio onward
        /// during its per-story loop.
        /// </summary>
        public string Story;
        /// <summary>
        /// Height comes from the story-height lookup and is 0 for manual or pack-memory rows or for
        /// unmatched stories.
        /// </summary>
        public double HeightM;
        public double DriftX;
        public double DriftY;
        public double DeltaI; // max of drift X and drift Y
        public double CMaxRatio;
        public double CMaxMm;
        /// <summary>
        /// This is either the user M_ind/Mr or the drift/0.005 estimate, whichever Run chose.
        /// </summary>
        public double MomentRatio;
        /// <summary>
        /// Tier runs from 0 to 4, as returned by ClassifyDetailingTier.
        /// </summary>
        public int DetailingTier;
        public bool WallTwoCurtainsRequired;
        public double PunchingRE;
        public bool PunchingReinforcementRequired;
    }

    /// <summary>
    /// Builds one row per story; the header array and the AddRow value array must keep the same
    /// 11-column order.
    /// </summary>
    private static void AddCompatibilityTable(ControlResult result, List<StoryCompatibility> stories, double colDepthMm, bool hasGravityWalls, bool hasFlatSlabs, double gravPunchRatio, double minVsMpa, bool isExempt, string lang)
    {
        var inv = CultureInfo.InvariantCulture;
        bool fr = CaText.IsFrench(lang);
        var t = new ResultTable(fr
            ? "Compatibilite des membrures gravitaires (CSA A23.3-19 art. 21.11)"
            : "Gravity / Non-SFRS Compatibility by Story (CSA A23.3-19 Cl. 21.11)",
            new[] { CaText.Story(lang), "delta_i (X)", "delta_i (Y)", "delta_i max", "c_max / h (Eq. 21.17)",
                string.Format(inv, "c_max (mm, h={0:0})", colDepthMm), "M_ind / Mr",
                fr ? "Niveau (Tab. 21.11.3.3.3)" : "Tier (Table 21.11.3.3.3)",
                fr ? "Mur 2 nappes (21.11.3.4)" : "Wall 2-Curtain (21.11.3.4)",
                "RE (Eq. 21.18)",
                fr ? "Poinconnement (21.11.4.1)" : "Punching (21.11.4.1)" });

        foreach (var s in stories)
        {
            string w2Status;
            // The status checks run in a fixed order: not applicable, exempt, required, pass.
            // Exemption therefore masks a story's own two-curtain flag.
            if (!hasGravityWalls)
                w2Status = CaText.NotApplicable(lang);
            else if (isExempt)
                w2Status = fr ? "Exempt" : "Exempt";
            else if (s.WallTwoCurtainsRequired)
                w2Status = fr ? "2 NAPPES REQUISES" : "2 CURTAINS REQ.";
            else
                w2Status = CaText.Pass(lang);

            string punchStatus;
            if (!hasFlatSlabs)
                punchStatus = CaText.NotApplicable(lang);
            else if (isExempt)
                punchStatus = fr ? "Exempt" : "Exempt";
            else if (s.PunchingReinforcementRequired)
                punchStatus = fr ? string.Format(inv, "ARMATURE 4d (vs>={0:0.00})", minVsMpa) : string.Format(inv, "STUD/STIRRUP 4d (vs>={0:0.00})", minVsMpa);
            else
                punchStatus = string.Format(inv, "{0} ({1:0.00}<={2:0.00})", CaText.Pass(lang), gravPunchRatio, s.PunchingRE);

            // Drift and ratio columns use fixed invariant formats so French output still prints
            // decimal points.
            t.AddRow(new object[] {
                s.Story,
                s.DriftX.ToString("0.0000", inv),
                s.DriftY.ToString("0.0000", inv),
                s.DeltaI.ToString("0.0000", inv),
                s.CMaxRatio.ToString("0.000", inv),
                s.CMaxMm.ToString("0.0", inv),
                s.MomentRatio.ToString("0.00", inv),
                isExempt ? (fr ? "Exempt" : "Exempt") : FormatTierShort(s.DetailingTier, lang),
                w2Status,
                s.PunchingRE.ToString("0.000", inv),
                punchStatus
            });
        }
        result.AddTable(t);
    }

    // ---- Tier classification matcher (Table 21.11.3.3.3) ----
    private static int ClassifyDetailingTier(double momentRatio)
    {
        if (momentRatio < 1.0) return 0;
        if (momentRatio <= 2.0) return 1;
        if (momentRatio <= 3.0) return 2;
        if (momentRatio <= 5.0) return 3;
        return 4; // > 5.0 Mr
    }

    /// <summary>
    /// Short labels for the table and headline; tiers below 0 fold into the standard label and
    /// anything above 3 into the redesign label.
    /// </summary>
    private static string FormatTierShort(int tier, string lang)
    {
        if (tier <= 0) return CaText.T(lang, "< 1.0 Mr (Standard)", "< 1,0 Mr (Standard)");
        if (tier == 1) return CaText.T(lang, "1.0-2.0 Mr (Tier 1)", "1,0-2,0 Mr (Niv. 1)");
        if (tier == 2) return CaText.T(lang, "2.0-3.0 Mr (Tier 2)", "2,0-3,0 Mr (Niv. 2)");
        if (tier == 3) return CaText.T(lang, "3.0-5.0 Mr (Tier 3)", "3,0-5,0 Mr (Niv. 3)");
        return CaText.T(lang, "> 5.0 Mr (REDESIGN)", "> 5,0 Mr (RECONCEVOIR)");
    }

    /// <summary>
    /// Longer labels for the detailing-tier message, with the same tier mapping as FormatTierShort.
    /// </summary>
    private static string FormatTierDetail(int tier, string lang)
    {
        if (tier <= 0) return CaText.T(lang, "< 1.0 Mr — No special seismic detailing required", "< 1,0 Mr — Aucun detail sismique special requis");
        if (tier == 1) return CaText.T(lang, "1.0-2.0 Mr — Tier 1 gravity frame detailing (Table 21.11.3.3.3)", "1,0-2,0 Mr — Niveau 1 de details (Tableau 21.11.3.3.3)");
        if (tier == 2) return CaText.T(lang, "2.0-3.0 Mr — Tier 2 enhanced ductility detailing (Table 21.11.3.3.3)", "2,0-3,0 Mr — Niveau 2 de ductilite accrue (Tableau 21.11.3.3.3)");
        if (tier == 3) return CaText.T(lang, "3.0-5.0 Mr — Tier 3 ductile detailing (Table 21.11.3.3.3)", "3,0-5,0 Mr — Niveau 3 de details ductiles (Tableau 21.11.3.3.3)");
        return CaText.T(lang, "> 5.0 Mr — EXCEEDS LIMIT, REDESIGN REQUIRED", "> 5,0 Mr — LIMITE DEPASSEE, RECONCEPTION REQUISE");
    }

    // ---- drift extraction ----

    /// <summary>
    /// Reads per-direction interstorey drift from the analysis, ETABS "Story Drifts", a manual override or pack memory.
    /// </summary>
    private static List<StoryCompatibility> ReadStoryDrifts(ControlContext ctx, double multX, double multY, double manualDrift, out string source)
    {
        var stories = new List<StoryCompatibility>();

        // 1) Manual override
        if (manualDrift > 0.0)
        {
            // The manual override produces a single "governing" row with the same drift in X and
            // Y.
            source = "Manual override";
            // If ManualMaxDrift provided, assign it as maximum across all stories (conservatively)
            stories.Add(new StoryCompatibility
            {
                Story = "Governing (Manual)",
                HeightM = 0.0,
                DriftX = manualDrift,
                DriftY = manualDrift,
                DeltaI = manualDrift
            });
            return stories;
        }

        // 2) Run analysis and read the ETABS Story Drifts table
        Table driftTable = null;
        // Story names are matched case-insensitively against the drift table names.
        var heightByStory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any failure in this block, including the cast, analysis, unit calls or table read,
            // is swallowed and leaves driftTable null, which falls through to pack memory.
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            if (sap != null)
            {
                var prevUnit = sap.GetPresentUnits();
                // Units are switched to kN-m-C so story heights are read in metres. The finally
                // block restores the caller's units even when the analysis or a table read throws.
                sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
                try
                {
                    // Analysis runs only when RunAnalysisIfNeeded is true (the default) and the
                    // model is not locked; otherwise existing results are read.
                    if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                        ctx.Etabs.RunAnalysis();

                    // Selection happens before the table read so that seismic cases and
                    // combinations appear among the table's rows.
                    SelectAllForOutput(sap);   // ensure every case/combo is selected so drift cases are reported

                    ReadStoryHeights(ctx, sap, heightByStory);

                    driftTable = SafeGetTable(ctx, "Story Drifts");
                }
                finally
                {
                    sap.SetPresentUnits(prevUnit);
                }
            }
        }
        catch { }

        // An empty or missing table, or one in which no matching case rows were found, falls back
        // to pack memory.
        if (driftTable != null && driftTable.RowCount > 0)
        {
            // DriftCaseX/DriftCaseY force a specific case name per direction; blank values turn on
            // auto-detection.
            string explicitDriftCaseX = (ctx.GetText("DriftCaseX", "") ?? "").Trim();
            string explicitDriftCaseY = (ctx.GetText("DriftCaseY", "") ?? "").Trim();

            // storyOrder is shared by both calls. The X pass adds stories in table order, and the
            // Y pass appends only stories it has not seen, so rows follow the table's first
            // appearance.
            var storyOrder = new List<string>();

            // Per-direction drift extraction, respecting explicit cases or direction filtering
            var driftsX = ExtractDirectionDrifts(driftTable, true, explicitDriftCaseX, multX, storyOrder);
            var driftsY = ExtractDirectionDrifts(driftTable, false, explicitDriftCaseY, multY, storyOrder);

            if (storyOrder.Count > 0)
            {
                source = "ETABS Story Drifts";
                foreach (var story in storyOrder)
                {
                    // A story missing from one direction keeps 0 for that direction, so its DeltaI
                    // is the other direction's drift.
                    double dX = 0.0, dY = 0.0;
                    driftsX.TryGetValue(story, out dX);
                    driftsY.TryGetValue(story, out dY);

                    double height = 0.0;
                    heightByStory.TryGetValue(story, out height);

                    stories.Add(new StoryCompatibility
                    {
                        Story = story,
                        HeightM = height,
                        DriftX = dX,
                        DriftY = dY,
                        DeltaI = Math.Max(dX, dY)
                    });
                }
                return stories;
            }
        }

        // 3) Fallback: last computed max drift from pack memory
        double storedDrift = ctx.InputNumber("caMaxDrift", 0.0);
        // The governing fallback is the largest of the three stored drifts. A direction with no
        // stored value reuses that governing value.
        double storedDriftX = ctx.InputNumber("caMaxDriftX", 0.0);
        double storedDriftY = ctx.InputNumber("caMaxDriftY", 0.0);
        double fallbackGoverning = Math.Max(storedDrift, Math.Max(storedDriftX, storedDriftY));
        if (fallbackGoverning > 0.0)
        {
            source = "Pack memory (caMaxDrift)";
            stories.Add(new StoryCompatibility
            {
                Story = "Governing (Pack Memory)",
                HeightM = 0.0,
                DriftX = storedDriftX > 0 ? storedDriftX : fallbackGoverning,
                DriftY = storedDriftY > 0 ? storedDriftY : fallbackGoverning,
                DeltaI = fallbackGoverning
            });
            return stories;
        }

        source = "None";
        return stories;
    }

    /// <summary>
    /// Returns story-to-inelastic-drift values for one direction. Without an explicit case, it
    /// picks the seismic-looking case with the largest absolute drift in that direction, preferring
    /// case names that contain "X" or "Y". It returns empty when the story, case or drift column is
    /// missing, or when no case is found.
    /// </summary>
    private static Dictionary<string, double> ExtractDirectionDrifts(Table t, bool isX, string explicitCase, double inelasticMult, List<string> storyOrder)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string storyCol = FindColumn(t, "Story");
        // Several header spellings are accepted because table column names can vary. FindColumn
        // falls back to a substring match when no exact one is found.
        string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string dirCol = FindColumn(t, "Direction");
        string driftCol = FindColumn(t, "Drift");

        if (storyCol == null || caseCol == null || driftCol == null) return result;

        string targetDir = isX ? "X" : "Y";
        string driftCase = explicitCase;

        // Auto-detect max drift case for the specific direction if not explicitly set
        if (string.IsNullOrEmpty(driftCase))
        {
            var caseDriftMax = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < t.RowCount; i++)
            {
                string cName = t.Get(i, caseCol).Trim();
                // Only cases that pass the LooksSeismic name test take part in auto-detection.
                if (!LooksSeismic(cName)) continue;

                string dir = dirCol != null ? t.Get(i, dirCol).Trim() : "";
                // A blank direction cell, or no Direction column at all, lets the row count for
                // both X and Y.
                if (dir.Length > 0 && !dir.Equals(targetDir, StringComparison.OrdinalIgnoreCase))
                    continue;

                double drift = Math.Abs(t.GetNumber(i, driftCol, 0.0));
                double cur;
                // Each case keeps its largest absolute drift over all stories, which ranks cases
                // by their peak.
                if (!caseDriftMax.TryGetValue(cName, out cur) || drift > cur)
                    caseDriftMax[cName] = drift;
            }

            // Filter to directional cases that contain either 'X' or 'Y' in their case-name
            var directionalCases = caseDriftMax
                .Where(kv => kv.Key.IndexOf(targetDir, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            if (directionalCases.Count > 0)
            {
                driftCase = directionalCases.OrderByDescending(kv => kv.Value).First().Key;
            }
            else if (caseDriftMax.Count > 0)
            {
                // Best-envelope fallback if case-names do not follow standard X/Y naming
                driftCase = caseDriftMax.OrderByDescending(kv => kv.Value).First().Key;
            }
        }

        // Nothing is extracted when no seismic-looking case exists and none was given.
        if (string.IsNullOrEmpty(driftCase)) return result;

        for (int i = 0; i < t.RowCount; i++)
        {
            string cName = t.Get(i, caseCol).Trim();
            var match = string.Equals(cName, driftCase, StringComparison.OrdinalIgnoreCase);
            if (!match) continue;

            // Without a Direction column every row is treated as the target direction.
            string dir = dirCol != null ? t.Get(i, dirCol).Trim() : targetDir;
            if (dir.Length > 0 && !dir.Equals(targetDir, StringComparison.OrdinalIgnoreCase))
                continue;

            string story = t.Get(i, storyCol).Trim();
            if (story.Length == 0) continue;

            double elasticDrift = Math.Abs(t.GetNumber(i, driftCol, 0.0));
            // Example: elastic drift 0.0012 with a multiplier of 5.6 gives 0.00672.
            double drift = elasticDrift * inelasticMult;

            double old;
            // A story can appear on several rows for one case, and only the largest inelastic
            // drift is kept.
            if (!result.TryGetValue(story, out old) || drift > old)
                result[story] = drift;

            // Case-insensitive check, so a name that differs only in letter case does not add a
            // second row.
            if (!storyOrder.Any(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase)))
                storyOrder.Add(story);
        }

        return result;
    }

    // Story heights (m), used to fill the per-story drift-ratio schedule.
    private static void ReadStoryHeights(ControlContext ctx, ETABSv1.cSapModel sap, Dictionary<string, double> heightByStory)
    {
        // The first source is the "Story Definitions" table; only rows with a non-empty name and a
        // positive height are stored.
        try
        {
            var storyDefs = ctx.Etabs.GetTable("Story Definitions");
            if (storyDefs != null && storyDefs.RowCount > 0)
            {
                string nameCol = FindColumn(storyDefs, "Name", "Story");
                string heightCol = FindColumn(storyDefs, "Height", "Story Height");
                if (nameCol != null && heightCol != null)
                {
                    for (int i = 0; i < storyDefs.RowCount; i++)
                    {
                        string name = storyDefs.Get(i, nameCol).Trim();
                        double h = storyDefs.GetNumber(i, heightCol, 0.0);
                        if (name.Length > 0 && h > 0) heightByStory[name] = h;
                    }
                }
            }
        }
        catch { }

        // The API route runs only when the table gave no heights at all, not to fill gaps.
        if (heightByStory.Count == 0)
        {
            try
            {
                double simpleBaseEl = 0; int nStories = 0;
                string[] sName = null; double[] sElev = null; double[] sHeight = null; bool[] sIsMaster = null;
                string[] sSimilarTo = null; bool[] sSpliceAbove = null; double[] sSpliceHeight = null; int[] sColor = null;
                // A return code of 0 is treated as success. Heights are stored only where the
                // array is long enough and the value is positive.
                if (sap.Story.GetStories_2(ref simpleBaseEl, ref nStories, ref sName, ref sElev, ref sHeight,
                        ref sIsMaster, ref sSimilarTo, ref sSpliceAbove, ref sSpliceHeight, ref sColor) == 0 && sName != null)
                {
                    for (int i = 0; i < sName.Length; i++)
                        if (sHeight != null && i < sHeight.Length && sHeight[i] > 0) heightByStory[sName[i]] = sHeight[i];
                }
            }
            catch { }
        }
    }

    // --- Helpers ---
    private static string ResolveLang(ControlContext ctx)
    {
        // The language comes from the context text first, then from the "lang" input with a
        // default of "en". It is normalised to exactly "fr" or "en".
        string lang = (ctx.GetText("lang", "") ?? "").Trim();
        if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
        return CaText.IsFrench(lang) ? "fr" : "en";
    }

    /// <summary>
    /// Matching is by lowercase substring, checked in the order post, high, low. Any other text,
    /// including null or the "Normal (IE = 1.0)" default, yields the Normal factor.
    /// </summary>
    private static double ParseIE(string text)
    {
        string s = (text ?? "").ToLowerInvariant();
        if (s.Contains("post")) return CaSeismic.ImportanceFactorIE(CaImportanceCategory.PostDisaster);
        if (s.Contains("high")) return CaSeismic.ImportanceFactorIE(CaImportanceCategory.High);
        if (s.Contains("low")) return CaSeismic.ImportanceFactorIE(CaImportanceCategory.Low);
        return CaSeismic.ImportanceFactorIE(CaImportanceCategory.Normal);
    }

    // Make every load case and combination selected for display in the analysis output tables (SAP/ETABS API; best-effort).
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int n = 0; string[] lcs = null;
            // Cases and combinations are selected independently, so a failure to list one set does
            // not block the other unless an exception is thrown.
            if (sap.LoadCases.GetNameList(ref n, ref lcs, 0) == 0 && lcs != null && lcs.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref lcs);

            int nCombos = 0; string[] combos = null;
            if (sap.RespCombo.GetNameList(ref nCombos, ref combos) == 0 && combos != null && combos.Length > 0)
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);
        }
        catch { }
    }

    /// <summary>
    /// Returns null on any exception, so callers treat a failed read the same as a missing table.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try { return ctx.Etabs.GetTable(name); } catch { return null; }
    }

    /// <summary>
    /// Upper-cases the name and accepts "EQ", "SPEC", "SEIS" or "DRIFT" anywhere, or an "EX", "EY",
    /// "RS" or "SP" prefix. Example: "EQX" and "RSY" pass, while "DEAD" does not.
    /// </summary>
    private static bool LooksSeismic(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string u = caseName.ToUpperInvariant();
        return u.Contains("EQ") || u.StartsWith("EX") || u.StartsWith("EY")
            || u.Contains("SPEC") || u.StartsWith("RS") || u.StartsWith("SP")
            || u.Contains("SEIS") || u.Contains("DRIFT");
    }

    /// <summary>
    /// Exact header matches are tried for all candidates first. Only then is a case-insensitive
    /// substring match tried, in candidate order. It returns the table's actual column name, or
    /// null when nothing matches.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
            if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            var hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
