/*
 * Gives every beam on one straight plan line of a storey a single section, sized to the largest
 * width and the largest depth found on that line. Unify reads the members through Read and groups
 * them with Groups. For each line it asks SectionFor for a section of the target size, based on
 * the deepest member's own section, and assigns that section to every member that differs. Read
 * keeps only level members with rectangular sections. Groups keys members by storey, angle and
 * offset, and hangs lone diagonal members on a touching axial line. SectionFor reuses an existing
 * section, finds a matching one or creates a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

// Depth consistency along a line of beams.
//
// Every member that lies on one straight line in a storey is given the section of the deepest
// (then widest) member on that line.
public static class BeamLines
{
    /// <summary>
    /// On unless the variable is exactly "0"; an unset variable leaves it on.
    /// </summary>
    public static bool On => Environment.GetEnvironmentVariable("PACK_BEAM_LINES") != "0";

    /// <summary>
    /// Returns the number of members moved and adds their names to changedOut. A null touched
    /// considers every line, and an empty one returns 0 at once. Otherwise a line is handled only
    /// if it holds a touched name (ignoring case), and then all of its members may move.
    /// </summary>
    public static int Unify(ControlContext ctx, cSapModel sap, IEnumerable<string> touched, List<string> changedOut = null)
    {
        if (!On || sap == null) return 0;
        var want = touched == null ? null : new HashSet<string>(touched, StringComparer.OrdinalIgnoreCase);
        if (want != null && want.Count == 0) return 0;

        // All sizes below are in mm. The caller's units are restored in finally even after an
        // exception, and in that case the count reached so far is returned.
        eUnits prev = sap.GetPresentUnits();
        int changed = 0;
        try
        {
            sap.SetPresentUnits(eUnits.N_mm_C);
            sap.SetModelIsLocked(false);

            var beams = Read(sap);

            foreach (var line in Groups(beams))
            {
                if (want != null && !line.Any(b => want.Contains(b.Name))) continue;

                // The two maxima are taken separately, so a line of 300×500 and 400×450 targets
                // 400×500. Lines whose members are all within 0.5 mm of both maxima are skipped.
                double W = line.Max(b => b.W), H = line.Max(b => b.H);
                if (line.All(b => Math.Abs(b.W - W) < 0.5 && Math.Abs(b.H - H) < 0.5)) continue;

                // The section to use: the deepest member's own.
                var top = line.OrderByDescending(b => b.H).ThenByDescending(b => b.W).First();
                // The deepest member's section supplies the material, and for a new section also
                // the rebar and modifiers. On null the line is left as it is.
                string target = SectionFor(sap, top.Sec, W, H);
                if (target == null)
                {
                    ctx.Log("   ⚠ هم\u200Cتیپی: مقطعِ " + (W / 10.0).ToString("0") + "×" + (H / 10.0).ToString("0") + " برای خطِ " + top.Story + " ساخته نشد");
                    continue;
                }

                foreach (var b in line)
                {
                    if (Math.Abs(b.W - W) < 0.5 && Math.Abs(b.H - H) < 0.5) continue;
                    // A non-zero return is logged, and the member is neither counted nor added to
                    // changedOut.
                    int r = sap.FrameObj.SetSection(b.Name, MaterialGuard.Frame(sap, b.Name, target), eItemType.Objects, 0, 0);
                    if (r != 0) { ctx.Log("   ❌ هم\u200Cتیپی: SetSection " + b.Name); continue; }
                    ctx.Log("   ↔ هم\u200Cتیپی: " + b.Name + "/" + b.Story + " " + b.Sec + " → " + target + " (خطِ تیرِ بزرگ\u200Cشده)");
                    changed++;
                    if (changedOut != null) changedOut.Add(b.Name);
                }
            }
            if (changed > 0) ctx.Log("↔ هم\u200Cتیپیِ مقطعِ تیرها: " + changed + " تیر به مقطعِ خطِ خود رفت");
        }
        catch (Exception ex) { ctx.Log("⚠ هم\u200Cتیپیِ تیرها انجام نشد: " + ex.Message); }
        finally { try { sap.SetPresentUnits(prev); } catch { } }
        return changed;
    }

    /// <summary>
    /// A level member: ends in mm, W and H the section width and depth in mm, Ang the plan
    /// direction folded into [0, 180) degrees, and Axial true within 2° of 0, 90 or 180.
    /// </summary>
    class B
    {
        public string Name, Story, Sec;
        public double X1, Y1, X2, Y2, W, H, Ang;
        public bool Axial;
    }

    /// <summary>
    /// Keeps members whose section is rectangular with rebar type 2 and whose ends differ by at
    /// most 1 mm in height. Sizes are cached per section, null results included, so each section is
    /// queried once.
    /// </summary>
    static List<B> Read(cSapModel sap)
    {
        var res = new List<B>();
        var secSize = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); // {W, H} in mm, or null
        int n = 0; string[] names = null;
        sap.FrameObj.GetNameList(ref n, ref names);
        foreach (string nm in names ?? new string[0])
        {
            string sec = "", ar = "";
            if (sap.FrameObj.GetSection(nm, ref sec, ref ar) != 0 || string.IsNullOrEmpty(sec)) continue;

            double[] wh;
            if (!secSize.TryGetValue(sec, out wh))
            {
                wh = null;
                eFramePropType t = eFramePropType.Rectangular; int rb = 0;
                if (sap.PropFrame.GetTypeOAPI(sec, ref t) == 0 && t == eFramePropType.Rectangular
                    && sap.PropFrame.GetTypeRebar(sec, ref rb) == 0 && rb == 2)
                {
                    string fl = "", mat = "", r1 = "", r2 = ""; double d = 0, w = 0; int col = 0;
                    // GetRectangle fills depth before width.
                    if (sap.PropFrame.GetRectangle(sec, ref fl, ref mat, ref d, ref w, ref col, ref r1, ref r2) == 0)
                        wh = new[] { w, d };                                  // mm: width, depth
                }
                secSize[sec] = wh;
            }
            if (wh == null) continue;

            string pI = "", pJ = "";
            if (sap.FrameObj.GetPoints(nm, ref pI, ref pJ) != 0) continue;
            double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            if (sap.PointObj.GetCoordCartesian(pI, ref x1, ref y1, ref z1, "Global") != 0) continue;
            if (sap.PointObj.GetCoordCartesian(pJ, ref x2, ref y2, ref z2, "Global") != 0) continue;
            if (Math.Abs(z1 - z2) > 1) continue;                               // not a beam in a storey plan

            string pl = "", st = "";
            sap.FrameObj.GetLabelFromName(nm, ref pl, ref st);
            double ang = Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI;
            // Folding makes both drawing directions agree: atan2 of -90° gives ((-90 % 180) + 180)
            // % 180 = 90. Anything above 179.5 becomes 0, so it joins the 0° group.
            ang = ((ang % 180) + 180) % 180;
            if (ang > 179.5) ang = 0;

            res.Add(new B
            {
                Name = nm, Story = st, Sec = sec, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                W = wh[0], H = wh[1], Ang = ang,
                Axial = Math.Abs(ang) < 2 || Math.Abs(ang - 90) < 2 || Math.Abs(ang - 180) < 2
            });
        }
        return res;
    }

    // Beams on one straight line in a storey: same angle and same offset. A lone diagonal member that
    // touches an axial line is taken into the deepest such line.
    static List<List<B>> Groups(List<B> beams)
    {
        var lined = beams.ToList();
        // Perp is the offset across the line: Y1 at 0° and -X1 at 90°. In 50 mm bins, Y1 = 5000
        // and 5020 give 100 and 100.4 and share a key, while 5020 and 5030 give 100.4 and 100.6
        // and do not.
        var byStyLine = lined.GroupBy(b =>
        {
            double a = b.Ang * Math.PI / 180.0;
            double perp = -Math.Sin(a) * b.X1 + Math.Cos(a) * b.Y1;
            return b.Story + "|" + Math.Round(b.Ang) + "|" + Math.Round(perp / 50.0);
        }).ToList();

        var lines = new List<List<B>>();
        foreach (var g in byStyLine)
        {
            var col = g.ToList();
            if (col.Count >= 2 || col.First().Axial) lines.Add(col);      // a single diagonal is no line
        }

        bool same(double ax, double ay, double bx, double by) => Math.Abs(ax - bx) < 1 && Math.Abs(ay - by) < 1;
        Func<B, B, bool> touch = (p, q) => same(p.X1, p.Y1, q.X1, q.Y1) || same(p.X1, p.Y1, q.X2, q.Y2)
                                        || same(p.X2, p.Y2, q.X1, q.Y1) || same(p.X2, p.Y2, q.X2, q.Y2);

        // lines of two or more members
        var twoOrMore = lines.Where(l => l.Count >= 2).ToList();
        // Only lines of two or more members reach the result, so a single axial member, though
        // kept in lines, is never changed by Unify. Copies are extended so the host search still
        // sees the lines without attached diagonals.
        var merged = twoOrMore.Select(l => new List<B>(l)).ToList();

        // a cantilever with no beam of its own: take it into the line it is attached to
        foreach (var cant in byStyLine.Where(g => { var c = g.ToList(); return c.Count == 1 && !c.First().Axial; }))
        {
            // A lone diagonal joins at most one line: one in the same storey, whose first member
            // is axial, with some member sharing a plan endpoint within 1 mm. The deepest such
            // line wins, then the widest, then the first found on a full tie. With no host the
            // diagonal is dropped.
            var c = cant.First();
            int host = -1;
            double hW = -1, hH = -1;
            for (int i = 0; i < twoOrMore.Count; i++)
            {
                var l = twoOrMore[i];
                if (!l[0].Axial || !string.Equals(l[0].Story, c.Story, StringComparison.OrdinalIgnoreCase)) continue;
                if (!l.Any(b => touch(b, c))) continue;
                double lh = l.Max(b => b.H), lw = l.Max(b => b.W);
                if (lh > hH || (lh == hH && lw > hW)) { host = i; hH = lh; hW = lw; }
            }
            if (host >= 0) merged[host].Add(c);
        }
        return merged;
    }

    // The section a member takes its depth from: its own when it already has the size, else a
    // rectangular beam section of the same material at the target size, else a new one made from it.
    static string SectionFor(cSapModel sap, string proto, double w, double h)
    {
        string fl0 = "", m0 = "", r10 = "", r20 = ""; double w0 = 0, h0 = 0; int c0 = 0;
        if (sap.PropFrame.GetRectangle(proto, ref fl0, ref m0, ref h0, ref w0, ref c0, ref r10, ref r20) != 0) return null;
        if (Math.Abs(w0 - w) < 0.5 && Math.Abs(h0 - h) < 0.5) return proto;

        int n = 0; string[] secs = null;
        // Next, the first rectangular, rebar-type-2 section with the same size within 0.5 mm and
        // the same material (ignoring case) is reused.
        sap.PropFrame.GetNameList(ref n, ref secs);
        foreach (string c in secs ?? new string[0])
        {
            eFramePropType t = eFramePropType.Rectangular; int rb = 0;
            if (sap.PropFrame.GetTypeOAPI(c, ref t) != 0 || t != eFramePropType.Rectangular) continue;
            if (sap.PropFrame.GetTypeRebar(c, ref rb) != 0 || rb != 2) continue;
            string fl = "", mat = "", r1 = "", r2 = ""; double d = 0, ww = 0; int col = 0;
            if (sap.PropFrame.GetRectangle(c, ref fl, ref mat, ref d, ref ww, ref col, ref r1, ref r2) != 0) continue;
            if (Math.Abs(ww - w) < 0.5 && Math.Abs(d - h) < 0.5 && string.Equals(mat, m0, StringComparison.OrdinalIgnoreCase)) return c;
        }

        // Names carry the size in whole centimetres: w = 300 and h = 600 give B30X60, then
        // B30X60-2 up to B30X60-49, skipping names already in use. The result is null when all are
        // taken or SetRectangle fails.
        string baseName = "B" + (w / 10.0).ToString("0") + "X" + (h / 10.0).ToString("0");
        for (int i = 1; i < 50; i++)
        {
            string nm = i == 1 ? baseName : baseName + "-" + i;
            eFramePropType t = eFramePropType.Rectangular;
            if (sap.PropFrame.GetTypeOAPI(nm, ref t) == 0) continue;
            if (sap.PropFrame.SetRectangle(nm, m0, h, w, -1, "brarovel — هم\u200Cتیپیِ خطِ تیر، از " + proto, "") != 0) return null;
            // share the prototype's beam rebar data
            string fl2 = "", f2 = "";
            double d2 = 0, b2 = 0, t2b = 0, c2 = 0, dd = 0, e2 = 0;
            if (sap.PropFrame.GetRebarBeam(proto, ref fl2, ref f2, ref d2, ref b2, ref t2b, ref c2, ref dd, ref e2) == 0)
                sap.PropFrame.SetRebarBeam(nm, fl2, f2, d2, b2, t2b, c2, dd, e2);
            // and the cracked-section modifiers, so moving a member to another section does not leave
            // it at the stiffness of the old one
            double[] mod = null;
            if (sap.PropFrame.GetModifiers(proto, ref mod) == 0 && mod != null) sap.PropFrame.SetModifiers(nm, ref mod);
            return nm;
        }
        return null;
    }
}
