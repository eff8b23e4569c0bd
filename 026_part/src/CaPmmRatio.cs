/*
 * Checks reinforced concrete columns against the ETABS CSA A23.3-19 column design summary. It
 * finds the summary table, and can optionally run analysis and concrete design first. It also
 * reads section geometry while the model units are temporarily set to N-mm-C. Table rows are
 * folded into one record per story and column, keeping the highest PMM ratio, its combo and the
 * largest steel areas. Each record then gets rho = As / gross area and the PMM, rho, 4% congestion
 * and dimension checks. The outcome is a ControlResult with a status, a summary table, a detail
 * table, notes and numeric keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// CSA A23.3-19 column check (PMM interaction + reinforcement ratio).
/// Reads Concrete Design > Column Results > Concrete Column Design Summary,
/// and checks all load combinations against:
///   - Combined axial/bending ratio (PMM) <= configured limit (Ch. 10)
///   - Longitudinal reinforcement ratio rho within 1.0% - 6.0% for ductile
///     frames (Cl. 21.3.2.5.1) or 1.0% - 8.0% otherwise (Cl. 10.9.1-10.9.2)
///   - Minimum section dimensions and aspect ratio (Clause 21.3.2.2 / 21.4.2)
/// Results are aggregated to a single row per column.
/// </summary>
public class CaPmmRatio : IControl
{
    /// <summary>
    /// The frame class sets the upper rho limit, the minimum dimension and the aspect-ratio limit
    /// in Run; Conventional turns the dimension check off by giving it zero limits.
    /// </summary>
    private enum FrameClass { Ductile, ModeratelyDuctile, Conventional }

    // -----------------------------------------------------------------
    // Section geometry
    // -----------------------------------------------------------------
    private sealed class SectionGeom
    {
        public string Name;
        public bool IsCircle;
        /// <summary>
        /// B and H keep the section's width and depth as defined, not sorted; for circles both hold
        /// the diameter.
        /// </summary>
        public double B;        // width (mm)
        public double H;        // depth (mm)
        /// <summary>
        /// Gross area, used as the denominator of rho.
        /// </summary>
        public double AreaMm2;
        /// <summary>
        /// Smaller of the two dimensions, compared against the class dimension limit.
        /// </summary>
        public double MinDimMm;
        /// <summary>
        /// Smaller over larger dimension, so it lies in (0, 1]; for example 400x600 gives 0.667,
        /// and circles use 1.0.
        /// </summary>
        public double AspectRatio;
    }

    // -----------------------------------------------------------------
    // Per-column aggregated check (one row per column at governing combo)
    // -----------------------------------------------------------------
    private sealed class ColumnCheck
    {
        /// <summary>
        /// "story|uniqueName", or "story|label" when the unique name is blank; it is matched
        /// case-insensitively.
        /// </summary>
        public string Key;
        public string Story;
        public string Label;
        public string UniqueName;
        public string Section;
        /// <summary>
        /// Starts as the first row's combo and is replaced only when a later row has a strictly
        /// higher PMM ratio.
        /// </summary>
        public string Combo;          // governing combo (highest PMMRatio)
        /// <summary>
        /// Stays -1 if no row had a parseable ratio, and the detail table then shows N/A.
        /// </summary>
        public double PmmRatio;       // max PMMRatio across combos
        /// <summary>
        /// Maximum over all rows, so it can come from a different combo than the governing PMM row.
        /// </summary>
        public double AsMm2;          // max As
        public double AsMinMm2;
        /// <summary>
        /// Meaningful only when HasRho is true; it is left at 0 otherwise.
        /// </summary>
        public double Rho;
        public bool HasRho;
        public SectionGeom Geom;

        /// <summary>
        /// Also set when ETABS reports a design error, even if the ratio is within the limit.
        /// </summary>
        public bool PmmFail;
        public bool RhoLowFail;
        public bool RhoHighFail;
        /// <summary>
        /// Set only when rho is above 4% but still within the class upper limit.
        /// </summary>
        public bool RhoWarn4Pct;
        public bool DimFail;

        /// <summary>
        /// True if any row of this column reports a design error; EtabsStatus keeps the first
        /// non-empty status seen with an error.
        /// </summary>
        public bool EtabsError;
        public string EtabsStatus;
        /// <summary>
        /// Localized pass, warning or failure text, with the issues joined by "; ".
        /// </summary>
        public string IssueText;
    }

    /// <summary>
    /// Reads the inputs, extracts and aggregates the ETABS rows, evaluates each column, then builds
    /// the result; any exception becomes a failed result.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Resolved before the try block so the catch handler can also localize its message.
        string lang = ResolveLang(ctx);
        bool fr = Etabs.Plugins.Ca.CaText.IsFrench(lang);
        try
        {
            // ---------------- Inputs ----------------
            var frameClass = ParseFrameClass(ctx.GetText("FrameDuctility", "Ductile (Rd = 4.0) — Cl. 21.3"));
            double maxPmm = ctx.GetNumber("MaxPmmRatio", 1.00);
            // A zero or negative limit would flag every column, so it is replaced with 1.00.
            if (maxPmm <= 0) maxPmm = 1.00;
            bool checkDims = ctx.GetBool("CheckDimensions", true);
            bool checkConstr = ctx.GetBool("CheckConstructability4Pct", true);
            bool runDesignIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);

            const double rhoLimitLow = 0.010;
            // Upper rho limit is 6% for ductile frames and 8% for the other two classes.
            double rhoLimitHigh = (frameClass == FrameClass.Ductile) ? 0.060 : 0.080;
            // A dimension limit of 0 for conventional frames disables the dimension check further
            // down.
            double dimLimit = (frameClass == FrameClass.Ductile) ? 300.0
                : (frameClass == FrameClass.ModeratelyDuctile ? 250.0 : 0.0);
            double aspectLim = (frameClass == FrameClass.Conventional) ? 0.0 : 0.4;

            // ---------------- ETABS data extraction ----------------
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // Units are switched so that section dimensions read through the API arrive in mm; the
            // finally block restores them, even on the early return below.
            var oldUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

            Table tbl = null;
            string tblUsed = "";
            var sections = new Dictionary<string, SectionGeom>(StringComparer.OrdinalIgnoreCase);

            try
            {
                tbl = FindColumnDesignTable(ctx, out tblUsed);

                // Design is started only when no usable table was found and the option is on; a
                // locked model is not re-analysed before design starts.
                if ((tbl == null || tbl.RowCount == 0) && runDesignIfNeeded)
                {
                    if (!sap.GetModelIsLocked())
                    {
                        ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                        ctx.Etabs.RunAnalysis();
                    }
                    ctx.Log(fr ? "Lancement du dimensionnement beton ETABS..." : "Running ETABS concrete frame design...");
                    sap.DesignConcrete.StartDesign();
                    // The table is searched again after design, because the first search found
                    // nothing usable.
                    tbl = FindColumnDesignTable(ctx, out tblUsed);
                }

                if (tbl == null || tbl.RowCount == 0)
                {
                    return ControlResult.Failed(fr
                        ? "Table 'Concrete Column Design Summary - CSA A23 3-19' introuvable ou vide. Executez le dimensionnement des cadres en beton (CSA A23.3-19) dans ETABS."
                        : "Table 'Concrete Column Design Summary - CSA A23 3-19' not found or empty. Run CSA A23.3-19 concrete frame design in ETABS first.");
                }

                // Section geometry is read only after a non-empty design table exists, while the
                // N-mm units are still active.
                ReadColumnSections(ctx, sap, sections);
            }
            finally
            {
                sap.SetPresentUnits(oldUnits);
            }

            // FindColumn returns null for a header it cannot find; null columns fall back to empty
            // text or zero below, and only the PMM ratio column is mandatory.
            string colStory = FindColumn(tbl, "Story");
            string colLabel = FindColumn(tbl, "Label");
            string colUnique = FindColumn(tbl, "UniqueName", "Unique Name");
            string colSect = FindColumn(tbl, "DesignSect", "Design Section", "Section");
            string colStatus = FindColumn(tbl, "Status");
            string colPmm = FindColumn(tbl, "PMMRatio", "PMM Ratio");
            string colCombo = FindColumn(tbl, "PMMCombo", "PMM Combo");
            string colAs = FindColumn(tbl, "As", "Rebar Area");
            string colAsMin = FindColumn(tbl, "AsMin", "As Min");
            string colErr = FindColumn(tbl, "ErrMsg", "Error Message");

            if (colPmm == null)
            {
                return ControlResult.Failed(fr
                    ? "Colonne PMMRatio introuvable dans la table: " + tblUsed
                    : "PMMRatio column not found in table: " + tblUsed);
            }

            // ---------------- Aggregate per column ----------------
            var colByKey = new Dictionary<string, ColumnCheck>(StringComparer.OrdinalIgnoreCase);

            // Each table row is one combo or station result for one column, so several rows can
            // share a key.
            for (int i = 0; i < tbl.RowCount; i++)
            {
                string story = colStory != null ? tbl.Get(i, colStory).Trim() : "";
                string label = colLabel != null ? tbl.Get(i, colLabel).Trim() : "";
                string uniq = colUnique != null ? tbl.Get(i, colUnique).Trim() : "";
                string dsect = colSect != null ? tbl.Get(i, colSect).Trim() : "";
                string status = colStatus != null ? tbl.Get(i, colStatus).Trim() : "";
                string combo = colCombo != null ? tbl.Get(i, colCombo).Trim() : "";
                string errMsg = colErr != null ? tbl.Get(i, colErr).Trim() : "";

                // Skip empty/footer rows
                string storyLabelKey = story + "|" + (uniq.Length > 0 ? uniq : label);
                // A key of "|" means story, unique name and label are all blank, which marks a
                // filler row.
                if (storyLabelKey == "|") continue;

                // A -1 fallback makes an unparseable ratio lose to any real ratio when taking the
                // maximum.
                double pmm = ParseDouble(tbl.Get(i, colPmm), -1.0);
                double asMm2 = colAs != null ? ParseDouble(tbl.Get(i, colAs), 0.0) : 0.0;
                double asMin = colAsMin != null ? ParseDouble(tbl.Get(i, colAsMin), 0.0) : 0.0;

                bool design_err = HasDesignError(status, errMsg);

                ColumnCheck ck;
                // The first row of a key seeds the record; later rows only raise the maxima or
                // fill missing fields.
                if (!colByKey.TryGetValue(storyLabelKey, out ck))
                {
                    ck = new ColumnCheck
                    {
                        Key = storyLabelKey,
                        Story = story,
                        Label = (label.Length > 0 ? label : uniq),
                        UniqueName = uniq,
                        Section = dsect,
                        Combo = combo,
                        PmmRatio = pmm,
                        AsMm2 = asMm2,
                        AsMinMm2 = asMin,
                        EtabsError = design_err,
                        EtabsStatus = status
                    };
                    colByKey[storyLabelKey] = ck;
                }
                else
                {
                    // Strict comparison keeps the earlier combo on ties; for example, 0.85 then
                    // 0.92 then 0.92 leaves the second row's combo.
                    if (pmm > ck.PmmRatio) { ck.PmmRatio = pmm; ck.Combo = combo; }
                    if (asMm2 > ck.AsMm2) ck.AsMm2 = asMm2;
                    if (asMin > ck.AsMinMm2) ck.AsMinMm2 = asMin;
                    if (design_err) { ck.EtabsError = true; if (string.IsNullOrEmpty(ck.EtabsStatus)) ck.EtabsStatus = status; }
                    // The section is filled from a later row only when the earlier rows had none.
                    if (string.IsNullOrEmpty(ck.Section) && dsect.Length > 0) ck.Section = dsect;
                }
            }

            var checks = colByKey.Values.ToList();
            int total = checks.Count;

            int pass = 0, failCount = 0, warnCount = 0;
            int pmmFails = 0, rhoFails = 0, rhoWarns = 0, dimFails = 0;
            double maxPmmObs = 0.0, maxRhoObs = 0.0;

            foreach (var c in checks)
            {
                SectionGeom geom;
                // A section name missing from the geometry map leaves Geom null, and the rho and
                // dimension checks are then skipped rather than failed.
                if (!string.IsNullOrEmpty(c.Section) && sections.TryGetValue(c.Section, out geom))
                    c.Geom = geom;

                if (c.PmmRatio > maxPmmObs) maxPmmObs = c.PmmRatio;

                // Columns with an ETABS design error count as PMM failures whatever their ratio.
                if (c.PmmRatio > maxPmm || c.EtabsError)
                {
                    c.PmmFail = true;
                    pmmFails++;
                }

                // Rho needs both a positive gross area and a positive As; a missing As column
                // therefore gives no rho check and no low-rho failure.
                if (c.Geom != null && c.Geom.AreaMm2 > 0 && c.AsMm2 > 0)
                {
                    c.HasRho = true;
                    c.Rho = c.AsMm2 / c.Geom.AreaMm2;
                    if (c.Rho > maxRhoObs) maxRhoObs = c.Rho;

                    // The 1e-6 tolerances keep exact limits passing; As = 2400 mm² on a 400x600
                    // section (area 240000) gives rho 0.010, which is not a low failure.
                    if (c.Rho < rhoLimitLow - 1e-6) c.RhoLowFail = true;
                    // The 4% warning sits in the else branch, so a ductile column at 7% is a high
                    // failure without the warning, while one at 5% only warns.
                    if (c.Rho > rhoLimitHigh + 1e-6) c.RhoHighFail = true;
                    else if (checkConstr && c.Rho > 0.040001) c.RhoWarn4Pct = true;
                }

                // Counts columns, not flags, so a column cannot be counted twice here.
                if (c.RhoLowFail || c.RhoHighFail) rhoFails++;
                if (c.RhoWarn4Pct) rhoWarns++;

                // Runs only when the option is on, the class has a dimension limit and geometry is
                // known. For a ductile frame, a 300x700 section passes (min 300 >= 299.9, ratio
                // 0.429 >= 0.4) and 250x700 fails.
                if (checkDims && dimLimit > 0 && c.Geom != null && c.Geom.MinDimMm > 0)
                {
                    if (c.Geom.MinDimMm < (dimLimit - 0.1) || c.Geom.AspectRatio < (aspectLim - 0.0001))
                    {
                        c.DimFail = true;
                        dimFails++;
                    }
                }

                // Build issue text
                var issues = new List<string>();
                if (c.EtabsError) issues.Add(fr ? ("Erreur ETABS (" + c.EtabsStatus + ")") : ("ETABS error (" + c.EtabsStatus + ")"));
                // An ETABS error alone makes PmmFail true but adds no PMM issue here, so only the
                // error text is listed.
                if (c.PmmRatio > maxPmm) issues.Add(string.Format(inv, "PMM {0:0.000} > {1:0.00}", c.PmmRatio, maxPmm));
                if (c.RhoLowFail) issues.Add(string.Format(inv, "rho {0:0.00}% < 1.0%", c.Rho * 100.0));
                if (c.RhoHighFail) issues.Add(string.Format(inv, "rho {0:0.00}% > {1:0.0}%", c.Rho * 100.0, rhoLimitHigh * 100.0));
                if (c.DimFail && c.Geom != null)
                {
                    issues.Add(fr
                        ? string.Format(inv, "Dim < {0:0} mm ou b/h < 0.40", dimLimit)
                        : string.Format(inv, "Dim < {0:0} mm or b/h < 0.40", dimLimit));
                }
                if (c.RhoWarn4Pct) issues.Add(fr
                    ? string.Format(inv, "Avert. rho {0:0.00}% > 4% (chevauchement)", c.Rho * 100.0)
                    : string.Format(inv, "Warn rho {0:0.00}% > 4% (lap splice congestion)", c.Rho * 100.0));

                // Any failure takes precedence over the 4% warning; a failing column still lists
                // the warning text among its issues.
                if (c.PmmFail || c.RhoLowFail || c.RhoHighFail || c.DimFail)
                {
                    failCount++;
                    c.IssueText = Etabs.Plugins.Ca.CaText.Fail(lang) + ": " + string.Join("; ", issues.ToArray());
                }
                else if (c.RhoWarn4Pct)
                {
                    warnCount++;
                    c.IssueText = Etabs.Plugins.Ca.CaText.Warning(lang) + ": " + string.Join("; ", issues.ToArray());
                }
                else
                {
                    pass++;
                    c.IssueText = Etabs.Plugins.Ca.CaText.Pass(lang);
                }
            }

            // ---------------- Build results ----------------
            string ductilityLabel = FrameClassLabel(frameClass, fr);

            // The maximum rho stays 0% when no column had computable rho.
            var result = ControlResult.Ok(fr
                ? string.Format(inv,
                    "Controle PMM et armatures de poteaux CSA A23.3-19 ({0}): {1}/{2} conformes, {3} non conformes, {4} avertissements. PMM max = {5:0.000}, rho max = {6:0.00}%.",
                    ductilityLabel, pass, total, failCount, warnCount, maxPmmObs, maxRhoObs * 100.0)
                : string.Format(inv,
                    "CSA A23.3-19 Column PMM & Rebar Ratio ({0}): {1}/{2} passed, {3} failed, {4} warnings. Max PMM = {5:0.000}, max rho = {6:0.00}%.",
                    ductilityLabel, pass, total, failCount, warnCount, maxPmmObs, maxRhoObs * 100.0));

            // Overall status is fail when any column failed, otherwise warning when any warned,
            // otherwise pass.
            if (failCount > 0) result.Set("Status", "fail");
            else if (warnCount > 0) result.Set("Status", "warning");
            else result.Set("Status", "pass");

            // ---- Summary table ----
            var summary = new ResultTable(fr
                ? "Sommaire — Poteaux CSA A23.3-19 (Ch. 10, 21.3.2, 21.4.2)"
                : "Summary — CSA A23.3-19 Columns (Ch. 10, 21.3.2, 21.4.2)",
                new[]
                {
                    fr ? "Critere" : "Criterion",
                    fr ? "Limite / Reference" : "Limit / Reference",
                    fr ? "Resultat" : "Result"
                });

            // Reports the table name actually used, which can be a fallback name found by
            // FindColumnDesignTable.
            summary.AddRow(fr ? "Table ETABS lue" : "ETABS Table Read", "CSA A23.3-19", tblUsed);
            summary.AddRow(fr ? "Classe de ductilite" : "Frame Ductility Class",
                (frameClass == FrameClass.Ductile) ? "Cl. 21.3 (Rd = 4.0)"
                    : (frameClass == FrameClass.ModeratelyDuctile ? "Cl. 21.4 (Rd = 2.5)" : "Cl. 21.6 (Rd = 1.5)"),
                ductilityLabel);
            summary.AddRow(fr ? "Poteaux evalues" : "Columns Evaluated", "-",
                string.Format(inv, "{0} ({1} {2}, {3} {4}, {5} {6})",
                    total, pass, Etabs.Plugins.Ca.CaText.Pass(lang), failCount, Etabs.Plugins.Ca.CaText.Fail(lang), warnCount, Etabs.Plugins.Ca.CaText.Warning(lang)));
            // The exceedance count includes columns flagged only because of ETABS errors.
            summary.AddRow(fr ? "Ratio PMM maximal" : "Max PMM D/C Ratio",
                string.Format(inv, "<= {0:0.00} (Ch. 10)", maxPmm),
                string.Format(inv, "{0:0.000} ({1} {2})", maxPmmObs, pmmFails, fr ? "depassements" : "exceedances"));
            summary.AddRow(fr ? "Taux d'armature longitudinal rho" : "Longitudinal Rebar Ratio rho",
                string.Format(inv, "1.0% - {0:0.0}% ({1})",
                    rhoLimitHigh * 100.0,
                    frameClass == FrameClass.Ductile ? "Cl. 21.3.2.5.1" : "Cl. 10.9.1-10.9.2"),
                string.Format(inv, "Max {0:0.00}% ({1} {2}, {3} > 4%)",
                    maxRhoObs * 100.0, rhoFails, fr ? "non conformes" : "failed", rhoWarns));
            // The dimension row appears only when the check is enabled, and shows N/A for
            // conventional frames.
            if (checkDims)
            {
                summary.AddRow(fr ? "Dimensions minimales et ratio b/h" : "Minimum Dimensions & Aspect Ratio",
                    (dimLimit > 0)
                        ? string.Format(inv, ">= {0:0} mm, b/h >= 0.40 ({1})", dimLimit, frameClass == FrameClass.Ductile ? "Cl. 21.3.2.2" : "Cl. 21.4.2")
                        : Etabs.Plugins.Ca.CaText.NotApplicable(lang),
                    (dimLimit > 0)
                        ? string.Format(inv, "{0} {1}", dimFails, fr ? "non conformes" : "violations")
                        : Etabs.Plugins.Ca.CaText.NotApplicable(lang));
            }
            result.AddTable(summary);

            // ---- Per-column table (non-compliant + warning + governing only) ----
            var nonCompliant = checks
                .Where(c => c.PmmFail || c.RhoLowFail || c.RhoHighFail || c.DimFail || c.RhoWarn4Pct)
                .OrderByDescending(c => c.PmmRatio)
                .ThenByDescending(c => c.Rho)
                .ToList();

            // Shows at most 50 flagged columns, or, when none are flagged, the 20 columns with the
            // highest PMM ratios as the governing set.
            var displayRows = (nonCompliant.Count > 0)
                ? nonCompliant.Take(50).ToList()
                : checks.OrderByDescending(c => c.PmmRatio).Take(20).ToList();

            var details = new ResultTable(
                nonCompliant.Count > 0
                    ? (fr ? "Poteaux non conformes / avertissements" : "Non-Compliant & Warning Columns")
                    : (fr ? "Poteaux determinants (tous conformes)" : "Governing Columns (All Compliant)"),
                new[]
                {
                    Etabs.Plugins.Ca.CaText.Story(lang), Etabs.Plugins.Ca.CaText.Column(lang),
                    fr ? "Section" : "Section",
                    "PMM",
                    fr ? "Combinaison" : "Combo",
                    "As (mm2)",
                    "rho (%)",
                    fr ? "Dims (mm)" : "Dims (mm)",
                    fr ? "Statut" : "Status"
                });

            foreach (var c in displayRows)
            {
                string dimText = "-";
                if (c.Geom != null)
                {
                    // Circles print as "D" plus the diameter; rectangles print width x depth as
                    // defined.
                    dimText = c.Geom.IsCircle
                        ? string.Format(inv, "D{0:0}", c.Geom.H)
                        : string.Format(inv, "{0:0}x{1:0}", c.Geom.B, c.Geom.H);
                }

                details.AddRow(c.Story, c.Label, c.Section,
                    c.PmmRatio >= 0 ? c.PmmRatio.ToString("0.000", inv) : "N/A",
                    c.Combo,
                    c.AsMm2 > 0 ? c.AsMm2.ToString("0", inv) : "-",
                    c.HasRho ? (c.Rho * 100.0).ToString("0.00", inv) : "-",
                    dimText,
                    c.IssueText);
            }
            result.AddTable(details);

            // The gravity-frame note is added only when at least one column failed the dimension
            // check.
            if (dimFails > 0)
            {
                result.AddMessage(fr
                    ? "NOTE (CSA A23.3-19 art. 21.3.2.2 / 21.4.2): Les poteaux ne respectant pas les dimensions minimales ne peuvent faire partie du SFRS et doivent etre verifies comme elements de gravite selon l'art. 21.11 (ca.gravityframes)."
                    : "NOTE (CSA A23.3-19 Cl. 21.3.2.2 / 21.4.2): Columns failing minimum dimension limits cannot be part of the SFRS and must be verified as gravity-load-resisting members under Cl. 21.11 (ca.gravityframes).");
            }
            if (rhoWarns > 0)
            {
                result.AddMessage(fr
                    ? "AVERTISSEMENT (CSA A23.3-19 art. 10.9.2): Un taux d'armature > 4% hors zone de chevauchement peut causer une congestion importante aux recouvrements (limite maximale 8% avec chevauchements)."
                    : "WARNING (CSA A23.3-19 Cl. 10.9.2): Longitudinal reinforcement ratio > 4% outside lap zones can cause severe lap-splice congestion (8% max applies including splices).");
            }
            // The sway-frame reminder is added on every successful run, whatever the results.
            result.AddMessage(fr
                ? "RAPPEL (CSA A23.3-19 art. 21.2.5.3): Pour l'elancement des cadres non contreventes (art. 10.16), l'indice de stabilite Q calcule avec Delta0 * Rd * Ro / IE ne doit pas depasser 1/3."
                : "REMINDER (CSA A23.3-19 Cl. 21.2.5.3): For sway frame slenderness (Cl. 10.16), the stability index Q computed with Delta0 * Rd * Ro / IE shall not exceed 1/3.");

            // Numeric outputs for callers; rho is stored as a fraction rounded to 5 decimals, not
            // as a percent.
            result.Set("caColTotal", total);
            result.Set("caColPass", pass);
            result.Set("caColFail", failCount);
            result.Set("caColWarn", warnCount);
            result.Set("caMaxPmmRatio", Math.Round(maxPmmObs, 4));
            result.Set("caMaxColRho", Math.Round(maxRhoObs, 5));
            result.Set("lang", lang);
            return result;
        }
        catch (Exception ex)
        {
            // Units were already restored by the inner finally if the exception came from the
            // extraction block.
            ctx.Log("Error in ca.pmmratio: " + ex.Message);
            return ControlResult.Failed((fr
                ? "Erreur lors du controle PMM des poteaux: "
                : "Column PMM control failed: ") + ex.Message);
        }
    }

    // ---------------------------------------------------------------
    // Bilingual language resolution
    // ---------------------------------------------------------------
    private static string ResolveLang(ControlContext ctx)
    {
        // The "lang" text input is tried first, then InputText with "en" as the default; anything
        // not recognized as French becomes "en".
        string l = (ctx.GetText("lang", "") ?? "").Trim();
        if (l.Length == 0) l = (ctx.InputText("lang", "en") ?? "en").Trim();
        return Etabs.Plugins.Ca.CaText.IsFrench(l) ? "fr" : "en";
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------
    private static FrameClass ParseFrameClass(string text)
    {
        // Conventional keywords are tested before moderate ones, and any text matching neither
        // falls through to Ductile, the strictest class.
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("conventional") || t.Contains("1.5") || t.Contains("21.6")) return FrameClass.Conventional;
        if (t.Contains("moderate") || t.Contains("2.5") || t.Contains("21.4")) return FrameClass.ModeratelyDuctile;
        return FrameClass.Ductile;
    }

    private static string FrameClassLabel(FrameClass fc, bool fr)
    {
        switch (fc)
        {
            case FrameClass.Ductile: return fr ? "Cadre ductile (Rd = 4.0)" : "Ductile frame (Rd = 4.0)";
            case FrameClass.ModeratelyDuctile: return fr ? "Cadre a ductilite moderee (Rd = 2.5)" : "Moderately ductile frame (Rd = 2.5)";
            default: return fr ? "Cadre conventionnel (Rd = 1.5)" : "Conventional frame (Rd = 1.5)";
        }
    }

    private static Table FindColumnDesignTable(ControlContext ctx, out string tableName)
    {
        // The exact name is preset, so callers report it when nothing at all is found.
        tableName = "Concrete Column Design Summary - CSA A23 3-19";
        try
        {
            var direct = ctx.Etabs.GetTable(tableName);
            if (direct != null && direct.RowCount > 0) return direct;
        }
        catch { }

        try
        {
            IList<string> all = ctx.Etabs.GetTableNames();
            if (all != null)
            {
                // A candidate must contain both the summary title and "CSA A23"; names with "19"
                // rank ahead of names with "14", and ties keep the order of GetTableNames.
                var candidates = all
                    .Where(n => n != null && n.IndexOf("Concrete Column Design Summary", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("CSA A23", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(n => n.IndexOf("19", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : (n.IndexOf("14", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                    .ToList();
                foreach (var name in candidates)
                {
                    try
                    {
                        var t = ctx.Etabs.GetTable(name);
                        // The first non-empty candidate wins, and tableName is updated only then.
                        if (t != null && t.RowCount > 0) { tableName = name; return t; }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Read frame section geometries from the ETABS concrete rectangular and
    /// circular section definition tables. If neither table yields any section,
    /// falls back to iterating frame section names through the API and reading
    /// each one as a rectangle or a circle.
    /// </summary>
    private static void ReadColumnSections(ControlContext ctx, ETABSv1.cSapModel sap,
        Dictionary<string, SectionGeom> map)
    {
        try
        {
            var rectT = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Rectangular");
            if (rectT != null && rectT.RowCount > 0)
            {
                // Depth is taken from t3 and width from t2, with the plain header names as
                // fallbacks.
                string nameCol = FindColumn(rectT, "Name");
                string depthCol = FindColumn(rectT, "t3", "Depth");
                string wideCol = FindColumn(rectT, "t2", "Width");
                if (nameCol != null && depthCol != null && wideCol != null)
                {
                    for (int i = 0; i < rectT.RowCount; i++)
                    {
                        string n = rectT.Get(i, nameCol).Trim();
                        double depth = ParseDouble(rectT.Get(i, depthCol), 0);
                        double wide = ParseDouble(rectT.Get(i, wideCol), 0);
                        if (n.Length == 0 || depth <= 0 || wide <= 0) continue;
                        // Sorting the two sides makes the minimum dimension and aspect ratio
                        // independent of orientation.
                        double b = Math.Min(wide, depth);
                        double h = Math.Max(wide, depth);
                        // A repeated section name overwrites the earlier entry.
                        map[n] = new SectionGeom
                        {
                            Name = n, IsCircle = false, B = wide, H = depth,
                            AreaMm2 = wide * depth, MinDimMm = b, AspectRatio = (h > 0) ? b / h : 1.0
                        };
                    }
                }
            }
        }
        catch { }

        try
        {
            // A circular section with the same name as a rectangular one replaces it in the map.
            var circT = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Circle");
            if (circT != null && circT.RowCount > 0)
            {
                string nameCol = FindColumn(circT, "Name");
                string diaCol = FindColumn(circT, "t3", "Diameter");
                if (nameCol != null && diaCol != null)
                {
                    for (int i = 0; i < circT.RowCount; i++)
                    {
                        string n = circT.Get(i, nameCol).Trim();
                        double d = ParseDouble(circT.Get(i, diaCol), 0);
                        if (n.Length == 0 || d <= 0) continue;
                        map[n] = new SectionGeom
                        {
                            Name = n, IsCircle = true, B = d, H = d,
                            AreaMm2 = Math.PI / 4.0 * d * d, MinDimMm = d, AspectRatio = 1.0
                        };
                    }
                }
            }
        }
        catch { }

        // The API fallback runs only when both tables yielded nothing; dimensions come back in mm
        // because the caller set N-mm units.
        if (map.Count == 0)
        {
            try
            {
                int n = 0;
                string[] names = null;
                if (sap.PropFrame.GetNameList(ref n, ref names) == 0 && names != null)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        string nm = names[i];
                        string fil = "", mat = "", mod = "", prp = "";
                        double t3 = 0, t2 = 0;
                        int shp = 0;

                        // A section is read as a rectangle first; a non-zero return code or
                        // non-positive dimensions moves it on to the circle query.
                        if (sap.PropFrame.GetRectangle(nm, ref fil, ref mat, ref t3, ref t2, ref shp, ref mod, ref prp) == 0 && t3 > 0 && t2 > 0)
                        {
                            double b = Math.Min(t2, t3);
                            double h = Math.Max(t3, t2);
                            map[nm] = new SectionGeom
                            {
                                Name = nm, IsCircle = false, B = t2, H = t3,
                                AreaMm2 = t2 * t3, MinDimMm = b, AspectRatio = (h > 0) ? b / h : 1.0
                            };
                        }
                        else if (sap.PropFrame.GetCircle(nm, ref fil, ref mat, ref t3, ref shp, ref mod, ref prp) == 0 && t3 > 0)
                        {
                            map[nm] = new SectionGeom
                            {
                                Name = nm, IsCircle = true, B = t3, H = t3,
                                AreaMm2 = Math.PI / 4.0 * t3 * t3, MinDimMm = t3, AspectRatio = 1.0
                            };
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// An error message other than "None" or "No Messages" counts as an error. A status counts when
    /// it contains "o/s", "error", "fail" or "overstressed", compared in lower case, so "O/S #45"
    /// returns true.
    /// </summary>
    private static bool HasDesignError(string status, string errMsg)
    {
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            string e = errMsg.Trim();
            if (!string.Equals(e, "None", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(e, "No Messages", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            string s = status.Trim().ToLowerInvariant();
            if (s.Contains("o/s") || s.Contains("error") || s.Contains("fail") || s.Contains("overstressed"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, returning the fallback for blank or
    /// unparseable text.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    /// <summary>
    /// Exact header names are tried for every candidate before any substring match. The substring
    /// pass then returns the first table column, in table order, whose name contains a candidate,
    /// ignoring case.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates) { if (t.Has(c)) return c; }
        foreach (var cand in candidates)
        {
            var match = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }
}
