/*
 * Builds a case-insensitive dictionary of steel sections for an ETABS model. It starts from a
 * fixed table of European profiles whose area, inertias and plastic modulus are computed from
 * plate dimensions, then overwrites or adds entries with the model's own steel frame properties.
 * ReadSteelFrames uses that dictionary as a filter to collect steel frames with a role, and
 * PickNext picks a stronger replacement from it. EnsureSection defines a catalog-only section in
 * the model before it is assigned, and CascadeColumnsDown uses it to copy an upper column's
 * section onto a weaker column below. The catalog's SteelSectionDef objects and the members'
 * Section names are shared and updated in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// Family decides how EnsureSection defines a section and which replacements PickNext accepts.
/// </summary>
public enum SteelFamily { Unknown, IPE, IPB, BOX, PG, DblUNP, DblIPE, Pipe, Other }
/// <summary>
/// Role comes from the design orientation, or failing that from geometry, in ReadSteelFrames, and
/// selects the compatible families in PickNext.
/// </summary>
public enum SteelRole   { Column, Beam, Brace, Other }

/// <summary>
/// European steel section catalogue (area / Iyy / Izz / Zpl computed from the dimensions),
/// merged with the steel sections defined in the opened model.
/// </summary>
public static class SteelCatalog
{
    /// <summary>
    /// Returns the standard table overlaid with the model's steel sections, and reports through
    /// defaultMat the material given to catalog entries.
    /// </summary>
    public static Dictionary<string, SteelSectionDef> LoadCatalog(cSapModel sap, out string defaultMat)
    {
        // Units are switched first so model properties come back in N and mm, the same units as
        // the hard-coded catalog dimensions.
        sap.SetPresentUnits(eUnits.N_mm_C);
        defaultMat = FindDefaultSteelMaterial(sap);
        // The comparer makes names case-insensitive, so a model section "ipe200" replaces the
        // catalog entry "IPE200" instead of sitting beside it.
        var map = new Dictionary<string, SteelSectionDef>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in BuildStandardCatalog(defaultMat)) map[s.Name] = s;

        // overlay real sections (with ACTUAL properties from the model) for anything steel
        int n = 0; string[] names = null;
        // Model sections are added after the standard table, so on a name clash the model's actual
        // properties win.
        if (sap.PropFrame.GetNameList(ref n, ref names, default(eFramePropType)) == 0 && names != null)
        {
            foreach (var nm in names)
            {
                eFramePropType pt = eFramePropType.I;
                if (sap.PropFrame.GetTypeOAPI(nm, ref pt) != 0) continue;
                if (!IsSteelPropType(pt)) continue;

                double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
                sap.PropFrame.GetSectProps(nm, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

                double h = 0, b = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
                string sm = "", ss = defaultMat, fn = "", fk = "";
                int col = 0;
                // Only I, tube and pipe types have their dimensions read; other steel types keep
                // zero Depth, Width and thicknesses but still carry the model's area and inertias.
                if (pt == eFramePropType.I)
                    sap.PropFrame.GetISection(nm, ref sm, ref ss, ref h, ref b, ref tf, ref tw, ref t2b, ref tfb, ref col, ref fn, ref fk);
                else if (pt == eFramePropType.Box || pt == eFramePropType.Cold_Box)
                    sap.PropFrame.GetTube(nm, ref sm, ref ss, ref h, ref b, ref tf, ref tw, ref col, ref fn, ref fk);
                else if (pt == eFramePropType.Pipe || pt == eFramePropType.Cold_Pipe)
                {
                    // For a pipe, the outside diameter lands in h and the wall thickness in tw.
                    sap.PropFrame.GetPipe(nm, ref sm, ref ss, ref h, ref tw, ref col, ref fn, ref fk);
                    // Copying them into b and tf lets a pipe be shown like the other shapes,
                    // diameter by thickness.
                    b = h; tf = tw;   // display: ø·t
                }

                // When the model reports no plastic modulus, Z33 is estimated as 1.12 times the
                // elastic modulus s33.
                var m = new SteelSectionDef
                {
                    Name = nm,
                    Family = Classify(nm, pt, h, b),
                    Material = string.IsNullOrEmpty(ss) ? defaultMat : ss,
                    ExistsInModel = true,
                    Depth = h, Width = b, Tf = tf, Tw = tw,
                    Area = area, I33 = i33, I22 = i22,
                    Z33 = (z33 > 0) ? z33 : s33 * 1.12
                };
                // skip sections whose material is not steel
                if (!string.IsNullOrEmpty(ss))
                {
                    eMatType mt = eMatType.Steel;
                    int C = 0;
                    string MatTg = "", MatCom = "";
                    // A section is dropped only when its material is found and is not steel; if
                    // the lookup fails it is kept. A dropped name that matches a catalog entry
                    // leaves the catalog entry in place.
                    if (sap.PropMaterial.GetMaterial(ss, ref mt, ref C, ref MatTg, ref MatCom) == 0
                        && mt != eMatType.Steel) continue;
                }
                // Sets ExistsInModel, which lets EnsureSection skip defining the section and
                // PickNext offer it even when new sections are not allowed.
                map[nm] = m;
            }
        }
        return map;
    }

    static bool IsSteelPropType(eFramePropType pt)
    {
        // Frame property types accepted as steel; any other type, such as concrete shapes, never
        // reaches the catalog.
        return pt == eFramePropType.I
            || pt == eFramePropType.Box
            || pt == eFramePropType.Pipe
            || pt == eFramePropType.Channel
            || pt == eFramePropType.DbChannel
            || pt == eFramePropType.Angle
            || pt == eFramePropType.DblAngle
            || pt == eFramePropType.General
            || pt == eFramePropType.SD
            || pt == eFramePropType.Cold_Box
            || pt == eFramePropType.Cold_Pipe;
    }

    static SteelFamily Classify(string name, eFramePropType pt, double h, double b)
    {
        // Name prefixes are tested before the property type, in order: a Box-type section named
        // "PG400" is classed BOX, and "HEB300" as IPB.
        string u = (name ?? "").Trim().ToUpperInvariant();
        if (u.StartsWith("2IPE") || u.Contains("2-IPE")) return SteelFamily.DblIPE;
        if (u.StartsWith("2UNP") || u.StartsWith("2UPN") || pt == eFramePropType.DbChannel) return SteelFamily.DblUNP;
        if (u.StartsWith("BOX") || u.StartsWith("TUBE") || u.StartsWith("HSS") || pt == eFramePropType.Box) return SteelFamily.BOX;
        if (u.StartsWith("PG") || u.StartsWith("PLG")) return SteelFamily.PG;
        if (u.StartsWith("IPB") || u.StartsWith("HEB") || u.StartsWith("HEA") || u.StartsWith("HEM")) return SteelFamily.IPB;
        if (u.StartsWith("IPE") || u.StartsWith("INP")) return SteelFamily.IPE;
        if (pt == eFramePropType.Pipe) return SteelFamily.Pipe;
        if (pt == eFramePropType.I)
            return (h > 0 && (b / h) >= 0.72) ? SteelFamily.IPB : SteelFamily.IPE;
        return SteelFamily.Other;
    }

    static string FindDefaultSteelMaterial(cSapModel sap)
    {
        int n = 0; string[] mats = null;
        if (sap.PropMaterial.GetNameList(ref n, ref mats, default(eMatType)) == 0 && mats != null)
        {
            foreach (var m in mats)
            {
                eMatType mt = eMatType.Concrete; int C = 0; string g = "", c = "";
                // Returns the first material in the model's name list whose type is Steel.
                if (sap.PropMaterial.GetMaterial(m, ref mt, ref C, ref g, ref c) == 0 && mt == eMatType.Steel) return m;
            }
        }
        // Fallback material name when the list cannot be read or holds no steel material.
        return "ST37";
    }

    /// <summary>
    /// All dimensions are in mm and every entry takes the single material mat; none is marked as
    /// existing in the model.
    /// </summary>
    public static List<SteelSectionDef> BuildStandardCatalog(string mat)
    {
        var l = new List<SteelSectionDef>();
        AddI(l, "IPE140", SteelFamily.IPE, mat, 140, 73, 6.9, 4.7);
        AddI(l, "IPE160", SteelFamily.IPE, mat, 160, 82, 7.4, 5.0);
        AddI(l, "IPE180", SteelFamily.IPE, mat, 180, 91, 8.0, 5.3);
        AddI(l, "IPE200", SteelFamily.IPE, mat, 200, 100, 8.5, 5.6);
        AddI(l, "IPE220", SteelFamily.IPE, mat, 220, 110, 9.2, 5.9);
        AddI(l, "IPE240", SteelFamily.IPE, mat, 240, 120, 9.8, 6.2);
        AddI(l, "IPE270", SteelFamily.IPE, mat, 270, 135, 10.2, 6.6);
        AddI(l, "IPE300", SteelFamily.IPE, mat, 300, 150, 10.7, 7.1);
        AddI(l, "IPE330", SteelFamily.IPE, mat, 330, 160, 11.5, 7.5);
        AddI(l, "IPE360", SteelFamily.IPE, mat, 360, 170, 12.7, 8.0);
        AddI(l, "IPE400", SteelFamily.IPE, mat, 400, 180, 13.5, 8.6);
        AddI(l, "IPE450", SteelFamily.IPE, mat, 450, 190, 14.6, 9.4);
        AddI(l, "IPE500", SteelFamily.IPE, mat, 500, 200, 16.0, 10.2);
        AddI(l, "IPE550", SteelFamily.IPE, mat, 550, 210, 17.2, 11.1);
        AddI(l, "IPE600", SteelFamily.IPE, mat, 600, 220, 19.0, 12.0);
        AddI(l, "IPB160", SteelFamily.IPB, mat, 160, 160, 13.0, 8.0);
        AddI(l, "IPB180", SteelFamily.IPB, mat, 180, 180, 14.0, 8.5);
        AddI(l, "IPB200", SteelFamily.IPB, mat, 200, 200, 15.0, 9.0);
        AddI(l, "IPB220", SteelFamily.IPB, mat, 220, 220, 16.0, 9.5);
        AddI(l, "IPB240", SteelFamily.IPB, mat, 240, 240, 17.0, 10.0);
        AddI(l, "IPB260", SteelFamily.IPB, mat, 260, 260, 17.5, 10.0);
        AddI(l, "IPB280", SteelFamily.IPB, mat, 280, 280, 18.0, 10.5);
        AddI(l, "IPB300", SteelFamily.IPB, mat, 300, 300, 19.0, 11.0);
        AddI(l, "IPB320", SteelFamily.IPB, mat, 320, 300, 20.5, 11.5);
        AddI(l, "IPB340", SteelFamily.IPB, mat, 340, 300, 21.5, 12.0);
        AddI(l, "IPB360", SteelFamily.IPB, mat, 360, 300, 22.5, 12.5);
        AddI(l, "IPB400", SteelFamily.IPB, mat, 400, 300, 24.0, 13.5);
        AddI(l, "IPB450", SteelFamily.IPB, mat, 450, 300, 26.0, 14.0);
        AddI(l, "IPB500", SteelFamily.IPB, mat, 500, 300, 28.0, 14.5);
        // hollow box
        int[] hs = new int[] { 160, 180, 200, 220, 250, 280, 300, 350, 400, 450, 500, 550 };
        int[] ts = new int[] { 8, 10, 12, 15, 20, 25 };
        // Square boxes are made for each height and thickness pair. Heights up to 200 keep
        // thicknesses up to 15 and heights from 400 keep 12 and up, giving 58 boxes from 160x160x8
        // to 550x550x25.
        foreach (var hh in hs)
            foreach (var tt in ts)
            {
                if (tt * 2 >= hh * 0.45) continue;
                if (hh <= 200 && tt > 15) continue;      // standard hollow-product range
                if (hh >= 400 && tt < 12) continue;
                AddBox(l, "BOX" + hh + "x" + hh + "x" + tt, mat, hh, hh, tt);
            }
        // plate girders PG
        AddI(l, "PG350x180x12x8", SteelFamily.PG, mat, 350, 180, 12, 8);
        AddI(l, "PG400x200x15x8", SteelFamily.PG, mat, 400, 200, 15, 8);
        AddI(l, "PG450x220x15x10", SteelFamily.PG, mat, 450, 220, 15, 10);
        AddI(l, "PG500x250x18x10", SteelFamily.PG, mat, 500, 250, 18, 10);
        AddI(l, "PG550x250x20x10", SteelFamily.PG, mat, 550, 250, 20, 10);
        AddI(l, "PG600x280x20x12", SteelFamily.PG, mat, 600, 280, 20, 12);
        AddI(l, "PG650x300x22x12", SteelFamily.PG, mat, 650, 300, 22, 12);
        AddI(l, "PG700x300x25x12", SteelFamily.PG, mat, 700, 300, 25, 12);
        // double channel: two back-to-back UNP
        AddDblUnp(l, "2UNP100", mat, 100, 50, 8.5, 6, 10);
        AddDblUnp(l, "2UNP120", mat, 120, 55, 9.0, 7, 10);
        AddDblUnp(l, "2UNP140", mat, 140, 60, 10.0, 7, 10);
        AddDblUnp(l, "2UNP160", mat, 160, 65, 10.5, 7.5, 10);
        AddDblUnp(l, "2UNP180", mat, 180, 70, 11.0, 8, 10);
        AddDblUnp(l, "2UNP200", mat, 200, 75, 11.5, 8.5, 12);
        AddDblUnp(l, "2UNP220", mat, 220, 80, 12.5, 9, 12);
        AddDblUnp(l, "2UNP240", mat, 240, 85, 13.0, 9.5, 12);
        AddDblUnp(l, "2UNP260", mat, 260, 90, 14.0, 10, 12);
        AddDblUnp(l, "2UNP280", mat, 280, 95, 15.0, 10, 12);
        AddDblUnp(l, "2UNP300", mat, 300, 100, 16.0, 10, 12);
        return l;
    }

    static void AddI(List<SteelSectionDef> l, string name, SteelFamily fam, string mat, double h, double b, double tf, double tw)
    {
        // Properties are computed from three rectangles with no root radii. IPE200 (200, 100, 8.5,
        // 5.6) gives hw 183 and area 1700 + 1024.8 = 2724.8 mm².
        double hw = h - 2 * tf;
        double area = 2 * b * tf + hw * tw;
        double i33 = (b * Math.Pow(h, 3) - (b - tw) * Math.Pow(hw, 3)) / 12.0;
        double i22 = (2 * tf * Math.Pow(b, 3) + hw * Math.Pow(tw, 3)) / 12.0;
        // Plastic modulus: the flanges at lever arm h - tf plus the web's tw·hw²/4. For IPE200:
        // 162775 + 46884.6 = 209659.6 mm³.
        double zip = b * tf * (h - tf) + 0.25 * tw * hw * hw;
        l.Add(new SteelSectionDef { Name = name, Family = fam, Material = mat, Depth = h, Width = b, Tf = tf, Tw = tw, Area = area, I33 = i33, I22 = i22, Z33 = zip });
    }

    static void AddBox(List<SteelSectionDef> l, string name, string mat, double h, double b, double t)
    {
        // The hollow shape is the outer rectangle minus the inner one. BOX200x200x10 has inner 180
        // x 180, area 40000 - 32400 = 7600 mm² and Z33 (8000000 - 5832000) / 4 = 542000 mm³.
        double hw = h - 2 * t, bw = b - 2 * t;
        double area = h * b - hw * bw;
        double i33 = (b * Math.Pow(h, 3) - bw * Math.Pow(hw, 3)) / 12.0;
        double i22 = (h * Math.Pow(b, 3) - hw * Math.Pow(bw, 3)) / 12.0;
        double zip = (b * h * h - bw * hw * hw) / 4.0;
        l.Add(new SteelSectionDef { Name = name, Family = SteelFamily.BOX, Material = mat, Depth = h, Width = b, Tf = t, Tw = t, Area = area, I33 = i33, I22 = i22, Z33 = zip });
    }

    // For a symmetric back-to-back pair (2UNP) the out-of-plane stiffness is approximated
    // from the pair's area and the lever arm (flange width + spacing) / 2.
    static void AddDblUnp(List<SteelSectionDef> l, string name, string mat, double h, double bf, double tf, double tw, double sp)
    {
        double hw = h - 2 * tf;
        double aone = 2 * bf * tf + hw * tw;
        double area = 2 * aone;
        double i33 = 2 * ((bf * Math.Pow(h, 3) - (bf - tw) * Math.Pow(hw, 3)) / 12.0);
        // Worked case 2UNP200: area 2 x 3229.5 = 6459 mm², lever (75 + 12) / 2 = 43.5, so I22 =
        // 6459 x 1892.25 x 0.6 ≈ 7.33e6 mm⁴.
        double i22 = area * Math.Pow(bf * 0.5 + sp * 0.5, 2) * 0.6;
        double zip = 2 * (bf * tf * (h - tf) + 0.25 * tw * hw * hw);
        // Width stores the overall width 2·bf + sp, from which EnsureSection recovers the single
        // flange width.
        l.Add(new SteelSectionDef { Name = name, Family = SteelFamily.DblUNP, Material = mat, Depth = h, Width = 2 * bf + sp, Tf = tf, Tw = tw, Spacing = sp, Area = area, I33 = i33, I22 = i22, Z33 = zip });
    }

    /// <summary>
    /// Make sure the section exists in the opened model. A catalog section the model does not
    /// contain yet is defined from its dimensions when new sections are allowed.
    /// </summary>
    public static bool EnsureSection(cSapModel sap, SteelSectionDef sec, string fallbackMat, bool allowNew)
    {
        // A section already in the model always succeeds; a missing one fails when allowNew is
        // false, without any API call.
        if (sec == null) return false;
        if (sec.ExistsInModel) return true;
        if (!allowNew) return false;

        sap.SetPresentUnits(eUnits.N_mm_C);
        string m = string.IsNullOrEmpty(sec.Material) ? fallbackMat : sec.Material;
        int ret;
        if (sec.Family == SteelFamily.BOX)
            ret = sap.PropFrame.SetTube(sec.Name, m, sec.Depth, sec.Width, sec.Tf, sec.Tw, -1, "SteelDrift", "");
        else if (sec.Family == SteelFamily.DblUNP)
        {
            // Recovers one channel's flange width, for example (162 - 12) / 2 = 75 for 2UNP200,
            // with a floor of 10 mm.
            double dw = Math.Max(10.0, (sec.Width - sec.Spacing) * 0.5);
            ret = sap.PropFrame.SetDblChannel(sec.Name, m, sec.Depth, dw, sec.Tf, sec.Tw, sec.Spacing > 0 ? sec.Spacing : 10, -1, "SteelDrift", "");
        }
        else
        {
            // Every family other than BOX and DblUNP is defined as a symmetric I, with the bottom
            // flange equal to the top.
            ret = sap.PropFrame.SetISection(sec.Name, m, sec.Depth, sec.Width, sec.Tf, sec.Tw, sec.Width, sec.Tf, -1, "SteelDrift", "");
        }
        // The flag is set on the shared catalog object, so later calls for the same section return
        // at once.
        if (ret == 0) { sec.ExistsInModel = true; return true; }
        return false;
    }

    /// <summary>
    /// Next-larger section with at least the current Area and I33 and a score more than 3 % higher:
    /// the same family first, otherwise a family suited to the role; the lowest score wins.
    /// </summary>
    public static SteelSectionDef PickNext(SteelSectionDef cur, SteelRole role, Dictionary<string, SteelSectionDef> catalog, bool allowNew)
    {
        // Score is computed per role by SteelSectionDef; the current section itself is excluded
        // from the pool by name.
        if (cur == null) return null;
        IEnumerable<SteelSectionDef> pool = catalog.Values.Where(s => (allowNew || s.ExistsInModel) && !string.Equals(s.Name, cur.Name, StringComparison.OrdinalIgnoreCase));
        // Candidates must match Area and I33 within 0.1 % and beat the score by more than 3 %:
        // with a current score of 100, only scores above 103 qualify.
        var cand = pool.Where(s => s.Area >= cur.Area * 0.999 && s.I33 >= cur.I33 * 0.999).Where(s => s.Score(role) > cur.Score(role) * 1.03).ToList();
        // same family first
        var same = cand.Where(s => s.Family == cur.Family).OrderBy(s => s.Score(role)).FirstOrDefault();
        if (same != null) return same;
        HashSet<SteelFamily> compat = new HashSet<SteelFamily>();
        if (role == SteelRole.Beam) { compat.Add(SteelFamily.IPE); compat.Add(SteelFamily.PG); compat.Add(SteelFamily.IPB); }
        else if (role == SteelRole.Column) { compat.Add(SteelFamily.BOX); compat.Add(SteelFamily.IPB); compat.Add(SteelFamily.PG); }
        else { compat.Add(SteelFamily.DblUNP); compat.Add(SteelFamily.BOX); compat.Add(SteelFamily.IPE); compat.Add(SteelFamily.IPB); }
        // Null when no candidate in a compatible family exists, which tells the caller no larger
        // section is available.
        return cand.Where(s => compat.Contains(s.Family)).OrderBy(s => s.Score(role)).FirstOrDefault();
    }

    /// <summary>
    /// Reads every STEEL frame of the model (section is a catalog profile), with geometry,
    /// design orientation and story. Design orientation is what tells a real column from an
    /// inclined brace — coordinates alone cannot (both are vertical elements).
    /// </summary>
    public static Dictionary<string, SteelMember> ReadSteelFrames(cSapModel sap, Dictionary<string, SteelSectionDef> catalog)
    {
        // Coordinates come back in mm, which the 10 mm tolerances below rely on.
        sap.SetPresentUnits(eUnits.N_mm_C);
        var map = new Dictionary<string, SteelMember>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        string[] fname = null, fsect = null, fstory = null, fp1 = null, fp2 = null;
        double[] px1 = null, py1 = null, pz1 = null, px2 = null, py2 = null, pz2 = null, ang = null;
        double[] off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
        int[] cardinal = null;
        // Ends are taken in global coordinates; an API failure or a model without frames yields an
        // empty map.
        if (sap.FrameObj.GetAllFrames(ref n, ref fname, ref fsect, ref fstory, ref fp1, ref fp2, ref px1, ref py1, ref pz1, ref px2, ref py2, ref pz2, ref ang, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cardinal, "Global") != 0 || n == 0 || fname == null) return map;
        for (int i = 0; i < n; i++)
        {
            string sec = fsect[i] ?? "";
            // Only frames whose section is a catalog key are kept, so non-steel frames drop out
            // here.
            if (!catalog.ContainsKey(sec)) continue;

            string lab = "", sty = "";
            sap.FrameObj.GetLabelFromName(fname[i], ref lab, ref sty);

            eFrameDesignOrientation dor = eFrameDesignOrientation.Null;
            sap.FrameObj.GetDesignOrientation(fname[i], ref dor);

            SteelRole role;
            if (dor == eFrameDesignOrientation.Column) role = SteelRole.Column;
            else if (dor == eFrameDesignOrientation.Beam) role = SteelRole.Beam;
            else if (dor == eFrameDesignOrientation.Brace) role = SteelRole.Brace;
            else
            {
                // unknown orientation: infer from geometry
                double lx = Math.Sqrt(Math.Pow(px2[i] - px1[i], 2) + Math.Pow(py2[i] - py1[i], 2));
                // Fallback by geometry: height change under 10 mm is a beam, horizontal projection
                // under 10 mm a column, and anything else a brace, for example rise 3000 over run
                // 4000.
                if (Math.Abs(pz2[i] - pz1[i]) < 10) role = SteelRole.Beam;
                else if (lx < 10) role = SteelRole.Column;
                else role = SteelRole.Brace;
            }

            // Keyed by the unique name. Story prefers the value from GetAllFrames and uses the
            // label's story only when that is null.
            map[fname[i]] = new SteelMember
            {
                UniqueName = fname[i],
                Label = string.IsNullOrEmpty(lab) ? fname[i] : lab,
                Story = fstory[i] ?? sty ?? "",
                Section = sec,
                Role = role,
                Point1 = fp1[i],
                Point2 = fp2[i],
                X1 = px1[i],
                Y1 = py1[i],
                Z1 = pz1[i],
                X2 = px2[i],
                Y2 = py2[i],
                Z2 = pz2[i]
            };
        }
        return map;
    }

    /// <summary>
    /// Load-path continuity. A column must be at least as strong as the column above it,
    /// sharing the same joint. Processed top-down, a lower column weaker than the column
    /// above it receives the upper column's section.
    /// </summary>
    public static int CascadeColumnsDown(cSapModel sap, Dictionary<string, SteelMember> frames, Dictionary<string, SteelSectionDef> catalog, string defaultMat, bool allowNew)
    {
        // Top-down order matters: when a lower column takes a new section, it is visited later as
        // an upper column and passes that section further down.
        var cols = frames.Values.Where(f => f.Role == SteelRole.Column).OrderByDescending(f => f.ZTop).ToList();
        // spatial index: joint name -> columns attached to it
        var at = new Dictionary<string, List<SteelMember>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in cols)
        {
            foreach (var p in new[] { f.Point1, f.Point2 })
            {
                if (string.IsNullOrEmpty(p)) continue;
                List<SteelMember> lst;
                if (!at.TryGetValue(p, out lst)) { lst = new List<SteelMember>(); at[p] = lst; }
                lst.Add(f);
            }
        }
        int changed = 0;
        foreach (var upper in cols)
        {
            SteelSectionDef su;
            if (!catalog.TryGetValue(upper.Section, out su)) continue;
            foreach (var p in new[] { upper.Point1, upper.Point2 })
            {
                if (string.IsNullOrEmpty(p)) continue;
                List<SteelMember> lst;
                if (!at.TryGetValue(p, out lst)) continue;
                // The lower column must end within 15 mm below the upper column's bottom and start
                // more than 15 mm below it. An upper bottom at 3000 accepts a column from 0 to
                // 3000.
                var lower = lst.FirstOrDefault(o => !string.Equals(o.UniqueName, upper.UniqueName, StringComparison.OrdinalIgnoreCase)
                    && o.ZTop <= upper.ZBottom + 15 && o.ZBottom < upper.ZBottom - 15);
                if (lower == null) continue;
                SteelSectionDef sl;
                if (!catalog.TryGetValue(lower.Section, out sl)) continue;
                // Replacement happens only when the lower column falls short in Area, I33 or I22,
                // each with a 0.1 % tolerance.
                if (sl.Area >= su.Area * 0.999 && sl.I33 >= su.I33 * 0.999 && sl.I22 >= su.I22 * 0.999) continue;  // lower already >= upper
                if (!EnsureSection(sap, su, defaultMat, allowNew)) continue;
                // Section assignment follows EnsureSection, so a catalog-only section is defined
                // in the model before it is used.
                if (sap.FrameObj.SetSection(lower.UniqueName, su.Name, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    // Updating the shared member object makes the new section visible when this
                    // column is processed as an upper one.
                    lower.Section = su.Name;
                    changed++;
                }
            }
        }
        return changed;
    }
}
