/*
 * Reads frame sections, steel material properties and steel members from an ETABS model in N and
 * mm. It then groups columns and fixed-end beams into joints keyed by rounded coordinates. For
 * each joint it checks panel zone shear, web slenderness, doubler plates and continuity plates,
 * separately for the X and Y framing directions. ReadSections must run first: ReadSteelFrames and
 * EvaluatePanelZones both look members up by section name in the dictionary it returns.
 * FindNextBiggerColumnForPZ and GetColumnsBelow support column resizing, and the former may add
 * new sections both to the model and to that shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

/// <summary>
/// بررسی پانل‌زون اتصالات مقاوم خمشی فولادی و پلاک‌های تقویتی
/// </summary>
public static class PanelZoneEngine
{
    #region مدل‌های داده

    /// <summary>
    /// One beam-column joint built during EvaluatePanelZones: the column ending here from below,
    /// the column starting here, and the beams with moment-connected ends here, split by their
    /// dominant plan axis.
    /// </summary>
    private class JointBundle
    {
        /// <summary>
        /// Point name of the column end that first created this bundle.
        /// </summary>
        public string JointId;
        /// <summary>
        /// Filled only from a column whose top is at this joint, so a bundle created from a column
        /// base starts as an empty string.
        /// </summary>
        public string Story;
        /// <summary>
        /// Column whose top end lies at this joint; the joint is checked only when this is set.
        /// </summary>
        public PZFrameMember LowerCol;
        /// <summary>
        /// Used only to average the story height with LowerCol.
        /// </summary>
        public PZFrameMember UpperCol;
        public List<PZFrameMember> BeamsX = new List<PZFrameMember>();
        public List<PZFrameMember> BeamsY = new List<PZFrameMember>();
    }

    #endregion

    #region تعیین Ry و خواندن خواص مقاطع و اعضا از ETABS

    /// <summary>
    /// Ry متعارف بر اساس نام ماده؛ برای نام نامشخص مقدار پیش‌فرض
    /// </summary>
    public static double ResolveRy(string materialName, double defaultRy)
    {
        // Blank or null names fall back to the default without any matching.
        if (string.IsNullOrWhiteSpace(materialName)) return defaultRy;
        // Upper-casing and stripping spaces, dashes and underscores makes "St-37", "st 37" and
        // "ST_37" all match "ST37".
        string n = materialName.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
        // فولاد گرم‌نورد ایران
        if (n.Contains("ST37") || n.Contains("S235")) return 1.2;
        // The first match wins, so a name containing both "ST37" and "A36" returns 1.2.
        if (n.Contains("ST52") || n.Contains("S355")) return 1.15;
        if (n.Contains("A36")) return 1.5;
        // فولاد لرزه‌ای آمریکایی
        if (n.Contains("A992") || n.Contains("A572")) return 1.1;
        return defaultRy; // نامشخص → مقدار تنظیماتِ کاربر
    }

    /// <summary>خواندن مقاطع قاب (جعبه‌ای و I شکل) و خواص فولاد آن‌ها</summary>
    public static Dictionary<string, PZSectionProps> ReadSections(cSapModel sap, double defaultRy)
    {
        // Case-insensitive keys, so frame section names match regardless of case when looked up
        // later.
        var dict = new Dictionary<string, PZSectionProps>(StringComparer.OrdinalIgnoreCase);
        // Every length, area and stress below is in N and mm. The defaults 240 and 200000 are
        // N/mm².
        sap.SetPresentUnits(eUnits.N_mm_C);

        // Per-material caches. All four are written together on a cache miss, so a key found in
        // matType guarantees the other three lookups succeed.
        var matType = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var matFy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var matRy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var matE = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        int num = 0; string[] names = null;
        // A failed or empty name list yields an empty dictionary.
        if (sap.PropFrame.GetNameList(ref num, ref names) != 0 || num <= 0 || names == null)
            return dict;

        for (int i = 0; i < num; i++)
        {
            string nm = names[i];
            if (string.IsNullOrWhiteSpace(nm)) continue;

            var p = new PZSectionProps { Name = nm, E = 200000 };

            // خواص هندسی
            double area = 0, a22 = 0, a33 = 0, j = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0,
                   z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            // Area is kept only when positive. Plastic moduli are copied as returned, even if
            // zero.
            if (sap.PropFrame.GetSectProps(nm, ref area, ref a22, ref a33, ref j, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) == 0)
            {
                if (area > 0) p.Area = area;
                p.Z33 = z33;
                p.Z22 = z22;
            }

            // مستطیلی فولادی (BOX)
            string mat = ""; string prop = "";
            string notes = "", guid = "";
            double H = 0, B = 0, tf = 0, tw = 0, tw2 = 0, tfBot = 0; int color = 0;
            // If the material can't be read it stays blank, and the section is later marked as not
            // steel.
            if (sap.PropFrame.GetMaterial(nm, ref mat) != 0) mat = "";
            // Tube is tried first and I-section second, and anything else falls to a name-based
            // family. Both calls may also overwrite mat through its ref parameter.
            if (sap.PropFrame.GetTube(nm, ref prop, ref mat, ref H, ref B, ref tf, ref tw, ref color, ref notes, ref guid) == 0)
            {
                p.Family = "BOX";
                if (H > 0) p.Depth = H;
                if (B > 0) p.Width = B;
                if (tf > 0) p.Tf = tf;
                if (tw > 0) p.Tw = tw;
            }
            // نیم‌رخ I شکل
            else if (sap.PropFrame.GetISection(nm, ref prop, ref mat, ref H, ref B, ref tf, ref tw, ref tw2, ref tfBot, ref color, ref notes, ref guid) == 0)
            {
                if (H > 0) p.Depth = H;
                if (B > 0) p.Width = B;
                if (tf > 0) p.Tf = tf;
                if (tw > 0) p.Tw = tw;
                // بال پهن = IPB/HEB؛ بال باریک = IPE
                string up = nm.ToUpperInvariant();
                // Wide flange if the name says IPB or HEB, or if width/depth ≥ 0.75. For example
                // 300/300 = 1.0 gives IPB, while 150/300 = 0.5 gives IPE.
                bool isHss = up.Contains("IPB") || up.Contains("HEB") ||
                             (p.Width > 0 && p.Depth > 0 && p.Width / p.Depth >= 0.75);
                p.Family = isHss ? "IPB" : "IPE";
            }
            // سایر مقاطع — تعیین خانواده از روی نام
            else p.Family = up_family(nm);

            p.Material = mat ?? "";

            // خواص فولاد ماده (با کش)
            bool steel = false; double fy = 240, ry = defaultRy, E = 200000;
            if (!string.IsNullOrWhiteSpace(p.Material))
            {
                if (!matType.TryGetValue(p.Material, out steel))
                {
                    eMatType mt = eMatType.NoDesign; int clr = 0; string smt = "", sng = "";
                    // True only when the material query succeeds and the type is Steel.
                    steel = sap.PropMaterial.GetMaterial(p.Material, ref mt, ref clr, ref smt, ref sng) == 0 && mt == eMatType.Steel;
                    matType[p.Material] = steel;

                    double fy_ = 240, fu_ = 370, efy = 0, efu = 0, eh = 0, ehh = 0, rf = 0, pk = 0;
                    int ek = 0, cyc = 0;
                    // fy_ must exceed 50 N/mm² to be accepted; otherwise Ry comes from the name
                    // only.
                    if (sap.PropMaterial.GetOSteel_1(p.Material, ref fy_, ref fu_, ref efy, ref efu, ref ek, ref cyc, ref eh, ref ehh, ref rf, ref pk, 0) == 0 && fy_ > 50)
                    {
                        fy = fy_;
                        // Ry is expected yield over yield when that ratio lies in [1.05, 1.60].
                        // For example efy 360 over fy 240 gives 1.5; otherwise it is resolved from
                        // the name.
                        ry = (efy > fy_ && efy / fy_ >= 1.05 && efy / fy_ <= 1.60) ? efy / fy_ : ResolveRy(p.Material, defaultRy);
                    }
                    else
                    {
                        ry = ResolveRy(p.Material, defaultRy);
                    }

                    double E1 = 0, U = 0, A = 0, Th = 0;
                    // E is accepted only above 10000 N/mm², else 200000.
                    if (sap.PropMaterial.GetMPIsotropic(p.Material, ref E1, ref U, ref A, ref Th, 0) == 0 && E1 > 10000)
                        E = E1;
                    else
                        E = 200000;

                    matFy[p.Material] = fy;
                    matRy[p.Material] = ry;
                    matE[p.Material] = E;
                }
                else
                {
                    // Cache hit: reuse values read for an earlier section of the same material.
                    fy = matFy[p.Material];
                    ry = matRy[p.Material];
                    E = matE[p.Material];
                }
            }
            p.IsSteel = steel;
            p.Fy = fy;
            p.Ry = ry;
            p.E = E;

            dict[nm] = p;
        }
        return dict;
    }

    /// <summary>
    /// Name-based family fallback returning only "BOX", "IPB" or "OTHER".
    /// </summary>
    private static string up_family(string name)
    {
        string up = name.ToUpperInvariant();
        if (up.Contains("BOX") || up.Contains("TUBE")) return "BOX";
        if (up.Contains("IPB") || up.Contains("HEB")) return "IPB";
        return "OTHER";
    }

    /// <summary>خواندن اعضای فولادی با تفکیک ستون/تیر — حداکثر فشار محوری ستون‌ها از نتایج FrameForce</summary>
    public static List<PZFrameMember> ReadSteelFrames(cSapModel sap, Dictionary<string, PZSectionProps> sections)
    {
        var list = new List<PZFrameMember>();
        sap.SetPresentUnits(eUnits.N_mm_C);

        int num = 0;
        string[] names = null, secs = null, stories = null, pt1 = null, pt2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null, beta = null,
                 d1 = null, d2 = null, tf = null, tw = null, tfb = null, twb = null;
        int[] color = null;

        // Coordinates are read in the Global system. On failure or an empty model an empty list is
        // returned.
        if (sap.FrameObj.GetAllFrames(ref num, ref names, ref secs, ref stories, ref pt1, ref pt2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref beta,
                ref d1, ref d2, ref tf, ref tw, ref tfb, ref twb, ref color, "Global") != 0 || num <= 0)
            return list;

        for (int i = 0; i < num; i++)
        {
            // Frames whose section is missing from the dictionary or is not steel are skipped.
            if (!sections.TryGetValue(secs[i], out PZSectionProps sp) || !sp.IsSteel) continue;
            double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Members shorter than 100 mm are ignored.
            if (len < 100) continue;

            // A column needs a vertical projection over 90% of its length; for example 2800 of
            // 3000 qualifies because 2800 > 2700. A beam must be under 15% vertical with a plan
            // length over 300 mm. Braces and other inclined members are dropped.
            bool isColumn = Math.Abs(dz) > 0.9 * len;
            bool isBeam = Math.Abs(dz) < 0.15 * len && Math.Sqrt(dx * dx + dy * dy) > 300;
            if (!isColumn && !isBeam) continue;

            var fr = new PZFrameMember
            {
                UniqueName = names[i], SectionName = secs[i], Story = stories[i],
                Point1 = pt1[i], Point2 = pt2[i],
                X1 = x1[i], Y1 = y1[i], Z1 = z1[i], X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                AngleDeg = beta[i], Length = len, IsColumn = isColumn, IsBeam = isBeam
            };
            if (isBeam)
            {
                // Releases are read only for beams; the sixth entry of each end array is taken as
                // the major-axis moment release.
                bool[] rs = null, rj = null; double[] rs_ = null, rj_ = null;
                if (sap.FrameObj.GetReleases(names[i], ref rs, ref rj, ref rs_, ref rj_) == 0 &&
                    rs != null && rs.Length >= 6 && rj != null && rj.Length >= 6)
                {
                    fr.ReleaseM3Start = rs[5] == true;
                    fr.ReleaseM3End = rj[5] == true;
                }
            }
            list.Add(fr);
        }

        // نیروی محوری فشاری حداکثر ستون‌ها از کل ترکیب‌های بار (برای DCR پانل‌زون)
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        int nCombos = 0; string[] combos = null;
        if (sap.RespCombo.GetNameList(ref nCombos, ref combos) == 0 && nCombos > 0 && combos != null)
            for (int i = 0; i < nCombos; i++) sap.Results.Setup.SetComboSelectedForOutput(combos[i], true);

        foreach (var col in list.Where(m => m.IsColumn))
        {
            int n = 0;
            string[] o = null, st = null, lc = null, stepType = null;
            double[] loc = null, elmLoc = null, stepNum = null, p = null, vx = null, vy = null, tq = null, mx = null, my = null;
            if (sap.Results.FrameForce(col.UniqueName, eItemTypeElm.ObjectElm, ref n,
                    ref o, ref loc, ref st, ref elmLoc, ref lc, ref stepType, ref stepNum,
                    ref p, ref vx, ref vy, ref tq, ref mx, ref my) == 0 && n > 0 && p != null)
            {
                double max = 0;
                // Compression is negative P, so -p is compression. Starting max at 0 leaves a
                // column that is only ever in tension at 0.
                for (int k = 0; k < n; k++) if (-p[k] > max) max = -p[k];
                // If FrameForce fails, MaxAxialCompN is left unchanged.
                col.MaxAxialCompN = max;
            }
        }
        return list;
    }

    #endregion

    #region بررسی صلبیت پانل‌زون و جان برای اتصالات مقاوم خمشی

    /// <summary>بررسی پانل‌زون هر گره ستون-تیر فولادی (برای دو جهت جاری به‌تفکیک)</summary>
    public static List<PanelZoneJointResult> EvaluatePanelZones(List<PZFrameMember> members,
        Dictionary<string, PZSectionProps> sections, PanelZoneSettings settings)
    {
        var results = new List<PanelZoneJointResult>();
        var joints = new Dictionary<string, JointBundle>(StringComparer.OrdinalIgnoreCase);

        // اتصال هر ستون به گره‌های بالا و پایین خود
        foreach (var col in members.Where(m => m.IsColumn))
        {
            // Orients by elevation so top and bottom are found whichever end was drawn first.
            bool oriented = col.Z1 <= col.Z2;
            double tx = oriented ? col.X2 : col.X1, ty = oriented ? col.Y2 : col.Y1, tz = oriented ? col.Z2 : col.Z1;
            double bx = oriented ? col.X1 : col.X2, by = oriented ? col.Y1 : col.Y2, bz = oriented ? col.Z1 : col.Z2;

            // The column's top becomes a joint with this column below. If two columns share a top
            // key, the last one processed wins.
            string topKey = MakeKey(tx, ty, tz);
            if (!joints.TryGetValue(topKey, out var jb))
            {
                jb = new JointBundle
                {
                    JointId = oriented ? col.Point2 : col.Point1,
                    Story = col.Story
                };
                joints[topKey] = jb;
            }
            jb.LowerCol = col;
            if (string.IsNullOrEmpty(jb.Story)) jb.Story = col.Story;

            string botKey = MakeKey(bx, by, bz);
            if (!joints.TryGetValue(botKey, out var jbBot))
            {
                // The column's bottom becomes a joint with this column above.
                jbBot = new JointBundle { JointId = oriented ? col.Point1 : col.Point2, Story = "" };
                joints[botKey] = jbBot;
            }
            jbBot.UpperCol = col;
        }

        // تیرهای فولادی با اتصال گیردار به دو سر خود نسبت داده می‌شوند
        foreach (var beam in members.Where(m => m.IsBeam))
        {
            // Direction is chosen by the larger plan projection, and ties go to X, so a 45° beam
            // counts as X.
            bool isX = Math.Abs(beam.X2 - beam.X1) >= Math.Abs(beam.Y2 - beam.Y1);
            // Only ends without a moment release attach, and only at a key already created by a
            // column end.
            if (!beam.ReleaseM3Start &&
                joints.TryGetValue(MakeKey(beam.X1, beam.Y1, beam.Z1), out var jbS))
            {
                if (isX) jbS.BeamsX.Add(beam); else jbS.BeamsY.Add(beam);
            }
            if (!beam.ReleaseM3End &&
                joints.TryGetValue(MakeKey(beam.X2, beam.Y2, beam.Z2), out var jbE))
            {
                if (isX) jbE.BeamsX.Add(beam); else jbE.BeamsY.Add(beam);
            }
        }

        foreach (var j in joints.Values)
        {
            // Joints with no column below, such as column bases, are skipped.
            if (j.LowerCol == null) continue;
            // X and Y are checked independently, giving up to two results per joint.
            if (j.BeamsX.Count > 0) results.Add(CheckDirection(j, j.BeamsX, "X", sections, settings));
            if (j.BeamsY.Count > 0) results.Add(CheckDirection(j, j.BeamsY, "Y", sections, settings));
        }

        // مرتب‌سازی نزولی بر اساس نسبت تنش برشی
        return results.OrderByDescending(r => r.ShearDCR).ToList();
    }

    /// <summary>بررسی یک جهت پانل‌زون برای گره مشخص.</summary>
    private static PanelZoneJointResult CheckDirection(JointBundle j, List<PZFrameMember> beams, string dir,
        Dictionary<string, PZSectionProps> sections, PanelZoneSettings settings)
    {
        // Capacity uses the lower column's section. A section name missing from the dictionary
        // throws KeyNotFoundException.
        var col = j.LowerCol;
        var cp = sections[col.SectionName];

        // ابعاد ستون در صفحه قاب (در راستای جاری) و عمود بر صفحه
        bool isBox = string.Equals(cp.Family, "BOX", StringComparison.OrdinalIgnoreCase);
        double ang = col.AngleDeg * Math.PI / 180.0;
        // Column angle decides whether section depth lies in the current plane. At 0° with dir X,
        // cos = 1 ≥ sin = 0, so depth is along X; at 90° with X it is not.
        bool depthAlongX = dir == "X"
            ? Math.Abs(Math.Cos(ang)) >= Math.Abs(Math.Sin(ang))
            : Math.Abs(Math.Sin(ang)) > Math.Abs(Math.Cos(ang));
        // dColF is the in-plane column dimension used as panel depth; dOut is the perpendicular
        // one, used as flange width.
        double dColF = isBox ? (depthAlongX ? cp.Depth : cp.Width) : (depthAlongX ? cp.Depth : cp.Width);
        double dOut  = isBox ? (depthAlongX ? cp.Width : cp.Depth) : (depthAlongX ? cp.Width : cp.Depth);
        // Fallback thicknesses of 12 and 10 mm when the section reports none.
        double tff = cp.Tf > 0 ? cp.Tf : 12.0;
        double twe = cp.Tw > 0 ? cp.Tw : 10.0;
        // مقطع جعبه‌ای دو جان دارد
        double twTot = isBox ? 2 * twe : twe;

        if (dColF <= 0) dColF = 300; if (dOut <= 0) dOut = 200;
        // ارتفاع مؤثر طبقه: میانگین طول ستون پایین و بالا
        double span = j.UpperCol != null ? 0.5 * (col.Length + j.UpperCol.Length) : col.Length;
        // Story height under 1000 mm is replaced by 3200 mm.
        if (span < 1000) span = 3200;

        double shSum = 0, mFaceSum = 0,
               twReq = 0, mpMax = 0, bMax = 0, tfMax = 0, fyMax = 240, ryMax = settings.RyFactor;

        foreach (var b in beams)
        {
            var bp = sections[b.SectionName];
            double d = bp.Depth > 0 ? bp.Depth : 300;
            double tfb = bp.Tf > 0 ? bp.Tf : 10;
            double wb = bp.Width > 0 ? bp.Width : 150;

            // Probable moment in N·mm. For example Ry 1.15, Fy 240 and Z 1e6 mm³ give
            // 1.1·1.15·240·1e6 ≈ 303.6e6.
            double mpb = 1.10 * bp.Ry * bp.Fy * bp.Z33;          // Mpr = Ru·Ry·Fy·Z
            // Hinge-to-hinge length, floored at 1000 mm. For example 6000 − 300 − 300 = 5400.
            double lp = Math.Max(1000, b.Length - dColF - d);
            // With the numbers above, 2·303.6e6/5400 ≈ 112400 N.
            double vu = 2.0 * mpb / lp;                            // برش متناظر با دو مفصل پلاستیک
            // mEq projects the hinge moment half a beam depth; mFace projects it to the column
            // face.
            double mEq = mpb + vu * (0.5 * d);
            double mFace = mpb + vu * (0.5 * dColF + 0.5 * d);

            // Distance between beam flange centroids, floored at 50 mm.
            double dPanel = Math.Max(50, d - tfb);
            double shear = mEq / dPanel;                           // نیروی بال تیر در پانل‌زون (نیوتن)

            shSum += shear;
            mFaceSum += mFace;

            // twReq keeps the largest concentrated flange force over all beams and is compared
            // against the flange and web capacities below.
            double tfRequired = Math.Max(shear, 1.8 * bp.Fy * wb * tfb);
            if (tfRequired > twReq) twReq = tfRequired;
            // Only the deepest beam sets mpMax (a depth in mm) and the flange width, thickness, Fy
            // and Ry used later. On a tie the first beam is kept.
            if (d > mpMax)
            {
                mpMax = d; tfMax = tfb; bMax = wb; fyMax = bp.Fy; ryMax = bp.Ry;
            }
        }

        // Column shear is estimated from the summed face moments over the story height.
        // Subtracting it from the flange forces gives panel shear, floored at zero.
        double vbAvg = mFaceSum / span;
        double vpz = Math.Max(0, shSum - vbAvg);                   // برش پانل‌زون (نیوتن)
        // Column squash load Fy·Area, with area floored at 1 mm².
        double A = sections[col.SectionName].Fy * Math.Max(1.0, sections[col.SectionName].Area);
        double CompRatio = col.MaxAxialCompN / A;                  // فشار نسبی
        // No reduction up to 75% axial ratio. Above that the factor is 1.9 − 1.2·ratio, floored at
        // 0.10; for example ratio 0.9 gives 0.82.
        double rv = CompRatio <= 0.75 ? 1.0 : Math.Max(0.10, 1.9 - 1.2 * CompRatio);
        // سهم بال ستون در مقاومت برشی پانل‌زون
        double xb = 3.0 * dOut * tff * tff / Math.Max(1.0, mpMax * dColF * twTot);
        double kBox = 1.0 + xb;
        double vPzClause = 0.6 * cp.Fy * dColF * twTot * kBox * rv;
        double phiRv = settings.PhiPanelZone * vPzClause;
        // 9.99 stands in for the ratio when capacity is zero or negative.
        double shearDcr = phiRv > 0 ? vpz / phiRv : 9.99;

        double dPanelBeam = Math.Max(50, mpMax - 2 * tfMax), dPanelCol = Math.Max(50, dColF - 2 * tff);
        // Minimum web thickness is the sum of clear panel depths over 90. For example (300−20) +
        // (300−24) = 556 gives about 6.18 mm.
        double minTwLocal = (dPanelBeam + dPanelCol) / 90.0;
        // Only one web thickness is compared, even for a box column.
        bool slendernessOk = twe >= minTwLocal;

        double denom = settings.PhiPanelZone * 0.6 * cp.Fy * dColF * rv;
        // Solves phi·0.6·Fy·dc·t·rv·(1+xb) = vpz for total thickness t. Because t·xb does not
        // depend on t, the flange term is simply subtracted. With zero denom, dc equals twTot, so
        // no plate is needed.
        double dc = denom > 0 ? vpz / denom - 3.0 * dOut * tff * tff / Math.Max(1.0, mpMax * dColF) : twTot;
        double tReq = Math.Max(0, dc - twTot);
        double tMin = Math.Max(0, minTwLocal - twe);
        double totalAdd = Math.Max(tReq, tMin);
        // Additions of 0.2 mm or less need no doubler; larger ones round up to a plate size.
        double tPl = totalAdd > 0.2 ? RoundUpPlate(totalAdd) : 0;

        var reasons = new List<string>();
        // Each failed local check adds a reason, and any reason means continuity plates are
        // needed.
        double flangeMin = 0.4 * Math.Sqrt(1.8 * bMax * tfMax * (fyMax * ryMax) / Math.Max(1.0, cp.Fy * cp.Ry));
        double flangeY = bMax / 6.0;
        if (tff < flangeMin || tff < flangeY) reasons.Add("ضخامت بال ستون");
        double flexCap = 5.625 * cp.Fy * tff * tff;
        if (twReq > flexCap) reasons.Add("خمش موضعی بال");
        double kfRema = 1.5 * tff;
        // Web yielding with k taken as 1.5 times the column flange thickness.
        double webY = 1.0 * cp.Fy * twTot * (5.0 * kfRema + tfMax);
        if (twReq > webY) reasons.Add("تسلیم موضعی جان");
        double webC = 0.8 * 0.75 * twTot * twTot * (1 + 3 * (tfMax / dColF) * Math.Pow(twTot / tff, 1.5)) * Math.Sqrt(cp.E * cp.Fy * tff / twTot);
        if (twReq > webC) reasons.Add("لهیدگی جان");

        bool cont = reasons.Count > 0;
        // Plate thickness is the full beam flange for two or more beams in this direction, else
        // 75%, with an 8 mm floor. For example one beam with a 10 mm flange gives 7.5, then 8,
        // then 8.
        double tCp = cont ? (beams.Count >= 2 ? tfMax : 0.75 * tfMax) : 0;
        double tCont = cont ? RoundUpPlate(Math.Max(8, tCp)) : 0;

        return new PanelZoneJointResult
        {
            JointId = j.JointId, Story = j.Story, Direction = dir, Column = col,
            ColumnSection = col.SectionName,
            VpzKn = vpz / 1000.0, PhiRvKn = phiRv / 1000.0,
            ShearDCR = shearDcr,
            WebThicknessMm = twe, MinWebThicknessMm = minTwLocal, WebSlendernessOk = slendernessOk,
            RequiredDoublerMm = tPl, NeedsContinuity = cont, RequiredContinuityMm = tCont,
            ContinuityReason = cont ? string.Join("، ", reasons) : "نیاز ندارد"
        };
    }

    #endregion

    #region ابزارهای کمکی

    /// <summary>
    /// Returns the smallest listed size not below mm, so 7.2 gives 8 and 0 or less gives 6. Above
    /// 40 it rounds up to a multiple of 5, so 43 gives 45.
    /// </summary>
    public static double RoundUpPlate(double mm)
    {
        double[] sizes = { 6, 8, 10, 12, 15, 18, 20, 22, 25, 30, 35, 40 };
        foreach (var s in sizes) if (s >= mm) return s;
        return Math.Ceiling(mm / 5.0) * 5.0;
    }

    /// <summary>یافتن (یا ساختن) مقطع ستون بزرگ‌تر با ظرفیت برشی جان بیشتر برای پانل‌زون</summary>
    public static string FindNextBiggerColumnForPZ(cSapModel sap, PZSectionProps current,
        Dictionary<string, PZSectionProps> allSections, bool allowNewSections)
    {
        // A null section yields null.
        if (current == null) return null;

        // مقاطع موجود هم‌خانواده با جان قوی‌تر، به ترتیب مساحت
        var candidates = allSections.Values
            .Where(s => s.IsSteel
                        && !string.Equals(s.Name, current.Name, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Family, current.Family, StringComparison.OrdinalIgnoreCase)
                        && s.Tw >= current.Tw
                        && s.Depth * s.Tw > current.Depth * current.Tw * 1.08
                        && s.Area >= current.Area * 0.99)
            .OrderBy(s => s.Area)
            .ToList();
        if (candidates.Count > 0) return candidates[0].Name;

        // Without an existing candidate, null unless creating sections is allowed.
        if (!allowNewSections) return null;

        string mat = string.IsNullOrWhiteSpace(current.Material) ? "ST37" : current.Material;

        // جعبه‌ای: افزایش ضخامت ورق یا بزرگ کردن ابعاد
        if (string.Equals(current.Family, "BOX", StringComparison.OrdinalIgnoreCase))
        {
            // Plate thickness steps up by 2 mm and is rounded. If that exceeds depth/10, depth
            // grows by 20 and thickness reverts to max(Tw, 12). For example depth 300, Tw 10 gives
            // t 12 and BOX300X300X12. Depth 200, Tw 20 gives t 22 > 20, so h 220 and t 20. The
            // result is always square.
            double t = RoundUpPlate(current.Tw + 2.0);
            double h = t > current.Depth / 10.0 ? current.Depth + 20.0 : current.Depth;
            if (h > current.Depth) t = Math.Max(current.Tw, 12.0);

            string name = "BOX" + ((int)h).ToString(CultureInfo.InvariantCulture)
                        + "X" + ((int)h).ToString(CultureInfo.InvariantCulture)
                        + "X" + ((int)t).ToString(CultureInfo.InvariantCulture);
            // The section is created in the model and added to allSections only if the name is
            // new, so repeated calls reuse it. A SetTube failure returns null.
            if (!allSections.ContainsKey(name))
            {
                if (sap.PropFrame.SetTube(name, mat, h, h, t, t, -1, "", "") != 0) return null;
                // For example h 300 and t 12 give 90000 − 276² = 13824 mm².
                double inner = h - 2.0 * t;
                allSections[name] = new PZSectionProps
                {
                    Name = name, Material = mat, IsSteel = true, Family = "BOX",
                    Depth = h, Width = h, Tf = t, Tw = t, Area = h * h - inner * inner,
                    Fy = current.Fy, Ry = current.Ry, E = current.E
                };
            }
            return name;
        }

        // نیم‌رخ‌های IPB استاندارد: ارتفاع، عرض بال، ضخامت بال، ضخامت جان
        double[][] ipb =
        {
            new double[] { 200, 200, 15, 9 },
            new double[] { 220, 220, 16, 9.5 },
            new double[] { 240, 240, 17, 10 },
            new double[] { 260, 260, 17.5, 10 },
            new double[] { 280, 280, 18, 10.5 },
            new double[] { 300, 300, 19, 11 },
            new double[] { 320, 300, 20.5, 11.5 },
            new double[] { 340, 300, 21.5, 12 },
            new double[] { 360, 300, 22.5, 12.5 },
            new double[] { 400, 300, 24, 13.5 },
            new double[] { 450, 300, 26, 14 },
            new double[] { 500, 300, 28, 14.5 },
            new double[] { 550, 300, 29, 15 },
            new double[] { 600, 300, 30, 15.5 }
        };
        // Every non-box family, including IPE and OTHER, walks this table by ascending depth. The
        // first row whose depth·tw exceeds the current by 8% and whose depth is not smaller is
        // chosen.
        foreach (var row in ipb)
        {
            if (row[0] * row[3] > current.Depth * current.Tw * 1.08 && row[0] >= current.Depth)
            {
                string name = "IPB" + ((int)row[0]).ToString(CultureInfo.InvariantCulture);
                if (!allSections.ContainsKey(name))
                {
                    // Top and bottom flanges are equal. A SetISection failure returns null.
                    if (sap.PropFrame.SetISection(name, mat, row[0], row[1], row[2], row[3], row[1], row[2], -1, "", "") != 0) return null;
                    // Area is two flanges plus the web between them. For IPB300 that is 2·300·19 +
                    // 262·11 = 14282 mm².
                    allSections[name] = new PZSectionProps
                    {
                        Name = name, Material = mat, IsSteel = true, Family = "IPB",
                        Depth = row[0], Width = row[1], Tf = row[2], Tw = row[3],
                        Area = 2.0 * row[1] * row[2] + (row[0] - 2.0 * row[2]) * row[3],
                        Fy = current.Fy, Ry = current.Ry, E = current.E
                    };
                }
                return name;
            }
        }
        // No table row is large enough.
        return null;
    }

    /// <summary>ستون‌های هم‌محور زیر ستون داده‌شده، از بالا به پایین</summary>
    public static List<PZFrameMember> GetColumnsBelow(PZFrameMember topCol, List<PZFrameMember> allMembers)
    {
        // Matches columns whose plan midpoint is within 150 mm in both X and Y and whose top is no
        // higher than topCol's base plus 50 mm, which excludes topCol itself. They are sorted
        // highest first.
        double cx = 0.5 * (topCol.X1 + topCol.X2);
        double cy = 0.5 * (topCol.Y1 + topCol.Y2);
        double zBot = Math.Min(topCol.Z1, topCol.Z2);
        return allMembers
            .Where(m => m.IsColumn
                        && Math.Abs(0.5 * (m.X1 + m.X2) - cx) < 150
                        && Math.Abs(0.5 * (m.Y1 + m.Y2) - cy) < 150
                        && Math.Max(m.Z1, m.Z2) <= zBot + 50)
            .OrderByDescending(m => Math.Max(m.Z1, m.Z2))
            .ToList();
    }

    /// <summary>کلید گره با گرد کردن مختصات به شبکه ۵۰ میلی‌متری</summary>
    private static string MakeKey(double x, double y, double z)
    {
        // Coordinates snap to the nearest 50 mm cell, so 1012 gives 20 and 1026 gives 21. Points a
        // few millimetres apart can straddle a boundary and get different keys.
        return (long)Math.Round(x / 50.0) + "_" + (long)Math.Round(y / 50.0) + "_" + (long)Math.Round(z / 50.0);
    }

    #endregion
}
