/*
 * Returns the section or property name to assign when a frame or wall is switched to a new one, so
 * the member keeps the concrete and rebar materials it has now. Frame reads the current and the
 * new section through ReadFrame, which supports only circular or rectangular sections with column
 * or beam rebar. If the materials differ, Frame searches the names newSection-material, then -2 up
 * to -49. It reuses a candidate whose materials and shape already match; otherwise Build copies
 * the new section's geometry, rebar layout and modifiers but uses the current materials. Area does
 * the same for wall properties, and any unsupported case, failure or exception returns the
 * requested name unchanged.
 */
using System;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// حفظِ مصالحِ مقطعِ موجود هنگامِ تعویضِ مقطعِ قاب یا دیوار (API مستقیمِ ETABS).
///
/// اگر مصالح یا میلگردِ مقطعِ فعلیِ عضو با مقطعِ تازه فرق کند، مقطعی با نامِ تازه
/// (نامِ مقطع + نامِ مصالح) از روی مقطعِ تازه ساخته و مصالحِ مقطعِ فعلی در آن
/// گذاشته می‌شود؛ نامِ برگشتی همان است که باید به عضو داده شود.
/// </summary>
public static class MaterialGuard
{
    /// <summary>
    /// The fields mirror the out parameters of the section and rebar getters; exactly one of Column
    /// or Beam is set, depending on which rebar getter succeeded.
    /// </summary>
    private class FrameDef
    {
        public string Mat = "", Long = "", Tie = "", Bar = "", TieBar = "";
        public bool Round;
        public double T3, T2, CTop, CBot, ATL, ATR, ABL, ABR;
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public double Cover, TieSp;
        public bool Design, Column, Beam;
    }

    public static string Frame(cSapModel sap, string frame, string newSection)
    {
        try
        {
            var cur = "";
            var sAuto = "";
            // A null model, an empty target, an unreadable or empty current section, or a target
            // equal to the current one ignoring case needs no substitution.
            if (sap == null || string.IsNullOrEmpty(newSection)
                || sap.FrameObj.GetSection(frame, ref cur, ref sAuto) != 0
                || string.IsNullOrEmpty(cur)
                || string.Equals(cur, newSection, StringComparison.OrdinalIgnoreCase))
                return newSection;

            var c = ReadFrame(sap, cur);
            var d = ReadFrame(sap, newSection);
            // Both sections must carry the same kind of rebar; a column section swapped for a beam
            // section passes through unchanged.
            if (c == null || d == null || c.Column != d.Column || c.Beam != d.Beam)
                return newSection;
            // Matching concrete, longitudinal and tie materials leave nothing to preserve.
            if (Same(c.Mat, d.Mat) && Same(c.Long, d.Long) && Same(c.Tie, d.Tie))
                return newSection;

            // A new section "C40x40" with current material "C25 Mpa" gives the base name
            // "C40x40-C25_Mpa", and later candidates "C40x40-C25_Mpa-2" and so on.
            var baseName = newSection + "-" + Clean(c.Mat);
            for (int k = 1; k < 50; k++)
            {
                var cand = k == 1 ? baseName : baseName + "-" + k;
                // An existing candidate is reused only when its materials equal the current ones
                // and its shape equals the new section; otherwise the next suffix is tried.
                var e = ReadFrame(sap, cand);
                if (e != null)
                {
                    // همین مصالح و همان شکل → همین مقطع.
                    if (Same(e.Mat, c.Mat) && Same(e.Long, c.Long) && Same(e.Tie, c.Tie)
                        && SameShape(e, d))
                        return cand;
                    continue; // همین نام، مصالح/میلگردِ دیگر دارد ← بعدی
                }
                // A name that exists but is not a readable circle or rectangle with rebar cannot
                // be compared, so it is skipped rather than overwritten.
                if (Exists(sap, cand))
                    continue;                     // نامِ گرفته‌شده با مقطعِ ناخواندنی ← بعدی
                return Build(sap, cand, c, d, newSection) ? cand : newSection;
            }
            // Once all 49 candidate names are taken by non-matching sections, the requested
            // section is returned.
            return newSection;
        }
        catch { return newSection; }
    }

    /// <summary>خواندنِ مقطعِ دایره/مستطیل و میلگردش؛ در غیرِ این صورت null.</summary>
    private static FrameDef ReadFrame(cSapModel sap, string name)
    {
        var pt = eFramePropType.Rectangular;
        // Only Circle and Rectangular types are read; every other type, or a failed type query,
        // returns null.
        if (sap.PropFrame.GetTypeOAPI(name, ref pt) != 0) return null;
        var d = new FrameDef();
        var mat = ""; var notes = ""; var guid = ""; int color = 0;
        if (pt == eFramePropType.Circle)
        {
            d.Round = true;
            if (sap.PropFrame.GetCircle(name, ref mat, ref d.Mat, ref d.T3, ref color,
                ref notes, ref guid) != 0) return null;
            // A circle stores its diameter in both T3 and T2, so SameShape can compare both
            // dimensions uniformly.
            d.T2 = d.T3;
        }
        else if (pt == eFramePropType.Rectangular)
        {
            if (sap.PropFrame.GetRectangle(name, ref mat, ref d.Mat, ref d.T3, ref d.T2,
                ref color, ref notes, ref guid) != 0) return null;
        }
        else return null;

        int rebar = 0;
        // A rebar type of 1 is read as column rebar and 2 as beam rebar; any other value, or a
        // failing rebar getter, returns null.
        if (sap.PropFrame.GetTypeRebar(name, ref rebar) != 0) return null;
        if (rebar == 1 && sap.PropFrame.GetRebarColumn(name, ref d.Long, ref d.Tie, ref d.Pattern,
            ref d.Confine, ref d.Cover, ref d.NC, ref d.N3, ref d.N2, ref d.Bar, ref d.TieBar,
            ref d.TieSp, ref d.Legs2, ref d.Legs3, ref d.Design) == 0) d.Column = true;
        else if (rebar == 2 && sap.PropFrame.GetRebarBeam(name, ref d.Long, ref d.Tie, ref d.CTop,
            ref d.CBot, ref d.ATL, ref d.ATR, ref d.ABL, ref d.ABR) == 0) d.Beam = true;
        else return null;
        return d;
    }

    /// <summary>مقطعِ تازه: ابعاد و آرایشِ میلگرد از مقطعِ تازه، مصالح از مقطعِ فعلی.</summary>
    private static bool Build(cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        var notes = "brarovel — " + srcName + " با مصالحِ " + cur.Mat;
        // Dimensions come from the new section and the concrete comes from the current one; -1 is
        // passed as the colour argument.
        bool ok = src.Round
            ? sap.PropFrame.SetCircle(name, cur.Mat, src.T3, -1, notes, "") == 0
            : sap.PropFrame.SetRectangle(name, cur.Mat, src.T3, src.T2, -1, notes, "") == 0;
        if (!ok) return false;

        // مصالحِ میلگردِ مقطعِ فعلی برتر است
        string longB = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long;
        string tieB = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        // If the new section has no tie size, Bar10 picks one, and a confinement value that is not
        // positive is replaced with 1.
        string tieSz = string.IsNullOrEmpty(src.TieBar) ? Bar10(sap) : src.TieBar;
        int confine = src.Confine > 0 ? src.Confine : 1;
        ok = src.Column
            ? sap.PropFrame.SetRebarColumn(name, longB, tieB, src.Pattern, confine, src.Cover,
                src.NC, src.N3, src.N2, src.Bar, tieSz, src.TieSp, src.Legs2, src.Legs3, src.Design) == 0
            : sap.PropFrame.SetRebarBeam(name, longB, tieB, src.CTop, src.CBot,
                src.ATL, src.ATR, src.ABL, src.ABR) == 0;
        if (!ok) return false;

        // ضریب‌های اصلاحِ مقطع را هم نسخه بردار
        double[] mod = null;
        // Modifiers are copied from the new section; if they cannot be read, Build still reports
        // success.
        if (sap.PropFrame.GetModifiers(srcName, ref mod) == 0 && mod != null)
            sap.PropFrame.SetModifiers(name, ref mod);
        return true;
    }

    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // The tolerance is relative above 1 and absolute below it: 500 and 500.0004 differ by
        // 0.0004, which is within 0.0005, so they count as equal.
        Func<double, double, bool> fe = (a, b) =>
            Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
        if (x.Round != y.Round || x.Column != y.Column || !fe(x.T3, y.T3) || !fe(x.T2, y.T2)) return false;
        if (x.Column)
            return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2
                && Same(x.Bar, y.Bar) && Same(x.TieBar, y.TieBar) && fe(x.Cover, y.Cover)
                && fe(x.TieSp, y.TieSp) && x.Legs2 == y.Legs2 && x.Legs3 == y.Legs3 && x.Design == y.Design;
        // For beam sections only the top and bottom covers are compared, not the corner rebar
        // areas.
        return fe(x.CTop, y.CTop) && fe(x.CBot, y.CBot);
    }

    private static string Bar10(cSapModel sap)
    {
        int n = 0; string[] names = null;
        sap.PropRebar.GetNameList(ref n, ref names);
        string best = null; int bestRank = 9;
        foreach (var b in names ?? new string[0])
        {
            double a = 0, d = 0;
            if (sap.PropRebar.GetRebarProps(b, ref a, ref d) != 0 || a <= 0) continue;
            // A diameter above 1 is taken as millimetres and otherwise as metres; it is also tried
            // as inches, so 0.394 × 25.4 ≈ 10.0 matches.
            bool ten = Math.Abs((d > 1 ? d : d * 1000) - 10.0) <= 0.5   // به میلی‌متر تبدیل شده: 10
                    || Math.Abs(d * 25.4 - 10.0) <= 0.5;                // یا قطر به اینچ
            if (!ten) continue;
            var t = b.Trim();
            // A bar named exactly "10" outranks "10d", which outranks any other name; on a tie the
            // first one found is kept.
            int rank = t == "10" ? 0 : string.Equals(t, "10d", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            if (rank < bestRank) { bestRank = rank; best = b; }
        }
        // If no bar of about 10 mm is found, the literal name "10" is returned.
        return best ?? "10";
    }

    private static bool Exists(cSapModel sap, string name)
    {
        var pt = eFramePropType.Rectangular;
        return sap.PropFrame.GetTypeOAPI(name, ref pt) == 0;
    }

    private static bool Same(string a, string b)
    {
        // Null is treated as empty, and the comparison trims whitespace and ignores case.
        return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// همین کار برای دیوار: اگر مصالحِ پراپرتیِ فعلی با پراپرتیِ تازه فرق کند، پراپرتیِ
    /// تازه‌ای با نوع، پوسته و ضخامتِ پراپرتیِ تازه و مصالحِ فعلی ساخته می‌شود.
    /// </summary>
    public static string Area(cSapModel sap, string area, string newProp)
    {
        try
        {
            string cur = "";
            if (sap == null || string.IsNullOrEmpty(newProp)
                || sap.AreaObj.GetProperty(area, ref cur) != 0
                || string.IsNullOrEmpty(cur)
                || string.Equals(cur, newProp, StringComparison.OrdinalIgnoreCase))
                return newProp;

            var type = default(eWallPropType);
            var curType = default(eWallPropType);
            var shell = default(eShellType);
            var curShell = default(eShellType);
            string curMat = "", newMat = "", notes = "", guid = "";
            double thick = 0, newThick = 0;
            int color = 0;
            if (sap.PropArea.GetWall(cur, ref curType, ref curShell, ref curMat,
                    ref thick, ref color, ref notes, ref guid) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref type, ref shell, ref newMat,
                    ref newThick, ref color, ref notes, ref guid) != 0) return newProp;
            // Only the wall material decides whether a substitute is needed; thickness and shell
            // type always come from the new property.
            if (Same(curMat, newMat)) return newProp;

            var baseName = newProp + "-" + Clean(curMat);
            for (int k = 1; k < 50; k++)
            {
                var cand = k == 1 ? baseName : baseName + "-" + k;
                var t = default(eWallPropType);
                var sh = default(eShellType);
                string m = "";
                double th = 0;
                if (sap.PropArea.GetWall(cand, ref t, ref sh, ref m, ref th, ref color,
                        ref notes, ref guid) == 0)
                {
                    // An existing candidate is reused when its material equals the current one,
                    // its thickness equals the new thickness and its shell type matches; the wall
                    // type is not compared.
                    if (Same(m, curMat) && Math.Abs(th - newThick) < 1e-9 && sh == shell)
                        return cand;
                    continue;
                }
                // The first free name is created with the new property's wall type, shell type and
                // thickness but the current material; if creation fails, the requested property is
                // returned.
                if (sap.PropArea.SetWall(cand, type, shell, curMat, newThick, -1,
                        "brarovel — مصالحِ " + curMat, "") != 0)
                    return newProp;
                double[] mod = null;
                // Modifiers are copied from the new property only when they can be read.
                if (sap.PropArea.GetModifiers(newProp, ref mod) == 0 && mod != null)
                    sap.PropArea.SetModifiers(cand, ref mod);
                return cand;
            }
            return newProp;
        }
        catch { return newProp; }
    }

    private static string Clean(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in (s ?? "").Trim())
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        // A null or blank material name yields "MAT", so the suffix is never empty.
        return sb.Length == 0 ? "MAT" : sb.ToString();
    }
}
