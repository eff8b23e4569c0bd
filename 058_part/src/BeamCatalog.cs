/*
 * Builds a case-insensitive catalog of steel beam sections and reads the model's steel beams that
 * use them, with all values in newtons and millimetres. Load starts from a fixed list of IPE and
 * PG I-sections, then adds the model's own steel sections; a model section replaces a built-in one
 * of the same name. PickDeeper chooses a stiffer replacement from that catalog, and EnsureSection
 * creates it in the model if needed. ReadSteelBeams keeps near-horizontal frames whose section is
 * in the catalog, then ComputeBeamSpacings estimates each beam's spacing from its parallel
 * neighbours on the same story.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

public class BeamSectionDef
{
    public string Name { get; set; }
    public bool IsPG { get; set; }
    public string Material { get; set; }
    public bool ExistsInModel { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public double Tf { get; set; }
    public double Tw { get; set; }
    public double I33 { get; set; }
    public double EMod { get; set; }
}

public class SteelBeamInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public string Point1 { get; set; }
    public string Point2 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double LengthMm { get; set; }
    public double SpacingMm { get; set; }
}

public static class BeamCatalog
{
    /// <summary>
    /// Switches the model to N-mm units first, so all dimensions, I33 values and E read afterwards
    /// are in millimetres and N/mm². defaultMat is the first steel material in the model, or a
    /// fixed name if there is none.
    /// </summary>
    public static Dictionary<string, BeamSectionDef> Load(cSapModel sap, out string defaultMat)
    {
        sap.SetPresentUnits(eUnits.N_mm_C);
        defaultMat = FindSteelMaterial(sap);
        double eMod = GetMaterialE(sap, defaultMat);
        var catalog = new Dictionary<string, BeamSectionDef>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in BuildStandardBeams(defaultMat, eMod))
            catalog[s.Name] = s;

        int n = 0;
        string[] names = null;
        if (sap.PropFrame.GetNameList(ref n, ref names) == 0 && names != null)
        {
            foreach (var raw in names)
            {
                eFramePropType pt = eFramePropType.I;
                // A section is skipped if its type or section properties cannot be read, or if its
                // material reads back as non-steel. A section with no material name is kept and
                // given defaultMat.
                if (sap.PropFrame.GetTypeOAPI(raw, ref pt) != 0) continue;
                double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0;
                double s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
                if (sap.PropFrame.GetSectProps(raw, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33,
                    ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) != 0)
                    continue;

                string mat = "";
                sap.PropFrame.GetMaterial(raw, ref mat);
                if (!string.IsNullOrEmpty(mat))
                {
                    eMatType mt = eMatType.Steel; int c = 0; string t4 = "", t5 = "";
                    if (sap.PropMaterial.GetMaterial(mat, ref mt, ref c, ref t4, ref t5) == 0 && mt != eMatType.Steel)
                        continue;
                }

                double depth = 0, width = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
                string shape = "", secMat = mat, notes = "", guid = "";
                int color = 0;
                if (pt == eFramePropType.I)
                    sap.PropFrame.GetISection(raw, ref shape, ref secMat, ref depth, ref width, ref tf, ref tw, ref t2b, ref tfb, ref color, ref notes, ref guid);
                else if (pt == eFramePropType.Box || pt == eFramePropType.Cold_Box)
                    sap.PropFrame.GetTube(raw, ref shape, ref secMat, ref depth, ref width, ref tf, ref tw, ref color, ref notes, ref guid);

                string useMat = string.IsNullOrEmpty(mat) ? defaultMat : mat;
                catalog[raw] = new BeamSectionDef
                {
                    Name = raw,
                    IsPG = raw.ToUpperInvariant().StartsWith("PG") || raw.ToUpperInvariant().StartsWith("PLG"),
                    Material = useMat,
                    ExistsInModel = true,
                    Depth = depth,
                    Width = width,
                    Tf = tf,
                    Tw = tw,
                    I33 = i33,
                    EMod = GetMaterialE(sap, useMat)
                };
            }
        }

        return catalog;
    }

    /// <summary>
    /// Returns the first material the model reports as steel. If the list cannot be read or holds
    /// no steel, it returns the fixed name below, which may not exist in the model.
    /// </summary>
    static string FindSteelMaterial(cSapModel sap)
    {
        int n = 0;
        string[] names = null;
        if (sap.PropMaterial.GetNameList(ref n, ref names) == 0 && names != null)
        {
            foreach (var m in names)
            {
                eMatType mt = eMatType.Concrete; int c = 0; string s = "", col = "";
                if (sap.PropMaterial.GetMaterial(m, ref mt, ref c, ref s, ref col) == 0 && mt == eMatType.Steel)
                    return m;
            }
        }
        return "ST37";
    }

    /// <summary>
    /// Falls back to 200000 N/mm² when the name is empty, the call fails or throws, or the stored E
    /// is 1000 or less.
    /// </summary>
    static double GetMaterialE(cSapModel sap, string mat)
    {
        if (string.IsNullOrEmpty(mat)) return 200000;
        try
        {
            double e = 0, nu = 0, a = 0, g = 0;
            if (sap.PropMaterial.GetMPIsotropic(mat, ref e, ref nu, ref a, ref g, 0) == 0 && e > 1000)
                return e;
        }
        catch { }
        return 200000;
    }

    /// <summary>
    /// These built-in sections share one material and E. ExistsInModel stays false until
    /// EnsureSection creates them.
    /// </summary>
    static List<BeamSectionDef> BuildStandardBeams(string mat, double eMod)
    {
        var list = new List<BeamSectionDef>();
        AddI(list, "IPE140", false, mat, eMod, 140, 73, 6.9, 4.7);
        AddI(list, "IPE160", false, mat, eMod, 160, 82, 7.4, 5);
        AddI(list, "IPE180", false, mat, eMod, 180, 91, 8, 5.3);
        AddI(list, "IPE200", false, mat, eMod, 200, 100, 8.5, 5.6);
        AddI(list, "IPE220", false, mat, eMod, 220, 110, 9.2, 5.9);
        AddI(list, "IPE240", false, mat, eMod, 240, 120, 9.8, 6.2);
        AddI(list, "IPE270", false, mat, eMod, 270, 135, 10.2, 6.6);
        AddI(list, "IPE300", false, mat, eMod, 300, 150, 10.7, 7.1);
        AddI(list, "IPE330", false, mat, eMod, 330, 160, 11.5, 7.5);
        AddI(list, "IPE360", false, mat, eMod, 360, 170, 12.7, 8);
        AddI(list, "IPE400", false, mat, eMod, 400, 180, 13.5, 8.6);
        AddI(list, "IPE450", false, mat, eMod, 450, 190, 14.6, 9.4);
        AddI(list, "IPE500", false, mat, eMod, 500, 200, 16, 10.2);
        AddI(list, "IPE550", false, mat, eMod, 550, 210, 17.2, 11.1);
        AddI(list, "IPE600", false, mat, eMod, 600, 220, 19, 12);
        AddI(list, "PG400x200x15x8", true, mat, eMod, 400, 200, 15, 8);
        AddI(list, "PG450x220x15x10", true, mat, eMod, 450, 220, 15, 10);
        AddI(list, "PG500x250x18x10", true, mat, eMod, 500, 250, 18, 10);
        AddI(list, "PG550x250x20x10", true, mat, eMod, 550, 250, 20, 10);
        AddI(list, "PG600x280x20x12", true, mat, eMod, 600, 280, 20, 12);
        AddI(list, "PG650x300x22x12", true, mat, eMod, 650, 300, 22, 12);
        AddI(list, "PG700x300x25x12", true, mat, eMod, 700, 300, 25, 12);
        AddI(list, "PG800x320x25x14", true, mat, eMod, 800, 320, 25, 14);
        return list;
    }

    /// <summary>
    /// I33 is the full b×h box minus the two voids beside the web, and root fillets are ignored.
    /// For IPE200 (200, 100, 8.5, 5.6): hw = 183, and (100·200³ − 94.4·183³)/12 ≈ 18.46e6 mm⁴.
    /// </summary>
    static void AddI(List<BeamSectionDef> list, string name, bool isPg, string mat, double eMod, double h, double b, double tf, double tw)
    {
        double hw = h - 2 * tf;
        double i33 = (b * Math.Pow(h, 3) - (b - tw) * Math.Pow(hw, 3)) / 12.0;
        list.Add(new BeamSectionDef
        {
            Name = name, IsPG = isPg, Material = mat,
            Depth = h, Width = b, Tf = tf, Tw = tw, I33 = i33, EMod = eMod
        });
    }

    /// <summary>
    /// Returns true at once for sections already in the model. Otherwise it creates one only when
    /// allowNew is set, as a symmetric I-section whose bottom flange copies the top. On success it
    /// marks the shared catalog entry, so later calls skip creation.
    /// </summary>
    public static bool EnsureSection(cSapModel sap, BeamSectionDef sec, string fallbackMat, bool allowNew)
    {
        if (sec == null) return false;
        if (sec.ExistsInModel) return true;
        if (!allowNew) return false;

        sap.SetPresentUnits(eUnits.N_mm_C);
        string mat = string.IsNullOrEmpty(sec.Material) ? fallbackMat : sec.Material;
        if (sap.PropFrame.SetISection(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw, sec.Width, sec.Tf, -1, "SteelDeflection", "") == 0)
        {
            sec.ExistsInModel = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A candidate must differ in name, have more than 1.12 times the current I33 and be at least
    /// as deep. With I33 = 100e6, it needs over 112e6. The least stiff match in the same PG/non-PG
    /// family wins; failing that, the least stiff of any family. Returns null when nothing
    /// qualifies.
    /// </summary>
    public static BeamSectionDef PickDeeper(BeamSectionDef cur, Dictionary<string, BeamSectionDef> catalog, bool allowNew)
    {
        if (cur == null) return null;
        var candidates = catalog.Values
            .Where(s => (allowNew || s.ExistsInModel) && !string.Equals(s.Name, cur.Name, StringComparison.OrdinalIgnoreCase))
            .Where(s => s.I33 > cur.I33 * 1.12 && s.Depth >= cur.Depth)
            .ToList();
        var sameFamily = candidates.Where(s => s.IsPG == cur.IsPG).OrderBy(s => s.I33).FirstOrDefault();
        return sameFamily ?? candidates.OrderBy(s => s.I33).FirstOrDefault();
    }

    public static List<SteelBeamInfo> ReadSteelBeams(cSapModel sap, Dictionary<string, BeamSectionDef> catalog)
    {
        sap.SetPresentUnits(eUnits.N_mm_C);
        var beams = new List<SteelBeamInfo>();
        int n = 0;
        string[] names = null, preferred = null, story = null, p1 = null, p2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
        double[] t1 = null, t2 = null, t3 = null, t4 = null, t5 = null, t6 = null, t7 = null;
        int[] newObj = null;

        // Coordinates are requested in the global system, in mm because of the unit switch above.
        if (sap.FrameObj.GetAllFrames(ref n, ref names, ref preferred, ref story, ref p1, ref p2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                ref t1, ref t2, ref t3, ref t4, ref t5, ref t6, ref t7, ref newObj, "Global") != 0 || names == null)
            return beams;

        for (int i = 0; i < n; i++)
        {
            string sec = preferred[i] ?? "";
            // Frames whose section is missing from the catalog are skipped. This includes
            // non-steel sections, which Load never adds.
            if (!catalog.ContainsKey(sec)) continue;

            eFrameDesignOrientation ori = eFrameDesignOrientation.Other;
            sap.FrameObj.GetDesignOrientation(names[i], ref ori);
            double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Members shorter than 200 mm are dropped before the orientation test.
            if (len < 200) continue;

            // A frame counts as a beam if its design orientation says so, or if its ends differ in
            // height by under 50 mm and its plan length is over 200 mm.
            bool isBeam = ori == eFrameDesignOrientation.Beam ||
                (Math.Abs(dz) < 50 && Math.Sqrt(dx * dx + dy * dy) > 200);
            if (!isBeam) continue;

            string lbl = "", stName = "";
            sap.FrameObj.GetLabelFromName(names[i], ref lbl, ref stName);

            beams.Add(new SteelBeamInfo
            {
                UniqueName = names[i],
                Label = string.IsNullOrEmpty(lbl) ? names[i] : lbl,
                Story = !string.IsNullOrEmpty(story[i]) ? story[i] : stName,
                Section = sec,
                Point1 = p1[i], Point2 = p2[i],
                X1 = x1[i], Y1 = y1[i], X2 = x2[i], Y2 = y2[i],
                LengthMm = len
            });
        }

        // SpacingMm is filled in place after all beams are collected, because each value depends
        // on the other beams of the same story.
        ComputeBeamSpacings(beams);
        return beams;
    }

    /// <summary>
    /// Within each story, a neighbour counts only if it is near-parallel (|cos| ≥ 0.92), overlaps
    /// along the beam by at least a quarter of the shorter length, and has its midpoint 300 to
    /// 10000 mm from the beam's midpoint, measured square to the beam. The nearest such neighbour
    /// is kept for each side.
    /// </summary>
    static void ComputeBeamSpacings(List<SteelBeamInfo> beams)
    {
        foreach (var grp in beams.GroupBy(b => b.Story ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var plan = grp.ToList();
            foreach (var b in plan)
            {
                var dx = b.X2 - b.X1; var dy = b.Y2 - b.Y1;
                double L = Math.Sqrt(dx * dx + dy * dy);
                // A beam with almost no plan length has no direction to measure across, so it gets
                // a flat 2000 mm.
                if (L < 1) { b.SpacingMm = 2000; continue; }
                double ux = dx / L, uy = dy / L;
                double nx = -uy, ny = ux;
                double mx = 0.5 * (b.X1 + b.X2), my = 0.5 * (b.Y1 + b.Y2);
                double gapPos = double.MaxValue, gapNeg = double.MaxValue;

                foreach (var o in plan)
                {
                    if (ReferenceEquals(o, b)) continue;
                    double odx = o.X2 - o.X1, ody = o.Y2 - o.Y1;
                    double len2 = Math.Sqrt(odx * odx + ody * ody);
                    if (len2 < 1) continue;
                    double ou = odx / len2, ov = ody / len2;
                    if (Math.Abs(ux * ou + uy * ov) < 0.92) continue;

                    // pA and pB place the other beam's ends along this beam's axis, measured from
                    // X1,Y1. Clipping them to [0, L] leaves the shared length, which is negative
                    // when the two do not overlap.
                    double pA = (o.X1 - b.X1) * ux + (o.Y1 - b.Y1) * uy;
                    double pB = (o.X2 - b.X1) * ux + (o.Y2 - b.Y1) * uy;
                    double overlap = Math.Min(L, Math.Max(pA, pB)) - Math.Max(0, Math.Min(pA, pB));
                    if (overlap < 0.25 * Math.Min(L, len2)) continue;

                    double omx = 0.5 * (o.X1 + o.X2), omy = 0.5 * (o.Y1 + o.Y2);
                    double perp = (omx - mx) * nx + (omy - my) * ny;
                    double d = Math.Abs(perp);
                    if (d < 300 || d > 10000) continue;
                    if (perp > 0) { if (d < gapPos) gapPos = d; }
                    else if (d < gapNeg) gapNeg = d;
                }

                // Gaps of 2000 and 3000 give 2500. With a single gap of 2000 the result is 1150.
                // With no neighbour, 0.4·length is clamped to 1500–2500, so a 5000 mm beam gets
                // 2000.
                if (gapPos < double.MaxValue && gapNeg < double.MaxValue)
                    b.SpacingMm = 0.5 * (gapPos + gapNeg);
                else if (gapPos < double.MaxValue) b.SpacingMm = 0.5 * gapPos + 150;
                else if (gapNeg < double.MaxValue) b.SpacingMm = 0.5 * gapNeg + 150;
                else b.SpacingMm = Math.Min(Math.Max(b.LengthMm * 0.4, 1500), 2500);
            }
        }
    }

}
