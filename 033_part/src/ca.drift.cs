/*
 * Runs a seismic interstorey-drift and P-Delta check on an analysed model and returns a pass,
 * warning or fail result with messages and tables. Run sets kN-m units, optionally analyses, and
 * reads the story, drift and story-force tables, then restores the user's units before any
 * calculation. Parameters are resolved from the control's parameters first and its inputs second.
 * For each direction it picks one seismic case, builds one DriftEntry per story, and scales the
 * elastic ratio by Rd*Ro/IE against the importance-based limit. It then fills each entry's
 * stability index from gravity loads and story shears, and adds summary messages, per-direction
 * tables, building separation and rounded result values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

public class CaDrift : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        bool fr = IsFrench(ctx);
        try
        {
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // The current units are saved so the finally block can restore them even if a table
            // read throws, leaving the user's unit setting unchanged.
            var prevUnits = sap.GetPresentUnits();
            // Table reads below happen while kN-m-C is active, so heights come back in metres and
            // forces in kN; the mm figures later are derived by multiplying metres by 1000.
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            List<StoryInfo> stories;
            Table table, forcesTable;
            try
            {
                // Analysis runs only when the option (default true) allows it and the model is not
                // locked; a locked model is taken as already analysed.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                // All load cases and combinations are selected for display first, so the database
                // tables read next contain rows for every case.
                SelectAllForOutput(sap);
                stories = ReadStories(ctx, sap);
                // SafeGetTable returns null instead of throwing, so a missing table is handled by
                // the null checks below rather than the outer catch.
                table = SafeGetTable(ctx, "Story Drifts");
                forcesTable = SafeGetTable(ctx, "Story Forces");
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }
            // Without drift rows there is nothing to check, so the control fails early.
            if (table == null || table.RowCount == 0)
            {
                return ControlResult.Failed(fr
                    ? "La table 'Story Drifts' est vide. Verifiez que le modele est analyse dans ETABS."
                    : "'Story Drifts' table is empty. Verify that the model has been analyzed in ETABS.");
            }

            // NBC 2020 parameters
            string province = (ctx.GetText("Province", "") ?? "").Trim();
            // When no Province parameter is given, the input value is used, with "NBC" as the
            // fallback; only "BC" changes the output later.
            if (province.Length == 0) province = (ctx.InputText("caProvince", "NBC") ?? "NBC").Trim();

            string seismicCategory = (ctx.GetText("SeismicCategory", "") ?? "").Trim();
            if (seismicCategory.Length == 0) seismicCategory = (ctx.InputText("caSeismicCategory", "SC3") ?? "SC3").Trim();
            // Guards against an input that exists but is blank, so the category always ends up
            // non-empty and upper-case for the SC comparisons below.
            if (seismicCategory.Length == 0) seismicCategory = "SC3";
            seismicCategory = seismicCategory.ToUpperInvariant();

            // If the parameter is absent, this default label parses to IE = 1.0.
            string importanceSel = ctx.GetText("ImportanceCategory", "Normal (IE = 1.0)");
            double ie = ParseIE(importanceSel);
            // Accept manual override if IE explicitly provided
            if (ctx.HasInput("caIE") && ctx.GetText("ImportanceCategory", "").Length == 0)
            {
                // The manual IE is used only when no ImportanceCategory text was given as a
                // parameter, so a label always wins over a typed number.
                ie = ctx.InputNumber("caIE", ie);
            }

            // Both flags also accept a numeric IE, so a manual IE of 1.5 counts as post-disaster
            // even though the default label says Normal; post-disaster is tested first when
            // choosing the limit.
            bool isPostDisaster = importanceSel.IndexOf("Post", StringComparison.OrdinalIgnoreCase) >= 0 || Math.Abs(ie - 1.5) < 0.01;
            bool isHighImportance = importanceSel.IndexOf("High", StringComparison.OrdinalIgnoreCase) >= 0 || Math.Abs(ie - 1.3) < 0.01;

            // CNBC 2020 Article 4.1.8.13 drift limit:
            //   0.025*hs for all other buildings (IE < 1.3)
            //   0.02*hs for High Importance (IE = 1.3)
            //   0.01*hs for Post-Disaster Importance (IE = 1.5)
            double driftLimit = isPostDisaster ? 0.01 :
                                isHighImportance ? 0.02 : 0.025;

            double rdX = ctx.GetNumber("RdX", 0);
            double roX = ctx.GetNumber("RoX", 0);
            double rdY = ctx.GetNumber("RdY", 0);
            double roY = ctx.GetNumber("RoY", 0);
            // A zero or negative parameter means "not set", and falls back to the input, with
            // defaults Rd = 3.5 and Ro = 1.6.
            if (rdX <= 0) rdX = ctx.InputNumber("caRdX", 3.5);
            if (roX <= 0) roX = ctx.InputNumber("caRoX", 1.6);
            if (rdY <= 0) rdY = ctx.InputNumber("caRdY", 3.5);
            if (roY <= 0) roY = ctx.InputNumber("caRoY", 1.6);

            // Inelastic multiplier = (Rd * Ro) / IE  (CNBC 2020 expression)
            double inelasticMultX = (rdX * roX) / ie;
            // Example: Rd 3.5, Ro 1.6, IE 1.0 gives 5.6, so an elastic ratio of 0.004 becomes
            // 0.0224 <= 0.025 and passes; with IE 1.3 the multiplier is about 4.31 and the limit
            // is 0.02.
            double inelasticMultY = (rdY * roY) / ie;

            // Story names match case-insensitively; a repeated name keeps the last height read.
            var storyHeightByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in stories) storyHeightByName[s.Name] = s.HeightM;

            string explicitDriftX = (ctx.GetText("DriftCaseX", "") ?? "").Trim();
            string explicitDriftY = (ctx.GetText("DriftCaseY", "") ?? "").Trim();
            string gravityCaseInput = (ctx.GetText("GravityCase", "") ?? "").Trim();

            // Each direction resolves its own drift case independently; an empty explicit name
            // triggers auto-detection inside ExtractStoryDrifts.
            var entriesX = ExtractStoryDrifts(table, storyHeightByName, isX: true, explicitCase: explicitDriftX, inelasticMult: inelasticMultX, limit: driftLimit);
            var entriesY = ExtractStoryDrifts(table, storyHeightByName, isX: false, explicitCase: explicitDriftY, inelasticMult: inelasticMultY, limit: driftLimit);

            // Failure requires both directions to be empty; a single missing direction only omits
            // its table and counts as zero.
            if (entriesX.Count == 0 && entriesY.Count == 0)
            {
                return ControlResult.Failed(fr
                    ? "Aucun deplacement inter-etage sismique n'a ete trouve dans 'Story Drifts'. Specifiez DriftCaseX / DriftCaseY."
                    : "No seismic interstorey drifts were found in 'Story Drifts'. Specify DriftCaseX / DriftCaseY.");
            }

            // P-Delta stability index theta_x extraction
            string usedGravity = "";
            // Maps each story to its largest absolute bottom P for one gravity case; usedGravity
            // stays "" when no case is found.
            var gravityP = ExtractGravityStoryLoads(forcesTable, gravityCaseInput, out usedGravity);
            // All entries of a direction share the chosen case, so the first entry's case name
            // selects the matching shear rows; with no entries the explicit name (possibly empty)
            // is passed and yields no shears.
            var seismicShearsX = ExtractSeismicStoryShears(forcesTable, entriesX.Count > 0 ? entriesX[0].CaseName : explicitDriftX, isX: true);
            var seismicShearsY = ExtractSeismicStoryShears(forcesTable, entriesY.Count > 0 ? entriesY[0].CaseName : explicitDriftY, isX: false);

            // Rd*Ro is passed without IE, while the entries already hold ratios scaled by
            // Rd*Ro/IE.
            ComputeTheta(entriesX, gravityP, seismicShearsX, rdX * roX);
            ComputeTheta(entriesY, gravityP, seismicShearsY, rdY * roY);

            double maxX = entriesX.Count > 0 ? entriesX.Max(e => e.InelasticRatio) : 0;
            double maxY = entriesY.Count > 0 ? entriesY.Max(e => e.InelasticRatio) : 0;
            double maxThetaX = entriesX.Count > 0 ? entriesX.Max(e => e.ThetaX) : 0;
            // ThetaX is the per-entry stability index, so the Y maximum also reads ThetaX from the
            // Y entries.
            double maxThetaY = entriesY.Count > 0 ? entriesY.Max(e => e.ThetaX) : 0;

            var failX = entriesX.Where(e => !e.PassDrift).Select(e => e.Story + " (X)").ToList();
            var failY = entriesY.Where(e => !e.PassDrift).Select(e => e.Story + " (Y)").ToList();
            // A story can fail both drift and P-Delta and then appears in two lists, so the
            // exceedance count in the FAIL message can exceed the number of stories.
            var pdeltaFail = entriesX.Where(e => e.ThetaX > 0.4).Select(e => e.Story + " (X)")
                .Concat(entriesY.Where(e => e.ThetaX > 0.4).Select(e => e.Story + " (Y)"))
                .ToList();

            // Summing each story's inelastic interstorey displacement gives a cumulative
            // deflection; stories with no known height add 0 mm.
            double sepX = entriesX.Sum(e => e.InelasticDispMm);
            double sepY = entriesY.Sum(e => e.InelasticDispMm);
            double adjacentDelta = ctx.GetNumber("AdjacentDeflectionMm", 0);
            double sepRequiredX = adjacentDelta > 0
                ? Math.Sqrt(sepX * sepX + adjacentDelta * adjacentDelta)
                : Math.Sqrt(2.0) * sepX;
            double sepRequiredY = adjacentDelta > 0
                ? Math.Sqrt(sepY * sepY + adjacentDelta * adjacentDelta)
                : Math.Sqrt(2.0) * sepY;

            // CNBC 2020 Article 4.1.8.23: enhanced elastic drift requirement
            // (0.005*hs with Rd*Ro = 1.0) applies to Post-Disaster (SC2-SC4) and
            // High Importance (SC3-SC4) buildings.
            bool sc2plus = seismicCategory == "SC2" || seismicCategory == "SC3" || seismicCategory == "SC4";
            bool sc3plus = seismicCategory == "SC3" || seismicCategory == "SC4";
            // Example: post-disaster in SC2 requires the check, while high importance in SC2 does
            // not and gets the INFO message further down instead.
            bool enhancedDriftRequired = (isPostDisaster && sc2plus) || (isHighImportance && sc3plus);
            bool isBC = province.Equals("BC", StringComparison.OrdinalIgnoreCase);

            // A theta between 0.10 and 0.40 does not fail; it only downgrades a passing result to
            // warning below.
            bool allPass = failX.Count == 0 && failY.Count == 0 && pdeltaFail.Count == 0;

            string msg;
            if (allPass)
            {
                msg = fr
                    ? string.Format(inv, "Deplacement inter-etage OK (max X = {0:0.0000}hs, max Y = {1:0.0000}hs <= {2:0.000}hs). Max theta_x = {3:0.000}.",
                                    maxX, maxY, driftLimit, Math.Max(maxThetaX, maxThetaY))
                    : string.Format(inv, "Interstorey drift PASS (max X = {0:0.0000}hs, max Y = {1:0.0000}hs <= {2:0.000}hs). Max theta_x = {3:0.000}.",
                                    maxX, maxY, driftLimit, Math.Max(maxThetaX, maxThetaY));
            }
            else
            {
                msg = fr
                    ? string.Format(inv, "Deplacement inter-etage / P-Delta NON CONFORME ({0} etage(s) hors limite; limite = {1:0.000}hs).",
                                    failX.Count + failY.Count + pdeltaFail.Count, driftLimit)
                    : string.Format(inv, "Interstorey drift / P-Delta FAIL ({0} story exceedance(s); limit = {1:0.000}hs).",
                                    failX.Count + failY.Count + pdeltaFail.Count, driftLimit);
            }

            var result = allPass ? ControlResult.Ok(msg) : ControlResult.Failed(msg);

            result.AddMessage(fr
                ? string.Format(inv, "Parametres CNBC 2020 art. 4.1.8.13: IE = {0:0.0}, limite = {1:0.000}hs, Rd*Ro/IE (X) = {2:0.00}, (Y) = {3:0.00}.", ie, driftLimit, inelasticMultX, inelasticMultY)
                : string.Format(inv, "NBC 2020 Cl. 4.1.8.13 parameters: IE = {0:0.0}, limit = {1:0.000}hs, Rd*Ro/IE (X) = {2:0.00}, (Y) = {3:0.00}.", ie, driftLimit, inelasticMultX, inelasticMultY));

            // P-Delta messages (CNBC 2020 Commentary J para 130)
            double maxThetaAny = Math.Max(maxThetaX, maxThetaY);
            // The missing-gravity branch is tested first, so no theta message is given when no P
            // values exist, since every theta is then 0.
            if (gravityP.Count == 0)
            {
                result.AddMessage(fr
                    ? "INFO (P-Delta, Commentaire J par. 130): Aucun cas gravitaire trouve dans 'Story Forces' pour calculer theta_x."
                    : "INFO (P-Delta, Commentary J para 130): No gravity case found in 'Story Forces' to compute theta_x.");
            }
            else if (maxThetaAny > 0.4)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "ECHEC (P-Delta, Commentaire J par. 130): theta_x max = {0:0.000} > 0.40 (instabilite potentielle — reconception requise; cas gravitaire '{1}').", maxThetaAny, usedGravity)
                    : string.Format(inv, "FAIL (P-Delta, Commentary J para 130): max theta_x = {0:0.000} > 0.40 (potential instability — redesign required; gravity case '{1}').", maxThetaAny, usedGravity));
            }
            else if (maxThetaAny > 0.10)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "AVERTISSEMENT (P-Delta, Commentaire J par. 130): theta_x max = {0:0.000} > 0.10 (cas gravitaire '{1}'). Inclure les effets P-Delta ou amplifier par (1 + theta_x) = {2:0.000}.", maxThetaAny, usedGravity, 1.0 + maxThetaAny)
                    : string.Format(inv, "WARNING (P-Delta, Commentary J para 130): max theta_x = {0:0.000} > 0.10 (gravity case '{1}'). Include P-Delta effects or amplify by (1 + theta_x) = {2:0.000}.", maxThetaAny, usedGravity, 1.0 + maxThetaAny));
                // Status is set to warning only when everything else passed; a failed result keeps
                // its failed state.
                if (allPass) result.Set("Status", "warning");
            }
            else
            {
                result.AddMessage(fr
                    ? string.Format(inv, "P-Delta OK (Commentaire J par. 130): theta_x max = {0:0.000} <= 0.10 (effets P-Delta negligeables; cas gravitaire '{1}').", maxThetaAny, usedGravity)
                    : string.Format(inv, "P-Delta OK (Commentary J para 130): max theta_x = {0:0.000} <= 0.10 (P-Delta effects negligible; gravity case '{1}').", maxThetaAny, usedGravity));
            }

            if (enhancedDriftRequired)
            {
                // Post-disaster buildings get the rarer hazard label in the message text.
                string tier = isPostDisaster ? "5% in 50 yr" : "10% in 50 yr";
                string req = fr
                    ? string.Format(inv, "EXIGENCE CNBC 2020 art. 4.1.8.23: Batiment d'importance {0} en {1} — verifier le comportement elastique (Rd*Ro = 1.3) et le deplacement inter-etage <= 0.005*hs (Rd*Ro = 1.0) sous l'alea {2}.",
                                      isPostDisaster ? "Protection civile" : "Elevee",
                                      seismicCategory, tier)
                    : string.Format(inv, "NBC 2020 Cl. 4.1.8.23 REQUIRED: {0} Importance building in {1} — verify elastic behaviour (Rd*Ro = 1.3) and interstorey drift <= 0.005*hs (Rd*Ro = 1.0) at {2} hazard level.",
                                    isPostDisaster ? "Post-Disaster" : "High",
                                    seismicCategory, tier);
                result.AddMessage(req);
                // The BC note is added only when the enhanced requirement applies and the province
                // is exactly "BC", compared case-insensitively.
                if (isBC)
                {
                    result.AddMessage(fr
                        ? "NOTE BCBC 2024 (Colombie-Britannique): Les exigences sismiques du BCBC 2024 s'appliquent aux permis deposes a compter du 10 mars 2025, incluant la modification BC de l'art. 4.1.8.23 sur la definition du comportement elastique (normes CSA 2024)."
                        : "BCBC 2024 NOTE (British Columbia): BCBC 2024 seismic provisions apply to permits submitted on/after March 10, 2025, including the BC-specific amendment to Cl. 4.1.8.23 defining 'behave elastically' with reference to 2024 CSA material standards.");
                }
            }
            else if (isHighImportance && seismicCategory == "SC2")
            {
                result.AddMessage(fr
                    ? "INFO (CNBC 2020 art. 4.1.8.23): Batiment d'importance elevee en SC2 — l'art. 4.1.8.23 s'applique en SC3-SC4 pour l'importance elevee (et en SC2-SC4 pour la protection civile)."
                    : "INFO (NBC 2020 Cl. 4.1.8.23): High Importance building in SC2 — Cl. 4.1.8.23 applies in SC3-SC4 for High Importance (and SC2-SC4 for Post-Disaster).");
            }

            // AddDriftTable adds nothing for a direction with no entries.
            AddDriftTable(result, entriesX, "X", driftLimit, fr);
            AddDriftTable(result, entriesY, "Y", driftLimit, fr);

            var sepTable = new ResultTable(fr ? "Separation entre batiments (SRSS) — CNBC 2020 art. 4.1.8.14"
                                              : "Building Separation (SRSS) — NBC 2020 Cl. 4.1.8.14",
                "Direction",
                fr ? "Deplacement inelastique cumule Delta_1 (mm)" : "Cumulative Inelastic Deflection Delta_1 (mm)",
                fr ? "Batiment adjacent Delta_2 (mm)" : "Adjacent Building Delta_2 (mm)",
                fr ? "Separation SRSS requise (mm)" : "Required SRSS Separation (mm)");
            // The adjacent column shows the assumed equal deflection when none was given, matching
            // the sqrt(2) formula above.
            sepTable.AddRow("X", sepX.ToString("0.0", inv), (adjacentDelta > 0 ? adjacentDelta : sepX).ToString("0.0", inv), sepRequiredX.ToString("0.0", inv));
            sepTable.AddRow("Y", sepY.ToString("0.0", inv), (adjacentDelta > 0 ? adjacentDelta : sepY).ToString("0.0", inv), sepRequiredY.ToString("0.0", inv));
            result.AddTable(sepTable);

            // These keyed values are rounded for reporting; the checks above used the unrounded
            // numbers.
            result.Set("caMaxDriftX", Math.Round(maxX, 5));
            result.Set("caMaxDriftY", Math.Round(maxY, 5));
            result.Set("caDriftLimit", driftLimit);
            result.Set("caMaxThetaX", Math.Round(maxThetaX, 4));
            result.Set("caMaxThetaY", Math.Round(maxThetaY, 4));
            result.Set("caSeparationMmX", Math.Round(sepRequiredX, 1));
            result.Set("caSeparationMmY", Math.Round(sepRequiredY, 1));
            result.Set("caEnhancedDriftRequired", enhancedDriftRequired);
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            // Any exception after the language is known becomes a failed result carrying the
            // exception message, so Run never throws to its caller.
            ctx.Log("Error in ca.drift: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle de deplacement: " : "Drift control failed: ") + ex.Message);
        }
    }

    private static void AddDriftTable(ControlResult result, List<DriftEntry> entries, string dir, double limit, bool fr)
    {
        // An empty direction produces no table at all rather than an empty one.
        if (entries.Count == 0) return;
        var inv = CultureInfo.InvariantCulture;
        var columns = new[]
        {
            fr ? "Etage" : "Story",
            fr ? "Cas" : "Load Case",
            "hs (m)",
            "delta_e / hs",
            "Delta / hs",
            fr ? "Limite" : "Limit",
            "theta_x",
            fr ? "Statut" : "Status"
        };
        var table = new ResultTable(fr ? "Deplacements inter-etages et P-Delta — Direction " + dir + " (CNBC 2020 4.1.8.13)"
                                       : "Interstorey Drifts & P-Delta — " + dir + " Direction (NBC 2020 Cl. 4.1.8.13)",
            columns);
        foreach (var e in entries)
        {
            string st;
            // Drift failure takes precedence over P-Delta in the status text, so one status is
            // shown per story even when both checks fail.
            if (!e.PassDrift) st = fr ? "ECHEC (derive)" : "FAIL (drift)";
            else if (e.ThetaX > 0.4) st = fr ? "ECHEC (P-Delta)" : "FAIL (P-Delta)";
            else if (e.ThetaX > 0.10) st = fr ? "OK (P-Delta > 0.10)" : "PASS (P-Delta > 0.10)";
            else st = fr ? "OK" : "PASS";
            // A height of 0 means the story name was not found in the story list, and theta shows
            // N/A when either P or V was missing, because ComputeTheta then stored 0.
            table.AddRow(e.Story, e.CaseName,
                e.HeightM > 0 ? e.HeightM.ToString("0.00", inv) : "N/A",
                e.ElasticRatio.ToString("0.00000", inv),
                e.InelasticRatio.ToString("0.00000", inv),
                limit.ToString("0.000", inv),
                (e.VxKn > 0 && e.PxKn > 0) ? e.ThetaX.ToString("0.000", inv) : "N/A",
                st);
        }
        result.AddTable(table);
    }

    private static bool IsFrench(ControlContext ctx)
    {
        // A lang parameter wins over the lang input; any value beginning with "fr", such as
        // "fr-CA", selects French and everything else selects English.
        string v = (ctx.GetText("lang", "") ?? "").Trim();
        if (v.Length == 0) v = (ctx.InputText("lang", "en") ?? "en").Trim();
        return v.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
    }

    // CNBC 2020 Tableau 4.1.8-1 importance factor (deflection)
    private static double ParseIE(string text)
    {
        // Tests run in order, so a label containing both "post" and "high" gives 1.5; a null or
        // unmatched label, such as "Normal (IE = 1.0)", gives 1.0.
        string lower = (text ?? "").ToLowerInvariant();
        if (lower.Contains("post")) return 1.5;
        if (lower.Contains("high")) return 1.3;
        if (lower.Contains("low")) return 0.8;
        return 1.0;
    }

    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int numCases = 0; string[] caseNames = null;
            // A return code of 0 together with a non-empty name list is required before selecting;
            // otherwise the display selection is left unchanged.
            if (sap.LoadCases.GetNameList(ref numCases, ref caseNames) == 0 && caseNames != null && caseNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            }
            int numCombos = 0; string[] comboNames = null;
            if (sap.RespCombo.GetNameList(ref numCombos, ref comboNames) == 0 && comboNames != null && comboNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);
            }
        }
        catch { }
    }

    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        // Every failure becomes null; callers treat null the same as an empty table.
        try { return ctx.Etabs.GetTable(name); } catch { return null; }
    }

    /// <summary>
    /// Holds one story's name and height in metres, used only to build the name-to-height lookup.
    /// </summary>
    private sealed class StoryInfo
    {
        public string Name;
        public double HeightM;
    }

    private static List<StoryInfo> ReadStories(ControlContext ctx, ETABSv1.cSapModel sap)
    {
        var stories = new List<StoryInfo>();
        try
        {
            // The "Story Definitions" table is tried first; the API story list is only a fallback
            // when the table gives no usable rows.
            var table = ctx.Etabs.GetTable("Story Definitions");
            if (table != null && table.RowCount > 0)
            {
                string nameCol = FindColumn(table, "Name", "Story");
                string heightCol = FindColumn(table, "Height", "Story Height");
                if (nameCol != null && heightCol != null)
                {
                    for (int i = 0; i < table.RowCount; i++)
                    {
                        string name = table.Get(i, nameCol).Trim();
                        double height = table.GetNumber(i, heightCol, 0);
                        // Rows with blank names or non-positive heights are skipped, so base-level
                        // rows with zero height never enter the lookup.
                        if (name.Length > 0 && height > 0)
                        {
                            stories.Add(new StoryInfo { Name = name, HeightM = height });
                        }
                    }
                }
            }
        }
        catch { }
        // The fallback runs both when the table is missing and when it produced no valid rows,
        // including failures swallowed by the catch above.
        if (stories.Count == 0)
        {
            try
            {
                double g = 0;
                int n = 0;
                string[] names = null;
                double[] elev = null, h = null;
                bool[] master = null; string[] similar = null; bool[] spliced = null;
                double[] colT = null; int[] colS = null;
                // Only the names and the per-story height array are used from this call; the other
                // out values are ignored.
                if (sap.Story.GetStories_2(ref g, ref n, ref names, ref elev, ref h, ref master, ref similar, ref spliced, ref colT, ref colS) == 0 && names != null)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Guards against a height array that is missing or shorter than the name
                        // array.
                        if (h != null && i < h.Length && h[i] > 0)
                        {
                            stories.Add(new StoryInfo { Name = names[i], HeightM = h[i] });
                        }
                    }
                }
            }
            catch { }
        }
        return stories;
    }

    /// <summary>
    /// One row of the drift table: the governing drift for a story in one direction and case, with
    /// the P-Delta inputs filled in later by ComputeTheta.
    /// </summary>
    private sealed class DriftEntry
    {
        public string Story;
        public string CaseName;
        public string Direction;
        public double ElasticRatio;     // delta_e / hs
        public double InelasticRatio;   // Delta_i / hs = ratio * (Rd*Ro / IE)
        public double HeightM;
        /// <summary>
        /// Example: an elastic ratio of 0.004 on a 3.5 m story gives 14 mm elastic, and with a
        /// multiplier of 5.6 gives 78.4 mm inelastic.
        /// </summary>
        public double ElasticDispMm;
        public double InelasticDispMm;
        public double PxKn;             // story gravity load (P)
        public double VxKn;             // seismic story shear (V)
        public double ThetaX;           // stability index
        /// <summary>
        /// Set when the entry is created or updated, by comparing the inelastic ratio with the
        /// limit passed to ExtractStoryDrifts.
        /// </summary>
        public bool PassDrift;
    }

    private static List<DriftEntry> ExtractStoryDrifts(Table t, Dictionary<string, double> heightByStory,
        bool isX, string explicitCase, double inelasticMult, double limit)
    {
        // Drift, story and case columns are required; a missing Direction column is tolerated, and
        // all rows are then treated as the target direction.
        string storyCol = FindColumn(t, "Story");
        string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string dirCol = FindColumn(t, "Direction");
        string driftCol = FindColumn(t, "Drift");
        if (storyCol == null || caseCol == null || driftCol == null)
        {
            return new List<DriftEntry>();
        }

        string targetDir = isX ? "X" : "Y";

        // Auto-detect the seismic drift case when not explicitly specified:
        // prefer seismic cases whose name mentions the target direction, otherwise
        // any seismic case; pick the one with the largest drift in that direction.
        string chosenCase = explicitCase;
        // Auto-detection only considers case names that LooksSeismic accepts, taking each case's
        // largest absolute drift in the target direction.
        if (string.IsNullOrEmpty(chosenCase))
        {
            var maxByCase = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < t.RowCount; i++)
            {
                string c = t.Get(i, caseCol).Trim();
                if (!LooksSeismic(c)) continue;
                string dir = dirCol != null ? t.Get(i, dirCol).Trim() : "";
                // Rows with a blank direction cell are kept, while rows in the other direction are
                // skipped.
                if (dir.Length > 0 && !dir.Equals(targetDir, StringComparison.OrdinalIgnoreCase)) continue;
                double d = Math.Abs(t.GetNumber(i, driftCol, 0));
                double existing;
                if (!maxByCase.TryGetValue(c, out existing) || d > existing) maxByCase[c] = d;
            }
            // Case names containing the direction letter are preferred: for X, "EQX" (or "EX")
            // beats a larger "EQY"; only when none matches is the overall largest seismic case
            // taken.
            var directional = maxByCase.Where(kv => kv.Key.IndexOf(targetDir, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (directional.Count > 0)
                chosenCase = directional.OrderByDescending(kv => kv.Value).First().Key;
            else if (maxByCase.Count > 0)
                chosenCase = maxByCase.OrderByDescending(kv => kv.Value).First().Key;
        }

        // No explicit case and no seismic case found means no entries for this direction.
        if (string.IsNullOrEmpty(chosenCase))
            return new List<DriftEntry>();

        // Filter rows to the chosen case + target direction, one entry per story
        var byStory = new Dictionary<string, DriftEntry>(StringComparer.OrdinalIgnoreCase);
        var storyOrder = new List<string>();
        for (int i = 0; i < t.RowCount; i++)
        {
            string c = t.Get(i, caseCol).Trim();
            if (!string.Equals(c, chosenCase, StringComparison.OrdinalIgnoreCase)) continue;
            // Without a Direction column the row is assumed to match, unlike the auto-detect loop,
            // which reads a blank.
            string dir = dirCol != null ? t.Get(i, dirCol).Trim() : targetDir;
            if (dir.Length > 0 && !dir.Equals(targetDir, StringComparison.OrdinalIgnoreCase)) continue;
            string story = t.Get(i, storyCol).Trim();
            if (story.Length == 0) continue;
            double d = Math.Abs(t.GetNumber(i, driftCol, 0));
            DriftEntry e;
            // The first row for a story creates the entry; a story missing from the height lookup
            // gets hs = 0, so its displacements are 0 while its ratios are still checked.
            if (!byStory.TryGetValue(story, out e))
            {
                double hs = 0;
                heightByStory.TryGetValue(story, out hs);
                double inelastic = d * inelasticMult;
                e = new DriftEntry
                {
                    Story = story,
                    CaseName = c,
                    Direction = targetDir,
                    ElasticRatio = d,
                    InelasticRatio = inelastic,
                    HeightM = hs,
                    ElasticDispMm = d * hs * 1000.0,
                    InelasticDispMm = inelastic * hs * 1000.0,
                    PassDrift = inelastic <= limit
                };
                byStory[story] = e;
                storyOrder.Add(story);
            }
            else
            {
                // Later rows for the same story, such as several points or steps, replace the
                // entry only when their drift is larger, so each story keeps its governing drift.
                if (d > e.ElasticRatio)
                {
                    e.ElasticRatio = d;
                    e.InelasticRatio = d * inelasticMult;
                    e.ElasticDispMm = d * e.HeightM * 1000.0;
                    e.InelasticDispMm = e.InelasticRatio * e.HeightM * 1000.0;
                    e.PassDrift = e.InelasticRatio <= limit;
                }
            }
        }
        // Entries come back in the order stories first appear in the table.
        return storyOrder.Select(s => byStory[s]).ToList();
    }

    private static Dictionary<string, double> ExtractGravityStoryLoads(Table t, string explicitCase, out string usedCase)
    {
        usedCase = "";
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // An empty dictionary here makes every theta 0 and triggers the "no gravity case" message
        // in Run.
        if (t == null || t.RowCount == 0) return result;
        string storyCol = FindColumn(t, "Story");
        string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string locCol = FindColumn(t, "Location");
        string pCol = FindColumn(t, "P");
        if (storyCol == null || caseCol == null || pCol == null) return result;
        // Distinct case names are gathered first so that the explicit or default gravity case can
        // be matched against them.
        var allCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.RowCount; i++)
        {
            string c = t.Get(i, caseCol).Trim();
            if (c.Length > 0) allCases.Add(c);
        }
        string selected = "";
        if (!string.IsNullOrEmpty(explicitCase))
        {
            // An explicit name is matched exactly first, then as a substring of a case name; a
            // name that matches nothing falls through to the automatic search.
            selected = allCases.FirstOrDefault(c => string.Equals(c, explicitCase, StringComparison.OrdinalIgnoreCase))
                    ?? allCases.FirstOrDefault(c => c.IndexOf(explicitCase, StringComparison.OrdinalIgnoreCase) >= 0) ?? "";
        }
        if (selected.Length == 0)
        {
            // Automatic choice order: a combination named with both "1.0D" and "0.5L", then a case
            // named exactly "DEAD", then any name containing "DEAD" that does not look seismic.
            string g = allCases.FirstOrDefault(c => c.ToUpperInvariant().Contains("1.0D") && c.ToUpperInvariant().Contains("0.5L"));
            if (g == null) g = allCases.FirstOrDefault(c => c.Equals("DEAD", StringComparison.OrdinalIgnoreCase))
                          ?? allCases.FirstOrDefault(c => c.ToUpperInvariant().Contains("DEAD") && !LooksSeismic(c)) ?? "";
            selected = g;
        }
        // When no gravity case can be chosen, usedCase stays "" and the result is empty.
        if (selected.Length == 0) return result;
        usedCase = selected;
        for (int i = 0; i < t.RowCount; i++)
        {
            string c = t.Get(i, caseCol).Trim();
            if (!string.Equals(c, selected, StringComparison.OrdinalIgnoreCase)) continue;
            // Only "Bottom" rows are used, so each story's load is read at its base; with no
            // Location column every row counts, and blank locations are accepted.
            string loc = locCol != null ? t.Get(i, locCol).Trim() : "Bottom";
            if (loc.Length > 0 && !loc.Equals("Bottom", StringComparison.OrdinalIgnoreCase)) continue;
            string story = t.Get(i, storyCol).Trim();
            double p = Math.Abs(t.GetNumber(i, pCol, 0));
            double existing;
            // The absolute value is taken and the largest value per story is kept, so duplicate
            // bottom rows cannot lower P.
            if (!result.TryGetValue(story, out existing) || p > existing) result[story] = p;
        }
        return result;
    }

    private static Dictionary<string, double> ExtractSeismicStoryShears(Table t, string caseName, bool isX)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // An empty case name yields no shears, which leaves theta at 0 for that direction.
        if (t == null || t.RowCount == 0 || string.IsNullOrEmpty(caseName)) return result;
        string storyCol = FindColumn(t, "Story");
        string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string locCol = FindColumn(t, "Location");
        // VX/VY are tried first, then V2/V3; FindColumn also falls back to a substring match.
        string vCol = isX ? FindColumn(t, "VX", "V2") : FindColumn(t, "VY", "V3");
        if (storyCol == null || caseCol == null || vCol == null) return result;
        for (int i = 0; i < t.RowCount; i++)
        {
            string caseCell = t.Get(i, caseCol).Trim();
            if (!string.Equals(caseCell, caseName, StringComparison.OrdinalIgnoreCase)) continue;
            string loc = locCol != null ? t.Get(i, locCol).Trim() : "Bottom";
            // Same bottom-of-story filtering as the gravity loads, so P and V are read at the same
            // location.
            if (loc.Length > 0 && !loc.Equals("Bottom", StringComparison.OrdinalIgnoreCase)) continue;
            string story = t.Get(i, storyCol).Trim();
            double v = Math.Abs(t.GetNumber(i, vCol, 0));
            double existing;
            // The largest absolute shear per story is kept across duplicate rows.
            if (!result.TryGetValue(story, out existing) || v > existing) result[story] = v;
        }
        return result;
    }

    private static void ComputeTheta(List<DriftEntry> entries, Dictionary<string, double> gravityP,
        Dictionary<string, double> storyShear, double rdRo)
    {
        // A non-positive Rd*Ro is replaced with 1.0 to avoid dividing by zero or by a negative
        // number.
        if (rdRo <= 0) rdRo = 1.0;

        foreach (var e in entries)
        {
            double P = 0;
            double V = 0;
            gravityP.TryGetValue(e.Story, out P);
            storyShear.TryGetValue(e.Story, out V);
            e.PxKn = P;
            e.VxKn = V;
            // Theta needs both a gravity load and a shear for the story; if either is missing it
            // is 0 and the table shows N/A.
            if (P > 0 && V > 0)
            {
                // theta_x = P * (Delta_x / h_x) / (Rd*Ro * V_x)
                e.ThetaX = (P * e.InelasticRatio) / (V * rdRo);
            }
            else
            {
                e.ThetaX = 0;
            }
        }
    }

    private static bool LooksSeismic(string caseName)
    {
        // Names are upper-cased so the tokens match in any case: "EQX" and "RSY" count as seismic,
        // "DEAD" does not.
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string c = caseName.ToUpperInvariant();
        return c.Contains("EQ") || c.StartsWith("EX") || c.StartsWith("EY") ||
               c.Contains("SPEC") || c.StartsWith("RS") || c.StartsWith("SP") ||
               c.Contains("SEIS") || c.Contains("DRIFT");
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // Exact column names are tried first, in candidate order.
        foreach (var c in candidates)
            if (t.Has(c)) return c;
        // Then each candidate in order is matched as a case-insensitive substring against the
        // table's columns, returning the first column that contains it; null means no candidate
        // matched at all.
        foreach (var cand in candidates)
        {
            string match = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }
}
