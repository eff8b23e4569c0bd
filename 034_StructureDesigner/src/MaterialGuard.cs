/*
 * Guards a member's section or wall property against a change of material. If the newly chosen
 * section or wall property uses a different material from the member's current one, the code finds
 * or makes a copy that keeps the current material and the new shape. Frame reads both sections
 * into FrameDef records with ReadFrame and compares them. It then tries the candidate names in
 * turn: it reuses a candidate that matches, or calls Build at the first unused name. Area does the
 * same for walls, using GetWall and SetWall directly. Nothing is shared between calls; every read
 * and write goes through the cSapModel that is passed in.
 */
using System;
using System.Linq;
using ETABSv1;

// وقتی مقطع یا مشخصۀ دیوارِ تازه مصالحی جز مصالحِ فعلیِ عضو دارد، نسخه‌ای از آن با
// مصالحِ فعلی (و همان شکل و آرماتورگذاری) یافته یا ساخته می‌شود و نامش باز می‌گردد.
// در هر نارسایی در خواندن یا نوشتن، همان نامِ داده‌شده باز می‌گردد.
public static class MaterialGuard
{
    /// <summary>
    /// One section as ReadFrame reads it. The column fields (Pattern to Design) are filled only
    /// when Column is set, and the cover and area fields (CTop to ABR) only when Beam is set.
    /// </summary>
    private sealed class FrameDef
    {
        public bool Round;
        public bool Column;
        public bool Beam;
        public string Mat = "";
        public double T3, T2;
        public string Long = "", Tie = "", Bar = "", TieBar = "";
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public double Cover, TieSp;
        public bool Design;
        public double CTop, CBot, ATL, ATR, ABL, ABR;
    }

    // باز می‌گرداند: نامِ آخرِ مقطع. فقط وقتی مصالحِ مقطعِ فعلیِ عضو با مقطعِ تازه فرق دارد،
    // نامِ نسخه‌ای با مصالحِ فعلی داده می‌شود؛ در هر جای دیگر، نام همان است.
    public static string Frame(cSapModel sap, string frame, string newSection)
    {
        try
        {
            if (sap == null || string.IsNullOrEmpty(newSection)) return newSection;
            string cur = "", stLbl = "";
            // A nonzero return from the API means the current section could not be read, so the
            // choice is left alone.
            if (sap.FrameObj.GetSection(frame, ref cur, ref stLbl) != 0) return newSection;
            // When there is no current section, or the new name is the same section, there is
            // nothing to guard.
            if (string.IsNullOrEmpty(cur) || string.Equals(cur, newSection, StringComparison.OrdinalIgnoreCase)) return newSection;

            var a = ReadFrame(sap, cur);      // مقطعِ فعلیِ عضو
            var b = ReadFrame(sap, newSection); // مقطعی که گزیده‌ایم
            // Both sections must be readable rectangles or circles with rebar and must have the
            // same role (column or beam); otherwise no substitute is made.
            if (a == null || b == null || a.Column != b.Column || a.Beam != b.Beam) return newSection;
            // Besides the concrete material, the longitudinal and tie rebar materials are
            // compared; only when all three agree is the new section used as is.
            if (Same(a.Mat, b.Mat) && Same(a.Long, b.Long) && Same(a.Tie, b.Tie)) return newSection;

            // Candidate names: for new "C40x40" and current material "C25 Conc", Clean gives
            // "C25_Conc", so the candidates are "C40x40-C25_Conc", then "C40x40-C25_Conc-2", "-3"
            // and so on.
            string got = newSection + "-" + Clean(a.Mat);
            // At most 49 candidate names are tried; when every one is taken by a non-matching
            // section, the new name is returned at the end.
            for (int n = 1; n < 50; n++)
            {
                string name = n == 1 ? got : got + "-" + n;
                var ex = ReadFrame(sap, name);
                if (ex != null)
                {
                    // An existing candidate is reused only if it has the current materials and the
                    // new section's shape and rebar layout; otherwise the next suffix is tried.
                    if (Same(ex.Mat, a.Mat) && Same(ex.Long, a.Long) && Same(ex.Tie, a.Tie)
                        && SameShape(ex, b))
                        return name;
                    continue;
                }
                // A null from ReadFrame can still mean the name is taken by an unsupported
                // section; Exists catches that case and the loop moves on.
                if (!Exists(sap, name))
                    return Build(sap, name, a, b, newSection) ? name : newSection;
            }
            return newSection;
        }
        catch { return newSection; }
    }

    // دیوار: همان کارِ Frame برای مشخصۀ دیوار.
    public static string Area(cSapModel sap, string area, string newProp)
    {
        try
        {
            // Same guards as Frame: without a model, without a new property, with an unreadable
            // current property or with the same name, newProp is returned.
            if (sap == null || string.IsNullOrEmpty(newProp)) return newProp;
            string cur = "";
            if (sap.AreaObj.GetProperty(area, ref cur) != 0) return newProp;
            if (string.IsNullOrEmpty(cur) || string.Equals(cur, newProp, StringComparison.OrdinalIgnoreCase)) return newProp;

            eWallPropType tA = 0, tB = 0;
            eShellType sA = 0, sB = 0;
            string matA = "", matB = "", lbl = "", nm = "";
            double tA3 = 0, tB3 = 0;
            int cb = 0;

            // Both properties must read as walls; GetWall fails for any other area property, and
            // the choice is then left alone.
            if (sap.PropArea.GetWall(cur, ref tA, ref sA, ref matA, ref tA3, ref cb, ref lbl, ref nm) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref tB, ref sB, ref matB, ref tB3, ref cb, ref lbl, ref nm) != 0) return newProp;
            // Only the material is compared here, because the thickness is expected to differ
            // between properties.
            if (Same(matA, matB)) return newProp;

            string got = newProp + "-" + Clean(matA);
            for (int n = 1; n < 50; n++)
            {
                string name = n == 1 ? got : got + "-" + n;
                eWallPropType t = 0; eShellType s = 0;
                string mat = "", x = "";
                double t3 = 0;
                // A wall already at the candidate name is reused only if it has the current
                // material, the new thickness (within 1e-9) and the new shell type; otherwise the
                // next suffix is tried.
                if (sap.PropArea.GetWall(name, ref t, ref s, ref mat, ref t3, ref cb, ref lbl, ref x) == 0)
                {
                    if (Same(mat, matA) && Math.Abs(t3 - tB3) < 1e-9 && s == sB) return name;
                    continue;
                }
                // The name did not read as a wall, so it is created with the new property's wall
                // type, shell type and thickness and the current material; -1 is passed as the
                // colour argument.
                if (sap.PropArea.SetWall(name, tB, sB, matA, tB3, -1, "brarovel — مصالحِ " + matA, "") != 0)
                    return newProp;
                double[] mods = null;
                // Modifiers are copied from the new property when they can be read; a failure here
                // does not change the returned name.
                if (sap.PropArea.GetModifiers(newProp, ref mods) == 0 && mods != null)
                    sap.PropArea.SetModifiers(name, ref mods);
                return name;
            }
            return newProp;
        }
        catch { return newProp; }
    }

    // ۱) خوانشِ کامل: هندسه + آرماتورگذاری؛ تنها مقطعِ مستطیل یا دایره با آرماتورِ ستون یا تیر،
    //    وگرنه تهی.
    private static FrameDef ReadFrame(cSapModel sap, string name)
    {
        // GetTypeOAPI fails when no frame property has this name, and null is then returned.
        eFramePropType t = eFramePropType.Rectangular;
        if (sap.PropFrame.GetTypeOAPI(name, ref t) != 0) return null;

        var f = new FrameDef();
        string sys = "", col = "", notebook = "";
        int gUnused = 0;
        if (t == eFramePropType.Circle)
        {
            f.Round = true;
            if (sap.PropFrame.GetCircle(name, ref sys, ref f.Mat, ref f.T3, ref gUnused, ref col, ref notebook) != 0) return null;
            // A circle stores its diameter in T3 and copies it to T2, so SameShape compares
            // circles by T2 without a special case.
            f.T2 = f.T3;
        }
        else if (t == eFramePropType.Rectangular)
        {
            // For a rectangle, T3 receives depth and T2 width, in the API's argument order.
            if (sap.PropFrame.GetRectangle(name, ref sys, ref f.Mat, ref f.T3, ref f.T2, ref gUnused, ref col, ref notebook) != 0) return null;
        }
        else return null;

        int rt = 0;
        if (sap.PropFrame.GetTypeRebar(name, ref rt) != 0) return null;
        // A rebar type of 1 reads a column layout and 2 a beam layout; any other value makes the
        // section unsupported and returns null.
        if (rt == 1)
        {
            if (sap.PropFrame.GetRebarColumn(name, ref f.Long, ref f.Tie, ref f.Pattern, ref f.Confine,
                    ref f.Cover, ref f.NC, ref f.N3, ref f.N2, ref f.Bar, ref f.TieBar, ref f.TieSp,
                    ref f.Legs2, ref f.Legs3, ref f.Design) != 0) return null;
            f.Column = true;
        }
        else if (rt == 2)
        {
            if (sap.PropFrame.GetRebarBeam(name, ref f.Long, ref f.Tie, ref f.CTop, ref f.CBot,
                    ref f.ATL, ref f.ATR, ref f.ABL, ref f.ABR) != 0) return null;
            f.Beam = true;
        }
        else return null;
        return f;
    }

    // ۲) ساختنِ مقطعِ تازه با مصالحِ فعلی و شکلِ مقطعِ برگزیده.
    private static bool Build(cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        // The note records the source section and the material for the property's notes field.
        string note = "brarovel — " + srcName + " با مصالحِ " + cur.Mat;
        // The shape comes from the chosen section and the material from the member's current one;
        // -1 is passed as the colour argument.
        int made = src.Round
            ? sap.PropFrame.SetCircle(name, cur.Mat, src.T3, -1, note, "")
            : sap.PropFrame.SetRectangle(name, cur.Mat, src.T3, src.T2, -1, note, "");
        if (made != 0) return false;

        // The rebar materials follow the current member and fall back to the chosen section's when
        // the current ones are empty.
        string L = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long;
        string T = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        // When the chosen section names no tie bar, Bar10 supplies a 10 mm bar from the model.
        string tb = string.IsNullOrEmpty(src.TieBar) ? Bar10(sap) : src.TieBar;
        // A confinement value of zero or less is replaced with 1.
        int conf = src.Confine > 0 ? src.Confine : 1;

        // The bar layout, cover and spacing are copied from the chosen section, so the copy
        // differs only in materials.
        int r = src.Column
            ? sap.PropFrame.SetRebarColumn(name, L, T, src.Pattern, conf, src.Cover, src.NC,
                src.N3, src.N2, src.Bar, tb, src.TieSp, src.Legs2, src.Legs3, src.Design)
            : sap.PropFrame.SetRebarBeam(name, L, T, src.CTop, src.CBot, src.ATL, src.ATR, src.ABL, src.ABR);
        if (r != 0) return false;

        // ضریب‌های اصلاحِ مقطعِ برگزیده به مقطعِ تازه هم داده می‌شود.
        double[] mods = null;
        // Modification factors are copied from the chosen section by name.
        if (sap.PropFrame.GetModifiers(srcName, ref mods) == 0 && mods != null)
            sap.PropFrame.SetModifiers(name, ref mods);
        return true;
    }

    /// <summary>
    /// Compares geometry and bar layout, not materials. The rebar materials and the confinement
    /// type are left to the caller.
    /// </summary>
    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // Relative tolerance of 1e-6 of the larger magnitude, and 1e-6 absolute below 1: 0.5 and
        // 0.5000004 differ by 4e-7 and count as equal.
        Func<double, double, bool> eq = (p, q) => Math.Abs(p - q) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(p), Math.Abs(q)));
        if (x.Round != y.Round || x.Column != y.Column || !eq(x.T3, y.T3) || !eq(x.T2, y.T2)) return false;
        if (x.Column)
            return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2
                && Same(x.Bar, y.Bar) && Same(x.TieBar, y.TieBar) && eq(x.Cover, y.Cover)
                && eq(x.TieSp, y.TieSp) && x.Legs2 == y.Legs2 && x.Legs3 == y.Legs3
                && x.Design == y.Design;
        // Beams are compared only by top and bottom cover; the corner areas are not compared.
        return eq(x.CTop, y.CTop) && eq(x.CBot, y.CBot);
    }

    /// <summary>
    /// Picks a rebar whose diameter is 10 mm. If none is found, the name "10" is returned anyway.
    /// </summary>
    private static string Bar10(cSapModel sap)
    {
        int n = 0;
        string[] names = null;
        sap.PropRebar.GetNameList(ref n, ref names);
        string best = null;
        int bestRank = 9;
        foreach (string nm in names ?? new string[0])
        {
            double area = 0, dia = 0;
            if (sap.PropRebar.GetRebarProps(nm, ref area, ref dia) != 0 || area <= 0) continue;
            // A diameter above 1 is taken as millimetres, otherwise as metres: 0.01 gives 10.
            double mm = dia > 1 ? dia : dia * 1000;
            // A diameter in inches is also accepted: 0.394 × 25.4 ≈ 10.0 passes the second test
            // although the first gives 394.
            if (Math.Abs(mm - 10) > 0.5 && Math.Abs(dia * 25.4 - 10) > 0.5) continue;
            string n2 = nm.Trim();
            // The name "10" ranks first and "10d" second; any other 10 mm bar ranks 2. Because
            // bestRank starts at 9, the first match is always kept until a better rank appears.
            int rank = n2 == "10" ? 0 : (string.Equals(n2, "10d", StringComparison.OrdinalIgnoreCase) ? 1 : 2);
            if (rank < bestRank) { bestRank = rank; best = nm; }
        }
        return best ?? "10";
    }

    private static bool Exists(cSapModel sap, string name)
    {
        eFramePropType t = eFramePropType.Rectangular;
        return sap.PropFrame.GetTypeOAPI(name, ref t) == 0;
    }

    private static bool Same(string a, string b)
    {
        // A null value counts as empty, and the comparison ignores surrounding spaces and letter
        // case.
        return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Every character other than a letter, a digit, '-' or '_' becomes '_': "C25 Conc" gives
        // "C25_Conc". An empty or blank material gives "MAT".
        foreach (char c in (s ?? "").Trim())
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : "MAT";
    }
}
