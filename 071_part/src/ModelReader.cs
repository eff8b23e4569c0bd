/*
 * Reads the steel frame members of the open ETABS model into a SteelModelData and derives the
 * layout data built on them. Read runs a fixed chain: the section catalogue, stories, frame
 * members, grid lines, bounds, secondary-beam flags, column stacks and types, braced axes and
 * floor area. Each step writes into the shared SteelModelData, and later steps read what earlier
 * ones filled, so the call order in Read is required. Most geometric matching uses fixed
 * millimetre tolerances (150, 250, 300, 350 and 500 mm), which only make sense because the units
 * were forced to N-mm-C first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Reads the steel members of the open ETABS model.
///
/// Units are forced to N-mm-C up front (SetPresentUnits(N_mm_C)), so every
/// member coordinate and section dimension comes back in mm regardless of
/// the units the model itself is in. Member weight = length(m) x section
/// kg/m, which does not depend on the model's unit system.
/// </summary>
public static class ModelReader
{
    /// <summary>
    /// Each step depends on the ones before it. Frames need the section table for the steel flag
    /// and kg/m, and the stories for story assignment. Fallback grids come from the columns found
    /// in ReadFrames, and bounds include grid ordinates. Braced axes skip beams already flagged
    /// secondary, and column stack labels need the final sorted grids. Reordering these calls
    /// changes results silently rather than failing.
    /// </summary>
    public static SteelModelData Read(ControlContext ctx, cSapModel sap, double steelDensityKgPerM3)
    {
        var data = new SteelModelData();
        // The present units are switched on the model itself and are not restored before Read
        // returns.
        sap.SetPresentUnits(eUnits.N_mm_C);

        ReadSections(sap, data, steelDensityKgPerM3);
        ReadStories(sap, data);
        ReadFrames(sap, data, steelDensityKgPerM3);
        ReadGrids(ctx, data);
        ComputeBounds(data);
        ClassifySecondaryBeams(data);
        BuildColumnStacksAndTypes(data);
        BuildBracedAxes(data);
        EstimateFloorArea(data);
        return data;
    }

    /// <summary>
    /// Builds data.Sections keyed by section name, with one entry per named frame property. The
    /// area comes from the API's section properties when positive; otherwise it is rebuilt from the
    /// shape dimensions where a formula exists. If the name list cannot be read, the method returns
    /// with nothing added.
    /// </summary>
    private static void ReadSections(cSapModel sap, SteelModelData data, double density)
    {
        // Caches the steel verdict per material name, case-insensitively, so each material is
        // queried once however many sections use it.
        var steelMatCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null;
        if (sap.PropFrame.GetNameList(ref n, ref names) != 0 || n <= 0 || names == null)
            return;

        for (int i = 0; i < n; i++)
        {
            string name = names[i];
            if (string.IsNullOrWhiteSpace(name)) continue;

            // These defaults stay whenever a shape query fails or returns a non-positive
            // dimension, so later code always gets a positive depth, width and thicknesses.
            var info = new SteelSectionInfo { Name = name, Family = "OTHER", DepthMm = 200, WidthMm = 150, TfMm = 10, TwMm = 6 };

            double area = 0, a2 = 0, a3 = 0, j22 = 0, r22 = 0, r33 = 0, t22 = 0, t33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0;
            // units = N_mm_C  ->  lengths arrive in mm, areas in mm2.
            if (sap.PropFrame.GetSectProps(name, ref area, ref a2, ref a3, ref j22, ref r22, ref r33,
                ref t22, ref t33, ref s22, ref s33, ref z22, ref z33) == 0 && area > 0)
                info.AreaMm2 = area;

            // matProp is also passed by reference to each shape getter, so a successful shape call
            // may overwrite the value from GetMaterial.
            string fileName = "", shape = "", color = "", matProp = "";
            double d = 0, w = 0, tf = 0, tw = 0, thick = 0, flangeW = 0;
            int iDum = 0;

            // A failed material query leaves an empty name, which sends IsSteelMaterial to the
            // section-name keyword test.
            if (sap.PropFrame.GetMaterial(name, ref matProp) != 0) matProp = "";

            // Shape queries are tried in a fixed order: tube, I, channel, pipe, angle. The first
            // one returning 0 decides the family, and the later ones are not called.
            if (sap.PropFrame.GetTube(name, ref fileName, ref matProp, ref d, ref w, ref tf, ref tw, ref iDum, ref shape, ref color) == 0)
            {
                info.Family = "BOX";
                if (d > 0) info.DepthMm = d; if (w > 0) info.WidthMm = w; if (tf > 0) info.TfMm = tf; if (tw > 0) info.TwMm = tw;
                // Hollow rectangle: the outer d x w minus the inner void. Example d=200, w=100,
                // tf=10, tw=8: 20000 - 180 x 84 = 4880 mm2. Inner sizes are clamped at zero, so
                // very thick walls give the full rectangle.
                if (info.AreaMm2 <= 0) info.AreaMm2 = Math.Max(0, d * w - Math.Max(0, d - 2 * tf) * Math.Max(0, w - 2 * tw));
            }
            else if (sap.PropFrame.GetISection(name, ref fileName, ref matProp, ref d, ref w, ref tf, ref tw, ref flangeW, ref thick, ref iDum, ref shape, ref color) == 0)
            {
                info.Family = ClassifyISectionFamily(name, d, w);
                if (d > 0) info.DepthMm = d; if (w > 0) info.WidthMm = w; if (tf > 0) info.TfMm = tf; if (tw > 0) info.TwMm = tw;
                // Top flange plus second flange plus clear web, where flangeW and thick are the
                // second flange's width and thickness. Example d=300, w=150, tf=10, tw=7, second
                // flange 150 x 10: 1500 + 1500 + 280 x 7 = 4960 mm2.
                if (info.AreaMm2 <= 0) info.AreaMm2 = w * tf + flangeW * thick + Math.Max(0, d - tf - thick) * tw;
            }
            else if (sap.PropFrame.GetChannel(name, ref fileName, ref matProp, ref d, ref w, ref tf, ref tw, ref iDum, ref shape, ref color) == 0)
            {
                // Channels, pipes and angles have no area fallback, so if the section properties
                // gave no area their weight per metre stays 0.
                info.Family = name.ToUpperInvariant().Contains("2U") ? "2UNP" : "UNP";
                if (d > 0) info.DepthMm = d; if (w > 0) info.WidthMm = w; if (tf > 0) info.TfMm = tf; if (tw > 0) info.TwMm = tw;
            }
            else if (sap.PropFrame.GetPipe(name, ref fileName, ref matProp, ref d, ref tw, ref iDum, ref shape, ref color) == 0)
            {
                info.Family = "PIPE";
                // A pipe is round, so its diameter fills both depth and width, and its wall
                // thickness fills both thickness fields.
                if (d > 0) { info.DepthMm = d; info.WidthMm = d; }
                if (tw > 0) { info.TwMm = tw; info.TfMm = tw; }
            }
            else if (sap.PropFrame.GetAngle(name, ref fileName, ref matProp, ref d, ref w, ref tf, ref tw, ref iDum, ref shape, ref color) == 0)
            {
                info.Family = "L";
                if (d > 0) info.DepthMm = d; if (w > 0) info.WidthMm = w; if (tf > 0) info.TfMm = tf; if (tw > 0) info.TwMm = tw;
            }
            else
            {
                // No shape query succeeded, so the family is guessed from the name alone and the
                // default dimensions stay.
                info.Family = GuessFamilyFromName(name);
            }

            info.Material = matProp ?? "";
            info.IsSteel = IsSteelMaterial(sap, info.Material, name, steelMatCache);
            // mm2 x 1e-6 gives m2, and times density in kg/m3 gives kg/m. For example, 4960 mm2 at
            // 7850 kg/m3 is about 38.9 kg/m.
            info.WeightPerMeterKg = info.AreaMm2 * 1e-6 * density;
            // Indexer assignment, so a repeated name replaces the earlier entry instead of
            // throwing.
            data.Sections[name] = info;
        }
    }

    /// <summary>
    /// Name keywords are checked first in priority order; only when none match do the dimensions
    /// decide.
    /// </summary>
    private static string ClassifyISectionFamily(string name, double d, double b)
    {
        string u = (name ?? "").ToUpperInvariant();
        // Order matters: a name holding both a plate-girder keyword and a rolled-profile keyword
        // is PG, and any other name starting with H is taken as IPB.
        if (u.Contains("PG") || u.Contains("PLG") || u.Contains("PLATE")) return "PG";
        if (u.Contains("2IPE") || u.Contains("2UNP") || u.Contains("2U")) return "2UNP";
        if (u.Contains("IPB") || u.Contains("HEB") || u.Contains("HEA") || u.Contains("HEM") || u.StartsWith("H")) return "IPB";
        if (u.Contains("IPE") || u.Contains("INP")) return "IPE";
        // Wide-flange fallback.
        if (d > 0 && b > 0 && b >= d * 0.78) return "IPB";
        // Zero or missing dimensions also land here.
        return "IPE";
    }

    /// <summary>
    /// Used only when no shape query succeeded. Tests run top to bottom and the first hit wins, so
    /// the two-channel keywords are checked before the plain UNP test that would also match them.
    /// </summary>
    private static string GuessFamilyFromName(string name)
    {
        string u = (name ?? "").ToUpperInvariant();
        if (u.Contains("BOX") || u.Contains("TUBE") || u.Contains("HSS")) return "BOX";
        if (u.Contains("2UNP") || u.Contains("2U") || u.Contains("2IPE")) return "2UNP";
        if (u.Contains("UNP") || u.Contains("UPN")) return "UNP";
        if (u.Contains("PG")) return "PG";
        if (u.Contains("IPB") || u.Contains("HEB") || u.Contains("HEA")) return "IPB";
        if (u.Contains("IPE") || u.Contains("INP")) return "IPE";
        if (u.Contains("PIPE") || u.Contains("CHS")) return "PIPE";
        // Any name starting with L counts as an angle; this test is last, so the earlier keywords
        // take precedence.
        if (u.StartsWith("L") || u.Contains("ANGLE")) return "L";
        return "OTHER";
    }

    /// <summary>
    /// Decides the steel flag that ReadFrames uses to keep or drop members. With a material name,
    /// the material type from the API decides (Steel or ColdFormed), with a keyword match on the
    /// material name only if that query fails, and the answer is cached. Without a material name,
    /// the section name's keywords decide and nothing is cached.
    /// </summary>
    private static bool IsSteelMaterial(cSapModel sap, string matName, string secName, Dictionary<string, bool> cache)
    {
        if (!string.IsNullOrWhiteSpace(matName))
        {
            bool cached;
            if (cache.TryGetValue(matName, out cached)) return cached;
            eMatType t = eMatType.NoDesign; int c = 0; string a = "", b = "";
            bool result = false;
            if (sap.PropMaterial.GetMaterial(matName, ref t, ref c, ref a, ref b) == 0)
            {
                result = (t == eMatType.Steel || t == eMatType.ColdFormed);
            }
            else
            {
                string u = matName.ToUpperInvariant();
                result = u.Contains("ST") || u.Contains("A36") || u.Contains("A992") || u.Contains("S235") || u.Contains("S355") || u.Contains("STEEL");
            }
            cache[matName] = result;
            return result;
        }
        string n = (secName ?? "").ToUpperInvariant();
        return n.Contains("IPE") || n.Contains("IPB") || n.Contains("HEB") || n.Contains("BOX") ||
               n.Contains("PG") || n.Contains("UNP") || n.Contains("PIPE");
    }

    /// <summary>
    /// Fills data.Stories from the story table. Any exception is swallowed and leaves the list
    /// empty, which makes ReadFrames synthesize stories from member Z values.
    /// </summary>
    private static void ReadStories(cSapModel sap, SteelModelData data)
    {
        try
        {
            int n = 0; string[] names = null; double[] heights = null, elevs = null;
            bool[] isMaster = null; string[] similar = null; bool[] spliceAbove = null; double[] splice = null;
            if (sap.Story.GetStories(ref n, ref names, ref elevs, ref heights, ref isMaster, ref similar, ref spliceAbove, ref splice) == 0 && n > 0 && names != null)
            {
                // A missing or short elevation or height array yields 0 for that story rather than
                // an index error.
                for (int i = 0; i < n; i++)
                    // units = N_mm_C  ->  story elevations/heights arrive in mm.
                    data.Stories.Add(new SteelStoryInfo { Name = names[i], ElevationMm = elevs != null && i < elevs.Length ? elevs[i] : 0, HeightMm = heights != null && i < heights.Length ? heights[i] : 0 });
                // Sorted ascending, so the column type keys in BuildColumnStacksAndTypes run from
                // bottom to top.
                data.Stories = data.Stories.OrderBy(s => s.ElevationMm).ToList();
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads every frame object and keeps only those whose section is in data.Sections and marked
    /// steel, recording end coordinates, length, type, end releases, story and weight. Each kept
    /// member goes into AllFrames and into at most one of Columns, Beams or Braces; members
    /// matching none of the three stay only in AllFrames.
    /// </summary>
    private static void ReadFrames(cSapModel sap, SteelModelData data, double density)
    {
        int n = 0; string[] names = null;
        if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || n <= 0 || names == null)
            return;

        for (int i = 0; i < n; i++)
        {
            string name = names[i];
            string section = "", autoSel = "";
            // Frames whose section lookup fails, or whose section is unknown or not steel, are
            // skipped without notice.
            if (sap.FrameObj.GetSection(name, ref section, ref autoSel) != 0 || string.IsNullOrWhiteSpace(section))
                continue;

            SteelSectionInfo si;
            if (!data.Sections.TryGetValue(section, out si) || !si.IsSteel)
                continue;

            string pi = "", pj = "";
            if (sap.FrameObj.GetPoints(name, ref pi, ref pj) != 0) continue;

            double x1=0, y1=0, z1=0, x2=0, y2=0, z2=0;
            // units = N_mm_C  ->  coordinates arrive in mm.
            if (sap.PointObj.GetCoordCartesian(pi, ref x1, ref y1, ref z1, "Global") != 0) continue;
            if (sap.PointObj.GetCoordCartesian(pj, ref x2, ref y2, ref z2, "Global") != 0) continue;

            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            double horiz = Math.Sqrt(dx * dx + dy * dy);
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Members shorter than 10 mm are ignored.
            if (len < 10) continue;

            // Story-independent member classification. Vertical = mostly along Z
            // (tilt is < 15% of its own vertical extent); horizontal = flat (Z
            // extent is tiny relative to the whole member). This is what makes the
            // pipeline work for multi-story models (one raw ETABS column crossing
            // several levels is STILL a column) and for braces drawn at an angle to
            // the X/Y axes (they're diagonal, never "essentially vertical" nor
            // "essentially horizontal", so they fall through to neither).
            bool isCol = Math.Abs(dz) > 100 && horiz < Math.Abs(dz) * 0.15;
            // Example: dz=3000 and horiz=300 give a column, since 300 < 450. A beam may rise by up
            // to 150 mm or 12% of its plan length, whichever is larger, so a 6000 mm beam
            // tolerates 720 mm of Z difference. The two tests cannot both hold.
            bool isBeam = Math.Abs(dz) <= Math.Max(150, horiz * 0.12) && horiz > 100;
            // Braces are what is left: too steep to be a beam, leaning too much to be a column,
            // and with more than 100 mm of both plan length and height.
            bool isBrace = !isCol && !isBeam && Math.Abs(dz) > 100 && horiz > 100;

            // An end counts as pinned when either bending rotation (R2 or R3) is released there.
            bool s=false, e=false;
            // Any exception from the release query leaves both ends fixed.
            try
            {
                bool[] ii=null, jj=null; double[] startVals=null, endVals=null;
                if (sap.FrameObj.GetReleases(name, ref ii, ref jj, ref startVals, ref endVals) == 0)
                {
                    // Release arrays run U1, U2, U3, R1, R2, R3, so indices 4 and 5 are R2 and R3.
                    if (ii != null && ii.Length >= 6) s = ii[4] || ii[5];
                    if (jj != null && jj.Length >= 6) e = jj[4] || jj[5];
                }
            }
            catch { }

            // Weight: section kg/m x length. Length is in mm here, so it is converted
            // mm -> m once, only for this weight calculation. Everything else
            // (grid detection, bounds, geometry checks) keeps using mm.
            string assignedStory = ResolveStory(data.Stories, isCol ? Math.Max(z1, z2) : (0.5 * (z1 + z2)));
            // Columns take the story nearest their top end, and other members the story nearest
            // their midpoint. So with stories at 0, 3200 and 6400, a column from 0 to 3200 mm goes
            // to the 3200 story. AngleDeg is the plan angle in degrees from +X and is set only for
            // beams.
            var fi = new SteelFrameInfo
            {
                UniqueName = name, SectionName = section, Family = si.Family,
                Story = assignedStory, Point1 = pi, Point2 = pj,
                X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2,
                LengthMm = len, AngleDeg = isBeam ? Math.Atan2(dy, dx) * 180.0 / Math.PI : 0,
                IsColumn = isCol, IsBeam = isBeam, IsBrace = isBrace,
                StartPinned = s, EndPinned = e,
                WeightKg = (len / 1000.0) * si.WeightPerMeterKg,
            };
            // Every member that reaches this point is added here, including those that are none of
            // the three types.
            data.AllFrames.Add(fi);
            if (isCol) data.Columns.Add(fi);
            else if (isBeam) data.Beams.Add(fi);
            else if (isBrace) data.Braces.Add(fi);
        }

        // If the model had no story table at all, synthesize one from the
        // actual distinct Z coordinates instead of leaving everything stuck
        // on a default "Story1".
        if (data.Stories.Count == 0 && data.AllFrames.Count > 0)
        {
            // Each member-end Z within 150 mm of a value already seen is merged into it, keeping
            // the first value seen rather than an average.
            var zs = new List<double>();
            foreach (var f in data.AllFrames)
            {
                AddClusteredValue(zs, f.Z1, 150);
                AddClusteredValue(zs, f.Z2, 150);
            }
            zs.Sort();
            for (int i = 0; i < zs.Count; i++)
            {
                // The lowest level gets height 0 and the name Base, so EstimateFloorArea does not
                // count it as a floor; each higher level's height is the gap to the level below.
                double h = (i == 0) ? 0 : (zs[i] - zs[i - 1]);
                data.Stories.Add(new SteelStoryInfo { Name = i == 0 ? "Base" : "Story" + i, ElevationMm = zs[i], HeightMm = h });
            }
            // Stories are reassigned because every member was tagged Story1 while the story list
            // was empty.
            foreach (var f in data.AllFrames)
                f.Story = ResolveStory(data.Stories, f.IsColumn ? Math.Max(f.Z1, f.Z2) : (0.5 * (f.Z1 + f.Z2)));
        }
    }

    /// <summary>
    /// Returns the name of the story whose elevation is closest to z; on a tie the earlier story in
    /// the list wins. With no stories it returns Story1.
    /// </summary>
    private static string ResolveStory(List<SteelStoryInfo> stories, double z)
    {
        if (stories == null || stories.Count == 0) return "Story1";
        SteelStoryInfo best = stories[0];
        double bestDist = Math.Abs(z - best.ElevationMm);
        for (int i = 1; i < stories.Count; i++)
        {
            double d = Math.Abs(z - stories[i].ElevationMm);
            if (d < bestDist) { bestDist = d; best = stories[i]; }
        }
        return best.Name;
    }

    /// <summary>
    /// Fills XGrids and YGrids from the model's grid-line table, then synthesizes lines from column
    /// positions for any direction still empty, and finally sorts both lists by ordinate. Table
    /// errors are swallowed, so a failed table read leads straight to the fallback.
    /// </summary>
    private static void ReadGrids(ControlContext ctx, SteelModelData data)
    {
        try
        {
            // ETABS grid line table, present whenever the model was drawn on grids.
            string table = null;
            // When ctx.Etabs is null no table is read, and grids come only from columns.
            var tableNames = ctx.Etabs != null ? ctx.Etabs.GetTableNames() : null;
            // Tried in this order; the first name present in the model's table list is used.
            string[] candidates = { "Grid Definitions - Grid Lines", "Grid Lines" };
            if (tableNames != null)
                for (int c = 0; c < candidates.Length; c++)
                    if (tableNames.Any(t => string.Equals(t, candidates[c], StringComparison.OrdinalIgnoreCase))) { table = candidates[c]; break; }
            if (table != null)
            {
                var tbl = ctx.Etabs.GetTable(table);
                if (tbl != null && tbl.RowCount > 0)
                {
                    // Each role has several candidate header names. Without a line-type or
                    // ordinate column no rows are read, while a missing ID column only leaves the
                    // IDs empty.
                    string gridIdCol = FirstCol(tbl, new[] { "GridID", "Grid ID", "ID", "Name" });
                    string lineTypeCol = FirstCol(tbl, new[] { "Grid Line Type", "LineType", "Line Type", "AxisDir", "Axis" });
                    string ordinateCol = FirstCol(tbl, new[] { "Ordinate", "XRYZOrd", "Coordinate", "X Ord" });
                    if (lineTypeCol != null && ordinateCol != null)
                        for (int r = 0; r < tbl.RowCount; r++)
                        {
                            string lt = (tbl.Get(r, lineTypeCol) ?? "").Trim();
                            if (lt.Length == 0) continue;
                            // Only the first character of the line type counts, so X and Y rows
                            // are kept and every other type is dropped.
                            char c0 = char.ToUpperInvariant(lt[0]);
                            if (c0 != 'X' && c0 != 'Y') continue; // skip GridLine/Radial rows
                            double ord;
                            // Rows whose ordinate does not parse with the invariant culture are
                            // skipped.
                            if (!double.TryParse((tbl.Get(r, ordinateCol) ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out ord)) continue;
                            string id = gridIdCol != null ? (tbl.Get(r, gridIdCol) ?? "").Trim() : "";
                            var g = new SteelGridLine { Id = id, AlongX = (c0 == 'X'), Ordinate = ord };
                            if (g.AlongX) data.XGrids.Add(g);
                            else data.YGrids.Add(g);
                        }
                }
            }
        }
        catch { }

        // If the grid table comes back in metres while the geometry is in mm,
        // scale the grid ordinates so they line up with the members.
        if (data.AllFrames.Count > 0)
        {
            // Only the I-end X and Y of each member feed this maximum.
            double maxGeom = 0;
            foreach (var f in data.AllFrames) maxGeom = Math.Max(maxGeom, Math.Max(Math.Abs(f.X1), Math.Abs(f.Y1)));
            double maxGrid = 0;
            foreach (var g in data.XGrids) maxGrid = Math.Max(maxGrid, Math.Abs(g.Ordinate));
            foreach (var g in data.YGrids) maxGrid = Math.Max(maxGrid, Math.Abs(g.Ordinate));
            // Grid ordinates orders of magnitude smaller than the geometry -> unit mismatch.
            if (maxGeom > 500 && maxGrid > 0.1 && maxGrid < maxGeom * 0.02)
            {
                foreach (var g in data.XGrids) g.Ordinate *= 1000.0;
                foreach (var g in data.YGrids) g.Ordinate *= 1000.0;
            }
        }

        // With no X grid lines, one is made per cluster of column-centre X values within 250 mm,
        // named A, B, C in ascending order. The letter wraps after Z, so the 27th line is A again.
        if (data.XGrids.Count == 0 && data.Columns.Count > 0)
        {
            var xs = new List<double>();
            foreach (var c in data.Columns) AddClusteredValue(xs, 0.5 * (c.X1 + c.X2), 250);
            xs.Sort();
            for (int i = 0; i < xs.Count; i++)
                data.XGrids.Add(new SteelGridLine { Id = ((char)('A' + (i % 26))).ToString(), AlongX = true, Ordinate = xs[i] });
        }
        // Same for Y, with numeric IDs 1, 2, 3 in ascending order.
        if (data.YGrids.Count == 0 && data.Columns.Count > 0)
        {
            var ys = new List<double>();
            foreach (var c in data.Columns) AddClusteredValue(ys, 0.5 * (c.Y1 + c.Y2), 250);
            ys.Sort();
            for (int i = 0; i < ys.Count; i++)
                data.YGrids.Add(new SteelGridLine { Id = (i + 1).ToString(CultureInfo.InvariantCulture), AlongX = false, Ordinate = ys[i] });
        }

        // Sorted in every case, since table rows are added in the order read; the bounds, stack
        // labels and moment-frame fallback all read these lists.
        data.XGrids = data.XGrids.OrderBy(g => g.Ordinate).ToList();
        data.YGrids = data.YGrids.OrderBy(g => g.Ordinate).ToList();
    }

    /// <summary>
    /// Returns the first candidate that is present among the table's columns, spelled as the table
    /// spells it, or null if none match; candidate order sets the priority.
    /// </summary>
    private static string FirstCol(Table tbl, string[] names)
    {
        for (int i = 0; i < names.Length; i++)
            if (tbl.Columns.Any(c => string.Equals(c, names[i], StringComparison.OrdinalIgnoreCase)))
                return tbl.Columns.First(c => string.Equals(c, names[i], StringComparison.OrdinalIgnoreCase));
        return null;
    }

    /// <summary>
    /// Adds val unless a stored entry is within tol of it. The result depends on input order: with
    /// tol 150, inputs 0, 140 and 280 give 0 and 280, because 140 was never stored.
    /// </summary>
    private static void AddClusteredValue(List<double> list, double val, double tol)
    {
        for (int i = 0; i < list.Count; i++) if (Math.Abs(list[i] - val) <= tol) return;
        list.Add(val);
    }

    /// <summary>
    /// Computes the axis-aligned box around all member ends and grid ordinates. With no members and
    /// no X grids, the box falls back to 12000 x 10000 x 9600 mm, which also replaces any Y values
    /// already found.
    /// </summary>
    private static void ComputeBounds(SteelModelData data)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        double minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (var f in data.AllFrames)
        {
            minX = Math.Min(minX, Math.Min(f.X1, f.X2)); maxX = Math.Max(maxX, Math.Max(f.X1, f.X2));
            minY = Math.Min(minY, Math.Min(f.Y1, f.Y2)); maxY = Math.Max(maxY, Math.Max(f.Y1, f.Y2));
            minZ = Math.Min(minZ, Math.Min(f.Z1, f.Z2)); maxZ = Math.Max(maxZ, Math.Max(f.Z1, f.Z2));
        }
        foreach (var g in data.XGrids) { minX = Math.Min(minX, g.Ordinate); maxX = Math.Max(maxX, g.Ordinate); }
        foreach (var g in data.YGrids) { minY = Math.Min(minY, g.Ordinate); maxY = Math.Max(maxY, g.Ordinate); }
        if (minX > maxX) { minX = 0; maxX = 12000; minY = 0; maxY = 10000; minZ = 0; maxZ = 9600; }
        data.MinX = minX; data.MaxX = maxX;
        data.MinY = minY; data.MaxY = maxY;
        data.MinZ = minZ; data.MaxZ = maxZ;
    }

    /// <summary>
    /// An end is at a column when it lies within 350 mm in plan of any column's centre, at any
    /// height. A beam with columns at both ends is primary whatever its releases. With a column at
    /// one end only, it is secondary only if pinned at both ends. A beam touching no column is
    /// always secondary.
    /// </summary>
    private static void ClassifySecondaryBeams(SteelModelData data)
    {
        var colTops = new List<double[]>();
        foreach (var c in data.Columns)
            colTops.Add(new[] { 0.5 * (c.X1 + c.X2), 0.5 * (c.Y1 + c.Y2) });

        foreach (var b in data.Beams)
        {
            bool atCol1 = IsNearAny(b.X1, b.Y1, colTops, 350);
            bool atCol2 = IsNearAny(b.X2, b.Y2, colTops, 350);
            // A beam is "Secondary" when it is not supported by columns at both ends and
            // is either pin released at both ends or touches no column at all.
            b.IsSecondaryBeam = !(atCol1 && atCol2) && (b.StartPinned && b.EndPinned || (!atCol1 && !atCol2));
        }
    }

    /// <summary>
    /// Compares squared distances to avoid a square root; a point exactly at tol counts as near.
    /// </summary>
    private static bool IsNearAny(double x, double y, List<double[]> pts, double tol)
    {
        double tol2 = tol * tol;
        for (int i = 0; i < pts.Count; i++)
        {
            double dx = x - pts[i][0], dy = y - pts[i][1];
            if (dx * dx + dy * dy <= tol2) return true;
        }
        return false;
    }

    /// <summary>
    /// Groups columns into stacks by plan position, orders the stacks and tags them C1, C2 and so
    /// on, and labels each with its nearest grid lines. It then groups stacks into column types by
    /// their section on each story.
    /// </summary>
    private static void BuildColumnStacksAndTypes(SteelModelData data)
    {
        // Cluster columns into stacks by PROXIMITY (300mm in X and Y) instead of
        // snapping to a reference X/Y grid ordinate.
        var stacks = new List<ColumnStack>();
        foreach (var c in data.Columns)
        {
            double cx = 0.5 * (c.X1 + c.X2), cy = 0.5 * (c.Y1 + c.Y2);
            ColumnStack s = null;
            // A column joins the first stack within 300 mm of it in both X and Y. The stack keeps
            // the centre of its first column, so its reference point does not drift as more
            // columns join.
            for (int i = 0; i < stacks.Count; i++)
                if (Math.Abs(stacks[i].X - cx) < 300 && Math.Abs(stacks[i].Y - cy) < 300) { s = stacks[i]; break; }
            if (s == null) { s = new ColumnStack { X = cx, Y = cy }; stacks.Add(s); }
            // One column per story per stack: a second column on the same story replaces the first
            // in ByStory, though both stay in data.Columns.
            s.ByStory[c.Story] = c;
            // BaseColumn ends as the column with the lowest bottom end.
            if (s.BaseColumn == null || Math.Min(c.Z1, c.Z2) < Math.Min(s.BaseColumn.Z1, s.BaseColumn.Z2))
                s.BaseColumn = c;
        }

        // Deterministic order: rows by Y, then columns by X (left to right).
        stacks = stacks.OrderBy(s => Math.Round(s.Y / 500.0)).ThenBy(s => Math.Round(s.X / 500.0)).ToList();
        // Tags follow the order set just above, where Y and X were rounded to 500 mm steps. Stacks
        // whose Y rounds to the same step form one row and are numbered by X.
        for (int i = 0; i < stacks.Count; i++)
        {
            stacks[i].Tag = "C" + (i + 1).ToString(CultureInfo.InvariantCulture);
            stacks[i].GridLabel = NearestGridLabel(data, stacks[i].X, stacks[i].Y);
        }
        data.ColumnStacks = stacks;

        // A "column type" is a unique vertical profile pattern - the sequence of section
        // names from the bottom story to the top. Two stacks with the same profile but
        // different X/Y share a type. This holds regardless of how many stories exist.
        var typeMap = new Dictionary<string, ColumnTypeGroup>(StringComparer.OrdinalIgnoreCase);
        // Only stories with a positive height or at least one column enter the key, in
        // data.Stories order, which runs from bottom to top.
        var orderedStories = data.Stories.Where(s => s.HeightMm > 0 || data.Columns.Any(c => string.Equals(c.Story, s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        foreach (var stack in stacks)
        {
            var parts = new List<string>();
            foreach (var st in orderedStories)
            {
                SteelFrameInfo f;
                parts.Add(stack.ByStory.TryGetValue(st.Name, out f) ? f.SectionName : "-");
            }
            // Example key for three stories: HEB300|HEB300|HEB240, with - wherever the stack has
            // no column on that story. Keys compare case-insensitively.
            string key = string.Join("|", parts.ToArray());
            ColumnTypeGroup g;
            if (!typeMap.TryGetValue(key, out g))
            {
                // Type tags are numbered T1, T2 in the order each new key is first met, which
                // follows the stack order.
                g = new ColumnTypeGroup { TypeTag = "T" + (typeMap.Count + 1).ToString(CultureInfo.InvariantCulture) };
                foreach (var st in orderedStories)
                {
                    SteelFrameInfo f;
                    // Stories without a column are left out of SectionByStory rather than stored
                    // as -.
                    if (stack.ByStory.TryGetValue(st.Name, out f)) g.SectionByStory[st.Name] = f.SectionName;
                }
                typeMap[key] = g;
                data.ColumnTypes.Add(g);
            }
            stack.TypeTag = g.TypeTag;
            g.Stacks.Add(stack);
        }
    }

    /// <summary>
    /// Picks the closest X grid and the closest Y grid, each only if within 500 mm; ties keep the
    /// earlier line. Returns, for example, B-3, or just one ID when only one direction is in reach.
    /// Otherwise it gives the point in metres to one decimal, such as (12.5,6) for 12480 and 6010
    /// mm.
    /// </summary>
    private static string NearestGridLabel(SteelModelData data, double x, double y)
    {
        string gx = "", gy = "";
        double bestX = 500, bestY = 500;
        foreach (var g in data.XGrids)
        {
            double d = Math.Abs(g.Ordinate - x);
            if (d < bestX) { bestX = d; gx = g.Id; }
        }
        foreach (var g in data.YGrids)
        {
            double d = Math.Abs(g.Ordinate - y);
            if (d < bestY) { bestY = d; gy = g.Id; }
        }
        if (!string.IsNullOrEmpty(gx) && !string.IsNullOrEmpty(gy)) return gx + "-" + gy;
        if (!string.IsNullOrEmpty(gx)) return gx;
        if (!string.IsNullOrEmpty(gy)) return gy;
        // No grid line within reach - fall back to a readable coordinate label in metres.
        return "(" + Math.Round(x / 1000.0, 1).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(y / 1000.0, 1).ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Adds one braced axis for each grid line whose plane holds braces with both ends within 350
    /// mm of its ordinate. Each axis also gets the columns whose centres lie on that plane and the
    /// primary beams with both ends on it. An X grid line is a plane of constant X.
    /// </summary>
    private static void BuildBracedAxes(SteelModelData data)
    {
        // A full-span XZ or YZ plane where any diagonal member appears is a "braced axis"
        // (a concentrically braced frame, X-brace, chevron, or eccentric braced).
        foreach (var gx in data.XGrids)
        {
            var braces = data.Braces.Where(b => Math.Abs(b.X1 - gx.Ordinate) <= 350 && Math.Abs(b.X2 - gx.Ordinate) <= 350).ToList();
            if (braces.Count == 0) continue;
            var ax = new BracedAxisInfo
            {
                AxisId = "AXIS " + gx.Id, IsXAxis = true, Ordinate = gx.Ordinate,
                Braces = braces,
                Columns = data.Columns.Where(c => Math.Abs(0.5 * (c.X1 + c.X2) - gx.Ordinate) <= 350).ToList(),
                Beams = data.Beams.Where(b => !b.IsSecondaryBeam && Math.Abs(b.X1 - gx.Ordinate) <= 350 && Math.Abs(b.X2 - gx.Ordinate) <= 350).ToList(),
            };
            // The label comes from the braces alone; columns and beams do not affect it.
            ax.BraceSystemLabel = DetectBraceConfig(braces);
            data.BracedAxes.Add(ax);
        }
        foreach (var gy in data.YGrids)
        {
            var braces = data.Braces.Where(b => Math.Abs(b.Y1 - gy.Ordinate) <= 350 && Math.Abs(b.Y2 - gy.Ordinate) <= 350).ToList();
            if (braces.Count == 0) continue;
            var ax = new BracedAxisInfo
            {
                AxisId = "AXIS " + gy.Id, IsXAxis = false, Ordinate = gy.Ordinate,
                Braces = braces,
                Columns = data.Columns.Where(c => Math.Abs(0.5 * (c.Y1 + c.Y2) - gy.Ordinate) <= 350).ToList(),
                Beams = data.Beams.Where(b => !b.IsSecondaryBeam && Math.Abs(b.Y1 - gy.Ordinate) <= 350 && Math.Abs(b.Y2 - gy.Ordinate) <= 350).ToList(),
            };
            ax.BraceSystemLabel = DetectBraceConfig(braces);
            data.BracedAxes.Add(ax);
        }

        // With no braces on any grid line, the first Y and the first X grid lines (lowest
        // ordinates after sorting) become moment-frame axes. So any model with at least one grid
        // line yields at least one axis.
        if (data.BracedAxes.Count == 0)
        {
            // Pure moment frame: use the first available grid axis as the canonical AXIS A analog.
            if (data.YGrids.Count > 0)
            {
                var gy = data.YGrids[0];
                data.BracedAxes.Add(new BracedAxisInfo
                {
                    AxisId = "AXIS " + gy.Id + " (MOMENT FRAME)", IsXAxis = false, Ordinate = gy.Ordinate,
                    Columns = data.Columns.Where(c => Math.Abs(0.5 * (c.Y1 + c.Y2) - gy.Ordinate) <= 350).ToList(),
                    Beams = data.Beams.Where(b => !b.IsSecondaryBeam && Math.Abs(b.Y1 - gy.Ordinate) <= 350 && Math.Abs(b.Y2 - gy.Ordinate) <= 350).ToList(),
                    BraceSystemLabel = "MOMENT FRAME",
                });
            }
            if (data.XGrids.Count > 0)
            {
                var gx = data.XGrids[0];
                data.BracedAxes.Add(new BracedAxisInfo
                {
                    AxisId = "AXIS " + gx.Id + " (MOMENT FRAME)", IsXAxis = true, Ordinate = gx.Ordinate,
                    Columns = data.Columns.Where(c => Math.Abs(0.5 * (c.X1 + c.X2) - gx.Ordinate) <= 350).ToList(),
                    Beams = data.Beams.Where(b => !b.IsSecondaryBeam && Math.Abs(b.X1 - gx.Ordinate) <= 350 && Math.Abs(b.X2 - gx.Ordinate) <= 350).ToList(),
                    BraceSystemLabel = "MOMENT FRAME",
                });
            }
        }
    }

    /// <summary>
    /// Names the brace arrangement from the first two braces of each story group. Tops within 150
    /// mm give a chevron, and tops 150 to 1800 mm apart give an eccentric brace. Only farther apart
    /// are midpoints compared: within 300 mm in 3D reads as an X. The first matching story decides;
    /// otherwise the generic label is returned, and a single brace gets the diagonal label.
    /// </summary>
    private static string DetectBraceConfig(List<SteelFrameInfo> braces)
    {
        if (braces.Count < 2) return "DIAGONAL BRACE";
        // Bucket per story and check if two braces share an apex/joint.
        foreach (var grp in braces.GroupBy(b => b.Story).ToList())
        {
            var list = grp.ToList();
            if (list.Count < 2) continue;
            var a = list[0]; var b = list[1];
            // "Top" end of each member is whichever has the higher Z.
            double ax = a.Z1 > a.Z2 ? a.X1 : a.X2, ay = a.Z1 > a.Z2 ? a.Y1 : a.Y2;
            double bx = b.Z1 > b.Z2 ? b.X1 : b.X2, by2 = b.Z1 > b.Z2 ? b.Y1 : b.Y2;
            double dTop = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by2) * (ay - by2));
            if (dTop < 150) return "CHEVRON (INVERTED-V)";
            if (dTop >= 150 && dTop <= 1800) return "EBF (ECCENTRIC BRACE)";
            // Shared bottom and shared midspan would be K-brace; an X-pattern shares two points by design.
            double az = 0.5 * (a.Z1 + a.Z2), bz = 0.5 * (b.Z1 + b.Z2);
            double amx = 0.5 * (a.X1 + a.X2), bmx = 0.5 * (b.X1 + b.X2);
            double amy = 0.5 * (a.Y1 + a.Y2), bmy = 0.5 * (b.Y1 + b.Y2);
            // Example: in a 6000 mm bay, braces from (0,0) to (6000,3200) and from (6000,0) to
            // (0,3200) in X and Z have tops 6000 mm apart but both midpoints at (3000,1600), so
            // they read as an X.
            if (Math.Sqrt((amx - bmx) * (amx - bmx) + (amy - bmy) * (amy - bmy) + (az - bz) * (az - bz)) < 300)
                return "X-BRACED (SCBF)";
        }
        return "BRACED FRAME";
    }

    /// <summary>
    /// Multiplies the plan area of the model bounds in m2 by the number of stories taller than 100
    /// mm, with each factor at least 1. For example, bounds of 24000 x 18000 mm give 432 m2, and
    /// four such stories give 1728 m2. A synthesized Base level has height 0, so it is not counted.
    /// </summary>
    private static void EstimateFloorArea(SteelModelData data)
    {
        int nStories = Math.Max(1, data.Stories.Count(s => s.HeightMm > 100));
        double bayArea = Math.Max(1, (data.MaxX - data.MinX) / 1000.0 * (data.MaxY - data.MinY) / 1000.0);
        data.TotalFloorAreaM2 = bayArea * nStories;
    }
}
