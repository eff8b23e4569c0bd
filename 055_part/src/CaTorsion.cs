/*
 * Checks the torsion in horizontal concrete beams of an ETABS model against the cracking torque
 * Tcr, and reports a pass, a warning or a failure. Run switches model units, reads rectangular
 * section sizes, material f'c and frame geometry, then reads the beam force table and the concrete
 * design summary, and restores the caller's units. ExtractBeamTorsion joins the force rows to beam
 * metadata and sections, keeps the peak |T| per beam, and classifies each beam against 0.25*Tcr
 * and 0.67*Tcr. Only equilibrium beams above 0.67*Tcr fail the run; compatibility beams that need
 * design give a warning status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;

// CSA A23.3-19 Clause 11.2.9:
// beam torsion review
// Tcr = (Acp^2 / pcp) * 0.38 * lambda * phi_c * sqrt(f'c)
//
// Per CSA A23.3-19 Cl. 11.2.9.2, for compatibility torsion (statically
// indeterminate members), the factored torsional load at Tf may be reduced to
// 0.67 * Tcr, provided ADJACENT MOMENTS AND SHEARS ARE REDISTRIBUTED. ETABS
// designs for the full elastic Tf and does not auto-apply the 0.67 reduction,
// so any beam whose Tf exceeds 0.67 * Tcr requires either (a) an explicit
// redistribution per Cl. 11.2.9.2 to justify a design at 0.67 * Tcr, or (b)
// full Tf design per Cl. 11.2.9.1.
public class CaTorsion : IControl
{
    /// <summary>
    /// Entry point: reads options, gathers model data, classifies each beam and builds the
    /// messages, the sorted result table and the summary keys; any exception becomes a failed
    /// result carrying its message.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        // The language is resolved before the try block so that the catch branch can also localise
        // its failure text.
        string lang = ResolveLang(ctx);
        bool fr = Etabs.Plugins.Ca.CaText.IsFrench(lang);
        try
        {
            // f'c is never taken below 15 MPa, even if the option is set lower; a section whose
            // own material reports no f'c uses this value.
            double defaultFc = Math.Max(15.0, ctx.GetNumber("DefaultFcMpa", 30.0));
            double lambda = ParseLambda(ctx.GetText("ConcreteDensity", "Normal density (lambda = 1.00)"));
            string torsionModeText = ctx.GetText("TorsionMode", "Auto-classify");
            // Both flags stay false whenever the text contains "Auto"; for the default
            // "Auto-classify", a beam is then an equilibrium beam only if it is detected as a
            // cantilever.
            bool forceCompat = torsionModeText.IndexOf("Compatibility", StringComparison.OrdinalIgnoreCase) >= 0
                               && torsionModeText.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) < 0;
            bool forceEquil = torsionModeText.IndexOf("Equilibrium", StringComparison.OrdinalIgnoreCase) >= 0
                              && torsionModeText.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) < 0;
            // An empty filter keeps every output case; otherwise a row is kept when its case name
            // contains this text, ignoring case.
            string caseFilter = (ctx.GetText("LoadCaseFilter", "") ?? "").Trim();
            bool runAnalysis = ctx.GetBool("RunAnalysisIfNeeded", true);

            var model = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            ETABSv1.eUnits oldUnits = model.GetPresentUnits();

            Dictionary<string, SectionProps> sections;
            Dictionary<string, BeamMeta> beamMeta;
            Table forcesTbl;
            Table designTbl;

            try
            {
                // Analysis is started only when the model is unlocked, taken here to mean it holds
                // no results yet; a locked model keeps its existing results.
                if (runAnalysis && !model.GetModelIsLocked())
                {
                    ctx.Log(Etabs.Plugins.Ca.CaText.T(lang,
                        "Running ETABS analysis...",
                        "Lancement de l'analyse ETABS..."));
                    ctx.Etabs.RunAnalysis();
                }

                // Section dimensions are read in mm and f'c in MPa (N/mm2), as ComputeTcrKnM expects.
                model.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
                sections = ReadConcreteSectionsMm(model, defaultFc);
                // Frame coordinates are also read in mm here, so the 50 mm and 1 mm tolerances in
                // ReadBeamMetadata are in millimetres.
                beamMeta = ReadBeamMetadata(model);

                // Forces are read in kN and m, so column T arrives directly in kN.m, the unit used
                // for Tf and Tcr.
                model.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
                // Every load case and combination is selected first, so the forces table holds
                // rows for all of them and the case filter can choose among them.
                SelectAllForOutput(model);
                forcesTbl = SafeGetTable(ctx, "Element Forces - Beams");

                // The design summary is read in kN and mm, so the torsion steel columns come out
                // in mm2/mm and mm2.
                model.SetPresentUnits(ETABSv1.eUnits.kN_mm_C);
                designTbl = FindDesignTable(ctx,
                    "Concrete Beam Design Summary - CSA A23 3-19",
                    "Concrete Beam Design Summary");
            }
            finally
            {
                // The caller's units are restored even if a read throws, before that exception
                // reaches the outer catch.
                model.SetPresentUnits(oldUnits);
            }

            // Only the case where both tables are empty fails here; if only the design table has
            // rows, ExtractBeamTorsion returns nothing and the "no demands" failure below applies
            // instead.
            if (forcesTbl == null || forcesTbl.RowCount == 0)
            {
                if (designTbl == null || designTbl.RowCount == 0)
                {
                    return ControlResult.Failed(
                        Etabs.Plugins.Ca.CaText.T(lang,
                            "Neither 'Element Forces - Beams' nor 'Concrete Beam Design Summary - CSA A23 3-19' returned data. Verify the model is analyzed in ETABS.",
                            "Aucune donnee dans 'Element Forces - Beams' ni 'Concrete Beam Design Summary - CSA A23 3-19'. Verifiez que le modele est analyse dans ETABS."));
                }
            }

            var designRows = ExtractDesignTorsion(designTbl);
            var items = ExtractBeamTorsion(forcesTbl, beamMeta, sections, designRows,
                                            caseFilter, defaultFc, lambda, forceCompat, forceEquil, lang);

            if (items.Count == 0)
            {
                return ControlResult.Failed(
                    Etabs.Plugins.Ca.CaText.T(lang,
                        "No concrete beam torsion demands were extracted. Check LoadCaseFilter or beam section assignments.",
                        "Aucune sollicitation de torsion n'a ete extraite pour les poutres en beton. Verifiez LoadCaseFilter ou les sections."));
            }

            // These counts overlap: compatCapCount covers equilibrium and compatibility beams
            // between 0.25 and 0.67 Tcr, while the two exceed counts split beams above 0.67 Tcr by
            // IsEquilibrium.
            int negligibleCount = items.Count(x => !x.NeedsDesign);
            int compatCapCount = items.Count(x => x.NeedsDesign && !x.ExceedsCompatCap);
            int compatExceedCount = items.Count(x => x.ExceedsCompatCap && !x.IsEquilibrium);
            int equilExceedCount = items.Count(x => x.ExceedsCompatCap && x.IsEquilibrium);
            // A beam with Tcr of zero (missing size or f'c) counts as ratio 0, so it can never set
            // the maximum.
            double maxRatio = items.Max(x => x.TcrKnM > 0 ? x.TfKnM / x.TcrKnM : 0);
            // Only equilibrium beams above the 0.67*Tcr cap fail the check; compatibility beams
            // above it can still pass, because redistribution may justify the cap.
            bool passed = (equilExceedCount == 0);

            string message;
            if (equilExceedCount > 0)
            {
                message = string.Format(inv, Etabs.Plugins.Ca.CaText.T(lang,
                    "Torsion ALERT (CSA A23.3-19 Cl. 11.2.9): {0} equilibrium beam(s) exceed 0.67*Tcr (full Tf required); {1} compatibility beam(s) > 0.67*Tcr; {2} negligible (<= 0.25*Tcr).",
                    "ALERTE Torsion (CSA A23.3-19 art. 11.2.9) : {0} poutre(s) en torsion d'equilibre depassent 0.67*Tcr (Tf complet requis); {1} en torsion de compatibilite > 0.67*Tcr; {2} negligeable(s) (<= 0.25*Tcr)."),
                    equilExceedCount, compatExceedCount, negligibleCount);
            }
            else if (compatExceedCount > 0 || compatCapCount > 0)
            {
                message = string.Format(inv, Etabs.Plugins.Ca.CaText.T(lang,
                    "Torsion check COMPLETE (CSA A23.3-19 Cl. 11.2.9): {0} beam(s) > 0.67*Tcr (compatibility cap + redistribution eligible), {1} between 0.25*Tcr and 0.67*Tcr, {2} negligible.",
                    "Controle de torsion TERMINE (CSA A23.3-19 art. 11.2.9) : {0} poutre(s) > 0.67*Tcr (plafond de compatibilite + redistribution applicable), {1} entre 0.25*Tcr et 0.67*Tcr, {2} negligeable(s)."),
                    compatExceedCount, compatCapCount, negligibleCount);
            }
            else
            {
                message = string.Format(inv, Etabs.Plugins.Ca.CaText.T(lang,
                    "Torsion PASS (CSA A23.3-19 Cl. 11.2.9.1): all {0} concrete beam(s) have Tf <= 0.25*Tcr (max Tf/Tcr = {1:0.00}). Torsion may be neglected.",
                    "Torsion CONFORME (CSA A23.3-19 art. 11.2.9.1) : toutes les {0} poutre(s) en beton ont Tf <= 0.25*Tcr (max Tf/Tcr = {1:0.00}). Torsion negligeable."),
                    items.Count, maxRatio);
            }

            var result = passed ? ControlResult.Ok(message) : ControlResult.Failed(message);
            // A passing run that still has beams needing torsion design is flagged as a warning
            // instead of a plain success.
            if (passed && (compatExceedCount > 0 || compatCapCount > 0))
            {
                result.Set("Status", "warning");
            }
            // The constants 0.65 and 8.0 passed here match the phi_c and the sqrt(f'c) limit
            // hard-coded in ComputeTcrKnM; changing one without the other makes the note wrong.
            result.AddMessage(string.Format(inv, Etabs.Plugins.Ca.CaText.T(lang,
                "CSA A23.3-19 Cl. 11.2.9.1: Tcr = (Acp^2 / pcp) * 0.38 * lambda * phi_c * sqrt(f'c), with phi_c = {0:0.00}, lambda = {1:0.00}, sqrt(f'c) <= {2:0.0} MPa. Torsion may be neglected when Tf <= 0.25*Tcr.",
                "CSA A23.3-19 art. 11.2.9.1 : Tcr = (Acp^2 / pcp) * 0.38 * lambda * phi_c * sqrt(f'c), avec phi_c = {0:0.00}, lambda = {1:0.00}, sqrt(f'c) <= {2:0.0} MPa. Torsion negligeable si Tf <= 0.25*Tcr."),
                0.65, lambda, 8.0));
            result.AddMessage(Etabs.Plugins.Ca.CaText.T(lang,
                "CSA A23.3-19 Cl. 11.2.9.2: For compatibility torsion in indeterminate members, factored torsion at the support face may be reduced to 0.67*Tcr (varying linearly to zero at midspan for spandrels), provided adjacent moments and shears are redistributed. ETABS 22 designs for full elastic Tf and does NOT auto-apply 0.67*Tcr reduction.",
                "CSA A23.3-19 art. 11.2.9.2 : Pour la torsion de compatibilite dans les elements hyperstatiques, la torsion ponderee a la face d'appui peut etre reduite a 0.67*Tcr (lineaire jusqu'a zero a mi-portee pour les poutres de rive), a condition de redistribuer les moments et efforts tranchants adjacents. ETABS 22 dimensionne pour le Tf elastique complet sans appliquer automatiquement la reduction a 0.67*Tcr."));

            var table = new ResultTable(
                Etabs.Plugins.Ca.CaText.T(lang,
                    "Concrete Beam Torsion Check — CSA A23.3-19 Cl. 11.2.9.1 & 11.2.9.2",
                    "Verification de torsion des poutres — CSA A23.3-19 art. 11.2.9.1 et 11.2.9.2"),
                new[]
                {
                    Etabs.Plugins.Ca.CaText.Story(lang),
                    Etabs.Plugins.Ca.CaText.Beam(lang),
                    Etabs.Plugins.Ca.CaText.T(lang, "Section bxh (mm)", "Section bxh (mm)"),
                    "f'c (MPa)",
                    "Tf (kN.m)",
                    Etabs.Plugins.Ca.CaText.T(lang, "Gov. Case", "Cas"),
                    "0.25*Tcr (kN.m)",
                    "0.67*Tcr (kN.m)",
                    "Tf / Tcr",
                    Etabs.Plugins.Ca.CaText.T(lang, "ETABS At/s (mm2/mm)", "ETABS At/s (mm2/mm)"),
                    Etabs.Plugins.Ca.CaText.T(lang, "Classification / Action", "Classification / Action")
                });
            // Rows are listed from the highest Tf/Tcr down, so the most critical beams come first.
            foreach (var g in items.OrderByDescending(x => x.TcrKnM > 0 ? x.TfKnM / x.TcrKnM : 0))
            {
                double ratio = g.TcrKnM > 0 ? g.TfKnM / g.TcrKnM : 0;
                table.AddRow(new object[]
                {
                    g.Story,
                    g.Beam,
                    string.Format(inv, "{0:0}x{1:0}", g.WidthMm, g.DepthMm),
                    g.FcMpa.ToString("0.0", inv),
                    g.TfKnM.ToString("0.00", inv),
                    g.GovCase,
                    g.ThresholdKnM.ToString("0.00", inv),
                    g.CompatCapKnM.ToString("0.00", inv),
                    ratio.ToString("0.00", inv),
                    g.EtabsAtOverS > 0 ? g.EtabsAtOverS.ToString("0.000", inv) : "-",
                    g.Classification
                });
            }
            result.AddTable(table);
            result.Set("caTorsionBeamsChecked", items.Count);
            result.Set("caTorsionNegligibleCount", negligibleCount);
            result.Set("caTorsionCompatCapCount", compatExceedCount);
            result.Set("caTorsionEquilExceedCount", equilExceedCount);
            result.Set("caTorsionMaxRatio", Math.Round(maxRatio, 3));
            result.Set("lang", fr ? "fr" : "en");
            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("Error in ca.torsion: " + ex.Message);
            return ControlResult.Failed(
                Etabs.Plugins.Ca.CaText.T(lang,
                    "Torsion check failed: ",
                    "Echec du controle de torsion : ") + ex.Message);
        }
    }

    /// <summary>
    /// Rectangular frame section read in mm, with the f'c of its material and whether that material
    /// is concrete.
    /// </summary>
    private sealed class SectionProps
    {
        public string Name;
        public double WidthMm;
        public double DepthMm;
        /// <summary>
        /// Either the material's own f'c or the default when the material reports none.
        /// </summary>
        public double FcMpa;
        public bool IsConcrete;
    }

    /// <summary>
    /// Horizontal frame found by ReadBeamMetadata, stored under its unique name and, when labelled,
    /// under "story|label".
    /// </summary>
    private sealed class BeamMeta
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        /// <summary>
        /// End point names, used to count how many frames meet at each end.
        /// </summary>
        public string Pt1;
        public string Pt2;
        /// <summary>
        /// True when at least one end point is shared with no other frame of any kind.
        /// </summary>
        public bool IsCantilever;
    }

    /// <summary>
    /// One row of the output, for one beam on one story, accumulated over every force row kept for
    /// it.
    /// </summary>
    private sealed class BeamTorsionItem
    {
        public string Story;
        public string Beam;
        public string UniqueName;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double FcMpa;
        /// <summary>
        /// Largest absolute torsion over all kept rows and stations, in kN.m; GovCase names the
        /// case of that row.
        /// </summary>
        public double TfKnM;
        public string GovCase;
        public double TcrKnM;
        /// <summary>
        /// ThresholdKnM is 0.25*Tcr and CompatCapKnM is 0.67*Tcr, both fixed when the beam is first
        /// seen.
        /// </summary>
        public double ThresholdKnM;
        public double CompatCapKnM;
        /// <summary>
        /// Largest At/s and Al found in the design summary for this beam, each zero when no row
        /// matched.
        /// </summary>
        public double EtabsAtOverS;
        public double EtabsAlMm2;
        /// <summary>
        /// Set from forceEquil, or, when neither mode is forced, from the cantilever flag.
        /// </summary>
        public bool IsEquilibrium;
        public string Classification;
        public bool NeedsDesign;
        public bool ExceedsCompatCap;
    }

    /// <summary>
    /// Returns Tcr in kN.m from b and h in mm and f'c in MPa; any non-positive input gives 0.
    /// Example: 300x600, f'c 30, lambda 1: Acp = 180000, pcp = 1800, Acp^2/pcp = 1.8e7, sqrt(30) =
    /// 5.477, so Tcr = 1.8e7*0.38*0.65*5.477 = 2.435e7 N.mm, or 24.35 kN.m.
    /// </summary>
    private static double ComputeTcrKnM(double bMm, double hMm, double fcMpa, double lambda)
    {
        if (bMm <= 0 || hMm <= 0 || fcMpa <= 0)
        {
            return 0.0;
        }
        double acp = bMm * hMm;
        double pcp = 2.0 * (bMm + hMm);
        // sqrt(f'c) is limited to 8, so any f'c above 64 MPa gives the same Tcr as 64 MPa.
        double sqrtFc = Math.Min(Math.Sqrt(fcMpa), 8.0);
        double tcrNmm = acp * acp / pcp * 0.38 * lambda * 0.65 * sqrtFc;
        return tcrNmm / 1.0e6;
    }

    /// <summary>
    /// Groups the force rows by beam, keeps the peak |T| and its case, attaches the ETABS torsion
    /// steel and classifies each beam. The result keeps the order in which beams are first seen.
    /// </summary>
    private static List<BeamTorsionItem> ExtractBeamTorsion(Table forcesTbl,
        Dictionary<string, BeamMeta> beams,
        Dictionary<string, SectionProps> sections,
        Dictionary<string, double[]> etabsDesignT,
        string caseFilter,
        double defaultFc,
        double lambda,
        bool forceCompat,
        bool forceEquil,
        string lang)
    {
        var groups = new Dictionary<string, BeamTorsionItem>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<BeamTorsionItem>();

        if (forcesTbl != null && forcesTbl.RowCount > 0)
        {
            string storyCol = FindColumn(forcesTbl, "Story");
            string beamCol = FindColumn(forcesTbl, "Beam", "Frame", "Label");
            string uNameCol = FindColumn(forcesTbl, "UniqueName", "Unique Name");
            string outCaseCol = FindColumn(forcesTbl, "Output Case", "OutputCase", "Load Case/Combo", "Case");
            string tCol = FindColumn(forcesTbl, "T", "Torsion");

            // Without a torsion column, or without any way to name the beam, no rows are read and
            // an empty list is returned.
            if (tCol != null && (beamCol != null || uNameCol != null))
            {
                for (int r = 0; r < forcesTbl.RowCount; r++)
                {
                    string outCase = outCaseCol != null ? forcesTbl.Get(r, outCaseCol).Trim() : "";
                    if (caseFilter.Length > 0 && outCase.IndexOf(caseFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    string story = storyCol != null ? forcesTbl.Get(r, storyCol).Trim() : "";
                    string beam = beamCol != null ? forcesTbl.Get(r, beamCol).Trim() : "";
                    string uName = uNameCol != null ? forcesTbl.Get(r, uNameCol).Trim() : "";

                    var meta = LookupBeam(beams, uName, story, beam);
                    // Rows for beams that are not horizontal, lack a rectangular section or use a
                    // non-concrete material are skipped.
                    if (meta == null || !sections.TryGetValue(meta.SectionName, out var sec) || !sec.IsConcrete) continue;

                    // Only the magnitude counts; torsion of either sign is compared with Tcr.
                    double tKnM = Math.Abs(forcesTbl.GetNumber(r, tCol, 0.0));
                    // Keyed by story and unique name, so repeated rows for the same beam at other
                    // stations or cases merge into one item.
                    string key = (meta.Story + "|" + meta.UniqueName).ToUpperInvariant();

                    BeamTorsionItem item;
                    if (!groups.TryGetValue(key, out item))
                    {
                        // Tcr and its two limits are computed once, from the first row seen for
                        // the beam; later rows only raise Tf.
                        double fcMpa = sec.FcMpa > 0 ? sec.FcMpa : defaultFc;
                        double tcrKnM = ComputeTcrKnM(sec.WidthMm, sec.DepthMm, fcMpa, lambda);
                        item = new BeamTorsionItem
                        {
                            Story = meta.Story,
                            Beam = !string.IsNullOrEmpty(meta.Label) ? meta.Label : meta.UniqueName,
                            UniqueName = meta.UniqueName,
                            SectionName = meta.SectionName,
                            WidthMm = sec.WidthMm,
                            DepthMm = sec.DepthMm,
                            FcMpa = fcMpa,
                            TfKnM = tKnM,
                            GovCase = outCase,
                            TcrKnM = tcrKnM,
                            ThresholdKnM = 0.25 * tcrKnM,
                            CompatCapKnM = 0.67 * tcrKnM,
                            IsEquilibrium = forceEquil || (!forceCompat && meta.IsCantilever),
                        };
                        groups[key] = item;
                        ordered.Add(item);
                    }
                    else if (tKnM > item.TfKnM)
                    {
                        item.TfKnM = tKnM;
                        item.GovCase = outCase;
                    }
                }
            }
        }

        foreach (var item in ordered)
        {
            // The design data is found by unique name first, then by "story|Beam", where Beam is
            // the label or, when the beam has none, the unique name.
            if (etabsDesignT.TryGetValue(item.UniqueName, out var atLine) ||
                etabsDesignT.TryGetValue(item.Story + "|" + item.Beam, out atLine))
            {
                item.EtabsAtOverS = atLine[0];
                item.EtabsAlMm2 = atLine[1];
            }

            // The 1e-6 kN.m tolerance keeps values that equal a limit, up to rounding, in the
            // lower class. With Tcr = 24.35, Tf = 6.0 is negligible (limit 6.09), Tf = 10 needs
            // design (cap 16.31), Tf = 20 exceeds the cap.
            if (item.TfKnM <= item.ThresholdKnM + 1e-6)
            {
                item.NeedsDesign = false;
                item.ExceedsCompatCap = false;
                item.Classification = Etabs.Plugins.Ca.CaText.T(lang, "NEGLIGIBLE (<= 0.25 Tcr)", "NEGLIGEABLE (<= 0.25 Tcr)");
            }
            else if (item.TfKnM <= item.CompatCapKnM + 1e-6)
            {
                item.NeedsDesign = true;
                item.ExceedsCompatCap = false;
                item.Classification = item.IsEquilibrium
                    ? Etabs.Plugins.Ca.CaText.T(lang, "EQUILIBRIUM DESIGN (<= 0.67 Tcr)", "TORSION EQUILIBRE (<= 0.67 Tcr)")
                    : Etabs.Plugins.Ca.CaText.T(lang, "DESIGN REQUIRED (<= 0.67 Tcr)", "DIMENSIONNEMENT REQUIS (<= 0.67 Tcr)");
            }
            else
            {
                item.NeedsDesign = true;
                item.ExceedsCompatCap = true;
                item.Classification = item.IsEquilibrium
                    ? Etabs.Plugins.Ca.CaText.T(lang, "EQUILIBRIUM — FULL Tf REQUIRED", "EQUILIBRE — Tf COMPLET REQUIS")
                    : Etabs.Plugins.Ca.CaText.T(lang, "COMPATIBILITY CAP 0.67 Tcr (REDISTRIBUTE)", "PLAFOND COMPATIBILITE 0.67 Tcr (REDISTRIBUER)");
            }
        }

        return ordered;
    }

    /// <summary>
    /// Builds a case-insensitive map from the design summary, keyed both by unique name and by
    /// "story|label", giving the largest At/s and Al for each key.
    /// </summary>
    private static Dictionary<string, double[]> ExtractDesignTorsion(Table t)
    {
        var dict = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        if (t == null || t.RowCount == 0) return dict;

        string storyCol = FindColumn(t, "Story");
        string nameCol = FindColumn(t, "Label", "Beam", "Frame");
        string uNameCol = FindColumn(t, "UniqueName", "Unique Name");
        string atCol = FindColumn(t, "At/s", "AtOverS", "TTorsion", "TorsionRebar", "Torsion Tran");
        string alCol = FindColumn(t, "Al", "TorsionLong", "Torsion Long");

        // When neither a transverse nor a longitudinal torsion column is found, the map stays
        // empty and every beam shows "-".
        if (atCol == null && alCol == null) return dict;

        for (int r = 0; r < t.RowCount; r++)
        {
            string story = storyCol != null ? t.Get(r, storyCol).Trim() : "";
            string beam = nameCol != null ? t.Get(r, nameCol).Trim() : "";
            string uName = uNameCol != null ? t.Get(r, uNameCol).Trim() : "";
            double at = atCol != null ? t.GetNumber(r, atCol, 0.0) : 0.0;
            double al = alCol != null ? t.GetNumber(r, alCol, 0.0) : 0.0;
            // A row can be stored under both keys; rows with neither a unique name nor a label add
            // nothing.
            if (uName.Length > 0) UpdatePairMax(dict, uName, at, al);
            if (beam.Length > 0) UpdatePairMax(dict, story + "|" + beam, at, al);
        }
        return dict;
    }

    /// <summary>
    /// The first value for a key stores a new pair; later values raise each slot on its own, so
    /// At/s and Al may come from different rows.
    /// </summary>
    private static void UpdatePairMax(Dictionary<string, double[]> map, string key, double a, double b)
    {
        double[] existing;
        if (!map.TryGetValue(key, out existing))
        {
            map[key] = new double[] { a, b };
            return;
        }
        if (a > existing[0]) existing[0] = a;
        if (b > existing[1]) existing[1] = b;
    }

    /// <summary>
    /// Maps each frame section name to its size and material data; a section is skipped when
    /// GetRectangle returns a nonzero code or reports a non-positive size.
    /// </summary>
    private static Dictionary<string, SectionProps> ReadConcreteSectionsMm(ETABSv1.cSapModel sap, double defaultFc)
    {
        var result = new Dictionary<string, SectionProps>(StringComparer.OrdinalIgnoreCase);
        var fcCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var concCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int nameCount = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref nameCount, ref names) != 0 || names == null)
            {
                return result;
            }
            foreach (var name in names)
            {
                string fileName = "", matProp = "", concreteType = "", reinfConfig = "";
                double depth = 0, width = 0;
                int color = 0;
                if (sap.PropFrame.GetRectangle(name, ref fileName, ref matProp, ref depth, ref width, ref color, ref concreteType, ref reinfConfig) != 0) continue;
                if (depth <= 0 || width <= 0) continue;
                // Must run before FcMpa is set below, since it is this call that fills fcCache for
                // the material.
                bool isConc = ReadMaterialFc(sap, matProp, defaultFc, concCache, fcCache);
                result[name] = new SectionProps
                {
                    Name = name,
                    WidthMm = width,
                    DepthMm = depth,
                    FcMpa = fcCache.ContainsKey(matProp) ? fcCache[matProp] : defaultFc,
                    IsConcrete = isConc,
                };
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Returns whether the material is concrete and stores its f'c in fcCache; each named material
    /// is read from the model only once and then served from the caches.
    /// </summary>
    private static bool ReadMaterialFc(ETABSv1.cSapModel sap, string matName, double defaultFc,
                                       Dictionary<string, bool> concCache, Dictionary<string, double> fcCache)
    {
        // A blank material name counts as concrete without any lookup.
        if (string.IsNullOrWhiteSpace(matName)) return true;
        bool cached;
        if (concCache.TryGetValue(matName, out cached)) return cached;

        // If the material query fails, the material is treated as concrete with the default f'c.
        bool isConc = true;
        double fc = defaultFc;
        try
        {
            ETABSv1.eMatType type = ETABSv1.eMatType.Concrete;
            int color = 0;
            string noDesign = "", noStandard = "";
            if (sap.PropMaterial.GetMaterial(matName, ref type, ref color, ref noDesign, ref noStandard) == 0)
            {
                isConc = (type == ETABSv1.eMatType.Concrete);
            }
            if (isConc)
            {
                double concreteFc = 0, lightWeight = 0, fcLightweight = 0;
                bool fcsFactor = false;
                int ssType = 0, ssHysteresis = 0;
                double strainAtFc = 0, strainUltimate = 0, finalSlope = 0;
                // The default f'c is kept unless the query succeeds and returns a positive value.
                if (sap.PropMaterial.GetOConcrete(matName, ref concreteFc, ref fcsFactor, ref lightWeight, ref ssType, ref ssHysteresis, ref fcLightweight, ref strainAtFc, ref strainUltimate, ref finalSlope, 0) == 0 && concreteFc > 0)
                {
                    fc = concreteFc;
                }
            }
        }
        catch { }
        concCache[matName] = isConc;
        fcCache[matName] = fc;
        return isConc;
    }

    /// <summary>
    /// Lists the horizontal frames with their section, story and label, and flags those with a free
    /// end.
    /// </summary>
    private static Dictionary<string, BeamMeta> ReadBeamMetadata(ETABSv1.cSapModel sap)
    {
        var beams = new Dictionary<string, BeamMeta>(StringComparer.OrdinalIgnoreCase);
        var pointDegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var horizontalCandidates = new List<BeamMeta>();

        try
        {
            int nCount = 0;
            string[] names = null, propNames = null, pt1 = null, pt2 = null, stories = null;
            double[] p1x = null, p1y = null, p1z = null, p2x = null, p2y = null, p2z = null;
            double[] ang = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
            int[] color = null;

            if (sap.FrameObj.GetAllFrames(ref nCount, ref names, ref propNames, ref stories,
                                           ref pt1, ref pt2, ref p1x, ref p1y, ref p1z, ref p2x, ref p2y, ref p2z,
                                           ref ang, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z,
                                           ref color, "Global") == 0 && names != null)
            {
                for (int i = 0; i < nCount; i++)
                {
                    // Ends are counted for every frame, columns and braces included, before the
                    // horizontal filter, so a beam end resting on a column has a degree of at
                    // least 2.
                    Inc(pointDegree, pt1[i]);
                    Inc(pointDegree, pt2[i]);

                    double dz = Math.Abs(p2z[i] - p1z[i]);
                    double lenXY = Math.Sqrt((p2x[i] - p1x[i]) * (p2x[i] - p1x[i]) + (p2y[i] - p1y[i]) * (p2y[i] - p1y[i]));
                    // A frame counts as horizontal when its ends differ by less than 50 in height
                    // and it spans more than 1 in plan, both in mm in the units set by Run.
                    if (dz >= 50 || lenXY <= 1) continue; // horizontal beams only

                    string label = "", storyLabel = "";
                    try { sap.FrameObj.GetLabelFromName(names[i], ref label, ref storyLabel); } catch { }

                    var meta = new BeamMeta
                    {
                        UniqueName = names[i],
                        Label = label,
                        Story = stories != null && i < stories.Length ? stories[i] : storyLabel,
                        SectionName = propNames != null && i < propNames.Length ? propNames[i] : "",
                        Pt1 = pt1[i],
                        Pt2 = pt2[i],
                    };
                    horizontalCandidates.Add(meta);
                }
            }
        }
        catch { }

        // Cantilever flags are set only after the loop, once every frame has added to the point
        // degrees.
        foreach (var meta in horizontalCandidates)
        {
            int deg1 = 0, deg2 = 0;
            pointDegree.TryGetValue(meta.Pt1, out deg1);
            pointDegree.TryGetValue(meta.Pt2, out deg2);
            meta.IsCantilever = (deg1 <= 1 || deg2 <= 1);
            beams[meta.UniqueName] = meta;
            // The second key lets force rows that carry only a story and a label still find the
            // beam.
            if (!string.IsNullOrEmpty(meta.Label)) beams[meta.Story + "|" + meta.Label] = meta;
        }

        return beams;
    }

    /// <summary>
    /// Adds one to the count for a point; null or empty point names are ignored.
    /// </summary>
    private static void Inc(Dictionary<string, int> dict, string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        int cur; dict.TryGetValue(key, out cur); dict[key] = cur + 1;
    }

    /// <summary>
    /// Tries the unique name, then "story|label", then the bare label; the bare label only matches
    /// when it equals some frame's unique name, since the map holds no other keys.
    /// </summary>
    private static BeamMeta LookupBeam(Dictionary<string, BeamMeta> map, string uname, string story, string label)
    {
        BeamMeta m;
        if (!string.IsNullOrEmpty(uname) && map.TryGetValue(uname, out m)) return m;
        if (!string.IsNullOrEmpty(label) && map.TryGetValue(story + "|" + label, out m)) return m;
        if (!string.IsNullOrEmpty(label) && map.TryGetValue(label, out m)) return m;
        return null;
    }

    /// <summary>
    /// Selects every load case and combination for table output; any error is ignored and the
    /// current selection stays.
    /// </summary>
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int caseCount = 0; string[] caseNames = null;
            if (sap.LoadCases.GetNameList(ref caseCount, ref caseNames) == 0 && caseNames != null && caseNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            }
            int comboCount = 0; string[] comboNames = null;
            if (sap.RespCombo.GetNameList(ref comboCount, ref comboNames) == 0 && comboNames != null && comboNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null instead of throwing when the table cannot be read.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try { return ctx.Etabs.GetTable(name); }
        catch { return null; }
    }

    /// <summary>
    /// Uses the exact table name if it returns rows; otherwise returns the first listed table whose
    /// name contains both the prefix and "CSA", even if that table is empty.
    /// </summary>
    private static Table FindDesignTable(ControlContext ctx, string exactName, string fallbackPrefix)
    {
        try
        {
            var t = ctx.Etabs.GetTable(exactName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }
        try
        {
            var allNames = ctx.Etabs.GetTableNames();
            if (allNames != null)
            {
                foreach (var n in allNames)
                {
                    if (n.IndexOf(fallbackPrefix, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        n.IndexOf("CSA", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return ctx.Etabs.GetTable(n);
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads lambda from the option text. "Low density (lambda = 0.75)" gives 0.75; a text holding
    /// "semi", even with "low", gives 0.85; anything else, including the default text, gives 1.0.
    /// </summary>
    private static double ParseLambda(string text)
    {
        string lower = (text ?? "").ToLowerInvariant();
        if (lower.Contains("0.75") || (lower.Contains("low") && !lower.Contains("semi"))) return 0.75;
        if (lower.Contains("0.85") || lower.Contains("semi")) return 0.85;
        return 1.0;
    }

    /// <summary>
    /// The "lang" value is read from the options, then from the inputs, and "en" is used when both
    /// are blank.
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        string l = (ctx.GetText("lang", "") ?? "").Trim();
        if (l.Length == 0) l = (ctx.InputText("lang", "en") ?? "en").Trim();
        if (l.Length == 0) l = "en";
        return l;
    }

    /// <summary>
    /// Returns the real column name. Exact matches for all candidates are tried before any partial
    /// match, and candidates are tried in the order given, so earlier names win.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var c in candidates)
        {
            string match = t.Columns.FirstOrDefault(x => x.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }
}
