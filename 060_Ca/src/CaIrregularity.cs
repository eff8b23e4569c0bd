/*
 * Checks a building model for seismic irregularities and decides whether dynamic analysis is
 * needed. Run saves the model's units, switches to kN-m-C, may run the analysis, and reads data in
 * a fixed order: story order and height, then story stiffness, story mass, torsion ratios and
 * sloped columns. It restores the units afterwards, even if a read throws. Types 1, 2, 7 and 10
 * are computed from that data; the other six types come from user flags. The seismic category,
 * height and period then set the dynamic-analysis requirement. Each reader swallows its own errors
 * and returns an empty list or zero, so a missing table shows as "Not read" in the checklist
 * rather than failing the control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Everything is done in Run, which returns a result with a message, up to two tables, notes and
/// named values, or a Failed result if an exception reaches its outer catch.
/// </summary>
public class CaIrregularity : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The language is read before the try block so that the catch block can also word its
        // failure message in the right language.
        bool fr = IsFrench(ctx);

        try
        {
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;

            // The current units are saved so the finally block below can put them back; heights
            // and coordinates read while kN_m_C is active are in metres.
            var prevUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

            List<string> topDown;
            List<StoryStiff> stiff;
            List<StoryMassRow> masses;
            List<TorsionRow> torsion;
            int slopedCols;
            double maxSlopeDeg;
            double totalHeightM;
            try
            {
                // The option defaults to true, but the analysis is only started when the model is
                // not locked.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // All load cases are selected for display first so that the result tables read
                // next can include rows for every case; any failure here is ignored.
                SelectAllForOutput(sap);

                // The story list must be read first: the stiffness and mass readers use it to
                // order their rows, and totalHeightM becomes the default for the caHeightM input.
                topDown = ReadStoryOrderTopDown(ctx, sap, out totalHeightM);
                stiff = ReadStoryStiffness(ctx, topDown);
                masses = ReadStoryMasses(ctx, topDown);
                torsion = ReadTorsionalSensitivity(ctx);
                slopedCols = CheckSlopedColumns(sap, out maxSlopeDeg);
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }

            // The category comes from the work-item parameter first, then the caSeismicCategory
            // input, then SC3; it is upper-cased so that "sc4" still counts as SC4 below.
            string category = (ctx.GetText("SeismicCategory", "") ?? "").Trim();
            if (category.Length == 0)
                category = (ctx.InputText("caSeismicCategory", "SC3") ?? "SC3").Trim();
            if (category.Length == 0) category = "SC3";
            category = category.ToUpperInvariant();
            bool sc34 = category == "SC3" || category == "SC4";

            var flags = new List<string>();
            bool irrType1 = false;
            // The list is top-down when story order was read, so stiff[i-1] is the story one level
            // higher, whatever the variable name says. Example: Kx above is 100 and Kx here is 65;
            // 65 < 70 gives the flag "65% < 70% adj".
            if (stiff.Count >= 2)
            {
                for (int i = 1; i < stiff.Count; i++)
                {
                    var cur = stiff[i];
                    var below = stiff[i - 1];
                    CheckStiffnessDirection(cur.Story, "X", cur.Kx, below.Kx, AvgAbove(stiff, i, true), flags);
                    CheckStiffnessDirection(cur.Story, "Y", cur.Ky, below.Ky, AvgAbove(stiff, i, false), flags);
                }
            }
            // Any stiffness flag in either direction makes the whole model Type 1.
            irrType1 = flags.Count > 0;

            var type2Flags = new List<string>();
            // At first this only gates the loop on having two mass rows; it is overwritten below
            // with whether any story was flagged.
            bool irrType2 = masses.Count >= 2;
            if (irrType2)
            {
                // Each story with positive mass is compared with the story below (i+1) from the
                // top entry down. It is compared with the story above (i-1) only from the third
                // entry on, so no story is flagged for being heavier than the top entry. Example:
                // 300 against 180 below gives a ratio of 1.667 > 1.5, printed as "167% of" that
                // story.
                for (int i = 0; i < masses.Count; i++)
                {
                    double wCur = masses[i].Mass;
                    if (wCur <= 0) continue;
                    if (i > 0 && masses[i - 1].Mass > 0)
                    {
                        var ratio = wCur / masses[i - 1].Mass;
                        if (i > 1 && ratio > 1.5)
                        {
                            type2Flags.Add(string.Format(inv, "{0} ({1:0}% of {2})",
                                masses[i].Story, ratio * 100, masses[i - 1].Story));
                        }
                    }
                    if (i + 1 < masses.Count && masses[i + 1].Mass > 0)
                    {
                        var ratio = wCur / masses[i + 1].Mass;
                        if (ratio > 1.5)
                        {
                            type2Flags.Add(string.Format(inv, "{0} ({1:0}% of {2})",
                                masses[i].Story, ratio * 100, masses[i + 1].Story));
                        }
                    }
                }
            }
            irrType2 = type2Flags.Count > 0;

            // maxB starts at 0, so with no torsion rows it stays 0 and Type 7 is false. On a tie,
            // the first story and direction seen are kept.
            double maxB = 0.0;
            string maxBStory = "";
            string maxBDir = "";
            bool torsionReadable = torsion.Count > 0;
            foreach (var tr in torsion)
            {
                if (tr.B > maxB) { maxB = tr.B; maxBStory = tr.Story; maxBDir = tr.Direction; }
            }
            bool irrType7 = maxB > 1.7;
            // A Type 7 irregularity forces dynamic analysis only in SC3 or SC4.
            bool requiresDynamicType7 = irrType7 && sc34;

            bool irrType10 = slopedCols > 0;

            bool irrType3 = ctx.GetBool("HasType3VerticalGeo", false);
            bool irrType4 = ctx.GetBool("HasType4InPlane", false);
            bool irrType5 = ctx.GetBool("HasType5OutOfPlane", false);
            bool irrType6 = ctx.GetBool("HasType6WeakStory", false);
            bool irrType8 = ctx.GetBool("HasType8NonOrthogonal", false);
            bool irrType9 = ctx.GetBool("HasType9GravityLateral", false);

            bool hasIrreg = irrType1 || irrType2 || irrType3 || irrType4
                || irrType5 || irrType6 || irrType7 || irrType8 || irrType9 || irrType10;

            // The height input defaults to the sum of story heights read above. Both period inputs
            // default to 0, so a missing period never triggers the period limits.
            double heightM = ctx.InputNumber("caHeightM", totalHeightM);
            double taxMax = Math.Max(ctx.InputNumber("caTaX", 0.0), ctx.InputNumber("caTaY", 0.0));

            // The decision applies only to SC3 and SC4. Types 7, 1, 9 and 10 require dynamic
            // analysis outright. Any other irregularity requires it from 20 m or a period of 0.5
            // s, and a regular model from 60 m or 2.0 s. Example: a 25 m building with only a Type
            // 2 irregularity needs it; a regular 45 m building with a period of 1.2 s does not.
            bool requiresDynamic = false;
            if (sc34)
            {
                if (requiresDynamicType7) requiresDynamic = true;
                else if (irrType1 || irrType9 || irrType10)
                    requiresDynamic = true;
                else if (hasIrreg)
                {
                    if (heightM >= 20.0 || taxMax >= 0.5)
                        requiresDynamic = true;
                }
                else
                {
                    if (heightM >= 60.0 || taxMax >= 2.0)
                        requiresDynamic = true;
                }
            }

            // Despite its name, this flag also includes Type 1; it drives the shear-wall hinge
            // note and caWallHingeIrregularity.
            bool type3_4_5 = irrType1 || irrType3 || irrType4 || irrType5;

            string msg;
            // maxB is printed even when no torsion rows were read, in which case it shows 0.00.
            if (hasIrreg)
            {
                msg = fr
                    ? string.Format(inv, "Irregularite(s) detectee(s) (CNBC 2020 4.1.8.6, {0}): B_max = {1:0.00}. Analyse dynamique requise = {2}.",
                        category, maxB, requiresDynamic ? "OUI" : "NON")
                    : string.Format(inv, "Irregularity detected (NBC 2020 Cl. 4.1.8.6, {0}): max B = {1:0.00}. Dynamic analysis required = {2}.",
                        category, maxB, requiresDynamic ? "YES" : "NO");
            }
            else
            {
                msg = fr
                    ? string.Format(inv, "Aucune irregularite detectee (CNBC 2020 4.1.8.6, {0}): B_max = {1:0.00} <= 1.70.",
                        category, maxB)
                    : string.Format(inv, "No irregularities detected (NBC 2020 Cl. 4.1.8.6, {0}): max B = {1:0.00} <= 1.70.",
                        category, maxB);
            }

            // The result stays Ok even when irregularities exist; they only raise its Status to
            // warning.
            var result = ControlResult.Ok(msg);
            if (hasIrreg) result.Set("Status", "warning");

            var tbl = new ResultTable(fr
                ? "Verification des 10 types d'irregularites — CNBC 2020 Tableau 4.1.8.6"
                : "10-Type Irregularity Checklist — NBC 2020 Table 4.1.8.6",
                fr ? "Type" : "Type",
                fr ? "Description" : "Description",
                fr ? "Methode" : "Method",
                fr ? "Resultat" : "Result",
                fr ? "Details" : "Details");

            // A type read from the model shows "Not read" when too few rows were found, and the
            // details list at most the first five flags.
            tbl.AddRow("Type 1", fr ? "Rigidite verticale (<70% adj. ou <80% moy. 3 etages)" : "Vertical stiffness (<70% adj. or <80% avg 3 stories)", "ETABS",
                stiff.Count < 2 ? (fr ? "Non lu" : "Not read") : (irrType1 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK"),
                irrType1 ? string.Join("; ", flags.Take(5)) : (stiff.Count >= 2 ? (fr ? "Tous les etages OK" : "All stories OK") : "Story Stiffness table unavailable"));
            tbl.AddRow("Type 2", fr ? "Masse / poids (>150% etage adjacent)" : "Weight (mass) (>150% adjacent story)", "ETABS",
                masses.Count < 2 ? (fr ? "Non lu" : "Not read") : (irrType2 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK"),
                irrType2 ? string.Join("; ", type2Flags.Take(5)) : (masses.Count >= 2 ? (fr ? "Tous les etages OK" : "All stories OK") : "Mass table unavailable"));
            // Types 3, 4, 5, 6, 8 and 9 only repeat the user's flags, with a fixed code note as
            // the detail.
            tbl.AddRow("Type 3", fr ? "Geometrie verticale (>130%)" : "Vertical geometric (>130%)", fr ? "Formulaire" : "Form", irrType3 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType3 ? (fr ? "Signale par l'utilisateur" : "Flagged by user") : "-");
            tbl.AddRow("Type 4", fr ? "Discontinuite dans le plan" : "In-plane discontinuity", fr ? "Formulaire" : "Form", irrType4 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType4 ? (fr ? "Signale par l'utilisateur" : "Flagged by user") : "-");
            tbl.AddRow("Type 5", fr ? "Decalage hors plan" : "Out-of-plane offsets", fr ? "Formulaire" : "Form", irrType5 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType5 ? (fr ? "Signale par l'utilisateur" : "Flagged by user") : "-");
            tbl.AddRow("Type 6", fr ? "Discontinuite de capacite (etage faible)" : "Discontinuity in capacity (weak storey)", fr ? "Formulaire" : "Form", irrType6 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType6 ? (fr ? "Interdit hors SC1 (art. 4.1.8.10)" : "Not permitted outside SC1 (Cl. 4.1.8.10)") : "-");
            tbl.AddRow("Type 7",
                fr ? "Sensibilite a la torsion (B = delta_max/delta_ave > 1.7)" : "Torsional sensitivity (B = delta_max/delta_ave > 1.7)",
                "ETABS",
                !torsionReadable ? (fr ? "Non lu" : "Not read") : (irrType7 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK"),
                torsionReadable ? string.Format(inv, "B_max = {0:0.00} ({1}, {2})", maxB, maxBStory, maxBDir) : "Story Max Over Avg Drifts unavailable");
            tbl.AddRow("Type 8", fr ? "Systemes non orthogonaux" : "Non-orthogonal systems", fr ? "Formulaire" : "Form", irrType8 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType8 ? (fr ? "Signale par l'utilisateur" : "Flagged by user") : "-");
            tbl.AddRow("Type 9", fr ? "Efforts lateraux induits par gravite" : "Gravity-induced lateral demand", fr ? "Formulaire" : "Form", irrType9 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK", irrType9 ? (fr ? "Majorer derive x1.2 si IE*S(0.2)>=0.5 (4.1.8.10.(8))" : "Amplify drift x1.2 if IE*S(0.2)>=0.5 (4.1.8.10.(8))") : "-");
            // maxSlopeDeg is shown only when at least one column is counted; otherwise the detail
            // is "0".
            tbl.AddRow("Type 10", fr ? "Poteaux inclines (> 2 deg)" : "Sloped columns (> 2 deg from vertical)", "ETABS",
                irrType10 ? (fr ? "IRREGULIER" : "IRREGULAR") : "OK",
                irrType10 ? string.Format(inv,"{0} column(s), max {1:0.0} deg", slopedCols, maxSlopeDeg) : "0");

            result.AddTable(tbl);

            // The per-story torsion table holds one row per story and direction, with the largest
            // B found and the case that produced it.
            if (torsion.Count > 0)
            {
                var tt = new ResultTable(fr ? "Sensibilite a la torsion B — CNBC 2020 art. 4.1.8.11.(10)-(11)" : "Torsional Sensitivity B — NBC 2020 Cl. 4.1.8.11.(10)-(11)",
                    fr ? "Etage" : "Story",
                    fr ? "Cas" : "Case",
                    fr ? "Direction" : "Direction",
                    "B = delta_max / delta_ave",
                    fr ? "Limite" : "Limit",
                    fr ? "Statut" : "Status");
                foreach (var tr in torsion)
                {
                    tt.AddRow(tr.Story, tr.CaseName, tr.Direction,
                        tr.B.ToString("0.000", inv), "1.70",
                        tr.B > 1.7 ? (fr ? "IRREGULIER (Type 7)" : "IRREGULAR (Type 7)") : "OK");
                }
                result.AddTable(tt);
            }

            // At most one dynamic-analysis message is added, and the Type 7 wording takes
            // precedence over the general one.
            if (requiresDynamicType7)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "EXIGENCE CNBC 2020 art. 4.1.8.11.(11)(b): B = {0:0.00} > 1.70 en {1} — l'analyse dynamique est OBLIGATOIRE (mise a l'echelle Vd >= 1.0 V selon 4.1.8.12.(9)).", maxB, category)
                    : string.Format(inv, "NBC 2020 Cl. 4.1.8.11.(11)(b) REQUIREMENT: B = {0:0.00} > 1.70 in {1} — dynamic analysis is REQUIRED (scale Vd up to 1.0 V per Cl. 4.1.8.12.(9)).", maxB, category));
            }
            else if (requiresDynamic)
            {
                result.AddMessage(fr
                    ? string.Format(inv, "EXIGENCE CNBC 2020 art. 4.1.8.7: Analyse dynamique requise en {0} selon les irregularites / hauteur / periode.", category)
                    : string.Format(inv, "NBC 2020 Cl. 4.1.8.7 REQUIREMENT: Dynamic analysis is required in {0} based on irregularities / height / period.", category));
            }

            if (type3_4_5)
            {
                result.AddMessage(fr
                    ? "NOTE CSA A23.3 art. 21.5.2.1.3-21.5.2.1.4: Irregularite verticale detectee (Type 1, 3, 4 ou 5) — verifier les exigences de rotule plastique des murs de cisaillement."
                    : "CSA A23.3 Cl. 21.5.2.1.3-21.5.2.1.4 NOTE: Vertical irregularity detected (Type 1, 3, 4, or 5) — verify shear wall plastic hinge zone requirements.");
            }

            // These named values are stored on the result alongside the tables; caMaxB is rounded
            // to four decimals.
            result.Set("caHasIrregularity", hasIrreg);
            result.Set("caMaxB", Math.Round(maxB, 4));
            result.Set("caRequiresDynamic", requiresDynamic);
            result.Set("caWallHingeIrregularity", type3_4_5);
            result.Set("caType1Stiffness", irrType1);
            result.Set("caType2Mass", irrType2);
            result.Set("caType7Torsion", irrType7);
            result.Set("caType10SlopedColumn", irrType10);
            result.Set("lang", fr ? "fr" : "en");

            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("Error in ca.irregularity: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle des irregularites: " : "Irregularity check failed: ") + ex.Message);
        }
    }

    /// <summary>Script UI language: work-item param first, then lang input.</summary>
    private static bool IsFrench(ControlContext ctx)
    {
        var raw = (ctx.GetText("lang", "") ?? "").Trim();
        if (raw.Length == 0)
            raw = (ctx.InputText("lang", "en") ?? "en").Trim();
        // The check is a prefix match with case ignored, so values such as "FR" or "fr-CA" also
        // select French.
        return raw.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One row per story. Kx and Ky are absolute values, and when the table has several rows for a
    /// story they hold the largest of them.
    /// </summary>
    private sealed class StoryStiff
    {
        public string Story;
        public double Kx;
        public double Ky;
    }

    private sealed class StoryMassRow
    {
        public string Story;
        public double Mass;
    }

    /// <summary>
    /// One row per story and direction: the largest ratio B among seismic-looking cases, and the
    /// name of the case that gave it.
    /// </summary>
    private sealed class TorsionRow
    {
        public string Story;
        public string CaseName;
        public string Direction;
        public double B;
    }

    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] cases = null;
            if (sap.LoadCases.GetNameList(ref n, ref cases) == 0 && cases != null && cases.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
        }
        catch { }
    }

    /// <summary>
    /// Keeps the row order of the Story Definitions table, which callers treat as top to bottom.
    /// Rows named Base and blank names are skipped, and only positive heights of the kept stories
    /// are summed. If no names are read, the stories come from GetStories instead, and the height
    /// stays 0.
    /// </summary>
    private static List<string> ReadStoryOrderTopDown(ControlContext ctx, ETABSv1.cSapModel sap, out double totalHeightM)
    {
        totalHeightM = 0.0;
        var list = new List<string>();
        try
        {
            var t = ctx.Etabs.GetTable("Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                var cName = FindColumn(t, "Name", "Story");
                var cH = FindColumn(t, "Height", "Story Height");
                if (cName != null)
                {
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        var nm = t.Get(i, cName).Trim();
                        double h = cH != null ? t.GetNumber(i, cH, 0) : 0.0;
                        if (!nm.Equals("Base", StringComparison.OrdinalIgnoreCase) && nm.Length > 0)
                        {
                            list.Add(nm);
                            if (h > 0) totalHeightM += h;
                        }
                    }
                }
            }
        }
        catch { }

        if (list.Count == 0)
        {
            try
            {
                var names = ctx.Etabs.GetStories();
                foreach (var n in names)
                {
                    if (!n.Equals("Base", StringComparison.OrdinalIgnoreCase))
                        list.Add(n);
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Rows for each story, which may repeat across cases, are merged by keeping the largest
    /// absolute stiffness in each direction. The merged rows are then put in story order, and
    /// stories that are not in the order list are dropped. If none match, the unordered dictionary
    /// values are returned instead.
    /// </summary>
    private static List<StoryStiff> ReadStoryStiffness(ControlContext ctx, List<string> storyOrderTopDown)
    {
        var byStory = new Dictionary<string, StoryStiff>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var t = ctx.Etabs.GetTable("Story Stiffness");
            if (t != null && t.RowCount > 0)
            {
                var cStory = FindColumn(t, "Story");
                var cKx = FindColumn(t, "Stiff X", "Stiffness X", "KX");
                var cKy = FindColumn(t, "Stiff Y", "Stiffness Y", "KY");
                if (cStory != null && (cKx != null || cKy != null))
                {
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        var st = t.Get(i, cStory).Trim();
                        if (st.Length == 0) continue;
                        // A missing direction column yields 0, which CheckStiffnessDirection
                        // treats as "skip this direction".
                        double kx = cKx != null ? Math.Abs(t.GetNumber(i, cKx, 0)) : 0.0;
                        double ky = cKy != null ? Math.Abs(t.GetNumber(i, cKy, 0)) : 0.0;
                        StoryStiff row;
                        if (!byStory.TryGetValue(st, out row))
                        {
                            row = new StoryStiff { Story = st, Kx = kx, Ky = ky };
                            byStory[st] = row;
                        }
                        else
                        {
                            if (kx > row.Kx) row.Kx = kx;
                            if (ky > row.Ky) row.Ky = ky;
                        }
                    }
                }
            }
        }
        catch { }

        var ordered = new List<StoryStiff>();
        foreach (var s in storyOrderTopDown)
        {
            StoryStiff row;
            if (byStory.TryGetValue(s, out row))
                ordered.Add(row);
        }
        if (ordered.Count == 0)
            ordered.AddRange(byStory.Values);
        return ordered;
    }

    /// <summary>
    /// Walks upward from the story above, taking up to three positive values; zeros are skipped and
    /// the walk reaches further up. It returns their average only when three are found, otherwise
    /// 0, which turns off the 80% check. Example: values 120, 0, 90 and 100 above give
    /// (120+90+100)/3 = 103.3.
    /// </summary>
    private static double AvgAbove(List<StoryStiff> rows, int index, bool isX)
    {
        int cnt = 0;
        double acc = 0.0;
        for (int j = index - 1; j >= 0 && cnt < 3; j--)
        {
            double v = isX ? rows[j].Kx : rows[j].Ky;
            if (v > 0) { acc += v; cnt++; }
        }
        return cnt == 3 ? acc / 3.0 : 0.0;
    }

    /// <summary>
    /// Adds at most one flag per story and direction, because the adjacent-story test returns
    /// before the average test. Example: kCur 85, kAbove 100 (not below 70) and kAvg3 110 give 85
    /// &lt; 88, flagged "77% &lt; 80% avg3".
    /// </summary>
    private static void CheckStiffnessDirection(string story, string dir, double kCur, double kAbove, double kAvg3, List<string> flags)
    {
        if (kCur <= 0.0) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (kAbove > 0 && kCur < 0.70 * kAbove)
        {
            flags.Add(string.Format(inv, "{0} ({1}: {2:0}% < 70% adj)", story, dir, kCur / kAbove * 100.0));
            return;
        }
        if (kAvg3 > 0 && kCur < 0.80 * kAvg3)
        {
            flags.Add(string.Format(inv, "{0} ({1}: {2:0}% < 80% avg3)", story, dir, kCur / kAvg3 * 100.0));
        }
    }

    /// <summary>
    /// Uses only the Mass X column. Rows with no story name or non-positive mass are skipped, and
    /// several rows for the same story are summed. Stories missing from the order list are dropped,
    /// and there is no unordered fallback, so a name mismatch gives an empty list.
    /// </summary>
    private static List<StoryMassRow> ReadStoryMasses(ControlContext ctx, List<string> storyOrderTopDown)
    {
        var massByStory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var t = ctx.Etabs.GetTable("Centers of Mass and Rigidity");
            if (t != null && t.RowCount > 0)
            {
                var cStory = FindColumn(t, "Story");
                var cMx = FindColumn(t, "Mass X", "MassX");
                if (cStory != null && cMx != null)
                {
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        var st = t.Get(i, cStory).Trim();
                        double mx = Math.Abs(t.GetNumber(i, cMx, 0));
                        if (st.Length == 0 || mx <= 0) continue;
                        double acc;
                        massByStory[st] = massByStory.TryGetValue(st, out acc) ? acc + mx : mx;
                    }
                }
            }
        }
        catch { }

        var ordered = new List<StoryMassRow>();
        foreach (var s in storyOrderTopDown)
        {
            double mx;
            if (massByStory.TryGetValue(s, out mx))
                ordered.Add(new StoryMassRow { Story = s, Mass = mx });
        }
        return ordered;
    }

    /// <summary>
    /// Tries the drift table first and reads the displacement table only if the first one gave no
    /// usable rows. Only cases that LooksSeismic accepts are kept, keyed by story and direction. A
    /// missing Direction column makes every direction "X". The returned list follows the order in
    /// which each key first appeared.
    /// </summary>
    private static List<TorsionRow> ReadTorsionalSensitivity(ControlContext ctx)
    {
        var bestByStoryDir = new Dictionary<string, TorsionRow>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var tableNames = new[] { "Story Max Over Avg Drifts", "Story Max Over Avg Displacements" };
        foreach (var tn in tableNames)
        {
            Table t = null;
            try { t = ctx.Etabs.GetTable(tn); } catch { t = null; }
            if (t == null || t.RowCount == 0) continue;
            var cs = FindColumn(t, "Story");
            var cc = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
            var cd = FindColumn(t, "Direction");
            var ca = FindColumn(t, "Ratio");
            if (cs == null || cc == null || ca == null) continue;
            for (int i = 0; i < t.RowCount; i++)
            {
                var cseName = t.Get(i, cc).Trim();
                if (!LooksSeismic(cseName)) continue;
                var st = t.Get(i, cs).Trim();
                var dir = cd != null ? t.Get(i, cd).Trim() : "X";
                double B = Math.Abs(t.GetNumber(i, ca, 0));
                if (st.Length == 0 || B <= 0) continue;
                var key = st + "|" + dir;
                TorsionRow cur;
                if (!bestByStoryDir.TryGetValue(key, out cur))
                {
                    bestByStoryDir[key] = new TorsionRow { Story = st, CaseName = cseName, Direction = dir, B = B };
                    order.Add(key);
                }
                else if (B > cur.B)
                {
                    cur.B = B;
                    cur.CaseName = cseName;
                }
            }
            // The loop stops as soon as one table gives at least one row, so the two tables are
            // never mixed.
            if (order.Count > 0) break;
        }
        return order.Select(k => bestByStoryDir[k]).ToList();
    }

    /// <summary>
    /// For each frame whose design orientation is Column, the angle from vertical is
    /// atan2(horizontal length, vertical length) in degrees. Columns with no height difference are
    /// skipped, and a frame whose calls fail is passed over. Example: dz 3.0 and dxy 0.15 give
    /// about 2.86 degrees, which is counted as above 2. maxDeg tracks the steepest column even when
    /// none passes 2 degrees.
    /// </summary>
    private static int CheckSlopedColumns(ETABSv1.cSapModel sap, out double maxDeg)
    {
        maxDeg = 0.0;
        int cnt = 0;
        try
        {
            int n = 0; string[] names = null;
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return 0;
            foreach (var nm in names)
            {
                ETABSv1.eFrameDesignOrientation ori = ETABSv1.eFrameDesignOrientation.Other;
                if (sap.FrameObj.GetDesignOrientation(nm, ref ori) != 0) continue;
                if (ori != ETABSv1.eFrameDesignOrientation.Column) continue;
                string p1 = "", p2 = "";
                if (sap.FrameObj.GetPoints(nm, ref p1, ref p2) != 0) continue;
                double x1=0,y1=0,z1=0,x2=0,y2=0,z2=0;
                if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1) != 0) continue;
                if (sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2) != 0) continue;
                double dz = Math.Abs(z2 - z1);
                if (dz < 1e-6) continue;
                double dxy = Math.Sqrt((x2-x1)*(x2-x1) + (y2-y1)*(y2-y1));
                double ang = Math.Atan2(dxy, dz) * 180.0 / Math.PI;
                if (ang > maxDeg) maxDeg = ang;
                if (ang > 2.0) cnt++;
            }
        }
        catch { }
        return cnt;
    }

    /// <summary>
    /// Decides by case name alone, ignoring case. For example, "EQX" matches through "EQ" and "RS1"
    /// through the "RS" prefix; blank names never match.
    /// </summary>
    private static bool LooksSeismic(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        var up = caseName.ToUpperInvariant();
        return up.Contains("EQ") || up.StartsWith("EX") || up.StartsWith("EY")
            || up.Contains("SPEC") || up.StartsWith("RS") || up.StartsWith("SP")
            || up.Contains("SEIS") || up.Contains("DRIFT");
    }

    /// <summary>
    /// First asks Has for each candidate in the order given, then falls back to the first column
    /// header that contains a candidate, ignoring case, and returns that actual header. Example:
    /// "Stiff X" would find a header such as "Stiff X (kN/m)". Returns null when nothing matches.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
            if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            var hit = t.Columns.FirstOrDefault(col => col.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
