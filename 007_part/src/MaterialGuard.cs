/*
 * Swaps a frame or area object to another section or property while keeping the object's current
 * material. It returns the name of a section with the requested geometry but the current material,
 * either reusing one named requested-name plus cleaned material (with an optional numeric suffix)
 * or creating it. For frames, both sections are read into FrameDef by ReadFrame, compared, and
 * then candidate names are probed. A candidate is reused when it matches, skipped when it
 * conflicts, and built with Build when the name is free. Every failure or unclear case, including
 * any exception, returns the requested name unchanged, so callers can always assign the result.
 */
using System;
using System.Text;
using ETABSv1;

// پاسدار مصالح: وقتی مقطعِ یک عضو با مقطعِ دیگری عوض می‌شود و مصالحِ آن دو یکی نیست،
// مقطعی هم‌هندسه با مقطعِ خواسته ولی با مصالحِ فعلیِ عضو پیدا یا ساخته می‌شود.
public static class MaterialGuard
{
    /// <summary>نامِ مقطعی که باید به فریم داده شود تا مصالحِ فعلیِ آن بماند؛
    /// در هر حالتِ نامعیّن همان نامِ خواسته برمی‌گردد.</summary>
    public static string Frame(cSapModel sap, string frame, string newSection)
    {
        try
        {
            // A null model or an empty target skips all checks and returns the input as it is.
            if (sap == null || string.IsNullOrEmpty(newSection)) return newSection;
            string oldName = "", oldAuto = "";
            // A nonzero return from GetSection means the read failed. If the object already uses
            // the target section (compared without regard to case), nothing needs changing.
            if (sap.FrameObj.GetSection(frame, ref oldName, ref oldAuto) != 0 ||
                string.IsNullOrEmpty(oldName) || string.Equals(oldName, newSection, StringComparison.OrdinalIgnoreCase))
                return newSection;
            FrameDef cur = ReadFrame(sap, oldName);
            FrameDef src = ReadFrame(sap, newSection);
            // هرچیزِ نامعیّن (خوانده‌نشدن، نوعِ دیگرِ مقطع یا میلگرد) به همان نامِ خواسته برمی‌گردد.
            if (cur == null || src == null || cur.Column != src.Column || cur.Beam != src.Beam)
                return newSection;
            // Same trims and ignores case. Only when the concrete, longitudinal-rebar and tie
            // materials all match is the requested section used directly.
            if (Same(cur.Mat, src.Mat) && Same(cur.Long, src.Long) && Same(cur.Tie, src.Tie))
                return newSection;
            // Clean turns every character that is not a letter, digit, '-' or '_' into '_'.
            // Example: target "S1" with material "C 25" gives "S1-C_25".
            string want = newSection + "-" + Clean(cur.Mat);
            // Tries want, then want-2 through want-49. If all 49 names are taken by conflicting
            // sections, the requested name is returned.
            for (int n = 1; n < 50; n++)
            {
                string cand = n == 1 ? want : want + "-" + n;
                FrameDef hit = ReadFrame(sap, cand);
                // An existing readable candidate is reused only if its three materials equal the
                // current ones and its shape and bar layout equal the target's; otherwise the next
                // suffix is tried.
                if (hit != null)
                {   // مشتقِ همین عملیات/پیشین: مصالح، میلگردها و ابعاد یکسان باشند
                    if (!Same(hit.Mat, cur.Mat) || !Same(hit.Long, cur.Long) || !Same(hit.Tie, cur.Tie) ||
                        !SameShape(hit, src)) continue;
                    return cand;
                }
                // The name is taken by a section that ReadFrame cannot read, so it is skipped and
                // never overwritten.
                if (Exists(sap, cand))   // خام/نوعِ دیگر → هرگز دستکاری نکن
                    continue;
                // If Build fails, the requested name is returned, so the object keeps the target's
                // own material.
                return Build(sap, cand, cur, src, newSection) ? cand : newSection;
            }
            return newSection;
        }
        catch { return newSection; }
    }

    /// <summary>همان تعمیر برای مقاطعِ پوسته‌ای (PropArea).</summary>
    public static string Area(cSapModel sap, string area, string newProp)
    {
        try
        {
            if (sap == null || string.IsNullOrEmpty(newProp)) return newProp;
            string oldName = "";
            if (sap.AreaObj.GetProperty(area, ref oldName) != 0 ||
                string.IsNullOrEmpty(oldName) || string.Equals(oldName, newProp, StringComparison.OrdinalIgnoreCase))
                return newProp;
            // col, patt and plat are shared scratch outputs, overwritten by each GetWall call and
            // not compared.
            eWallPropType t1 = eWallPropType.Specified, t2 = eWallPropType.Specified;
            eShellType s1 = eShellType.ShellThin, s2 = eShellType.ShellThin;
            string oldMat = "", tmpMat = "";
            string patt = "", plat = "";
            double th1 = 0, th2 = 0;
            int col = 0;
            // Both the current and the target property must read as walls; otherwise the target is
            // returned unchanged.
            if (sap.PropArea.GetWall(oldName, ref t1, ref s1, ref oldMat, ref th1, ref col, ref patt, ref plat) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref t2, ref s2, ref tmpMat, ref th2, ref col, ref patt, ref plat) != 0) return newProp;
            if (Same(oldMat, tmpMat)) return newProp;   // همان را که بود
            string want = newProp + "-" + Clean(oldMat);
            for (int n = 1; n < 50; n++)
            {
                string cand = n == 1 ? want : want + "-" + n;
                eWallPropType ct = eWallPropType.Specified;
                eShellType cs = eShellType.ShellThin;
                string cm = "";
                double cth = 0;
                // An existing candidate is reused only if its material is the old one and its
                // thickness (within 1e-9) and shell type equal the target's; the wall type is not
                // compared.
                if (sap.PropArea.GetWall(cand, ref ct, ref cs, ref cm, ref cth, ref col, ref patt, ref plat) == 0)
                {
                    if (!Same(cm, oldMat) || Math.Abs(cth - th2) >= 1e-9 || cs != s2) continue;
                    return cand;
                }
                // Creates the candidate with the target's wall type, shell type and thickness but
                // the object's old material, using color -1. If this fails, the target name is
                // returned.
                if (sap.PropArea.SetWall(cand, t2, s2, oldMat, th2, -1, "brarovel — مصالحِ " + oldMat, "") != 0) return newProp;
                // ضرایبِ اصلاحِ همان مبنا
                double[] m = null;
                // Modifiers are copied from the target only when they can be read; the result of
                // SetModifiers is not checked.
                if (sap.PropArea.GetModifiers(newProp, ref m) == 0 && m != null) sap.PropArea.SetModifiers(cand, ref m);
                return cand;
            }
            return newProp;
        }
        catch { return newProp; }
    }

    /// <summary>
    /// Values read by ReadFrame. The Column fields come from GetRebarColumn and the Beam fields
    /// from GetRebarBeam, and any instance that is returned has exactly one of Column or Beam set.
    /// </summary>
    private class FrameDef
    {
        public string Mat = "", Long = "", Tie = "";
        public string Bar = "", TieBar = "";
        public bool Round, Column, Beam;
        public double T3, T2, Cover, TieSp;
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public bool Design;
        public double CTop, CBot, ATL, ATR, ABL, ABR;
    }

    /// <summary>مشخصاتِ یک مقطعِ مستطیلی یا دایره‌ای با میلگردِ ستون یا تیر؛ در غیرِ این صورت null.</summary>
    private static FrameDef ReadFrame(cSapModel sap, string name)
    {
        eFramePropType t = eFramePropType.Rectangular;
        // An unreadable type, or any type other than circle or rectangle, yields null.
        if (sap.PropFrame.GetTypeOAPI(name, ref t) != 0) return null;
        var f = new FrameDef();
        string mod = "", suf = "", no = "";
        int col = 0;
        if (t == eFramePropType.Circle)
        {
            f.Round = true;
            if (sap.PropFrame.GetCircle(name, ref mod, ref f.Mat, ref f.T3, ref col, ref suf, ref no) != 0) return null;
            // Setting T2 to the diameter lets SameShape compare T2 the same way for round and
            // rectangular sections.
            f.T2 = f.T3;
        }
        else if (t == eFramePropType.Rectangular)
        {
            if (sap.PropFrame.GetRectangle(name, ref mod, ref f.Mat, ref f.T3, ref f.T2, ref col, ref suf, ref no) != 0) return null;
        }
        else return null;
        int kind = 0;
        // Kind 1 is read with GetRebarColumn and kind 2 with GetRebarBeam. Any other kind, or a
        // failed read, makes the section null.
        if (sap.PropFrame.GetTypeRebar(name, ref kind) != 0) return null;
        if (kind == 1 && sap.PropFrame.GetRebarColumn(name,
            ref f.Long, ref f.Tie, ref f.Pattern, ref f.Confine, ref f.Cover,
            ref f.NC, ref f.N3, ref f.N2, ref f.Bar, ref f.TieBar, ref f.TieSp,
            ref f.Legs2, ref f.Legs3, ref f.Design) == 0) f.Column = true;
        else if (kind == 2 && sap.PropFrame.GetRebarBeam(name,
            ref f.Long, ref f.Tie, ref f.CTop, ref f.CBot, ref f.ATL, ref f.ATR, ref f.ABL, ref f.ABR) == 0) f.Beam = true;
        else return null;
        return f;
    }

    /// <summary>
    /// Uses the target's geometry, bar layout, cover and modifiers, but the current concrete
    /// material. Rebar materials also come from the current section, falling back to the target's
    /// when the current one is empty.
    /// </summary>
    private static bool Build(cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        string mat = cur.Mat;
        string tag = "brarovel — " + srcName + " با مصالحِ " + mat;
        int rc = src.Round
            ? sap.PropFrame.SetCircle(name, mat, src.T3, -1, tag, "")
            : sap.PropFrame.SetRectangle(name, mat, src.T3, src.T2, -1, tag, "");
        if (rc != 0) return false;
        string geomLong = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long;
        string geomTie = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        // When the target has no tie bar, a bar of about 10 mm is looked up with BarNamed.
        string geomTieBar = string.IsNullOrEmpty(src.TieBar) ? BarNamed(sap, "10") : src.TieBar;
        // A Confine value of 0 or less is passed as 1.
        int grade = src.Confine > 0 ? src.Confine : 1;
        rc = src.Column
            ? sap.PropFrame.SetRebarColumn(name, geomLong, geomTie, src.Pattern, grade, src.Cover,
                src.NC, src.N3, src.N2, src.Bar, geomTieBar, src.TieSp, src.Legs2, src.Legs3, src.Design)
            : sap.PropFrame.SetRebarBeam(name, geomLong, geomTie, src.CTop, src.CBot, src.ATL, src.ATR, src.ABL, src.ABR);
        if (rc != 0) return false;
        double[] mult = null;
        if (sap.PropFrame.GetModifiers(srcName, ref mult) == 0 && mult != null)
            sap.PropFrame.SetModifiers(name, ref mult);
        return true;
    }

    /// <summary>هندسهٔ مقطع و چیدمانِ میلگرد در دو مقطع یکی است.</summary>
    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // Uses a relative tolerance of 1e-6 with a floor of 1. Example: 500 and 500.0004 differ by
        // 0.0004, which is within 1e-6 × 500 = 0.0005, so they count as equal.
        Func<double, double, bool> eq = (p, q) =>
            Math.Abs(p - q) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(p), Math.Abs(q)));
        if (x.Round != y.Round || x.Column != y.Column ||
            !eq(x.T3, y.T3) || !eq(x.T2, y.T2)) return false;
        if (x.Column)
            return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2 &&
                Same(x.Bar, y.Bar) && Same(x.TieBar, y.TieBar) &&
                eq(x.Cover, y.Cover) && eq(x.TieSp, y.TieSp) &&
                x.Legs2 == y.Legs2 && x.Legs3 == y.Legs3 && x.Design == y.Design;
        // For beam sections, only the top and bottom cover are compared; the four corner areas are
        // not.
        return eq(x.CTop, y.CTop) && eq(x.CBot, y.CBot);
    }

    /// <summary>
    /// Finds a rebar whose diameter is within 0.5 mm of 10. A diameter above 1 is taken as mm,
    /// otherwise as metres × 1000, and the value is also tried as inches × 25.4. The exact name
    /// ranks first, name+"d" second and any other third, with the first hit kept among equal ranks.
    /// Example: a bar of 0.375 in (9.525 mm, rank 2) loses to one named "10d" (rank 1). If nothing
    /// matches, the wanted name itself is returned.
    /// </summary>
    private static string BarNamed(cSapModel sap, string want)
    {
        int n = 0;
        string[] names = null;
        sap.PropRebar.GetNameList(ref n, ref names);
        double area = 0, diam = 0;
        string hit = null;
        int best = 9;
        foreach (string nm in names ?? new string[0])
        {
            if (sap.PropRebar.GetRebarProps(nm, ref area, ref diam) != 0 || area <= 0) continue;
            double mm = diam > 1 ? diam : diam * 1000.0;
            if (Math.Abs(mm - 10.0) > 0.5 && Math.Abs(diam * 25.4 - 10.0) > 0.5) continue;
            string t = nm.Trim();
            int pri = t == want ? 0 : (string.Equals(t, want + "d", StringComparison.OrdinalIgnoreCase) ? 1 : 2);
            if (pri < best) { best = pri; hit = nm; }
        }
        return hit ?? want;
    }

    /// <summary>
    /// True for a frame section of any type, including types that ReadFrame rejects.
    /// </summary>
    private static bool Exists(cSapModel sap, string name)
    {
        eFramePropType t = eFramePropType.Rectangular;
        return sap.PropFrame.GetTypeOAPI(name, ref t) == 0;
    }

    private static bool Same(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Clean(string s)
    {
        var sb = new StringBuilder();
        string v = (s ?? "").Trim();
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            else sb.Append('_');
        }
        // An empty or whitespace material yields "MAT", so the derived name never ends in a bare
        // dash.
        return sb.Length == 0 ? "MAT" : sb.ToString();
    }
}
