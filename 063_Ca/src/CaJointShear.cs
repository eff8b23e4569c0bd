/*
 * Runs a beam-column joint shear check on the CSA A23.3-19 joint design summary table read from
 * the ETABS model. If that table is missing or empty and the caller opts in, it first runs
 * analysis and concrete design. Each row becomes a JointShearRec whose governing ratio is the
 * larger of the parsed major and minor ratios. A row fails when that ratio exceeds the limit or
 * when its status or error text flags joint shear. Run then builds overall counts, a per-story
 * table, a detail table, a frame-class code note and numeric result keys, all in one language
 * resolved up front.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Control Plugin: CSA A23.3-19 Beam-Column Joint Shear Check.
///
/// Reads the "Concrete Joint Design Summary - CSA A23 3-19" table populated by
/// the ETABS concrete frame designer (StartDesign), and reports
/// joint shear ratios (JSMajRatio, JSMinRatio) against a ratio limit.
///
/// Parameters:
///   FrameDuctility  (Text) ductile (default) | moderately ductile | conventional
///   MaxRatioLimit   (Number) default 1.0
///   RunDesignIfNeeded (Bool) default false
/// </summary>
public class CaJointShear : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var ci = CultureInfo.InvariantCulture;
        var lang = ResolveLang(ctx);
        // The language is resolved before the try block so that the catch handler can still report
        // in French.
        var fr = Etabs.Plugins.Ca.CaText.IsFrench(lang);
        try
        {
            // The frame class only chooses the reference text, the label and the code note. The
            // ratios come from the table as ETABS computed them, so pass or fail does not depend
            // on this setting.
            var fc = ParseFrameClass(ctx.GetText("FrameDuctility",
                "Ductile (Rd = 4.0) — Cl. 21.3.3.4.1"));
            var limit = ctx.GetNumber("MaxRatioLimit", 1.0);
            // A zero or negative limit is treated as unset and replaced by the default 1.0.
            if (limit <= 0) limit = 1.0;
            var runIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);

            var sm = (cSapModel)ctx.Etabs.SapModel;

            var table = FindJointDesignTable(ctx, out var usedName);
            // Design is attempted only when the table is unusable and the caller opted in.
            // Otherwise the existing table is read as it is.
            if ((table == null || table.RowCount == 0) && runIfNeeded)
            {
                // A locked model is taken to already hold analysis results, so only the design
                // step is rerun.
                if (!sm.GetModelIsLocked())
                {
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                ctx.Log(fr ? "Lancement du dimensionnement beton ETABS..."
                           : "Running ETABS concrete frame design...");
                sm.DesignConcrete.StartDesign();
                // The table is searched again because StartDesign is what fills it, and usedName
                // is refreshed along with it.
                table = FindJointDesignTable(ctx, out usedName);
            }

            if (table == null || table.RowCount == 0)
            {
                return ControlResult.Failed(fr
                    ? "Table 'Concrete Joint Design Summary - CSA A23 3-19' introuvable ou vide. Executez le dimensionnement des cadres en beton (CSA A23.3-19) dans ETABS."
                    : "Table 'Concrete Joint Design Summary - CSA A23 3-19' not found or empty. Run CSA A23.3-19 concrete frame design in ETABS first.");
            }

            // Each lookup returns null when no header matches. Every later read checks for null
            // and substitutes an empty string, so only the ratio columns are required.
            var cStory = FindColumn(table, "Story");
            var cLabel = FindColumn(table, "Label");
            var cUnique = FindColumn(table, "UniqueName", "Unique Name");
            var cSect = FindColumn(table, "DesignSect", "Design Section", "Section");
            var cStatus = FindColumn(table, "Status");
            var cMajRatio = FindColumn(table, "JSMajRatio", "JS Maj Ratio");
            var cMajCombo = FindColumn(table, "JSMajCombo", "JS Maj Combo");
            var cMinRatio = FindColumn(table, "JSMinRatio", "JS Min Ratio");
            var cMinCombo = FindColumn(table, "JSMinCombo", "JS Min Combo");
            var cErrMsg = FindColumn(table, "ErrMsg", "Error Message");

            // At least one ratio column is needed. A table with only one of them is still checked,
            // using that side alone.
            if (cMajRatio == null && cMinRatio == null)
            {
                return ControlResult.Failed(fr
                    ? "Colonnes JSMajRatio / JSMinRatio introuvables dans la table: " + usedName
                    : "JSMajRatio / JSMinRatio columns not found in table: " + usedName);
            }

            var rows = new List<JointShearRec>();
            for (int r = 0; r < table.RowCount; r++)
            {
                string story = cStory != null ? table.Get(r, cStory).Trim() : "";
                string label = cLabel != null ? table.Get(r, cLabel).Trim() : "";
                string uniqueName = cUnique != null ? table.Get(r, cUnique).Trim() : "";
                string section = cSect != null ? table.Get(r, cSect).Trim() : "";
                string status = cStatus != null ? table.Get(r, cStatus).Trim() : "";
                string errMsg = cErrMsg != null ? table.Get(r, cErrMsg).Trim() : "";

                double majRatio = 0.0;
                // A cell that is blank, N/A or N/C, contains "not", or is negative counts as
                // absent rather than as zero.
                bool hasMaj = cMajRatio != null && TryParseRatio(table.Get(r, cMajRatio), out majRatio);
                // When a negative cell is rejected, TryParseRatio has already written the negative
                // value, so it is reset to 0 here.
                if (!hasMaj) majRatio = 0.0;

                double minRatio = 0.0;
                bool hasMin = cMinRatio != null && TryParseRatio(table.Get(r, cMinRatio), out minRatio);
                if (!hasMin) minRatio = 0.0;

                bool evaluated = hasMaj || hasMin;
                // The larger of the present ratios wins. Example: major 0.82 and minor absent
                // gives 0.82; major 0.60 and minor 0.91 gives 0.91.
                double governing = Math.Max(hasMaj ? majRatio : 0.0, hasMin ? minRatio : 0.0);
                bool etabsError = IsJsError(status, errMsg);
                // A tolerance of 1e-6 keeps ratios that equal the limit from failing. With limit
                // 1.0, a ratio of 1.0000005 passes and 1.001 fails. An ETABS joint-shear flag
                // fails the row even when it has no ratio.
                bool failed = (evaluated && governing > limit + 1e-6) || etabsError;
                // A row that is neither failed nor has a parsed ratio is reported as not
                // evaluated.
                string statusText = failed ? Etabs.Plugins.Ca.CaText.Fail(lang)
                    : evaluated ? Etabs.Plugins.Ca.CaText.Pass(lang)
                    : (fr ? "Non evalue" : "Not evaluated");

                rows.Add(new JointShearRec
                {
                    Story = story,
                    Label = label.Length > 0 ? label : uniqueName,
                    UniqueName = uniqueName,
                    Section = section,
                    JsMajRatio = majRatio,
                    HasMaj = hasMaj,
                    JsMajCombo = cMajCombo != null ? table.Get(r, cMajCombo).Trim() : "",
                    JsMinRatio = minRatio,
                    HasMin = hasMin,
                    JsMinCombo = cMinCombo != null ? table.Get(r, cMinCombo).Trim() : "",
                    GoverningRatio = governing,
                    Evaluated = evaluated,
                    EtabsJsError = etabsError,
                    Failed = failed,
                    StatusText = statusText
                });
            }

            int total = rows.Count;
            // Error-only rows count as evaluated because they also count as failed, and passed is
            // clamped at 0. Example: 7 rows with ratios, 1 over the limit, plus 1 error-only row
            // gives evaluated 8, failed 2, passed 6.
            int evaluatedCount = rows.Count(r => r.Evaluated || r.EtabsJsError);
            int failedCount = rows.Count(r => r.Failed);
            int passed = Math.Max(0, evaluatedCount - failedCount);
            // Only rows with a parsed ratio contribute, and 0 is reported when no row has one.
            double maxRatio = rows.Where(r => r.Evaluated).Select(r => r.GoverningRatio).DefaultIfEmpty(0).Max();
            // Any class that is neither Ductile nor ModeratelyDuctile falls to the Conventional
            // reference.
            string jsCodeText = fc == FrameClass.Ductile
                ? "2.2 / 1.6 / 1.3 * lambda*phi_c*sqrt(f'c)*Aj (Cl. 21.3.3.4.1)"
                : fc == FrameClass.ModeratelyDuctile
                    ? "1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj (Cl. 21.4.6.2)"
                    : "1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj (Cl. 21.6.2.4)";

            var result = ControlResult.Ok(fr
                ? string.Format(ci, "Controle du cisaillement des noeuds poutre-poteau CSA A23.3-19 ({0}): {1}/{2} noeuds evalues conformes, {3} non conformes. Ratio JS max = {4:0.000} (limite <= {5:0.00}).",
                    FrameClassLabel(fc, fr), passed, evaluatedCount, failedCount, maxRatio, limit)
                : string.Format(ci, "CSA A23.3-19 Beam-Column Joint Shear ({0}): {1}/{2} evaluated joints passed, {3} failed. Max JS ratio = {4:0.000} (limit <= {5:0.00}).",
                    FrameClassLabel(fc, fr), passed, evaluatedCount, failedCount, maxRatio, limit));
            // Any failure gives "fail". With no failures, an empty or entirely unevaluated result
            // gives "warning".
            result.Set("Status", failedCount > 0 ? "fail" : (evaluatedCount == 0 || total == 0 ? "warning" : "pass"));

            var sum = new ResultTable(fr
                ? "Sommaire — Cisaillement des noeuds CSA A23.3-19"
                : "Summary — Beam-Column Joint Shear CSA A23.3-19",
                fr ? new[] { "Critere", "Reference", "Resultat" }
                   : new[] { "Criterion", "Reference", "Result" });
            sum.AddRow(fr ? "Table ETABS lue" : "ETABS Table Read", "CSA A23.3-19", usedName);
            sum.AddRow(fr ? "Resistance au cisaillement Vr" : "Joint Shear Resistance Vr", jsCodeText,
                string.Format(ci, "D/C <= {0:0.00}", limit));
            sum.AddRow(fr ? "Noeuds totaux / evalues" : "Total / Evaluated Joints", "-",
                string.Format(ci, "{0} / {1}", total, evaluatedCount));
            sum.AddRow(fr ? "Conformes / Non conformes" : "Passed / Failed", "-",
                string.Format(ci, "{0} {1} / {2} {3}", passed, Etabs.Plugins.Ca.CaText.Pass(lang), failedCount, Etabs.Plugins.Ca.CaText.Fail(lang)));
            sum.AddRow(fr ? "Ratio de cisaillement maximal" : "Max Governing JS Ratio",
                string.Format(ci, "<= {0:0.00}", limit),
                maxRatio.ToString("0.000", ci));
            result.AddTable(sum);

            // GroupBy keeps stories in the order they first appear in the table. Rows without a
            // Story column are grouped under an empty key.
            var stories = rows.GroupBy(r => r.Story).ToList();
            if (stories.Count > 0)
            {
                var stSum = new ResultTable(fr
                    ? "Sommaire par etage — Cisaillement des noeuds"
                    : "Per-Story Summary — Joint Shear",
                    new[] { Etabs.Plugins.Ca.CaText.Story(lang), fr ? "Evalues" : "Evaluated", fr ? "Conformes" : "Pass", fr ? "Non conformes" : "Fail", "Max JSMaj", "Max JSMin", fr ? "Noeud determinant" : "Governing Joint", fr ? "Statut" : "Status" });
                foreach (var grp in stories)
                {
                    int eval = grp.Count(r => r.Evaluated || r.EtabsJsError);
                    int fails = grp.Count(r => r.Failed);
                    int passG = Math.Max(0, eval - fails);
                    double maxMaj = grp.Where(r => r.HasMaj).Select(r => r.JsMajRatio).DefaultIfEmpty(0).Max();
                    double maxMin = grp.Where(r => r.HasMin).Select(r => r.JsMinRatio).DefaultIfEmpty(0).Max();
                    // OrderByDescending is stable, so ties keep table order. When no row in the
                    // story has a ratio, "-" is shown.
                    var gov = grp.Where(r => r.Evaluated).OrderByDescending(r => r.GoverningRatio).FirstOrDefault();
                    string govLabel = gov != null ? gov.Label : "-";
                    string statusG = fails > 0 ? Etabs.Plugins.Ca.CaText.Fail(lang) : (eval == 0 ? Etabs.Plugins.Ca.CaText.NotApplicable(lang) : Etabs.Plugins.Ca.CaText.Pass(lang));
                    // A story maximum of exactly 0 prints as "-", the same as when no value was
                    // parsed.
                    stSum.AddRow(grp.Key,
                        eval.ToString(ci), passG.ToString(ci), fails.ToString(ci),
                        maxMaj > 0 ? maxMaj.ToString("0.000", ci) : "-",
                        maxMin > 0 ? maxMin.ToString("0.000", ci) : "-",
                        govLabel, statusG);
                }
                result.AddTable(stSum);
            }

            // When anything fails, the detail table lists the 50 worst failures. Otherwise it
            // lists the 25 highest evaluated ratios under the "governing joints" title. Error-only
            // rows sort with a governing ratio of 0.
            var failing = rows.Where(r => r.Failed).OrderByDescending(r => r.GoverningRatio).ToList();
            var showList = failing.Count > 0 ? failing.Take(50).ToList() : rows.Where(r => r.Evaluated).OrderByDescending(r => r.GoverningRatio).Take(25).ToList();
            if (showList.Count > 0)
            {
                var det = new ResultTable(failing.Count > 0
                    ? (fr ? "Noeuds non conformes (cisaillement)" : "Non-Compliant Joints (Shear)")
                    : (fr ? "Noeuds determinants (tous conformes)" : "Governing Joints (All Compliant)"),
                    new[] { Etabs.Plugins.Ca.CaText.Story(lang), fr ? "Noeud / Poteau" : "Joint / Column", fr ? "Section" : "Section", "JSMajRatio", "JSMajCombo", "JSMinRatio", "JSMinCombo", fr ? "Determinant" : "Governing", fr ? "Statut" : "Status" });
                foreach (var rr in showList)
                {
                    det.AddRow(rr.Story, rr.Label, rr.Section,
                        rr.HasMaj ? rr.JsMajRatio.ToString("0.000", ci) : "-",
                        rr.JsMajCombo,
                        rr.HasMin ? rr.JsMinRatio.ToString("0.000", ci) : "-",
                        rr.JsMinCombo,
                        rr.Evaluated ? rr.GoverningRatio.ToString("0.000", ci) : "-",
                        rr.StatusText);
                }
                result.AddTable(det);
            }

            // The note text follows the frame class; the check itself is the same for all three
            // classes.
            if (fc == FrameClass.Ductile)
            {
                result.AddMessage(fr
                    ? "CODE (CSA A23.3-19 art. 21.3.3.1.2 & 21.3.3.4.1): Effort de cisaillement calcule avec 1.25*fy (plafonne a Rd*Ro = 1.3). Resistance Vr = 2.2 (4 faces confinees >= 3/4), 1.6 (3 faces ou 2 faces opposees), ou 1.3 (autres) * lambda*phi_c*sqrt(f'c)*Aj."
                    : "CODE (CSA A23.3-19 Cl. 21.3.3.1.2 & 21.3.3.4.1): Joint shear demand uses 1.25*fy (capped at Rd*Ro = 1.3). Resistance Vr = 2.2 (4 confined faces >= 3/4), 1.6 (3 faces or 2 opposite faces), or 1.3 (other) * lambda*phi_c*sqrt(f'c)*Aj.");
            }
            else if (fc == FrameClass.ModeratelyDuctile)
            {
                result.AddMessage(fr
                    ? "CODE (CSA A23.3-19 art. 21.4.6.1-2): Effort de cisaillement calcule a partir de la resistance nominale (1.0*fy, plafonne a Rd*Ro = 1.3). Resistance Vr = 1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj."
                    : "CODE (CSA A23.3-19 Cl. 21.4.6.1-2): Joint shear demand uses nominal member resistance (1.0*fy, capped at Rd*Ro = 1.3). Resistance Vr = 1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj.");
            }
            else
            {
                result.AddMessage(fr
                    ? "CODE (CSA A23.3-19 art. 21.6.2.4): Cadre conventionnel — effort de cisaillement issu des moments ponderes des poutres; resistance Vr selon 21.4.6.2 (1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj)."
                    : "CODE (CSA A23.3-19 Cl. 21.6.2.4): Conventional frame — joint shear demand from factored beam moments; resistance Vr per Cl. 21.4.6.2 (1.7 / 1.2 / 1.0 * lambda*phi_c*sqrt(f'c)*Aj).");
            }
            // These machine-readable keys repeat the summary counts. The maximum ratio is rounded
            // to 4 decimals.
            result.Set("caJsTotal", total);
            result.Set("caJsEvaluated", evaluatedCount);
            result.Set("caJsPass", passed);
            result.Set("caJsFail", failedCount);
            result.Set("caJsMaxRatio", Math.Round(maxRatio, 4));
            result.Set("lang", lang);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from the ETABS calls or the table reads ends the run as Failed with
            // its message, instead of propagating.
            ctx.Log("Error in ca.jointshear: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle du cisaillement des noeuds: " : "Joint shear control failed: ") + ex.Message);
        }
    }

    /// <summary>
    /// The "lang" parameter is checked first and the "lang" input second, defaulting to English.
    /// Any value CaText does not treat as French becomes "en".
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        var l = (ctx.GetText("lang", "") ?? "").Trim();
        if (l.Length == 0)
            l = (ctx.InputText("lang", "en") ?? "en").Trim();
        return Etabs.Plugins.Ca.CaText.IsFrench(l) ? "fr" : "en";
    }

    private enum FrameClass
    {
        Ductile,
        ModeratelyDuctile,
        Conventional
    }

    /// <summary>
    /// Substring tests run in a fixed order: conventional markers first, then moderate markers,
    /// otherwise Ductile. Example: "Moderately ductile (Rd = 2.5)" gives ModeratelyDuctile, and
    /// empty or null text gives Ductile.
    /// </summary>
    private static FrameClass ParseFrameClass(string text)
    {
        var t = (text ?? "").ToLowerInvariant();
        if (t.Contains("conventional") || t.Contains("1.5") || t.Contains("21.6"))
            return FrameClass.Conventional;
        if (t.Contains("moderate") || t.Contains("2.5") || t.Contains("21.4"))
            return FrameClass.ModeratelyDuctile;
        return FrameClass.Ductile;
    }

    /// <summary>
    /// The Rd value shown in each label matches the marker ParseFrameClass accepts for that class.
    /// </summary>
    private static string FrameClassLabel(FrameClass fc, bool fr)
    {
        switch (fc)
        {
            case FrameClass.Ductile: return fr ? "Cadre ductile (Rd = 4.0)"
                                             : "Ductile frame (Rd = 4.0)";
            case FrameClass.ModeratelyDuctile: return fr ? "Cadre a ductilite moderee (Rd = 2.5)"
                                                       : "Moderately ductile frame (Rd = 2.5)";
            default: return fr ? "Cadre conventionnel (Rd = 1.5)"
                               : "Conventional frame (Rd = 1.5)";
        }
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private static Table FindJointDesignTable(ControlContext ctx, out string tableName)
    {
        // The name is set up front so that messages show the expected name even when null is
        // returned.
        tableName = "Concrete Joint Design Summary - CSA A23 3-19";
        try
        {
            var t = ctx.Etabs.GetTable(tableName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { /* try fallback */ }

        // As a fallback, any table whose name contains both the summary phrase and "CSA A23" is
        // accepted. Every lookup failure is swallowed, so the method returns null rather than
        // throwing.
        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                foreach (var n in names
                    .Where(n => n != null &&
                                n.IndexOf("Concrete Joint Design Summary", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                n.IndexOf("CSA A23", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(n => n.IndexOf("19", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                                            : n.IndexOf("14", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                    .ToList())
                {
                    // A candidate that throws or is empty is skipped and the next one is tried;
                    // the first non-empty table wins and its name is reported.
                    try
                    {
                        var t = ctx.Etabs.GetTable(n);
                        if (t != null && t.RowCount > 0) { tableName = n; return t; }
                    }
                    catch { /* continue */ }
                }
            }
        }
        catch { /* null */ }
        return null;
    }

    /// <summary>
    /// Returns true only for a non-negative number. On false, val may still hold a rejected
    /// negative value.
    /// </summary>
    private static bool TryParseRatio(string text, out double val)
    {
        val = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (string.Equals(t, "N/A", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(t, "N/C", StringComparison.OrdinalIgnoreCase)) return false;
        // Any text containing "not", such as "Not Required", is treated as having no ratio.
        if (t.IndexOf("not", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // NumberStyles.Any with the invariant culture accepts forms such as "1,250.5" or "1.2E-1",
        // but not a comma used as a decimal separator.
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out val) && val >= 0)
            return true;
        return false;
    }

    private static bool IsJsError(string status, string errMsg)
    {
        // Status and message are searched together and case-insensitively, so a flag in either
        // field counts.
        var s = (status + " " + errMsg).ToLowerInvariant();
        if (s.Contains("o/s")) // overstress flagged by ETABS for joint shear
        {
            // "o/s" alone is not enough. It must appear together with "js", "joint" or "shear"
            // somewhere in the combined text.
            if (s.Contains("js") || s.Contains("joint") || s.Contains("shear")) return true;
        }
        if (s.Contains("joint shear")) return true;
        return false;
    }

    /// <summary>Find a column on the verified Table view by exact name then by substring.</summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        // Every exact name is tried before any substring match, so an exact match on a later
        // candidate beats a substring hit on an earlier one.
        foreach (var c in candidates) if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            // A substring hit returns the table's actual header, which callers then pass to Get.
            var hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Holds one record per table row. The Has flags separate a missing ratio from a parsed 0, and
    /// Failed combines exceeding the limit with an ETABS joint-shear flag.
    /// </summary>
    private sealed class JointShearRec
    {
        public string Story;
        public string Label;
        public string UniqueName;
        public string Section;
        public double JsMajRatio;
        public bool HasMaj;
        public string JsMajCombo;
        public double JsMinRatio;
        public bool HasMin;
        public string JsMinCombo;
        public double GoverningRatio;
        public bool Evaluated;
        public bool EtabsJsError;
        public bool Failed;
        public string StatusText;
    }
}
