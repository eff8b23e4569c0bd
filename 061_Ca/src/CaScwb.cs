/*
 * Runs a strong-column / weak-beam check on the concrete joint design summary table read from the
 * ETABS model and builds a bilingual ControlResult from it. Run reads its settings from the
 * context and locates the table. It can run analysis and concrete design once and retry, then maps
 * the table's columns by tolerant name matching. Each row becomes a JointScwbRec whose governing
 * ratio is the larger of the parsed major and minor B/C ratios. A row fails when that ratio
 * exceeds the limit or when its Status/ErrMsg text carries a B/C error marker. Counts, per-story
 * groups and a list of failing or governing joints then become tables, messages and keyed values,
 * and any exception inside the try block is logged and returned as a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.Ca;

using ETABSv1;

/// <summary>
/// Keeps no state between calls; all work for one check happens inside a single Run call.
/// </summary>
public class CaScwb : IControl {
    // One row of the CSA A23 3-19 concrete joint-design summary, normalized to plain C# types.
    private sealed class JointScwbRec {
        public string Story;
        public string Label;
        public string UniqueName;
        public string Section;
        public double BcMajRatio;        // valid only when HasMaj
        public bool HasMaj;
        public string BcMajCombo;
        public double BcMinRatio;        // valid only when HasMin
        public bool HasMin;
        public string BcMinCombo;
        public double GoverningRatio;    // max(BCMaj, BCMin) over the available ratios
        public bool Evaluated;           // at least one B/C ratio present
        public bool EtabsBcError;        // ETABS reported an "O/S Bm/Col Capacity Ratio" error
        /// <summary>
        /// True when the governing ratio exceeds the limit or EtabsBcError is set, so a row can be
        /// Failed without being Evaluated.
        /// </summary>
        public bool Failed;
        /// <summary>
        /// Shown only in the joint listing table; the per-story status is recomputed from counts
        /// instead.
        /// </summary>
        public string StatusText;
    }

    /// <summary>
    /// Returns Failed when the table is missing or empty or has neither ratio column; otherwise
    /// returns Ok with Status set to fail, warning (no joint evaluated) or pass.
    /// </summary>
    public ControlResult Run(ControlContext ctx) {
        // Invariant culture makes every formatted number use '.' as the decimal mark, whatever the
        // machine locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Resolve the report language (English / Français).
        string lang = ResolveLang(ctx);
        // Computed before the try block so the catch block can still choose the language of its
        // error message.
        bool fr = CaText.IsFrench(lang);
        try {
            string duct = ctx.GetText("FrameDuctility", "Ductile (Rd = 4.0) — Cl. 21.3.2.4.2");
            // Ductility text containing "moderate" in any case, or "21.4", selects the moderately
            // ductile variant. Null text counts as empty and keeps the ductile variant. The flag
            // changes only wording and the code message, not the ratio test.
            bool moderate = (duct ?? "").ToLowerInvariant().Contains("moderate") || (duct ?? "").Contains("21.4");
            double maxRatio = ctx.GetNumber("MaxRatioLimit", 1.0);
            // A zero or negative limit would fail every evaluated joint, so it falls back to 1.0.
            if (maxRatio <= 0.0) maxRatio = 1.0;
            bool runDesign = ctx.GetBool("RunDesignIfNeeded", false);

            // The cSapModel cast is needed for the lock state and the concrete design call used
            // below.
            var sapModel = (cSapModel)ctx.Etabs.SapModel;

            // ---------- 1) Read the ETABS concrete-joint design table (CSA A23 3-19) ----------
            Table t = null;
            string tableName2 = "";
            t = FindJointDesignTable(ctx, out tableName2);
            // Analysis starts only on an unlocked model. Design then runs and the table lookup is
            // repeated once. With runDesign off, a missing table goes straight to the failure
            // below.
            if ((t == null || t.RowCount == 0) && runDesign) {
                if (!sapModel.GetModelIsLocked()) {
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                ctx.Log(fr ? "Lancement du dimensionnement beton ETABS..." : "Running ETABS concrete frame design...");
                sapModel.DesignConcrete.StartDesign();
                t = FindJointDesignTable(ctx, out tableName2);
            }
            if (t == null || t.RowCount == 0)
                return ControlResult.Failed(fr ? "Table 'Concrete Joint Design Summary - CSA A23 3-19' introuvable ou vide. Executez le dimensionnement des cadres en beton (CSA A23.3-19) dans ETABS."
                                              : "Table 'Concrete Joint Design Summary - CSA A23 3-19' not found or empty. Run CSA A23.3-19 concrete frame design in ETABS first.");

            // ---------- 2) Locate relevant columns (defensive, tolerant of naming variants) ----------
            string colStory  = FindColumn(t, "Story");
            // Every lookup may return null; each later read checks for that and substitutes an
            // empty string or treats the value as absent.
            string colLabel  = FindColumn(t, "Label");
            string colUnique = FindColumn(t, "UniqueName", "Unique Name");
            string colSect   = FindColumn(t, "DesignSect", "Design Section", "Section");
            string colStatus = FindColumn(t, "Status");
            // The exact name is tried first, then a substring match, so a column whose name merely
            // contains "BCMajRatio" can also be picked.
            string colMaj    = FindColumn(t, "BCMajRatio", "BC Maj Ratio");
            string colMajCb  = FindColumn(t, "BCMajCombo", "BC Maj Combo");
            string colMin    = FindColumn(t, "BCMinRatio", "BC Min Ratio");
            string colMinCb  = FindColumn(t, "BCMinCombo", "BC Min Combo");
            string colErr    = FindColumn(t, "ErrMsg", "Error Message");

            // With neither ratio column no joint could ever be evaluated, so the check stops
            // instead of reporting every joint as not evaluated.
            if (colMaj == null && colMin == null)
                return ControlResult.Failed(fr ? ("Colonnes BCMajRatio / BCMinRatio introuvables dans la table: " + tableName2)
                                              : ("BCMajRatio / BCMinRatio columns not found in table: " + tableName2));

            // ---------- 3) Evaluate every beam-column joint ----------
            var rows = new List<JointScwbRec>();
            for (int r = 0; r < t.RowCount; r++) {
                string story  = colStory != null ? t.Get(r, colStory).Trim() : "";
                string label  = colLabel != null ? t.Get(r, colLabel).Trim() : "";
                string unique = colUnique != null ? t.Get(r, colUnique).Trim() : "";
                string sect   = colSect != null ? t.Get(r, colSect).Trim() : "";
                string status = colStatus != null ? t.Get(r, colStatus).Trim() : "";
                string errMsg = colErr != null ? t.Get(r, colErr).Trim() : "";

                double bcMaj = 0.0;
                // TryParseRatio can leave a parsed negative value in bcMaj while returning false,
                // and the reset keeps the stored ratio at 0.0; for example "-0.3" parses but is
                // stored as 0.0 with hasMaj false.
                bool hasMaj = colMaj != null && TryParseRatio(t.Get(r, colMaj), out bcMaj);
                if (!hasMaj) bcMaj = 0.0;

                double bcMin = 0.0;
                bool hasMin = colMin != null && TryParseRatio(t.Get(r, colMin), out bcMin);
                if (!hasMin) bcMin = 0.0;

                bool evaluated = hasMaj || hasMin;
                // Example: BCMaj 0.82 with BCMin "N/A" gives governing 0.82; with both absent it
                // gives 0.0 and evaluated is false.
                double governing = Math.Max(hasMaj ? bcMaj : 0.0, hasMin ? bcMin : 0.0);

                // ETABS B/C design error: excursion into other limit states. Counted as a failure.
                bool etabsError = IsBcError(status, errMsg);
                // The 1e-6 margin keeps round-off from failing a ratio at the limit; for example
                // 1.0000001 against 1.0 passes. An ETABS B/C error fails the joint even when no
                // ratio is present.
                bool failed = (evaluated && governing > maxRatio + 1e-6) || etabsError;

                // Failure is tested first, so a row carrying only an error marker reads as
                // failing, not as not evaluated.
                string statusText = failed
                    ? (fr ? (CaText.Fail(lang) + " (verifier art. 21.11 / ca.gravityframes)")
                          : (CaText.Fail(lang) + " (check Cl. 21.11 / ca.gravityframes)"))
                    : (!evaluated ? (fr ? "Non evalue (toit / Pf <= 0.1*Ag*f'c)" : "Not evaluated (roof / Pf <= 0.1*Ag*f'c)")
                               : CaText.Pass(lang));

                // When the label cell is empty, the unique name is shown as the label.
                rows.Add(new JointScwbRec {
                    Story = story,
                    Label = (label.Length > 0 ? label : unique),
                    UniqueName = unique,
                    Section = sect,
                    BcMajRatio = bcMaj, HasMaj = hasMaj,
                    BcMajCombo = (colMajCb != null ? t.Get(r, colMajCb).Trim() : ""),
                    BcMinRatio = bcMin, HasMin = hasMin,
                    BcMinCombo = (colMinCb != null ? t.Get(r, colMinCb).Trim() : ""),
                    GoverningRatio = governing,
                    Evaluated = evaluated,
                    EtabsBcError = etabsError,
                    Failed = failed,
                    StatusText = statusText
                });
            }

            int total = rows.Count;
            // Error-only rows count as evaluated so that pass = evaluated - failed stays
            // consistent. Example: 10 rows with ratios plus 2 error-only rows, 3 failures in all,
            // gives 12 evaluated and 9 passed.
            int evaluatedCount = rows.Count(r => r.Evaluated || r.EtabsBcError);
            int failCount = rows.Count(r => r.Failed);
            int pass = evaluatedCount - failCount;
            if (pass < 0) pass = 0;
            // Only rows with a ratio contribute. DefaultIfEmpty yields 0.0 instead of the
            // exception Max throws on an empty sequence.
            double maxGoverning = rows.Where(r => r.Evaluated).Select(r => r.GoverningRatio).DefaultIfEmpty(0.0).Max();

            string variant = moderate
                ? "Cl. 21.4.4.2 (Sum phi*Mn,col > Sum Mn,beam)"
                : "Cl. 21.3.2.4.2 (Sum Mnc >= Sum Mpb, no 1.2 factor)";

            var result = ControlResult.Ok(fr
                ? string.Format(inv, "Controle poteau fort / poutre faible CSA A23.3-19 ({0}): {1}/{2} joints evalues conformes, {3} non conformes. Ratio B/C max = {4:0.000} (limite <= {5:0.00}).", moderate ? "Modere art. 21.4.4.2" : "Ductile art. 21.3.2.4.2", pass, evaluatedCount, failCount, maxGoverning, maxRatio)
                : string.Format(inv, "CSA A23.3-19 Strong-Column / Weak-Beam ({0}): {1}/{2} evaluated joints passed, {3} failed. Max B/C ratio = {4:0.000} (limit <= {5:0.00}).", moderate ? "Moderate Cl. 21.4.4.2" : "Ductile Cl. 21.3.2.4.2", pass, evaluatedCount, failCount, maxGoverning, maxRatio));
            result.Set("Status", failCount > 0 ? "fail" : (evaluatedCount == 0 ? "warning" : "pass"));

            // ---------- 4) Summary + per-story + failing-joint tables ----------
            var tblSummary = new ResultTable(fr ? "Sommaire — Poteau fort / Poutre faible CSA A23.3-19" : "Summary — Strong-Column / Weak-Beam CSA A23.3-19",
                                             fr ? "Critere" : "Criterion", fr ? "Reference" : "Reference", fr ? "Resultat" : "Result");
            // tableName2 holds the name that was actually read, which may be a fallback match
            // rather than the default name.
            tblSummary.AddRow(fr ? "Table ETABS lue" : "ETABS Table Read", "CSA A23.3-19", tableName2);
            tblSummary.AddRow(fr ? "Exigence normative" : "Code Requirement", variant, string.Format(inv, "B/C <= {0:0.00}", maxRatio));
            tblSummary.AddRow(fr ? "Joints totaux / evalues" : "Total / Evaluated Joints", "-", string.Format(inv, "{0} / {1}", total, evaluatedCount));
            tblSummary.AddRow(fr ? "Conformes / Non conformes" : "Passed / Failed", "-", string.Format(inv, "{0} {1} / {2} {3}", pass, CaText.Pass(lang), failCount, CaText.Fail(lang)));
            tblSummary.AddRow(fr ? "Ratio B/C maximal" : "Max Governing B/C Ratio", string.Format(inv, "<= {0:0.00}", maxRatio), maxGoverning.ToString("0.000", inv));
            result.AddTable(tblSummary);

            // Groups keep the order in which stories first appear in the table; without a story
            // column, all rows fall under one empty key.
            var byStory = rows.GroupBy(r => r.Story).ToList();
            if (byStory.Count > 0) {
                var tblStory = new ResultTable(fr ? "Sommaire par etage — Ratio B/C" : "Per-Story Summary — B/C Ratio",
                                               CaText.Story(lang), fr ? "Evalues" : "Evaluated", fr ? "Conformes" : "Pass",
                                               fr ? "Non conformes" : "Fail", "Max BCMaj", "Max BCMin", fr ? "Statut" : "Status");
                foreach (var grp in byStory) {
                    int cEval = grp.Count(r => r.Evaluated || r.EtabsBcError);
                    int cFail = grp.Count(r => r.Failed);
                    int cPass = Math.Max(0, cEval - cFail);
                    // Because the cell test is > 0, a maximum of exactly 0 is shown as "-" just
                    // like an absent ratio.
                    double maxMaj = grp.Where(r => r.HasMaj).Select(r => r.BcMajRatio).DefaultIfEmpty(0.0).Max();
                    double maxMin = grp.Where(r => r.HasMin).Select(r => r.BcMinRatio).DefaultIfEmpty(0.0).Max();
                    // A story with no evaluated or error rows reports not applicable rather than
                    // pass.
                    string status = cFail > 0 ? CaText.Fail(lang) : (cEval == 0 ? CaText.NotApplicable(lang) : CaText.Pass(lang));
                    tblStory.AddRow(grp.Key, cEval.ToString(inv), cPass.ToString(inv), cFail.ToString(inv),
                                    maxMaj > 0 ? maxMaj.ToString("0.000", inv) : "-",
                                    maxMin > 0 ? maxMin.ToString("0.000", inv) : "-",
                                    status);
                }
                result.AddTable(tblStory);
            }

            // Failing joints first (descending governing ratio, at most 50); fall back to the worst evaluated joints.
            var failing = rows.Where(r => r.Failed).OrderByDescending(r => r.GoverningRatio).ToList();
            // With failures, up to 50 are listed. With none, the 20 highest evaluated ratios are
            // shown under a "governing joints" title. With neither, no table is added.
            var listed = failing.Count > 0
                ? failing.Take(50).ToList()
                : rows.Where(r => r.Evaluated).OrderByDescending(r => r.GoverningRatio).Take(20).ToList();
            if (listed.Count > 0) {
                var tblFail = new ResultTable(
                    failing.Count > 0 ? (fr ? "Joints / poteaux non conformes (SCWB)" : "Non-Compliant Joints / Columns (SCWB)")
                                      : (fr ? "Joints determinants (tous conformes)" : "Governing Joints (All Compliant)"),
                    CaText.Story(lang), CaText.Column(lang), fr ? "Section" : "Section", "BCMajRatio", "BCMajCombo", "BCMinRatio", "BCMinCombo", fr ? "Statut" : "Status");
                foreach (var r in listed) {
                    tblFail.AddRow(r.Story, r.Label, r.Section,
                        r.HasMaj ? r.BcMajRatio.ToString("0.000", inv) : "-", r.BcMajCombo,
                        r.HasMin ? r.BcMinRatio.ToString("0.000", inv) : "-", r.BcMinCombo,
                        r.StatusText);
                }
                result.AddTable(tblFail);
            }

            // ---------- 5) Code basis & action ----------
            if (!moderate)
                result.AddMessage(fr ? "CODE (CSA A23.3-19 art. 21.3.2.4.1-2): Pour les cadres ductiles, Sum Mnc >= Sum Mpb (SANS facteur 1.2; resistance nominale des poteaux vs resistance probable des poutres avec 1.25*fy et largeur effective de dalle). S'applique lorsque Pf > Ag*f'c/10."
                                  : "CODE (CSA A23.3-19 Cl. 21.3.2.4.1-2): For ductile frames, Sum Mnc >= Sum Mpb (NO 1.2 multiplier; nominal column resistance vs. probable beam resistance with 1.25*fy and effective slab width). Applies where Pf > Ag*f'c/10.");
            else
                result.AddMessage(fr
                    ? "CODE (CSA A23.3-19 art. 21.4.4.2): Pour les cadres a ductilite moderee, la somme des resistances ponderees des poteaux doit depasser la somme des resistances nominales des poutres (Sum phi*Mn,col > Sum Mn,beam)."
                    : "CODE (CSA A23.3-19 Cl. 21.4.4.2): For moderately ductile frames, the sum of factored column moment resistances shall exceed the sum of nominal beam moment resistances (Sum phi*Mn,col > Sum Mn,beam).");
            // The action message is added only when at least one joint failed.
            if (failCount > 0)
                result.AddMessage(fr
                    ? "ACTION REQUISE (CSA A23.3-19 art. 21.3.2.4 / 21.11): Les poteaux/joints non conformes ne peuvent etre inclus dans le SFRS et doivent etre verifies comme elements porteurs de gravite selon l'art. 21.11 (executer ca.gravityframes)."
                    : "ACTION REQUIRED (CSA A23.3-19 Cl. 21.3.2.4 / 21.11): Non-compliant columns/joints cannot be counted in the SFRS and must be verified as gravity-load-resisting members under Cl. 21.11 (run ca.gravityframes).");

            // These keyed values repeat the summary counts; caScwbMaxRatio is rounded to 4
            // decimals.
            result.Set("caScwbTotal", total);
            result.Set("caScwbEvaluated", evaluatedCount);
            result.Set("caScwbPass", pass);
            result.Set("caScwbFail", failCount);
            result.Set("caScwbMaxRatio", Math.Round(maxGoverning, 4));
            result.Set("lang", lang);
            return result;
        } catch (Exception ex) {
            // Only the exception message is logged and returned; the partial result built so far
            // is discarded.
            ctx.Log("Error in ca.scwb: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle poteau fort / poutre faible: " : "SCWB control failed: ") + ex.Message);
        }
    }

    // ==================== Helpers ====================

    private static string ResolveLang(ControlContext ctx) {
        // A "lang" setting wins over the "lang" input. Whatever IsFrench accepts becomes "fr" and
        // everything else "en", so callers only ever see these two codes.
        string lang = (ctx.GetText("lang", "") ?? "").Trim();
        if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
        return CaText.IsFrench(lang) ? "fr" : "en";
    }

    // Locate the CSA A23 3-19 concrete joint-design summary table by name, then fall back to any
    // table whose name references concrete joint design. Returns null if none found.
    private static Table FindJointDesignTable(ControlContext ctx, out string tableName) {
        // Assigned up front so the caller still has a name for its messages when null is returned.
        tableName = "Concrete Joint Design Summary - CSA A23 3-19";
        try {
            // Exceptions from the exact lookup are swallowed so the name scan below still runs.
            Table t = ctx.Etabs.GetTable(tableName);
            if (t != null && t.RowCount > 0) return t;
        } catch { }
        try {
            var names = ctx.Etabs.GetTableNames();
            if (names != null) {
                // Prefer the CSA A23 3-19 table; among matching names prefer the most recent (19 over 14).
                var candidates = names.Where(n => n != null &&
                                              n.IndexOf("Concrete Joint Design Summary", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                              n.IndexOf("CSA A23", StringComparison.OrdinalIgnoreCase) >= 0)
                                      .OrderByDescending(n => n.IndexOf("19", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                                         : (n.IndexOf("14", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                                      .ToList();
                // Candidates are tried in ranked order: names containing "19" first, then "14",
                // then the rest, with ties kept in GetTableNames order because OrderByDescending
                // is stable. A candidate that throws or is empty is skipped, and tableName changes
                // only on success.
                foreach (var cand in candidates) {
                    try { Table t = ctx.Etabs.GetTable(cand); if (t != null && t.RowCount > 0) { tableName = cand; return t; } } catch { }
                }
            }
        } catch { }
        return null;
    }

    // Parse a numeric B/C ratio from a cell. Returns false when the cell is non-numeric
    // ("N/A", "N/C"), so callers never treat an unparse as 0.0.
    private static bool TryParseRatio(string text, out double val) {
        // val is reset first so a false return from the early exits always leaves 0.0.
        val = 0.0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string s = text.Trim();
        // Any text containing "not", in any case, is also treated as having no ratio.
        if (string.Equals(s, "N/A", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, "N/C", StringComparison.OrdinalIgnoreCase) ||
            s.IndexOf("not", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // Parsing uses NumberStyles.Any with the invariant culture, which also accepts thousands
        // separators, so "1,250" reads as 1250. Negative numbers parse but make the method return
        // false.
        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out val) && val >= 0.0;
    }

    // Detect ETABS's internal B/C design error / excursion marker in the Status or ErrMsg cells
    // (e.g. "O/S Bm/Col Capacity Ratio"). Such joints must be counted as failures.
    private static bool IsBcError(string status, string errMsg) {
        // Status and ErrMsg are joined with a space and lowercased so one set of substring tests
        // covers both cells.
        string combined = (status + " " + errMsg).ToLowerInvariant();
        // "o/s" must pair with a beam or column term; for example "O/S Bm/Col Capacity Ratio"
        // contains "o/s" and "col". The two standalone phrases match without "o/s". Because
        // matching is by substring, "col" also matches inside "column".
        return (combined.Contains("o/s") && (combined.Contains("b/c") || combined.Contains("bc") || combined.Contains("beam") || combined.Contains("col"))) ||
               combined.Contains("beam/column capacity") || combined.Contains("b/c ratio");
    }

    // Return the first column whose name equals one of the candidates (exact, then case-insensitive contains).
    private static string FindColumn(Table t, params string[] candidates) {
        // Exact matches via Has are tried for every candidate before any substring match, so an
        // exact hit on a later candidate beats a substring hit on an earlier one.
        foreach (var c in candidates) {
            if (t.Has(c)) return c;
        }
        foreach (var c in candidates) {
            // Returns the first table column, in table order, that contains the candidate ignoring
            // case; for example "Story" would match a column named "StoryName".
            string match = t.Columns.FirstOrDefault(col => col.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        // Null tells callers the column is absent; Run then treats the value as empty or not
        // present.
        return null;
    }
}
