/*
 * Checks concrete beams and one-way slabs in an open ETABS model against the CSA A23.3-19 Table
 * 9.2 minimum thickness rule and reports the results in English or French. Run reads the user
 * options from the ControlContext. It switches the model to N-mm units while ReadConcreteSections,
 * ReadAllFrames and ReadRestrainedPoints read sections, frames and vertically restrained joints,
 * then restores the original units. It indexes horizontal frames by joint and records the largest
 * column dimension at each joint. Each beam's support type comes either from the user's choice or
 * from DetectSupport, and its depth is compared with h_min computed from the clear span. The
 * results become a pass/fail ControlResult with a reference table, a per-beam table and numeric
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.Ca;

/// <summary>
/// Run is the only entry point. All helpers are static and keep no state between runs; everything
/// they need is passed in as dictionaries and lists built inside Run.
/// </summary>
public class CaDeflection : IControl
{
    /// <summary>
    /// Returns Ok only when every checked span passes. Returns Failed when any span falls short,
    /// when no span qualifies, or when an exception escapes; an exception is logged through ctx.Log
    /// and its message is appended to the localized failure text.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        // The language is resolved before the try block so the catch handler can still localize
        // its failure message.
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);
        try
        {
            // CSA A23.3-19 Table 9.2: One-way supports & load modifier parameters
            string category = ctx.GetText("MemberCategory", "Beam / Ribbed One-Way Slab");
            // Any category text containing "Solid" selects the solid one-way slab column of Table
            // 9.2; every other text uses the beam/ribbed column.
            bool isSolidSlab = category.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0;
            string supportText = ctx.GetText("SupportCondition", "Auto-detect from ETABS connectivity");
            // When the support option mentions "Auto", each beam gets its own support type from
            // DetectSupport and singleSup is ignored; otherwise singleSup applies to every beam.
            bool threeOptionMode = supportText.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) >= 0;
            SupportType singleSup = ParseSupport(supportText);

            double fy = ctx.GetNumber("FyMpa", 400.0);
            // A zero or negative input falls back to 400 MPa, which keeps the modifier positive.
            if (fy <= 0) fy = 400.0;
            // Table 9.2 Note 1: For reinforcement with specified yield strength fy other than 400 MPa,
            // the values of h_min in Table 9.2 shall be multiplied by (0.4 + fy/670)
            double fyModifier = Math.Abs(fy - 400.0) > 0.000001 ? (0.4 + fy / 670.0) : 1.0;

            // Table 9.3 Deflection Limit representative divisor
            double deflDiv = ParseDeflectionDivisor(ctx.GetText("DeflectionLimitCase", "Supporting sensitive non-structural elements (L/480)"));
            // Spans shorter than this are skipped. The value is floored at 100 mm so a zero or
            // negative input cannot admit every tiny frame.
            double minSpanMm = Math.Max(100.0, ctx.GetNumber("MinSpanMm", 500.0));

            // 1. Read ETABS model data via COM
            ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            ETABSv1.eUnits origUnits = sap.GetPresentUnits();
            // All reads below run in N-mm, so lengths, depths and widths arrive in millimetres.
            // The finally block restores the user's units even if a reader throws.
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            Dictionary<string, SectionInfo> sections;
            List<RawFrame> allFrames;
            HashSet<string> restrainedPts;
            try
            {
                sections = ReadConcreteSections(sap);
                allFrames = ReadAllFrames(sap);
                // Restrained points are read after the frames because only joints at frame ends
                // are queried.
                restrainedPts = ReadRestrainedPoints(sap, allFrames);
            }
            finally { sap.SetPresentUnits(origUnits); }

            // 2. Build connectivity map (Joint Name -> List of connected horizontal Beams)
            Dictionary<string, List<RawFrame>> beamsByJoint = new Dictionary<string, List<RawFrame>>(StringComparer.OrdinalIgnoreCase);
            // Every horizontal frame is indexed at both of its joints regardless of material or
            // length, so short or non-concrete beams still count as neighbours when continuity is
            // detected.
            Dictionary<string, double> colSizeAtJoint = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (RawFrame f in allFrames)
            {
                if (f.IsHorizontal)
                {
                    AddToList(beamsByJoint, f.Pt1, f);
                    AddToList(beamsByJoint, f.Pt2, f);
                }
                else
                {
                    SectionInfo sec;
                    // Non-horizontal frames are treated as columns, and a joint's entry keeps the
                    // largest section dimension of any column meeting it. A column with an unknown
                    // section still registers its joints with size 0, which counts as a support in
                    // DetectSupport but trims nothing from the clear span.
                    double maxDim = sections.TryGetValue(f.SectionName, out sec) ? Math.Max(sec.WidthMm, sec.DepthMm) : 0.0;
                    UpdateMax(colSizeAtJoint, f.Pt1, maxDim);
                    UpdateMax(colSizeAtJoint, f.Pt2, maxDim);
                }
            }

            // 3. Evaluate Beams under CSA A23.3-19 Table 9.2
            List<SpanCheck> checks = new List<SpanCheck>();
            foreach (RawFrame beam in allFrames)
            {
                if (!beam.IsHorizontal) continue;
                // For horizontal frames LengthMm is the plan length, so a slight slope does not
                // change the span compared with minSpanMm.
                if (beam.LengthMm < minSpanMm) continue;

                SectionInfo sect;
                // Sections not read as rectangles or concrete tees are absent from the dictionary,
                // so beams using them are skipped.
                if (!sections.TryGetValue(beam.SectionName, out sect) || !sect.IsConcrete || sect.DepthMm <= 0.0) continue;

                SupportType sup = singleSup;
                if (threeOptionMode)
                {
                    sup = DetectSupport(beam, beamsByJoint, colSizeAtJoint, restrainedPts);
                }

                double c1 = 0.0, c2 = 0.0;
                colSizeAtJoint.TryGetValue(beam.Pt1, out c1);
                colSizeAtJoint.TryGetValue(beam.Pt2, out c2);
                // Half of each end column's largest dimension is subtracted: a 6000 mm beam
                // between 400 mm and 500 mm columns gives 6000 − 200 − 250 = 5550 mm.
                double clearSpanMm = beam.LengthMm - 0.5 * c1 - 0.5 * c2;
                // If the columns would remove more than half the span, the centreline length is
                // used instead; for a 6000 mm beam, any computed clear span below 3000 mm reverts
                // to 6000.
                if (clearSpanMm < 0.5 * beam.LengthMm) clearSpanMm = beam.LengthMm; // Fallback

                double divisor = GetTable92Divisor(isSolidSlab, sup);
                // Continuing the 5550 mm example for a beam continuous at both ends with fy = 400:
                // 5550 / 21 × 1.0 ≈ 264.3 mm.
                double hMinMm = clearSpanMm / divisor * fyModifier;

                // The small tolerance lets a depth equal to h_min within rounding pass. A 300 mm
                // deep section against 264.3 mm gives a ratio of 1.135 and passes.
                bool pass = sect.DepthMm >= hMinMm - 0.000001;

                // Beams without a label are reported by their unique name. AllowableDeflMm is the
                // clear span divided by the Table 9.3 divisor, e.g. 5550 / 480 ≈ 11.6 mm; it is
                // only reported and is not compared with any computed deflection.
                checks.Add(new SpanCheck
                {
                    Story = beam.Story,
                    Beam = string.IsNullOrEmpty(beam.Label) ? beam.UniqueName : beam.Label,
                    SectionName = beam.SectionName,
                    WidthMm = sect.WidthMm,
                    DepthMm = sect.DepthMm,
                    CenterSpanMm = beam.LengthMm,
                    ClearSpanMm = clearSpanMm,
                    Support = sup,
                    Divisor = divisor,
                    HMinMm = hMinMm,
                    Ratio = hMinMm > 0.0 ? sect.DepthMm / hMinMm : 99.0,
                    AllowableDeflMm = clearSpanMm / deflDiv,
                    Pass = pass
                });
            }

            // Reached when the model has no frames, when every frame was filtered out, or when a
            // reader swallowed an error and returned empty collections.
            if (checks.Count == 0)
            {
                return ControlResult.Failed(CaText.T(lang,
                    "No concrete beams meeting the minimum span filter were found in ETABS.",
                    "Aucune poutre en beton satisfaisant le filtre de portee minimale n'a ete trouvee dans ETABS."));
            }

            int notPassCount = checks.Count(c => !c.Pass);
            bool allPass = notPassCount == 0;
            // The minimum ratio is the governing value quoted in both summaries; checks is
            // non-empty here, so Min cannot throw.
            double minRatio = checks.Min(c => c.Ratio);

            // Formatting uses the invariant culture so decimals always print with a period,
            // whatever the machine locale.
            string summary = allPass
                ? string.Format(inv, CaText.T(lang,
                    "Minimum thickness PASS (CSA A23.3-19 Table 9.2): all {0} concrete span(s) satisfy h >= h_min (min h/h_min = {1:0.00}). Explicit deflection check not required.",
                    "Epaisseur minimale CONFORME (CSA A23.3-19 Tableau 9.2) : toutes les {0} travee(s) respectent h >= h_min (min h/h_min = {1:0.00}). Calcul explicite de fleche non requis."), checks.Count, minRatio)
                : string.Format(inv, CaText.T(lang,
                    "Deflection calculation REQUIRED (CSA A23.3-19 Table 9.2): {0} of {1} span(s) have h < h_min (min h/h_min = {2:0.00}). Verify deflections against Table 9.3 (L/{3:0}).",
                    "Calcul de fleche REQUIS (CSA A23.3-19 Tableau 9.2) : {0} sur {1} travee(s) ont h < h_min (min h/h_min = {2:0.00}). Verifier les fleches selon le Tableau 9.3 (L/{3:0})."), notPassCount, checks.Count, minRatio, deflDiv);

            ControlResult result = allPass ? ControlResult.Ok(summary) : ControlResult.Failed(summary);
            result.AddMessage(string.Format(inv, CaText.T(lang,
                "CSA A23.3-19 Table 9.2: {0} | fy = {1:0} MPa (modifier = {2:0.000}) | Table 9.3 selected limit = L/{3:0}.",
                "CSA A23.3-19 Tableau 9.2 : {0} | fy = {1:0} MPa (modificateur = {2:0.000}) | Limite Tableau 9.3 choisie = L/{3:0}."),
                isSolidSlab ? CaText.T(lang, "Solid one-way slab", "Dalle unidirectionnelle pleine") : CaText.T(lang, "Beam / ribbed one-way slab", "Poutre / dalle nervuree unidirectionnelle"),
                fy, fyModifier, deflDiv));

            // Summary table
            ResultTable summaryTable = new ResultTable(CaText.T(lang,
                "CSA A23.3-19 Table 9.2 Minimum Thickness & Table 9.3 Deflection Limits",
                "CSA A23.3-19 Tableau 9.2 (Epaisseur min) et Tableau 9.3 (Limites de fleche)"),
                new[]
                {
                    CaText.T(lang, "Support Condition (Table 9.2)", "Condition d'appui (Tableau 9.2)"),
                    CaText.T(lang, "Beams / Ribbed", "Poutres / Nervurees"),
                    CaText.T(lang, "Solid One-Way Slabs", "Dalles pleines"),
                    CaText.T(lang, "Table 9.3 Serviceability Limit", "Limite de fleche Tableau 9.3")
                });
            // The four rows are fixed text that does not depend on the model. They list the Table
            // 9.2 divisors per support condition, with one Table 9.3 limit placed beside each row.
            summaryTable.AddRow(new object[] { SupportLabel(SupportType.SimplySupported, fr), "ln / 16", "ln / 20", CaText.T(lang, "Flat roofs (non-sensitive): L / 180", "Toits plats (non sensible) : L / 180") });
            summaryTable.AddRow(new object[] { SupportLabel(SupportType.OneEndContinuous, fr), "ln / 18", "ln / 24", CaText.T(lang, "Floors (non-sensitive): L / 360", "Planchers (non sensible) : L / 360") });
            summaryTable.AddRow(new object[] { SupportLabel(SupportType.BothEndsContinuous, fr), "ln / 21", "ln / 28", CaText.T(lang, "Sensitive elements attached: L / 480", "Elements sensibles : L / 480") });
            summaryTable.AddRow(new object[] { SupportLabel(SupportType.Cantilever, fr), "ln / 8", "ln / 10", CaText.T(lang, "Non-sensitive elements attached: L / 240", "Elements non sensibles : L / 240") });
            result.AddTable(summaryTable);

            // Detailed breakdown table
            ResultTable detailedTable = new ResultTable(CaText.T(lang,
                "Beam Minimum Thickness Check — CSA A23.3-19 Table 9.2 & Table 9.3",
                "Verification d'epaisseur minimale des poutres — CSA A23.3-19 Tableaux 9.2 et 9.3"),
                new[]
                {
                    CaText.Story(lang), CaText.Beam(lang),
                    CaText.T(lang, "Section", "Section"), "h (mm)", "ln (mm)",
                    CaText.T(lang, "Continuity", "Continuite"), "h_min (mm)", "h / h_min",
                    string.Format(inv, "L/{0:0} (mm)", deflDiv), CaText.T(lang, "Status", "Statut")
                });

            // Failing spans sort first because false orders before true; they are then ordered by
            // story and beam name.
            foreach (SpanCheck r in checks.OrderBy(x => x.Pass).ThenBy(x => x.Story).ThenBy(x => x.Beam))
            {
                string status = r.Pass ? CaText.Pass(lang) : CaText.T(lang, "CALC. DEFLECTION", "CALCUL FLECHE REQUIS");
                detailedTable.AddRow(new object[]
                {
                    r.Story,
                    r.Beam,
                    r.SectionName,
                    r.DepthMm.ToString("0", inv),
                    r.ClearSpanMm.ToString("0", inv),
                    SupportLabel(r.Support, fr),
                    r.HMinMm.ToString("0.0", inv),
                    r.Ratio.ToString("0.00", inv),
                    r.AllowableDeflMm.ToString("0.0", inv),
                    status
                });
            }
            result.AddTable(detailedTable);

            // These keys expose the span count, the number of failing spans, the governing ratio
            // rounded to three places and the fy modifier rounded to four, for consumers of the
            // result.
            result.Set("caDeflectionSpansChecked", checks.Count);
            result.Set("caDeflectionCalcRequiredCount", notPassCount);
            result.Set("caDeflectionMinRatio", Math.Round(minRatio, 3));
            result.Set("caDeflectionFyModifier", Math.Round(fyModifier, 4));
            result.Set("lang", fr ? "fr" : "en");

            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("Error in ca.deflection: " + ex.Message);
            return ControlResult.Failed(CaText.T(lang, "Deflection check failed: ", "Echec du controle de fleche : ") + ex.Message);
        }
    }

    // =====================================================================
    // CSA A23.3-19 Table 9.2 Divisors
    // =====================================================================
    private static double GetTable92Divisor(bool isSolidSlab, SupportType sup)
    {
        // Any support type other than the three listed gets the cantilever divisor. The four cases
        // map to 20/24/28/10 for solid slabs and 16/18/21/8 otherwise, matching the reference
        // table rows in Run.
        if (isSolidSlab)
        {
            // One-way solid slabs and two-way slabs
            if (sup == SupportType.SimplySupported) return 20.0;
            if (sup == SupportType.OneEndContinuous) return 24.0;
            if (sup == SupportType.BothEndsContinuous) return 28.0;
            return 10.0; // Cantilever
        }
        else
        {
            // Beams or ribbed one-way slabs
            if (sup == SupportType.SimplySupported) return 16.0;
            if (sup == SupportType.OneEndContinuous) return 18.0;
            if (sup == SupportType.BothEndsContinuous) return 21.0;
            return 8.0; // Cantilever
        }
    }

    // =====================================================================
    // Connectivity Auto-Detection
    // =====================================================================
    private static SupportType DetectSupport(
        RawFrame beam,
        Dictionary<string, List<RawFrame>> beamsByJoint,
        Dictionary<string, double> colSizeAtJoint,
        HashSet<string> restrainedPoints)
    {
        // An end is continuous when another horizontal frame at that joint runs nearly in line
        // with this beam in plan.
        bool cont1 = HasCollinearNeighbour(beam, beam.Pt1, beamsByJoint);
        bool cont2 = HasCollinearNeighbour(beam, beam.Pt2, beamsByJoint);

        // Joint End Supports: 
        // 1. Column analytical element attached OR
        // 2. Restrained Point object OR
        // 3. Secondary perpendicular beam acting as ledger/continuous support
        bool sup1 = colSizeAtJoint.ContainsKey(beam.Pt1) || restrainedPoints.Contains(beam.Pt1) || HasPerpendicularBeam(beam, beam.Pt1, beamsByJoint);
        // An end counts as supported when a column meets the joint, when the point is vertically
        // restrained, or when any horizontal frame meets it at an angle.
        bool sup2 = colSizeAtJoint.ContainsKey(beam.Pt2) || restrainedPoints.Contains(beam.Pt2) || HasPerpendicularBeam(beam, beam.Pt2, beamsByJoint);

        bool unrestrained1 = !cont1 && !sup1;
        bool unrestrained2 = !cont2 && !sup2;

        // Exactly one unrestrained end makes a cantilever. When both ends are unrestrained the
        // beam falls through and, having no continuity, is treated as simply supported.
        if ((unrestrained1 && !unrestrained2) || (unrestrained2 && !unrestrained1))
        {
            return SupportType.Cantilever; // Free end on one side, restrained on other
        }

        // Continuity decides the remaining cases; the support flags matter only for cantilever
        // detection. For example, an inline neighbour at Pt1 and only a column at Pt2 gives
        // OneEndContinuous.
        if (cont1 && cont2) return SupportType.BothEndsContinuous;
        if (cont1 || cont2) return SupportType.OneEndContinuous;
        return SupportType.SimplySupported;
    }

    /// <summary>
    /// Compares plan unit vectors. The absolute dot product ignores which way each frame was drawn,
    /// and a value above 0.85 means the frames are within about 32 degrees of parallel.
    /// </summary>
    private static bool HasCollinearNeighbour(RawFrame beam, string joint, Dictionary<string, List<RawFrame>> beamsByJoint)
    {
        List<RawFrame> connected;
        if (!beamsByJoint.TryGetValue(joint, out connected)) return false;

        foreach (RawFrame other in connected)
        {
            // Skips the beam itself, which is listed at its own joints.
            if (string.Equals(other.UniqueName, beam.UniqueName, StringComparison.OrdinalIgnoreCase)) continue;
            double dot = Math.Abs(beam.DirX * other.DirX + beam.DirY * other.DirY);
            if (dot > 0.85) return true; // Continuous neighbor
        }
        return false;
    }

    /// <summary>
    /// Uses the same 0.85 threshold as HasCollinearNeighbour, so every other frame at a joint
    /// counts as either collinear or perpendicular, never both.
    /// </summary>
    private static bool HasPerpendicularBeam(RawFrame beam, string joint, Dictionary<string, List<RawFrame>> beamsByJoint)
    {
        List<RawFrame> connected;
        if (!beamsByJoint.TryGetValue(joint, out connected)) return false;

        foreach (RawFrame other in connected)
        {
            if (string.Equals(other.UniqueName, beam.UniqueName, StringComparison.OrdinalIgnoreCase)) continue;
            double dot = Math.Abs(beam.DirX * other.DirX + beam.DirY * other.DirY);
            if (dot <= 0.85) return true; // Perpendicular beam
        }
        return false;
    }

    // =====================================================================
    // ETABS COM Readers
    // =====================================================================
    private sealed class SectionInfo
    {
        public string Name;
        /// <summary>
        /// Width and depth are in millimetres because the sections are read while the model is in
        /// N-mm units.
        /// </summary>
        public double WidthMm;
        public double DepthMm;
        public bool IsConcrete;
    }

    /// <summary>
    /// Builds a case-insensitive map from frame section names to depth and width. Only rectangles
    /// and concrete tees with positive depth are kept. A failed name-list call returns an empty
    /// map, and an exception returns whatever was collected so far.
    /// </summary>
    private static Dictionary<string, SectionInfo> ReadConcreteSections(ETABSv1.cSapModel sap)
    {
        Dictionary<string, SectionInfo> sections = new Dictionary<string, SectionInfo>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, bool> matCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref count, ref names, default(ETABSv1.eFramePropType)) != 0 || names == null)
                return sections;

            foreach (string name in names)
            {
                string fileName = "", matProp = "", notes = "", guid = "";
                double depth = 0, width = 0;
                int color = 0;
                if (sap.PropFrame.GetRectangle(name, ref fileName, ref matProp,
                    ref depth, ref width, ref color, ref notes, ref guid) == 0 && depth > 0.0)
                {
                    // Rectangular sections take priority, and continue skips the tee query for
                    // them.
                    sections[name] = new SectionInfo
                    {
                        Name = name,
                        WidthMm = width,
                        DepthMm = depth,
                        IsConcrete = IsConcreteMaterial(sap, matProp, matCache)
                    };
                    continue;
                }

                double wmin = 0, wmax = 0, tf = 0;
                bool cast = false;
                if (sap.PropFrame.GetConcreteTee(name, ref fileName, ref matProp, ref depth, ref width,
                    ref wmin, ref wmax, ref tf, ref cast, ref color, ref notes, ref guid) == 0 && depth > 0.0)
                {
                    // For tees the reported width is wmax when it is positive; otherwise the plain
                    // width value is used.
                    sections[name] = new SectionInfo
                    {
                        Name = name,
                        WidthMm = wmax > 0.0 ? wmax : width,
                        DepthMm = depth,
                        IsConcrete = IsConcreteMaterial(sap, matProp, matCache)
                    };
                }
            }
        }
        catch { }
        return sections;
    }

    /// <summary>
    /// Blank names and failed lookups default to concrete, so a section whose material cannot be
    /// read is still checked. Results are cached by material name for the whole section pass.
    /// </summary>
    private static bool IsConcreteMaterial(ETABSv1.cSapModel sap, string matName, Dictionary<string, bool> cache)
    {
        if (string.IsNullOrWhiteSpace(matName)) return true;
        bool cached;
        if (cache.TryGetValue(matName, out cached)) return cached;

        bool isConc = true;
        try
        {
            ETABSv1.eMatType mt = ETABSv1.eMatType.Concrete;
            int color = 0;
            string notes = "", guid = "";
            if (sap.PropMaterial.GetMaterial(matName, ref mt, ref color, ref notes, ref guid) == 0)
            {
                isConc = mt == ETABSv1.eMatType.Concrete;
            }
        }
        catch { }
        cache[matName] = isConc;
        return isConc;
    }

    private sealed class RawFrame
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        public string Pt1, Pt2;
        public double X1, Y1, Z1, X2, Y2, Z2;
        /// <summary>
        /// Holds the plan length for horizontal frames and the true 3D length otherwise.
        /// </summary>
        public double LengthMm;
        public bool IsHorizontal;
        /// <summary>
        /// Plan unit vector; both components are zero when the plan length is at most 1e-6 mm.
        /// </summary>
        public double DirX, DirY;
    }

    /// <summary>
    /// Returns an empty list if GetAllFrames fails or throws; coordinates come back in the global
    /// system, in millimetres.
    /// </summary>
    private static List<RawFrame> ReadAllFrames(ETABSv1.cSapModel sap)
    {
        List<RawFrame> frames = new List<RawFrame>();
        try
        {
            int count = 0;
            string[] names = null, sects = null, stories = null, pt1 = null, pt2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[] a = null, p1 = null, p2 = null, d1 = null, d2 = null;
            double[] mr1 = null, ml1 = null, mr2 = null, ml2 = null;
            double[] st = null, sl = null;
            int[] col = null;

            int ret = sap.FrameObj.GetAllFrames(ref count, ref names, ref sects, ref stories,
                ref pt1, ref pt2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                ref a, ref p1, ref p2, ref d1, ref d2, ref mr1, ref ml1,
                ref col, "Global");

            if (ret == 0 && names != null)
            {
                for (int i = 0; i < count; i++)
                {
                    double dx = x2[i] - x1[i];
                    double dy = y2[i] - y1[i];
                    double dz = z2[i] - z1[i];
                    double lenH = Math.Sqrt(dx * dx + dy * dy);
                    double lenTotal = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    // A frame is horizontal when its ends differ in elevation by less than 50 mm
                    // and its plan length exceeds 1 mm. A 6000 mm beam that drops 30 mm qualifies;
                    // a vertical column never does.
                    bool isHoriz = Math.Abs(dz) < 50.0 && lenH > 1.0;

                    string label = "";
                    string story = "";
                    // The label lookup is best effort; a failure leaves an empty label, which Run
                    // replaces with the unique name.
                    try { sap.FrameObj.GetLabelFromName(names[i], ref label, ref story); }
                    catch { }

                    // Story comes from GetAllFrames when that array covers the index, and from
                    // GetLabelFromName otherwise; a missing section array gives an empty section
                    // name.
                    frames.Add(new RawFrame
                    {
                        UniqueName = names[i],
                        Label = label,
                        Story = stories != null && i < stories.Length ? stories[i] : story,
                        SectionName = sects != null && i < sects.Length ? sects[i] : "",
                        Pt1 = pt1[i],
                        Pt2 = pt2[i],
                        X1 = x1[i],
                        Y1 = y1[i],
                        Z1 = z1[i],
                        X2 = x2[i],
                        Y2 = y2[i],
                        Z2 = z2[i],
                        LengthMm = isHoriz ? lenH : lenTotal,
                        IsHorizontal = isHoriz,
                        DirX = lenH > 1e-6 ? dx / lenH : 0.0,
                        DirY = lenH > 1e-6 ? dy / lenH : 0.0
                    });
                }
            }
        }
        catch { }
        return frames;
    }

    /// <summary>
    /// The restrained set feeds DetectSupport; checkedPts makes sure each end joint is queried only
    /// once.
    /// </summary>
    private static HashSet<string> ReadRestrainedPoints(ETABSv1.cSapModel sap, List<RawFrame> frames)
    {
        HashSet<string> restrained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> checkedPts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RawFrame f in frames)
        {
            CheckRestraint(sap, f.Pt1, checkedPts, restrained);
            CheckRestraint(sap, f.Pt2, checkedPts, restrained);
        }
        return restrained;
    }

    private static void CheckRestraint(ETABSv1.cSapModel sap, string pt, HashSet<string> checkedPts, HashSet<string> restrained)
    {
        // Add returns false for a joint already seen, so a joint shared by several frames costs no
        // extra API call.
        if (string.IsNullOrEmpty(pt) || !checkedPts.Add(pt)) return;
        try
        {
            bool[] r = null;
            if (sap.PointObj.GetRestraint(pt, ref r) == 0 && r != null && r.Length >= 3)
            {
                // Only the third restraint flag is tested; a joint restrained only in other
                // directions does not count as supported.
                if (r[2]) restrained.Add(pt);
            }
        }
        catch { }
    }

    /// <summary>
    /// Null or empty joint names are ignored so they never group unrelated frames together.
    /// </summary>
    private static void AddToList(Dictionary<string, List<RawFrame>> map, string key, RawFrame item)
    {
        if (string.IsNullOrEmpty(key)) return;
        List<RawFrame> list;
        if (!map.TryGetValue(key, out list)) { list = new List<RawFrame>(); map[key] = list; }
        list.Add(item);
    }

    private static void UpdateMax(Dictionary<string, double> map, string key, double val)
    {
        if (string.IsNullOrEmpty(key)) return;
        double cur;
        // Keeps the largest value per key; the first value for a key is stored even when it is 0.
        if (!map.TryGetValue(key, out cur) || val > cur) map[key] = val;
    }

    // =====================================================================
    // Boundary Condition Enums & Labels
    // =====================================================================
    private enum SupportType
    {
        SimplySupported,
        OneEndContinuous,
        BothEndsContinuous,
        Cantilever
    }

    private sealed class SpanCheck
    {
        public string Story;
        public string Beam;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double CenterSpanMm;
        public double ClearSpanMm;
        public SupportType Support;
        public double Divisor;
        public double HMinMm;
        /// <summary>
        /// Depth divided by h_min; 1.0 or more, within the small tolerance in Run, passes.
        /// </summary>
        public double Ratio;
        public double AllowableDeflMm;
        public bool Pass;
    }

    /// <summary>
    /// Keywords are tested in the order cantilever, both, one. Text matching none of them,
    /// including the auto-detect default, yields SimplySupported.
    /// </summary>
    private static SupportType ParseSupport(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("cantilever")) return SupportType.Cantilever;
        if (t.Contains("both")) return SupportType.BothEndsContinuous;
        if (t.Contains("one")) return SupportType.OneEndContinuous;
        return SupportType.SimplySupported;
    }

    private static string SupportLabel(SupportType sup, bool fr)
    {
        // The French labels carry no accents, matching the other French strings in the file.
        if (sup == SupportType.BothEndsContinuous) return fr ? "Deux extremites continues" : "Both ends continuous";
        if (sup == SupportType.OneEndContinuous) return fr ? "Une extremite continue" : "One end continuous";
        if (sup == SupportType.Cantilever) return fr ? "Porte-a-faux" : "Cantilever";
        return fr ? "Simplement appuyee" : "Simply supported";
    }

    /// <summary>
    /// The first limit number found wins, tested in the order 180, 240, 360; any other text,
    /// including the default L/480 option, gives 480.
    /// </summary>
    private static double ParseDeflectionDivisor(string text)
    {
        string t = (text ?? "").ToUpperInvariant();
        if (t.Contains("180")) return 180.0;
        if (t.Contains("240")) return 240.0;
        if (t.Contains("360")) return 360.0;
        return 480.0;
    }

    private static string ResolveLang(ControlContext ctx)
    {
        // A non-empty "lang" text option wins; otherwise the "lang" input is tried, and a blank
        // result falls back to "en".
        string lang = (ctx.GetText("lang", "") ?? "").Trim();
        if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
        return lang.Length == 0 ? "en" : lang;
    }
}
