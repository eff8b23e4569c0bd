/*
 * Builds the foundation-design input from tables of the open ETABS model. Load combinations are
 * sorted into strength and service sets, and joint reactions for those combos are read, with one
 * analysis run if the model has none yet. Each support keeps one reaction vector per "combo|step"
 * key, and the reactions are summed for a cross-check against ETABS Base Reactions. After that
 * loop the helpers add column sizes and insertion shifts, base-level walls, grid lines,
 * lowest-floor loads and f'c. They must run after the loop because they look supports up in
 * d.Supports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ETABS-SPECIFIC part of the engine: reads joint reactions and node
/// coordinates from the open ETABS model. Units after reading → kN, m.
/// </summary>
public static class FdData
{
    /// <summary>
    /// Used only to format the floor elevation caption in ReadBaseFloorLoads, so the decimal
    /// separator does not follow the system locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <param name="runIfEmpty">If requested load cases have no response
    /// (unrun base model), run analysis once (on a copy).</param>
    public static FdInput Read(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, bool runIfEmpty)
    {
        // d is filled in place by every later step, and the helper methods write into the same
        // object.
        var d = new FdInput();

        // combos with load+factor
        var combos = new Dictionary<string, List<KeyValuePair<string, double>>>(StringComparer.OrdinalIgnoreCase);
        {
            var tb = ctx.Etabs.GetTable("Load Combination Definitions");
            // Only some rows carry a Name. A blank Name keeps the previous combo current, so its
            // following rows join the same list, and rows before the first name are skipped.
            string cur = null;
            for (int r = 0; r < tb.RowCount; r++)
            {
                var v = tb.Get(r, "Name"); if (!string.IsNullOrEmpty(v)) cur = v; if (cur == null) continue;
                List<KeyValuePair<string, double>> l;
                if (!combos.TryGetValue(cur, out l)) combos[cur] = l = new List<KeyValuePair<string, double>>();
                var pn = tb.Get(r, "Load Name");
                // A listed entry may itself be another combo; Expand resolves such nesting later.
                // Rows without a Load Name add nothing, but the combo still exists with whatever
                // entries it has.
                if (!string.IsNullOrEmpty(pn)) l.Add(new KeyValuePair<string, double>(pn, tb.GetNumber(r, "SF")));
            }
        }
        // load pattern types + whether SELF-WEIGHT multiplier is non-zero
        // (a zero-multiplier dummy row must not count as full dead). Seismic /
        // wind patterns → lateral family
        var swPats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var livePats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var latPats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var tb = ctx.Etabs.GetTable("Load Pattern Definitions");
            for (int r = 0; r < tb.RowCount; r++)
            {
                var nm = tb.Get(r, "Name"); var ty = (tb.Get(r, "Type") ?? "").ToLowerInvariant();
                // Only a strictly positive multiplier puts a pattern in swPats, so DeadFactor
                // below looks only at patterns that carry self-weight.
                if (tb.GetNumber(r, "Self Weight Multiplier") > 0) swPats.Add(nm);
                if (ty.Contains("live")) livePats.Add(nm);
                // Types are matched by lower-case substring, so any type text containing these
                // words joins the lateral family.
                if (ty.Contains("seismic") || ty.Contains("quake") || ty.Contains("wind")) latPats.Add(nm);
            }
        }
        catch { swPats.Add("Dead"); }
        try
        {   // response-spectrum / time-history cases → also lateral
            var tb = ctx.Etabs.GetTable("Load Case Definitions - Summary");
            for (int r = 0; r < tb.RowCount; r++)
            {
                var ty = (tb.Get(r, "Type") ?? "").ToLowerInvariant();
                // These are case names, not patterns; adding them lets combos that reference such
                // cases count as lateral.
                if (ty.Contains("spec") || ty.Contains("history")) latPats.Add(tb.Get(r, "Name"));
            }
        }
        catch { }
        // ── load-case filter: strength from design combos → else U* combos.
        // Service: A* combos if any, else combos with no factor above 1.
        var strength = new List<string>();
        // Concrete design combos are tried before steel ones; once a table yields any combo, the
        // check at the top of the loop skips the rest.
        foreach (var ctable in new[] { "Concrete Frame Design Load Combination Data", "Steel Frame Design Load Combination Data" })
        {
            if (strength.Count > 0) break;
            try
            {
                var tb = ctx.Etabs.GetTable(ctable);
                // Picks the first header that contains "Combo" but not "Type", which avoids a
                // combo-type column.
                var col = tb.Columns.FirstOrDefault(c => c.IndexOf("Combo", StringComparison.OrdinalIgnoreCase) >= 0
                                                      && c.IndexOf("Type", StringComparison.OrdinalIgnoreCase) < 0);
                // Only names that are defined combinations are kept, each once, in table order.
                if (col != null) for (int rr = 0; rr < tb.RowCount; rr++) { var nm = tb.Get(rr, col); if (combos.ContainsKey(nm) && !strength.Contains(nm)) strength.Add(nm); }
                if (strength.Count > 0) d.StrengthSource = ctable;
            }
            catch { }
        }
        if (strength.Count == 0)
        {
            // Fallback: every combination whose name starts with U, ignoring case.
            strength.AddRange(combos.Keys.Where(k => k.StartsWith("U", StringComparison.OrdinalIgnoreCase)));
            d.StrengthSource = "U…";
        }
        // Service combos start with A and are never also strength combos.
        var service = combos.Keys.Where(k => k.StartsWith("A", StringComparison.OrdinalIgnoreCase) && !strength.Contains(k)).ToList();
        d.ServiceSource = "A… (تنشِ مجاز، مبحث ۶ بند ۶-۲-۳-۳)";
        if (service.Count == 0)
        {   // practical combos without load-case factor are the service set
            // Fallback checks only the direct factors of each combo, not expanded ones. For
            // example, 1.0D+1.0L qualifies, while 1.2D+1.6L does not because 1.6 > 1.
            service = combos.Keys.Where(k => !strength.Contains(k) && combos[k].All(t => Math.Abs(t.Value) <= 1.0 + 1e-9)).ToList();
            d.ServiceSource = "ترکیب‌های بی‌ضریب";
        }
        // Strength combos come first; Distinct drops any repeated name.
        var want = strength.Concat(service).Distinct().ToArray();

        Etabs.Sdk.Table jr = null;
        // At most two reads. If the first is empty and runIfEmpty is set, the analysis is run and
        // the table read again; otherwise the loop stops.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string[] w = want;
            string[] none = new string[0];
            // Selecting exactly the wanted combos and an empty case list limits the Joint
            // Reactions table to those outputs.
            sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref w);
            sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref none);
            try { jr = ctx.Etabs.GetTable("Joint Reactions"); } catch { jr = null; }
            if (jr != null && jr.RowCount > 0) break;
            if (attempt == 0 && runIfEmpty)
            {
                ctx.Log("نتیجهٔ تحلیل در مدل نیست — تحلیلِ ایتبس روی کپیِ مدل اجرا می‌شود...");
                ctx.Etabs.RunAnalysis();   // copy only — user's original is untouched
                // After the run, units are set to kN, m so the second read matches the stated
                // units.
                sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            }
            else break;
        }
        // Without reactions, d returns with only the combo sources set; all later steps depend on
        // reactions.
        if (jr == null || jr.RowCount == 0) return d;

        // Point names map to X, Y, Z here, and the same map places supports, walls and floors.
        var nodes = ctx.Etabs.GetTable("Point Object Connectivity");
        var xyz = new Dictionary<string, double[]>();
        for (int r = 0; r < nodes.RowCount; r++)
            xyz[nodes.Get(r, "UniqueName")] = new[] { nodes.GetNumber(r, "X"), nodes.GetNumber(r, "Y"), nodes.GetNumber(r, "Z") };

        var sup = new Dictionary<string, FdSupport>();
        var keys = new Dictionary<string, FdLoadKey>();

        for (int r = 0; r < jr.RowCount; r++)
        {
            var combo = jr.Get(r, "Output Case");
            // Rows for other outputs and for points without coordinates are skipped.
            if (!want.Contains(combo)) continue;
            var un = jr.Get(r, "Unique Name") ?? jr.Get(r, "UniqueName");
            double[] c; if (un == null || !xyz.TryGetValue(un, out c)) continue;
            var step = jr.Get(r, "Step Type") ?? "";
            // Combo and step type form the key, so multi-step outputs stay separate. An empty step
            // gives "Combo|".
            var k = combo + "|" + step;

            FdLoadKey lk;
            if (!keys.TryGetValue(k, out lk))
            {
                // Each key's factors are worked out once, on the first row that uses it.
                lk = new FdLoadKey { Key = k, Combo = combo, Step = step,
                                     Strength = strength.Contains(combo), Service = service.Contains(combo) };
                // Example: U1 = 1.2 Dead + 1.6 Live, with Dead carrying self-weight, gives
                // DeadFactor 1.2 and LiveFactor 1.6. Patterns missing from a set give 0.
                var ex = Expand(combos, combo);
                lk.DeadFactor = ex.Where(kv => swPats.Contains(kv.Key)).Select(kv => kv.Value).DefaultIfEmpty(0).Max();
                lk.LiveFactor = ex.Where(kv => livePats.Contains(kv.Key)).Select(kv => kv.Value).DefaultIfEmpty(0).Max();
                // Lateral factors are taken by magnitude, ignoring zeros. For 1.0 EX + 0.3 EY this
                // gives Lateral true, LateralFactor 0.3 and LateralUnreduced false, since 0.3 < 1.
                var latF = ex.Where(kv => latPats.Contains(kv.Key) && Math.Abs(kv.Value) > 1e-9).Select(kv => Math.Abs(kv.Value)).ToList();
                lk.Lateral = latF.Count > 0;
                lk.LateralFactor = latF.DefaultIfEmpty(0).Min();   // most conservative = reference for slip ratio
                lk.LateralUnreduced = lk.Lateral && latF.All(f => f >= 0.999999);
                keys[k] = lk;
            }
            FdSupport sn;
            // A new support starts with its current position (X,Y) equal to its node position
            // (NX,NY). Shift later moves only X,Y.
            if (!sup.TryGetValue(un, out sn)) sup[un] = sn = new FdSupport { Id = un, X = c[0], Y = c[1], NX = c[0], NY = c[1] };
            var v = new[] { jr.GetNumber(r, "FX"), jr.GetNumber(r, "FY"), jr.GetNumber(r, "FZ"),
                            jr.GetNumber(r, "MX"), jr.GetNumber(r, "MY"), jr.GetNumber(r, "MZ") };
            // A later row with the same key for the same point overwrites this vector.
            sn.R[k] = v;
            // BaseZ ends as the z of the last accepted reaction row.
            d.BaseZ = c[2];

            double[] es; if (!d.EtabsSum.TryGetValue(k, out es)) d.EtabsSum[k] = es = new double[6];
            es[0] += v[0]; es[1] += v[1]; es[2] += v[2];
            // Plan-only transfer to the origin: Mx += y·Fz, My −= x·Fz, Mz += x·Fy − y·Fx. For
            // example, Fz = 100 at (2,3) adds 300 to Mx and −200 to My. There are no z-lever terms
            // here.
            es[3] += v[3] + c[1] * v[2];
            es[4] += v[4] - c[0] * v[2];
            es[5] += v[5] + c[0] * v[1] - c[1] * v[0];

            // all supports (incl. ~zero) — used for the BASE ELEVATION check
            //   vector[3..5]=Σ force  [6..8]=Σ moments about origin
            double[] cs; if (!d.EtabsCheck.TryGetValue(k, out cs)) d.EtabsCheck[k] = cs = new double[9];
            // Moments are the full r×F about the origin with r = (x, y, z). Slots 0..2 are filled
            // afterwards by BaseReactionCheck.
            cs[3] += v[0]; cs[4] += v[1]; cs[5] += v[2];
            cs[6] += v[3] + c[1] * v[2] - c[2] * v[1];
            cs[7] += v[4] + c[2] * v[0] - c[0] * v[2];
            cs[8] += v[5] + c[0] * v[1] - c[1] * v[0];
        }
        // Supports are kept only if some component under some key exceeds 1e-3. Near-zero supports
        // still count in the sums above.
        d.Supports = sup.Values.Where(s => s.R.Values.Any(r => r.Any(v => Math.Abs(v) > 1e-3))).ToList();
        int i = 0;
        // Keys are numbered R001, R002, … in combo-then-step string order, so the names depend on
        // combo naming.
        foreach (var key in keys.Values.OrderBy(q => q.Combo).ThenBy(q => q.Step))
        { key.SafeName = "R" + (++i).ToString("000"); d.Keys.Add(key); }

        // ── vs ETABS Base Reactions (cross-check, all supports incl. ~zero) ──
        // sum over all supports = ETABS' own Base Reactions, moments about (0,0,0)
        BaseReactionCheck(ctx, d);

        // ── grid lines (elevation-check captions) ──
        try
        {
            // Each X or Y grid line becomes (isX, ID, ordinate); lines of other types are ignored.
            var gt = ctx.Etabs.GetTable("Grid Definitions - Grid Lines");
            for (int r = 0; r < gt.RowCount; r++)
            {
                var gtype = (gt.Get(r, "Grid Line Type") ?? "").Trim();
                if (gtype.Length == 0) continue;   // silently skip empty type (do not raise error)
                if (char.ToUpperInvariant(gtype[0]) == 'X' || char.ToUpperInvariant(gtype[0]) == 'Y')
                    d.Grids.Add(Tuple.Create(char.ToUpperInvariant(gtype[0]) == 'X', gt.Get(r, "ID") ?? "", gt.GetNumber(r, "Ordinate")));
            }
        }
        catch { }

        // ── column dimensions ──
        ReadColumns(ctx, sap, d);

        // ── walls at base level ──
        ReadWalls(ctx, d, xyz);

        // ── dead/live loads of the lowest floor in the model ──
        ReadBaseFloorLoads(ctx, d, xyz);

        // f'c is read from the model (column materials) and overrides the UI value
        double mfc = ModelMaterial.FrameFc(sap, d.Supports.Where(s => s.IsColumn).Select(s => s.Section), ctx.Log);
        // Only a positive f'c overrides the UI value. The section list comes from supports marked
        // as columns in ReadColumns, so that call must come first.
        if (mfc > 0) { d.Fc = mfc; d.FcSource = "مصالحِ ستون‌های پایه"; }

        // Sets kN, m as the present units before returning.
        sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);   // restore (no effect on model)
        return d;
    }

    /// <summary>Σ joint reactions over all supports and compare with ETABS’ own Base Reactions.</summary>
    static void BaseReactionCheck(Etabs.Sdk.ControlContext ctx, FdInput d)
    {
        // A failure here only adds a note; rows already compared keep their results.
        try
        {
            var tb = ctx.Etabs.GetTable("Base Reactions");
            for (int r = 0; r < tb.RowCount; r++)
            {
                // The key is built as in Read, so only combo/step pairs that were collected are
                // compared. A null step joins as an empty string.
                var k = tb.Get(r, "Output Case") + "|" + tb.Get(r, "Step Type");
                double[] cs;
                if (!d.EtabsCheck.TryGetValue(k, out cs)) continue;
                double bx = tb.GetNumber(r, "X"), by = tb.GetNumber(r, "Y"), bz = tb.GetNumber(r, "Z");
                // A missing reference coordinate becomes 0, so those components are measured about
                // the origin.
                if (double.IsNaN(bx)) bx = 0; if (double.IsNaN(by)) by = 0; if (double.IsNaN(bz)) bz = 0;
                var bF = new[] { tb.GetNumber(r, "FX"), tb.GetNumber(r, "FY"), tb.GetNumber(r, "FZ"),
                                 tb.GetNumber(r, "MX"), tb.GetNumber(r, "MY"), tb.GetNumber(r, "MZ") };
                // Σ about ETABS row X/Z coordinate (convention-independent)
                double mx = cs[3], my = cs[4], mz = cs[5];
                // Moves the origin moments to ETABS' reference point b using M_b = M_o − b×F. For
                // example, Fz = 100 at the origin with b = (2,0,0) raises My by 200.
                double bx6 = cs[6] - (by * mz - bz * my);
                double mx7 = cs[7] - (bz * mx - bx * mz);
                double mz8 = cs[8] - (bx * my - by * mx);
                double[] eG = { mx, my, mz, bx6, mx7, mz8 };
                // Each component's error is |diff| / max(1, |ETABS|), relative above 1 and
                // absolute below it. For example, 1005 against 1000 gives 0.005, and 0.4 against
                // 0.1 gives 0.3. The largest of the six is kept.
                double err = 0; for (int i = 0; i < 6; i++) err = Math.Max(err, Math.Abs(eG[i] - bF[i]) / Math.Max(1, Math.Abs(bF[i])));
                // store: [0]=Σ joint FZ, [1]=ETABS base FZ, [2]=max relative error
                cs[0] = mz; cs[1] = bF[2]; cs[2] = err;
            }
        }
        catch (Exception e) { d.Notes.Add("جدولِ Base Reactions ِ ایتبس خوانده نشد: " + e.Message); }
    }

    /// <summary>For each support reads base column width/depth from ETABS (by section/rotation) and shifts the reactions to the column centre.</summary>
    static void ReadColumns(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, FdInput d)
    {
        try
        {
            // Column members are linked to support points here; the next table maps each member to
            // its section name.
            var cc = ctx.Etabs.GetTable("Column Object Connectivity");
            var fd = ctx.Etabs.GetTable("Frame Assignments - Section Properties");
            var memSec = new Dictionary<string, string>();
            for (int r = 0; r < fd.RowCount; r++) memSec[fd.Get(r, "UniqueName")] = fd.Get(r, "Section Property");

            var dim = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Each dim entry holds depth, width and a circular flag (1 = circle).
                var cr = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Rectangular");
                for (int r = 0; r < cr.RowCount; r++)
                    dim[cr.Get(r, "Name")] = new[] { cr.GetNumber(r, "Depth"), cr.GetNumber(r, "Width"), 0.0 };
            }
            catch { }
            try
            {   // circular section: diameter → equivalent square, basis marked circ=1 (for ρ and bar drawing)
                var cr = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Circle");
                for (int r = 0; r < cr.RowCount; r++)
                {
                    double dia = cr.GetNumber(r, "Diameter"); if (!(dia > 0)) dia = cr.GetNumber(r, "t3");
                    if (!(dia > 0)) continue;
                    // For example, a 0.5 m circle gives a side of 0.443 m, and both shapes have an
                    // area of about 0.196 m².
                    double sq = dia * Math.Sqrt(Math.PI) / 2.0;   // equivalent-area square side
                    dim[cr.Get(r, "Name")] = new[] { sq, sq, 1.0 };
                }
            }
            catch { }
            // steel/composite: dimension in the shear-length direction = flange width (I) / side (box,tube) / OD (pipe)
            Action<string, string, string> steelTable = (tbl, cDepth, cWidth) =>
            {
                try
                {
                    var tb = ctx.Etabs.GetTable(tbl);
                    for (int r = 0; r < tb.RowCount; r++)
                    {
                        // Concrete entries take priority, because a name already in dim is never
                        // replaced by a steel table.
                        var nm = tb.Get(r, "Name"); if (string.IsNullOrEmpty(nm) || dim.ContainsKey(nm)) continue;
                        double depth = tb.GetNumber(r, cDepth); if (depth <= 0) depth = tb.GetNumber(r, "t3");
                        double width = tb.GetNumber(r, cWidth); if (width <= 0) width = tb.GetNumber(r, "t2");
                        if (width <= 0) width = depth;
                        // Steel sizes are enlarged by 0.15 and floored at 0.40. For example, depth
                        // 0.30 and width 0.15 become 0.45 × 0.40. Zero depth adds nothing.
                        if (depth > 0) dim[nm] = new[] { Math.Max(0.40, depth + 0.15), Math.Max(0.40, width + 0.15), 0.0 };
                    }
                }
                catch { }
            };
            steelTable("Frame Section Property Definitions - Steel I/Wide Flange", "Depth", "Top Flange Width");
            steelTable("Frame Section Property Definitions - Steel Box/Tube", "Depth", "Width");
            // Pipes use the outer diameter for both sides.
            steelTable("Frame Section Property Definitions - Steel Pipe", "Outer Diameter", "Outer Diameter");

            // remaining section names: direct from model (Tube/I/Pipe)
            foreach (var nm in memSec.Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Other section names are tried through the API as tube, then I, then pipe. The
                // first call that returns 0 with a positive height sets the size.
                if (string.IsNullOrEmpty(nm) || dim.ContainsKey(nm)) continue;
                try
                {
                    string fn = "", mat = "", sfn = "", gid = ""; int color = 0; double h1=0,w1=0,h2=0,w2=0,t2=0,t3=0,tf=0,tw=0;
                    if (sap.PropFrame.GetTube(nm, ref fn, ref mat, ref h1, ref w1, ref t2, ref t3, ref color, ref sfn, ref gid) == 0 && h1 > 0)
                        dim[nm] = new[] { Math.Max(0.40, h1 + 0.15), Math.Max(0.40, w1 + 0.15), 0.0 };
                    else if (sap.PropFrame.GetISection(nm, ref fn, ref mat, ref h1, ref w1, ref tf, ref tw, ref w2, ref h2, ref color, ref sfn, ref gid) == 0 && h1 > 0)
                        dim[nm] = new[] { Math.Max(0.40, h1 + 0.15), Math.Max(0.40, Math.Max(w1, w2) + 0.15), 0.0 };
                    else if (sap.PropFrame.GetPipe(nm, ref fn, ref mat, ref h1, ref t3, ref color, ref sfn, ref gid) == 0 && h1 > 0)
                        dim[nm] = new[] { Math.Max(0.40, h1 + 0.15), Math.Max(0.40, h1 + 0.15), 0.0 };
                }
                catch { }
            }

            // Only supports kept after the near-zero filter can be matched to columns.
            var byName = d.Supports.ToDictionary(s => s.Id, s => s);
            for (int r = 0; r < cc.RowCount; r++)
            {
                var uName = cc.Get(r, "Unique Name") ?? cc.Get(r, "UniqueName");
                // Either end of a column may sit on a support, so both are checked.
                foreach (var side in new[] { "UniquePtI", "UniquePtJ" })
                {
                    FdSupport sn2; if (!byName.TryGetValue(cc.Get(r, side) ?? "", out sn2)) continue;
                    string sec; if (!memSec.TryGetValue(uName ?? "", out sec) || sec == null) continue;
                    double[] dm; if (!dim.TryGetValue(sec, out dm)) continue;
                    // y-direction shear (Vy)? — if |Λ21|≥|Λ22|
                    bool vyDir = true;
                    try
                    {
                        var tt = new double[9];
                        // If the matrix is unavailable, vyDir stays true and the section is
                        // treated as unrotated.
                        if (sap.FrameObj.GetTransformationMatrix(uName, ref tt, true) == 0 && tt != null && tt.Length >= 9)
                            vyDir = Math.Abs(tt[1]) >= Math.Abs(tt[4]);   // Λ21 vs Λ22
                    }
                    catch { }
                    // For example, with depth 0.6, width 0.4 and vyDir true, Cx = 0.6 and Cy =
                    // 0.4; with vyDir false they swap.
                    sn2.Cx = vyDir ? dm[0] : dm[1];
                    sn2.Cy = vyDir ? dm[1] : dm[0];
                    sn2.IsColumn = true;
                    sn2.Circular = dm[2] > 0;
                    sn2.Section = sec;
                    // The plan offset of the insertion point at this end decides the shift.
                    // Offsets of 0.1 mm or less are ignored.
                    var dxy = Insertion.PlanShift(sap, uName, side == "UniquePtJ");
                    if (Math.Abs(dxy[0]) > 1e-4 || Math.Abs(dxy[1]) > 1e-4) Shift(d, sn2, dxy[0], dxy[1]);
                }
            }
        }
        catch (Exception e) { d.Notes.Add("ابعادِ ستون‌های پایه خوانده نشد: " + e.Message); }
    }

    /// <summary>Shifts joint reactions to the column center: Mx += (y₀-y)·Fz, My += -(x₀-x)·Fz. Fx,Fy,Fz unchanged.</summary>
    static void Shift(FdInput d, FdSupport s, double dx, double dy)
    {
        // The position is set from the node, not from the previous X,Y. Here ax = −dx and ay =
        // −dy.
        s.X = s.NX + dx; s.Y = s.NY + dy;
        double ax = s.NX - s.X, ay = s.NY - s.Y;
        foreach (var rr in s.R.Values)
        {
            // Example: dx = 0.1, dy = 0 and Fz = 500 give ax = −0.1, so My grows by 50 and Mx is
            // unchanged.
            rr[3] += ay * rr[2];                 // Mx
            rr[4] -= ax * rr[2];                 // My
            rr[5] += ax * rr[1] - ay * rr[0];    // Mz about vertical axis
        }
        // eccentricity direction → FIX which corner (prevents mirroring)
        if (dx > 0.02) s.FixXm = true; else if (dx < -0.02) s.FixXp = true;   // shift into X- (or X+) edge
        // Only shifts over 20 mm set a Fix flag. A positive shift marks the minus edge, and a
        // negative shift marks the plus edge.
        if (dy > 0.02) s.FixYm = true; else if (dy < -0.02) s.FixYp = true;
        // Counts shifted columns and keeps the largest plan shift length.
        d.ShiftedColumns++; d.MaxShift = Math.Max(d.MaxShift, Math.Sqrt(dx * dx + dy * dy));
    }

    /// <summary>
    /// Walls at foundation level: center-line ends (plan) + thickness, pier label,
    /// material modulus and stiffness modifier, plus the first-story height.
    /// </summary>
    static void ReadWalls(Etabs.Sdk.ControlContext ctx, FdInput d, Dictionary<string, double[]> xyz)
    {
        // Any failure outside the inner guards ends wall reading, keeping walls already added.
        try
        {
            var tb = ctx.Etabs.GetTable("Wall Object Connectivity");
            var thick = new Dictionary<string, double>();
            var matByWall = new Dictionary<string, string>();
            // If SapModel is not a cSapModel, wall modulus and modifier are not read.
            ETABSv1.cSapModel sap2 = ctx.Etabs.SapModel as ETABSv1.cSapModel;
            // story height: diaphragm z, not joint z (wall might be at top of first story)
            double h = 0;
            try
            {
                var fl = ctx.Etabs.GetTable("Floor Object Connectivity");
                var zs = new List<double>();
                for (int r = 0; r < fl.RowCount; r++)
                {
                    // A floor counts only if its average point z is more than 0.3 m above BaseZ.
                    // For example, floors at 3.2 and 6.4 with BaseZ 0 give h = 3.2.
                    var zl = new[] { "UniquePt1", "UniquePt2", "UniquePt3" }.Select(c => fl.Get(r, c)).Where(k => k != null && xyz.ContainsKey(k)).Select(k => xyz[k][2]).ToList();
                    if (zl.Count > 0 && zl.Average() > d.BaseZ + 0.3) zs.Add(zl.Average());
                }
                if (zs.Count > 0) h = zs.Min() - d.BaseZ;
            }
            catch { }
            // Fallback is the lowest joint more than 0.3 m above the base, or 3 m if there is
            // none.
            if (h <= 0) h = (xyz.Values.Select(q => q[2] - d.BaseZ)).Where(z => z > 0.3).DefaultIfEmpty(3).Min();
            d.FirstStoryH = h;
            var pierOf = new Dictionary<string, string>();
            try
            {
                // section → thickness and material name per wall
                var wsec = ctx.Etabs.GetTable("Area Assignments - Section Properties");
                var spec = ctx.Etabs.GetTable("Wall Property Definitions - Specified");
                var thByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var matByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int r = 0; r < spec.RowCount; r++) { thByName[spec.Get(r, "Name")] = spec.GetNumber(r, "Wall Thickness"); matByName[spec.Get(r, "Name")] = spec.Get(r, "Material") ?? ""; }
                // The section column is the first header containing "Section"; otherwise a fixed
                // name is used.
                var secCol = wsec.Columns.FirstOrDefault(c => c.IndexOf("Section", StringComparison.OrdinalIgnoreCase) >= 0) ?? "Section Property";
                // Walls whose section is not in the specified-wall table get no thickness or
                // material and fall back to defaults.
                for (int r = 0; r < wsec.RowCount; r++)
                { double tv; string sn2 = wsec.Get(r, secCol) ?? ""; if (thByName.TryGetValue(sn2, out tv)) { thick[wsec.Get(r, "UniqueName")] = tv; string mm;if (matByName.TryGetValue(sn2, out mm)) matByWall[wsec.Get(r, "UniqueName")] = mm; } }
            }
            catch { }
            try
            {   // pier label (relation between pier sub-walls → SAFE corner-joint bridge)
                var pl = ctx.Etabs.GetTable("Area Assignments - Pier Labels");
                // Accepts either pier column header; a wall without a label gets no entry.
                for (int r = 0; r < pl.RowCount; r++) pierOf[pl.Get(r, "UniqueName") ?? ""] = pl.Get(r, "Pier Name") ?? pl.Get(r, "Pier") ?? "";
            }
            catch { }

            var byName = d.Supports.ToDictionary(s => s.Id, s => s);
            for (int r = 0; r < tb.RowCount; r++)
            {
                // only the wall points lying at the base level
                var pts = new[] { "UniquePt1", "UniquePt2", "UniquePt3", "UniquePt4" }.Select(c => tb.Get(r, c)).Where(k => k != null && xyz.ContainsKey(k))
                                                                                         .Where(k => Math.Abs(xyz[k][2] - d.BaseZ) < 0.01).ToList();
                // A wall needs at least two points within 10 mm of BaseZ, and the first two in
                // point order become its ends.
                if (pts.Count < 2) continue;
                string name = tb.Get(r, "UniqueName") ?? "";
                double tk; thick.TryGetValue(name, out tk);
                string pier; pierOf.TryGetValue(name, out pier);
                var p1 = xyz[pts[0]]; var p2 = xyz[pts[1]];
                // d.Walls takes every such wall, including those dropped by the length test below.
                // Missing or non-positive thickness becomes 0.25.
                d.Walls.Add(new[] { p1[0], p1[1], p2[0], p2[1], tk > 0 ? tk : 0.25 });
                // An end links to a support only if that point is a retained support; otherwise it
                // stays null.
                FdSupport s1, s2; byName.TryGetValue(pts[0], out s1); byName.TryGetValue(pts[1], out s2);
                var wl = new FdWall
                {
                    Name = name, Pier = pier ?? "", X1 = p1[0], Y1 = p1[1], X2 = p2[0], Y2 = p2[1],
                    T = tk > 0 ? tk : 0.25, S1 = s1, S2 = s2, H = h
                };
                if (wl.Length < 0.05) continue;   // near-zero-length segments (ETABS shell remnant) removed
                if (sap2 != null)
                {
                    try
                    {   // E = Ec of the wall material; modifier of the area object kept separately
                        string mn;
                        double mEc=0, gg=0, uu=0, aa=0;
                        // E is set only when the wall's material is known, the API call returns 0
                        // and the modulus is positive.
                        if (matByWall.TryGetValue(name, out mn) && !string.IsNullOrEmpty(mn) && sap2.PropMaterial.GetMPIsotropic(mn, ref mEc, ref gg, ref uu, ref aa) == 0 && mEc > 0)
                            wl.E = mEc;
                        double[] me = null;   // modifiers[0] = Modulus of Elasticity
                        if (sap2.AreaObj.GetModifiers(name, ref me) == 0 && me != null && me.Length > 0 && me[0] > 0) wl.Mod = me[0];
                    }
                    catch { }
                }
                d.WallList.Add(wl);
                // WallCount counts the accepted walls meeting at each support.
                if (s1 != null) s1.WallCount++;
                if (s2 != null) s2.WallCount++;
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the lowest floor (diaphragm) in the model and takes the largest
    /// Dead/Live uniform load (per m²) on it.
    /// </summary>
    static void ReadBaseFloorLoads(Etabs.Sdk.ControlContext ctx, FdInput d, Dictionary<string, double[]> xyz)
    {
        try
        {
            // Each floor's elevation is the average z of its first three points that have
            // coordinates.
            var fl = ctx.Etabs.GetTable("Floor Object Connectivity");
            var elev = new Dictionary<string, double>();
            for (int r = 0; r < fl.RowCount; r++)
            {
                var zs = new[] { "UniquePt1", "UniquePt2", "UniquePt3" }.Select(c => fl.Get(r, c)).Where(k => k != null && xyz.ContainsKey(k)).Select(k => xyz[k][2]).ToList();
                if (zs.Count > 0) elev[fl.Get(r, "Unique Name") ?? fl.Get(r, "UniqueName") ?? ""] = zs.Average();
            }
            // With no floors, the base-floor values stay as they were.
            if (elev.Count == 0) return;
            // if there is any floor at reactions table level (z=BaseZ),
            // the reactions already contain its load → adding it again would be double counting.
            if (elev.Values.Any(z => Math.Abs(z - d.BaseZ) < 0.05))
            {
                d.BaseFloorDead = 0; d.BaseFloorLive = 0;
                d.BaseFloorSource = "کفِ ترازِ پایه در مدل هست (بارش در واکنش‌ها)";
                return;
            }
            double zMin = elev.Values.Min();
            // Floors within 50 mm of the lowest elevation form the base set.
            var base0 = new HashSet<string>(elev.Where(kv => Math.Abs(kv.Value - zMin) < 0.05).Select(kv => kv.Key));

            // dead patterns that carry self-weight are skipped; the other dead and live patterns count in full
            var ptype = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var sw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lp = ctx.Etabs.GetTable("Load Pattern Definitions");
            // Pattern types and self-weight flags are read again here.
            for (int r = 0; r < lp.RowCount; r++) { ptype[lp.Get(r, "Name")] = (lp.Get(r, "Type") ?? "").ToLowerInvariant(); if (lp.GetNumber(r, "Self Weight Multiplier") > 0) sw.Add(lp.Get(r, "Name")); }

            var fu = ctx.Etabs.GetTable("Area Load Assignments - Uniform");
            var dead = new Dictionary<string, double>(); var live = new Dictionary<string, double>();
            for (int r = 0; r < fu.RowCount; r++)
            {
                var un = fu.Get(r, "UniqueName") ?? fu.Get(r, "Unique Name") ?? "";
                if (!base0.Contains(un)) continue;
                var dir = (fu.Get(r, "Direction") ?? "").ToLowerInvariant();
                // Only gravity-direction or "z" loads count.
                if (!(dir.Contains("grav") || dir == "z")) continue;
                var pat = fu.Get(r, "Load Pattern") ?? ""; string pt; ptype.TryGetValue(pat, out pt); pt = pt ?? "";
                // The magnitude is used, so the sign of the load does not matter.
                var v = Math.Abs(fu.GetNumber(r, "Load"));
                if (double.IsNaN(v)) continue;
                // Loads add up per floor. Dead counts only for patterns without self-weight, and
                // other pattern types are ignored.
                if (pt.Contains("live")) { double o; live[un] = (live.TryGetValue(un, out o) ? o : 0) + v; }
                else if (pt.Contains("dead") && !sw.Contains(pat)) { double o; dead[un] = (dead.TryGetValue(un, out o) ? o : 0) + v; }
            }
            if (dead.Count + live.Count == 0) return;
            // Takes the largest per-floor sum, not an average. For example, floors with 1.5+0.5
            // and 3.0 of dead give 3.0.
            d.BaseFloorDead = dead.Values.DefaultIfEmpty(0).Max();
            d.BaseFloorLive = live.Values.DefaultIfEmpty(0).Max();
            d.BaseFloorSource = "بارِ پایین‌ترین کفِ مدل (تراز " + zMin.ToString("0.00", Inv) + " m)";
        }
        catch { }
    }

    /// <summary>
    /// Flattens a combo into pattern and case factors, multiplying nested factors. For example, C =
    /// 1.2 D + 1.0 E with E = 0.5 L gives {D: 1.2, L: 0.5}. Below depth 6 it returns empty, so
    /// cyclic nesting ends.
    /// </summary>
    static Dictionary<string, double> Expand(Dictionary<string, List<KeyValuePair<string, double>>> c, string name, double f = 1, int depth = 0)
    {
        var r = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        List<KeyValuePair<string, double>> l;
        // An unknown name gives an empty map, so all its factors read as 0.
        if (depth > 6 || !c.TryGetValue(name, out l)) return r;
        foreach (var t in l)
            if (c.ContainsKey(t.Key))
                foreach (var kv in Expand(c, t.Key, f * t.Value, depth + 1)) { double o; r[kv.Key] = (r.TryGetValue(kv.Key, out o) ? o : 0) + kv.Value; }
            else { double o; r[t.Key] = (r.TryGetValue(t.Key, out o) ? o : 0) + f * t.Value; }
        return r;
    }

    /// <summary>
    /// Returns the largest FZ over the given keys for one support, never below 0. Keys without a
    /// vector are skipped. For example, FZ values of 120 and −30 give 120, and all-negative values
    /// give 0.
    /// </summary>
    public static double Pmax(FdSupport s, IEnumerable<FdLoadKey> keys)
    {
        double p = 0; double[] r;
        foreach (var k in keys) if (s.R.TryGetValue(k.Key, out r)) p = Math.Max(p, r[2]);
        return p;
    }
}
