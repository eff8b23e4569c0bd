/*
 * Configures an ETABS model for Canadian design from control inputs and reports what it set up.
 * Run first unlocks the model and switches it to kN-m-C, then reads the inputs and derives the
 * seismic, snow and wind values. It then writes materials, load patterns, load combinations,
 * stiffness modifiers and the concrete design code into the model through the helper methods, in
 * that order. Those helpers talk to the model only through the shared cSapModel and skip or log
 * failures instead of throwing. Run then builds report tables and result keys from the values it
 * computed, and saves the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Plugins.Ca;
using Etabs.Sdk;
using ETABSv1;

public class CaAutoModel : IControl
{
    /// <summary>
    /// Outputs a bilingual ControlResult. Any exception that escapes the steps below ends in the
    /// outer catch and returns a failed result. Materials, patterns, combos and modifiers written
    /// before that point stay in the model.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Every number formatted into messages and tables uses the invariant culture, so decimals
        // always print with a point whatever the host locale is.
        var inv = CultureInfo.InvariantCulture;
        // The language is resolved before the try block, so the failure message in the outer catch
        // can also be in French.
        var lang = ResolveLang(ctx);
        var fr = CaText.IsFrench(lang);

        try
        {
            // All model edits below go through this one cSapModel instance.
            var sap = (cSapModel)ctx.Etabs.SapModel;

            // Unlock model if locked
            if (sap.GetModelIsLocked())
            {
                ctx.Log(fr ? "Deverrouillage du modele ETABS..." : "Unlocking ETABS model...");
                // The model is unlocked before any definitions are written, because ETABS refuses
                // edits to a locked model.
                sap.SetModelIsLocked(false);
            }

            // Canadian SI units (kN, m, C)
            sap.SetPresentUnits(eUnits.kN_m_C);
            ctx.Log(fr ? "Unites actives definies sur SI (kN-m-C)." : "Active model units set to Metric SI (kN-m-C).");

            // 1. Read Project Parameters
            var selectedJurisdiction = ProvincialProfile.Parse(ctx.GetText("Province", "National"));
            var profile = ProvincialProfile.Get(selectedJurisdiction);
            // ParseImportance maps free text to a category, and that category drives both the
            // seismic IE here and the snow/wind factor further down.
            var selectedImportance = ParseImportance(ctx.GetText("ImportanceCategory", "Normal"));
            double ie = CaSeismic.ImportanceFactorIE(selectedImportance);

            // Text inputs that fail to parse fall back to 35 MPa and 400 MPa. Only fy affects
            // which rebar grades get defined.
            double fc = ParseDouble(ctx.GetText("DefaultFcMpa", "35"), 35.0);
            double fy = ParseDouble(ctx.GetText("DefaultFyMpa", "400"), 400.0);

            var selectedSfrs = CaSeismic.GetSfrs(ParseSfrsId(ctx.GetText("Sfrs", "Ductile shear walls (Rd=3.5, Ro=1.6)")));

            // A height of zero or less from the inputs means the height is read from the model's
            // stories. heightMissing only records that the input gave none; the model may still
            // supply a value.
            double hn_m = ctx.GetNumber("BuildingHeightM", 0.0);
            bool heightMissing = false;
            if (hn_m <= 0.0)
            {
                hn_m = ReadBuildingHeightM(ctx, sap);
                heightMissing = true;
            }

            bool isRegular = ctx.GetBool("IsRegularStructure", true);

            // Seismic Sa Inputs
            double sa02 = ctx.GetNumber("Sa02", 0.45);
            double sa05 = ctx.GetNumber("Sa05", 0.35);
            double sa10 = ctx.GetNumber("Sa10", 0.20);
            double sa20 = ctx.GetNumber("Sa20", 0.10);
            double sa50 = ctx.GetNumber("Sa50", 0.035);
            double sa100 = ctx.GetNumber("Sa100", 0.015);

            // Negative spectral inputs are floored at zero, so every later ratio and product
            // starts from non-negative accelerations.
            sa02 = Math.Max(0.0, sa02);
            sa05 = Math.Max(0.0, sa05);
            sa10 = Math.Max(0.0, sa10);
            sa20 = Math.Max(0.0, sa20);
            sa50 = Math.Max(0.0, sa50);
            sa100 = Math.Max(0.0, sa100);

            // Snow Inputs
            bool includeSnow = ctx.GetBool("IncludeSnow", true);
            double ss = ctx.GetNumber("SsKpa", 2.0);
            ss = Math.Max(0.0, ss);
            double sr = ctx.GetNumber("SrKpa", 0.4);
            sr = Math.Max(0.0, sr);

            // The snow and wind shape coefficients are taken as given, with no clamping. Only Ss,
            // Sr and q are floored at zero.
            double cb = ctx.GetNumber("Cb", 0.8);
            double cw = ctx.GetNumber("Cw", 1.0);
            double cs = ctx.GetNumber("Cs", 1.0);
            double ca = ctx.GetNumber("Ca", 1.0);

            // Wind Inputs
            bool includeWind = ctx.GetBool("IncludeWind", true);
            double windQ = ctx.GetNumber("WindQKpa", 0.45);
            windQ = Math.Max(0.0, windQ);
            double ce = ctx.GetNumber("Ce", 1.0);
            double ct = ctx.GetNumber("Ct", 1.0);
            double cg = ctx.GetNumber("Cg", 2.0);
            double cp = ctx.GetNumber("Cp", 0.8);

            bool includeStorageBoost = ctx.GetBool("IncludeStorageBoost", false);

            // CSA RSA Additional Input Parameters
            bool generateCombos = ctx.GetBool("GenerateCombos", true);
            bool applyModifiers = ctx.GetBool("ApplyModifiers", true);
            // The axial ratio is kept within 0 to 1, so an input of 1.4 becomes 1.0 and -0.1
            // becomes 0.0 before it reaches ColumnAlphaC.
            double columnAxialRatio = Clamp(ctx.GetNumber("ColumnAxialRatio", 0.25), 0.0, 1.0);
            double wallGammaW = Math.Max(0.0, ctx.GetNumber("WallGammaW", 0.0));
            string cbType = ctx.GetText("CouplingBeamType", "Conventional (Ave=0.15, Ie=0.40)");
            // The coupling-beam choice is a case-insensitive substring test. Any text containing
            // "diagonal" selects the diagonal modifiers, and everything else, including the
            // default, is treated as conventional.
            bool isDiagonal = cbType.IndexOf("Diagonal", StringComparison.OrdinalIgnoreCase) >= 0;

            // 2. Define CSA Standard Quality Materials
            var matNames = DefineCanadianMaterials(sap, fy, ctx, fr);

            // 3. Compute Seismic Design Category
            double maxSa02 = Math.Max(sa02, sa05);
            double maxSa10 = sa10;

            double scaledSa_02 = ie * maxSa02;
            double scaledSa_10 = ie * maxSa10;

            var seismCat = CaSeismic.ClassifySeismicCategory(scaledSa_02, scaledSa_10);

            // Check SFRS permitted and height limits
            bool sfrsPermitted = selectedSfrs.IsPermitted(seismCat);
            double sfrsHeightLimit = selectedSfrs.HeightLimitM(seismCat);
            // When the height is still zero, the only check left is whether the SFRS is permitted
            // at all in the category; a height limit cannot be tested.
            bool heightOk = hn_m <= 0.0 ? sfrsPermitted : selectedSfrs.IsHeightCompliant(seismCat, hn_m);

            // Compute Empirical Period Ta
            double taEmpirical = hn_m > 0.0 ? CaSeismic.EmpiricalPeriodTa(selectedSfrs.PeriodType, hn_m) : 0.0;

            // Determine Mv and J using MvGroup and the S(0.2)/S(5.0) ratio
            double spectralRatio = sa50 > 1e-9 ? maxSa02 / sa50 : 20.0;
            // When Ta is 0, the lookup is given a period of 0.5 s. Mv and J are only reported here
            // and feed no load or combo.
            CaSeismic.LookupMvAndJ(selectedSfrs.MvGroup, spectralRatio, taEmpirical > 0.0 ? taEmpirical : 0.5, out double mvAt02, out double jAt02);

            // Determine analysis procedure
            bool esfpPermitted = IsEsfpPermitted(seismCat, isRegular, hn_m, taEmpirical);
            string analysisProcedure = esfpPermitted ? "ESFP Permitted (or Dynamic RSA)" : "Dynamic RSA Required (NBC 4.1.8.7)";
            string analysisProcedureFr = esfpPermitted ? "MSFE permise (ou analyse dynamique ASR)" : "Analyse dynamique ASR requise (CNB 4.1.8.7)";

            // 4. Resolve Ground Snow / Wind
            // Combined Snow load (ULS / SLS)
            double snowIs = ImportanceFactorSnowOrWindUls(selectedImportance);
            // This is the unfactored roof snow Ss·Cb·Cw·Cs·Ca. With the defaults it is 2.0 × 0.8 ×
            // 1 × 1 × 1 = 1.6 kPa.
            double psSp_unweighted = ss * cb * cw * cs * ca;
            // Rain load is capped at the snow term. With the defaults, min(0.4, 1.6) keeps 0.4, so
            // ULS = 1.0 × (1.6 + 0.4) = 2.0 kPa and SLS = 0.9 × 2.0 = 1.8 kPa.
            double srEffective = Math.Min(sr, psSp_unweighted);
            double snowUls = includeSnow ? snowIs * (psSp_unweighted + srEffective) : 0.0;
            double snowSls = includeSnow ? 0.9 * (psSp_unweighted + srEffective) : 0.0;

            // Combined Wind pressure (ULS / SLS)
            double windIw = ImportanceFactorSnowOrWindUls(selectedImportance);
            // With the defaults, q·Ce·Ct·Cg·Cp = 0.45 × 1 × 1 × 2 × 0.8 = 0.72 kPa at ULS for
            // Normal importance, and SLS = 0.75 × 0.72 = 0.54 kPa. Turning wind off zeroes both.
            double windUls = includeWind ? windIw * windQ * ce * ct * cg * cp : 0.0;
            double windSls = includeWind ? 0.75 * windQ * ce * ct * cg * cp : 0.0;

            // 5. Configure Load Patterns
            var ensuredPatterns = EnsureLoadPatterns(sap, includeSnow, includeWind, ctx);

            // 6. Auto Generate CSA/NBC Load Combinations
            int ulsCount = 0;
            int slsCount = 0;
            if (generateCombos)
            {
                // The counts stay zero when generation is switched off, and the report then shows
                // 0 ULS + 0 SLS.
                GenerateNbcLoadCombinations(sap, includeSnow, includeWind, includeStorageBoost, out ulsCount, out slsCount);
                ctx.Log(string.Format(inv, "Generated {0} ULS and {1} SLS NBC 2020 combinations.", ulsCount, slsCount));
            }

            // 7. Apply CSA Concrete Modifiers
            double alphaC = CaStiffness.ColumnAlphaC(columnAxialRatio * fc * 1000000.0, fc, 1000000.0);
            double resolvedGammaW = wallGammaW > 0.0 ? wallGammaW : selectedSfrs.Ro;
            double alphaW = CaStiffness.WallAlphaW(selectedSfrs.Rd, selectedSfrs.Ro, resolvedGammaW);

            // The conventional default gives Ave = 0.15 and Ie = 0.40. The diagonal choice gives
            // Ave = 0.45 and Ie = 0.25.
            double cbAve = isDiagonal ? 0.45 : 0.15;
            double cbIe = isDiagonal ? 0.25 : 0.40;

            // A fresh, all-zero instance is kept when modifiers are off. The counts are then never
            // read, because the table prints N/A instead.
            ModifierStats stats = new ModifierStats();
            if (applyModifiers)
            {
                stats = ApplyStiffnessModifiers(sap, alphaC, alphaW, cbAve, cbIe);
                ctx.Log(string.Format(inv, "Applied CSA A23.3 Table 21.1 modifiers: {0} beams, {1} columns, {2} coupling beams, {3} walls, {4} slabs.",
                    stats.Beams, stats.Columns, stats.CouplingBeams, stats.Walls, stats.Slabs));
            }

            // 8. Apply CSA A23.3-19 concrete building code
            bool codeApplied = false;
            try
            {
                // The ETABS API returns 0 on success, so any other return, or an exception, is
                // reported as "not confirmed" and as a warning row, not as a failure.
                var setRet = sap.DesignConcrete.SetCode("CSA A23.3-19");
                codeApplied = setRet == 0;
            }
            catch { codeApplied = false; }

            // 9. Build Result Report
            var result = ControlResult.Ok(fr
                ? string.Format(inv, "AutoModel canadien termine ({0}, {1}, Rd={2:0.0}, Ro={3:0.0}, IE={4:0.0}): {5} materiaux, {6} ULS + {7} SLS combinaisons, code CSA A23.3-19 {8}.",
                    profile.CodeNameFr, seismCat, selectedSfrs.Rd, selectedSfrs.Ro, ie, matNames.Count, ulsCount, slsCount, codeApplied ? "defini" : "non confirme")
                : string.Format(inv, "Canadian AutoModel complete ({0}, {1}, Rd={2:0.0}, Ro={3:0.0}, IE={4:0.0}): {5} materials, {6} ULS + {7} SLS combos, CSA A23.3-19 code {8}.",
                    profile.CodeNameEn, seismCat, selectedSfrs.Rd, selectedSfrs.Ro, ie, matNames.Count, ulsCount, slsCount, codeApplied ? "set" : "not confirmed"));

            // Add tables
            var criteria = new ResultTable(CaText.T(lang, "NBC 2020 Project & Seismic Criteria", "Criteres sismiques et de projet — CNB 2020"),
                CaText.T(lang, "Parameter", "Parametre"), CaText.T(lang, "Value", "Valeur"), CaText.T(lang, "Reference / Status", "Reference / Statut"));
            // Each row is written in the resolved language. The reference column carries the code
            // clause or a pass/fail/warning status.
            criteria.AddRow(CaText.T(lang, "Jurisdiction", "Juridiction"), fr ? profile.CodeNameFr : profile.CodeNameEn, fr ? profile.NotesFr : profile.NotesEn);
            criteria.AddRow(CaText.ImportanceCategory(lang), string.Format(inv, "{0} (IE = {1:0.0})", FormatImportance(selectedImportance, fr), ie), "NBC Table 4.1.2.1 & 4.1.8.5.-A");
            criteria.AddRow(CaText.SeismicCategory(lang), seismCat.ToString(), string.Format(inv, "IE*S(0.2) = {0:0.000}, IE*S(1.0) = {1:0.000} (Table 4.1.8.5.-B)", scaledSa_02, scaledSa_10));
            criteria.AddRow("SFRS", fr ? selectedSfrs.NameFr : selectedSfrs.NameEn, string.Format(inv, "Rd = {0:0.0}, Ro = {1:0.0} (Table 4.1.8.9)", selectedSfrs.Rd, selectedSfrs.Ro));
            // The pass/fail status is heightOk, so with no known height it simply reflects whether
            // the SFRS is permitted.
            criteria.AddRow(CaText.T(lang, "Building height hn / Limit", "Hauteur hn / Limite"), string.Format(inv, "{0:0.00} m / {1}", hn_m, FormatHeightLimit(sfrsHeightLimit, lang)), heightOk ? CaText.Pass(lang) : CaText.Fail(lang));
            criteria.AddRow(CaText.T(lang, "Empirical period Ta / Mv / J", "Periode empirique Ta / Mv / J"), string.Format(inv, "Ta = {0:0.000} s, Mv = {1:0.00}, J = {2:0.00}", taEmpirical, mvAt02, jAt02), "NBC 4.1.8.11.(3) & Table 4.1.8.11");
            criteria.AddRow(CaText.T(lang, "Analysis procedure", "Methode d'analyse"), fr ? analysisProcedureFr : analysisProcedure, "NBC 4.1.8.7");
            criteria.AddRow(CaText.T(lang, "Concrete design code", "Code de conception beton"), "CSA A23.3-19", codeApplied ? CaText.Pass(lang) : CaText.Warning(lang));
            result.AddTable(criteria);

            var spectrum = new ResultTable(CaText.T(lang, "Design Spectral Acceleration S(T) — NBC 2020 Table 4.1.8.4.-C", "Acceleration spectrale de calcul S(T) — CNB 2020 Tableau 4.1.8.4.-C"),
                "T (s)", "Sa(T, X) (g)", "S(T) (g)", "IE * S(T) (g)");
            // Only the 0.2 s row shows the enveloped value max(S(0.2), S(0.5)) in the S(T) column.
            // The other rows repeat the input Sa unchanged.
            spectrum.AddRow("0.2", sa02.ToString("0.000", inv), maxSa02.ToString("0.000", inv), (ie * maxSa02).ToString("0.000", inv));
            spectrum.AddRow("0.5", sa05.ToString("0.000", inv), sa05.ToString("0.000", inv), (ie * sa05).ToString("0.000", inv));
            spectrum.AddRow("1.0", sa10.ToString("0.000", inv), sa10.ToString("0.000", inv), (ie * sa10).ToString("0.000", inv));
            spectrum.AddRow("2.0", sa20.ToString("0.000", inv), sa20.ToString("0.000", inv), (ie * sa20).ToString("0.000", inv));
            spectrum.AddRow("5.0", sa50.ToString("0.000", inv), sa50.ToString("0.000", inv), (ie * sa50).ToString("0.000", inv));
            spectrum.AddRow("10.0", sa100.ToString("0.000", inv), sa100.ToString("0.000", inv), (ie * sa100).ToString("0.000", inv));
            result.AddTable(spectrum);

            var materialsTable = new ResultTable(CaText.T(lang, "Canadian Materials Defined (CSA A23.3-19 & CSA G30.18)", "Materiaux canadiens definis (CSA A23.3-19 et CSA G30.18)"),
                CaText.T(lang, "Material", "Materiau"), CaText.T(lang, "Type", "Type"), CaText.T(lang, "Strength (MPa)", "Resistance (MPa)"), "E (MPa)", CaText.T(lang, "Unit Weight (kN/m3)", "Poids volumique (kN/m3)"));

            // This mirrors the grades DefineCanadianMaterials creates, and Ec is recomputed the
            // same way for the table. The rows are listed whether or not each definition succeeded
            // in the model.
            var concreteRows = new[] { 30.0, 35.0, 40.0, 50.0 };
            foreach (var fpc in concreteRows)
            {
                string mat = "C" + ((int)fpc).ToString(inv);
                double ec_mpa = CaConcrete.Ec(fpc, 2400.0);
                materialsTable.AddRow(mat, CaText.T(lang, "Concrete", "Beton"), string.Format(inv, "f'c = {0:0}", fpc), ec_mpa.ToString("0", inv), "24.0");
            }
            materialsTable.AddRow("400W", CaText.T(lang, "Rebar (CSA G30.18)", "Armature (CSA G30.18)"), "fy = 400 / fu = 540", 200000.0.ToString("0", inv), "77.0");
            // The 500W row appears under the same fy >= 500 test that controls whether 500W is
            // defined.
            if (fy >= 500.0)
            {
                materialsTable.AddRow("500W", CaText.T(lang, "Rebar (CSA G30.18)", "Armature (CSA G30.18)"), "fy = 500 / fu = 650", 200000.0.ToString("0", inv), "77.0");
            }
            result.AddTable(materialsTable);

            var loadTable = new ResultTable(CaText.T(lang, "NBC 2020 Snow & Wind Loads", "Charges de neige et de vent — CNB 2020"),
                CaText.T(lang, "Load Type", "Type de charge"), CaText.T(lang, "Parameters", "Parametres"), "ULS (kPa)", "SLS (kPa)", CaText.T(lang, "Clause", "Article"));
            loadTable.AddRow(CaText.T(lang, "Specified Snow Load S", "Charge de neige specifiee S"),
                includeSnow ? string.Format(inv, "Is={0:0.00}, Ss={1:0.00}, Sr_eff={2:0.00}, Cb={3:0.00}, Cw={4:0.00}, Cs={5:0.00}, Ca={6:0.00}", snowIs, ss, srEffective, cb, cw, cs, ca) : CaText.T(lang, "Disabled", "Desactive"),
                includeSnow ? snowUls.ToString("0.00", inv) : CaText.NotApplicable(lang), includeSnow ? snowSls.ToString("0.00", inv) : CaText.NotApplicable(lang), "NBC 4.1.6.2");
            loadTable.AddRow(CaText.T(lang, "Specified Wind Pressure p", "Pression de vent specifiee p"),
                includeWind ? string.Format(inv, "Iw={0:0.00}, q={1:0.00}, Ce={2:0.00}, Ct={3:0.00}, Cg={4:0.00}, Cp={5:0.00}", windIw, windQ, ce, ct, cg, cp) : CaText.T(lang, "Disabled", "Desactive"),
                includeWind ? windUls.ToString("0.00", inv) : CaText.NotApplicable(lang), includeWind ? windSls.ToString("0.00", inv) : CaText.NotApplicable(lang), "NBC 4.1.7.3");
            result.AddTable(loadTable);

            var modifiersTable = new ResultTable(CaText.T(lang, "Effective Stiffness Modifiers — CSA A23.3-19 Table 21.1", "Modificateurs de rigidite effective — CSA A23.3-19 Tableau 21.1"),
                CaText.T(lang, "Element", "Element"), CaText.T(lang, "Flexural Ie / Ig", "Flexion Ie / Ig"), CaText.T(lang, "Axial / Shear", "Axial / Cisaillement"), CaText.T(lang, "Objects Updated", "Objets mis a jour"));
            // These flexural values restate the constants written in ApplyStiffnessModifiers, so
            // the two must be changed together.
            modifiersTable.AddRow(CaText.Beam(lang), 0.40.ToString("0.00", inv), "Ag = 1.00", applyModifiers ? stats.Beams.ToString(inv) : CaText.NotApplicable(lang));
            modifiersTable.AddRow(CaText.Column(lang), string.Format(inv, "{0:0.00} (alpha_c, Ps/f'cAg={1:0.00})", alphaC, columnAxialRatio), "Ag = 1.00", applyModifiers ? stats.Columns.ToString(inv) : CaText.NotApplicable(lang));
            // The wall row shows alpha_w for both flexure and axial, matching the wall modifier
            // array, which applies it to all six stiffness terms.
            modifiersTable.AddRow(CaText.ShearWall(lang), string.Format(inv, "{0:0.00} (alpha_w, gamma_w={1:0.00})", alphaW, resolvedGammaW), string.Format(inv, "Axe = {0:0.00} Ag", alphaW), applyModifiers ? stats.Walls.ToString(inv) : CaText.NotApplicable(lang));
            modifiersTable.AddRow(CaText.Slab(lang), 0.20.ToString("0.00", inv), "Ag = 1.00", applyModifiers ? stats.Slabs.ToString(inv) : CaText.NotApplicable(lang));
            modifiersTable.AddRow(CaText.CouplingBeam(lang), cbIe.ToString("0.00", inv), string.Format(inv, "Ave = {0:0.00} Ag ({1})", cbAve, isDiagonal ? "21.5.8.2" : "21.5.8.1"), applyModifiers ? stats.CouplingBeams.ToString(inv) : CaText.NotApplicable(lang));
            result.AddTable(modifiersTable);

            // Every name in the ensured list is reported, including patterns that already existed
            // or whose creation failed silently.
            result.AddMessage(fr
                ? string.Format(inv, "Cas de charge verifies: {0}. Combinaisons generees: {1} ULS (Tableau 4.1.3.2.-A) + {2} SLS (Tableau 4.1.3.4).", string.Join(", ", ensuredPatterns), ulsCount, slsCount)
                : string.Format(inv, "Load patterns ensured: {0}. Combinations generated: {1} ULS (Table 4.1.3.2.-A) + {2} SLS (Table 4.1.3.4).", string.Join(", ", ensuredPatterns), ulsCount, slsCount));

            // The note appears only when neither the input nor the model's stories gave a positive
            // height.
            if (heightMissing && hn_m <= 0.0)
            {
                result.AddMessage(fr
                    ? "NOTE: Aucune hauteur d'etage detectee dans le modele ETABS. Verifiez la limite de hauteur une fois la geometrie creee."
                    : "NOTE: No story height detected in ETABS model. Re-check SFRS height limit once story geometry is defined.");
            }

            if (!heightOk)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "AVERTISSEMENT (CNB Tableau 4.1.8.9): Le SFRS selectionne depasse la limite de hauteur ({0}) ou n'est pas permis en {1}.", FormatHeightLimit(sfrsHeightLimit, lang), seismCat)
                    : string.Format(inv, "WARNING (NBC Table 4.1.8.9): Selected SFRS exceeds height limit ({0}) or is not permitted in {1}.", FormatHeightLimit(sfrsHeightLimit, lang), seismCat));
                // Only the height/permission failure downgrades the status to warning. The Rd and
                // BC notes below stay informational.
                result.Set("Status", "warning");
            }

            if (selectedSfrs.Rd > 2.5)
            {
                result.AddMessage(fr
                    ? "NOTE (CSA A23.3-19 art. 21.2.7.1.1): Rd > 2.5 — armature soudable nuance W (CSA G30.18 400W/500W) obligatoire."
                    : "NOTE (CSA A23.3-19 Cl. 21.2.7.1.1): Rd > 2.5 — weldable Grade W reinforcement (CSA G30.18 400W/500W) is mandatory.");
            }

            if (profile.HasBc41823Amendment)
            {
                result.AddMessage(fr
                    ? "NOTE (BCBC 2024): Inclut la modification de la Colombie-Britannique a l'art. 4.1.8.23 (performance sismique amelioree)."
                    : "NOTE (BCBC 2024): Includes British Columbia amendment to Cl. 4.1.8.23 (enhanced seismic performance).");
            }

            result.Set("caProvince", selectedJurisdiction.ToString());
            result.Set("caImportance", selectedImportance.ToString());
            result.Set("caIE", ie);
            result.Set("caSC", seismCat.ToString());
            // caSC and caSeismicCategory carry the same value under two keys.
            result.Set("caSeismicCategory", seismCat.ToString());
            result.Set("caSfrs", selectedSfrs.NameEn);
            result.Set("caRd", selectedSfrs.Rd);
            result.Set("caRo", selectedSfrs.Ro);
            result.Set("caSa02", Math.Round(sa02, 4));
            result.Set("caSa05", Math.Round(sa05, 4));
            result.Set("caSa10", Math.Round(sa10, 4));
            result.Set("caSa20", Math.Round(sa20, 4));
            result.Set("caSa50", Math.Round(sa50, 4));
            result.Set("caSa100", Math.Round(sa100, 4));
            // Only the ULS snow and wind values are exported; the SLS values appear only in the
            // table.
            result.Set("caSnowKpa", Math.Round(snowUls, 3));
            result.Set("caWindKpa", Math.Round(windUls, 3));
            result.Set("caFcMpa", fc);
            result.Set("caFyMpa", fy);
            result.Set("caHeightM", Math.Round(hn_m, 3));
            result.Set("caAlphaC", Math.Round(alphaC, 3));
            result.Set("caAlphaW", Math.Round(alphaW, 3));
            result.Set("caAnalysisProcedure", esfpPermitted ? "ESFP" : "RSA");
            result.Set("caAutoModelOk", heightOk);
            // The story count comes from the wrapper, not from the GetStories_2 call used for the
            // height.
            result.Set("caAutoModelStories", ctx.Etabs.GetStories().Count);
            result.Set("lang", fr ? "fr" : "en");

            // Save model
            try
            {
                // A save failure is only logged, so the configured model and the result are still
                // returned.
                sap.File.Save("");
                ctx.Log("Saved Canadian-configured ETABS model.");
            }
            catch (Exception sex)
            {
                ctx.Log("Warning: could not save ETABS model: " + sex.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("Error in ca.automodel: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors de la configuration AutoModel: " : "AutoModel setup failed: ") + ex.Message);
        }
    }

    /// <summary>
    /// The "lang" value from GetText wins. Input text is consulted only when it is empty or
    /// whitespace, and anything CaText does not recognise as French becomes "en".
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        string li_ = (ctx.GetText("lang", "") ?? "").Trim();
        if (li_.Length == 0)
        {
            li_ = (ctx.InputText("lang", "en") ?? "en").Trim();
        }
        return CaText.IsFrench(li_) ? "fr" : "en";
    }

    /// <summary>
    /// The order of the tests matters. "Post" is checked before "high" and "low", and any text
    /// matching none of them, including null or empty, maps to Normal.
    /// </summary>
    private static CaImportanceCategory ParseImportance(string raw)
    {
        var t = (raw ?? "").Trim().ToLowerInvariant();
        if (t.Contains("post"))
            return CaImportanceCategory.PostDisaster;
        if (t.Contains("high"))
            return CaImportanceCategory.High;
        if (t.Contains("low"))
            return CaImportanceCategory.Low;
        return CaImportanceCategory.Normal;
    }

    private static string FormatImportance(CaImportanceCategory cat, bool fr)
    {
        switch (cat)
        {
            case CaImportanceCategory.Low: return fr ? "Faible" : "Low";
            case CaImportanceCategory.High: return fr ? "Elevee" : "High";
            case CaImportanceCategory.PostDisaster: return fr ? "Protection civile" : "Post-Disaster";
            default: return fr ? "Normale" : "Normal";
        }
    }

    /// <summary>
    /// This single factor is used at ULS for both snow and wind: 0.8, 1.0, 1.15 or 1.25 by
    /// category. The SLS values use fixed 0.9 and 0.75 factors in Run instead.
    /// </summary>
    private static double ImportanceFactorSnowOrWindUls(CaImportanceCategory cat)
    {
        switch (cat)
        {
            case CaImportanceCategory.Low: return 0.8;
            case CaImportanceCategory.High: return 1.15;
            case CaImportanceCategory.PostDisaster: return 1.25;
            default: return 1.0;
        }
    }

    /// <summary>
    /// The substring tests run from most specific to least. "partially coupled" must come before
    /// "coupled" because it contains it. The default text "Ductile shear walls (...)" matches no
    /// keyword and falls through to DuctileShearWall.
    /// </summary>
    private static CaSfrsId ParseSfrsId(string raw)
    {
        var t = (raw ?? "").ToLowerInvariant();
        if (t.Contains("two-way slab") || t.Contains("without beams"))
            return CaSfrsId.ConventionalTwoWaySlabWithoutBeams;
        // Within frames and walls, "moderately" and "conventional" pick the lower-ductility
        // variant, and the plain ductile system is the fallback.
        if (t.Contains("moment-resisting") || t.Contains("moment frame"))
        {
            if (t.Contains("moderately")) return CaSfrsId.ModeratelyDuctileMomentFrame;
            if (t.Contains("conventional")) return CaSfrsId.ConventionalMomentFrame;
            return CaSfrsId.DuctileMomentFrame;
        }
        if (t.Contains("partially coupled"))
        {
            if (t.Contains("moderately")) return CaSfrsId.ModeratelyDuctilePartiallyCoupledWall;
            return CaSfrsId.DuctilePartiallyCoupledWall;
        }
        if (t.Contains("coupled"))
        {
            if (t.Contains("moderately")) return CaSfrsId.ModeratelyDuctileCoupledWall;
            return CaSfrsId.DuctileCoupledWall;
        }
        if (t.Contains("moderately"))
            return CaSfrsId.ModeratelyDuctileShearWall;
        if (t.Contains("conventional"))
            return CaSfrsId.ConventionalShearWall;
        return CaSfrsId.DuctileShearWall;
    }

    /// <summary>
    /// SC1 and SC2 always allow ESFP. Otherwise regular buildings need hn &lt; 60 m and Ta &lt; 2
    /// s, and irregular ones need hn &lt; 20 m and Ta &lt; 0.5 s. With no known height (hn = 0, Ta
    /// = 0), both branches pass, so the method returns true.
    /// </summary>
    private static bool IsEsfpPermitted(CaSeismicCategory sc, bool isRegular, double hnMeters, double taSeconds)
    {
        if (sc == CaSeismicCategory.SC1 || sc == CaSeismicCategory.SC2)
            return true;
        if (isRegular && hnMeters < 60.0 && taSeconds < 2.0)
            return true;
        if (!isRegular && hnMeters < 20.0 && taSeconds < 0.5)
            return true;
        return false;
    }

    /// <summary>
    /// A limit of 0 or less means the system is not permitted, and +infinity means no limit. Any
    /// other value prints as whole metres, for example 60 → "60 m".
    /// </summary>
    private static string FormatHeightLimit(double limitM, string lang)
    {
        if (limitM <= 0.0) return CaText.NotPermitted(lang);
        if (double.IsPositiveInfinity(limitM)) return CaText.NoLimit(lang);
        return limitM.ToString("0", CultureInfo.InvariantCulture) + " m";
    }

    /// <summary>
    /// Concrete is written in kPa because the model is in kN-m: 35 MPa becomes 35,000 kPa, and Ec
    /// in MPa is multiplied by 1000. Each grade is defined in its own try, so one failure is logged
    /// and the rest still run. The returned list holds only the grades whose four calls all
    /// completed.
    /// </summary>
    private static List<string> DefineCanadianMaterials(cSapModel sap, double selectedFyMpa, ControlContext ctx, bool fr)
    {
        var matNames = new List<string>();
        var concreteRows = new[] { 30.0, 35.0, 40.0, 50.0 };

        foreach (var fpc in concreteRows)
        {
            string mat = "C" + ((int)fpc).ToString(CultureInfo.InvariantCulture);
            double fpc_kpa = fpc * 1000.0;
            double ec_mpa = CaConcrete.Ec(fpc, 2400.0);
            double ec_kpa = ec_mpa * 1000.0;

            try
            {
                sap.PropMaterial.SetMaterial(mat, eMatType.Concrete, -1, "CSA A23.3-19 Concrete", "");
                // Poisson's ratio is 0.2, the thermal coefficient is 1e-5, and the unit weight is
                // 24 kN/m3 for every concrete grade.
                sap.PropMaterial.SetMPIsotropic(mat, ec_kpa, 0.2, 0.00001, 0.0);
                sap.PropMaterial.SetWeightAndMass(mat, 1, 24.0, 0.0);
                sap.PropMaterial.SetOConcrete(mat, fpc_kpa, false, 0.0, 2, 4, 0.0022, 0.0035, 0.0, 0.0, 0.0);
                matNames.Add(mat);
            }
            catch (Exception ex)
            {
                ctx.Log("Warning defining concrete " + mat + ": " + ex.Message);
            }
        }

        // Define CSA G30.18 Grade 400W rebar
        try
        {
            sap.PropMaterial.SetMaterial("400W", eMatType.Rebar, -1, "CSA G30.18 Grade 400W", "");
            // E = 200,000,000 kPa is 200,000 MPa. The SetORebar strengths are Fy = 400, Fu = 540
            // and expected values 440 and 594 MPa, each expected value being 1.1 times its
            // nominal.
            sap.PropMaterial.SetMPIsotropic("400W", 200000000.0, 0.3, 0.0000117, 0.0);
            sap.PropMaterial.SetWeightAndMass("400W", 1, 77.0, 0.0);
            sap.PropMaterial.SetORebar("400W", 400000.0, 540000.0, 440000.0, 594000.0, 1, 1, 0.01, 0.09, false, 0.0);
            matNames.Add("400W");
        }
        catch (Exception ex)
        {
            ctx.Log("Warning defining rebar 400W: " + ex.Message);
        }

        // Define CSA G30.18 Grade 500W rebar
        if (selectedFyMpa >= 500.0)
        {
            try
            {
                sap.PropMaterial.SetMaterial("500W", eMatType.Rebar, -1, "CSA G30.18 Grade 500W", "");
                sap.PropMaterial.SetMPIsotropic("500W", 200000000.0, 0.3, 0.0000117, 0.0);
                sap.PropMaterial.SetWeightAndMass("500W", 1, 77.0, 0.0);
                // This uses the same 1.1 ratio for the expected strengths as 400W: 550 and 715
                // MPa.
                sap.PropMaterial.SetORebar("500W", 500000.0, 650000.0, 550000.0, 715000.0, 1, 1, 0.01, 0.08, false, 0.0);
                matNames.Add("500W");
            }
            catch (Exception ex)
            {
                ctx.Log("Warning defining rebar 500W: " + ex.Message);
            }
        }

        ctx.Log(fr ? "Materiaux canadiens definis: " + string.Join(", ", matNames) : "Canadian materials defined: " + string.Join(", ", matNames));
        return matNames;
    }

    /// <summary>
    /// Existing names are gathered case-insensitively first, so patterns already in the model are
    /// left as they are. If the name list cannot be read, the set stays empty and every pattern is
    /// attempted.
    /// </summary>
    private static List<string> EnsureLoadPatterns(cSapModel sap, bool includeSnow, bool includeWind, ControlContext ctx)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] names = null;
            var ret = sap.LoadPatterns.GetNameList(ref n, ref names);
            if (ret == 0 && names != null)
            {
                foreach (var nm in names)
                    existing.Add(nm);
            }
        }
        catch { }

        var ensured = new List<string>();

        // Canadian patterns: DEAD, SDL, LIVE, LIVE_STOR, SNOW, WIND_X, WIND_Y, EX, EY
        EnsurePattern(sap, existing, ensured, "DEAD", eLoadPatternType.Dead, 1.0);
        EnsurePattern(sap, existing, ensured, "SDL", eLoadPatternType.SuperDead, 0.0);
        EnsurePattern(sap, existing, ensured, "LIVE", eLoadPatternType.Live, 0.0);
        EnsurePattern(sap, existing, ensured, "LIVE_STOR", eLoadPatternType.Live, 0.0);  // Storage (non-reducible Live)

        // Snow and wind patterns are created only when those loads are enabled. The combo
        // generator drops or zeroes snow and wind terms under the same switches.
        if (includeSnow)
        {
            EnsurePattern(sap, existing, ensured, "SNOW", eLoadPatternType.Snow, 0.0);
        }
        if (includeWind)
        {
            EnsurePattern(sap, existing, ensured, "WIND_X", eLoadPatternType.Wind, 0.0);
            EnsurePattern(sap, existing, ensured, "WIND_Y", eLoadPatternType.Wind, 0.0);
        }

        EnsurePattern(sap, existing, ensured, "EX", eLoadPatternType.Quake, 0.0);
        EnsurePattern(sap, existing, ensured, "EY", eLoadPatternType.Quake, 0.0);

        ctx.Log("Ensured load patterns: " + string.Join(", ", ensured));
        return ensured;
    }

    /// <summary>
    /// The name is added to the ensured list whether it already existed, was just added, or failed
    /// to add. A failed Add is swallowed, and the name is not put into the existing set.
    /// </summary>
    private static void EnsurePattern(cSapModel sap, HashSet<string> existing, List<string> ensured, string name, eLoadPatternType type, double selfWtMult)
    {
        if (!existing.Contains(name))
        {
            try
            {
                sap.LoadPatterns.Add(name, type, selfWtMult, true);
                existing.Add(name);
            }
            catch { }
        }
        ensured.Add(name);
    }

    private static void GenerateNbcLoadCombinations(cSapModel sap, bool includeSnow, bool includeWind, bool includeStorageBoost, out int ulsCount, out int slsCount)
    {
        ulsCount = 0;
        slsCount = 0;
        // Existing combo names are collected so CreateSingleCombo knows which to delete before
        // re-adding. This makes a rerun replace the earlier combos rather than fail on duplicate
        // names.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] names = null;
            var ret = sap.RespCombo.GetNameList(ref n, ref names);
            if (ret == 0 && names != null)
            {
                foreach (var nm in names)
                    existing.Add(nm);
            }
        }
        catch { }

        var ulses = CaSeismic.GetUlsCombinations2020(includeStorageBoost);
        foreach (var c in ulses)
        {
            bool hasS = Math.Abs(c.S) > 1e-9;
            bool hasW = Math.Abs(c.W) > 1e-9;
            bool hasE = Math.Abs(c.E) > 1e-9;

            // A snow or wind combo is dropped when its load is disabled, unless it also has an
            // earthquake term. For earthquake combos only the disabled component is zeroed, so
            // those combos are still created.
            if (!hasE && hasS && !includeSnow) continue;
            if (!hasE && hasW && !includeWind) continue;

            double actualS = includeSnow ? c.S : 0.0;
            double actualW = includeWind ? c.W : 0.0;
            // Each table entry may expand into one or four model combos, so ulsCount counts model
            // combos, not table rows.
            ulsCount += CreateExpandedCombos(sap, existing, c.Name, c.D, c.L, actualS, actualW, c.E);
        }

        var slses = CaSeismic.GetSlsCombinations2020();
        foreach (var c in slses)
        {
            // SLS entries are dropped whenever they need a disabled snow or wind load. There is no
            // zeroing path here.
            if (Math.Abs(c.S) > 1e-9 && !includeSnow) continue;
            if (Math.Abs(c.W) > 1e-9 && !includeWind) continue;

            slsCount += CreateExpandedCombos(sap, existing, c.Name, c.D, c.L, c.S, c.W, 0.0);
        }

        // If every SLS entry was filtered out or failed, a single 1.0D + 1.0L combo named SLS-1 is
        // created so at least one service combination exists.
        if (slsCount == 0)
        {
            // Fallback basic SLS
            slsCount += CreateSingleCombo(sap, existing, "SLS-1", 1.0, 1.0, 0.0, null, 0.0);
        }
    }

    /// <summary>
    /// A nonzero wind factor takes precedence. A table entry carrying both wind and earthquake
    /// factors becomes only the four wind variants, named with suffixes _+WX, _-WX, _+WY and _-WY.
    /// The result is the number of combos actually created, from 0 to 4.
    /// </summary>
    private static int CreateExpandedCombos(cSapModel sap, HashSet<string> existingCombos, string baseName, double d, double l, double s, double w, double e)
    {
        int count = 0;
        if (Math.Abs(w) > 1e-9)
        {
            // Wind Plus/Minus X and Y
            count += CreateSingleCombo(sap, existingCombos, baseName + "_+WX", d, l, s, "WIND_X", w);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_-WX", d, l, s, "WIND_X", -w);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_+WY", d, l, s, "WIND_Y", w);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_-WY", d, l, s, "WIND_Y", -w);
        }
        else if (Math.Abs(e) > 1e-9)
        {
            // Earthquake Plus/Minus X and Y (RSA/ESFP)
            count += CreateSingleCombo(sap, existingCombos, baseName + "_+EX", d, l, s, "EX", e);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_-EX", d, l, s, "EX", -e);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_+EY", d, l, s, "EY", e);
            count += CreateSingleCombo(sap, existingCombos, baseName + "_-EY", d, l, s, "EY", -e);
        }
        else
        {
            // Single combo (Gravity only ULS / SLS)
            count += CreateSingleCombo(sap, existingCombos, baseName, d, l, s, null, 0.0);
        }
        return count;
    }

    /// <summary>
    /// Returns 1 once the combo is added, even if a later SetCaseList call fails without throwing.
    /// An exception anywhere returns 0. Because the shared set is updated, a name produced twice in
    /// one run deletes and replaces the first.
    /// </summary>
    private static int CreateSingleCombo(cSapModel sap, HashSet<string> existingCombos, string name, double d, double l, double s, string lateralCase, double lateralFactor)
    {
        try
        {
            if (existingCombos.Contains(name))
            {
                sap.RespCombo.Delete(name);
            }

            // The second argument 0 selects a linear additive combination.
            var ret = sap.RespCombo.Add(name, 0); // Linear additive
            if (ret != 0) return 0;
            existingCombos.Add(name);

            eCNameType typeInt = eCNameType.LoadCase;

            // Factors at or below 1e-9 in magnitude are left out, not added with zero. DEAD and
            // SDL share the dead factor, and LIVE and LIVE_STOR share the live factor.
            if (Math.Abs(d) > 1e-9)
            {
                sap.RespCombo.SetCaseList(name, ref typeInt, "DEAD", d);
                sap.RespCombo.SetCaseList(name, ref typeInt, "SDL", d);
            }
            if (Math.Abs(l) > 1e-9)
            {
                sap.RespCombo.SetCaseList(name, ref typeInt, "LIVE", l);
                sap.RespCombo.SetCaseList(name, ref typeInt, "LIVE_STOR", l);
            }
            if (Math.Abs(s) > 1e-9)
            {
                sap.RespCombo.SetCaseList(name, ref typeInt, "SNOW", s);
            }
            // Gravity-only combos pass a null case and a zero factor, so no lateral term is added.
            if (!string.IsNullOrEmpty(lateralCase) && Math.Abs(lateralFactor) > 1e-9)
            {
                sap.RespCombo.SetCaseList(name, ref typeInt, lateralCase, lateralFactor);
            }

            return 1;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Per-category counts of objects whose SetModifiers call returned 0, used only for the log and
    /// the modifier table.
    /// </summary>
    private sealed class ModifierStats
    {
        public int Beams;
        public int Columns;
        public int CouplingBeams;
        public int Walls;
        public int Slabs;
    }

    /// <summary>
    /// Frames are classified by design orientation. Columns get alphaC on I22 and I33, coupling
    /// beams get cbAve on shear and cbIe on flexure, and other beams get 0.40 on flexure. Frames
    /// with any other orientation are left untouched. Areas get alphaW as walls or 0.20 bending as
    /// floors. An exception in either loop ends that loop, and the counts so far are kept.
    /// </summary>
    private static ModifierStats ApplyStiffnessModifiers(cSapModel sap, double alphaC, double alphaW, double cbAve, double cbIe)
    {
        var stats = new ModifierStats();

        // 1. Frames: Beams and Columns
        try
        {
            int count = 0;
            string[] frameNames = null;
            var ret = sap.FrameObj.GetNameList(ref count, ref frameNames);
            if (ret == 0 && frameNames != null)
            {
                foreach (var name in frameNames)
                {
                    eFrameDesignOrientation desOrient = eFrameDesignOrientation.Other;
                    var rRet = sap.FrameObj.GetDesignOrientation(name, ref desOrient);
                    if (rRet == 0)
                    {
                        if (desOrient == eFrameDesignOrientation.Column)
                        {
                            // Only the two flexural inertia terms are reduced; area, shear,
                            // torsion, mass and weight stay at 1.0.
                            double[] modifiers = new double[8] { 1.0, 1.0, 1.0, 1.0, alphaC, alphaC, 1.0, 1.0 };
                            var setRet = sap.FrameObj.SetModifiers(name, ref modifiers, eItemType.Objects);
                            if (setRet == 0) stats.Columns++;
                        }
                        else if (desOrient == eFrameDesignOrientation.Beam)
                        {
                            string props = "";
                            string sAuto = "";
                            sap.FrameObj.GetSection(name, ref props, ref sAuto);
                            // A beam is treated as coupling if either its object name or its
                            // section name matches the coupling patterns.
                            bool isCoupling = IsCouplingBeamName(name) || IsCouplingBeamName(props);

                            if (isCoupling)
                            {
                                // Coupling Beam Modifiers (Table 21.1 & Cl 21.5.8.1/8.2)
                                // [Area, AS2, AS3, Torsion, I22, I33, Mass, Weight]
                                double[] modifiers = new double[8] { 1.0, cbAve, cbAve, 1.0, cbIe, cbIe, 1.0, 1.0 };
                                var setRet = sap.FrameObj.SetModifiers(name, ref modifiers, eItemType.Objects);
                                if (setRet == 0) stats.CouplingBeams++;
                            }
                            else
                            {
                                // Conventional Beam (Ie = 0.40, Ave = 1.00)
                                double[] modifiers = new double[8] { 1.0, 1.0, 1.0, 1.0, 0.40, 0.40, 1.0, 1.0 };
                                var setRet = sap.FrameObj.SetModifiers(name, ref modifiers, eItemType.Objects);
                                if (setRet == 0) stats.Beams++;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // 2. Areas: Walls and Slabs
        try
        {
            int count = 0;
            string[] areaNames = null;
            var ret = sap.AreaObj.GetNameList(ref count, ref areaNames);
            if (ret == 0 && areaNames != null)
            {
                foreach (var name in areaNames)
                {
                    eAreaDesignOrientation desOrient = eAreaDesignOrientation.Other;
                    var rRet = sap.AreaObj.GetDesignOrientation(name, ref desOrient);
                    if (rRet == 0)
                    {
                        if (desOrient == eAreaDesignOrientation.Wall)
                        {
                            // Walls modifiers based on axial demand-to-capacity ratio alpha_w
                            double[] modifiers = new double[10] { alphaW, alphaW, alphaW, alphaW, alphaW, alphaW, 1.0, 1.0, 1.0, 1.0 };
                            var setRet = sap.AreaObj.SetModifiers(name, ref modifiers, eItemType.Objects);
                            if (setRet == 0) stats.Walls++;
                        }
                        else if (desOrient == eAreaDesignOrientation.Floor)
                        {
                            double ie_slab = 0.20; // CSA A23.3-19 Table 21.1 (Slabs)
                            // Only the three bending terms are reduced to 0.20, so the slab keeps
                            // full in-plane membrane stiffness.
                            double[] modifiers = new double[10] { 1.0, 1.0, 1.0, ie_slab, ie_slab, ie_slab, 1.0, 1.0, 1.0, 1.0 };
                            var setRet = sap.AreaObj.SetModifiers(name, ref modifiers, eItemType.Objects);
                            if (setRet == 0) stats.Slabs++;
                        }
                    }
                }
            }
        }
        catch { }

        return stats;
    }

    /// <summary>
    /// The match is case-insensitive. For example "cb12" starts with CB, "B_CB3" contains _CB, and
    /// "Linteau-2" contains LINTEAU, so all three match, while "BEAM1" does not. Null or blank
    /// names never match.
    /// </summary>
    private static bool IsCouplingBeamName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var upper = name.ToUpperInvariant();
        return upper.Contains("COUP") || upper.Contains("SPANDREL") || upper.Contains("LINTEAU") || upper.StartsWith("CB", StringComparison.Ordinal) || upper.Contains("_CB");
    }

    /// <summary>
    /// The height is the sum of the positive story heights from the "Story Definitions" table. The
    /// column used is "Height" if present, otherwise the first column whose name contains "height".
    /// If that yields nothing, the stories API is tried, and 0 is returned when both give no
    /// positive sum.
    /// </summary>
    private static double ReadBuildingHeightM(ControlContext ctx, cSapModel sap)
    {
        try
        {
            var storyTable = ctx.Etabs.GetTable("Story Definitions");
            if (storyTable != null && storyTable.RowCount > 0)
            {
                string heightCol = storyTable.Has("Height") ? "Height" : storyTable.Columns.FirstOrDefault(c => c.IndexOf("Height", StringComparison.OrdinalIgnoreCase) >= 0);
                if (heightCol != null)
                {
                    double sum = 0.0;
                    for (int r = 0; r < storyTable.RowCount; r++)
                    {
                        // Missing or non-positive cells are skipped, so one blank row does not
                        // zero the total.
                        double h = storyTable.GetNumber(r, heightCol, 0.0);
                        if (h > 0.0)
                            sum += h;
                    }
                    if (sum > 0.0) return sum;
                }
            }
        }
        catch { }

        try
        {
            double baseElevation = 0.0;
            int n = 0;
            string[] names = null;
            double[] storyElevations = null;
            double[] storyHeights = null;
            bool[] isMasterStory = null;
            string[] similarToStory = null;
            bool[] spliceAbove = null;
            double[] spliceHt = null;
            int[] color = null;

            // Only the storyHeights array is used; the other out arrays are required by the call's
            // signature.
            var ret = sap.Story.GetStories_2(ref baseElevation, ref n, ref names, ref storyElevations, ref storyHeights, ref isMasterStory, ref similarToStory, ref spliceAbove, ref spliceHt, ref color);
            if (ret == 0 && storyHeights != null && storyHeights.Length > 0)
            {
                double sum = 0.0;
                for (int i = 0; i < storyHeights.Length; i++)
                {
                    if (storyHeights[i] > 0.0) sum += storyHeights[i];
                }
                if (sum > 0.0) return sum;
            }
        }
        catch { }

        return 0.0;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, so "35" gives 35 and "1,000" gives
    /// 1000, while "abc", null or empty returns the fallback.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
            return v;
        return fallback;
    }

    /// <summary>
    /// Bounds are inclusive. Both tests are false for NaN, so NaN is returned as is.
    /// </summary>
    private static double Clamp(double val, double min, double max)
    {
        if (val < min) return min;
        if (val > max) return max;
        return val;
    }
}
