using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.Ca;
using ETABSv1;

/// <summary>
/// CSA A23.1 Rebar Layout & Cover — the constructability companion to CA_RebarSpacing (CSA A23.3-19 Cl. 7.4.1.1).
///
/// A concrete frame only "works" if every bar of the selected rebar can actually be placed in the
/// section: the bars must fit between cover and cover with a minimum clear spacing between them so the
/// concrete can flow and the steel can be tied. This control reads ETABS' own CSA A23.3-19 concrete beam
/// and column DESIGN SUMMARY, takes the governing required longitudinal steel for every frame
/// (top & bottom for beams), auto-selects a Canadian grade 400R bar layout (CSA G30.18) within the
/// allowed bar size range, and then verifies — per face — that
///     (a) the selected bars fit inside the section between two concrete covers and two stirrup/tie
///         legs using strictly positive clear spacing,
///     (b) the required steel fits a single layer where practical (two layers only where allowed), and
///     (c) the clear spacing between bars is at least the minimum from CaConcrete.MinClearBarSpacingMm
///         (max of 1.4 x db, 1.4 x maximum aggregate size and 30 mm),
/// and flags members that violate any of those. Displayed covers follow CSA A23.1 Table 17; the
/// 30 mm / 20 mm beam-column / slab-wall values are marked as interior-dry-only (Class N).
///
/// EVIDENCE / ASSUMPTION:
///   * The governing steel area per face & frame comes from ETABS' own concrete design summary —
///     beams (AsTop / AsBot / TopArea / BotArea columns) and columns (Rebar Area, or Rebar % x Ag).
///     No member is designed here.
///   * Bar selection uses the CSA G30.18 bars provided by CaRebar between MinBarSize and MaxBarSize.
///   * Section geometry (width / depth / round diameter) comes from ETABS' frame-property database via
///     cSapModel.PropFrame.GetRectangle / GetCircle (mm) — not from user inputs.
///
/// Nothing else is typed in manually except the optional member filters, bar size limits, exposure class
/// and the optional Max Aggregate Size (default 20 mm).
/// </summary>
public class CaRebarLayout : Etabs.Sdk.IControl
{
/// <summary>One beam's governing demand for its top and bottom faces.</summary>
sealed class BeamDemand
{
public string Story, Beam, SectionName;
public double WidthMm, DepthMm;        // rectangular b x h
public double AsTopMm2, AsBotMm2;      // governing As per face (max over all rows)
public BarOption TopLayout, BotLayout; // selected layout for each face (null until selected)
}
/// <summary>One column's governing demand for the whole member.</summary>
sealed class ColumnDemand
{
public string Story, Column, SectionName;
public bool   IsCircular;
public double WidthMm, DepthMm;        // round diameter is stored in WidthMm for circular columns
public double AsReqMm2;                // governing required vertical steel from ETABS
public BarOption Layout;               // selected layout (null until selected)
public double RhoProvided;             // fraction As/Ag — for the > 6 % check
}
/// <summary>A section's geometry as returned from ETABS' frame property database (mm).</summary>
sealed class SectionGeom
{
public string Name;
public bool   IsCircular;
public double WidthMm, DepthMm;        // for circular: WidthMm = DepthMm = dia
}
/// <summary>A frame assigned to its section / story (from cSapModel.FrameObj.GetAllFrames), so the
/// concrete design summary result rows can be tied to section geometry and their unique name.</summary>
sealed class FrameMeta
{
public string UniqueName, Label, Story, SectionName;
}
/// <summary>The current best (feasible if possible) bar layout for one member / one face.</summary>
sealed class BarOption
{
public CaRebarSpec Bar;             // CSA G30.18 bar size (grade 400R)
public int         Count;           // bars provided
public int         Layers;          // 1, occasionally 2 (two layers)
public double      ProvidedAreaMm2;
public double      CoverMm;         // clear cover used for selection
public double      ClearSpacingMm;  // worst-case clear spacing between bars
public double      MinSpacingMm;    // required minimum (Cl. 6.6.5.2)
public bool        Fits;            // every bar inside the section with the minimum clear spacing
public double      ExcessRatio;     // (provided - demand) / demand, used to choose the leanest fit
}

public Etabs.Sdk.ControlResult Run(Etabs.Sdk.ControlContext ctx)
{
    var inv = CultureInfo.InvariantCulture;
    string lang = ResolveLang(ctx);
    bool fr = CaText.IsFrench(lang);
    try
    {
        // ---- input
        CaExposureClass expo = ParseExposure(ctx.GetText("ExposureClass", "N (Interior Dry)"));
        // The aggregate size is floored at 5 mm, so a zero or negative input cannot shrink the
        // minimum spacing term.
        double aggMm = Math.Max(5.0, ctx.GetNumber("MaxAggregateMm", 20.0));
        // Stirrup/tie bar (default 10M) and the allowed main bar size range (default 15M..30M).
        // MaxBarSize is a size cap, not a fixed member size; the two limits are swapped if given in reverse.
        CaRebarSpec tieBar  = CaRebar.Get(ctx.GetText("StirrupTieSize", "10M")) ?? CaRebar.Bar10M;
        CaRebarSpec minBar  = CaRebar.Get(ctx.GetText("MinBarSize", "15M")) ?? CaRebar.Bar15M;
        CaRebarSpec maxBar  = CaRebar.Get(ctx.GetText("MaxBarSize", "30M")) ?? CaRebar.Bar30M;
        // The limits are compared by size number, so reversed inputs still give a valid range.
        if (minBar.SizeNumber > maxBar.SizeNumber) { var t = minBar; minBar = maxBar; maxBar = t; }
        bool twoLayers = ctx.GetBool("AllowTwoLayersBeams", true);
        bool incBeams  = ctx.GetBool("IncludeBeams",   true);
        bool incCols   = ctx.GetBool("IncludeColumns", true);
        bool runDesign = ctx.GetBool("RunDesignIfNeeded", true);

        // Candidate grade 400R bars (CSA G30.18): 10M..35M bars limited to the MinBarSize..MaxBarSize range.
        // If nothing remains, 15M is used.
        var cand = CaRebar.All.Where(b => b.SizeNumber >= 10 && b.SizeNumber <= 35 && b.SizeNumber >= minBar.SizeNumber && b.SizeNumber <= maxBar.SizeNumber).ToList();
        // 15M is used even when it lies outside the requested size range.
        if (cand.Count == 0) cand.Add(CaRebar.Bar15M);

        // ---- read the model (mm) while the source table can still be retained.
        var sap = (cSapModel)ctx.Etabs.SapModel;
        eUnits prev = sap.GetPresentUnits();
        sap.SetPresentUnits(eUnits.N_mm_C); // section geometry and design areas in N/mm units
        Table tBeams = null, tCols = null;
        Dictionary<string, SectionGeom> sections;
        Dictionary<string, FrameMeta> frames;
// The tables are fetched inside this block, so their areas are read under N-mm units. Extraction
// later uses the retained Table objects after the units are restored.
try
        {
// ---- ensure a current analysis + a concrete design summary, then RETAIN its rows now.
            // Each member type falls back to a fuzzy table name if the exact name does not exist.
            if (runDesign && !sap.GetModelIsLocked())
            {
                ctx.Log(CaText.T(lang, "Running ETABS analysis...", "Lancement de l'analyse ETABS..."));
                ctx.Etabs.RunAnalysis();
            }
            if (incBeams) tBeams = FindDesignTable(ctx, ExactBeamTable, FuzzyBeamTable);
            if (incCols)  tCols  = FindDesignTable(ctx, ExactColumnTable, FuzzyColumnTable);
            if (runDesign)
            {
                bool beamsMissing = incBeams && (tBeams == null || tBeams.RowCount == 0);
                bool colsMissing = incCols && (tCols == null || tCols.RowCount == 0);
                // Design runs only when an included member type returned no rows. Tables that were
                // already found are not read again.
                if (beamsMissing || colsMissing)
                {
ctx.Log(CaText.T(lang, "Starting ETABS concrete frame design...", "Lancement du dimensionnement beton ETABS..."));
                    try { sap.DesignConcrete.StartDesign(); } catch { /* ignore; previous design outputs may suffice */ }
                    // Re-read the tables that were missing before the design run.
                    if (incBeams) { if (tBeams == null || tBeams.RowCount == 0) tBeams = FindDesignTable(ctx, ExactBeamTable, FuzzyBeamTable); }
                    if (incCols)  { if (tCols == null || tCols.RowCount == 0) tCols = FindDesignTable(ctx, ExactColumnTable, FuzzyColumnTable); }
                }
            }

            // ---- section geometry (mm) for every section ETABS references, and frame→section/story.
            sections = ReadSectionsMm(sap);
            frames   = ReadFrameMetadata(sap);
        }
        finally { sap.SetPresentUnits(prev); }

        // ---- per member governing demand (needed steel area per face / per member)
        var beams = incBeams ? ExtractBeamDemands(tBeams, frames, sections) : new List<BeamDemand>();
        var cols  = incCols  ? ExtractColumnDemands(tCols, frames, sections) : new List<ColumnDemand>();

        // Both lists being empty covers three cases: both member types excluded, tables not found,
        // and every row skipped for an unknown section or zero demand.
        if (beams.Count == 0 && cols.Count == 0)
            return Etabs.Sdk.ControlResult.Failed(CaText.T(lang, "No CSA A23.3-19 concrete beam or column design summary rows found in ETABS. Verify the concrete design code is set to CSA A23.3-19 and design has been run.", "Aucune donnee de dimensionnement CSA A23.3-19 pour poutres ou poteaux trouvee dans ETABS. Verifiez que la norme est CSA A23.3-19 et lancez le calcul."));

        // ---- select layout for every beam face
        // Each face of each beam gets its own layout: the leanest candidate bar that fits between two
        // concrete covers and two tie legs with the minimum clear spacing, or (if allowed and a single layer
        // cannot hold the bars) two layers with the upper layer directly above the first.
        int beamFails = 0, beamTwoLayer = 0;
        foreach (var b in beams)
        {
            // A face with no required steel gets no layout. AddBeamFaceRow then leaves it out of
            // the table, and it is never counted as a failure.
            if (b.AsTopMm2 > 0) { b.TopLayout = SelectBeamLayout(b.WidthMm, b.DepthMm, b.AsTopMm2, cand, tieBar, expo, aggMm, twoLayers);
                if (!b.TopLayout.Fits) beamFails++; else if (b.TopLayout.Layers == 2) beamTwoLayer++; }
            if (b.AsBotMm2 > 0) { b.BotLayout = SelectBeamLayout(b.WidthMm, b.DepthMm, b.AsBotMm2, cand, tieBar, expo, aggMm, twoLayers);
                if (!b.BotLayout.Fits) beamFails++; else if (b.BotLayout.Layers == 2) beamTwoLayer++; }
        }
        // ---- select layout for columns (tied rectangular or round)
        // A rectangular column gets its bars distributed around the perimeter: bars must fit the section
        // with the code minimum clear spacing in BOTH directions (inside the perimeter ties).
        // Round columns distribute the bars on a circle inside the ties.
        int colFails = 0, colOhRho = 0;
        foreach (var c in cols)
        {
            c.Layout = SelectColumnLayout(c.IsCircular, c.WidthMm, c.DepthMm, c.AsReqMm2, cand, tieBar, expo, aggMm);
            // For round columns WidthMm holds the diameter, so Ag = π·D²/4.
            double ag = c.IsCircular ? Math.PI * c.WidthMm * c.WidthMm / 4.0 : c.WidthMm * c.DepthMm;
            // RhoProvided stays 0 when there is no layout or Ag is 0, so it never triggers the 6 %
            // warning.
            c.RhoProvided = (ag > 0 && c.Layout != null) ? (c.Layout.ProvidedAreaMm2 / ag) : 0;
            // Layout can be null only if SelectColumnLayout had no candidate. That case is counted
            // as a failure.
            if (c.Layout == null || !c.Layout.Fits) colFails++;
            // Exceeding 6 % is counted separately from fit. It never turns a pass into a failure.
            if (c.RhoProvided > 0.06) colOhRho++;   // > 6 %
        }
        int fails = beamFails + colFails;
        bool pass = (fails == 0);

        // ---- main message
        string summary = pass
            ? string.Format(inv, CaText.T(lang, "Rebar layout PASS: {0} beam(s) and {1} column(s) satisfy CSA A23.1 Cl. 6.6.5.2 spacing & Table 17 cover ({2} two-layer beam face(s)).", "Disposition d'armatures CONFORME : {0} poutre(s) et {1} poteau(x) respectent CSA A23.1 art. 6.6.5.2 et Tableau 17 ({2} face(s) de poutre en 2 lits)."), beams.Count, cols.Count, beamTwoLayer)
            : string.Format(inv, CaText.T(lang, "Rebar layout FAIL: {0} beam face(s) and {1} column(s) violate CSA A23.1 Cl. 6.6.5.2 clear spacing or section fit.", "Disposition d'armatures NON CONFORME : {0} face(s) de poutre et {1} poteau(x) ne respectent pas l'espacement libre CSA A23.1 art. 6.6.5.2."), beamFails, colFails);
ControlResult result = pass
            ? Etabs.Sdk.ControlResult.Ok(summary)
            : Etabs.Sdk.ControlResult.Failed(summary);

        // cover per member type (mm) at max aggregate & the chosen exposure zone
        double coverBeamCol = CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, expo, 0.0, aggMm);
        double coverSlabWall = CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, expo, 0.0, aggMm);
        double coverEarth = CaConcrete.ClearCoverMm(CaCoverMemberType.CastAgainstEarth, expo, 0.0, aggMm);

        result.AddMessage(string.Format(inv, CaText.T(lang, "CSA A23.3-19 Cl. 7.4.1.1 -> CSA A23.1 Cl. 6.6.5.2: Clear bar spacing >= max(1.4*db, 1.4*maxAgg={0:0.0} mm, 30 mm). Bars in upper layers must be placed directly above lower layer bars.", "CSA A23.3-19 art. 7.4.1.1 -> CSA A23.1 art. 6.6.5.2 : Espacement libre >= max(1.4*db, 1.4*Dg={0:0.0} mm, 30 mm). Les barres des lits superieurs doivent etre alignees directement au-dessus des lits inferieurs."), 1.4 * aggMm));
        result.AddMessage(string.Format(inv, CaText.T(lang, "CSA A23.1 Table 17 Clear Cover ({0}): Beams/Columns = {1:0} mm (30/40/60), Slabs/Walls = {2:0} mm (20/40/60), Cast Against Earth = {3:0} mm (75 mm). Note: 30/20 mm applies only to continually dry interior exposure (Class N).", "Enrobage libre CSA A23.1 Tableau 17 ({0}) : Poutres/Poteaux = {1:0} mm (30/40/60), Dalles/Murs = {2:0} mm (20/40/60), Betonne contre terre = {3:0} mm (75 mm). Note : 30/20 mm s'applique uniquement en ambiance interieure seche (Classe N)."), ExposureLabel(expo, fr), coverBeamCol, coverSlabWall, coverEarth));
        if (colOhRho > 0)
        {
            result.AddMessage(string.Format(inv, CaText.T(lang, "WARNING (CSA A23.3-19 Cl. 10.9.2 / 21.3.2.5.1): {0} column(s) exceed 6% longitudinal reinforcement (ductile frame limit = 6%; general max including laps = 8%).", "AVERTISSEMENT (CSA A23.3-19 art. 10.9.2 / 21.3.2.5.1) : {0} poteau(x) depassent 6% d'armature longitudinale (limite cadre ductile = 6%; max general avec chevauchements = 8%)."), colOhRho));
            // The warning status is set only on a passing result; a failed result stays failed.
            if (pass) result.Set("Status", "warning");
        }

        // ---- bar criteria table for the candidate bars
        var critTable = new ResultTable(
            CaText.T(lang, "CSA A23.1 Table 17 Cover & CSA G30.18 Bar Spacing Criteria", "Enrobage CSA A23.1 Tableau 17 et espacement CSA G30.18"),
            new[] { CaText.T(lang, "Bar (CSA G30.18)", "Barre (CSA G30.18)"), "db (mm)", "Area (mm2)", CaText.T(lang, "Min Clear Spacing (mm)", "Espacement libre min (mm)"), CaText.T(lang, "Beam/Col Cover (mm)", "Enrobage Poutre/Poteau (mm)"), CaText.T(lang, "Slab/Wall Cover (mm)", "Enrobage Dalle/Mur (mm)") });
        foreach (var b in cand)
            critTable.AddRow(new object[]
            {
                b.Designation,
                b.NominalDiameterMm.ToString("0.0", inv),
                b.AreaMm2.ToString("0", inv),
                CaConcrete.MinClearBarSpacingMm(b.NominalDiameterMm, aggMm).ToString("0.0", inv),
                CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, expo, b.NominalDiameterMm, aggMm).ToString("0.0", inv),
                CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, expo, b.NominalDiameterMm, aggMm).ToString("0.0", inv)
            });
        result.AddTable(critTable);

        // ---- beam-face layout table
        if (beams.Count > 0)
        {
            var bt = new ResultTable(CaText.T(lang, "Concrete Beam Rebar Layout — CSA G30.18 & A23.1 Cl. 6.6.5.2", "Disposition d'armatures des poutres — CSA G30.18 et A23.1 art. 6.6.5.2"),
                new[] { CaText.Story(lang), CaText.Beam(lang), CaText.T(lang, "Section bxh (mm)", "Section bxh (mm)"), CaText.T(lang, "Face", "Face"), "As req (mm2)", CaText.T(lang, "Selected Bars", "Barres choisies"), "As prov (mm2)", CaText.T(lang, "Layers", "Lits"), "s_clear / s_min (mm)", CaText.T(lang, "Status", "Statut") });
            foreach (var b in beams)
            {
                AddBeamFaceRow(bt, b, CaText.T(lang, "Top", "Haut"), b.AsTopMm2, b.TopLayout, lang, inv);
                AddBeamFaceRow(bt, b, CaText.T(lang, "Bot", "Bas"), b.AsBotMm2, b.BotLayout, lang, inv);
            }
            result.AddTable(bt);
        }

        // ---- column layout table
        if (cols.Count > 0)
        {
            var ct = new ResultTable(CaText.T(lang, "Concrete Column Rebar Layout — CSA G30.18 & A23.1 Cl. 6.6.5.2", "Disposition d'armatures des poteaux — CSA G30.18 et A23.1 art. 6.6.5.2"),
                new[] { CaText.Story(lang), CaText.Column(lang), CaText.T(lang, "Section (mm)", "Section (mm)"), "As req (mm2)", CaText.T(lang, "Selected Bars", "Barres choisies"), "As prov (mm2)", "rho (%)", "s_clear / s_min (mm)", CaText.T(lang, "Status", "Statut") });
            foreach (var c in cols)
            {
                string secStr = c.IsCircular
                    ? string.Format(inv, "D={0:0}", c.WidthMm)
                    : string.Format(inv, "{0:0}x{1:0}", c.WidthMm, c.DepthMm);
                var bo = c.Layout;
                string barStr = (bo != null && bo.Bar != null) ? string.Format(inv, "{0}-{1}", bo.Count, bo.Bar.Designation) : "N/A";
                string prov   = (bo != null) ? bo.ProvidedAreaMm2.ToString("0", inv) : "0";
                string spStr  = (bo != null) ? string.Format(inv, "{0:0.0} / {1:0.0}", bo.ClearSpacingMm, bo.MinSpacingMm) : "N/A";
            // A column over 6 % still shows as a pass, with the excess ratio noted.
            string status = (bo == null || !bo.Fits) ? CaText.Fail(lang)
                            : (c.RhoProvided > 0.06 ? CaText.T(lang, "PASS (rho > 6%)", "CONFORME (rho > 6%)") : CaText.Pass(lang));
                ct.AddRow(new object[]
                {
                    c.Story, c.Column, secStr,
                    c.AsReqMm2.ToString("0", inv),
                    barStr,
                    prov,
                    (c.RhoProvided * 100.0).ToString("0.00", inv),
                    spStr,
                    status
                });
            }
            result.AddTable(ct);
        }

        result.Set("caRebarBeamsChecked", beams.Count);
        result.Set("caRebarColsChecked",  cols.Count);
        result.Set("caRebarFailCount",    fails);
        result.Set("caRebarTwoLayerBeams", beamTwoLayer);
        result.Set("lang", fr ? "fr" : "en");
        return result;
    }
    catch (Exception ex)
    {
        // Any unexpected exception ends the check as a failure, and the exception message goes to
        // both the log and the result.
        ctx.Log("Error in ca.rebarlayout: " + ex.Message);
        return Etabs.Sdk.ControlResult.Failed(CaText.T(lang, "Rebar layout check failed: ", "Echec du controle de disposition d'armatures : ") + ex.Message);
    }
}


static void AddBeamFaceRow(ResultTable tbl, BeamDemand b, string faceLabel, double asReq, BarOption opt, string lang, CultureInfo inv)
{
    // Faces with no demand or no layout produce no row.
    if (asReq <= 0 || opt == null) return;
    string secStr = string.Format(inv, "{0:0}x{1:0}", b.WidthMm, b.DepthMm);
    string barStr = (opt.Bar != null) ? string.Format(inv, "{0}-{1}", opt.Count, opt.Bar.Designation) : "N/A";
    string spStr  = string.Format(inv, "{0:0.0} / {1:0.0}", opt.ClearSpacingMm, opt.MinSpacingMm);
    string status = opt.Fits
        ? (opt.Layers > 1 ? CaText.T(lang, "PASS (2 layers)", "CONFORME (2 lits)") : CaText.Pass(lang))
        : CaText.T(lang, "FAIL (congestion)", "NON CONFORME (congestion)");
    tbl.AddRow(new object[] { b.Story, b.Beam, secStr, faceLabel,
        asReq.ToString("0", inv), barStr, opt.ProvidedAreaMm2.ToString("0", inv), opt.Layers.ToString(inv), spStr, status });
}

/// <summary>
/// Pick, from the candidate bars, the leanest constructible layout that delivers asReqMm2. For each bar size
/// the bar count is ceil(As / Ab), at least 2:
///   single layer  : the bars sit across the face between two covers and two tie legs; the clear gap must be
///                   at least the code minimum (Cl. 7.4.1.1).
///   two layers    : only if allowed and the bars fit within twice the single-layer capacity; half the bars per
///                   layer, and the depth must hold two covers, two tie legs, two bar layers and one clear gap.
/// Returns the fitting layout preferred by PickBetterBeamOption; if none fits, returns the non-fitting layout
/// with the largest clear spacing so the report still shows the closest-to-fit option.
/// </summary>
static BarOption SelectBeamLayout(double bMm, double hMm, double asReqMm2,
    List<CaRebarSpec> candidates, CaRebarSpec tieBar, CaExposureClass exposure, double maxAggMm, bool allowTwoLayers)
{
    BarOption best = null;       // best FITTING option
    BarOption fallback = null;   // best non-fitting option (largest clear spacing) if nothing fits
    foreach (var bar in candidates)
    {
        double coverMm = CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, exposure, bar.NominalDiameterMm, maxAggMm);
        double minSpacing = CaConcrete.MinClearBarSpacingMm(bar.NominalDiameterMm, maxAggMm);
        // width available for bars inside the covers and the two tie legs
        double available = bMm - 2.0 * coverMm - 2.0 * tieBar.NominalDiameterMm;
        // Example: As 1000 mm² with 300 mm² bars gives ceil(3.33) = 4 bars. That provides 1200
        // mm², an excess ratio of 0.2.
        int count = Math.Max(2, (int)Math.Ceiling(asReqMm2 / bar.AreaMm2));   // never fewer than 2 bars
        double provided = count * bar.AreaMm2;
        double ratio = asReqMm2 > 0 ? (provided - asReqMm2) / asReqMm2 : 0.0;
        // most bars that fit in one layer at the minimum clear spacing
        int nMax1 = available >= bar.NominalDiameterMm ? (int)Math.Floor((available + minSpacing) / (bar.NominalDiameterMm + minSpacing)) : 0;
        // Because count never exceeds nMax1, the single-layer gap is always at least minSpacing,
        // up to rounding. From count·db + (count−1)·s ≤ available, gap = (available −
        // count·db)/(count − 1) ≥ s. So this branch never produces a non-fitting layout.
        if (nMax1 >= 2 && count <= nMax1)
        {
            // single layer: gap = (available - count*db) / (count - 1)
            double gap = (available - count * bar.NominalDiameterMm) / (double)(count - 1);
            var lay1 = new BarOption { Bar = bar, Count = count, Layers = 1, ProvidedAreaMm2 = provided,
                CoverMm = coverMm, ClearSpacingMm = gap, MinSpacingMm = minSpacing,
                Fits = (gap >= minSpacing - 1e-6), ExcessRatio = ratio };
            best = PickBetterBeamOption(best, lay1);
        }
        else if (allowTwoLayers && nMax1 >= 2 && count <= 2 * nMax1)
        {
            // two layers: bars per layer = ceil(count/2), the upper layer directly over the lower layer.
            int perLayer = (int)Math.Ceiling(count / 2.0);
            double gap = perLayer > 1 ? (available - perLayer * bar.NominalDiameterMm) / (double)(perLayer - 1) : available;
            // depth check: 2*coverMm + 2*tieDb + 2*db + minS <= hMm
            double yspace = 2.0 * coverMm + 2.0 * tieBar.NominalDiameterMm + 2.0 * bar.NominalDiameterMm + minSpacing;
            var lay2 = new BarOption { Bar = bar, Count = count, Layers = 2, ProvidedAreaMm2 = provided,
                CoverMm = coverMm, ClearSpacingMm = gap, MinSpacingMm = minSpacing,
                Fits = ((yspace <= hMm) && gap >= minSpacing - 1e-6), ExcessRatio = ratio };
            if (lay2.Fits) best = PickBetterBeamOption(best, lay2);
            else fallback = PickBetterFallback(fallback, lay2);
        }
        else
        {
            // The face cannot hold the bars in the allowed layers → record it as a non-fitting candidate.
            int layers = allowTwoLayers ? 2 : 1;
            int perLayer = layers == 2 ? (int)Math.Ceiling(count / 2.0) : count;
            double gap = perLayer > 1 ? (available - perLayer * bar.NominalDiameterMm) / (double)(perLayer - 1) : available;
            var lf = new BarOption { Bar = bar, Count = count, Layers = layers, ProvidedAreaMm2 = provided,
                CoverMm = coverMm, ClearSpacingMm = gap, MinSpacingMm = minSpacing, Fits = false, ExcessRatio = ratio };
            fallback = PickBetterFallback(fallback, lf);
        }
    }
    // This is null only if the candidate list is empty. Run always adds 15M in that case.
    return best ?? fallback;   // best fit; else the closest-to-fit for the report
}

/// Pick the better FITTING layout: fewer layers first; then the lower excess ratio plus 0.015 per bar,
/// so many small bars are penalised.
static BarOption PickBetterBeamOption(BarOption cur, BarOption cand)
{
    if (cur == null) return cand;
    // Layer count is compared before excess, so any single-layer fit beats any two-layer fit.
    // Column layouts always have 1 layer, so for them only the score decides.
    if (cand.Layers != cur.Layers) return (cand.Layers < cur.Layers) ? cand : cur;
    // Each bar adds 0.015 to the score, so more bars win only when they cut the excess by more
    // than that per extra bar. Example: 4 bars at 10 % excess score 0.16, while 6 bars at 2 %
    // score 0.11, so the 6 bars are chosen.
    double baseExcess = cur.ExcessRatio + 0.015 * cur.Count;
    double candExcess = cand.ExcessRatio + 0.015 * cand.Count;
    // Ties keep the current option, so the earlier candidate in CaRebar.All order wins a tie.
    return (candExcess < baseExcess) ? cand : cur;
}

/// Fallback (no fitting layout yet): prefer the larger clear spacing — keeps the report readable and the
/// breach visible.
static BarOption PickBetterFallback(BarOption cur, BarOption cand)
{
    if (cur == null) return cand;
    // Strict comparison keeps the earlier candidate on equal spacing.
    return (cand.ClearSpacingMm > cur.ClearSpacingMm) ? cand : cur;
}

/// Column layout selection. For each candidate bar size the bar count is ceil(As / Ab), at least 6 for round
/// columns and at least 4 (rounded up to an even number) for rectangular columns.
///   round       : bars on a circle inside cover and tie; clear spacing = chord between bar centres - db.
///   rectangular : bars around the perimeter inside the ties, split over the X and Y faces in proportion to the
///                 inner dimensions; the worst clear gap of the two faces must meet the minimum, and the count
///                 must not exceed the perimeter capacity at minimum spacing.
/// Returns the best fitting layout, else the non-fitting layout with the largest clear spacing.
static BarOption SelectColumnLayout(bool isCircular, double bMm, double hMm, double asReqMm2,
    List<CaRebarSpec> candidates, CaRebarSpec tieBar, CaExposureClass exposure, double maxAggMm)
{
    BarOption best = null;     // best FITTING layout
    BarOption fallback = null; // best NON-fitting fallback
    foreach (var bar in candidates)
    {
        double coverMm = CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, exposure, bar.NominalDiameterMm, maxAggMm);
        double minSpacing = CaConcrete.MinClearBarSpacingMm(bar.NominalDiameterMm, maxAggMm);
        // round columns: at least 6 bars; rectangular columns: at least 4 bars and an even number.
        int count = Math.Max(isCircular ? 6 : 4, (int)Math.Ceiling(asReqMm2 / bar.AreaMm2));
        if (!isCircular && (count % 2 != 0)) count++;
        double provided = count * bar.AreaMm2;
        double ratio = asReqMm2 > 0 ? (provided - asReqMm2) / asReqMm2 : 0.0;

        double perimClear; bool fits;

        if (isCircular)
        {
            // circle: diameter of the bar-centre circle after removing cover, tie and one bar diameter
            double inner = bMm - 2.0 * coverMm - 2.0 * tieBar.NominalDiameterMm - bar.NominalDiameterMm;
            // A section too small for even the bar circle gets a negative clear spacing. That
            // ranks it below any candidate with real clearance in PickBetterFallback.
            if (inner <= 0) { perimClear = -bar.NominalDiameterMm; fits = false; }
            else
            {
                // This is the chord between adjacent bar centres on the centre circle. Example:
                // inner 380 mm with 8 bars gives 380 × sin(22.5°) ≈ 145.4 mm, leaving ≈ 120.4 mm
                // clear for a 25 mm bar.
                double chord = inner * Math.Sin(Math.PI / count);
                perimClear = chord - bar.NominalDiameterMm;
                fits = (perimClear >= minSpacing - 1e-6);
            }
        }
        else
        {
            // rectangular: clear runs inside cover and ties in both directions
            double innerX = bMm - 2.0 * coverMm - 2.0 * tieBar.NominalDiameterMm;   // bars along X inside tie
            double innerY = hMm - 2.0 * coverMm - 2.0 * tieBar.NominalDiameterMm;   // bars along Y inside tie
            // most bars that fit along each run at the minimum clear spacing
            int xDirCount = (innerX >= bar.NominalDiameterMm) ? (int)Math.Floor((innerX + minSpacing) / (bar.NominalDiameterMm + minSpacing)) : 0;
            int yDirCount = (innerY >= bar.NominalDiameterMm) ? (int)Math.Floor((innerY + minSpacing) / (bar.NominalDiameterMm + minSpacing)) : 0;

            // Corner bars belong to BOTH directions.
            int maxPerimBars = (xDirCount >= 2 && yDirCount >= 2) ? 2 * xDirCount + 2 * yDirCount - 4 : 0;
            // Each face count includes both of its corner bars. The perimeter total is 2·hBarsE +
            // 2·hBarsF − 4, so hBarsE + hBarsF = (count + 4)/2. For example, 8 bars give hCount 6,
            // which could be 2 per X face and 4 per Y face.
            int hCount = (count + 4) / 2; // bars on one X face plus one Y face, corners counted on both
            // split across the X/Y faces in proportion to the inner dimensions
            double sum = innerX + innerY;
            double fX = sum > 0 ? innerX / sum : 0.5;
            // This keeps at least 2 bars on the X face and leaves at least 2 for the Y face.
            // Math.Round sends halves to the even number. Example: innerX 400, innerY 600 gives fX
            // 0.4, round(6 × 0.4) = 2, so hBarsE = 2 and hBarsF = 4.
            int hBarsE = Math.Max(2, Math.Min(hCount - 2, (int)Math.Round(hCount * fX)));
            int hBarsF = hCount - hBarsE;
            // Redistribute if one face holds more bars than it can take at the minimum gap.
            if (hBarsF < 2) { hBarsF = 2; hBarsE = Math.Max(2, hCount - 2); }
            // Only one face is rebalanced; the else-if never corrects the other. A layout still
            // fits only when count ≤ maxPerimBars and both gaps meet the minimum.
            if (hBarsE > xDirCount && xDirCount >= 2) { int shift = hBarsE - xDirCount; hBarsE -= shift; hBarsF += shift; }
            else if (hBarsF > yDirCount && yDirCount >= 2) { int shift = hBarsF - yDirCount; hBarsF -= shift; hBarsE += shift; }
            double gapXD, gapYD;
            gapXD = (hBarsE > 1) ? (innerX - hBarsE * bar.NominalDiameterMm) / (double)(hBarsE - 1) : innerX;
            gapYD = (hBarsF > 1) ? (innerY - hBarsF * bar.NominalDiameterMm) / (double)(hBarsF - 1) : innerY;
            perimClear = Math.Min(gapXD, gapYD);
            // The 1e-6 tolerance lets a gap equal to the minimum count as a fit despite
            // floating-point rounding.
            fits = (count <= maxPerimBars) && (perimClear >= minSpacing - 1e-6);
        }

        if (fits)
        {
            var layout = new BarOption { Bar = bar, Count = count, Layers = 1,
                ProvidedAreaMm2 = count * bar.AreaMm2, CoverMm = coverMm, ClearSpacingMm = perimClear,
                MinSpacingMm = minSpacing, Fits = true, ExcessRatio = (asReqMm2 > 0 ? (count * bar.AreaMm2 - asReqMm2) / asReqMm2 : 0.0) };
            // Columns reuse the beam ranking. All column layouts have one layer, so the choice
            // rests on excess plus the per-bar penalty.
            best = PickBetterBeamOption(best, layout);
        }
        else
        {
            // record least breach
            var bad = new BarOption { Bar = bar, Count = count, Layers = 1,
                ProvidedAreaMm2 = count * bar.AreaMm2, CoverMm = coverMm, ClearSpacingMm = perimClear,
                MinSpacingMm = minSpacing, Fits = false, ExcessRatio = (asReqMm2 > 0 ? (count * bar.AreaMm2 - asReqMm2) / asReqMm2 : 0.0) };
            // If nothing fits, the report shows the candidate with the most clear spacing.
            fallback = PickBetterFallback(fallback, bad);
        }
    }
    return best ?? fallback;
}
// ---------------------------------------------------------------------------
// Result extraction.
// ---------------------------------------------------------------------------

/// <summary>Beam design summary rows: governing required As per face. Top columns contain "AsTop",
/// "As Top" or "TopArea"; bottom columns contain "AsBot", "As Bot" or "BotArea".</summary>
static List<BeamDemand> ExtractBeamDemands(Etabs.Sdk.Table t, Dictionary<string, FrameMeta> frames, Dictionary<string, SectionGeom> sections)
{
var outList = new List<BeamDemand>();
    if (t == null || t.RowCount == 0) return outList;

    string colStory = FindColumn(t, "Story");
    string colBeam  = FindColumn(t, "Label", "Beam", "Frame", "UniqueName", "Unique Name");
    string colUnq   = FindColumn(t, "UniqueName", "Unique Name");
    string colSect  = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");
    // Required steel per face — accept the common beam summary columns.
    var asTopCols = t.Columns.Where(c => c.IndexOf("AsTop",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          c.IndexOf("As Top", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          c.IndexOf("TopArea", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    var asBotCols = t.Columns.Where(c => c.IndexOf("AsBot",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          c.IndexOf("As Bot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          c.IndexOf("BotArea", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    if (colBeam == null || (asTopCols.Count == 0 && asBotCols.Count == 0)) return outList;

    // Aggregate the maximum required steel area per (story, frame) across all rows, per face.
    var map = new Dictionary<string, BeamDemand>(StringComparer.OrdinalIgnoreCase);
    for (int r = 0; r < t.RowCount; r++)
    {
        string story = colStory != null ? t.Get(r, colStory).Trim() : "";
        string beam  = t.Get(r, colBeam).Trim();
        string unq   = colUnq  != null ? t.Get(r, colUnq).Trim()  : "";
        string sect  = colSect != null ? t.Get(r, colSect).Trim() : "";
        // Frame metadata is consulted only when the row itself gives no section.
        if (sect.Length == 0) { var fr = LookupFrame(frames, unq, story, beam); if (fr != null) sect = fr.SectionName; }
        // Frames whose section is not a rectangle or circle in the property database are skipped
        // silently.
        if (string.IsNullOrEmpty(sect) || !sections.TryGetValue(sect, out var geom)) continue; // unknown section → skip

        double asTop = 0, asBot = 0;
        foreach (var c in asTopCols) { double v = t.GetNumber(r, c, 0.0); if (v > asTop) asTop = v; }
        foreach (var c in asBotCols) { double v = t.GetNumber(r, c, 0.0); if (v > asBot) asBot = v; }
        // Rows with no positive steel on either face never create a member.
        if (asTop <= 0 && asBot <= 0) continue;

        // Rows are keyed by story plus unique name, falling back to the label. Upper-casing makes
        // keys that differ only in case merge.
        string key = (story + "|" + (unq.Length > 0 ? unq : beam)).ToUpperInvariant();
        if (!map.TryGetValue(key, out var d))
        {
            // Section and geometry come from the first row of a frame. Later rows can only raise
            // the per-face areas.
            d = new BeamDemand { Story = story, Beam = (beam.Length > 0 ? beam : unq), SectionName = sect,
                WidthMm = geom.WidthMm, DepthMm = geom.DepthMm, AsTopMm2 = asTop, AsBotMm2 = asBot };
            map[key] = d;
            outList.Add(d);
        }
        else { if (asTop > d.AsTopMm2) d.AsTopMm2 = asTop; if (asBot > d.AsBotMm2) d.AsBotMm2 = asBot; }
    }
    return outList;
}

/// <summary>Column design summary rows: governing required vertical steel AREA. Uses the "Rebar Area"
/// column, or As = Rebar % x Ag when only the ratio is given.</summary>
static List<ColumnDemand> ExtractColumnDemands(Etabs.Sdk.Table t, Dictionary<string, FrameMeta> frames, Dictionary<string, SectionGeom> sections)
{
var outList = new List<ColumnDemand>();
    if (t == null || t.RowCount == 0) return outList;

    string colStory = FindColumn(t, "Story");
    string colCol   = FindColumn(t, "Label", "Column", "Frame", "UniqueName", "Unique Name");
    string colUnq   = FindColumn(t, "UniqueName", "Unique Name");
    string colSect  = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");
    string colArea  = FindColumn(t, "Rebar Area", "AsArea", "AsReq", "As Reqd", "As", "Area"); // required area
    string colPct   = FindColumn(t, "Rebar %", "PMMAreaRatio", "RebarRatio", "Ratio");         // rho %
    if (colCol == null || (colArea == null && colPct == null)) return outList;

    var map = new Dictionary<string, ColumnDemand>(StringComparer.OrdinalIgnoreCase);
    for (int r = 0; r < t.RowCount; r++)
    {
        string story = colStory != null ? t.Get(r, colStory).Trim() : "";
        string col   = t.Get(r, colCol).Trim();
        string unq   = colUnq  != null ? t.Get(r, colUnq).Trim()  : "";
        string sect  = colSect != null ? t.Get(r, colSect).Trim() : "";
        if (sect.Length == 0) { var fr = LookupFrame(frames, unq, story, col); if (fr != null) sect = fr.SectionName; }
        if (string.IsNullOrEmpty(sect) || !sections.TryGetValue(sect, out var geom)) continue;

        double asReq = colArea != null ? t.GetNumber(r, colArea, 0.0) : 0.0;
        if (asReq <= 0 && colPct != null)
        {
            // ETABS %: treated as percent if the column is a "%" column or the value is >1, else as a fraction of the gross section
            double pct = t.GetNumber(r, colPct, 0.0);
            double ag = geom.IsCircular ? Math.PI * geom.WidthMm * geom.WidthMm / 4.0 : geom.WidthMm * geom.DepthMm;
            // Values in a "%" column, or above 1, are read as percent and others as a fraction. Example: 2.5 and 0.025
            // both give 0.025 × Ag.
            asReq = ((pct > 1.0 || colPct.IndexOf('%') >= 0) ? pct / 100.0 * ag : pct * ag);
        }
        // Rows with no usable area or ratio are dropped; a later row for the same column can still
        // add it.
        if (asReq <= 0) continue;

        string key = (story + "|" + (unq.Length > 0 ? unq : col)).ToUpperInvariant();
        if (!map.TryGetValue(key, out var d))
        {
            // WidthMm/DepthMm are the bxh of the rectangle / the DIAMETER for circular columns (geom.IsCircular).
            d = new ColumnDemand { Story = story, Column = col.Length > 0 ? col : unq, SectionName = sect,
                IsCircular = geom.IsCircular, WidthMm = geom.WidthMm, DepthMm = geom.DepthMm, AsReqMm2 = asReq };
            map[key] = d;
            outList.Add(d);
        }
        else if (asReq > d.AsReqMm2) d.AsReqMm2 = asReq;
    }
    return outList;
}

/// <summary>Read every section's geometry from ETABS' frame-property database (mm). Uses PropFrame.GetRectangle (b x h) and, for round sections, PropFrame.GetCircle (diameter).</summary>
static Dictionary<string, SectionGeom> ReadSectionsMm(ETABSv1.cSapModel sap)
{
var map = new Dictionary<string, SectionGeom>(StringComparer.OrdinalIgnoreCase);
    try
    {
        int n = 0;
        string[] names = null;
        // Any failure returns an empty map, which makes every row without known geometry skip.
        if (sap.PropFrame.GetNameList(ref n, ref names) != 0 || names == null) return map;
        foreach (var name in names)
        {
            string fileName = "", matProp = "", shape = "", note = "";
            double t3 = 0, t2 = 0; int color = 0;
            // ETABS returns 0 on success. t2 is the width and t3 the depth, so WidthMm = t2 and
            // DepthMm = t3.
            if (sap.PropFrame.GetRectangle(name, ref fileName, ref matProp, ref t3, ref t2, ref color, ref note, ref shape) == 0 && t3 > 0 && t2 > 0)
                map[name] = new SectionGeom { Name = name, IsCircular = false, WidthMm = t2, DepthMm = t3 };
            else if (sap.PropFrame.GetCircle(name, ref fileName, ref matProp, ref t3, ref color, ref note, ref shape) == 0 && t3 > 0)
                map[name] = new SectionGeom { Name = name, IsCircular = true, WidthMm = t3, DepthMm = t3 };
        }
    }
    catch { /* ignore; missing sections just hide those members */ }
    return map;
}

/// <summary>Frame unique-name / label → story & section (cSapModel.FrameObj.GetAllFrames); concrete design
/// summary tables usually give Story/Label/DesignSect but we keep a fallback for rows without a section.</summary>
static Dictionary<string, FrameMeta> ReadFrameMetadata(ETABSv1.cSapModel sap)
{
var map = new Dictionary<string, FrameMeta>(StringComparer.OrdinalIgnoreCase);
    try
    {
        int n = 0;
        string[] name = null, sectName = null, story = null, startPt = null, endPt = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
        double[] ang = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null; int[] cardinal = null;
        int rc = sap.FrameObj.GetAllFrames(ref n, ref name, ref sectName, ref story, ref startPt, ref endPt,
            ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref ang, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cardinal, "Global");
        if (rc == 0 && name != null)
        {
            for (int i = 0; i < n; i++)
            {
                string labelStory = "", label = "";
                try { sap.FrameObj.GetLabelFromName(name[i], ref label, ref labelStory); } catch { /* ignore */ }
                // The story comes from the GetAllFrames array when present, else from
                // GetLabelFromName.
                var fm = new FrameMeta { UniqueName = name[i], Label = label, Story = story != null && i < story.Length ? story[i] : labelStory,
                    SectionName = sectName != null && i < sectName.Length ? sectName[i] : "" };
                map[name[i]] = fm;                                   // unique name (top priority)
                // Labels repeat across stories, so they are stored only with a story prefix.
                // Unique names are stored bare.
                if (!string.IsNullOrEmpty(label)) map[fm.Story + "|" + label] = fm; // label+story fallback
            }
        }
    }
    catch { /* ignore; design summary rows still carry Story/UniqueName/section on most setups */ }
    return map;
}

static FrameMeta LookupFrame(Dictionary<string, FrameMeta> map, string uname, string story, string label)
{
    // The lookup tries unique name first, then story plus label, then the bare label.
    if (!string.IsNullOrEmpty(uname) && map.TryGetValue(uname, out var f)) return f;
    if (!string.IsNullOrEmpty(label) && map.TryGetValue(story + "|" + label, out f)) return f;
    if (!string.IsNullOrEmpty(label) && map.TryGetValue(label, out f)) return f;
    return null;
}

/// <summary>Retrieve a table by its exact name. If that name is absent (or the table carries no
/// rows) in the current model/run, fall back to a table whose name contains <paramref name="fallbackPrefix"/>
/// and "CSA" (guards against wording differences).</summary>
static Etabs.Sdk.Table FindDesignTable(ControlContext ctx, string exactName, string fallbackPrefix)
{
    try
    {
        var tb = ctx.Etabs.GetTable(exactName);
        // An exact table with no rows is treated as missing, and the fuzzy search runs next.
        if (tb != null && tb.RowCount > 0) return tb;
    }
    catch { /* table not available */ }
    try
    {
        var names = ctx.Etabs.GetTableNames();
        if (names != null)
        {
            // The first name containing both the prefix and "CSA" is returned even if it has no
            // rows. Callers check RowCount again.
            var found = names.FirstOrDefault(n => n.IndexOf(fallbackPrefix, StringComparison.OrdinalIgnoreCase) >= 0 &&
                n.IndexOf("CSA", StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return ctx.Etabs.GetTable(found);
        }
    }
    catch { /* ignore */ }
    return null;
}

// ---------------------------------------------------------------------------
// Small helpers.
// ---------------------------------------------------------------------------

static CaExposureClass ParseExposure(string text)
{
    var u = (text ?? "").ToUpperInvariant();
    // The C/A test runs first, so text matching both groups is classed C/A. Empty or null text
    // falls to Class N.
    if (u.StartsWith("C") || u.Contains("CHLOR") || u.Contains("AGGR")) return CaExposureClass.C_A;
    if (u.StartsWith("F") || u.Contains("FREEZE") || u.Contains("SULF")) return CaExposureClass.F_S;
    return CaExposureClass.N;
}

static string ExposureLabel(CaExposureClass exp, bool fr)
{
    if (exp == CaExposureClass.C_A) return fr ? "Classes C/A (chlorures/agressif)" : "Classes C/A (chlorides/aggressive)";
    if (exp == CaExposureClass.F_S) return fr ? "Classes F/S (gel-degel/sulfates)" : "Classes F/S (freeze-thaw/sulfate)";
    return fr ? "Classe N (interieur sec)" : "Class N (interior dry)";
}

static string ResolveLang(ControlContext ctx)
{
    string lang = (ctx.GetText("lang", "") ?? "").Trim();
    // The "lang" text input wins; otherwise the input value is used, then "en".
    if (lang.Length == 0) lang = (ctx.InputText("lang", "en") ?? "en").Trim();
    return lang.Length > 0 ? lang : "en";
}

/// <summary>Exact design summary table names.
/// If ETABS has no such table, FindDesignTable falls back to a fuzzy, CSA-containing name, and if that
/// also misses we run ETABS design before re-reading the rows.</summary>
const string ExactBeamTable = "Concrete Beam Design Summary - CSA A23 3-19";
const string ExactColumnTable = "Concrete Column Design Summary - CSA A23 3-19";
const string FuzzyBeamTable = "Concrete Beam Design Summary";
const string FuzzyColumnTable = "Concrete Column Design Summary";

/// <summary>First existing column in the table among the supplied candidates (verbatim first, then a
/// case-insensitive contains match).</summary>
static string FindColumn(Etabs.Sdk.Table t, params string[] candidates)
{
    // Exact names for all candidates are tried before any contains match. So an exact hit on a
    // later candidate beats a partial hit on an earlier one.
    foreach (var c in candidates)
        if (t.Has(c)) return c;
    foreach (var cand in candidates)
    {
        var hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
        if (hit != null) return hit;
    }
    return null;
}
}
