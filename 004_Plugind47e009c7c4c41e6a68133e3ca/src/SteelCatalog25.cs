/*
 * Builds a case-insensitive catalog of steel frame sections and uses it to read, classify and
 * upgrade the steel frame members of an ETABS model through the cSapModel API, with lengths in mm.
 * Load merges a built-in list of nominal sections with the model's own frame properties.
 * ReadFrames then keeps only frames whose section is in that catalog and gives each one a role.
 * PickNext ranks upgrade candidates by SteelSectionDef.Score. CascadeColumnsDown and EnsureSection
 * apply upgrades to the model, creating a catalog section there the first time it is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

public enum SteelFamily { Unknown, IPE, IPB, BOX, PG, DblUNP, DblIPE, Pipe, Other }
public enum SteelRole { Column, Beam, Brace, Other }

/// <summary>
/// One section's geometry and stiffness. Lengths are in mm and the derived values in mm², mm⁴ and
/// mm³, because every catalog path first sets kN_mm_C units.
/// </summary>
public class SteelSectionDef
{
    public string Name { get; set; }
    public SteelFamily Family { get; set; }
    public string Material { get; set; }
    public bool ExistsInModel { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public double Tf { get; set; }
    public double Tw { get; set; }
    public double Area { get; set; }
    public double I33 { get; set; }
    public double I22 { get; set; }
    public double Z33 { get; set; }

    /// <summary>
    /// For beams the plastic modulus Z33 is the ranking value, with I33 used when Z33 is not
    /// positive. Other roles weight area by 1e4, so area dominates: for IPE200 the area term is
    /// about 27,248,000 against about 51,000 from the inertia term.
    /// </summary>
    public double Score(SteelRole role)
    {
        if (role == SteelRole.Beam)
            return Z33 > 0 ? Z33 : I33;
        return Area * 1.0e4 + Math.Sqrt(Math.Max(I33, 1.0) * Math.Max(I22, 1.0)) * 0.01;
    }
}

/// <summary>
/// One frame object as read by ReadFrames. Point1 and Point2 are joint names, and ZBottom and ZTop
/// are global elevations in mm.
/// </summary>
public class SteelFrameMember
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public SteelRole Role { get; set; }
    public string Point1 { get; set; }
    public string Point2 { get; set; }
    public double ZBottom { get; set; }
    public double ZTop { get; set; }
}

public static class SteelCatalog25
{
    /// <summary>
    /// Built-in catalog entries go in first, so a model section with the same name, compared
    /// case-insensitively, replaces its nominal entry. The returned defaultMat is whatever
    /// FindSteelMaterial found.
    /// </summary>
    public static Dictionary<string, SteelSectionDef> Load(cSapModel sap, out string defaultMat)
    {
        sap.SetPresentUnits(eUnits.kN_mm_C);
        defaultMat = FindSteelMaterial(sap);

        var dict = new Dictionary<string, SteelSectionDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in BuildCatalog(defaultMat)) dict[s.Name] = s;

        int n = 0; string[] names = null;
        if (sap.PropFrame.GetNameList(ref n, ref names) == 0 && names != null)
        {
            foreach (var nm in names)
            {
                eFramePropType pt = eFramePropType.I;
                // Properties whose type cannot be read are left out entirely.
                if (sap.PropFrame.GetTypeOAPI(nm, ref pt) != 0) continue;
                double area = 0, as2 = 0, as3 = 0, tors = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
                sap.PropFrame.GetSectProps(nm, ref area, ref as2, ref as3, ref tors, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);
                double h3 = 0, b = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
                string nm2 = "", mt = defaultMat, color = "", notes = "";
                int gu = 0;
                if (pt == eFramePropType.I)
                    sap.PropFrame.GetISection(nm, ref nm2, ref mt, ref h3, ref b, ref tf, ref tw, ref t2b, ref tfb, ref gu, ref color, ref notes);
                else if (pt == eFramePropType.Box || pt == eFramePropType.Cold_Box)
                    sap.PropFrame.GetTube(nm, ref nm2, ref mt, ref h3, ref b, ref tf, ref tw, ref gu, ref color, ref notes);
                else if (pt == eFramePropType.Pipe || pt == eFramePropType.Cold_Pipe)
                {
                    double od = 0, tt = 0;
                    sap.PropFrame.GetPipe(nm, ref nm2, ref mt, ref od, ref tt, ref gu, ref color, ref notes);
                    // A pipe's outer diameter is stored as both depth and width, and its wall
                    // thickness as both tf and tw.
                    h3 = od; b = od; tf = tt; tw = tt;
                }
                else
                    sap.PropFrame.GetMaterial(nm, ref mt);
                if (!string.IsNullOrEmpty(mt))
                {
                    eMatType mat = eMatType.Steel;
                    int gm = 0; string stdName = "", grd = "";
                    // A section is dropped only when its material is found and is not steel. An
                    // unknown material still lets the section through.
                    if (sap.PropMaterial.GetMaterial(mt, ref mat, ref gm, ref stdName, ref grd) == 0)
                        if (mat != eMatType.Steel) continue;
                }
                dict[nm] = new SteelSectionDef
                {
                    Name = nm, Family = Classify(nm, pt, h3, b),
                    // در صورت خالی بودن متریال، دیفالت استیل را می‌گیریم
                    Material = string.IsNullOrEmpty(mt) ? defaultMat : mt,
                    ExistsInModel = true,
                    Depth = h3, Width = b, Tf = tf, Tw = tw, Area = area, I33 = i33, I22 = i22,
                    Z33 = z33 > 0 ? z33 : s33 * 1.12
                };
            }
        }
        return dict;
    }

    /// <summary>
    /// Returns the first material in the model's name-list order whose type is Steel. If there is
    /// none, it returns the fixed name "ST37".
    /// </summary>
    static string FindSteelMaterial(cSapModel sap)
    {
        int n = 0; string[] mats = null;
        if (sap.PropMaterial.GetNameList(ref n, ref mats) == 0 && mats != null)
            foreach (var m in mats)
            {
                eMatType mt = eMatType.Concrete;
                int gm = 0; string s = "", g = "";
                if (sap.PropMaterial.GetMaterial(m, ref mt, ref gm, ref s, ref g) == 0 && mt == eMatType.Steel)
                    return m;
            }
        return "ST37";
    }

    /// <summary>
    /// Name prefixes are checked before geometry. An I-type property with no known prefix becomes
    /// IPB when width/depth is at least 0.72: 300x150 gives 0.5 and so IPE, while 300x300 gives 1.0
    /// and so IPB. Any other property type without a matching prefix is Other.
    /// </summary>
    static SteelFamily Classify(string name, eFramePropType pt, double h, double b)
    {
        string u = (name ?? "").Trim().ToUpperInvariant();
        if (u.StartsWith("BOX") || u.StartsWith("TUBE") || u.StartsWith("HSS") || pt == eFramePropType.Box) return SteelFamily.BOX;
        if (u.StartsWith("PG") || u.StartsWith("PLG")) return SteelFamily.PG;
        if (u.StartsWith("IPB") || u.StartsWith("HEB") || u.StartsWith("HEA")) return SteelFamily.IPB;
        if (u.StartsWith("IPE")) return SteelFamily.IPE;
        if (pt == eFramePropType.I) return (h > 0 && b / h >= 0.72) ? SteelFamily.IPB : SteelFamily.IPE;
        return SteelFamily.Other;
    }

    // --- کاتالوگ Top25 (هندسه نامی) ---
    static List<SteelSectionDef> BuildCatalog(string mat)
    {
        // Every entry uses the same material and has ExistsInModel false, so EnsureSection must
        // create it before it can be assigned.
        var list = new List<SteelSectionDef>();
        // IPE استاندارد اروپایی (mm)
        AddI(list, "IPE160", SteelFamily.IPE, mat, 160, 82, 7.4, 5.0);
        AddI(list, "IPE180", SteelFamily.IPE, mat, 180, 91, 8.0, 5.3);
        AddI(list, "IPE200", SteelFamily.IPE, mat, 200, 100, 8.5, 5.6);
        AddI(list, "IPE220", SteelFamily.IPE, mat, 220, 110, 9.2, 5.9);
        AddI(list, "IPE240", SteelFamily.IPE, mat, 240, 120, 9.8, 6.2);
        AddI(list, "IPE270", SteelFamily.IPE, mat, 270, 135, 10.2, 6.6);
        AddI(list, "IPE300", SteelFamily.IPE, mat, 300, 150, 10.7, 7.1);
        AddI(list, "IPE330", SteelFamily.IPE, mat, 330, 160, 11.5, 7.5);
        AddI(list, "IPE360", SteelFamily.IPE, mat, 360, 170, 12.7, 8.0);
        AddI(list, "IPE400", SteelFamily.IPE, mat, 400, 180, 13.5, 8.6);
        AddI(list, "IPE450", SteelFamily.IPE, mat, 450, 190, 14.6, 9.4);
        AddI(list, "IPE500", SteelFamily.IPE, mat, 500, 200, 16.0, 10.2);
        AddI(list, "IPE550", SteelFamily.IPE, mat, 550, 210, 17.2, 11.1);
        AddI(list, "IPE600", SteelFamily.IPE, mat, 600, 220, 19.0, 12.0);
        // IPB (HE-B مشابه)
        AddI(list, "IPB180", SteelFamily.IPB, mat, 180, 180, 14.0, 8.5);
        AddI(list, "IPB200", SteelFamily.IPB, mat, 200, 200, 15.0, 9.0);
        AddI(list, "IPB220", SteelFamily.IPB, mat, 220, 220, 16.0, 9.5);
        AddI(list, "IPB240", SteelFamily.IPB, mat, 240, 240, 17.0, 10.0);
        AddI(list, "IPB260", SteelFamily.IPB, mat, 260, 260, 17.5, 10.0);
        AddI(list, "IPB280", SteelFamily.IPB, mat, 280, 280, 18.0, 10.5);
        AddI(list, "IPB300", SteelFamily.IPB, mat, 300, 300, 19.0, 11.0);
        AddI(list, "IPB340", SteelFamily.IPB, mat, 340, 300, 21.5, 12.0);
        AddI(list, "IPB360", SteelFamily.IPB, mat, 360, 300, 22.5, 12.5);
        AddI(list, "IPB400", SteelFamily.IPB, mat, 400, 300, 24.0, 13.5);
        AddI(list, "IPB450", SteelFamily.IPB, mat, 450, 300, 26.0, 14.0);
        AddI(list, "IPB500", SteelFamily.IPB, mat, 500, 300, 28.0, 14.5);
        // مقاطع جعبه‌ای مربعی: اضلاع ۱۸۰…۵۰۰ و ضخامت ۱۰…۲۵
        int[] sizes = { 180, 200, 220, 250, 280, 300, 350, 400, 450, 500 };
        int[] thks = { 10, 12, 15, 20, 25 };
        foreach (int s in sizes) foreach (int t in thks)
        {
            // A size and thickness pair is kept only while twice the wall is below 45% of the
            // side. For 180x10, 20 is below 81, so it is kept.
            if (t * 2 >= s * 0.45) continue;
            AddBox(list, "BOX" + s + "x" + s + "x" + t, mat, s, s, t);
        }
        // PG
        AddI(list, "PG400x200x15x8", SteelFamily.PG, mat, 400, 200, 15, 8);
        AddI(list, "PG450x220x15x10", SteelFamily.PG, mat, 450, 220, 15, 10);
        AddI(list, "PG500x250x18x10", SteelFamily.PG, mat, 500, 250, 18, 10);
        AddI(list, "PG550x250x20x10", SteelFamily.PG, mat, 550, 250, 20, 10);
        AddI(list, "PG600x280x20x12", SteelFamily.PG, mat, 600, 280, 20, 12);
        return list;
    }

    /// <summary>
    /// Treats the I-shape as the full b×h rectangle minus the two voids beside the web. Z33 is the
    /// plastic modulus: flange area times the flange centroid distance plus tw·hw²/4. For IPE200
    /// this gives A ≈ 2724.8 mm² and Z33 ≈ 209,660 mm³.
    /// </summary>
    static void AddI(List<SteelSectionDef> list, string name, SteelFamily fam, string mat, double h, double b, double tf, double tw)
    {
        double hw = h - 2 * tf;
        double A = 2 * b * tf + hw * tw;
        double I33 = (b * Math.Pow(h, 3) - (b - tw) * Math.Pow(hw, 3)) / 12.0;
        double I22 = (2 * tf * Math.Pow(b, 3) + hw * Math.Pow(tw, 3)) / 12.0;
        double Z33 = b * tf * (h - tf) + tw * hw * hw * 0.25;
        list.Add(new SteelSectionDef { Name = name, Family = fam, Material = mat, Depth = h, Width = b, Tf = tf, Tw = tw, Area = A, I33 = I33, I22 = I22, Z33 = Z33 });
    }

    /// <summary>
    /// Treats a box as the outer rectangle minus the inner rectangle, for area, both inertias and
    /// the plastic modulus alike.
    /// </summary>
    static void AddBox(List<SteelSectionDef> list, string name, string mat, double h, double b, double t)
    {
        double hi = h - 2 * t, bi = b - 2 * t;
        double A = h * b - hi * bi;
        double I33 = (b * Math.Pow(h, 3) - bi * Math.Pow(hi, 3)) / 12.0;
        double I22 = (h * Math.Pow(b, 3) - hi * Math.Pow(bi, 3)) / 12.0;
        double Z33 = (b * h * h - bi * hi * hi) / 4.0;
        list.Add(new SteelSectionDef { Name = name, Family = SteelFamily.BOX, Material = mat, Depth = h, Width = b, Tf = t, Tw = t, Area = A, I33 = I33, I22 = I22, Z33 = Z33 });
    }

    // --- ایجاد پروفیل در مدل ETABS (در صورت نیاز) ---
    public static bool EnsureSection(cSapModel sap, SteelSectionDef sec, string fallbackMat, bool allowNew)
    {
        // A section already in the model counts as success with no API call. A missing one is
        // created only when allowNew is set.
        if (sec == null) return false;
        if (sec.ExistsInModel) return true;
        if (!allowNew) return false;
        sap.SetPresentUnits(ETABSv1.eUnits.kN_mm_C);
        string mat = string.IsNullOrEmpty(sec.Material) ? fallbackMat : sec.Material;
        int ret;
        // The I-section is written with equal top and bottom flanges, and -1 is passed as the
        // colour argument to both calls.
        if (sec.Family == SteelFamily.BOX)
            ret = sap.PropFrame.SetTube(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw, -1, "SteelBrace25");
        else
            ret = sap.PropFrame.SetISection(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw, sec.Width, sec.Tf, -1, "SteelBrace25");
        // A return of 0 is success. Setting ExistsInModel then stops later calls from redefining
        // the same section.
        if (ret == 0) { sec.ExistsInModel = true; return true; }
        return false;
    }

    /// <summary>
    /// قالب پیشنهادی بعدی: کوچکترین مقطع هم‌خانواده با سختی≥ فعلی که امتیاز آن بالاتر است.
    /// اگر هم‌خانواده نبود، کوچکترین مقطع با امتیاز بالاتر (هر خانواده) برگردانده می‌شود.
    /// </summary>
    public static SteelSectionDef PickNext(SteelSectionDef cur, SteelRole role, Dictionary<string, SteelSectionDef> catalog, bool allowNew)
    {
        if (cur == null) return null;
        var baseScore = cur.Score(role);

        // A candidate must be usable (in the model, or allowNew), differ from cur, have area and
        // Z33 no more than 0.1% below cur's, and score more than 3% above it. With baseScore 1000,
        // only a score above 1030 qualifies.
        var pool = catalog.Values.Where(s => (allowNew || s.ExistsInModel)
            && !string.Equals(s.Name, cur.Name, StringComparison.OrdinalIgnoreCase)
            && s.Area >= cur.Area * 0.999 && s.Z33 >= cur.Z33 * 0.999
            && s.Score(role) > baseScore * 1.03).ToList();

        // Inside the pool, the weakest same-family section is preferred. Without one, the weakest
        // section of any family is returned, or null if the pool is empty.
        var sameFam = pool.Where(s => s.Family == cur.Family).OrderBy(s => s.Score(role)).FirstOrDefault();
        if (sameFam != null) return sameFam;

        return pool.OrderBy(s => s.Score(role)).FirstOrDefault();
    }

    // --- خواندن پروفیل فریم‌ها ---
    public static Dictionary<string, SteelFrameMember> ReadFrames(cSapModel sap, Dictionary<string, SteelSectionDef> catalog)
    {
        sap.SetPresentUnits(eUnits.kN_mm_C);
        var map = new Dictionary<string, SteelFrameMember>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null, secs = null, stories = null, p1 = null, p2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
        double[] angle = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
        int[] cards = null;
        // مختصات در دستگاه Global
        if (sap.FrameObj.GetAllFrames(ref n, ref names, ref secs, ref stories, ref p1, ref p2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref angle, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cards, "Global") != 0 || names == null) return map;
        for (int i = 0; i < n; i++)
        {
            // Frames whose section is not in the catalog, such as concrete or non-steel sections,
            // are skipped. They therefore never take part in later upgrades.
            if (!catalog.ContainsKey(secs[i] ?? "")) continue;
            string label = "", st = "";
            sap.FrameObj.GetLabelFromName(names[i], ref label, ref st);
            eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
            sap.FrameObj.GetDesignOrientation(names[i], ref orient);
            SteelRole role;
            if (orient == eFrameDesignOrientation.Column) role = SteelRole.Column;
            else if (orient == eFrameDesignOrientation.Beam) role = SteelRole.Beam;
            else if (orient == eFrameDesignOrientation.Brace) role = SteelRole.Brace;
            else
            {
                double dx = Math.Sqrt(Math.Pow(x2[i] - x1[i], 2) + Math.Pow(y2[i] - y1[i], 2));
                if (Math.Abs(z1[i] - z2[i]) < 10.0) role = SteelRole.Beam;
                else if (dx < 10.0) role = SteelRole.Column;
                else role = SteelRole.Brace;
            }
            map[names[i]] = new SteelFrameMember
            {
                UniqueName = names[i], Label = string.IsNullOrEmpty(label) ? names[i] : label,
                Story = stories[i] ?? st ?? "", Section = secs[i], Role = role,
                Point1 = p1[i], Point2 = p2[i], ZBottom = Math.Min(z1[i], z2[i]), ZTop = Math.Max(z1[i], z2[i])
            };
        }
        return map;
    }

    // --- ارتقای ستون پایینی به مقطع ستون بالایی در صورت ضعیف‌تر بودن ---
    public static int CascadeColumnsDown(cSapModel sap, Dictionary<string, SteelFrameMember> frames,
        Dictionary<string, SteelSectionDef> catalog, string defaultMat, bool allowNew, Dictionary<string, string> appliedUpgrades)
    {
        // Columns are sorted from the highest top down, and upgrades update low.Section in memory.
        // A column raised here is therefore compared, with its new section, against the column
        // below it when its own turn comes, so one strong column can pass down several storeys.
        var cols = frames.Values.Where(f => f.Role == SteelRole.Column).OrderByDescending(f => f.ZTop).ToList();
        var jointMap = new Dictionary<string, List<SteelFrameMember>>(StringComparer.OrdinalIgnoreCase);
        // Maps each joint name to every column that ends at it, so columns meeting at a shared
        // joint can be found without searching geometry.
        foreach (var f in cols) foreach (var p in new[] { f.Point1, f.Point2 }) if (!string.IsNullOrEmpty(p))
        {
            List<SteelFrameMember> lst; if (!jointMap.TryGetValue(p, out lst)) { lst = new List<SteelFrameMember>(); jointMap[p] = lst; } lst.Add(f);
        }
        int changed = 0;
        foreach (var up in cols)
        {
            SteelSectionDef usec;
            if (!catalog.TryGetValue(up.Section, out usec)) continue;
            foreach (var p in new[] { up.Point1, up.Point2 })
            {
                if (string.IsNullOrEmpty(p)) continue;
                List<SteelFrameMember> cand; if (!jointMap.TryGetValue(p, out cand)) continue;
                // The lower column must top out within 15 mm above the upper's bottom and start
                // more than 15 mm below it. This excludes the upper column itself and any column
                // of the same storey sharing the joint.
                var low = cand.FirstOrDefault(o => !string.Equals(o.UniqueName, up.UniqueName, StringComparison.OrdinalIgnoreCase)
                    && o.ZTop <= up.ZBottom + 15.0 && o.ZBottom < up.ZBottom - 15.0);
                if (low == null) continue;
                SteelSectionDef lsec;
                if (!catalog.TryGetValue(low.Section, out lsec)) continue;
                // An upgrade is needed if any one of area, I33 or I22 is more than 0.1% below the
                // upper column's value. The lower column then receives the upper column's exact
                // section, not a PickNext choice.
                bool needs = (lsec.Area < usec.Area * 0.999) || (lsec.I33 < usec.I33 * 0.999) || (lsec.I22 < usec.I22 * 0.999);
                if (!needs) continue;
                if (EnsureSection(sap, usec, defaultMat, allowNew))
                {
                    // Only after the model accepts the assignment is the upgrade recorded in the
                    // in-memory member, in appliedUpgrades keyed by unique name, and in the
                    // returned count.
                    if (sap.FrameObj.SetSection(low.UniqueName, usec.Name, eItemType.Objects) == 0)
                    { low.Section = usec.Name; appliedUpgrades[low.UniqueName] = usec.Name; changed++; }
                }
            }
        }
        return changed;
    }
}
