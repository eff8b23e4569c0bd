/*
 * Compares the dynamic base shear of an ETABS model with the static equivalent base shear and
 * reports the scale-up factor needed in each direction. Run switches the model to kN_m_C units
 * and, if allowed, runs the analysis. It then selects every load case for display, classifies the
 * cases as static seismic or response spectrum, and reads the Base Reactions table, restoring the
 * user's units in a finally block. ReadBaseReactions collapses the table to one row per case, and
 * ResolveCase picks the static and dynamic case for X and for Y. The factors then raise Vd to 0.8
 * V or 1.0 V, and the outcome is returned in French or English as a summary, a two-row table and
 * numeric result keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Every helper is static and all working data lives in locals of Run, so an instance holds no
/// state between runs.
/// </summary>
public class CaSeismicScale : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        // The language is chosen before the try block so the catch handler can also answer in the
        // user's language.
        bool fr = IsFrench(ctx);

        try
        {
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // Force the model into kN_m_C so every reaction is reported in a single
            // known unit regardless of how the user had ETABS configured. Restore once read.
            var savedUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

            List<ReactionRow> rows;
            // Classify load cases so we can separate the static equivalent lateral
            // cases from the response spectrum (dynamic) cases in the database.
            var staticSeismicCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both sets ignore case so that names taken from the load case list match names read
            // from the reactions table.
            var rsaCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The analysis is skipped when the RunAnalysisIfNeeded setting is false (it
                // defaults to true) or when the model is locked.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Select every load case for display before base reactions are read.
                SelectAllForOutput(sap);

                // Classification only fills the two sets. A failure inside it is swallowed, and
                // ResolveCase then relies on its name heuristics alone.
                ClassifyLoadCases(sap, staticSeismicCases, rsaCases);

                // The table is read while kN_m_C is active, which is what the "kN" labels in the
                // result table assume.
                rows = ReadBaseReactions(ctx);
            }
            finally
            {
                // Running in finally restores the user's units even when the analysis, the
                // selection or the table read throws.
                sap.SetPresentUnits(savedUnits);
            }

            // With no reaction rows nothing can be resolved, so the control fails here instead of
            // reporting four missing cases.
            if (rows.Count == 0)
            {
                return ControlResult.Failed(fr
                    ? "La table 'Base Reactions' est vide. Verifiez que le modele est analyse dans ETABS."
                    : "'Base Reactions' table is empty. Verify that the model has been analyzed in ETABS.");
            }

            // Scaling regime: 0.8 V regular, 1.0 V irregular (NBC 2020 4.1.8.12.(8)-(9))
            bool requiresDynamic = ctx.GetBool("RequiresDynamicIrregular", false);
            // Either the setting or the caRequiresDynamic input selects the 1.0 V regime. The
            // input cannot switch it off once the setting is true.
            if (!requiresDynamic && ctx.HasInput("caRequiresDynamic") &&
                ConvertToBool(ctx.Input("caRequiresDynamic")))
            {
                requiresDynamic = true;
            }
            double targetRatio = requiresDynamic ? 1.00 : 0.80;

            // A blank name means automatic detection in ResolveCase. A name matches exactly first,
            // otherwise as a substring.
            string staticCaseX = (ctx.GetText("StaticCaseX", "") ?? "").Trim();
            string staticCaseY = (ctx.GetText("StaticCaseY", "") ?? "").Trim();
            string dynamicCaseX = (ctx.GetText("DynamicCaseX", "") ?? "").Trim();
            string dynamicCaseY = (ctx.GetText("DynamicCaseY", "") ?? "").Trim();

            ReactionRow sx = ResolveCase(rows, staticCaseX, isX: true, isStatic: true, staticSeismic: staticSeismicCases, rsa: rsaCases);
            ReactionRow sy = ResolveCase(rows, staticCaseY, isX: false, isStatic: true, staticSeismic: staticSeismicCases, rsa: rsaCases);
            ReactionRow dx = ResolveCase(rows, dynamicCaseX, isX: true, isStatic: false, staticSeismic: staticSeismicCases, rsa: rsaCases);
            ReactionRow dy = ResolveCase(rows, dynamicCaseY, isX: false, isStatic: false, staticSeismic: staticSeismicCases, rsa: rsaCases);

            // When no static case is found, V comes from the caVxStatic / caVyStatic inputs,
            // defaulting to 0. A missing dynamic case always gives Vd = 0.
            double V_x = sx != null ? sx.Fx : ctx.InputNumber("caVxStatic", 0d);
            double V_y = sy != null ? sy.Fy : ctx.InputNumber("caVyStatic", 0d);
            double Vd_x = dx != null ? dx.Fx : 0d;
            double Vd_y = dy != null ? dy.Fy : 0d;

            // A label pointing to the code-formula V is shown only when a supplied fallback value
            // is positive. Otherwise the label is N/A.
            string sxName = sx != null ? sx.CaseName : (V_x > 0d ? "V (cl. 4.1.8.11)" : "N/A");
            string syName = sy != null ? sy.CaseName : (V_y > 0d ? "V (cl. 4.1.8.11)" : "N/A");
            string dxName = dx != null ? dx.CaseName : "N/A";
            string dyName = dy != null ? dy.CaseName : "N/A";

            // Example: V_x = 1000 kN in the regular regime gives target 800. Vd_x = 600 then gives
            // factor 800 / 600 = 1.3333 and a scaled Vd of 800. Vd_x = 900 gives factor 1.0. Vd_x
            // = 0 gives factor 0, which is the marker for missing data.
            double target_x = targetRatio * V_x;
            double target_y = targetRatio * V_y;

            // CNBC 2020 4.1.8.12.(8): scale factor = (target / Vd) — never below 1.0
            double factor_x = (V_x > 0d && Vd_x > 0d) ? (Vd_x < target_x ? target_x / Vd_x : 1.0) : 0d;
            double factor_y = (V_y > 0d && Vd_y > 0d) ? (Vd_y < target_y ? target_y / Vd_y : 1.0) : 0d;

            // Dynamic base shear after applying the scale factor
            double adjVd_x = factor_x > 0d ? Vd_x * factor_x : Vd_x;
            double adjVd_y = factor_y > 0d ? Vd_y * factor_y : Vd_y;

            // A single missing value in either direction flags the whole check as incomplete, even
            // if the other direction resolved.
            bool missingData = V_x <= 0d || V_y <= 0d || Vd_x <= 0d || Vd_y <= 0d;
            // The small tolerance keeps a factor that is 1.0 up to rounding from being reported as
            // a required scale-up.
            bool needsScaling = factor_x > 1.0001 || factor_y > 1.0001;

            string regime = requiresDynamic
                ? (fr
                    ? "1.0 V — structure irreguliere exigeant une analyse dynamique (art. 4.1.8.12.(9) & 4.1.8.7)"
                    : "1.0 V — irregular structure requiring dynamic analysis (Cl. 4.1.8.12.(9) & 4.1.8.7)")
                : (fr
                    ? "0.8 V — structure reguliere (art. 4.1.8.12.(8))"
                    : "0.8 V — regular structure (Cl. 4.1.8.12.(8))");

            string summary;
            // Missing data takes priority over scaling, so no factors appear in the summary when
            // any value is missing.
            if (missingData)
            {
                summary = fr
                    ? "Mise a l'echelle sismique incomplete : certains cas statiques ou dynamiques sont introuvables dans 'Base Reactions'."
                    : "Seismic scaling incomplete: one or more static or dynamic load cases were not found in 'Base Reactions'.";
            }
            else if (needsScaling)
            {
                summary = string.Format(inv,
                    fr
                        ? "Facteurs de majoration requis ({0:0.0}V): X = {1:0.000}, Y = {2:0.000} (majoration uniquement, CNBC 2020 4.1.8.12.(8)-(9))."
                        : "Scale-up factors required ({0:0.0}V): X = {1:0.000}, Y = {2:0.000} (scale up only, NBC 2020 Cl. 4.1.8.12.(8)-(9)).",
                    targetRatio, factor_x, factor_y);
            }
            else
            {
                // The percentages are Vd / V. For example, Vd = 900 and V = 1000 reads 90.0%.
                summary = string.Format(inv,
                    fr
                        ? "Vd >= {0:0.0}V dans les deux directions (X: {1:0.0}%, Y: {2:0.0}%). Aucune majoration requise (facteur = 1.000)."
                        : "Vd >= {0:0.0}V in both directions (X: {1:0.0}%, Y: {2:0.0}%). No scale-up required (factor = 1.000).",
                    targetRatio,
                    V_x > 0d ? (Vd_x / V_x) * 100d : 0d,
                    V_y > 0d ? (Vd_y / V_y) * 100d : 0d);
            }

            // The result is built as Ok in every branch. The warning or pass outcome is carried by
            // the "Status" key set below.
            var result = ControlResult.Ok(summary);
            result.AddMessage((fr ? "Regle appliquee : " : "Applied scaling rule: ") + regime);

            var table = new ResultTable(
                fr ? "Mise a l'echelle de l'effort tranchant dynamique — CNBC 2020 art. 4.1.8.12.(8)-(9)"
                   : "Dynamic Base Shear Scaling — NBC 2020 Cl. 4.1.8.12.(8)-(9)",
                "Direction", fr ? "Cas statique / dynamique" : "Static / Dynamic Case", "V (kN)", "Vd (kN)", "Vd / V",
                string.Format(inv, "{0:0.0} * V (kN)", targetRatio),
                fr ? "Facteur requis" : "Required Scale Factor",
                fr ? "Vd ajuste (kN)" : "Scaled Vd (kN)",
                fr ? "Statut" : "Status");

            // Each cell shows N/A when the value it depends on is not positive, so absent cases
            // never print as 0.0.
            table.AddRow("X", sxName + " / " + dxName,
                V_x > 0d ? V_x.ToString("0.0", inv) : "N/A",
                Vd_x > 0d ? Vd_x.ToString("0.0", inv) : "N/A",
                (V_x > 0d && Vd_x > 0d) ? (Vd_x / V_x).ToString("0.000", inv) : "N/A",
                V_x > 0d ? target_x.ToString("0.0", inv) : "N/A",
                factor_x > 0d ? factor_x.ToString("0.0000", inv) : "N/A",
                factor_x > 0d ? adjVd_x.ToString("0.0", inv) : "N/A",
                ScaleStatus(V_x, Vd_x, target_x, factor_x, fr));

            table.AddRow("Y", syName + " / " + dyName,
                V_y > 0d ? V_y.ToString("0.0", inv) : "N/A",
                Vd_y > 0d ? Vd_y.ToString("0.0", inv) : "N/A",
                (V_y > 0d && Vd_y > 0d) ? (Vd_y / V_y).ToString("0.000", inv) : "N/A",
                V_y > 0d ? target_y.ToString("0.0", inv) : "N/A",
                factor_y > 0d ? factor_y.ToString("0.0000", inv) : "N/A",
                factor_y > 0d ? adjVd_y.ToString("0.0", inv) : "N/A",
                ScaleStatus(V_y, Vd_y, target_y, factor_y, fr));

            result.AddTable(table);

            if (missingData)
            {
                result.AddMessage(fr
                    ? "AVERTISSEMENT: Specifiez les noms des cas (StaticCaseX/Y, DynamicCaseX/Y) si la detection automatique n'a pas trouve vos cas sismiques."
                    : "WARNING: Specify load case names (StaticCaseX/Y, DynamicCaseX/Y) if auto-detection did not find your seismic cases.");
                result.Set("Status", "warning");
            }
            else if (needsScaling)
            {
                result.AddMessage(fr
                    ? "ACTION REQUISE: Appliquez les facteurs de majoration ci-dessus aux cas de spectre de reponse dans ETABS (CNBC 2020 4.1.8.12.(8)-(9))."
                    : "ACTION REQUIRED: Apply the scale-up factors above to the response spectrum cases in ETABS (NBC 2020 Cl. 4.1.8.12.(8)-(9)).");
                result.Set("Status", "warning");
            }
            else
            {
                result.AddMessage(fr
                    ? "NOTE: Vd depasse deja la cible. Conformement au CNBC 2020 art. 4.1.8.12.(8)-(9), Vd n'est jamais reduit (facteur = 1.0)."
                    : "NOTE: Vd already meets or exceeds the target. Per NBC 2020 Cl. 4.1.8.12.(8)-(9), Vd is never reduced (scale factor = 1.0).");
                result.Set("Status", "pass");
            }

            // These keys hold the raw values, so a missing direction reports factor 0 and zero
            // shears rather than text.
            result.Set("caScaleFactorX", Math.Round(factor_x, 4));
            result.Set("caScaleFactorY", Math.Round(factor_y, 4));
            result.Set("caVx", Math.Round(V_x, 2));
            result.Set("caVy", Math.Round(V_y, 2));
            result.Set("caVdX", Math.Round(Vd_x, 2));
            result.Set("caVdY", Math.Round(Vd_y, 2));
            result.Set("caScaleTargetRatio", targetRatio);
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from the ETABS calls or the table read ends as a Failed result
            // carrying the exception message.
            ctx.Log("Error in ca.seismicscale: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors de la mise a l'echelle sismique: " : "Seismic scaling failed: ") + ex.Message);
        }
    }

    /// <summary>
    /// The "lang" setting is checked before the "lang" input, which defaults to "en". Any value
    /// starting with "fr", such as "fr-CA", selects French.
    /// </summary>
    private static bool IsFrench(ControlContext ctx)
    {
        string lang = (ctx.GetText("lang", "") ?? "").Trim();
        if (lang.Length == 0)
        {
            lang = (ctx.InputText("lang", "en") ?? "en").Trim();
        }
        return lang.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for null. A bool is returned as is. Any other value is converted to invariant
    /// text, trimmed and lowercased, and only "true", "1" or "yes" count as true.
    /// </summary>
    private static bool ConvertToBool(object raw)
    {
        if (raw == null) return false;
        if (raw is bool) return (bool)raw;
        string s = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
        return s == "true" || s == "1" || s == "yes";
    }

    /// <summary>
    /// Judges the unscaled Vd against the target. Missing data is checked first, so a zero Vd reads
    /// "Missing case" rather than "Scale UP required".
    /// </summary>
    private static string ScaleStatus(double v, double vd, double target, double factor, bool fr)
    {
        if (v <= 0d || vd <= 0d) return fr ? "Cas manquant" : "Missing case";
        if (vd < target) return fr ? "Majoration requise" : "Scale UP required";
        return fr ? "OK (pas de reduction)" : "OK (no reduction)";
    }

    /// <summary>
    /// Selection only affects which cases ETABS puts in the database tables. A nonzero return code
    /// or an exception is ignored.
    /// </summary>
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int numberNames = 0;
            string[] names = null;
            int ret = sap.LoadCases.GetNameList(ref numberNames, ref names);
            if (ret == 0 && names != null && names.Length > 0)
            {
                ret = sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
        }
        catch
        {
            // Selection is a convenience; reading is still attempted below.
        }
    }

    /// Finds the seismic lateral cases. Static equivalent lateral forces live in a
    /// linear static load case of an Earthquake (EQ) pattern; response spectrum cases
    /// are dynamic.
    private static void ClassifyLoadCases(ETABSv1.cSapModel sap, HashSet<string> staticSeismic, HashSet<string> rsa)
    {
        try
        {
            int count = 0;
            string[] names = null;
            // A failed name-list call leaves both sets empty, and ResolveCase then matches on
            // names only.
            if (sap.LoadCases.GetNameList(ref count, ref names) != 0 || names == null) return;
            foreach (var name in names)
            {
                ETABSv1.eLoadCaseType type = ETABSv1.eLoadCaseType.LinearStatic;
                int sub = 0;
                ETABSv1.eLoadPatternType pattern = ETABSv1.eLoadPatternType.Dead;
                int sf = 0, sw = 0;
                // A case whose type cannot be read is skipped without aborting the loop.
                if (sap.LoadCases.GetTypeOAPI_1(name, ref type, ref sub, ref pattern, ref sf, ref sw) != 0) continue;
                // Only linear static cases on a Quake pattern count as static seismic. Every
                // response spectrum case counts as dynamic whatever its pattern.
                if (type == ETABSv1.eLoadCaseType.ResponseSpectrum)
                    rsa.Add(name);
                else if (type == ETABSv1.eLoadCaseType.LinearStatic && pattern == ETABSv1.eLoadPatternType.Quake)
                    staticSeismic.Add(name);
            }
        }
        catch
        {
            // If classification fails, fall back to name heuristics in ResolveCase.
        }
    }

    /// <summary>
    /// Returns one ReactionRow per output case, in first-seen order. An empty list means the table,
    /// the case column or a force column was missing.
    /// </summary>
    private static List<ReactionRow> ReadBaseReactions(ControlContext ctx)
    {
        var rows = new List<ReactionRow>();
        var table = ctx.Etabs.GetTable("Base Reactions");
        if (table == null || table.RowCount == 0) return rows;

        // Candidates are tried in order, exact names before partial matches, so the specific
        // headers win over the generic "Case".
        string caseCol = FindColumn(table, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string typeCol = FindColumn(table, "Case Type", "CaseType");
        string fxCol = FindColumn(table, "FX");
        string fyCol = FindColumn(table, "FY");
        if (caseCol == null || fxCol == null || fyCol == null) return rows;

        var accumulator = new Dictionary<string, ReactionRow>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < table.RowCount; i++)
        {
            string caseName = table.Get(i, caseCol).Trim();
            if (caseName.Length == 0) continue;

            // Absolute values are taken, so the sign or direction of the reaction does not matter.
            double fx = Math.Abs(table.GetNumber(i, fxCol, 0d));
            double fy = Math.Abs(table.GetNumber(i, fyCol, 0d));
            string caseType = typeCol != null ? table.Get(i, typeCol).Trim() : "";

            ReactionRow row;
            // Multi-row cases, such as step or max/min rows, keep the largest FX and FY across
            // their rows. CaseType comes from the first row seen.
            if (!accumulator.TryGetValue(caseName, out row))
            {
                row = new ReactionRow { CaseName = caseName, CaseType = caseType, Fx = fx, Fy = fy };
                accumulator[caseName] = row;
                rows.Add(row);
            }
            else
            {
                if (fx > row.Fx) row.Fx = fx;
                if (fy > row.Fy) row.Fy = fy;
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns the case to use for one direction and kind, or null. An explicit name wins when it
    /// matches. Otherwise the case is chosen by classification and name patterns, excluding drift
    /// cases, preferring cases dominant in the requested direction and taking the largest force.
    /// </summary>
    private static ReactionRow ResolveCase(List<ReactionRow> rows, string explicitName,
                                           bool isX, bool isStatic,
                                           HashSet<string> staticSeismic, HashSet<string> rsa)
    {
        if (!string.IsNullOrEmpty(explicitName))
        {
            // An exact match beats a substring match. Among substring matches, the first row in
            // table order is used.
            var exact = rows.FirstOrDefault(r => string.Equals(r.CaseName, explicitName, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var contains = rows.FirstOrDefault(r => r.CaseName.IndexOf(explicitName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (contains != null) return contains;
        }

        // Spectrum cases are never taken as static seismic cases; name heuristics
        // apply only where the load case classification did not match.
        var candidates = rows.Where(r =>
        {
            string n = r.CaseName.ToUpperInvariant();
            string t = (r.CaseType ?? "").ToUpperInvariant();
            // The name patterns SPEC, RS… and SP… also mark a case as spectrum. Such cases can
            // only be static if the classifier put them in the static set.
            bool isSpectrum = rsa.Contains(r.CaseName) || t.Contains("RESPONSE SPECTRUM") ||
                              n.Contains("SPEC") || n.StartsWith("RS") || n.StartsWith("SP");
            bool isStaticSeismic = staticSeismic.Contains(r.CaseName) ||
                                   (!isSpectrum && (n.StartsWith("EX") || n.StartsWith("EY") || n.StartsWith("EQ") || n.Contains("SEIS")));
            return isStatic ? isStaticSeismic : isSpectrum;
        }).ToList();

        if (candidates.Count == 0) return null;

        // Drift cases are dropped only if that leaves at least one candidate.
        var filtered = candidates.Where(r => r.CaseName.IndexOf("DRIFT", StringComparison.OrdinalIgnoreCase) < 0).ToList();
        if (filtered.Count > 0) candidates = filtered;

        // In base reactions the seismic case should be dominant in its own direction
        var dominant = candidates.Where(r => isX ? (r.Fx >= r.Fy && r.Fx > 0d) : (r.Fy > r.Fx && r.Fy > 0d)).ToList();
        // Ties (Fx equal to Fy) go to X. If no candidate is dominant in the direction, cases whose
        // name contains "X" or "Y" are used instead.
        if (dominant.Count == 0)
        {
            string dirTag = isX ? "X" : "Y";
            dominant = candidates.Where(r => r.CaseName.IndexOf(dirTag, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        // Of the remaining candidates, the one with the largest force in the requested direction
        // is returned.
        return dominant.OrderByDescending(r => isX ? r.Fx : r.Fy).FirstOrDefault();
    }

    /// <summary>
    /// Returns the table's own column name. Exact candidates are checked first, then the first
    /// column containing a candidate, so the result can be passed straight to Get.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var cand in candidates)
        {
            var found = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// One case's base shear magnitudes in kN, merged across rows by ReadBaseReactions.
    /// </summary>
    private sealed class ReactionRow
    {
        public string CaseName;
        public string CaseType;
        public double Fx;
        public double Fy;
    }
}
