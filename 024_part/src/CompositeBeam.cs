/*
 * Builds a catalog of steel I-sections for composite floor beams from a fixed IPE/PG table and
 * from the I-sections already defined in an ETABS model. It then picks out the model's floor beams
 * whose section is in that catalog and estimates each beam's spacing to its neighbours and its
 * effective slab width. Load has to run first, because ReadFloorBeams filters frames by the
 * catalog's keys and PickDeeper and EnsureSection work on its entries. Every ETABS-facing method
 * switches units to N, mm, C, so lengths are in mm and stresses in MPa. CompositeDesignOptions
 * carries the design inputs, and CompositeBeamResult carries per-beam results whose pass flags are
 * derived from the stored ratios and deflections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

// ═══════════════════════════════════════════════════════════════════════════
//  CompositeBeam.cs  —  کاتالوگ، انتخاب تیر و طراحی کامپوزیت طبق AISC 360 Chapter I
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>مشخصات یک پروفیل فولادی به‌عنوان تیر کامپوزیت</summary>
public class CompositeSectionDef
{
    /// <summary>
    /// Used as the catalog key, so lookups on it ignore letter case.
    /// </summary>
    public string Name      { get; set; }
    /// <summary>
    /// True for the PG table entries and for model sections whose names start with PG or PLG;
    /// PickDeeper prefers a replacement with the same value.
    /// </summary>
    public bool   IsPG      { get; set; }
    public string Material  { get; set; }
    /// <summary>
    /// True for sections read from the model; table entries stay false until EnsureSection creates
    /// them.
    /// </summary>
    public bool   ExistsInModel { get; set; }

    // هندسه (mm)
    public double Depth { get; set; }   // d
    public double Width { get; set; }   // bf
    public double Tf    { get; set; }
    public double Tw    { get; set; }

    // مشخصات مقطع (mm², mm⁴, mm³)
    public double Area  { get; set; }
    /// <summary>
    /// Strong-axis properties; for table entries these come from AddI's plate formulas, which
    /// ignore root fillets.
    /// </summary>
    public double I33   { get; set; }
    public double Z33   { get; set; }
    public double S33   { get; set; }

    // مشخصات مصالح (MPa)
    public double EMod  { get; set; }
    public double Fy    { get; set; }
    public double Fu    { get; set; }
}

/// <summary>یک تیر موجود در مدل که در بلندای سطح قرار دارد</summary>
public class CompositeBeamInfo
{
    public string UniqueName { get; set; }
    public string Label      { get; set; }
    public string Story      { get; set; }
    public string Section    { get; set; }
    public string Point1     { get; set; }
    public string Point2     { get; set; }
    public double X1         { get; set; }
    public double Y1         { get; set; }
    public double X2         { get; set; }
    public double Y2         { get; set; }

    /// <summary>
    /// Full 3D length between the frame's end coordinates, unlike the plan-only length used when
    /// finding spacing.
    /// </summary>
    public double LengthMm   { get; set; }   // طول کل تیر (mm مدل)
    /// <summary>
    /// Filled by ComputeSpacingsAndBeff after all beams of the model are read.
    /// </summary>
    public double SpacingMm  { get; set; }   // فاصله تقریبی با تیرهای مجاور (mm)
    /// <summary>
    /// The smaller of a quarter of LengthMm and SpacingMm.
    /// </summary>
    public double BeffMm     { get; set; }   // عرض مؤثر بتن (mm)
}

public static class CompositeCatalog
{
    // ───────────── بارگذاری پروفیل‌ها و مصالح ─────────────
    public static Dictionary<string, CompositeSectionDef> Load(cSapModel sap, out string defaultMat)
    {
        // Units must be set before any property query so that the dimensions and strengths below
        // come back in mm and MPa.
        sap.SetPresentUnits(eUnits.N_mm_C);
        defaultMat = FindSteelMaterial(sap);
        double e = GetMaterialE(sap, defaultMat);
        double fy, fu;
        GetSteelStrength(sap, defaultMat, out fy, out fu);

        // Table entries go in first, so a model section with the same name, in any letter case,
        // replaces the table entry.
        var cat = new Dictionary<string, CompositeSectionDef>(StringComparer.OrdinalIgnoreCase);

        // IPE و پروفیل‌های سفارشی PG — با مشخصات استاندارد
        foreach (var s in BuildStandardBeams(defaultMat, e, fy, fu))
            cat[s.Name] = s;

        // پروفیل‌هایی که از قبل در مدل تعریف شده
        int num = 0; string[] names = null;
        // Every frame property name is listed, and only those that GetTypeOAPI reports as
        // I-sections are kept.
        if (sap.PropFrame.GetNameList(ref num, ref names, default(eFramePropType)) == 0 && names != null)
        {
            foreach (string nm in names)
            {
                eFramePropType ftype = eFramePropType.I;
                if (sap.PropFrame.GetTypeOAPI(nm, ref ftype) == 0 &&
                    ftype == eFramePropType.I)
                {
                    // Properties reported by ETABS are used when positive; a zero falls back to
                    // the plate formulas further down.
                    double area=0,as2=0,as3=0,torsion=0,i22=0,i33=0,s22=0,s33=0,z22=0,z33=0,r22=0,r33=0;
                    if (sap.PropFrame.GetSectProps(nm, ref area, ref as2, ref as3, ref torsion,
                        ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) != 0) continue;
                    // A section is dropped only when its material can be read and is not steel; if
                    // the material lookup fails, the section is kept.
                    string mat = ""; sap.PropFrame.GetMaterial(nm, ref mat);
                    if (!string.IsNullOrEmpty(mat))
                    {
                        eMatType mt = eMatType.Steel; int col = 0; string gg = "", notes = "";
                        if (sap.PropMaterial.GetMaterial(mat, ref mt, ref col, ref gg, ref notes) == 0 && mt != eMatType.Steel)
                            continue; // فقط مقاطع فولادی
                    }

                    double h = 0, b = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
                    string fileName = "", mat2 = mat, secNotes = "", guid = ""; int color = 0;
                    if (sap.PropFrame.GetISection(nm, ref fileName, ref mat2, ref h, ref b, ref tf, ref tw,
                        ref t2b, ref tfb, ref color, ref secNotes, ref guid) != 0) continue;
                    // Sections with any non-positive plate dimension are skipped, since the
                    // fallback formulas would give meaningless properties.
                    if (h <= 0 || b <= 0 || tf <= 0 || tw <= 0) continue; // ابعاد ناقص
                    // Sections with no material name take the model's default steel, including its
                    // E, Fy and Fu.
                    string useMat = string.IsNullOrEmpty(mat) ? defaultMat : mat;
                    double snFy, snFu;
                    GetSteelStrength(sap, useMat, out snFy, out snFu);
                    double snE = GetMaterialE(sap, useMat);
                    // Clamped to at least 1 mm so the web term in the fallback formulas never goes
                    // negative.
                    double houter = Math.Max(h - 2 * tf, 1);
                    double calcA = area > 0 ? area : (2 * b * tf + houter * tw);
                    double calcI = i33 > 0 ? i33 : ((b * Math.Pow(h, 3) - (b - tw) * Math.Pow(houter, 3)) / 12.0);
                    double calcZ = z33 > 0 ? z33 : (b * tf * (h - tf) + 0.25 * tw * houter * houter);
                    double calcS = s33 > 0 ? s33 : (2 * calcI / h);
                    cat[nm] = new CompositeSectionDef
                    {
                        Name = nm, IsPG = nm.ToUpperInvariant().StartsWith("PG") || nm.ToUpperInvariant().StartsWith("PLG"),
                        Material = useMat, ExistsInModel = true,
                        Depth = h, Width = b, Tf = tf, Tw = tw,
                        Area = calcA, I33 = calcI, Z33 = calcZ, S33 = calcS,
                        EMod = snE, Fy = snFy, Fu = snFu
                    };
                }
            }
        }
        return cat;
    }

    /// <summary>
    /// Returns the first steel material in ETABS list order; if there is none, it returns a fixed
    /// name without checking that the model has it.
    /// </summary>
    private static string FindSteelMaterial(cSapModel sap)
    {
        int num = 0; string[] names = null;
        if (sap.PropMaterial.GetNameList(ref num, ref names, default(eMatType)) == 0 && names != null)
        {
            foreach (string n in names)
            {
                eMatType t = eMatType.Concrete; int col = 0; string gg = "", notes = "";
                if (sap.PropMaterial.GetMaterial(n, ref t, ref col, ref gg, ref notes) == 0 && t == eMatType.Steel)
                    return n;
            }
        }
        return "ST37";
    }

    /// <summary>
    /// Accepts the isotropic modulus only above 1000 MPa; a failed call, an exception or a smaller
    /// value gives 200000 MPa.
    /// </summary>
    private static double GetMaterialE(cSapModel sap, string mat)
    {
        double e = 0, u = 0, a = 0, g = 0;
        try
        {
            if (!string.IsNullOrEmpty(mat) &&
                sap.PropMaterial.GetMPIsotropic(mat, ref e, ref u, ref a, ref g, 0) == 0 && e > 1000)
                return e;
        }
        catch { }
        return 200000.0;
    }

    /// <summary>
    /// The preset values 240 and 370 MPa remain unless the material query succeeds and returns Fy
    /// inside 100–1000 and Fu inside 150–1200; for example, Fy = 355 is taken, while Fy = 0 keeps
    /// 240.
    /// </summary>
    private static void GetSteelStrength(cSapModel sap, string mat, out double fy, out double fu)
    {
        fy = 240.0; fu = 370.0;
        try
        {
            double dfy = 0, dfu = 0, dEFy = 0, dEFu = 0;
            double strainHard = 0, strainMax = 0, strainRupture = 0, finalSlope = 0;
            int ssType = 0, ssHysType = 0;
            if (!string.IsNullOrEmpty(mat) &&
                sap.PropMaterial.GetOSteel_1(mat, ref dfy, ref dfu, ref dEFy, ref dEFu,
                    ref ssType, ref ssHysType, ref strainHard, ref strainMax, ref strainRupture, ref finalSlope, 0) == 0)
            {
                if (dfy > 100 && dfy < 1000) fy = dfy;
                if (dfu > 150 && dfu < 1200) fu = dfu;
            }
        }
        catch { }
    }

    // ───────────── پروفیل‌های استاندارد ─────────────
    private static List<CompositeSectionDef> BuildStandardBeams(string mat, double eMod, double fy, double fu)
    {
        var list = new List<CompositeSectionDef>();
        // Binds the shared material, E, Fy and Fu, so each table row below only supplies name,
        // family flag and plate sizes in mm.
        Action<string, bool, double, double, double, double> add = (name, isPg, h, b, tf, tw) =>
            AddI(list, name, isPg, mat, eMod, fy, fu, h, b, tf, tw);
        // IPE:        name      PG    h    b     tf    tw
        add("IPE140",          false, 140,  73,  6.9,  4.7);
        add("IPE160",          false, 160,  82,  7.4,  5.0);
        add("IPE180",          false, 180,  91,  8.0,  5.3);
        add("IPE200",          false, 200, 100,  8.5,  5.6);
        add("IPE220",          false, 220, 110,  9.2,  5.9);
        add("IPE240",          false, 240, 120,  9.8,  6.2);
        add("IPE270",          false, 270, 135, 10.2,  6.6);
        add("IPE300",          false, 300, 150, 10.7,  7.1);
        add("IPE330",          false, 330, 160, 11.5,  7.5);
        add("IPE360",          false, 360, 170, 12.7,  8.0);
        add("IPE400",          false, 400, 180, 13.5,  8.6);
        add("IPE450",          false, 450, 190, 14.6,  9.4);
        add("IPE500",          false, 500, 200, 16.0, 10.2);
        add("IPE550",          false, 550, 210, 17.2, 11.1);
        add("IPE600",          false, 600, 220, 19.0, 12.0);
        // پروفیل‌های سفارشی PG
        add("PG400x200x15x8",  true,  400, 200, 15.0,  8.0);
        add("PG450x220x15x10", true,  450, 220, 15.0, 10.0);
        add("PG500x250x18x10", true,  500, 250, 18.0, 10.0);
        add("PG550x250x20x10", true,  550, 250, 20.0, 10.0);
        add("PG600x280x20x12", true,  600, 280, 20.0, 12.0);
        add("PG650x300x22x12", true,  650, 300, 22.0, 12.0);
        add("PG700x300x25x12", true,  700, 300, 25.0, 12.0);
        return list;
    }

    private static void AddI(List<CompositeSectionDef> list, string name, bool isPg, string mat,
        double eMod, double fy, double fu, double h, double b, double tf, double tw)
    {
        // Example for IPE300 (h 300, b 150, tf 10.7, tw 7.1): the clear web height is 278.6, A =
        // 3210 + 1978.1 ≈ 5188 mm², I33 ≈ 8.00e7 mm⁴, Z33 = 464327 + 137772 ≈ 602098 mm³, and S33
        // ≈ 533266 mm³.
        double houter = h - 2 * tf;
        double a = 2 * b * tf + houter * tw;
        double i33 = (b * Math.Pow(h, 3) - (b - tw) * Math.Pow(houter, 3)) / 12.0;
        // Plastic modulus: the flange areas at lever arm h − tf, plus the web as a rectangle of
        // height houter, tw·houter²/4.
        double z33 = b * tf * (h - tf) + 0.25 * tw * houter * houter;
        double s33 = 2 * i33 / h;
        list.Add(new CompositeSectionDef
        {
            Name = name, IsPG = isPg, Material = mat,
            Depth = h, Width = b, Tf = tf, Tw = tw,
            Area = a, I33 = i33, Z33 = z33, S33 = s33,
            EMod = eMod, Fy = fy, Fu = fu
        });
    }

    // ابعاد پروفیل در مدل بر اساس کاتالوگ داخلی تهیه می‌شود
    public static bool EnsureSection(cSapModel sap, CompositeSectionDef sec, string fallbackMat, bool allowNew)
    {
        // Returns true only when the section is already in the model or was just created; with
        // allowNew false, table-only sections are refused.
        if (sec == null) return false;
        if (sec.ExistsInModel) return true;
        if (!allowNew) return false;
        sap.SetPresentUnits(eUnits.N_mm_C);
        string mat = string.IsNullOrEmpty(sec.Material) ? fallbackMat : sec.Material;
        // Creates a doubly symmetric I-section, with the bottom flange equal to the top, and
        // stores the catalog dimensions.
        int ret = sap.PropFrame.SetISection(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw,
            sec.Width, sec.Tf, -1, "SteelComposite", "");
        // The flag is set so later calls do not try to recreate the same section.
        if (ret == 0) { sec.ExistsInModel = true; return true; }
        return false;
    }

    /// <summary>
    /// Candidates must be deeper by more than 1 mm and have I33 more than 10% above the current
    /// section's; e.g. from IPE300 (I33 ≈ 8.0e7), a candidate needs I33 above ≈ 8.8e7.
    /// </summary>
    public static CompositeSectionDef PickDeeper(CompositeSectionDef cur,
        Dictionary<string, CompositeSectionDef> catalog, bool allowNew)
    {
        if (cur == null) return null;
        var candidates = (from s in catalog.Values
                          where (allowNew || s.ExistsInModel)
                             && !string.Equals(s.Name, cur.Name, StringComparison.OrdinalIgnoreCase)
                             && s.Depth > cur.Depth + 1.0
                             && s.I33 > cur.I33 * 1.1
                          select s).ToList();
        // The shallowest and then stiffest candidate of the same IPE/PG family wins; only if the
        // family has none is the shallowest of any family used.
        var pick = (from s in candidates
                    where s.IsPG == cur.IsPG
                    orderby s.Depth, s.I33
                    select s).FirstOrDefault();
        if (pick != null) return pick;
        // Returns null when no section qualifies, which lets callers stop upsizing.
        return (from s in candidates
                orderby s.Depth, s.I33
                select s).FirstOrDefault();
    }

    // ───────────── استخراج تیرهای کف ─────────────
    public static List<CompositeBeamInfo> ReadFloorBeams(cSapModel sap, Dictionary<string, CompositeSectionDef> catalog)
    {
        // Coordinates from GetAllFrames are in the Global system and in mm under these units.
        sap.SetPresentUnits(eUnits.N_mm_C);
        var beams = new List<CompositeBeamInfo>();

        int num = 0;
        string[] names = null, sects = null, stories = null, pt1 = null, pt2 = null;
        double[] x1 = null, y1 = null, x2 = null, y2 = null;
        double[] z1 = null, z2 = null;
        double[] ang = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
        int[] cardinal = null;
        // If the call fails or returns no names, an empty list goes back and no spacing is
        // computed.
        if (sap.FrameObj.GetAllFrames(ref num, ref names, ref sects, ref stories,
            ref pt1, ref pt2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
            ref ang, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cardinal, "Global") != 0
            || names == null) return beams;

        for (int i = 0; i < num; i++)
        {
            string sect = sects[i] ?? "";
            // Frames whose section is not a catalog key are ignored, so Load's catalog decides
            // which frames can be designed.
            if (!catalog.ContainsKey(sect)) continue; // فقط تیرهایی که مقطعشان در کتابخانه ماست
            eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
            // The return code is not checked; if the call fails, orient stays Other and the
            // geometric test below decides.
            sap.FrameObj.GetDesignOrientation(names[i], ref orient);
            string p1 = pt1[i], p2 = pt2[i];
            // Point names are queried per frame only when the bulk call left them empty.
            if (string.IsNullOrEmpty(p1) || string.IsNullOrEmpty(p2))
                sap.FrameObj.GetPoints(names[i], ref p1, ref p2);
            double len = Math.Sqrt(Math.Pow(x2[i]-x1[i],2)+Math.Pow(y2[i]-y1[i],2)+Math.Pow(z2[i]-z1[i],2));
            // Members shorter than 300 mm are skipped.
            if (len < 300) continue;
            // A frame counts as a beam if ETABS marks it as one, or if its ends differ by less
            // than 50 mm in height and its plan length exceeds 300 mm.
            bool isBeam = orient == eFrameDesignOrientation.Beam ||
                (Math.Abs(z2[i]-z1[i]) < 50 && Math.Sqrt(Math.Pow(x2[i]-x1[i],2)+Math.Pow(y2[i]-y1[i],2)) > 300);
            if (!isBeam) continue;
            string lbl = "", who = "";
            sap.FrameObj.GetLabelFromName(names[i], ref lbl, ref who);
            beams.Add(new CompositeBeamInfo
            {
                UniqueName = names[i],
                Label      = string.IsNullOrEmpty(lbl) ? names[i] : lbl,
                Story      = !string.IsNullOrEmpty(stories[i]) ? stories[i] : who,
                Section    = sect, Point1 = p1, Point2 = p2,
                X1 = x1[i], Y1 = y1[i], X2 = x2[i], Y2 = y2[i],
                LengthMm   = len
            });
        }
        // Spacing needs the full list, so it is computed only after every beam has been collected.
        ComputeSpacingsAndBeff(beams);
        return beams;
    }

    /// <summary>
    /// Within each story, finds the nearest roughly parallel, overlapping beam on each side of
    /// every beam and turns those distances into a tributary spacing and an effective width.
    /// </summary>
    private static void ComputeSpacingsAndBeff(List<CompositeBeamInfo> beams)
    {
        foreach (var grp in beams.GroupBy(b => b.Story ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var list = grp.ToList();
            foreach (var b in list)
            {
                double dx = b.X2 - b.X1, dy = b.Y2 - b.Y1;
                double len = Math.Sqrt(dx*dx + dy*dy);
                // A beam with no plan length has no direction, so it gets a 2000 mm spacing.
                if (len < 1) { b.SpacingMm = 2000; b.BeffMm = Math.Min(b.LengthMm / 4.0, b.SpacingMm); continue; }
                double ux = dx/len, uy = dy/len;
                // Unit normal to the left of the beam; the sign of the projection onto it
                // separates the two sides.
                double nx = -uy, ny = ux;
                double mx = 0.5*(b.X1+b.X2), my = 0.5*(b.Y1+b.Y2);
                double posDist = double.MaxValue, negDist = double.MaxValue;
                foreach (var o in list)
                {
                    if (ReferenceEquals(o, b)) continue;
                    double ox2 = o.X2 - o.X1, oy2 = o.Y2 - o.Y1;
                    double olen = Math.Sqrt(ox2*ox2+oy2*oy2);
                    if (olen < 1) continue;
                    double ouxx = ox2/olen, ouyy = oy2/olen;
                    // The absolute cosine between directions must be at least 0.92, i.e. within
                    // about 23 degrees, either way round.
                    if (Math.Abs(ux*ouxx + uy*ouyy) < 0.92) continue; // فقط تیرهای تقریباً موازی
                    // Projects the other beam's ends onto this beam's axis from its start; overlap
                    // is the shared part of [0, len] and [tmin, tmax]. E.g. with len 6000 and
                    // projections 3000 and 9000, the overlap is 3000, which passes the 25% check
                    // against 1500.
                    double t1 = (o.X1-b.X1)*ux + (o.Y1-b.Y1)*uy;
                    double t2 = (o.X2-b.X1)*ux + (o.Y2-b.Y1)*uy;
                    double tmin = Math.Min(t1,t2), tmax = Math.Max(t1,t2);
                    double overlap = Math.Min(len, tmax) - Math.Max(0, tmin);
                    if (overlap < 0.25*Math.Min(len, olen)) continue;
                    double omx = 0.5*(o.X1+o.X2), omy = 0.5*(o.Y1+o.Y2);
                    // Signed perpendicular distance between midpoints; a positive value lies on
                    // the normal's side.
                    double d = (omx - mx)*nx + (omy - my)*ny;
                    double ad = Math.Abs(d);
                    // Neighbours closer than 300 mm or farther than 10 m are ignored.
                    if (ad < 300 || ad > 10000) continue;
                    if (d > 0 && ad < posDist) posDist = ad;
                    else if (d < 0 && ad < negDist) negDist = ad;
                }
                double spacing;
                // With neighbours at 3000 and 2000 the spacing is 2500; with only one at 3000 it
                // is 1650; with none it is 0.4·L clamped to 1500–2500, e.g. L 5000 gives 2000.
                if (posDist < double.MaxValue && negDist < double.MaxValue) spacing = 0.5*(posDist + negDist);
                else if (posDist < double.MaxValue) spacing = posDist * 0.5 + 150;
                else if (negDist < double.MaxValue) spacing = negDist * 0.5 + 150;
                else spacing = Math.Min(Math.Max(b.LengthMm * 0.4, 1500), 2500);
                b.SpacingMm = spacing;
                // E.g. L 6000 with spacing 2500 gives an effective width of min(1500, 2500) = 1500
                // mm.
                b.BeffMm = Math.Min(b.LengthMm / 4.0, spacing);
            }
        }
    }
}

// ═══════════════════════════════════════════════════════════════════════════
//  Chapter I — طراحی تیر کامپوزیت (بتن نشسته روی تیر فولادی)
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>تنظیمات طراحی (ورودی از کاربر)</summary>
public class CompositeDesignOptions
{
    /// <summary>
    /// Chooses between a slab on steel deck and solid concrete covering; the rib dimensions and
    /// deck direction below matter only for deck.
    /// </summary>
    public bool   IsSteelDeck          { get; set; }   // کامپوزیت دک فولادی؟ یا کامپوزیت پوشش کامل
    public double SlabThicknessMm      { get; set; }   // ارتفاع بتن بالای تاج دک
    public double ConcreteFcMPa        { get; set; }
    public double DeckRibHeightMm      { get; set; }
    public double DeckRibWidthMm       { get; set; }   // عرض متوسط لغزه Wr
    public bool   DeckPerpendicular    { get; set; }   // عمود بر تیر اصلی چیده شده؟
    public double StudDiameterMm       { get; set; }
    public double StudHeightMm         { get; set; }
    public double StudFuMPa            { get; set; }
    public double MinCompositePercent  { get; set; }
    public double ConstructionLiveKnM2 { get; set; }   // بار زنده اجرایی
}

/// <summary>نتیجه طراحی یک تیر</summary>
public class CompositeBeamResult
{
    public string UniqueName { get; set; }
    public string Label      { get; set; }
    public string Story      { get; set; }
    public string Section    { get; set; }
    public double LengthMm   { get; set; }
    public double SpacingMm  { get; set; }
    public double BeffMm     { get; set; }

    public double MuConstKnM      { get; set; }
    public double PhiMnConstKnM   { get; set; }
    /// <summary>
    /// Passes ratios up to 1.0001, so rounding right at unity does not fail the check.
    /// </summary>
    public bool   ConstFlexOk     => ConstFlexRatio <= 1.0001;
    public double ConstFlexRatio  { get; set; }
    public double DeltaWetMm      { get; set; }
    public double AllowWetMm      { get; set; }
    /// <summary>
    /// The 1e-4 mm tolerance matches the one used for the composite live-load deflection check.
    /// </summary>
    public bool   ConstDeflOk     => DeltaWetMm <= AllowWetMm + 1e-4;

    public double MuCompKnM       { get; set; }
    public double PhiMnCompKnM    { get; set; }
    public bool   CompFlexOk      => CompFlexRatio <= 1.0001;
    public double CompFlexRatio   { get; set; }
    public double CompositePercent { get; set; }
    /// <summary>
    /// Measured downward from the top of the steel; PnaLocation gives the zone as text.
    /// </summary>
    public double PnaFromTopSteelMm { get; set; }   // فاصله محور خنثی کامپوزیت از رویه فولاد
    public string PnaLocation     { get; set; }
    public double StudQnKn        { get; set; }
    public double RgFactor        { get; set; }
    public double RpFactor        { get; set; }
    public int    StudsPerHalfSpan { get; set; }
    public double StudSpacingMm   { get; set; }
    public int    StudsPerRow     { get; set; }
    public double IeffMm4         { get; set; }
    public double DeltaLiveCompMm { get; set; }
    public double AllowLiveCompMm { get; set; }
    public bool   CompDeflOk       => DeltaLiveCompMm <= AllowLiveCompMm + 1e-4;
    /// <summary>
    /// A beam passes only when all four checks hold, for both the construction and the composite
    /// stage.
    /// </summary>
    public bool   Passed           => ConstFlexOk && ConstDeflOk && CompFlexOk && CompDeflOk;
    /// <summary>
    /// Lists the failed checks in a fixed order: construction flexure, wet-concrete deflection,
    /// composite flexure, live-load deflection.
    /// </summary>
    public string FailReason
    {
        get
        {
            if (Passed) return "قبول";
            var reasons = new List<string>();
            if (!ConstFlexOk)  reasons.Add("خمش اجرا");
            if (!ConstDeflOk)  reasons.Add("خیز بتن خیس");
            if (!CompFlexOk)   reasons.Add("خمش کامپوزیت");
            if (!CompDeflOk)   reasons.Add("خیز زنده");
            return "مردود (" + string.Join("، ", reasons) + ")";
        }
    }
}
