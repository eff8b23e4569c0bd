/*
 * Chooses which frame section or area property an element should receive so that the element keeps
 * its current material instead of taking on the material of the requested one. Frame reads the
 * element's current section and the requested one through ReadFrame, which handles only
 * rectangular and circular sections carrying column or beam rebar. When the materials differ, it
 * reuses a matching variant named from the requested section plus the cleaned material, or creates
 * one with Build. Area does the same for wall properties. Any unreadable input, failed API call or
 * exception returns the requested name unchanged.
 */
using System;
using System.Text;
using ETABSv1;

/// <summary>
/// پاسدارِ مصالح در تخصیصِ مقطع/خاصیت: اگر مقطعِ جدید مادّه‌اش با مادّهٔ فعلیِ
/// عنصر فرق داشته باشد، به‌جای تغییرِ مادّهٔ دیگران مقطعِ هم‌شکلِ مادّهٔ خودش
/// (در صورتِ وجود) استفاده می‌شود، وگرنه یک مقطع عیناً هم‌شکل با مادّهٔ عنصر
/// ساخته و به عنصر می‌دهیم. هر خطا → نام مقطعِ ورودی.
/// </summary>
public static class MaterialGuard
{
    /// <summary>نام مقطعِ قاب که برای عنصر انتخاب می‌شود.</summary>
    public static string Frame(ETABSv1.cSapModel sap, string frame, string newSection)
    {
        try
        {
            string curSec = "", sAM = "";
            // Nothing to protect when the model, the requested name or the current section is
            // unknown, or when the element already has the requested section.
            if (sap == null || string.IsNullOrEmpty(newSection)
                || sap.FrameObj.GetSection(frame, ref curSec, ref sAM) != 0
                || string.IsNullOrEmpty(curSec) || string.Equals(curSec, newSection, StringComparison.OrdinalIgnoreCase))
                return newSection;                                   // نامعلوم یا برابر → دست‌نخورده
            FrameDef cur = ReadFrame(sap, curSec), src = ReadFrame(sap, newSection);
            // Both sections must carry the same kind of rebar, column or beam, because the variant
            // copies the requested section's rebar layout.
            if (cur == null || src == null || cur.Column != src.Column || cur.Beam != src.Beam)
                return newSection;                                   // نوع عنصر و مقطع سازگار نیستند
            // Concrete, longitudinal rebar and tie rebar materials are all compared; a difference
            // in any one of them leads to a variant.
            if (Same(cur.Mat, src.Mat) && Same(cur.Long, src.Long) && Same(cur.Tie, src.Tie))
                return newSection;                                   // مصالح یکسان است
            // Example: requested "C40x40" on an element whose concrete is "C 30" gives the base
            // name "C40x40-C_30". Later candidates are "C40x40-C_30-2" up to "-49".
            string want = newSection + "-" + Clean(cur.Mat);
            for (int i = 1; i < 50; i++)
            {
                string name = i == 1 ? want : want + "-" + i;
                FrameDef ex = ReadFrame(sap, name);
                if (ex != null)
                {
                    // An existing candidate is reused only if it has the element's materials and
                    // exactly the requested section's geometry and rebar layout; otherwise the
                    // next suffix is tried.
                    if (Same(ex.Mat, cur.Mat) && Same(ex.Long, cur.Long) && Same(ex.Tie, cur.Tie) && SameShape(ex, src)) return name;
                    continue;
                }
                // اگر مقطعی با همین نام باشد اما نوعش فرق کند (مثلاً غیرِ مستطیل/دایره)،
                // اصلاً دست به آن نمی‌زنیم و نام بعدی را امتحان می‌کنیم.
                if (!Exists(sap, name))
                    return Build(sap, name, cur, src, newSection) ? name : newSection;
            }
            // Every candidate name from 1 to 49 was taken by an unsuitable section.
            return newSection;
        }
        catch { return newSection; }
    }

    /// <summary>نام خاصیتِ سطح که برای المان انتخاب می‌شود (مصالح عنصر + ضخامت مقطعِ هدف).</summary>
    public static string Area(ETABSv1.cSapModel sap, string area, string newProp)
    {
        try
        {
            string curProp = "";
            // Same early exits as Frame: unknown input, an unreadable current property, or no
            // change requested.
            if (sap == null || string.IsNullOrEmpty(newProp) || sap.AreaObj.GetProperty(area, ref curProp) != 0
                || string.IsNullOrEmpty(curProp) || string.Equals(curProp, newProp, StringComparison.OrdinalIgnoreCase))
                return newProp;
            eWallPropType t1 = default(eWallPropType), t2 = default(eWallPropType);
            eShellType f1 = default(eShellType), f2 = default(eShellType);
            string m1 = "", m2 = "", notes = "", guid = "";
            double th1 = 0, th2 = 0;
            int color = 0;
            // A property that is not readable as a wall fails here, and the requested name is
            // kept.
            if (sap.PropArea.GetWall(curProp, ref t1, ref f1, ref m1, ref th1, ref color, ref notes, ref guid) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref t2, ref f2, ref m2, ref th2, ref color, ref notes, ref guid) != 0) return newProp;
            if (Same(m1, m2)) return newProp;
            // Variant naming follows Frame: the requested property's name plus the element's
            // cleaned material, then "-2", "-3" and so on.
            string want = newProp + "-" + Clean(m1);
            for (int i = 1; i < 50; i++)
            {
                string name = i == 1 ? want : want + "-" + i;
                eWallPropType xtype = default(eWallPropType);
                eShellType xform = default(eShellType);
                string xmat = "";
                double xth = 0;
                if (sap.PropArea.GetWall(name, ref xtype, ref xform, ref xmat, ref xth, ref color, ref notes, ref guid) == 0)
                {
                    // A candidate matches when it has the element's material and the requested
                    // thickness and shell form; its wall type is not compared.
                    if (Same(xmat, m1) && Math.Abs(xth - th2) < 1e-9 && xform == f2) return name;
                    continue;
                }
                // The new property takes the requested type, form and thickness, but the element's
                // material.
                if (sap.PropArea.SetWall(name, t2, f2, m1, th2, -1, "brarovel — مصالحِ " + m1, "") != 0) return newProp;
                double[] mods = null;
                // Stiffness modifiers are copied from the requested property when they can be
                // read.
                if (sap.PropArea.GetModifiers(newProp, ref mods) == 0 && mods != null) sap.PropArea.SetModifiers(name, ref mods);
                return name;
            }
            return newProp;
        }
        catch { return newProp; }
    }

    /// <summary>خوانندهٔ مصالح/آرماتورِ مقطع قاب (فقط مستطیل و دایره).</summary>
    private static FrameDef ReadFrame(ETABSv1.cSapModel sap, string name)
    {
        eFramePropType ft = eFramePropType.Rectangular;
        // The type query returns nonzero for a name that is not defined, so null here also means
        // "no such section".
        if (sap.PropFrame.GetTypeOAPI(name, ref ft) != 0) return null;
        FrameDef d = new FrameDef();
        string file = "", notes = "", guid = "";
        int color = 0;
        if (ft == eFramePropType.Circle)
        {
            d.Round = true;
            if (sap.PropFrame.GetCircle(name, ref file, ref d.Mat, ref d.T3, ref color, ref notes, ref guid) != 0) return null;
            // For a circle, T3 holds the diameter, so T2 is set to the same value and SameShape
            // can compare circles and rectangles with one rule.
            d.T2 = d.T3;
        }
        else if (ft == eFramePropType.Rectangular)
        {
            if (sap.PropFrame.GetRectangle(name, ref file, ref d.Mat, ref d.T3, ref d.T2, ref color, ref notes, ref guid) != 0) return null;
        }
        else return null;                                            // سایرِ انواعِ مقطع پشتیبانی نمی‌شوند
        int rt = 0;
        if (sap.PropFrame.GetTypeRebar(name, ref rt) != 0) return null;
        // Rebar type 1 is read as column rebar and 2 as beam rebar. Any other type, or a failed
        // read, makes the section unusable here.
        if (rt == 1 && sap.PropFrame.GetRebarColumn(name, ref d.Long, ref d.Tie, ref d.Pattern, ref d.Confine, ref d.Cover, ref d.NC, ref d.N3, ref d.N2, ref d.Bar, ref d.TieBar, ref d.TieSp, ref d.Legs2, ref d.Legs3, ref d.Design) == 0) d.Column = true;
        else if (rt == 2 && sap.PropFrame.GetRebarBeam(name, ref d.Long, ref d.Tie, ref d.CTop, ref d.CBot, ref d.ATL, ref d.ATR, ref d.ABL, ref d.ABR) == 0) d.Beam = true;
        else return null;
        return d;
    }

    /// <summary>
    /// Creates the variant: the requested section's shape and dimensions, the element's concrete,
    /// and the requested rebar layout. If a call fails it returns false, and Frame then falls back
    /// to the requested name.
    /// </summary>
    private static bool Build(ETABSv1.cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        string n = "brarovel — " + srcName + " با مصالحِ " + cur.Mat;
        if ((src.Round ? sap.PropFrame.SetCircle(name, cur.Mat, src.T3, -1, n, "") : sap.PropFrame.SetRectangle(name, cur.Mat, src.T3, src.T2, -1, n, "")) != 0) return false;
        // Rebar materials stay the element's own, and are taken from the requested section only
        // where the element has none.
        string l = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long, t = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        string tb = string.IsNullOrEmpty(src.TieBar) ? Bar10(sap) : src.TieBar;
        // A confinement value of zero or below is replaced by 1.
        int cf = src.Confine > 0 ? src.Confine : 1;
        if ((src.Column ? sap.PropFrame.SetRebarColumn(name, l, t, src.Pattern, cf, src.Cover, src.NC, src.N3, src.N2, src.Bar, tb, src.TieSp, src.Legs2, src.Legs3, src.Design)
                       : sap.PropFrame.SetRebarBeam(name, l, t, src.CTop, src.CBot, src.ATL, src.ATR, src.ABL, src.ABR)) != 0) return false;
        double[] mods = null;
        // Property modifiers come from the requested section, so the variant matches it in
        // stiffness as well.
        if (sap.PropFrame.GetModifiers(srcName, ref mods) == 0 && mods != null) sap.PropFrame.SetModifiers(name, ref mods);
        return true;
    }

    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // Relative tolerance of 1e-6 with a floor of 1. For example, 400 and 400.0003 are equal
        // because the allowed gap is 4e-4. For 0.5 and 0.5000004 the allowed gap is 1e-6, so they
        // are equal too.
        Func<double, double, bool> eq = (p, q) => Math.Abs(p - q) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(p), Math.Abs(q)));
        if (x.Round != y.Round || x.Column != y.Column || !eq(x.T3, y.T3) || !eq(x.T2, y.T2)) return false;
        if (x.Column) return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2
            && Same(x.Bar, y.Bar) && Same(x.TieBar, y.TieBar) && eq(x.Cover, y.Cover) && eq(x.TieSp, y.TieSp)
            && x.Legs2 == y.Legs2 && x.Legs3 == y.Legs3 && x.Design == y.Design;
        // For beams only the top and bottom covers are compared; the area fields are not.
        return eq(x.CTop, y.CTop) && eq(x.CBot, y.CBot);
    }

    /// <summary>آرماتورِ عرضی اگر باز مانده باشد، با میلگردِ ۱۰ پر می‌شود نه خالی.</summary>
    private static string Bar10(ETABSv1.cSapModel sap)
    {
        // Returns the name of a defined rebar whose diameter is about 10 mm; otherwise it returns
        // the plain name "10".
        int n = 0; string[] names = null; double a = 0, d = 0;
        sap.PropRebar.GetNameList(ref n, ref names);
        string best = null; int rank = 9;                            // 10 > 10d > بقیه
        foreach (string item in names ?? new string[0])
            if (sap.PropRebar.GetRebarProps(item, ref a, ref d) == 0 && a > 0
                && (Math.Abs((d > 1 ? d : d * 1000) - 10) <= 0.5 || Math.Abs(d * 25.4 - 10) <= 0.5))
            {
                string x = item.Trim();
                // The name "10" ranks first and "10d" second; any other matching bar ranks third.
                // The start value of 9 lets the first match win.
                int r = x == "10" ? 0 : (string.Equals(x, "10d", StringComparison.OrdinalIgnoreCase) ? 1 : 2);
                if (r < rank) { rank = r; best = item; }
            }
        return best ?? "10";
    }

    /// <summary>
    /// Null counts as empty; the test ignores case and surrounding spaces.
    /// </summary>
    private static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// True for a frame property of any type, including the types ReadFrame rejects, so Frame never
    /// overwrites them.
    /// </summary>
    private static bool Exists(ETABSv1.cSapModel sap, string name)
    {
        eFramePropType t = eFramePropType.Rectangular;
        return sap.PropFrame.GetTypeOAPI(name, ref t) == 0;
    }

    private static string Clean(string s)
    {
        StringBuilder b = new StringBuilder();
        // Any character other than a letter, digit, '-' or '_' becomes '_', e.g. "C 30" becomes
        // "C_30". An empty result becomes "MAT".
        foreach (char ch in (s ?? "").Trim())
            b.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        return b.Length > 0 ? b.ToString() : "MAT";
    }

    /// <summary>
    /// Fields are filled by reference from the API reads in ReadFrame. Round marks a circle, and
    /// Column or Beam marks which rebar reader succeeded.
    /// </summary>
    private class FrameDef
    {
        public bool Round, Column, Beam;
        public double T3, T2, Cover, TieSp, CTop, CBot, ATL, ATR, ABL, ABR;
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public string Mat = "", Long = "", Tie = "", Bar = "", TieBar = "";
        public bool Design;
    }
}
