/*
 * Computes nominal capacities for every beam, column and wall pier in a StructureModel. It stores
 * them on the model's own member objects, or records an Issue text when a member cannot be rated.
 * Compute is the entry point. It exports the concrete design summary tables through SeismicTables,
 * reads section geometry, materials and rebar through the ETABS API, and gets column axial loads
 * from Axial. It then calls the pure formulas BeamMn and ColumnMn. Design areas and axial loads
 * are used when available; otherwise the rebar defined in the section is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ظرفیت‌های اسمی (بدون φ، N و mm) برای روش مکانیزم طبقه‌ای:
///   تیر: Mn = As·fy·(d − a/2) از آرماتور طراحی‌شده در هر سر (بی آن، آرماتور تعریف‌شده در مقطع)؛
///   ستون: سازگاری کرنش (εcu = ۰٫۰۰۳، بلوک ویتنی) در 1.0D + 0.5L با چیدمان میلگرد مقطع و مساحت طراحی‌شده؛
///   دیوار: Vn = Acv(αc√f'c + ρt·fy) ≤ 0.66Acv√f'c با ρt = ۰٫۰۰۲۵.
/// </summary>
public static class SectionCapacity
{
    /// <summary>
    /// Transverse reinforcement ratio assumed for every wall in the Vn formula.
    /// </summary>
    public const double RhoT = 0.0025;
    /// <summary>
    /// Steel modulus and ultimate concrete strain used in the strain-compatibility solve.
    /// </summary>
    const double Es = 200000, Ecu = 0.003;

    public static void Compute(ControlContext ctx, cSapModel sap, StructureModel m)
    {
        string code = "";
        sap.DesignConcrete.GetCode(ref code);
        // An empty design code falls back to "ACI 318-14", which is used to name the exported
        // summary tables.
        if (string.IsNullOrEmpty(code)) code = "ACI 318-14";
        string folder = ctx.OutputFolder;

        // تیرها: مساحت بالا/پایین در کمترین و بیشترین ایستگاه = سرهای I و J
        var bd = SeismicTables.Export(ctx, sap, folder, "05_beam_design.csv", "Concrete Beam Design Summary - " + code, "UniqueName", "FTopArea", "FBotArea");
        // Maps each beam name to its design-table rows. Each row is [station location, top area,
        // bottom area].
        var beamRows = new Dictionary<string, List<double[]>>();
        if (bd != null)
        {
            int cN = bd.Column("UniqueName", 2), cLoc = bd.Column("Location", 5), cT = bd.Column("FTopArea", 6), cB = bd.Column("FBotArea", 7);
            foreach (var r in bd.Rows)
            {
                string name = CsvTable.Cell(r, cN);
                if (!beamRows.ContainsKey(name)) beamRows[name] = new List<double[]>();
                beamRows[name].Add(new[] { SeismicTables.Num(r, cLoc), SeismicTables.Num(r, cT), SeismicTables.Num(r, cB) });
            }
        }
        foreach (var b in m.Beams)
        {
            double h, w, fc, fy, ct = 0, cb = 0, ti = 0, tj = 0, bi = 0, bj = 0;
            // Beams whose section is not a concrete rectangle keep the Issue set by Rectangle and
            // get no capacity.
            if (!Rectangle(sap, b.Prop, out h, out w, out fc, out b.Issue)) continue;
            string lm = "", cm = "";
            // The areas filled by GetRebarBeam become the fallback when the design table has no
            // rows for this beam.
            if (sap.PropFrame.GetRebarBeam(b.Prop, ref lm, ref cm, ref ct, ref cb, ref ti, ref tj, ref bi, ref bj) != 0 || !RebarFy(sap, lm, out fy))
            {
                b.Issue = "آرماتورِ تیر در مقطع «" + b.Prop + "» تعریف نشده";
                continue;
            }
            List<double[]> rows;
            if (beamRows.TryGetValue(b.Name, out rows) && rows.Count > 0)
            {
                var i = rows.OrderBy(r => r[0]).First(); var j = rows.OrderBy(r => r[0]).Last();
                ti = i[1]; bi = i[2]; tj = j[1]; bj = j[2];
            }
            // Top steel resists negative moment with d = h − top cover, and bottom steel resists
            // positive moment with d = h − bottom cover.
            b.MnNegI = BeamMn(ti, w, h - ct, fc, fy); b.MnPosI = BeamMn(bi, w, h - cb, fc, fy);
            b.MnNegJ = BeamMn(tj, w, h - ct, fc, fy); b.MnPosJ = BeamMn(bj, w, h - cb, fc, fy);
        }

        // ستون‌ها: مساحت طراحی‌شده و پیام O/S
        var cd = SeismicTables.Export(ctx, sap, folder, "05_column_design.csv", "Concrete Column Design Summary - " + code, "UniqueName", "As");
        var colAs = new Dictionary<string, double>();
        var colNote = new Dictionary<string, string>();
        if (cd != null)
        {
            int cN = cd.Column("UniqueName", 2), cSt = cd.Column("Status", 4), cE = cd.Column("ErrMsg", 5), cA = cd.Column("As", 7);
            foreach (var r in cd.Rows)
            {
                string name = CsvTable.Cell(r, cN), st = CsvTable.Cell(r, cSt), err = CsvTable.Cell(r, cE);
                // Keeps the largest required area over all of a column's stations.
                colAs[name] = Math.Max(colAs.ContainsKey(name) ? colAs[name] : 0, SeismicTables.Num(r, cA));
                // An O/S status takes priority. Otherwise any error message not starting with "No
                // Message" becomes the column's note.
                if (st.IndexOf("O/S", StringComparison.OrdinalIgnoreCase) >= 0) colNote[name] = st;
                else if (err.Length > 0 && !err.StartsWith("No Message", StringComparison.OrdinalIgnoreCase)) colNote[name] = err;
            }
        }
        var axial = Axial(sap, m);
        foreach (var c in m.Columns)
        {
            double t3, t2, fc, fy, cover = 0, ab = 0, dia = 0;
            if (!Rectangle(sap, c.Prop, out t3, out t2, out fc, out c.Issue)) continue;
            string lm = "", cm = "", size = "", tie = ""; int pattern = 0, conf = 0, nc = 0, n3 = 0, n2 = 0, t2n = 0, t3n = 0; double sp = 0; bool design = false;
            if (sap.PropFrame.GetRebarColumn(c.Prop, ref lm, ref cm, ref pattern, ref conf, ref cover, ref nc, ref n3, ref n2, ref size, ref tie, ref sp, ref t2n, ref t3n, ref design) != 0
                || pattern != 1 || n3 < 2 || n2 < 2 || sap.PropRebar.GetRebarProps(size, ref ab, ref dia) != 0 || !RebarFy(sap, lm, out fy))
            {
                c.Issue = "چیدمانِ مستطیلیِ آرماتور در مقطع «" + c.Prop + "» نیست";
                continue;
            }
            string note;
            if (colNote.TryGetValue(c.Name, out note)) c.Note = note;
            // Bars in the rectangular layout: n3 bars on each of two faces plus n2 − 2 more on
            // each of the two sides. For example, n3 = 4 and n2 = 3 gives 8 + 2 = 10 bars, the
            // same count ColumnMn builds.
            int bars = 2 * n3 + 2 * (n2 - 2);
            double a;
            // مساحت طراحی‌شده با همان چیدمان؛ ستونِ O/S با آرماتورِ تعریف‌شده
            if (c.Note.Length == 0 && colAs.TryGetValue(c.Name, out a) && a > 0) ab = a / bars;
            // The designed total area is spread evenly, for example 4000 / 10 = 400 per bar. A
            // column with a note keeps the bar area from GetRebarProps.
            double[] p;
            if (axial.TryGetValue(c.Name, out p)) { c.PBot = p[0]; c.PTop = p[1]; }
            // محور محلی ۲ در زاویهٔ صفر هم‌امتداد X است: M3 (عمق t3) در برابر تاب خوردن در X
            bool turned = Math.Abs(Math.Sin(c.Angle * Math.PI / 180)) > 0.7071;
            // The M3 capacity uses depth t3 with n3 bars per face. The M2 call swaps the
            // dimensions and bar counts.
            double m3Top = ColumnMn(t2, t3, cover, n3, n2, ab, fc, fy, c.PTop), m3Bot = ColumnMn(t2, t3, cover, n3, n2, ab, fc, fy, c.PBot);
            double m2Top = ColumnMn(t3, t2, cover, n2, n3, ab, fc, fy, c.PTop), m2Bot = ColumnMn(t3, t2, cover, n2, n3, ab, fc, fy, c.PBot);
            c.MnTopX = turned ? m2Top : m3Top; c.MnBotX = turned ? m2Bot : m3Bot;
            c.MnTopY = turned ? m3Top : m2Top; c.MnBotY = turned ? m3Bot : m2Bot;
        }

        // دیوارها
        double wallFy = 0;
        int nm = 0; string[] rebars = null;
        sap.PropMaterial.GetNameList(ref nm, ref rebars, eMatType.Rebar);
        // Every wall uses the fy of the first rebar material in the model. Without one, every
        // panel is given an Issue.
        bool hasFy = rebars != null && rebars.Length > 0 && RebarFy(sap, rebars[0], out wallFy);
        foreach (var pier in m.Piers)
        {
            var st = m.Story(pier.Story);
            foreach (var w in pier.Panels)
            {
                eWallPropType wt = eWallPropType.Specified; eShellType sh = eShellType.ShellThin; string mat = "", notes = "", guid = ""; double t = 0, fc = 0; int color = 0;
                if (sap.PropArea.GetWall(w.Prop, ref wt, ref sh, ref mat, ref t, ref color, ref notes, ref guid) != 0 || !ConcreteFc(sap, mat, out fc) || !hasFy)
                {
                    w.Issue = "دیوارِ بتنی با مصالح و آرماتورِ معلوم نیست";
                    continue;
                }
                // Aspect ratio is story height over panel length. It is zero when the story or the
                // length is unknown, which gives αc = 0.25.
                double acv = w.Length * t, ratio = st == null || w.Length <= 0 ? 0 : st.Height / w.Length;
                // αc is 0.25 up to a ratio of 1.5 and 0.17 from 2.0, and linear in between. For
                // example, a ratio of 1.75 gives 0.25 − 0.04 = 0.21.
                double ac = ratio <= 1.5 ? 0.25 : ratio >= 2.0 ? 0.17 : 0.25 - (ratio - 1.5) / 0.5 * 0.08;
                // Example: f'c = 25 and fy = 400 give Acv(0.25·5 + 1.0) = 2.25Acv, under the cap
                // 0.66·5·Acv = 3.3Acv.
                w.Vn = Math.Min(acv * (ac * Math.Sqrt(fc) + RhoT * wallFy), 0.66 * acv * Math.Sqrt(fc));
            }
        }
        // The logged counts include only members left without an Issue.
        ctx.Log("   ظرفیت‌ها: " + m.Beams.Count(b => b.Issue.Length == 0) + " تیر، " + m.Columns.Count(c => c.Issue.Length == 0) + " ستون، "
                + m.Piers.Sum(p => p.Panels.Count(w => w.Issue.Length == 0)) + " دیوار");
    }

    /// <summary>Mn تیر مستطیلی با آرماتور کششی As در عمق مؤثر d.</summary>
    public static double BeamMn(double As, double b, double d, double fc, double fy)
    {
        // Zero or negative steel gives zero capacity instead of a negative lever arm.
        if (As <= 0) return 0;
        // Example: As = 1000, fy = 400, f'c = 25, b = 300 gives a ≈ 62.7. With d = 450, Mn ≈
        // 400000·418.6 ≈ 167.5e6.
        double a = As * fy / (0.85 * fc * b);
        return As * fy * (d - a / 2);
    }

    /// <summary>
    /// Mn ستون مستطیلی با پهنای b و عمق h در بار محوری P (فشار مثبت): nFace میلگرد در هر وجهِ عمود بر عمق،
    /// nSide میلگرد (با گوشه‌ها) در هر وجهِ کناری، همه با مساحت ab.
    /// </summary>
    public static double ColumnMn(double b, double h, double cover, int nFace, int nSide, double ab, double fc, double fy, double P)
    {
        var d = new List<double>(); var As = new List<double>();
        for (int k = 0; k < nSide; k++)
        {
            // Bar rows are spaced evenly from cover to h − cover, so nSide must be at least 2.
            // Compute checks this before calling.
            d.Add(cover + (h - 2 * cover) * k / (nSide - 1));
            // The two end rows carry nFace bars and the inner rows two bars each. For example,
            // nSide = 3 and nFace = 4 gives 4, 2 and 4 bars.
            As.Add((k == 0 || k == nSide - 1 ? nFace : 2) * ab);
        }
        // β1 is 0.85 up to f'c 28, drops 0.05 per 7, and stops at 0.65. For example, 35 gives
        // 0.80.
        double beta = Math.Max(0.65, Math.Min(0.85, 0.85 - 0.05 * (fc - 28) / 7));
        Func<double, double[]> forces = c =>
        {
            // Given a neutral-axis depth c, returns the axial force and the moment about
            // mid-depth. The stress block is capped at the full depth h.
            double a = Math.Min(beta * c, h), cc = 0.85 * fc * a * b, n = cc, mom = cc * (h / 2 - a / 2);
            for (int i = 0; i < d.Count; i++)
            {
                // Steel stress comes from the linear strain at the bar depth and is clipped to
                // ±fy. Bars below the neutral axis are in tension.
                double fs = Math.Max(-fy, Math.Min(fy, Es * Ecu * (c - d[i]) / c));
                // Bars inside the stress block subtract the concrete they displace.
                if (d[i] < a) fs -= 0.85 * fc;
                n += As[i] * fs; mom += As[i] * fs * (h / 2 - d[i]);
            }
            return new[] { n, mom };
        };
        // A tiny c approximates pure tension and c = 100h approximates pure compression. Axial
        // force rises with c between these bounds, which is what allows the bisection.
        double lo = 1e-6 * h, hi = 100 * h;
        // بیرون از بازهٔ کشش خالص تا فشار خالص، ظرفیت خمشی نیست
        if (P <= forces(lo)[0] || P >= forces(hi)[0]) return 0;
        // Bisection narrows c until the section's axial force matches P, then returns the moment
        // at that c.
        for (int it = 0; it < 100; it++)
        {
            double mid = (lo + hi) / 2;
            if (forces(mid)[0] < P) lo = mid; else hi = mid;
        }
        // A negative moment is reported as zero capacity.
        return Math.Max(0, forces((lo + hi) / 2)[1]);
    }

    /// <summary>بار محوری پای و سرِ ستون‌ها (فشار مثبت) در 1.0D + 0.5L از نتایج حالت‌های بار مرده و زنده.</summary>
    private static Dictionary<string, double[]> Axial(cSapModel sap, StructureModel m)
    {
        var factor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] pats = null;
        sap.LoadPatterns.GetNameList(ref n, ref pats);
        foreach (var p in pats ?? new string[0])
        {
            eLoadPatternType t = eLoadPatternType.Other;
            sap.LoadPatterns.GetLoadType(p, ref t);
            // Dead and superimposed dead patterns get a factor of 1.0, and live, reducible live
            // and roof live get 0.5. Any other pattern is ignored.
            if (t == eLoadPatternType.Dead || t == eLoadPatternType.SuperDead) factor[p] = 1.0;
            else if (t == eLoadPatternType.Live || t == eLoadPatternType.ReduceLive || t == eLoadPatternType.Rooflive) factor[p] = 0.5;
        }
        var map = new Dictionary<string, double[]>();
        foreach (var c in m.Columns)
        {
            int nr = 0; string[] obj = null, elm = null, lc = null, stt = null; double[] os = null, es = null, sn = null, P = null, v2 = null, v3 = null, tt = null, m2 = null, m3 = null;
            if (sap.Results.FrameForce(c.Name, eItemTypeElm.ObjectElm, ref nr, ref obj, ref os, ref elm, ref es, ref lc, ref stt, ref sn, ref P, ref v2, ref v3, ref tt, ref m2, ref m3) != 0 || nr == 0) continue;
            // The smallest and largest object stations are taken as the bottom and top of the
            // column.
            double lo = os.Min(), hi = os.Max(), bot = 0, top = 0;
            for (int i = 0; i < nr; i++)
            {
                double f;
                // Only result rows whose case name equals one of the factored pattern names are
                // counted.
                if (!factor.TryGetValue(lc[i], out f)) continue;
                // The force is negated, so axial compression adds to a positive value as ColumnMn
                // expects.
                if (os[i] == lo) bot -= f * P[i];
                if (os[i] == hi) top -= f * P[i];
            }
            map[c.Name] = new[] { bot, top };
        }
        return map;
    }

    /// <summary>ابعاد و f'c ِ مقطع مستطیلی بتنی؛ وگرنه دلیلِ نداشتنِ ظرفیت.</summary>
    private static bool Rectangle(cSapModel sap, string prop, out double t3, out double t2, out double fc, out string issue)
    {
        // Outputs are cleared first, so a failed lookup leaves zero dimensions and a nonempty
        // issue.
        t3 = t2 = fc = 0; issue = "";
        eFramePropType type = eFramePropType.General; string file = "", mat = "", notes = "", guid = ""; int color = 0;
        if (sap.PropFrame.GetTypeOAPI(prop, ref type) != 0 || type != eFramePropType.Rectangular
            || sap.PropFrame.GetRectangle(prop, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0 || !ConcreteFc(sap, mat, out fc))
        {
            issue = "مقطع «" + prop + "» مستطیلیِ بتنی نیست";
            return false;
        }
        return true;
    }

    private static bool ConcreteFc(cSapModel sap, string mat, out double fc)
    {
        fc = 0; bool light = false; double fcs = 0, sfc = 0, su = 0, fa = 0, da = 0; int ss = 0, sh = 0;
        // Succeeds only when the material reads as concrete with a positive f'c.
        return sap.PropMaterial.GetOConcrete(mat, ref fc, ref light, ref fcs, ref ss, ref sh, ref sfc, ref su, ref fa, ref da) == 0 && fc > 0;
    }

    private static bool RebarFy(cSapModel sap, string mat, out double fy)
    {
        fy = 0; double fu = 0, efy = 0, efu = 0, sh = 0, su = 0; int ss = 0, hy = 0; bool ct = false;
        // Succeeds only when the material reads as rebar with a positive yield strength.
        return sap.PropMaterial.GetORebar(mat, ref fy, ref fu, ref efy, ref efu, ref ss, ref hy, ref sh, ref su, ref ct) == 0 && fy > 0;
    }
}
