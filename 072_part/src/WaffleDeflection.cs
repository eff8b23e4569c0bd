/*
 * Computes, per slab panel set of one story, how far each analysis mesh node of a waffle slab sags
 * below the bilinear surface of its four surrounding columns. It does this in two passes over the
 * ETABS results. First it collects mesh nodes and their summed dead and live U3 displacements and
 * M11/M22 moments. It then snaps each column to a nearby node and assigns every node to a
 * four-column bay, keeping that bay's worst node. Each kept node's deflections are scaled by
 * stiffness modifiers and a moment-weighted Ig/Ie, and the governing bay becomes two WCheck
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using SAFEv1;

/// <summary>
/// Two-way waffle slab deflection check (Table 9-19-3). The relative deflection of every mesh node
/// is measured from the ETABS slab displacements against the bilinear surface of its four corner
/// columns. It is scaled by the model stiffness modifiers and by Ig/Ie per rib from the measured
/// M11/M22 and the generated bottom steel. The bay with the worst ratio to its limit is reported,
/// and the RAW data of that node is logged.
/// </summary>
public static class WaffleDeflection
{
    /// <summary>
    /// Mesh node or column point: UD and UL accumulate the U3 displacement summed over every
    /// dead-type and live-type result row respectively.
    /// </summary>
    class Pt
    {
        public string Name;
        public double X, Y, UD, UL;
    }

    /// <summary>
    /// Returns an empty list when no panel matches the story or no bay yields a usable section, but
    /// null when dead patterns, mesh, results, columns or four-column bays are missing, so callers
    /// must handle both.
    /// </summary>
    public static List<WCheck> Check(cSapModel sap, WaffleModel m, string story,
        WaffleRebarResult wr, double fc, double partitionMonths, double sustainedLive, Action<string> log)
    {
        var results = new List<WCheck>();
        // An empty or null story selects the panels of every story.
        var panels = m.WafflePanels.Where(p => string.IsNullOrEmpty(story) || p.Story == story).ToList();
        if (panels.Count == 0) return results;
        //which load patterns carry what (DEAD -> instant dD, LIVE -> dDL and sustained dS)
        var dead = new List<string>();
        var live = new List<string>();
        int np = 0; string[] pats = null;
        sap.LoadPatterns.GetNameList(ref np, ref pats);
        if (pats != null)
            foreach (string p in pats)
            {
                var lt = eLoadPatternType.LTYPE_OTHER;
                // Patterns whose type cannot be read are skipped and counted in neither list.
                if (sap.LoadPatterns.GetLoadType(p, ref lt) != 0) continue;
                if (lt == eLoadPatternType.LTYPE_DEAD || lt == eLoadPatternType.LTYPE_SUPERDEAD) dead.Add(p);
                else if (lt == eLoadPatternType.LTYPE_LIVE || lt == eLoadPatternType.LTYPE_REDUCELIVE || lt == eLoadPatternType.LTYPE_ROOFLIVE) live.Add(p);
            }
        if (dead.Count == 0)
        {
            log("خیزِ وافل: الگوی بارِ مرده در مدل نیست — حساب نشد.");
            return null;
        }
        //grid points = the mesh nodes of the panels
        var pts = new Dictionary<string, Pt>(StringComparer.OrdinalIgnoreCase);
        var panelOf = new Dictionary<string, WPanel>(StringComparer.OrdinalIgnoreCase);
        double stiffSum = 0;
        int stiffN = 0;
        foreach (var wp in panels)
        {
            //every generated element of the panel
            int na = 0; string[] areasOfPanel = null;
            // GetElm maps the panel's area object to the generated analysis elements, so nodes are
            // found only once an analysis mesh exists.
            if (sap.AreaObj.GetElm(wp.Name, ref na, ref areasOfPanel) == 0 && areasOfPanel != null)
            {
                foreach (string an in areasOfPanel)
                {
                    // Remembers the owning panel of each element so later force rows can be
                    // limited to waffle elements.
                    panelOf[an] = wp;
                    int nn = 0; string[] jn = null;
                    if (sap.AreaElm.GetPoints(an, ref nn, ref jn) != 0 || jn == null) continue;
                    foreach (string jname in jn)
                        if (!pts.ContainsKey(jname))
                        {
                            double x = 0, y = 0, z = 0;
                            if (sap.PointElm.GetCoordCartesian(jname, ref x, ref y, ref z) == 0)
                                pts[jname] = new Pt { Name = jname, X = x, Y = y };
                        }
                }
                double[] plm = null;
                double mBend = 1.0, mShear = 1.0;
                // In the area modifier array, items 3 and 4 are the M11 and M22 bending modifiers,
                // so mBend averages the section's two bending modifiers; it stays 1.0 when they
                // cannot be read.
                if (sap.PropArea.GetModifiers(wp.Section, ref plm) == 0 && plm != null && plm.Length >= 5)
                    mBend = (plm[3] + plm[4]) / 2;
                double[] alm = null;
                // The same two bending modifiers are read from the area object's own assignment
                // and averaged, and the product with the section value gives this panel's
                // stiffness factor.
                if (sap.AreaObj.GetModifiers(wp.Name, ref alm) == 0 && alm != null && alm.Length >= 5)
                    mShear = (alm[3] + alm[4]) / 2;
                // Only panels whose elements were found contribute, so nmod averages over those
                // panels alone.
                stiffSum += mBend * mShear;
                stiffN++;
            }
        }
        // With no nodes found, the return codes and counts of GetElm and GetPoints for the first
        // panel are logged as a diagnostic before giving up.
        if (pts.Count == 0)
        {
            int nd = 0; string[] dn = null;
            int och = sap.AreaObj.GetElm(panels[0].Name, ref nd, ref dn);
            int nd2 = 0; string[] pn = null;
            int pch = nd > 0 ? sap.AreaElm.GetPoints(dn[0], ref nd2, ref pn) : -9;
            log("خیزِ وافل " + story + ": مشِ تحلیلی پیدا نشد — " + panels.Count + " پانل، GetElm(" + panels[0].Name + ") = " + och + "/" + nd
                + "، GetPoints = " + pch + "/" + nd2 + " — حساب نشد.");
            return null;
        }
        //model stiffness correction (mean of the bending modifiers of the panels)
        double nmod = stiffN > 0 ? stiffSum / stiffN : 1.0;

        //slab displacements
        var combos = dead.Concat(live).ToList();
        // Clearing the output selection first ensures only the dead and live cases feed the
        // displacement and force tables below.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in combos) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        int n = 0; string[] objs = null, elms = null, lds = null, stepTypes = null;
        double[] stepNums = null, u1 = null, u2 = null, u3 = null, r1 = null, r2 = null, r3 = null;
        // JointDispl with the group ALL returns one row per node, case and step; rows of nodes
        // outside the waffle mesh are ignored.
        sap.Results.JointDispl("ALL", eItemTypeElm.GroupElm, ref n, ref objs, ref elms, ref lds, ref stepTypes,
            ref stepNums, ref u1, ref u2, ref u3, ref r1, ref r2, ref r3);
        for (int i = 0; i < n; i++)
            if (pts.TryGetValue(elms[i], out var pp))
            {
                // Each matching row is added, so a node's UD is the sum of U3 over all dead-type
                // cases and any repeated step rows.
                if (dead.Contains(lds[i])) pp.UD += u3[i];
                else if (live.Contains(lds[i])) pp.UL += u3[i];
            }
        // Checked after the loop because an empty table leaves every node at zero and would
        // silently report no deflection.
        if (n == 0)
        {
            log("خیزِ وافل " + story + ": نتیجهٔ تحلیل در مدل نیست — حساب نشد.");
            return null;
        }

        //measured M11/M22 per POINT (all segments touching it) for dead and live
        var md = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var ml = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int na2 = 0;
        string[] so = null, se = null, sa2 = null, sh = null, sst = null;
        double[] ssn = null, f11 = null, f22 = null, f12 = null, fMax = null, fMin = null, fAngle = null, fvm = null,
            m11 = null, m22 = null, m12 = null, mMax = null, mMin = null, mAngle = null,
            v13 = null, v23 = null, vMax = null, vAngle = null;
        // Shell forces are returned per element corner, so se is the element and sa2 the point at
        // which M11/M22 are given.
        sap.Results.AreaForceShell("ALL", eItemTypeElm.GroupElm, ref na2, ref so, ref se, ref sa2, ref sh, ref sst, ref ssn,
            ref f11, ref f22, ref f12, ref fMax, ref fMin, ref fAngle, ref fvm,
            ref m11, ref m22, ref m12, ref mMax, ref mMin, ref mAngle, ref v13, ref v23, ref vMax, ref vAngle);
        {
            var seenPt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < na2; i++)
            {
                // Only corners of waffle elements at known mesh nodes are used.
                if (!panelOf.ContainsKey(se[i]) || !pts.ContainsKey(sa2[i])) continue;
                bool isD = dead.Contains(sh[i]);
                if (!isD && !live.Contains(sh[i])) continue;
                var acc = isD ? md : ml;
                // md and ml hold, per node, the running sums of M11 (index 0) and M22 (index 1)
                // for dead and live cases.
                if (!acc.TryGetValue(sa2[i], out var v)) acc[sa2[i]] = v = new double[2];
                v[0] += m11[i];
                v[1] += m22[i];
                // cnt counts distinct element-node pairs, not cases, so dividing a sum by it
                // averages over the elements meeting at the node while keeping dead and live cases
                // summed.
                if (seenPt.Add(se[i] + "|" + sa2[i])) cnt[sa2[i]] = cnt.TryGetValue(sa2[i], out var c0) ? c0 + 1 : 1;
            }
        }

        //the columns on the waffle, each carrying the displacement of its nearest mesh node
        //(only when that node lies within the column half-size + 150mm)
        var waffleCols = m.Columns.Where(c => string.IsNullOrEmpty(story) || c.Story == story).ToList();
        var realCols = new List<Pt>();
        foreach (WColumn c in waffleCols)
        {
            // Each column takes the displacement of its closest mesh node; the sort scans every
            // node for every column.
            Pt nearest = pts.Values.OrderBy(q => (q.X - c.X) * (q.X - c.X) + (q.Y - c.Y) * (q.Y - c.Y)).FirstOrDefault();
            // The snap tolerance is half the larger column dimension plus 150, e.g. a 600 by 400
            // column accepts a node within 450.
            if (nearest != null && Math.Sqrt((nearest.X - c.X) * (nearest.X - c.X)
                + (nearest.Y - c.Y) * (nearest.Y - c.Y)) <= Math.Max(c.Width, c.Depth) / 2 + 150)
                realCols.Add(new Pt { Name = c.Name, X = c.X, Y = c.Y, UD = nearest.UD, UL = nearest.UL });
        }
        if (realCols.Count < 4)
        {
            log("خیزِ وافل " + story + ": کمتر از ۴ ستونِ روی وافل — حساب نشد.");
            return null;
        }
        //every grid node with four distinct corner columns around it; per bay the node with the
        //largest deflection relative to the corners is kept
        var pm = new Dictionary<string, object[]>();
        foreach (Pt p in pts.Values)
        {
            // Quad picks the nearest column in each of the four quadrants around the node, which
            // together define its bay.
            Pt bl = Quad(realCols, p, -1, -1), br = Quad(realCols, p, 1, -1), tl = Quad(realCols, p, -1, 1);
            Pt tr = Quad(realCols, p, 1, 1);
            if (bl == null || br == null || tl == null || tr == null) continue;
            // A column that wins two quadrants, for instance when the node sits on a column line,
            // would make a degenerate bay, so such nodes are skipped.
            if (new[] { bl, br, tl, tr }.Select(q => q.Name).Distinct().Count() < 4) continue;
            // Bay edges are the averaged x of the left and right column pairs and averaged y of
            // the bottom and top pairs, so slightly skewed grids still give a rectangle.
            double x1 = (bl.X + tl.X) / 2, x2 = (br.X + tr.X) / 2, y1 = (bl.Y + br.Y) / 2, y2 = (tl.Y + tr.Y) / 2;
            // Bays narrower than 1000 in either direction are ignored.
            if (x2 - x1 < 1000 || y2 - y1 < 1000) continue;
            // fx and fy are clamped to 0..1, so a node outside the averaged rectangle is compared
            // with the nearest edge value instead of an extrapolated one.
            double fx = Math.Max(0, Math.Min(1, (p.X - x1) / (x2 - x1)));
            double fy = Math.Max(0, Math.Min(1, (p.Y - y1) / (y2 - y1)));
            // Bilinear interpolation of the corner values: at fx = fy = 0.5 it returns the mean of
            // the four columns.
            double bilin(Func<Pt, double> u) => (1 - fx) * (1 - fy) * u(bl) + fx * (1 - fy) * u(br) + (1 - fx) * fy * u(tl) + fx * fy * u(tr);
            // With U3 positive upward, a node sagging below the corner surface gives positive dD
            // and dDL.
            double dD = bilin(q => q.UD) - p.UD, dDL = bilin(q => q.UL) - p.UL;
            // The key joins the corner names in a fixed order, so every node of the same bay maps
            // to one entry.
            string key = string.Join("-", bl.Name, br.Name, tr.Name, tl.Name);
            // Per bay the node with the largest unscaled dD + dDL wins; the entry stores the node,
            // dD, dDL, the bay diagonal used as span l, and the corner columns.
            if (!pm.TryGetValue(key, out var prev) || dD + dDL > (double)prev[1] + (double)prev[2])
                pm[key] = new object[] { p, dD, dDL, Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)),
                    new[] { bl, br, tl, tr } };
        }
        if (pm.Count == 0)
        {
            log("خیزِ وافل " + story + ": چشمهٔ چهارستونه پیدا نشد — حساب نشد.");
            return null;
        }

        // Units are MPa and mm: for fc = 25, Ec = 23500, fr = 3.1 and the modular ratio nmod2 =
        // 200000/23500 ≈ 8.51.
        double Ec = 4700 * Math.Sqrt(fc), fr = 0.62 * Math.Sqrt(fc), nmod2 = 200000 / Ec;
        double xiPart = JoistDesign.XiAt(partitionMonths);
        var results2 = 0;
        object[] worst = null;
        double worstVal = -1;
        string rawLine = "", coeffInfo = "";
        foreach (KeyValuePair<string, object[]> e in pm)
        {
            Pt p = (Pt)e.Value[0];
            double dD = (double)e.Value[1], dDL = (double)e.Value[2], l = (double)e.Value[3];
            double best = double.MaxValue;
            // The node's panel is the first whose polygon contains it, else the panel with the
            // nearest centroid, which supplies the section and rib angle.
            WPanel pan = panels.FirstOrDefault(q => q.Poly.Count >= 3 && Geo.Inside(new[] { p.X, p.Y }, q.Poly))
                ?? panels.OrderBy(q => { var ce = Centroid(q.Poly); double d = (ce[0] - p.X) * (ce[0] - p.X) + (ce[1] - p.Y) * (ce[1] - p.Y); best = Math.Min(best, d); return d; }).First();
            WSection sec = m.SectionOf(pan);
            // Bays whose panel has no section or a non-positive depth are left out of the check.
            if (sec == null || sec.Depth <= 0) continue;
            // n4 defaults to at least 1 so nodes without force rows divide by one and use zero
            // moments.
            cnt.TryGetValue(p.Name, out int n4);
            n4 = Math.Max(1, n4);
            if (!md.TryGetValue(p.Name, out var mD)) mD = new double[2];
            if (!ml.TryGetValue(p.Name, out var mL)) mL = new double[2];
            //Ig/Ie per direction, weighted by the measured local moments (the local M is
            //taken over the rib spacing and compared with 2/3 of the cracking moment).
            Func<double, double[]> blend = (k) =>
            {
                double acc = 0, den = 0;
                for (int dir = 0; dir < 2; dir++)
                {
                    // Flange width per direction is that direction's rib spacing, falling back to
                    // Spacing1 and then 600.
                    double bf = (dir == 0 ? sec.Spacing1 : sec.Spacing2) > 0 ? (dir == 0 ? sec.Spacing1 : sec.Spacing2)
                        : (sec.Spacing1 > 0 ? sec.Spacing1 : 600);
                    // k is the live fraction added to dead, and the averaged moment per width
                    // times bf gives the rib moment.
                    double mLoc = Math.Abs((mD[dir] + k * mL[dir]) / n4), mRib = mLoc * bf;
                    double AsD = RibBottom(m, wr, p, pan.Angle, dir, bf);
                    double[] gross = Rib(sec, bf, AsD, m.CoverBottom + wr.BottomBar / 2, nmod2);
                    // t is the cracking moment fr·Ig/ybar, with ybar measured from the rib bottom.
                    double t = fr * gross[0] / gross[1];
                    // Below two thirds of the cracking moment the rib stays uncracked; above it Ie
                    // = Icr / (1 − (⅔Mcr/Ma)²(1 − Icr/Ig)), capped at Ig.
                    double ie = mRib <= 2.0 / 3 * t ? gross[0]
                        : Math.Min(gross[0], gross[2] / (1 - Math.Pow(2.0 / 3 * t / mRib, 2) * (1 - gross[2] / gross[0])));
                    // Ig/Ie of the two directions is weighted by each direction's moment, so the
                    // stronger-bending direction governs.
                    acc += mLoc * gross[0] / ie;
                    den += mLoc;
                }
                // With zero moment in both directions the factor is 1, i.e. gross stiffness.
                return new[] { den > 0 ? acc / den : 1.0 };
            };
            //immediate dead, dead + live, live increment and sustained deflections
            double dS = (dD + sustainedLive * dDL) * nmod * blend(sustainedLive)[0], dD0 = dD * nmod * blend(0)[0],
                dDL0 = (dD + dDL) * nmod * blend(1)[0], dLT = Math.Max(0, dDL0 - dD0);
            //long-term multiplier from the time factor after partitions and the top steel ratio of one rib
            double spacing = sec.Spacing1 > 0 ? sec.Spacing1 : 600;
            // The effective depth uses the bottom cover and bottom bar, and it also serves for the
            // top steel ratio.
            double dd = sec.Depth - m.CoverBottom - wr.BottomBar / 2;
            // Top steel per rib is the bar area times spacing over bar spacing; TopSpacing is
            // floored at 1 to avoid division by zero.
            double rho = WaffleRebar.Area(wr.TopBar) * spacing / Math.Max(1, wr.TopSpacing) / (spacing * dd);
            // For example xiPart = 1.0 and rho = 0.002 give c5 = 1/(1 + 0.1) ≈ 0.91.
            double c5 = (2.0 - xiPart) / (1 + 50 * rho);
            double delt = c5 * dS + dLT;
            // The bay ratio is the larger of live increment over l/360 and long-term total over
            // l/240; a value above 1 fails.
            double worst1 = Math.Max(dLT / (l / 360), delt / (l / 240));
            // results2 counts every failing bay so the report can state how many bays fail, not
            // just the worst.
            if (dLT > l / 360 + 1e-6 || delt > l / 240 + 1e-6) results2++;
            if (worst1 > worstVal)
            {
                Func<double, string> f = v => v.ToString("0.###", CultureInfo.InvariantCulture);
                rawLine = "RAW point " + p.Name + " (" + f(p.X) + "," + f(p.Y) + ") UD " + f(p.UD) + " UL " + f(p.UL)
                    + " | cols " + string.Join("; ", ((Pt[])e.Value[4]).Select(c => c.Name + " (" + f(c.X) + "," + f(c.Y) + ") UD " + f(c.UD) + " UL " + f(c.UL)).ToArray())
                    + " | M11/M22 sum D " + f(mD[0]) + "/" + f(mD[1]) + " L " + f(mL[0]) + "/" + f(mL[1])
                    + " n " + n4 + " | sec " + sec.Name + " h " + f(sec.Depth) + " t " + f(sec.Thickness)
                    + " rib " + f(sec.RibTop) + "/" + f(sec.RibBottom) + " S " + f(sec.Spacing1) + "/" + f(sec.Spacing2)
                    + " | As rib " + f(RibBottom(m, wr, p, pan.Angle, 0, sec.Spacing1)) + "/" + f(RibBottom(m, wr, p, pan.Angle, 1, sec.Spacing2))
                    + " angle " + f(pan.Angle) + " | cover " + f(m.CoverBottom) + " bar " + f(wr.BottomBar)
                    + " top " + f(wr.TopBar) + "@" + f(wr.TopSpacing) + " fc " + f(fc) + " mod " + f(nmod)
                    + " | l " + f(l) + " -> dD " + f(dD0) + " dDL " + f(dDL0) + " dS " + f(dS) + " lam " + f(c5);
                worstVal = worst1;
                // worst holds the bay key, dLT, delt, l, unscaled dD and dDL, c5 and dS for the
                // report below.
                worst = new object[] { e.Key, dLT, delt, l, dD, dDL, c5, dS };
                coeffInfo = "ETABS D " + Mm(dD) + " / L " + Mm(dDL) + " x model stiffness "
                    + nmod.ToString("0.00", CultureInfo.InvariantCulture) + " x Ig/Ie "
                    + blend(1)[0].ToString("0.00", CultureInfo.InvariantCulture);
            }
        }
        // Reached when every bay was skipped for lack of a section.
        if (worst == null) return results;
        log("خیزِ وافل " + story + " " + rawLine);
        string where = "bay " + worst[0];
        double l0 = (double)worst[3];
        // The first check compares the scaled live increment of the worst bay with l/360.
        results.Add(new WCheck
        {
            Clause = "9-19-2-3 / Table 9-19-3 (2)",
            Item = "Waffle immediate live deflection (worst of " + pm.Count + " bays, vs corner columns)",
            Limit = "<= l/360 = " + Mm(l0 / 360) + " (l = bay diagonal)",
            Value = Mm((double)worst[1]) + " (" + coeffInfo + ")",
            Ok = (double)worst[1] <= l0 / 360 + 1e-6, Where = where
        });
        // The second check compares the long-term total of the same bay with l/240, even if
        // another bay has a worse l/240 ratio alone.
        results.Add(new WCheck
        {
            Clause = "9-19-2-3 / Table 9-19-3 (4)",
            Item = "Waffle long-term after partitions (" + (int)partitionMonths + " months) + live",
            Limit = "<= l/240 = " + Mm(l0 / 240),
            Value = Mm((double)worst[2]) + " (" + ((double)worst[6]).ToString("0.00", CultureInfo.InvariantCulture)
                + " x " + Mm((double)worst[7]) + " + live)"
                + (results2 > 0 ? " - " + results2 + " of " + pm.Count + " bays NOT OK" : ""),
            Ok = (double)worst[2] <= l0 / 240 + 1e-6, Where = where
        });
        return results;
    }

    /// <summary>The nearest column in the (sx, sy) quadrant of p.</summary>
    static Pt Quad(List<Pt> cols, Pt p, int sx, int sy)
    {
        // Returns null when no column lies in the quadrant within range.
        Pt best = null;
        double bd = double.MaxValue;
        foreach (Pt c in cols)
        {
            double dx = c.X - p.X, dy = c.Y - p.Y;
            // A 1 mm tolerance lets a column aligned with the node count for both sides of that
            // axis.
            if (sx * dx < -1 || sy * dy < -1) continue;
            // Columns more than 12000 away along either axis are never corners.
            if (Math.Abs(dx) > 12000 || Math.Abs(dy) > 12000) continue;
            double d = dx * dx + dy * dy;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    /// <summary>Bottom steel of one rib AT one node for one rib direction: the base bar plus the
    /// first span bar whose strip covers the node, spread over the strip width.</summary>
    static double RibBottom(WaffleModel m, WaffleRebarResult wr, Pt p, double angleDeg, int dir, double S)
    {
        // The base bottom bar is always counted once, whether or not a span bar is found.
        double sum = WaffleRebar.Area(wr.BottomBar);
        // dir 1 is the rib direction rotated 90 degrees from the panel angle.
        double a = (angleDeg + (dir == 1 ? 90 : 0)) * Math.PI / 180;
        // A rib at 45 degrees or less from X is matched to bars running along X.
        bool alongX = Math.Abs(Math.Cos(a)) >= Math.Abs(Math.Sin(a));
        foreach (WBar bo in wr.Bars.Where(b => !b.Top && b.Where == "SPAN" && b.AlongX == alongX))
        {
            WStrip s = m.Strips.FirstOrDefault(x => x.Name == bo.Strip);
            if (s == null || s.Width <= 0) continue;
            double dx = bo.X2 - bo.X1, dy = bo.Y2 - bo.Y1, L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1) continue;
            dx /= L; dy /= L;
            // along and perp are the node's coordinates in the bar's own axis from its start
            // point.
            double along = (p.X - bo.X1) * dx + (p.Y - bo.Y1) * dy;
            double perp = -(p.X - bo.X1) * dy + (p.Y - bo.Y1) * dx;
            // The node must lie within the bar length and within half the strip width of its line.
            if (along < 0 || along > L || Math.Abs(perp) > s.Width / 2) continue;
            // Strip bars are spread per unit width and multiplied by rib spacing S: 10 bars of 113
            // mm² over a 2000 strip with S = 600 add 339 mm².
            sum += bo.Count * WaffleRebar.Area(bo.Diameter) * S / s.Width;
            // Only the first covering bar counts, so overlapping span bars are not added together.
            break;
        }
        return sum;
    }

    /// <summary>Gross Ig, the gross centroid height ybar above the rib bottom and the cracked Icr
    /// of one T-shaped waffle rib with a flange bf wide. `cover` is the depth of the bottom steel
    /// centre from the rib bottom (d = h - cover); n is the modular ratio.</summary>
    static double[] Rib(WSection s, double bf, double As, double cover, double n)
    {
        double h = s.Depth;
        // Missing flange thickness defaults to 50 and missing rib width to 120.
        double t = s.Thickness > 0 ? s.Thickness : 50;
        double ribW = (s.RibTop + s.RibBottom) / 2 > 0 ? (s.RibTop + s.RibBottom) / 2 : 120;
        double web = h - t;
        double af = bf * t, ay = h - t / 2;
        double aw = ribW * web, cay = web / 2;
        // Example: h = 400, t = 50, bf = 600, ribW = 120 gives af = 30000, aw = 42000 and ybar =
        // 18,600,000/72000 ≈ 258.3 above the bottom.
        double ybar = (af * ay + aw * cay) / (af + aw);
        //Ig: parallel-axis flange + web
        double Ig = bf * t * t * t / 12 + af * (ay - ybar) * (ay - ybar)
            + ribW * web * web * web / 12 + aw * (cay - ybar) * (cay - ybar);
        //Icr: cracked neutral axis y from the top, steel transformed with n
        double dWaist = h - cover;
        double nAs = n * As;
        // Neutral axis from bf·y²/2 = n·As·(d − y), assuming it lies in the flange.
        double y = (-nAs + Math.Sqrt(nAs * nAs + 2 * bf * nAs * dWaist)) / bf;
        double icr;
        // The flange solution holds only when y ≤ t; otherwise the web equation below is solved
        // instead.
        if (y <= t)
            icr = bf * y * y * y / 3 + nAs * (dWaist - y) * (dWaist - y);
        else
        {
            //the neutral axis lies in the web: ribW*y^2/2 + (bf-ribW)*t*(y-t/2) = n*As*(dWaist-y)
            double A = ribW / 2, B = (bf - ribW) * t + nAs;
            double C = -((bf - ribW) * t * t / 2 + nAs * dWaist);
            // The positive root of the quadratic gives the neutral axis depth in the web.
            y = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
            icr = ribW * y * y * y / 3
                + (bf - ribW) * t * t * t / 12 + (bf - ribW) * t * (y - t / 2) * (y - t / 2)
                + nAs * (dWaist - y) * (dWaist - y);
        }
        return new[] { Ig, ybar, icr };
    }

    /// <summary>
    /// Plain average of the polygon vertices, used only to find the nearest panel.
    /// </summary>
    static double[] Centroid(List<double[]> poly) =>
        new[] { poly.Average(q => q[0]), poly.Average(q => q[1]) };

    /// <summary>
    /// Formats millimetres with one decimal and the invariant culture, so reports use a dot
    /// separator.
    /// </summary>
    static string Mm(double v) => v.ToString("0.0", CultureInfo.InvariantCulture) + " mm";
}
