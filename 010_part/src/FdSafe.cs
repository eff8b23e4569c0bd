/*
 * Builds and runs a SAFE foundation model from ETABS support reactions and a footing layout, then
 * turns SAFE's output into design checks. Start must run first, since ReadBaseline, Build and
 * ReadResults all go through the SAFE model object it sets, and Dispose closes SAFE unless
 * KeepOpen is set. Build collects footing areas and design strips and writes every SAFE table as
 * rows in an in-memory dictionary. Each table then goes to a CSV file in WorkFolder and is
 * imported; the model is saved to the FDB, analysed and strip-designed. ReadResults then fills the
 * result with soil pressure by region, transfer and equilibrium checks, settlement, strip steel
 * and moments, one-way shear and SAFE's punching rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABS.Core.Services;

/// <summary>
/// The SAFE side of the foundation design. Start finds SAFE (setting, then SAFE_EXE, then the install folders) and
/// starts it; Build writes the footing model as SAFE tables (CSV files in WorkFolder, imported into SAFE): slabs on
/// soil springs, the ETABS reactions as point loads (a wall's end reactions spread along the wall), footing self
/// weight and surcharge per load key, design strips. It runs the analysis and the strip design, saves the model as
/// the FDB and reads back soil pressures, strip forces and steel; soil regions, settlement, one-way shear
/// (Mabhas 9, 9-8-13 without stirrups) and the transfer checks are worked out here from them. Units: kN, m.
/// </summary>
public class FdSafe : IDisposable
{
    /// <summary>
    /// Filled by ReadBaseline; every value stays 0 and Valid stays false when the file cannot be
    /// opened.
    /// </summary>
    public class FdBaselineInfo
    {
        public bool Valid;
        public double Ks, PunchMax, SoilMax, ThicknessM, ConcreteM3;
    }

    /// <summary>A design strip: centre line, width, and whether it is a strip footing (not a mat band or a pad).</summary>
    class Strip
    {
        public string Name;
        /// <summary>
        /// B is the full strip width; the strip table and the one-way shear check both use B/2 on
        /// each side of the centre line.
        /// </summary>
        public double X1, Y1, X2, Y2, B;
        /// <summary>
        /// AlongX puts the strip on SAFE layer "A" rather than "B"; Footing sends a failing strip
        /// down the grade-beam stirrup path in OneWayShear instead of the zone-by-zone remedy.
        /// </summary>
        public bool AlongX, Footing;
        public double Len { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
    }

    /// <summary>
    /// Every number written to or parsed from SAFE goes through the invariant culture, so decimals
    /// use '.' whatever the machine's regional settings are.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Used both as the unit weight of the CONC material and for FootingWeight, which the
    /// equilibrium check adds back.
    /// </summary>
    const double Concrete = 24.5;   // kN/m³

    readonly Action<string> _log;
    /// <summary>
    /// Null until Start runs; ReadBaseline and Build call straight into _sap and do not check it
    /// first.
    /// </summary>
    SAFEv1.cOAPI _app;
    SAFEv1.Model.cSapModel _sap;
    /// <summary>
    /// When true, Dispose leaves SAFE running so the engineer can inspect the FDB.
    /// </summary>
    public bool KeepOpen;
    public string WorkFolder = "";

    /// <summary>
    /// A null log becomes a no-op, so _log can be called anywhere without a check.
    /// </summary>
    public FdSafe(Action<string> log) { _log = log ?? (s => { }); }

    /// <summary>
    /// The option's exe path is handed to CsiInstall before resolving, so an explicit setting is
    /// part of what ResolveSafe weighs.
    /// </summary>
    public void Start(FdSafeOptions o)
    {
        CsiInstall.SafeUserPath = o.ExePath;
        CsiInstall.Choice c = CsiInstall.ResolveSafe();
        // No usable SAFE install ends the run here, with CsiInstall's own explanation as the
        // message.
        if (c.Path == null) throw new InvalidOperationException(c.Problem);
        _log("SAFE: " + c.Status);
        _app = new SAFEv1.Helper().CreateObject(c.Path);
        _app.ApplicationStart();
        // SAFE starts visible and is hidden only afterwards, when the options ask for it.
        if (!o.Visible) _app.Hide();
        _sap = _app.SapModel;
    }

    public void Dispose()
    {
        // ApplicationExit(false) closes SAFE without saving, which is harmless because Build has
        // already saved the FDB. Setting _app to null makes a second Dispose do nothing.
        if (_app != null && !KeepOpen) _app.ApplicationExit(false);
        _app = null;
    }

    /// <summary>The user's own foundation model: subgrade modulus, footing thickness and concrete, and the worst service
    /// soil pressure and punching ratio it holds. Not valid when it has no footing slab.</summary>
    public FdBaselineInfo ReadBaseline(string path)
    {
        var b = new FdBaselineInfo();
        // An unopenable file gives back the default info with Valid false, so callers treat it as
        // "no baseline".
        if (_sap.File.OpenFile(path) != 0) { _log("پیِ پایهٔ کاربر باز نشد: " + path); return b; }
        // Units are set to kN, m and °C so the thicknesses, coordinates and pressures read below
        // are in the same units as the generated model.
        _sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        // Takes the largest subgrade modulus over all soil properties, or 0 when the table is
        // empty or missing.
        b.Ks = Read("Soil Property Definitions").Select(r => N(r, "Subgrade Modulus")).DefaultIfEmpty(0).Max();
        var thick = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pts = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        // Three lookups by unique name are joined below: slab property to thickness, area to
        // property, and point to plan X, Y.
        foreach (var r in Read("Slab Property Definitions")) thick[S(r, "Name")] = N(r, "Slab Thickness");
        foreach (var r in Read("Area Assignments - Section Properties")) sec[S(r, "UniqueName")] = S(r, "Section Property");
        foreach (var r in Read("Point Object Connectivity")) pts[S(r, "UniqueName")] = new[] { N(r, "X"), N(r, "Y") };
        foreach (var r in Read("Floor Object Connectivity"))
        {
            string sn; double t;
            // Floors whose section is unknown, or whose section has no slab thickness, add neither
            // concrete nor thickness.
            if (!sec.TryGetValue(S(r, "UniqueName"), out sn) || !thick.TryGetValue(sn, out t)) continue;
            // Reads corner names UniquePt1 onwards, stops at the first empty one and drops corners
            // whose point is unknown. The order of the remaining corners is kept for the area
            // formula.
            var poly = Enumerable.Range(1, 60).Select(i => S(r, "UniquePt" + i)).TakeWhile(p => p != "").Where(pts.ContainsKey).Select(p => pts[p]).ToList();
            // shoelace area
            double a = 0;
            // Shoelace sum. For the square (0,0), (2,0), (2,2), (0,2) the terms are 0, 4, 4 and 0,
            // so a = 8 and the area is 8/2 = 4 m².
            for (int i = 0; i < poly.Count; i++) a += poly[i][0] * poly[(i + 1) % poly.Count][1] - poly[(i + 1) % poly.Count][0] * poly[i][1];
            // Volume is the plan area times that slab's thickness; ThicknessM keeps the thickest
            // slab, not an average.
            b.ConcreteM3 += Math.Abs(a) / 2 * t;
            b.ThicknessM = Math.Max(b.ThicknessM, t);
        }
        // soil pressure under the service cases: those that are no design (strength) combination
        var design = new HashSet<string>(Read("Concrete Slab Design Load Combination Data").Select(r => S(r, "Combo Name")), StringComparer.OrdinalIgnoreCase);
        // SAFE gives compression as negative pressure, so the sign is flipped to make the largest
        // compression the maximum. Only cases that are not design combinations are counted, which
        // matches how Build registers strength keys.
        b.SoilMax = Read("Soil Pressures").Where(r => !design.Contains(S(r, "Output Case"))).Select(r => -N(r, "Soil Pressure")).DefaultIfEmpty(0).Max();
        b.PunchMax = Read("Concrete Slab Design - Punching Shear Data").Select(r => N(r, "Ratio")).DefaultIfEmpty(0).Max();
        // A model with no readable footing slab reports Valid false even if it holds soil or
        // punching data.
        b.Valid = b.ThicknessM > 0;
        _log("پیِ پایهٔ کاربر: ضخامت " + F(b.ThicknessM * 1000, "0") + " mm، بتن " + F(b.ConcreteM3, "0.0") + " m³، ks = " + F(b.Ks, "0"));
        return b;
    }

    public FdSafeResult Build(FdInput d, FdLayoutResult lay, FdSafeOptions o, string fdb)
    {
        var res = new FdSafeResult { FdbPath = fdb, Ks = o.Ks };
        var strips = new List<Strip>();

        // ── footing areas (rectangles x0, y0, x1, y1; a skewed link keeps its polygon) and design strips
        if (lay.Mat)
        {
            res.Areas.Add(Box("MAT", lay.MatX0, lay.MatY0, lay.MatX1, lay.MatY1));
            // Edge bands are made only for a mat and only when the factor would stiffen the soil;
            // a factor of 1 or less adds nothing.
            if (o.EdgeKsFactor > 1)
            {
                // ۷-۴-۶-۳: نوارِ لبه به پهنای حدودِ ۱/۱۰ ِ پهنای پی
                double bx = 0.1 * (lay.MatX1 - lay.MatX0), by = 0.1 * (lay.MatY1 - lay.MatY0);
                // Each band is about a tenth of the mat's width in its direction. A 20 m × 30 m
                // mat gives bands 2 m wide along the X edges and 3 m along the Y edges, and the
                // four bands overlap at the corners.
                res.EdgeKsFactor = o.EdgeKsFactor;
                res.EdgeBands.Add(new[] { lay.MatX0, lay.MatY0, lay.MatX0 + bx, lay.MatY1 });
                res.EdgeBands.Add(new[] { lay.MatX1 - bx, lay.MatY0, lay.MatX1, lay.MatY1 });
                res.EdgeBands.Add(new[] { lay.MatX0, lay.MatY0, lay.MatX1, lay.MatY0 + by });
                res.EdgeBands.Add(new[] { lay.MatX0, lay.MatY1 - by, lay.MatX1, lay.MatY1 });
            }
            // Mat strips are design bands on the single MAT slab, so they are not footings and
            // need no area of their own.
            foreach (FdLine l in lay.Lines)
                strips.Add(LineStrip(l.Name, l.AlongX, l.A0, l.A1, l.Coord, l.B, false));
        }
        else
            foreach (FdLine l in lay.Lines)
            {
                // past the end supports by half the column and the overhang, but not past a column fixed on that side
                double a0 = l.A0 - End(l.Pts.First(), l.AlongX, true, lay.Overhang), a1 = l.A1 + End(l.Pts.Last(), l.AlongX, false, lay.Overhang);
                // a0 and a1 are passed by reference, so lay.Fit can move the ends before the area
                // and the strip use them.
                lay.Fit(l.AlongX, ref a0, ref a1, false);
                // The footing rectangle runs a0 to a1 along the line and Lo to Hi across it.
                res.Areas.Add(l.AlongX ? Box(l.Name, a0, l.Lo, a1, l.Hi) : Box(l.Name, l.Lo, a0, l.Hi, a1));
                // The strip sits on the footing's centre line with the footing's full width, and
                // is flagged as a strip footing.
                strips.Add(LineStrip(l.Name, l.AlongX, a0, a1, (l.Lo + l.Hi) / 2, l.Hi - l.Lo, true));
            }
        foreach (FdLink k in lay.Links)
        {
            double[][] c = k.Corners;
            // The polygon is stored under the index the bounding box is about to take in Areas,
            // which is how the slab writer and the region test later find it.
            res.AreaPoly[res.Areas.Count] = c;
            // Areas keeps only the bounding box of a skewed link; UnionArea and the bounding
            // values rely on these boxes.
            res.Areas.Add(Box(k.Name, c.Min(p => p[0]), c.Min(p => p[1]), c.Max(p => p[0]), c.Max(p => p[1])));
            strips.Add(new Strip { Name = k.Name, X1 = k.X0, Y1 = k.Y0, X2 = k.X1, Y2 = k.Y1, B = k.B, AlongX = k.AlongX, Footing = true });
        }
        foreach (FdPad p in lay.Pads)
        {
            res.Areas.Add(Box("P" + p.S.Id, p.X0, p.Y0, p.X1, p.Y1));
            // Each pad gets two crossing strips through its centre: the X strip takes the pad's Y
            // size as its width and the Y strip takes the X size.
            strips.Add(LineStrip("P" + p.S.Id + "-X", true, p.X0, p.X1, (p.Y0 + p.Y1) / 2, p.By, false));
            strips.Add(LineStrip("P" + p.S.Id + "-Y", false, p.Y0, p.Y1, (p.X0 + p.X1) / 2, p.Bx, false));
        }
        res.FootingArea = UnionArea(res);
        // Self weight is 24.5 × union area × thickness. For 100 m² at H = 0.6 m this is 1470 kN,
        // counted once even where footings overlap.
        res.FootingWeight = Concrete * res.FootingArea * lay.H;

        // ── the SAFE model as tables
        var tabs = new Dictionary<string, List<string[]>>();
        // Maps rounded coordinates to point names, so every slab corner, load point, station and
        // strip end at the same place shares one SAFE point.
        var points = new Dictionary<string, string>();
        Func<double, double, string> pt = (x, y) =>
        {
            // Coordinates are rounded to 0.001 m, so points closer than that merge into one.
            string key = F(x, "0.000") + "," + F(y, "0.000"), name;
            if (points.TryGetValue(key, out name)) return name;
            // Names are "1", "2", … in order of first use, and each point's table row is written
            // once.
            points[key] = name = (points.Count + 1).ToString(Inv);
            Add(tabs, "Point Object Connectivity", "UniqueName,X,Y,Z", name, x, y, 0);
            return name;
        };
        // Ec = 4700√fc in MPa, times 1000 for kN/m². For fc = 25 this is 4700 × 5 = 23 500 MPa, or
        // 23 500 000 kN/m².
        double ec = 4700 * Math.Sqrt(o.Fc) * 1000;   // ۹-۳-۶-۱، kN/m²
        Add(tabs, "Material Properties - Basic Mechanical Properties", "Material,UnitWeight,E1,U12", "CONC", Concrete, ec, 0.2);
        // Fc and Fy come in MPa and are stored in kN/m² to match the model units.
        Add(tabs, "Material Properties - Concrete Data", "Material,Fc", "CONC", o.Fc * 1000);
        Add(tabs, "Material Properties - Rebar Data", "Material,Fy", "REBAR", o.Fy * 1000);
        // Every slab shares one FOOTING property; its type is "Mat" or "Footing" depending on the
        // whole layout, not on each area.
        string kind = lay.Mat ? "Mat" : "Footing";
        Add(tabs, "Slab Property Definitions", "Name,Property Type,Slab Thickness,Material", "FOOTING", kind, lay.H, "CONC");
        Add(tabs, "Soil Property Definitions", "Name,Subgrade Modulus", "SOIL", o.Ks);
        // A second, stiffer soil property exists only when edge bands were made; it is Ks times
        // the edge factor.
        if (res.EdgeBands.Count > 0) Add(tabs, "Soil Property Definitions", "Name,Subgrade Modulus", "SOIL-EDGE", o.Ks * res.EdgeKsFactor);
        var slabs = new List<string>();
        // Each slab is a four-corner floor with the FOOTING section and the given soil, and is
        // recorded in slabs so uniform loads reach it.
        Action<string, double[][], string> slab = (name, c, soil) =>
        {
            Add(tabs, "Floor Object Connectivity", "UniqueName,NumOfPts,UniquePt1,UniquePt2,UniquePt3,UniquePt4", name, 4, pt(c[0][0], c[0][1]), pt(c[1][0], c[1][1]), pt(c[2][0], c[2][1]), pt(c[3][0], c[3][1]));
            Add(tabs, "Area Assignments - Section Properties", "UniqueName,Section Property,Property Type", name, "FOOTING", kind);
            Add(tabs, "Area Assignments - Soil Supports", "UniqueName,Soil Property", name, soil);
            slabs.Add(name);
        };
        for (int i = 0; i < res.Areas.Count; i++)
        {
            double[] a = res.Areas[i].Value;
            // Links keep their true skewed polygon; every other area is the counterclockwise box
            // from Corners.
            slab(res.Areas[i].Key, res.AreaPoly.ContainsKey(i) ? res.AreaPoly[i] : Corners(a), "SOIL");
        }
        // later slabs win where they overlap: the edge bands lie over the mat
        for (int i = 0; i < res.EdgeBands.Count; i++) slab("E" + (i + 1), Corners(res.EdgeBands[i]), "SOIL-EDGE");

        // surcharge and, on a mat, the floor on it (kN/m²)
        double dead = o.SoilOver + (lay.Mat ? o.FloorDead : 0), live = lay.Mat ? o.FloorLive : 0;
        // Each load key becomes a SAFE load pattern whose self-weight multiplier is the key's dead
        // factor, so SAFE adds the footing weight already scaled.
        foreach (FdLoadKey k in d.Keys)
        {
            Add(tabs, "Load Pattern Definitions", "Name,Type,Self Weight Multiplier", k.SafeName, "Other", k.DeadFactor);
            // Surcharge per key is factored like the reactions. With DeadFactor 1.2, dead 18
            // kN/m², LiveFactor 1.6 and live 5 kN/m², q = 21.6 + 8 = 29.6 kN/m².
            double q = k.DeadFactor * dead + k.LiveFactor * live;
            // A key with no surcharge gets no uniform load rows at all.
            if (Math.Abs(q) > 1e-9)
                foreach (string s in slabs) Add(tabs, "Area Load Assignments - Uniform", "UniqueName,Load Pattern,Direction,Load", s, k.SafeName, "Gravity", q);
            // Only strength keys become design combinations; the service/strength split read back
            // later depends on this.
            if (k.Strength) Add(tabs, "Concrete Slab Design Load Combination Data", "Combo Name", k.SafeName);
        }

        // reactions: a support at the ends of walls hands its load to those walls; the rest stand as point loads
        const string loads = "UniqueName,Load Pattern,FZ,MX,MY,XDim,YDim";
        // Only walls with a support at both ends spread load; a wall with one end free keeps its
        // end support as an ordinary point load.
        var spread = d.WallList.Where(w => w.S1 != null && w.S2 != null).ToList();
        // Counts the spreading walls that meet a support, so a support shared by two walls gives
        // each wall half its reaction.
        Func<FdSupport, int> nWalls = s => spread.Count(w => w.S1 == s || w.S2 == s);
        foreach (FdSupport s in d.Supports.Where(q => nWalls(q) == 0))
            foreach (FdLoadKey k in d.Keys)
            {
                double[] r;
                // Signs are flipped to turn a reaction into a load on the footing. Only FZ, MX and
                // MY are passed on, placed at the column centre with the column's plan size as the
                // loaded patch.
                if (s.R.TryGetValue(k.Key, out r)) Add(tabs, "Load Assignments - Point Loads", loads, pt(s.X, s.Y), k.SafeName, -r[2], -r[3], -r[4], s.Cx, s.Cy);
            }
        int wb = 0;
        foreach (FdWall w in spread)
        {
            // stations every 0.5 m or less; a trapezoid with the same resultant and moments as the two end loads
            double len = w.Length, ux = (w.X2 - w.X1) / len, uy = (w.Y2 - w.Y1) / len;
            // At least two stations, spaced 0.5 m or less. A 3.2 m wall gives ceil(6.4) + 1 = 8
            // stations about 0.457 m apart; the 1e-9 keeps an exact 3.0 m wall at 7 stations
            // rather than 8.
            int n = Math.Max(2, (int)Math.Ceiling(len / 0.5 - 1e-9) + 1);
            res.WallStations += n;
            // Stations run from 0 at S1 to the full length at S2, evenly spaced.
            var st = Enumerable.Range(0, n).Select(i => len * i / (n - 1)).ToArray();
            var names = st.Select(t => pt(w.X1 + ux * t, w.Y1 + uy * t)).ToArray();
            // Σs and Σs² are the sums needed for the straight-line fit of station loads.
            double s1 = st.Sum(), s2 = st.Sum(t => t * t);
            foreach (FdLoadKey k in d.Keys)
            {
                double[] r1, r2;
                // A key missing at one end counts that end as zero reaction instead of skipping
                // the wall.
                if (!w.S1.R.TryGetValue(k.Key, out r1)) r1 = new double[6];
                if (!w.S2.R.TryGetValue(k.Key, out r2)) r2 = new double[6];
                // n1 and n2 are at least 1, because each wall in spread counts itself at both of
                // its ends.
                double n1 = nWalls(w.S1), n2 = nWalls(w.S2);
                double f1 = -r1[2] / n1, f2 = -r2[2] / n2;
                // The two end moments are summed and split below into the part that tilts the wall
                // in its own plane and the part about the wall axis.
                double mx = -r1[3] / n1 - r2[3] / n2, my = -r1[4] / n1 - r2[4] / n2;
                // Σ f = f1 + f2 and Σ s·f = L·f2 − (in-plane couple)
                double sf = f1 + f2, ssf = len * f2 - (my * ux - mx * uy), det = n * s2 - s1 * s1;
                // Solves the normal equations so the station loads α + βs keep both Σf and Σs·f.
                // With two stations at 0 and L and no couple, β = (f2 − f1)/L and α = f1, so the
                // two ends carry exactly f1 and f2. det is positive because the stations are
                // distinct.
                double beta = (n * ssf - s1 * sf) / det, alpha = (sf - beta * s1) / n;
                // The out-of-plane part cannot be made by vertical forces along the wall, so each
                // station carries an equal share as a moment vector pointing along the wall.
                double cOut = (mx * ux + my * uy) / n;   // couple about the wall's own axis, shared evenly
                for (int i = 0; i < n; i++)
                    Add(tabs, "Load Assignments - Point Loads", loads, names[i], k.SafeName, alpha + beta * st[i], cOut * ux, cOut * uy, 0, 0);
            }
            // With the option off, the wall is only a load and adds no stiffness to the footing.
            if (!o.WallStiffness) continue;
            // سختیِ دیوار: تیرِ بی‌وزن به مقطعِ ضخامت × ارتفاعِ طبقهٔ اول، با E ِ دیوار × ضریبِ سختیِ آن
            double e = (w.E > 0 ? w.E : ec) * (w.Mod > 0 ? w.Mod : 1);
            // WB numbers count only walls that get a beam, so they do not match positions in
            // WallList.
            string bn = "WB" + (++wb);
            res.WallBeams.Add(new[] { w.T, w.H, len, e });
            // Each beam has its own weightless material, so wall E and modifier differ per wall
            // without adding self weight.
            Add(tabs, "Material Properties - Basic Mechanical Properties", "Material,UnitWeight,E1,U12", bn, 0, e, 0.2);
            // The section is story height deep and wall thickness wide, so the beam's bending
            // stiffness stands in for the wall's in-plane stiffness.
            Add(tabs, "Frame Section Property Definitions - Concrete Rectangular", "Name,Material,Depth,Width", bn, bn, w.H, w.T);
            // One beam joins the first and last stations, the same points the spread loads use.
            Add(tabs, "Beam Object Connectivity", "UniqueName,UniquePtI,UniquePtJ", bn, names[0], names[n - 1]);
            Add(tabs, "Frame Assignments - Section Properties", "UniqueName,Section Property", bn, bn);
        }
        // Strips are single segments of constant width, B/2 on each side, on layer A for X strips
        // and B for Y strips.
        foreach (Strip s in strips)
            Add(tabs, "Strip Object Connectivity", "Name,Layer,Number Segments,Strip Start Point,Segment End Point,Start Width Left,Start Width Right,End Width Left,End Width Right",
                s.Name, s.AlongX ? "A" : "B", 1, pt(s.X1, s.Y1), pt(s.X2, s.Y2), s.B / 2, s.B / 2, s.B / 2, s.B / 2);
        // The last value is the bar size in metres (20 mm), which SAFE's strip design uses with
        // the covers.
        Add(tabs, "Concrete Slab Design Preferences - ACI 318-14", "CoverTop,CoverBot,BarSize", o.CoverTop, o.CoverBot, 0.02);

        // ── into SAFE, analysis, strip design, FDB
        _sap.InitializeNewModel(ETABSv1.eUnits.kN_m_C);
        _sap.File.NewBlank();
        Directory.CreateDirectory(WorkFolder);
        // ver is passed by reference through every table call in turn.
        int ver = 0;
        foreach (var t in tabs)
        {
            // Table names are turned into safe file names by replacing anything that is not a
            // letter or digit with '_'.
            string csv = Path.Combine(WorkFolder, new string(t.Key.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()) + ".csv");
            // UTF-8 without a byte-order mark, so the first header field is read as written.
            File.WriteAllLines(csv, t.Value.Select(r => string.Join(",", r)).ToArray(), new UTF8Encoding(false));
            // A rejected table stops the build before anything is applied.
            if (_sap.DatabaseTables.SetTableForEditingCSVFile(t.Key, ref ver, csv, ",") != 0) throw new InvalidOperationException("SAFE table not accepted: " + t.Key);
        }
        int fatal = 0, err = 0, warn = 0, info = 0; string importLog = "";
        _sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref err, ref warn, ref info, ref importLog);
        // Warnings and info messages pass; any fatal error or error aborts with SAFE's import log
        // as the message.
        if (fatal + err > 0) throw new InvalidOperationException("SAFE import: " + importLog);
        // The model is saved before analysis so results belong to the FDB file; analysis runs only
        // if the save succeeded.
        int rc = _sap.File.Save(fdb);
        if (rc == 0) rc = _sap.Analyze.RunAnalysis();
        if (rc != 0) throw new InvalidOperationException("SAFE analysis failed (" + rc + ").");
        // A failed strip design is only noted, so later steel and shear reads may come back empty
        // rather than stopping the run.
        if (_sap.DesignConcreteSlab.StartSlabDesign() != 0) res.Log.Add("طراحیِ نواری اجرا نشد.");
        // A second save keeps the design results in the FDB.
        _sap.File.Save(fdb);
        res.Log.Add(slabs.Count + " سطحِ پی، " + strips.Count + " نوارِ طراحی، " + d.Keys.Count + " حالتِ بار؛ تحلیل و طراحی در " + Path.GetFileName(fdb));

        ReadResults(d, lay, o, res, strips);
        return res;
    }

    void ReadResults(FdInput d, FdLayoutResult lay, FdSafeOptions o, FdSafeResult res, List<Strip> strips)
    {
        // Maps SAFE case names back to load keys; ToDictionary throws if two keys share a
        // SafeName, ignoring case.
        var byCase = d.Keys.ToDictionary(k => k.SafeName, StringComparer.OrdinalIgnoreCase);
        foreach (var r in Read("Soil Pressures"))
        {
            List<double[]> l;
            string c = S(r, "Output Case");
            if (!res.SoilNodes.TryGetValue(c, out l)) res.SoilNodes[c] = l = new List<double[]>();
            // Stored per node as x, y and pressure, with compression negative as SAFE reports it.
            l.Add(new[] { N(r, "GlobalX"), N(r, "GlobalY"), N(r, "Soil Pressure") });
        }

        // ── transfer: what SAFE holds as point loads against the ETABS reactions; soil reaction against the loads
        var xy = Read("Point Object Connectivity").ToDictionary(r => S(r, "UniqueName"), r => new[] { N(r, "X"), N(r, "Y") });
        var held = new Dictionary<string, double[]>();
        // Rebuilds, per load pattern, what SAFE actually holds as point loads: total downward
        // force and its moments about the plan origin, in reaction sense.
        foreach (var r in Read("Load Assignments - Point Loads"))
        {
            double[] p, h;
            if (!xy.TryGetValue(S(r, "UniqueName"), out p)) continue;
            if (!held.TryGetValue(S(r, "Load Pattern"), out h)) held[S(r, "Load Pattern")] = h = new double[3];
            double fz = N(r, "FZ");
            // A load FZ = −100 at (2, 3) with no moments adds 100 to h[0], +300 to h[1] and −200
            // to h[2].
            h[0] -= fz; h[1] -= N(r, "MX") + p[1] * fz; h[2] -= N(r, "MY") - p[0] * fz;
        }
        var baseFz = Read("Base Reactions").ToDictionary(r => S(r, "Output Case"), r => N(r, "FZ"), StringComparer.OrdinalIgnoreCase);
        // The same surcharge as Build, so the equilibrium target matches what was applied.
        double dead = o.SoilOver + (lay.Mat ? o.FloorDead : 0), live = lay.Mat ? o.FloorLive : 0;
        foreach (FdLoadKey k in d.Keys)
        {
            double[] e, h;
            // Missing ETABS sums or held loads count as zeros, which shows up as a large
            // difference rather than being skipped.
            if (!d.EtabsSum.TryGetValue(k.Key, out e)) e = new double[6];
            if (!held.TryGetValue(k.SafeName, out h)) h = new double[3];
            // Worst relative gap of FZ, MX and MY; Rel divides by at least 1, so near-zero values
            // compare in absolute kN. For held 1005 against ETABS 1000 the gap is 0.005.
            double worst = Math.Max(Rel(h[0], e[2]), Math.Max(Rel(h[1], e[3]), Rel(h[2], e[4])));
            // Transfer row: ETABS FZ, FZ held in SAFE, and the worst relative gap.
            res.Transfer[k] = new[] { e[2], h[0], worst };
            double fz;
            // Expected base reaction is the held loads plus the factored footing weight and
            // surcharge; it is stored beside SAFE's own base FZ, or NaN when SAFE gives none for
            // that case.
            double want = h[0] + k.DeadFactor * (res.FootingWeight + dead * res.FootingArea) + k.LiveFactor * live * res.FootingArea;
            res.Equil[k] = new[] { want, baseFz.TryGetValue(k.SafeName, out fz) ? fz : double.NaN };
        }

        // ── soil pressure by region: a mat by the band of each X strip, otherwise each footing
        var regions = new List<KeyValuePair<string, Func<double, double, bool>>>();
        if (lay.Mat)
        {
            // Mat regions are the X bands, each spanning the whole mat length; the Y lines are
            // used only when there are no X lines.
            var bands = lay.Lines.Where(l => l.AlongX).ToList();
            if (bands.Count == 0) bands = lay.Lines;
            foreach (FdLine l in bands)
            {
                double[] b = l.AlongX ? new[] { lay.MatX0, l.Lo, lay.MatX1, l.Hi } : new[] { l.Lo, lay.MatY0, l.Hi, lay.MatY1 };
                // The 1 mm tolerance keeps nodes on a band edge inside it, so a node can fall in
                // two neighbouring bands.
                regions.Add(new KeyValuePair<string, Func<double, double, bool>>(l.Name, (x, y) => x >= b[0] - 0.001 && x <= b[2] + 0.001 && y >= b[1] - 0.001 && y <= b[3] + 0.001));
            }
        }
        for (int i = 0; i < res.Areas.Count; i++)
        {
            // Copies the loop index so each region lambda tests its own area, not the last value
            // of i.
            int a = i;
            // MAT itself is not a region; edge bands are not in Areas, so they never become
            // regions either.
            if (res.Areas[a].Key != "MAT") regions.Add(new KeyValuePair<string, Func<double, double, bool>>(res.Areas[a].Key, (x, y) => res.In(a, x, y)));
        }
        // Regions are judged only under service keys; strength keys never reach Soil, SoilMax or
        // Uplift.
        foreach (FdLoadKey k in d.Keys.Where(q => q.Service))
        {
            List<double[]> nodes;
            if (!res.SoilNodes.TryGetValue(k.SafeName, out nodes)) continue;
            // Uplift keeps the largest positive (tensile) node pressure over all service keys.
            res.Uplift = Math.Max(res.Uplift, nodes.Select(p => p[2]).DefaultIfEmpty(0).Max());
            foreach (var g in regions)
            {
                var inR = nodes.Where(p => g.Value(p[0], p[1])).ToList();
                if (inR.Count == 0) continue;
                // بیشینهٔ نقطه‌ای، تنشِ متوسط (فشاری)، کسرِ کششی
                double[] v = { inR.Max(p => -p[2]), inR.Average(p => Math.Max(0, -p[2])), inR.Count(p => p[2] > 0) / (double)inR.Count };
                // Per region, per key: peak compression, mean compression with tension counted as
                // zero, and the share of nodes in tension.
                Dictionary<FdLoadKey, double[]> byKey;
                if (!res.Soil.TryGetValue(g.Key, out byKey)) res.Soil[g.Key] = byKey = new Dictionary<FdLoadKey, double[]>();
                byKey[k] = v;
                double m;
                // SoilMax keeps the largest peak compression per region, and SoilCombo the label
                // of the key that gave it.
                if (!res.SoilMax.TryGetValue(g.Key, out m) || v[0] > m) { res.SoilMax[g.Key] = v[0]; res.SoilCombo[g.Key] = k.Label; }
            }
        }

        // ── settlement (q / ks of the place) under gravity service keys, and between neighbouring supports
        var grav = d.Keys.Where(k => k.Service && !k.Lateral).ToList();
        // Falls back to every service key when none is purely gravity, so settlement is still
        // found.
        if (grav.Count == 0) grav = d.Keys.Where(k => k.Service).ToList();
        var uz = new Dictionary<FdLoadKey, Dictionary<string, double>>();
        foreach (FdLoadKey k in grav)
        {
            // Settlement in mm is SoilQ over a 0.6 m square around the support, divided by ks
            // there, times 1000. For example, 150 kN/m² on 20 000 kN/m³ gives 7.5 mm.
            uz[k] = d.Supports.ToDictionary(s => s.Id, s => res.SoilQ(k, s.X - 0.3, s.Y - 0.3, s.X + 0.3, s.Y + 0.3) / res.KsAt(s.X, s.Y) * 1000);
            // Uz keeps each support's largest settlement over the gravity keys.
            foreach (var kv in uz[k]) { double m; if (!res.Uz.TryGetValue(kv.Key, out m) || kv.Value > m) res.Uz[kv.Key] = kv.Value; }
        }
        foreach (FdSupport s in d.Supports)
            foreach (bool alongX in new[] { true, false })
            {
                // The neighbour is the nearest support ahead in +X (or +Y), within 0.3 m of the
                // same line and more than 50 mm away, so each pair is visited once.
                FdSupport nb = d.Supports.Where(q => Math.Abs(alongX ? q.Y - s.Y : q.X - s.X) <= 0.3 && (alongX ? q.X - s.X : q.Y - s.Y) > 0.05)
                    .OrderBy(q => alongX ? q.X - s.X : q.Y - s.Y).FirstOrDefault();
                // Without gravity settlements there is nothing to compare, so no distortion rows
                // are made.
                if (nb == null || uz.Count == 0) continue;
                double dist = Math.Sqrt((nb.X - s.X) * (nb.X - s.X) + (nb.Y - s.Y) * (nb.Y - s.Y));
                // Differential settlement is the worst over keys; mm are turned to m before
                // dividing by the distance. A 6 mm difference over 5 m gives β = 0.0012, shown as
                // 1/833.
                double delta = uz.Values.Max(u => Math.Abs(u[s.Id] - u[nb.Id])), beta = delta / 1000 / dist;
                res.DiffMax = Math.Max(res.DiffMax, delta);
                res.BetaMax = Math.Max(res.BetaMax, beta);
                double at = alongX ? s.Y : s.X;
                // Labels the row with a grid line crossing the pair's line within 0.3 m, else with
                // the plain coordinate.
                var grid = d.Grids.FirstOrDefault(g => g.Item1 != alongX && Math.Abs(g.Item3 - at) <= 0.3);
                res.Distortion.Add(new[] { grid != null ? grid.Item2 : (alongX ? "Y=" : "X=") + F(at, "0.00"), s.Id + "-" + nb.Id,
                    F(delta, "0.0"), F(dist, "0.00"), beta > 0 ? "1/" + F(1 / beta, "0") : "0" });
            }

        // ── steel of the strip design (mm²) and strip moments
        foreach (var r in Read("Concrete Slab Design Summary - Flexure and Shear Data"))
        {
            double[] v;
            if (!res.Steel.TryGetValue(S(r, "StripObject"), out v)) res.Steel[S(r, "StripObject")] = v = new double[2];
            // Steel areas come in m² and are stored in mm²; each strip keeps its largest top and
            // bottom area over all rows.
            v[0] = Math.Max(v[0], N(r, "FTopArea") * 1e6); v[1] = Math.Max(v[1], N(r, "FBotArea") * 1e6);
        }
        // Only strength cases feed strip moments and the shear check; unknown case names are
        // dropped.
        var forces = Read("Strip Forces").Where(r => byCase.ContainsKey(S(r, "Output Case")) && byCase[S(r, "Output Case")].Strength).ToList();
        // StripM holds the largest positive and the most negative M3 of each strip.
        foreach (var g in forces.GroupBy(r => S(r, "Strip")))
            res.StripM[g.Key] = new[] { g.Max(r => N(r, "M3")), g.Min(r => N(r, "M3")) };
        OneWayShear(d, lay, o, res, strips, forces);

        // ── SAFE's own punching check, for comparison only
        foreach (var r in Read("Concrete Slab Design - Punching Shear Data"))
        {
            string[] v = { S(r, "Point"), S(r, "GlobalX"), S(r, "GlobalY"), S(r, "Location"), S(r, "Status"), S(r, "Combo"), S(r, "Ratio") };
            res.Punch.Add(v);
            // Points SAFE could not check are counted apart and kept out of PunchMax.
            if (v[4].IndexOf("Not", StringComparison.OrdinalIgnoreCase) >= 0) res.PunchNotCalc++;
            else res.PunchMax = Math.Max(res.PunchMax, N(r, "Ratio"));
            // Rows are tied to a support found within 50 mm in X and in Y; a later row for the
            // same support replaces an earlier one.
            FdSupport s = d.Supports.FirstOrDefault(q => Math.Abs(q.X - N(r, "GlobalX")) < 0.05 && Math.Abs(q.Y - N(r, "GlobalY")) < 0.05);
            if (s != null) res.PunchBySupport[s.Id] = v;
        }
    }

    /// <summary>
    /// One-way shear at the strip stations farther than d from a column or wall face (9-8-4): Vc of 9-8-13 with
    /// λs = 1 (9-15-2-5-2) and ρw from the designed tension steel, not below 0.0018Ag (9-15-3-1-7); φ = 0.75.
    /// A failing strip footing takes stirrups as a grade beam (Vc of 9-8-12 + Vs); a mat band or pad takes more
    /// tension steel up to the tension-controlled limit, else stirrups, over the failing zone. The final ratio is
    /// the one the remedy reaches (steel limit, or the stirrups chosen within section size 9-8-4-1-3); with no
    /// stirrup that fits it stays the plain-concrete ratio.
    /// </summary>
    void OneWayShear(FdInput d, FdLayoutResult lay, FdSafeOptions o, FdSafeResult res, List<Strip> strips, List<Dictionary<string, string>> forces)
    {
        // Effective depth is thickness − bottom cover − 0.02 m, not less than 0.1 m. For H = 0.8
        // and cover 0.075 it is 0.705 m.
        double dd = Math.Max(0.1, lay.H - o.CoverBot - 0.02), sq = Math.Sqrt(o.Fc);
        foreach (Strip st in strips)
        {
            double len = st.Len, ux = (st.X2 - st.X1) / len, uy = (st.Y2 - st.Y1) / len;
            // faces within the strip's width, widened by d
            var shut = new List<double[]>();
            foreach (FdSupport s in d.Supports)
            {
                // t is the distance along the strip from its start and c the offset across it,
                // both in a frame aligned with the strip.
                double t = (s.X - st.X1) * ux + (s.Y - st.Y1) * uy, c = -(s.X - st.X1) * uy + (s.Y - st.Y1) * ux;
                // Half the column's size projected on the strip's direction, so a skewed strip
                // gets a blend of Cx and Cy.
                double half = (Math.Abs(s.Cx * ux) + Math.Abs(s.Cy * uy)) / 2;
                // Stations from the face out to d are shut, because shear there is not checked
                // (9-8-4).
                if (Math.Abs(c) <= st.B / 2 + 0.001) shut.Add(new[] { t - half - dd, t + half + dd });
            }
            foreach (FdWall w in d.WallList)
            {
                double t1 = (w.X1 - st.X1) * ux + (w.Y1 - st.Y1) * uy, t2 = (w.X2 - st.X1) * ux + (w.Y2 - st.Y1) * uy;
                double c1 = -(w.X1 - st.X1) * uy + (w.Y1 - st.Y1) * ux, c2 = -(w.X2 - st.X1) * uy + (w.Y2 - st.Y1) * ux;
                // A wall crossing the strip's width shuts its whole projected length plus half its
                // thickness and d at both ends.
                if (Math.Min(c1, c2) <= st.B / 2 && Math.Max(c1, c2) >= -st.B / 2) shut.Add(new[] { Math.Min(t1, t2) - w.T / 2 - dd, Math.Max(t1, t2) + w.T / 2 + dd });
            }
            // The check below works in mm and N, and the kN results come from dividing by 1000.
            double bw = st.B * 1000, dm = dd * 1000;
            double[] steel;
            res.Steel.TryGetValue(st.Name, out steel);
            // A strip with no design row gets zero steel, so the minimum steel governs ρw.
            steel = steel ?? new double[2];
            // Minimum steel is 0.0018 × bw × h in mm². A 1000 mm strip 0.6 m thick gives 1080 mm².
            double asMin = 0.0018 * bw * lay.H * 1000;
            // stations in order: station, x, y, Vu, tension face on top?
            var rows = forces.Where(r => S(r, "Strip") == st.Name).GroupBy(r => N(r, "Station")).OrderBy(g => g.Key)
                .Select(g => { var gov = g.OrderByDescending(r => Math.Abs(N(r, "V2"))).First(); return new { Sta = g.Key, X = N(gov, "GlobalX"), Y = N(gov, "GlobalY"), Vu = Math.Abs(N(gov, "V2")), Top = N(gov, "M3") < 0, Open = !shut.Any(z => g.Key >= z[0] && g.Key <= z[1]) }; })
                .ToList();
            // Tension steel for the face in tension at the station, never below the minimum.
            Func<bool, double> asHave = top => Math.Max(steel[top ? 0 : 1], asMin);
            // For ρ = 0.002, fc = 25, bw = 1000 and d = 500: 0.66 × 0.126 = 0.0832 (below the 0.42
            // cap), × 5 × 1000 × 500 / 1000 = 207.9, × 0.75 ≈ 156 kN.
            Func<double, double> phiVc = rho => 0.75 * Math.Min(0.66 * Math.Pow(rho, 1.0 / 3), 0.42) * sq * bw * dm / 1000;   // kN
            Func<double, bool, double> ratio = (vu, top) => vu / phiVc(asHave(top) / (bw * dm));
            var open = rows.Where(r => r.Open).ToList();
            // A strip whose stations are all shut gets no Shear entry at all.
            if (open.Count == 0) continue;
            // The governing station is the one with the highest ratio, not the highest Vu, since
            // steel on the tension face differs by station.
            var gv = open.OrderByDescending(r => ratio(r.Vu, r.Top)).First();
            double plain = ratio(gv.Vu, gv.Top);
            // vc2 is the plain Vc for a beam with stirrups, and vsMax the section-size cap on Vs;
            // both in kN.
            double vc2 = 0.17 * sq * bw * dm / 1000, vsMax = 0.66 * sq * bw * dm / 1000;
            // Vs ِ خاموتِ انتخاب‌شده، تا سقفِ مقطع؛ 0 اگر هیچ خاموتی نگنجد
            Func<double, double> vsOf = need => { double vs; Control.Stirrups(need, bw, dm, o.Fc, o.Fy, out vs); return Math.Min(vs, vsMax); };
            // Shear row: Vu, φVc, ratio, x, y, As used, stirrup flag, Vs needed, bw and d. The
            // last items change only on the strip-footing path.
            double[] v = { gv.Vu, phiVc(asHave(gv.Top) / (bw * dm)), plain, gv.X, gv.Y, asHave(gv.Top), 0, 0, bw, dm };
            res.Shear[st.Name] = v;
            // A passing strip, or remedy "none", keeps only the plain-concrete row and no fix.
            if (plain <= 1 || o.ShearRemedy == "none") continue;
            if (st.Footing)
            {
                // نوارِ پیِ نواری مثلِ تیرِ پی خاموت می‌گیرد (۹-۸-۱۲ + ۹-۸-۱۶)
                v[6] = 1; v[7] = Math.Max(0, gv.Vu / 0.75 - vc2);
                // With no stirrup that fits, vsOf gives 0 and no fixed ratio is recorded for the
                // strip.
                double vsChosen = vsOf(v[7]);
                if (vsChosen > 0) res.ShearFixRatio[st.Name] = gv.Vu / (0.75 * (vc2 + vsChosen));
                continue;
            }
            // failing zones: runs of open stations over the limit
            double worst = open.Where(r => ratio(r.Vu, r.Top) <= 1).Select(r => ratio(r.Vu, r.Top)).DefaultIfEmpty(0).Max();
            // worst starts from the largest passing ratio, so the strip's final ratio is never
            // below its passing stations.
            for (int i = 0; i < rows.Count; i++)
            {
                // A zone starts at an open failing station and grows while the next station is
                // also open and failing; a shut station ends it.
                if (!rows[i].Open || ratio(rows[i].Vu, rows[i].Top) <= 1) continue;
                int j = i;
                while (j + 1 < rows.Count && rows[j + 1].Open && ratio(rows[j + 1].Vu, rows[j + 1].Top) > 1) j++;
                var zone = rows.GetRange(i, j - i + 1);
                // The zone is sized on its largest Vu.
                var z = zone.OrderByDescending(r => r.Vu).First();
                double vu = z.Vu * 1000, b = bw * dm;   // N, mm²
                // AsReq inverts φVc: As = (Vu / (0.75 × 0.66 √fc b))³ × b. AsMax is the
                // tension-controlled steel limit, with both factors 0.85 and 0.375.
                var fx = new FdShearFix
                {
                    Strip = st.Name, AlongX = st.AlongX, Top = z.Top, Coord = st.AlongX ? (st.Y1 + st.Y2) / 2 : (st.X1 + st.X2) / 2, Width = st.B,
                    A0 = Math.Min(At(st, zone[0].Sta), At(st, zone[zone.Count - 1].Sta)), A1 = Math.Max(At(st, zone[0].Sta), At(st, zone[zone.Count - 1].Sta)),
                    Vu = z.Vu, Bw = bw, D = dm, AsHave = asHave(z.Top), Plain = ratio(z.Vu, z.Top), Stations = zone.Count,
                    AsReq = Math.Pow(vu / (0.75 * 0.66 * sq * b), 3) * b, AsMax = 0.85 * 0.85 * o.Fc / o.Fy * 0.375 * b,
                    Vc2 = vc2, VsReq = Math.Max(0, z.Vu / 0.75 - vc2)
                };
                // Extra steel is chosen only under "auto", only when the needed steel fits under
                // AsMax, and only when Vu stays under the 0.42 cap that no added steel can exceed.
                if (o.ShearRemedy == "auto" && fx.AsReq <= fx.AsMax && vu <= 0.75 * 0.42 * sq * b)
                {
                    fx.Remedy = 1;
                    // The final ratio uses AsMax, the most steel allowed, not AsReq.
                    fx.Final = z.Vu / phiVc(fx.AsMax / b);
                }
                else
                {
                    double vsChosen = vsOf(fx.VsReq);
                    // Without a fitting stirrup the zone keeps its plain ratio, and Remedy 0 marks
                    // it as unresolved.
                    fx.Final = vsChosen > 0 ? z.Vu / (0.75 * (vc2 + vsChosen)) : fx.Plain;
                    fx.Remedy = fx.Final <= 1 ? 2 : 0;
                }
                res.ShearFix.Add(fx);
                worst = Math.Max(worst, fx.Final);
                // Jumps past the zone so its stations are not checked again.
                i = j;
            }
            // The strip's final ratio is the worst of its passing stations and every zone's
            // remedied ratio.
            res.ShearFixRatio[st.Name] = worst;
        }
    }

    // ── helpers

    static Strip LineStrip(string name, bool alongX, double a0, double a1, double coord, double b, bool footing)
    {
        return alongX ? new Strip { Name = name, X1 = a0, Y1 = coord, X2 = a1, Y2 = coord, B = b, AlongX = true, Footing = footing }
                      : new Strip { Name = name, X1 = coord, Y1 = a0, X2 = coord, Y2 = a1, B = b, AlongX = false, Footing = footing };
    }

    /// <summary>The coordinate along the strip's own axis (X or Y) of a station.</summary>
    static double At(Strip st, double sta)
    {
        double len = st.Len;
        // Maps a station (distance from the strip start) to a coordinate on the strip's own axis
        // by linear interpolation.
        return st.AlongX ? st.X1 + (st.X2 - st.X1) * sta / len : st.Y1 + (st.Y2 - st.Y1) * sta / len;
    }

    static double End(FdSupport s, bool alongX, bool start, double overhang)
    {
        bool fixedSide = alongX ? (start ? s.FixXm : s.FixXp) : (start ? s.FixYm : s.FixYp);
        // Half the column plus the overhang, or only half the column on a fixed side. Cx 0.5 with
        // 0.3 overhang gives 0.55; fixed gives 0.25.
        return (alongX ? s.Cx : s.Cy) / 2 + (fixedSide ? 0 : overhang);
    }

    static KeyValuePair<string, double[]> Box(string name, double x0, double y0, double x1, double y1)
    {
        return new KeyValuePair<string, double[]>(name, new[] { x0, y0, x1, y1 });
    }

    /// <summary>Corners of a box x0, y0, x1, y1, counterclockwise.</summary>
    static double[][] Corners(double[] a)
    {
        // Box order is x0, y0, x1, y1, so x0 < x1 and y0 < y1 give a counterclockwise ring.
        return new[] { new[] { a[0], a[1] }, new[] { a[2], a[1] }, new[] { a[2], a[3] }, new[] { a[0], a[3] } };
    }

    /// <summary>Plan area covered by the footings (overlaps once), counted on a grid of about 50 mm.</summary>
    static double UnionArea(FdSafeResult res)
    {
        if (res.Areas.Count == 0) return 0;
        double x0 = res.Areas.Min(a => a.Value[0]), y0 = res.Areas.Min(a => a.Value[1]);
        double w = res.Areas.Max(a => a.Value[2]) - x0, h = res.Areas.Max(a => a.Value[3]) - y0;
        // Cells are about 50 mm; a 10 m span gives 200 columns, and the 1e-9 stops an exact
        // multiple from gaining an extra cell.
        int nx = Math.Max(1, (int)Math.Ceiling(w / 0.05 - 1e-9)), ny = Math.Max(1, (int)Math.Ceiling(h / 0.05 - 1e-9));
        int n = 0;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                if (res.Inside(x0 + (i + 0.5) * w / nx, y0 + (j + 0.5) * h / ny)) n++;
        return n * (w / nx) * (h / ny);
    }

    /// <summary>
    /// Relative difference against b, with a floor of 1 on the divisor so values near zero do not
    /// blow up.
    /// </summary>
    static double Rel(double a, double b) { return Math.Abs(a - b) / Math.Max(1, Math.Abs(b)); }

    static void Add(Dictionary<string, List<string[]>> tabs, string table, string fields, params object[] cells)
    {
        List<string[]> rows;
        // A table's first row is its field header, written when the first row of that table
        // arrives.
        if (!tabs.TryGetValue(table, out rows)) { tabs[table] = rows = new List<string[]> { fields.Split(',') }; }
        // Doubles use round-trip format so SAFE gets full precision; commas in text become
        // semicolons so the CSV columns stay aligned.
        rows.Add(cells.Select(c => c is double ? ((double)c).ToString("R", Inv) : Convert.ToString(c, Inv).Replace(",", ";")).ToArray());
    }

    /// <summary>A SAFE table as rows of field → text; empty when SAFE does not serve it.</summary>
    List<Dictionary<string, string>> Read(string table)
    {
        var rows = new List<Dictionary<string, string>>();
        string[] keys = new string[0], fields = null, data = null;
        int ver = 0, n = 0;
        // A table SAFE cannot serve, or one with no field list, gives an empty list, so callers
        // simply see no rows.
        if (_sap.DatabaseTables.GetTableForDisplayArray(table, ref keys, "", ref ver, ref fields, ref n, ref data) != 0 || fields == null) return rows;
        for (int r = 0; r < n; r++)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Data comes flat, row after row, so cell c of row r sits at r × field count + c.
            for (int c = 0; c < fields.Length; c++) row[fields[c]] = data[r * fields.Length + c];
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A missing field reads as an empty string, and values are trimmed.
    /// </summary>
    static string S(Dictionary<string, string> r, string f) { string v; return r.TryGetValue(f, out v) ? (v ?? "").Trim() : ""; }

    static double N(Dictionary<string, string> r, string f)
    {
        double v;
        // Text that does not parse, including a missing field, counts as 0.
        return double.TryParse(S(r, f), NumberStyles.Float, Inv, out v) ? v : 0;
    }

    static string F(double v, string f) { return v.ToString(f, Inv); }
}
