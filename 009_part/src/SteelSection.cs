/*
 * Reads every steel frame section of an ETABS model into SteelSectionInfo records, then derives
 * the quantities the compactness checks need. LoadAll takes the bulk dimension arrays and drops
 * non-steel sections. For each remaining section it refines the shape dimensions, infers how the
 * section was produced, and reads area, radii of gyration and material strengths. Production
 * depends on the library file read just before it. The record's computed properties combine these
 * values: Fy reduces the nominal yield stress by the thickest plate, Ry follows the production
 * kind, and WebH and BoxFlangeB give clear plate widths.
 */
using System;
using System.Collections.Generic;
using ETABSv1;

/// <summary>نوع مقطع فولادی.</summary>
public enum SteelShapeKind
{
    I, Box, Channel, DoubleChannel, Pipe, Angle, DoubleAngle, Tee, Other
}

/// <summary>خاستگاه تولید مقطع (برای جدول Ry مبحث ۱۰):
/// Rolled = نورد گرم I/ناودانی (Ry=1.2)، RolledTube = لوله/قوطی نورد گرم (Ry=1.25)،
/// BuiltUp = ساخت تسمه/ورق (Ry=1.15).</summary>
public enum SteelProductionKind { Rolled, RolledTube, BuiltUp }

/// <summary>
/// مشخصات یک مقطع فولادی ثبت‌شدهٔ مدل ETABS.
/// </summary>
public class SteelSectionInfo
{
    public string Name { get; set; }
    public SteelShapeKind Shape { get; set; }
    public string Material { get; set; }
    /// <summary>فایل کتابخانهٔ مقطع (خالی = ابعاد دستی)</summary>
    public string LibraryFile { get; set; }
    /// <summary>خاستگاه تولید (هنگام خواندن مقطع تعیین می‌شود)</summary>
    public SteelProductionKind Production { get; set; }

    // ابعاد I / قوطی / ناودانی
    public double D { get; set; }
    public double Bf { get; set; }
    public double Tf { get; set; }
    public double Bfb { get; set; }
    public double Tfb { get; set; }
    public double Tw { get; set; }
    public double R { get; set; }
    public double Gap { get; set; }

    // خواص هندسی مقطع
    public double A { get; set; }
    public double I33 { get; set; }
    public double I22 { get; set; }
    public double R33 { get; set; }
    public double R22 { get; set; }

    /// <summary>مدول الاستیسیته</summary>
    public double E { get; set; }
    /// <summary>تنش تسلیم اسمی مصالح</summary>
    public double FyNominal { get; set; }
    /// <summary>تنش نهایی مصالح در مدل ETABS</summary>
    public double FuModel { get; set; }

    /// <summary>شعاع دوران کمینه بین دو محور</summary>
    public double RMin
    {
        get
        {
            // Uses the smaller radius when both are known, otherwise whichever is positive. For
            // example, R22 = 0 and R33 = 40 gives 40, and when section properties could not be
            // read both are zero and the result is 0.
            if (R22 > 0 && R33 > 0) return Math.Min(R22, R33);
            return R22 > 0 ? R22 : R33;
        }
    }

    /// <summary>بیشینهٔ ضخامت مقطع (برای جدول fy/Fy)</summary>
    public double TMax { get { return Math.Max(Math.Max(Tf, Tfb), Tw); } }

    /// <summary>تنش تسلیم مؤثر بر اساس بیشینهٔ ضخامت مقطع</summary>
    public double Fy { get { return SteelMaterialHelper.FyForThickness(FyNominal, TMax); } }

    /// <summary>نسبت Fy مورد انتظار = استاندارد مبحث ۱۰-۳-۲-۱</summary>
    public double Ry { get { return SteelMaterialHelper.Ry(Production); } }

    /// <summary>ارتفاع خالص جان (تقریبی)</summary>
    public double WebH
    {
        get
        {
            // For a box, the clear web height subtracts both flanges and the part of the corner
            // radius beyond the flange thickness. For example, D = 200, Tf = 10, R = 15 gives 200
            // − 20 − 10 = 170. The floor of 1 keeps the result positive when dimensions are
            // missing.
            if (Shape == SteelShapeKind.Box) return Math.Max(D - 2 * Tf - 2 * (R > 0 ? Math.Max(R - Tf, 0) : 0), 1);
            // Other shapes fall back to the top flange thickness when no bottom flange is
            // recorded, and subtract the full radius at both ends. For example, D = 300, Tf =
            // 10.7, R = 15 gives 300 − 21.4 − 30 = 248.6.
            double tfb = (Tfb > 0) ? Tfb : Tf;
            return Math.Max(D - Tf - tfb - 2 * R, 1);
        }
    }

    /// <summary>عرض خالص بال قوطی</summary>
    public double BoxFlangeB { get { double r = R > 0 ? Math.Max(R - Tf, 0) : 0; return Math.Max(Bf - 2 * Tw - 2 * r, 1); } }
}

/// <summary>کمک‌توابع مشترک مصالح فولادی.</summary>
public static class SteelMaterialHelper
{
    /// <summary>مدول الاستیسیته پیش‌فرض فولاد</summary>
    public const double DefaultE = 200000.0; // MPa

    /// <summary>
    /// کاهش تنش تسلیم اسمی بر حسب ضخامت برای رده‌های 235، 275 و 355.
    /// </summary>
    public static double FyForThickness(double fyNominal, double t)
    {
        // A nominal value within 3 of a grade selects that grade's thickness bands. For grade 275
        // with a 50 thick plate, 50 exceeds 16 and 40 but not 63, giving 255.
        if (Math.Abs(fyNominal - 235) < 3) return t <= 16 ? 235 : (t <= 40 ? 225 : 215);
        if (Math.Abs(fyNominal - 275) < 3) return t <= 16 ? 275 : (t <= 40 ? 265 : (t <= 63 ? 255 : (t <= 80 ? 245 : 235)));
        if (Math.Abs(fyNominal - 355) < 3) return t <= 16 ? 355 : (t <= 40 ? 345 : (t <= 63 ? 335 : (t <= 80 ? 325 : 315)));
        // Any other grade passes through unchanged, and a zero or negative nominal value becomes
        // 235.
        return fyNominal > 0 ? fyNominal : 235;
    }

    /// <summary>استاندارد مبحث ۱۰ جدول ۱۰-۳-۲-۱ و ۱۰-۳-۲-۲.</summary>
    public static double Ry(SteelProductionKind p)
    {
        // Every kind other than RolledTube and BuiltUp, including Rolled, gets 1.2.
        switch (p)
        {
            case SteelProductionKind.RolledTube: return 1.25;
            case SteelProductionKind.BuiltUp: return 1.15;   // ساخت تسمه/ورق
            default: return 1.2;                              // نورد گرم
        }
    }
}

/// <summary>نقش عضو در رفتار لرزه‌ای (تصمیم شکل‌پذیری).</summary>
public enum FrameRoleKind { Beam, Column, Brace }

/// <summary>سطح شکل‌پذیری سیستم سازه‌ای.</summary>
public enum CompactnessDuctilityMode { High, Moderate, Ordinary }

/// <summary>
/// استخراج مشخصات مقاطع فولادی از مدل ETABS.
/// </summary>
public static class SteelSectionReader
{
    /// <summary>تمامی مقاطع فولادی مدل → Name,info</summary>
    public static Dictionary<string, SteelSectionInfo> LoadAll(cSapModel sap)
    {
        // Keys ignore case, so two section names that differ only in case become one entry, with
        // the later one overwriting the earlier.
        var dict = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
        int nn = 0; string[] names = null; eFramePropType[] types = null;
        double[] ds = null, bs = null, tfs = null, tws = null, bfbs = null, tfbs = null, areas = null;

        // A failed bulk query or a null name array returns an empty dictionary instead of
        // throwing.
        if (sap.PropFrame.GetAllFrameProperties_2(ref nn, ref names, ref types,
            ref ds, ref bs, ref tfs, ref tws, ref bfbs, ref tfbs, ref areas) != 0 || names == null)
            return dict;

        for (int i = 0; i < nn; i++)
        {
            string mat = "";
            // Sections are skipped and never appear in the result if their material cannot be
            // read, or if that material is not steel (checked on the next call).
            if (sap.PropFrame.GetMaterial(names[i], ref mat) != 0 || string.IsNullOrEmpty(mat)) continue;
            eMatType mt = default(eMatType);
            int c = 0; string d = "", l = "";
            if (sap.PropMaterial.GetMaterial(mat, ref mt, ref c, ref d, ref l) != 0 || mt != eMatType.Steel) continue;

            var s = new SteelSectionInfo
            {
                Name = names[i], Material = mat, Shape = MapShape(types[i]),
                D = ds[i], Bf = bs[i], Tf = tfs[i], Tw = tws[i], Bfb = bfbs[i], Tfb = tfbs[i]
            };
            if (s.Shape != SteelShapeKind.I) { s.Bfb = 0; s.Tfb = 0; }

            // ReadShapeDetails must run before ClassifyProduction, because it is the only place
            // LibraryFile is set and classification depends on it. ReadMaterialProps supplies
            // FyNominal, which the Fy property needs.
            ReadShapeDetails(sap, s);
            ClassifyProduction(s);
            ReadSectionProps(sap, s);
            ReadMaterialProps(sap, mat, s);
            dict[s.Name] = s;
        }
        return dict;
    }

    /// <summary>
    /// Any frame type not listed here maps to Other.
    /// </summary>
    private static SteelShapeKind MapShape(eFramePropType t)
    {
        switch (t)
        {
            case eFramePropType.I: return SteelShapeKind.I;
            case eFramePropType.Box: return SteelShapeKind.Box;
            case eFramePropType.Channel: return SteelShapeKind.Channel;
            case eFramePropType.DbChannel: return SteelShapeKind.DoubleChannel;
            case eFramePropType.Pipe: return SteelShapeKind.Pipe;
            case eFramePropType.Angle: return SteelShapeKind.Angle;
            case eFramePropType.DblAngle: return SteelShapeKind.DoubleAngle;
            case eFramePropType.T: return SteelShapeKind.Tee;
            default: return SteelShapeKind.Other;
        }
    }

    private static void ReadShapeDetails(cSapModel sap, SteelSectionInfo s)
    {
        string fileName = "", matProp = "", notes = "", guid = "";
        int color = 0;
        double d = 0, bf = 0, tf = 0, tw = 0, bfb = 0, tfb = 0, r = 0, rr = 0, gap = 0;

        // Each shape first tries the call variant that also returns a radius. If that fails, the
        // older variant fills the same fields but leaves R at 0. If both fail, the bulk dimensions
        // from LoadAll remain and LibraryFile stays null. Angle, Tee and Other shapes are not
        // refined here.
        switch (s.Shape)
        {
            case SteelShapeKind.I:
                if (sap.PropFrame.GetISection_1(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref bfb, ref tfb, ref r, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw; s.Bfb = bfb; s.Tfb = tfb; s.R = r;
                    s.LibraryFile = fileName;
                }
                else if (sap.PropFrame.GetISection(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref bfb, ref tfb, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw; s.Bfb = bfb; s.Tfb = tfb;
                    s.LibraryFile = fileName;
                }
                break;
            case SteelShapeKind.Box:
                if (sap.PropFrame.GetTube_1(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref r, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw; s.R = r;
                    s.LibraryFile = fileName;
                }
                else if (sap.PropFrame.GetTube(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw;
                    s.LibraryFile = fileName;
                }
                break;
            case SteelShapeKind.Channel:
                bool flip = false;
                if (sap.PropFrame.GetChannel_1(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref flip, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw;
                    s.LibraryFile = fileName;
                }
                else if (sap.PropFrame.GetChannel(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw;
                    s.LibraryFile = fileName;
                }
                break;
            case SteelShapeKind.DoubleChannel:
                if (sap.PropFrame.GetDblChannel_1(s.Name, ref fileName, ref matProp,
                    ref d, ref bf, ref tf, ref tw, ref gap, ref rr, ref color, ref notes, ref guid) == 0)
                {
                    s.D = d; s.Bf = bf; s.Tf = tf; s.Tw = tw; s.Gap = gap; s.R = rr;
                    s.LibraryFile = fileName;
                }
                break;
            case SteelShapeKind.Pipe:
                if (sap.PropFrame.GetPipe(s.Name, ref fileName, ref matProp,
                    ref d, ref tw, ref color, ref notes, ref guid) == 0)
                {
                    // A pipe's wall thickness is copied into both Tw and Tf, so that TMax, and
                    // through it Fy, reflect the wall.
                    s.D = d; s.Tw = tw; s.Tf = tw;
                    s.LibraryFile = fileName;
                }
                break;
        }
    }

    /// <summary>مقاطع کتابخانه‌ای نورد گرم و مقاطع دستی ساخته‌شده از ورق فرض می‌شوند؛ قوطی با پیشوند SHS/RHS/HSS/TUBE نوردی است.</summary>
    private static void ClassifyProduction(SteelSectionInfo s)
    {
        // A null or empty LibraryFile means the dimensions were defined by hand.
        bool library = !string.IsNullOrEmpty(s.LibraryFile);
        string nm = (s.Name ?? "").ToUpperInvariant();
        switch (s.Shape)
        {
            case SteelShapeKind.I:
                s.Production = library ? SteelProductionKind.Rolled : SteelProductionKind.BuiltUp; break;
            case SteelShapeKind.Box:
                // Names are upper-cased first, so a hand-defined rhs200x100 still counts as a
                // rolled tube.
                if (library || nm.StartsWith("SHS") || nm.StartsWith("RHS")
                    || nm.StartsWith("HSS") || nm.StartsWith("TUBE"))
                    s.Production = SteelProductionKind.RolledTube;
                else
                    s.Production = SteelProductionKind.BuiltUp;
                break;
            case SteelShapeKind.Pipe:
                // Pipes count as rolled tubes whatever their source.
                s.Production = SteelProductionKind.RolledTube; break;
            default:
                s.Production = library ? SteelProductionKind.Rolled : SteelProductionKind.BuiltUp; break;
        }
    }

    private static void ReadSectionProps(cSapModel sap, SteelSectionInfo s)
    {
        double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0;
        double s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;

        // If the call fails, A, I22, I33, R22 and R33 keep their zero defaults, which makes RMin
        // return 0.
        if (sap.PropFrame.GetSectProps(s.Name, ref area, ref as2, ref as3, ref torsion,
            ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) == 0)
        {
            s.A = area; s.I22 = i22; s.I33 = i33; s.R22 = r22; s.R33 = r33;
        }
    }

    private static void ReadMaterialProps(cSapModel sap, string mat, SteelSectionInfo s)
    {
        // فولاد آیین‌نامه‌ای
        double Fy = 0, Fu = 0, EFy = 0, EFu = 0, strainHard = 0, strainMax = 0, strainRupture = 0, finalSlope = 0;
        int ssType = 0, ssHysType = 0;
        // A failed read or a non-positive Fy falls back to a nominal yield stress of 235 and an
        // ultimate stress of 360.
        if (sap.PropMaterial.GetOSteel_1(mat, ref Fy, ref Fu, ref EFy, ref EFu,
            ref ssType, ref ssHysType, ref strainHard, ref strainMax, ref strainRupture, ref finalSlope, 0) == 0 && Fy > 0)
        {
            s.FyNominal = Fy; s.FuModel = Fu;
        }
        else { s.FyNominal = 235; s.FuModel = 360; }

        // مدول
        double E = 0, U = 0, A = 0, G = 0;
        // E at or below 1000, or a failed read, falls back to SteelMaterialHelper.DefaultE (MPa).
        if (sap.PropMaterial.GetMPIsotropic(mat, ref E, ref U, ref A, ref G, 0) == 0 && E > 1000)
            s.E = E;
        else s.E = SteelMaterialHelper.DefaultE;
    }
}
