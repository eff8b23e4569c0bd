/*
 * Computes the NBC 2020 design fundamental periods in X and Y from an ETABS model and returns them
 * as tables, messages and named values for later controls. Run switches ETABS to kN-m units,
 * optionally runs the analysis, and reads the building height, modal periods and seismic weight
 * through the helpers before restoring the saved units in a finally block. The helper reads assume
 * kN-m units, so they must stay inside that block. Text inputs for the lateral system and
 * importance category are matched by keyword to Rd, Ro and IE. When a spectrum is supplied, the
 * code also interpolates S(T), computes Mv and the seismic category, and checks static base shear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// NBC 2020 (CNBC 2020) Fundamental Period Control - Clause 4.1.8.11.(3)
/// Determines the design period limits for the fundamental vibration period
/// in both orthogonal directions of the building.
/// </summary>
public class CaPeriodControl : IControl
{
    /// <summary>
    /// Any exception thrown after the language is known is caught at the end and turned into a
    /// Failed result, not rethrown.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Invariant culture keeps a dot as the decimal separator in every formatted number,
        // whatever the machine locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        bool fr = IsFrench(ctx);
        try
        {
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            // The caller's units are saved here and restored in the finally block, so the model is
            // left in its original units even when a read fails.
            eUnits oldUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);

            // These are declared outside the inner try so the values are still available after the
            // finally block has restored the units.
            double buildingHeightM = 0;
            bool heightFromEtabs = false;
            ModalSummary modal = null;
            double seismicWeightKn = 0;

            try
            {
                // Run analysis if needed
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    // The analysis is only started when the option is on and the model is not
                    // locked; a locked model is used as it is.
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Every load case is marked for display before any database table is read, so the
                // table reads that follow include their rows.
                SelectAllForOutput(sap);

                // Building height: manual input wins, otherwise auto-extract in metres.
                double inputHeight = ctx.GetNumber("BuildingHeightM", 0);
                // Any positive manual height is used as given; zero or a negative value falls back
                // to reading the stories from ETABS.
                if (inputHeight > 0)
                {
                    buildingHeightM = inputHeight;
                }
                else
                {
                    // This returns 0 when neither the story table nor the story API gives a
                    // positive total, which the next check turns into a failure.
                    buildingHeightM = ReadBuildingHeightM(ctx, sap);
                    heightFromEtabs = true;
                }
                if (buildingHeightM <= 0)
                {
                    return ControlResult.Failed(fr
                        ? "Impossible de determiner la hauteur du batiment hn depuis ETABS. Veuillez saisir BuildingHeightM (m)."
                        : "Could not determine building height hn from ETABS. Please enter BuildingHeightM (m).");
                }

                // Modal periods from ETABS
                modal = ReadModalPeriods(ctx);

                // Seismic weight (for V sanity, informational)
                seismicWeightKn = ReadSeismicWeightKn(ctx);
            }
            finally
            {
                sap.SetPresentUnits(oldUnits);
            }

            // --- SFRS inputs ---
            SfrsInfo sfrsX = ParseSfrs(ctx.GetText("SfrsX", "Ductile shear walls (Rd=3.5, Ro=1.6)"));
            // Only keywords in the text set Rd and Ro; the numbers written inside the default
            // labels are never parsed.
            SfrsInfo sfrsY = ParseSfrs(ctx.GetText("SfrsY", "Ductile shear walls (Rd=3.5, Ro=1.6)"));
            double ie = ParseIE(ctx.GetText("ImportanceCategory", "Normal (IE = 1.0)"));

            // --- Empirical period Ta (CNBC 2020 clause 4.1.8.11(3)) ---
            // R/C moment-resisting frame: Ta = 0.075 hn^0.75  ; otherwise: Ta = 0.05 hn^0.75
            double taX = (sfrsX.IsMomentFrame ? 0.075 : 0.05) * Math.Pow(buildingHeightM, 0.75);
            // Worked example with hn = 30 m: 30^0.75 ≈ 12.82, so Ta ≈ 0.641 s for a wall system
            // and ≈ 0.962 s for a moment frame.
            double taY = (sfrsY.IsMomentFrame ? 0.075 : 0.05) * Math.Pow(buildingHeightM, 0.75);

            // --- Upper-limit period (force cap) ---
            double kCapX = sfrsX.IsMomentFrame ? 1.50 : 2.00;
            // Continuing the example, the cap is 2.0 × 0.641 ≈ 1.282 s for walls and 1.5 × 0.962 ≈
            // 1.443 s for moment frames.
            double kCapY = sfrsY.IsMomentFrame ? 1.50 : 2.00;
            double tCapX = kCapX * taX;   // force-analysis cap
            double tCapY = kCapY * taY;

            // --- Drift cap factor ---
            double driftK = sfrsX.IsMomentFrame ? 2.0 : 4.0;
            // These values are compared directly with T_modal as absolute limits in seconds (2.0 s
            // for frames, 4.0 s otherwise); they do not multiply Ta.
            double driftKy = sfrsY.IsMomentFrame ? 2.0 : 4.0;

            // --- T_modal from ETABS (fall back to T1) ---
            double tModalX = modal.PeriodX > 0 ? modal.PeriodX : modal.FundamentalPeriod;
            // PeriodX and PeriodY are set only when the mass-ratio table gave a dominant mode;
            // otherwise the longest period from the periods table is used. If both are missing the
            // value is 0.
            double tModalY = modal.PeriodY > 0 ? modal.PeriodY : modal.FundamentalPeriod;

            // T_design = MIN(T_modal, T_cap)  — clause 4.1.8.11(3)
            double tDesignX = tModalX > 0 ? Math.Min(tModalX, tCapX) : taX;
            // With no modal period, Ta is used. Example for the walls above: T_modal = 1.6 s gives
            // min(1.6, 1.282) = 1.282 s.
            double tDesignY = tModalY > 0 ? Math.Min(tModalY, tCapY) : taY;

            // Drift-checked period capped by the limit
            double tDriftX = tModalX > 0 ? Math.Min(tModalX, driftK) : taX;
            double tDriftY = tModalY > 0 ? Math.Min(tModalY, driftKy) : taY;

            // When T_modal is 0 these flags stay false, because 0 is never greater than a positive
            // cap.
            bool cappedX = tModalX > tCapX;
            bool cappedY = tModalY > tCapY;
            bool driftCapX = tModalX > driftK;
            bool driftCapY = tModalY > driftKy;

            // --- Spectrum (optional) ---
            double sa02 = ctx.GetNumber("Sa02", 0);
            double sa05 = ctx.GetNumber("Sa05", 0);
            double sa10 = ctx.GetNumber("Sa10", 0);
            double sa20 = ctx.GetNumber("Sa20", 0);
            double sa50 = ctx.GetNumber("Sa50", 0);
            double sa100 = ctx.GetNumber("Sa100", 0);
            double weightKn = ctx.GetNumber("SeismicWeightKn", 0);
            if (weightKn <= 0) weightKn = seismicWeightKn;

            // Only Sa(0.2) and Sa(1.0) are required. The missing ordinates are filled in below,
            // each from the one before it.
            bool hasSpectrum = sa02 > 0 && sa10 > 0;
            double vxStatic = 0, vyStatic = 0;
            double staTx = 0, staSTy = 0, mvXVal = 1.0, mvYVal = 1.0;
            string staticCategory = "";

            if (hasSpectrum)
            {
                // Example: Sa02 = 0.6 and Sa10 = 0.3 give Sa05 = 0.6, Sa20 = 0.15, Sa50 = 0.0525
                // and Sa100 = 0.02625. This order matters because each default depends on the
                // value filled just before it.
                if (sa05 <= 0) sa05 = sa02;
                if (sa20 <= 0) sa20 = sa10 * 0.5;
                if (sa50 <= 0) sa50 = sa20 * 0.35;
                if (sa100 <= 0) sa100 = sa50 * 0.5;

                // The short-period plateau uses the larger of Sa(0.2) and Sa(0.5).
                double s02 = Math.Max(sa02, sa05);
                double s05E = sa05;
                double s10E = sa10;
                double s20E = sa20;
                double s50E = sa50;
                double s100E = sa100;

                // The category thresholds are applied to values already multiplied by IE.
                staticCategory = DetermineSeismicCategory(ie * s02, ie * s10E);

                // With the example values the ratio is 0.6 / 0.0525 ≈ 11.43. A near-zero S(5.0)
                // falls back to 20.
                double ratioX = sa50 > 1e-9 ? s02 / sa50 : 20.0;

                // Interpolate S(T_design) from the plain spectrum (clauses 4.1.8.4)
                staTx = InterpolateSpectrum(tDesignX, s02, s05E, s10E, s20E, s50E, s100E);
                staSTy = InterpolateSpectrum(tDesignY, s02, s05E, s10E, s20E, s50E, s100E);

                // Mv per clauses 4.1.8.11(8-11)
                mvXVal = ComputeMv(tDesignX, ratioX, sfrsX);
                // The ratio depends only on the spectrum, so both directions use the same value;
                // only the period and the lateral system differ.
                mvYVal = ComputeMv(tDesignY, ratioX, sfrsY);

                // Static base shear per CNBC 2020 clauses 4.1.8.11(2)
                if (weightKn > 0)
                {
                    // Base shear is computed only when a weight is known. Otherwise V stays 0 and
                    // shows as N/A in the table.
                    vxStatic = ComputeBaseShear(tDesignX, staTx, mvXVal, ie, weightKn, sfrsX, s02, s05E, s10E, s20E, s50E, s100E);
                    vyStatic = ComputeBaseShear(tDesignY, staSTy, mvYVal, ie, weightKn, sfrsY, s02, s05E, s10E, s20E, s50E, s100E);
                }
            }

            // --- Build output ---
            ControlResult result = ControlResult.Ok(fr
                ? string.Format(inv, "Controle de periode NBC 2020 (hn = {0:0.00} m): Tx_design = {1:0.000} s (Ta = {2:0.000} s, cap = {3:0.000} s); Ty_design = {4:0.000} s (Ta = {5:0.000} s, cap = {6:0.000} s).",
                     buildingHeightM, tDesignX, taX, tCapX, tDesignY, taY, tCapY)
                : string.Format(inv, "NBC 2020 Period Control (hn = {0:0.00} m): Tx_design = {1:0.000} s (Ta = {2:0.000} s, cap = {3:0.000} s); Ty_design = {4:0.000} s (Ta = {5:0.000} s, cap = {6:0.000} s).",
                     buildingHeightM, tDesignX, taX, tCapX, tDesignY, taY, tCapY));

            // The French and English headers are kept in the same column order, so the cells that
            // AddRow receives below line up in either language.
            var table = new ResultTable(fr ? "Periodes fondamentales — CNBC 2020 art. 4.1.8.11.(3)" : "Fundamental Periods — NBC 2020 Cl. 4.1.8.11.(3)",
                new[] {
                    fr ? "Direction" : "Direction",
                    fr ? "SFRS" : "SFRS",
                    "Ta (s)",
                    fr ? "Plafond T_cap (s)" : "Force Cap T_cap (s)",
                    "T_modal (s)",
                    "T_design (s)",
                    fr ? "Plafond deplacement (s)" : "Drift Cap (s)",
                    "T_drift (s)",
                    fr ? "Statut" : "Status"
                });

            // The cap cell also shows its multiplier, for example "1.282 (2.0Ta)". A missing modal
            // period is shown as N/A rather than 0.
            table.AddRow("X", sfrsX.Label, taX.ToString("0.000", inv),
                string.Format(inv, "{0:0.000} ({1:0.0}Ta)", tCapX, kCapX),
                tModalX > 0 ? tModalX.ToString("0.000", inv) : "N/A",
                tDesignX.ToString("0.000", inv),
                driftK.ToString("0.0", inv),
                tDriftX.ToString("0.000", inv),
                PeriodStatus(tModalX, taX, tCapX, cappedX, fr));

            table.AddRow("Y", sfrsY.Label, taY.ToString("0.000", inv),
                string.Format(inv, "{0:0.000} ({1:0.0}Ta)", tCapY, kCapY),
                tModalY > 0 ? tModalY.ToString("0.000", inv) : "N/A",
                tDesignY.ToString("0.000", inv),
                driftKy.ToString("0.0", inv),
                tDriftY.ToString("0.000", inv),
                PeriodStatus(tModalY, taY, tCapY, cappedY, fr));

            // The period table is added before any messages, so it comes first in the result.
            result.AddTable(table);

            // Records whether hn came from the ETABS stories or from the form, and how many
            // distinct modes were read.
            result.AddMessage(fr
                ? string.Format(inv, "Hauteur hn = {0:0.00} m ({1}); modes lus = {2}.",
                    buildingHeightM, heightFromEtabs ? "ETABS Story Definitions" : "formulaire", modal.ModeCount)
                : string.Format(inv, "Building height hn = {0:0.00} m ({1}); modal modes read = {2}.",
                    buildingHeightM, heightFromEtabs ? "ETABS Story Definitions" : "form input", modal.ModeCount));

            // HasMassRatios is true whenever the mass-ratio table had Mode, UX and UY columns,
            // even if no row gave a dominant mode. The percentages are ratios multiplied by 100.
            if (modal.HasMassRatios)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "Participation massique modale: mode X = #{0} (UX = {1:0.0}%), mode Y = #{2} (UY = {3:0.0}%); cumul SumUX = {4:0.0}%, SumUY = {5:0.0}%.",
                        modal.ModeX, modal.UxAtModeX * 100, modal.ModeY, modal.UyAtModeY * 100, modal.SumUx * 100, modal.SumUy * 100)
                    : string.Format(inv, "Modal mass participation: X mode = #{0} (UX = {1:0.0}%), Y mode = #{2} (UY = {3:0.0}%); cumulative SumUX = {4:0.0}%, SumUY = {5:0.0}%.",
                        modal.ModeX, modal.UxAtModeX * 100, modal.ModeY, modal.UyAtModeY * 100, modal.SumUx * 100, modal.SumUy * 100));

                // A warning is raised if either direction is below 90 % cumulative participation,
                // and the status changes to warning.
                if (modal.SumUx < 0.9 || modal.SumUy < 0.9)
                {
                    result.AddMessage(fr
                        ? "AVERTISSEMENT (CNBC 2020 4.1.8.12.(3)): Participation massique cumulee < 90%. Augmenter le nombre de modes."
                        : "WARNING (NBC 2020 Cl. 4.1.8.12.(3)): Cumulative modal mass participation is below 90%. Increase the number of modes.");
                    result.Set("Status", "warning");
                }
            }
            else if (modal.ModeCount == 0)
            {
                // This branch is reached only when no mass-ratio table was found and no periods
                // were read. The design periods have then fallen back to Ta.
                result.AddMessage(fr
                    ? "AVERTISSEMENT: Table 'Modal Periods and Frequencies' vide. T_design = Ta empirique utilise."
                    : "WARNING: 'Modal Periods and Frequencies' table is empty. Using empirical Ta as T_design.");
                result.Set("Status", "warning");
            }

            // This note is informational only; it does not change the status.
            if (driftCapX || driftCapY)
            {
                result.AddMessage(fr
                    ? "NOTE (CNBC 2020 4.1.8.11.(3)(d)): T_modal depasse la limite de periode pour le deplacement (2.0 s cadre / 4.0 s mur); T_drift plafonne."
                    : "NOTE (NBC 2020 Cl. 4.1.8.11.(3)(d)): T_modal exceeds the drift period limit (2.0 s frame / 4.0 s wall); T_drift is capped.");
            }

            // --- Static V sanity table (informational, optional) ---
            if (hasSpectrum)
            {
                // This table only reports values already computed above. It is built only when a
                // spectrum was given.
                var staticTable = new ResultTable(
                    fr ? "Verification de l'effort tranchant statique V — CNBC 2020 art. 4.1.8.11.(2)" : "Static Base Shear Sanity Check V — NBC 2020 Cl. 4.1.8.11.(2)",
                    new[] {
                        fr ? "Direction" : "Direction",
                        "T_design (s)",
                        "S(T_design) (g)",
                        "Mv",
                        "IE",
                        "Rd * Ro",
                        "W (kN)",
                        "V (kN)",
                        "V / W"
                    });

                // V/W is shown only when W is positive; with no weight, V stays 0 and also shows
                // as N/A.
                staticTable.AddRow("X", tDesignX.ToString("0.000", inv),
                    staTx.ToString("0.000", inv), mvXVal.ToString("0.00", inv),
                    ie.ToString("0.0", inv), (sfrsX.Rd * sfrsX.Ro).ToString("0.00", inv),
                    weightKn > 0 ? weightKn.ToString("0.0", inv) : "N/A",
                    vxStatic > 0 ? vxStatic.ToString("0.0", inv) : "N/A",
                    weightKn > 0 ? (vxStatic / weightKn).ToString("0.0000", inv) : "N/A");

                staticTable.AddRow("Y", tDesignY.ToString("0.000", inv),
                    staSTy.ToString("0.000", inv), mvYVal.ToString("0.00", inv),
                    ie.ToString("0.0", inv), (sfrsY.Rd * sfrsY.Ro).ToString("0.00", inv),
                    weightKn > 0 ? weightKn.ToString("0.0", inv) : "N/A",
                    vyStatic > 0 ? vyStatic.ToString("0.0", inv) : "N/A",
                    weightKn > 0 ? (vyStatic / weightKn).ToString("0.0000", inv) : "N/A");

                result.AddTable(staticTable);

                result.AddMessage(fr
                    ? string.Format(inv, "Categorie sismique (Tableau 4.1.8.5.-B): {0}.", staticCategory)
                    : string.Format(inv, "Seismic Category (Table 4.1.8.5.-B): {0}.", staticCategory));
            }

            // --- Store scalar values for downstream controls ---
            result.Set("caHeightM", Math.Round(buildingHeightM, 3));
            // Later controls read these keys. T_modal is stored as 0 when no modal period was
            // found.
            result.Set("caTaX", Math.Round(taX, 4));
            result.Set("caTaY", Math.Round(taY, 4));
            result.Set("caTCapX", Math.Round(tCapX, 4));
            result.Set("caTCapY", Math.Round(tCapY, 4));
            result.Set("caTModalX", Math.Round(tModalX, 4));
            result.Set("caTModalY", Math.Round(tModalY, 4));
            result.Set("caTDesignX", Math.Round(tDesignX, 4));
            result.Set("caTDesignY", Math.Round(tDesignY, 4));
            result.Set("caTDriftX", Math.Round(tDriftX, 4));
            result.Set("caTDriftY", Math.Round(tDriftY, 4));
            result.Set("caRdX", sfrsX.Rd);
            result.Set("caRoX", sfrsX.Ro);
            result.Set("caRdY", sfrsY.Rd);
            result.Set("caRoY", sfrsY.Ro);
            result.Set("caIE", ie);
            // Base shears are stored only when positive, and the category only when a spectrum
            // produced one, so their absence marks missing data.
            if (vxStatic > 0) result.Set("caVxStatic", Math.Round(vxStatic, 2));
            if (vyStatic > 0) result.Set("caVyStatic", Math.Round(vyStatic, 2));
            if (!string.IsNullOrEmpty(staticCategory)) result.Set("caSeismicCategory", staticCategory);

            // The detected language is passed on so later controls can answer in the same
            // language.
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            // The message is both logged and put into the failed result, prefixed in the chosen
            // language.
            ctx.Log("Error in ca.periodcontrol: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle de periode: " : "Period control failed: ") + ex.Message);
        }
    }

    // ============================================================
    // Helpers
    // ============================================================

    private static bool IsFrench(ControlContext ctx)
    {
        // An empty "lang" from GetText falls back to the input value, then to "en". Any value
        // starting with "fr" in any case, such as "fr-CA", selects French.
        string lang = (ctx.GetText("lang", "") ?? "").Trim();
        if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
        return lang.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in order: no modal period, then capped, then below Ta, then governs. A capped
    /// period is therefore never reported as below Ta.
    /// </summary>
    private static string PeriodStatus(double tModal, double ta, double tCap, bool capped, bool fr)
    {
        if (tModal <= 0) return fr ? "Ta empirique (pas de modal)" : "Empirical Ta (no modal)";
        if (capped) return fr ? "Plafonne a T_cap" : "Capped at T_cap";
        if (tModal < ta) return fr ? "T_modal < Ta (T_modal retenu)" : "T_modal < Ta (T_modal governs)";
        return fr ? "T_modal retenu (<= T_cap)" : "T_modal governs (<= T_cap)";
    }

    /// <summary>
    /// GetNameList returns 0 on success. When it fails or returns no names, the selection is left
    /// unchanged, and any exception is ignored.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            int count = 0;
            string[] values = null;
            int ret = sap.LoadCases.GetNameList(ref count, ref values);
            if (ret == 0 && values != null && values.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref values);
            }
        }
        catch { }
    }

    /// <summary>Read building height hn (m) from 'Story Definitions'.</summary>
    private static double ReadBuildingHeightM(ControlContext ctx, cSapModel sap)
    {
        // Try ETABS data table first (heights are reported in model units)
        try
        {
            // Sums the positive story heights from the table's height column. The units are metres
            // because Run switched to kN-m before calling this.
            var table = ctx.Etabs.GetTable("Story Definitions");
            if (table != null && table.RowCount > 0)
            {
                string heightCol = FindColumn(table, "Height", "Story Height");
                if (heightCol != null)
                {
                    double sum = 0;
                    for (int r = 0; r < table.RowCount; r++)
                    {
                        double h = table.GetNumber(r, heightCol, 0);
                        if (h > 0) sum += h;
                    }
                    if (sum > 0) return sum; // units already in m (we switched to kN_m_C)
                }
            }
        }
        catch { }

        // Fallback: Story API (heights in active units->kN_m_C)
        try
        {
            // This fallback runs only when the table read gave nothing positive or threw. It sums
            // the positive entries of the height array returned by GetStories_2.
            double p = 0;
            int nStories = 0;
            string[] names = null; double[] ele = null, hgt = null;
            bool[] hasSD = null; string[] labels = null;
            bool[] rigidZone = null; double[] rzFactor = null;
            int[] nMass = null;

            int ret2 = sap.Story.GetStories_2(ref p, ref nStories, ref names, ref ele, ref hgt,
                ref hasSD, ref labels, ref rigidZone, ref rzFactor, ref nMass);

            if (ret2 == 0 && hgt != null && hgt.Length > 0)
            {
                double sum = 0;
                for (int i = 0; i < hgt.Length; i++)
                {
                    if (hgt[i] > 0) sum += hgt[i];
                }
                if (sum > 0) return sum;
            }
        }
        catch { }

        // 0 means the height could not be determined; Run turns it into a failure.
        return 0;
    }

    /// <summary>Read modal periods from ETABS table(s).</summary>
    private static ModalSummary ReadModalPeriods(ControlContext ctx)
    {
        // modePeriods maps mode number to period. The first row seen for a mode wins and later
        // duplicates are ignored.
        var summary = new ModalSummary();
        var modePeriods = new Dictionary<int, double>();

        // 1) Modal Periods and Frequencies — collect all unique modes
        try
        {
            var table = ctx.Etabs.GetTable("Modal Periods and Frequencies");
            if (table != null && table.RowCount > 0)
            {
                string modeCol = FindColumn(table, "Mode");
                string periodCol = FindColumn(table, "Period");
                if (modeCol != null && periodCol != null)
                {
                    for (int r = 0; r < table.RowCount; r++)
                    {
                        int mode = (int)Math.Round(table.GetNumber(r, modeCol, 0));
                        double period = table.GetNumber(r, periodCol, 0);
                        if (mode > 0 && period > 0 && !modePeriods.ContainsKey(mode))
                        {
                            modePeriods[mode] = period;
                            if (period > summary.FundamentalPeriod)
                                summary.FundamentalPeriod = period;
                        }
                    }
                    // ModeCount counts the distinct positive modes from this table only.
                    // FundamentalPeriod is the longest period among them.
                    summary.ModeCount = modePeriods.Count;
                }
            }
        }
        catch { }

        // 2) Modal Participating Mass Ratios — find dominant modes for X and Y
        try
        {
            // The mass-ratio table gives the dominant mode in each direction and the cumulative
            // participation.
            var table = ctx.Etabs.GetTable("Modal Participating Mass Ratios");
            if (table != null && table.RowCount > 0)
            {
                string modeCol = FindColumn(table, "Mode");
                string periodCol = FindColumn(table, "Period");
                string uxCol = FindColumn(table, "UX");
                string uyCol = FindColumn(table, "UY");
                string sumUxCol = FindColumn(table, "SumUX", "Sum UX");
                string sumUyCol = FindColumn(table, "SumUY", "Sum UY");

                if (modeCol != null && uxCol != null && uyCol != null)
                {
                    // The flag is set as soon as the needed columns exist, before any row is
                    // checked.
                    summary.HasMassRatios = true;
                    double bestUx = -1, bestUy = -1;
                    double lastSumUx = 0, lastSumUy = 0;

                    for (int r = 0; r < table.RowCount; r++)
                    {
                        int mode = (int)Math.Round(table.GetNumber(r, modeCol, 0));
                        double period = periodCol != null ? table.GetNumber(r, periodCol, 0) : 0;
                        // A missing period in this table is taken from the periods table, and a
                        // period found only here is added to the dictionary.
                        if (period <= 0 && modePeriods.ContainsKey(mode))
                            period = modePeriods[mode];
                        if (period > 0 && !modePeriods.ContainsKey(mode))
                            modePeriods[mode] = period;

                        double ux = table.GetNumber(r, uxCol, 0);
                        double uy = table.GetNumber(r, uyCol, 0);

                        // These running totals of UX and UY are used only when no SumUX/SumUY
                        // column exists or its largest value is not positive.
                        lastSumUx += ux;
                        lastSumUy += uy;

                        // The strict comparison keeps the earliest row on ties. Rows without a
                        // positive period are never picked.
                        if (ux > bestUx && period > 0)
                        {
                            bestUx = ux;
                            summary.ModeX = mode;
                            summary.PeriodX = period;
                            summary.UxAtModeX = ux;
                        }
                        if (uy > bestUy && period > 0)
                        {
                            bestUy = uy;
                            summary.ModeY = mode;
                            summary.PeriodY = period;
                            summary.UyAtModeY = uy;
                        }

                        if (sumUxCol != null)
                        {
                            double s = table.GetNumber(r, sumUxCol, 0);
                            // The largest cumulative value seen is kept, which does not depend on
                            // the row order.
                            if (s > summary.SumUx) summary.SumUx = s;
                        }
                        if (sumUyCol != null)
                        {
                            double s = table.GetNumber(r, sumUyCol, 0);
                            if (s > summary.SumUy) summary.SumUy = s;
                        }
                    }

                    if (summary.SumUx <= 0) summary.SumUx = lastSumUx;
                    if (summary.SumUy <= 0) summary.SumUy = lastSumUy;

                    // If the periods table gave nothing, the mode count comes from the modes
                    // collected in this table.
                    if (summary.ModeCount == 0)
                        summary.ModeCount = modePeriods.Count;
                }
            }
        }
        catch { }

        return summary;
    }

    /// <summary>
    /// Sums the absolute Mass X values and converts mass to weight. In kN-m units, a total of 1000
    /// kN·s²/m gives 9806.65 kN.
    /// </summary>
    private static double ReadSeismicWeightKn(ControlContext ctx)
    {
        // Prefer "Centers of Mass and Rigidity" (Mass X column).
        try
        {
            var table = ctx.Etabs.GetTable("Centers of Mass and Rigidity");
            if (table != null && table.RowCount > 0)
            {
                string massCol = FindColumn(table, "Mass X", "MassX");
                if (massCol != null)
                {
                    double sum = 0;
                    for (int r = 0; r < table.RowCount; r++)
                    {
                        sum += Math.Abs(table.GetNumber(r, massCol, 0));
                    }
                    if (sum > 0)
                    {
                        // Model units were activated to kN_m_C at the beginning of Run.
                        // Mass stored as kN*s2/m = tonne. Weight (kN) = mass * 9.80665.
                        return sum * 9.80665;
                    }
                }
            }
        }
        catch { }

        // 0 means no weight was found. Run then uses the form value, or skips base shear.
        return 0;
    }

    // ============================================================
    // SFRS parsing
    // ============================================================
    private sealed class SfrsInfo
    {
        /// <summary>
        /// Label keeps the original text for display; the flags and Rd/Ro values come from keyword
        /// matching.
        /// </summary>
        public string Label;
        public bool IsMomentFrame;
        public bool IsCoupledWall;
        public double Rd;
        public double Ro;
    }

    /// <summary>
    /// Matching is case-insensitive and the order matters. "partially coupled" is tested before
    /// "coupled" because it contains that word, and it leaves IsCoupledWall false. Example:
    /// "Moderately ductile moment-resisting frame" gives a moment frame with Rd 2.5 and Ro 1.4;
    /// text with no keyword gives 3.5 and 1.6.
    /// </summary>
    private static SfrsInfo ParseSfrs(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        var info = new SfrsInfo { Label = text ?? "Ductile shear walls", Rd = 3.5, Ro = 1.6, IsMomentFrame = false, IsCoupledWall = false };

        if (t.Contains("moment-resisting") || t.Contains("moment frame"))
        {
            info.IsMomentFrame = true;
            if (t.Contains("moderately")) { info.Rd = 2.5; info.Ro = 1.4; }
            else if (t.Contains("conventional")) { info.Rd = 1.5; info.Ro = 1.3; }
            else { info.Rd = 4.0; info.Ro = 1.7; }
            return info;
        }

        if (t.Contains("partially coupled"))
        {
            info.IsCoupledWall = false;
            if (t.Contains("moderately")) { info.Rd = 2.0; info.Ro = 1.4; }
            else { info.Rd = 3.5; info.Ro = 1.7; }
            return info;
        }

        if (t.Contains("coupled"))
        {
            info.IsCoupledWall = true;
            if (t.Contains("moderately")) { info.Rd = 2.5; info.Ro = 1.4; }
            else { info.Rd = 4.0; info.Ro = 1.7; }
            return info;
        }

        if (t.Contains("moderately")) { info.Rd = 2.0; info.Ro = 1.4; }
        else if (t.Contains("conventional")) { info.Rd = 1.5; info.Ro = 1.3; }
        else { info.Rd = 3.5; info.Ro = 1.6; }

        return info;
    }

    /// <summary>
    /// The keywords are tested in order: "post" gives 1.5, "high" 1.3, "low" 0.8, and anything
    /// else, including null, gives 1.0.
    /// </summary>
    private static double ParseIE(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("post")) return 1.5;
        if (t.Contains("high")) return 1.3;
        if (t.Contains("low")) return 0.8;
        return 1.0;
    }

    // ============================================================
    // Seismic site category (Table 4.1.8.5.-B simplified)
    // ============================================================
    private static string DetermineSeismicCategory(double ieS02, double ieS10)
    {
        // Each value is mapped to a level from 1 to 4 and the higher level wins. Example: 0.6
        // gives 3 (≤ 0.75) and 0.3 gives 3 (≤ 0.30), so the result is SC3.
        int c1 = ieS02 < 0.20 ? 1 : ieS02 < 0.35 ? 2 : ieS02 <= 0.75 ? 3 : 4;
        int c2 = ieS10 < 0.10 ? 1 : ieS10 < 0.20 ? 2 : ieS10 <= 0.30 ? 3 : 4;
        return "SC" + Math.Max(c1, c2);
    }

    // ============================================================
    // Interpolation
    // ============================================================
    private static double InterpolateSpectrum(double t,
        double s02, double s05, double s10, double s20, double s50, double s100)
    {
        // Interpolates linearly between the ordinates at 0.2, 0.5, 1, 2, 5 and 10 s, and stays
        // flat outside that range. Example: t = 1.282 with S(1) = 0.3 and S(2) = 0.15 gives 0.3 −
        // 0.15 × 0.282 ≈ 0.258.
        if (t <= 0.2) return s02;
        if (t <= 0.5) return Lerp(t, 0.2, s02, 0.5, s05);
        if (t <= 1.0) return Lerp(t, 0.5, s05, 1.0, s10);
        if (t <= 2.0) return Lerp(t, 1.0, s10, 2.0, s20);
        if (t <= 5.0) return Lerp(t, 2.0, s20, 5.0, s50);
        if (t <= 10.0) return Lerp(t, 5.0, s50, 10.0, s100);
        return s100;
    }

    private static double Lerp(double x, double x0, double y0, double x1, double y1)
    {
        // A zero-width interval returns y0 instead of dividing by zero.
        if (Math.Abs(x1 - x0) < 1e-12) return y0;
        return y0 + (y1 - y0) * ((x - x0) / (x1 - x0));
    }

    // ============================================================
    // Mass Multiplier Mv (CNBC 2020 clause 4.1.8.11(8)-(11))
    // ============================================================
    private static double ComputeMv(double ta, double ratio02To50, SfrsInfo sfrs)
    {
        // Mv is 1.0 up to 1 s. Above that, values at T = 2 s and T = 5 s are interpolated on the
        // ratio, then interpolated in T, and held constant beyond 5 s.
        if (ta <= 1.0) return 1.0;

        double mvAt2, mvAt5;
        // Moment frames and coupled walls use the lower set of values. In their 5–20 range, Mv at
        // 2 s stays 1.0 because both end points are 1.0.
        if (sfrs.IsMomentFrame || sfrs.IsCoupledWall)
        {
            if (ratio02To50 < 5.0) { mvAt2 = 1.0; mvAt5 = 1.0; }
            else if (ratio02To50 < 20.0) { mvAt2 = Lerp(ratio02To50, 5, 1.0, 20, 1.0); mvAt5 = Lerp(ratio02To50, 5, 1.0, 20, 1.2); }
            else if (ratio02To50 < 40.0) { mvAt2 = Lerp(ratio02To50, 20, 1.0, 40, 1.15); mvAt5 = Lerp(ratio02To50, 20, 1.2, 40, 1.55); }
            else if (ratio02To50 < 65.0) { mvAt2 = Lerp(ratio02To50, 40, 1.15, 65, 1.45); mvAt5 = Lerp(ratio02To50, 40, 1.55, 65, 1.9); }
            else { mvAt2 = 1.45; mvAt5 = 1.9; }
        }
        else
        {
            // Other systems, including partially coupled walls, use the higher set. Example: ratio
            // 11.43 gives Mv ≈ 1.086 at 2 s and ≈ 1.436 at 5 s, so T = 1.282 s gives Mv ≈ 1.024.
            if (ratio02To50 < 5.0) { mvAt2 = 1.0; mvAt5 = 1.2; }
            else if (ratio02To50 < 20.0) { mvAt2 = Lerp(ratio02To50, 5, 1.0, 20, 1.2); mvAt5 = Lerp(ratio02To50, 5, 1.2, 20, 1.75); }
            else if (ratio02To50 < 40.0) { mvAt2 = Lerp(ratio02To50, 20, 1.2, 40, 1.55); mvAt5 = Lerp(ratio02To50, 20, 1.75, 40, 2.35); }
            else if (ratio02To50 < 65.0) { mvAt2 = Lerp(ratio02To50, 40, 1.55, 65, 1.9); mvAt5 = Lerp(ratio02To50, 40, 2.35, 65, 2.5); }
            else { mvAt2 = 1.9; mvAt5 = 2.5; }
        }

        double mv;
        if (ta <= 2.0) mv = Lerp(ta, 1.0, 1.0, 2.0, mvAt2);
        else if (ta <= 5.0) mv = Lerp(ta, 2.0, mvAt2, 5.0, mvAt5);
        else mv = mvAt5;

        return mv;
    }

    // ============================================================
    // Static base shear V = max per CNBC 2020 clause 4.1.8.11(2)
    // ============================================================
    private static double ComputeBaseShear(double tDesign, double sTa, double mv, double ie, double w, SfrsInfo sfrs,
        double s02, double s05E, double s10E, double s20E, double s50E, double s100E)
    {
        // V = S·Mv·IE·W/(Rd·Ro). Example: 0.258 × 1.024 × 1.0 × 9806.65 / 5.6 ≈ 462 kN.
        double rdRo = sfrs.Rd * sfrs.Ro;
        double v = (sTa * mv * ie * w) / rdRo;

        // The floor uses S(2.0) for moment frames and S(4.0) for other systems. In the example,
        // S(4.0) ≈ 0.085 gives a floor of about 153 kN, so the 462 kN stands.
        double sMin4 = sfrs.IsMomentFrame
            ? s20E
            : InterpolateSpectrum(4.0, s02, s05E, s10E, s20E, s50E, s100E);
        double vMin = (sMin4 * mv * ie * w) / rdRo;
        if (v < vMin) v = vMin;

        // The upper cap does not use Mv. In the example, max(0.4, 0.6) × 9806.65 / 5.6 ≈ 1051 kN,
        // which is above V, so V is unchanged.
        if (sfrs.Rd >= 1.5)
        {
            double sNearfield = Math.Max((2.0 / 3.0) * s02, s05E);
            double vCap = (sNearfield * ie * w) / rdRo;
            if (v > vCap) v = vCap;
        }

        return v;
    }

    // ============================================================
    // Column helpers
    // ============================================================

    private static string FindColumn(Table t, params string[] candidates)
    {
        // First tries each candidate for an exact column match, then a case-insensitive substring
        // match in candidate order. It returns the first hit, or null when nothing matches.
        foreach (string c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (string cand in candidates)
        {
            string found = t.Columns.FirstOrDefault(c =>
                c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Every field starts at zero or false. Callers treat a zero period or mode count as "not
    /// found".
    /// </summary>
    private sealed class ModalSummary
    {
        public double FundamentalPeriod;
        public double PeriodX;
        public double PeriodY;
        public int ModeX;
        public int ModeY;
        public double UxAtModeX;
        public double UyAtModeY;
        public double SumUx;
        public double SumUy;
        public int ModeCount;
        public bool HasMassRatios;
    }
}
