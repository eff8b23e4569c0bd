/*
 * Keeps a member's old material when a new frame section or wall property is assigned to it. Frame
 * reads the frame's current section and the proposed one. If both are rectangular or circular,
 * carry the same kind of rebar (column or beam), and differ in concrete, longitudinal or tie
 * material, it returns a name built from the new section plus the old material. That name points
 * to an existing matching section or to one created with the new shape and rebar layout and the
 * old materials. Area does the same for wall properties. Any failure returns the proposed name
 * unchanged.
 */
using System;
using System.Text;
using ETABSv1;

/// <summary>
/// مصالحِ هر عضو: طراحِ ایتبس هر مقطعی را جایگزین می‌کند.
/// اگر مصالحِ مقطعِ جدید با مقطعِ قبلی فرق داشت،
/// یک نامِ مستقل با همان شکل و مصالحِ قبلی می‌سازد.
/// </summary>
public static class MaterialGuard
{
    /// <summary>
    /// Rebar type codes as returned by GetTypeRebar; any other code makes ReadFrame return null.
    /// </summary>
    private const int RebarColumn = 1;
    private const int RebarBeam = 2;

    /// <summary>
    /// Snapshot of one section; Pattern through Design are filled only for column rebar, and CTop
    /// through ABR only for beam rebar.
    /// </summary>
    private class FrameDef
    {
        public bool Round, Column, Beam;
        public double T3, T2;
        public string Mat = "", Long = "", Tie = "", Bar = "", TieBar = "";
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public double Cover, TieSp;
        public bool Design;
        public double CTop, CBot, ATL, ATR, ABL, ABR;
    }

    public static string Frame(cSapModel sap, string frame, string newSection)
    {
        try
        {
            string oldSection = "", auto = "";
            // Returns the proposed name at once if there is no model, the new name is empty, the
            // current section can't be read or is empty, or it equals the new one ignoring case.
            if (sap == null || string.IsNullOrEmpty(newSection) ||
                sap.FrameObj.GetSection(frame, ref oldSection, ref auto) != 0 ||
                string.IsNullOrEmpty(oldSection) ||
                string.Equals(oldSection, newSection, StringComparison.OrdinalIgnoreCase)) return newSection;

            FrameDef a = ReadFrame(sap, oldSection), b = ReadFrame(sap, newSection);
            // Both sections must be readable and of the same rebar kind; a column-to-beam change
            // passes through untouched.
            if (a == null || b == null || a.Column != b.Column || a.Beam != b.Beam) return newSection;
            if (Same(a.Mat, b.Mat) && Same(a.Long, b.Long) && Same(a.Tie, b.Tie)) return newSection;

            // نامِ تازه = مقطعِ جدید + مصالحِ قبلی؛ اگر از قبل با همان مصالح و شکل بود دوباره استفاده می‌شود.
            string baseName = newSection + "-" + Clean(a.Mat);
            for (int i = 1; i < 50; i++)
            {
                string candidate = i == 1 ? baseName : baseName + "-" + i;
                FrameDef existing = ReadFrame(sap, candidate);
                // An existing candidate is reused only if its materials match the old section and
                // its shape and rebar match the new one; otherwise the next suffix is tried.
                if (existing != null)
                {
                    if (Same(existing.Mat, a.Mat) && Same(existing.Long, a.Long) &&
                        Same(existing.Tie, a.Tie) && SameShape(existing, b)) return candidate;
                    continue;
                }
                // A name held by a section ReadFrame can't read, such as another shape, is also
                // skipped; a free name is created, and if Build fails the proposed name is used.
                if (!Exists(sap, candidate))
                    return Build(sap, candidate, a, b, newSection) ? candidate : newSection;
            }
            return newSection;
        }
        catch { return newSection; }
    }

    public static string Area(cSapModel sap, string area, string newProp)
    {
        try
        {
            string oldProp = "";
            if (sap == null || string.IsNullOrEmpty(newProp) || sap.AreaObj.GetProperty(area, ref oldProp) != 0 ||
                string.IsNullOrEmpty(oldProp) || string.Equals(oldProp, newProp, StringComparison.OrdinalIgnoreCase)) return newProp;
            eWallPropType ot = default(eWallPropType), nt = default(eWallPropType);
            eShellType os = default(eShellType), ns = default(eShellType);
            string om = "", nm = "", nd = "", ni = "";
            // color, nd and ni are scratch outputs shared by every GetWall call below.
            double oth = 0, nth = 0; int color = 0;
            if (sap.PropArea.GetWall(oldProp, ref ot, ref os, ref om, ref oth, ref color, ref nd, ref ni) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref nt, ref ns, ref nm, ref nth, ref color, ref nd, ref ni) != 0) return newProp;
            // Wall properties differ here only by material; type, shell and thickness are taken
            // from the new property.
            if (Same(om, nm)) return newProp;
            string baseName = newProp + "-" + Clean(om);
            for (int i = 1; i < 50; i++)
            {
                string candidate = i == 1 ? baseName : baseName + "-" + i;
                eWallPropType ct = default(eWallPropType); eShellType cs = default(eShellType);
                string cm = ""; double cth = 0;
                if (sap.PropArea.GetWall(candidate, ref ct, ref cs, ref cm, ref cth, ref color, ref nd, ref ni) == 0)
                {
                    // A candidate wall is reused only if it has the old material, the new
                    // thickness within 1e-9 and the new shell type.
                    if (Same(cm, om) && Math.Abs(cth - nth) < 1e-9 && cs == ns) return candidate;
                    continue;
                }
                // Creates the wall with the new type, shell and thickness but the old material,
                // then copies modifiers from the new property.
                int ret = sap.PropArea.SetWall(candidate, nt, ns, om, nth, -1, "brarovel — مصالحِ " + om, "");
                if (ret != 0) return newProp;
                double[] mods = null;
                if (sap.PropArea.GetModifiers(newProp, ref mods) == 0 && mods != null) sap.PropArea.SetModifiers(candidate, ref mods);
                return candidate;
            }
            return newProp;
        }
        catch { return newProp; }
    }

    private static FrameDef ReadFrame(cSapModel sap, string name)
    {
        eFramePropType type = eFramePropType.Rectangular;
        // Only circular and rectangular sections are described; any other type, or any failed
        // read, yields null.
        if (sap.PropFrame.GetTypeOAPI(name, ref type) != 0) return null;
        FrameDef d = new FrameDef();
        string file = "", notes = "", guid = "";
        int color = 0;
        if (type == eFramePropType.Circle)
        {
            d.Round = true;
            if (sap.PropFrame.GetCircle(name, ref file, ref d.Mat, ref d.T3, ref color, ref notes, ref guid) != 0) return null;
            // A circle's diameter is copied into T2 so that SameShape can compare both dimensions
            // the same way for every shape.
            d.T2 = d.T3;
        }
        else if (type == eFramePropType.Rectangular)
        {
            if (sap.PropFrame.GetRectangle(name, ref file, ref d.Mat, ref d.T3, ref d.T2, ref color, ref notes, ref guid) != 0) return null;
        }
        else return null;
        int rt = 0;
        if (sap.PropFrame.GetTypeRebar(name, ref rt) != 0) return null;
        if (rt == RebarColumn)
        {
            if (sap.PropFrame.GetRebarColumn(name, ref d.Long, ref d.Tie, ref d.Pattern, ref d.Confine, ref d.Cover,
                ref d.NC, ref d.N3, ref d.N2, ref d.Bar, ref d.TieBar, ref d.TieSp, ref d.Legs2, ref d.Legs3, ref d.Design) != 0) return null;
            d.Column = true;
        }
        else if (rt == RebarBeam)
        {
            if (sap.PropFrame.GetRebarBeam(name, ref d.Long, ref d.Tie, ref d.CTop, ref d.CBot,
                ref d.ATL, ref d.ATR, ref d.ABL, ref d.ABR) != 0) return null;
            d.Beam = true;
        }
        else return null;
        return d;
    }

    /// <summary>
    /// Shape and rebar layout come from src (the new section), and materials come from cur (the old
    /// one). Empty rebar materials on cur fall back to src's, a missing tie bar falls back to
    /// Bar10, and a confinement value of zero or less becomes 1. Modifiers are copied from the new
    /// section.
    /// </summary>
    private static bool Build(cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        string notes = "brarovel — " + srcName + " با مصالحِ " + cur.Mat;
        int ret = src.Round ? sap.PropFrame.SetCircle(name, cur.Mat, src.T3, -1, notes, "")
                            : sap.PropFrame.SetRectangle(name, cur.Mat, src.T3, src.T2, -1, notes, "");
        if (ret != 0) return false;
        string main = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long;
        string tie = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        string tieBar = string.IsNullOrEmpty(src.TieBar) ? Bar10(sap) : src.TieBar;
        int confine = src.Confine > 0 ? src.Confine : 1;
        ret = src.Column
            ? sap.PropFrame.SetRebarColumn(name, main, tie, src.Pattern, confine, src.Cover, src.NC, src.N3, src.N2, src.Bar, tieBar, src.TieSp, src.Legs2, src.Legs3, src.Design)
            : sap.PropFrame.SetRebarBeam(name, main, tie, src.CTop, src.CBot, src.ATL, src.ATR, src.ABL, src.ABR);
        if (ret != 0) return false;
        double[] mods = null;
        if (sap.PropFrame.GetModifiers(srcName, ref mods) == 0 && mods != null) sap.PropFrame.SetModifiers(name, ref mods);
        return true;
    }

    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // Relative tolerance with a floor of 1: for 0.5 against 0.5000004 the difference 4e-7 is
        // within 1e-6, so they are equal; for 400 against 400.001 the allowance is 4e-4, so they
        // are different.
        Func<double, double, bool> near = (a, b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        if (x.Round != y.Round || x.Column != y.Column || !near(x.T3, y.T3) || !near(x.T2, y.T2)) return false;
        // Columns compare the full layout; beams compare only the top and bottom covers, and
        // materials are checked by the caller.
        if (x.Column) return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2
            && Same(x.Bar, y.Bar) && Same(x.TieBar, y.TieBar) && near(x.Cover, y.Cover) && near(x.TieSp, y.TieSp)
            && x.Legs2 == y.Legs2 && x.Legs3 == y.Legs3 && x.Design == y.Design;
        return near(x.CTop, y.CTop) && near(x.CBot, y.CBot);
    }

    /// <summary>
    /// Picks a rebar of about 10 mm, preferring the name "10", then "10d", then the first other
    /// match, and falls back to the name "10".
    /// </summary>
    private static string Bar10(cSapModel sap)
    {
        int n = 0; string[] names = null;
        double a = 0, d = 0;
        sap.PropRebar.GetNameList(ref n, ref names);
        string best = null; int rank = 9;
        foreach (string raw in names ?? new string[0])
        {
            if (sap.PropRebar.GetRebarProps(raw, ref a, ref d) != 0 || a <= 0) continue;
            // Diameters above 1 are read as millimetres and others as metres; a diameter of 0.394
            // fails this test but passes the inch test, since 0.394 × 25.4 ≈ 10.01.
            double mm = d > 1 ? d : d * 1000;
            if (Math.Abs(mm - 10) > .5 && Math.Abs(d * 25.4 - 10) > .5) continue;
            string t = raw.Trim();
            int r = t == "10" ? 0 : (string.Equals(t, "10d", StringComparison.OrdinalIgnoreCase) ? 1 : 2);
            if (r < rank) { rank = r; best = raw; }
        }
        return best ?? "10";
    }

    private static bool Exists(cSapModel sap, string name)
    {
        eFramePropType type = eFramePropType.Rectangular;
        // True for any frame property type, so shapes that ReadFrame rejects still count as taken.
        return sap.PropFrame.GetTypeOAPI(name, ref type) == 0;
    }
    /// <summary>
    /// Treats null as empty, trims, and ignores case.
    /// </summary>
    private static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
    private static string Clean(string s)
    {
        StringBuilder sb = new StringBuilder(); s = (s ?? "").Trim();
        // Characters other than letters, digits, '-' and '_' become '_'; an empty material gives
        // "MAT".
        foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length == 0 ? "MAT" : sb.ToString();
    }
}
