/*
 * Checks buckling-restrained braced frames in an ETABS model through the cSapModel API. It reads
 * steel sections and steel frame objects, sorts frames into columns, beams and braces by geometry,
 * then pairs braces on the same story and frame line into X-braces or chevrons. Evaluate drives
 * the flow: it checks each brace core's strength and drift-driven strain, then checks beams at
 * chevron intersections or brace ends, then columns touching braces, using seismic and gravity
 * results found by load case and combo names. Each results reader resets the model's output
 * selection itself, so they can run in any order. Coordinates are treated as mm and forces as N;
 * the /1000 conversions produce kN.
 */
using Etabs.Sdk;
using ETABSv1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Eldafen.Steel.Brbf
{
    public static class BrbfEngine
    {
        // --- Tolerances and parameters ---
        private const double PointTolMm = 150.0;
        /// <summary>
        /// Grid step used to snap a frame's midpoint when building its line id, so parallel frames
        /// a little off the same line still share an id.
        /// </summary>
        private const double LineTolMm = 250.0;
        /// <summary>
        /// Limit on Cd times the story drift ratio; it appears only in the fault text, and the test
        /// itself uses the literal 0.020001.
        /// </summary>
        private const double DesignDriftLimit = 0.020;
        /// <summary>
        /// Limit on core strain in percent; as with the drift limit, the test uses the literal
        /// 2.500001.
        /// </summary>
        private const double MaxCoreStrainPercent = 2.5;

        /// <summary>
        /// Builds a case-insensitive map from section name to properties, keeping only sections
        /// whose material reads back as steel. It returns an empty map when the name list cannot be
        /// read, and skips sections that ReadSingleSection rejects.
        /// </summary>
        public static Dictionary<string, SteelSectionInfo> LoadSteelSections(cSapModel sap)
        {
            Dictionary<string, SteelSectionInfo> dict = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref count, ref names) != 0 || names == null) return dict;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                SteelSectionInfo info = ReadSingleSection(sap, name);
                // Assigning by index means a repeated name keeps the last entry instead of
                // throwing.
                if (info != null && info.IsSteel) dict[name] = info;
            }
            return dict;
        }

        /// <summary>
        /// Returns null when the property type, the material name or the material record cannot be
        /// read, or when the material is neither Steel nor ColdFormed. Otherwise it always returns
        /// an object marked steel, filling gaps with defaults and approximations.
        /// </summary>
        public static SteelSectionInfo ReadSingleSection(cSapModel sap, string name)
        {
            eFramePropType pt = eFramePropType.General;
            if (sap.PropFrame.GetTypeOAPI(name, ref pt) != 0) return null;
            string mat = "";
            if (sap.PropFrame.GetMaterial(name, ref mat) != 0 || string.IsNullOrWhiteSpace(mat)) return null;
            eMatType matType = eMatType.NoDesign;
            int matColor = 0;
            string matNotes = "";
            string matGuid = "";
            if (sap.PropMaterial.GetMaterial(mat, ref matType, ref matColor, ref matNotes, ref matGuid) != 0) return null;
            if (matType != eMatType.Steel && matType != eMatType.ColdFormed) return null;

            double E = 200000.0;
            double pois = 0.3;
            double therm = 0, shearMod = 0;
            // A failed read or a non-positive modulus falls back to 200000, the E value the stress
            // units here imply (N/mm²).
            if (sap.PropMaterial.GetMPIsotropic(mat, ref E, ref pois, ref therm, ref shearMod) != 0 || E <= 0) E = 200000.0;

            double fy = 240, fu = 370;
            double ry = 0, rt = 0, strainHard = 0, strain = 0, elong = 0;
            int shapeType = 0, hysType = 0;
            // A failed read or a non-positive yield resets both fy and fu to 240 and 370, so fu is
            // never kept from a partial read.
            if (sap.PropMaterial.GetOSteel(mat, ref fy, ref fu, ref ry, ref rt, ref shapeType, ref hysType, ref strainHard, ref strain, ref elong) != 0 || fy <= 0)
            {
                fy = 240; fu = 370;
            }

            double area = 0, shear2 = 0, shear3 = 0, torsion = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            // The return code is not checked; any value left at 0 is handled by the fallbacks
            // after the switch.
            sap.PropFrame.GetSectProps(name, ref area, ref shear2, ref shear3, ref torsion, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

            double depth = 0, width = 0, tf = 0, tw = 0, t2b = 0, tfb = 0, sep = 0;
            string fileName = "";
            string matProp = "";
            string note = "";
            string guid = "";
            int color = 0;

            // Only the listed shapes fill depth, width and thicknesses; any other type leaves them
            // at 0, which later drives the web area to its floor of 1.
            switch (pt)
            {
                case eFramePropType.I:
                    sap.PropFrame.GetISection(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref t2b, ref tfb, ref color, ref note, ref guid);
                    break;
                case eFramePropType.Box:
                    sap.PropFrame.GetTube(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref color, ref note, ref guid);
                    break;
                case eFramePropType.Pipe:
                    sap.PropFrame.GetPipe(name, ref fileName, ref matProp, ref depth, ref tw, ref color, ref note, ref guid);
                    // A pipe has one diameter and one wall, so width and both thicknesses are
                    // taken from them.
                    width = depth; tf = tw;
                    break;
                case eFramePropType.Rectangular:
                    sap.PropFrame.GetRectangle(name, ref fileName, ref matProp, ref depth, ref width, ref color, ref note, ref guid);
                    // A solid rectangle has no plates; setting tf and tw to the full sizes makes
                    // the later web area depth × width.
                    tf = depth; tw = width;
                    break;
                case eFramePropType.Channel:
                    sap.PropFrame.GetChannel(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref color, ref note, ref guid);
                    break;
                case eFramePropType.DbChannel:
                    sap.PropFrame.GetDblChannel(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref sep, ref color, ref note, ref guid);
                    break;
                case eFramePropType.Angle:
                    sap.PropFrame.GetAngle(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref color, ref note, ref guid);
                    break;
                case eFramePropType.DblAngle:
                    sap.PropFrame.GetDblAngle(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref sep, ref color, ref note, ref guid);
                    break;
                case eFramePropType.T:
                    sap.PropFrame.GetTee(name, ref fileName, ref matProp, ref depth, ref width, ref tf, ref tw, ref color, ref note, ref guid);
                    break;
            }

            if (area <= 0 && depth > 0 && width > 0)
            {
                if (pt == eFramePropType.Box && tw > 0)
                    area = (depth * width - Math.Max(0, depth - 2 * tf) * Math.Max(0, width - 2 * tw));
                else if (pt == eFramePropType.Pipe && tw > 0)
                    area = Math.PI / 4.0 * (depth * depth - Math.Pow(Math.Max(0, depth - 2 * tw), 2));
                else if (pt == eFramePropType.I && tf > 0 && tw > 0)
                    area = 2.0 * width * tf + Math.Max(0, depth - 2 * tf) * tw;
                else if (pt == eFramePropType.Rectangular)
                    area = depth * width;
            }
            if (r22 <= 0 && i22 > 0 && area > 0) { r22 = Math.Sqrt(i22 / area); }
            if (r33 <= 0 && i33 > 0 && area > 0) { r33 = Math.Sqrt(i33 / area); }
            // A missing plastic modulus is estimated as 1.12 times the elastic one; Z22 gets no
            // such fallback.
            if (z33 <= 0 && s33 > 0) { z33 = 1.12 * s33; }

            return new SteelSectionInfo
            {
                Name = name,
                PropType = pt,
                Material = mat,
                Fy = fy,
                Fu = fu,
                E = E,
                Area = area,
                I33 = i33,
                I22 = i22,
                Z33 = z33,
                Z22 = z22,
                S33 = s33,
                R33 = r33,
                R22 = r22,
                Depth = depth,
                Width = width,
                Tf = tf,
                Tw = tw,
                IsSteel = true
            };
        }

        /// <summary>
        /// Returns one FrameMember for each frame whose section is in the steel map and whose
        /// length is at least 10. The role, direction and line id are derived from end coordinates,
        /// and Config starts as SingleDiagonal until ClassifyBraces changes it.
        /// </summary>
        public static List<FrameMember> LoadSteelFrames(cSapModel sap, Dictionary<string, SteelSectionInfo> sections)
        {
            List<FrameMember> result = new List<FrameMember>();
            int count = 0;
            string[] names = null, secs = null, stories = null, p1 = null, p2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[] angle = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
            int[] cardinal = null;

            // Coordinates are requested in the Global system so the geometry tests below compare
            // like with like.
            if (sap.FrameObj.GetAllFrames(ref count, ref names, ref secs, ref stories, ref p1, ref p2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                ref angle, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cardinal, "Global") != 0 || count <= 0 || names == null) return result;

            for (int i = 0; i < count; i++)
            {
                string sec = secs[i] ?? "";
                // Frames with non-steel or unread sections are dropped here, so every returned
                // member has a key in the sections map.
                if (!sections.ContainsKey(sec)) continue;

                double dx = x2[i] - x1[i];
                double dy = y2[i] - y1[i];
                double dz = z2[i] - z1[i];
                double horizLen = Math.Sqrt(dx * dx + dy * dy);
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Skips near-zero-length frames, which would make the ratios below divide by
                // almost nothing.
                if (length < 10) continue;

                double absVertDz = Math.Abs(dz);
                FrameRole role;
                // A frame from (0,0,0) to (4000,0,3200) has length 5122, horizontal ratio 0.78 and
                // vertical ratio 0.62, so it fails the column and beam tests and becomes a Brace.
                // Anything between the bands becomes Unknown and is ignored by Evaluate.
                if (horizLen / length < 0.2 && absVertDz > 200) role = FrameRole.Column;
                else if (absVertDz / length < 0.12 && horizLen > 200) role = FrameRole.Beam;
                else if (absVertDz / length >= 0.12 && horizLen / length >= 0.15) role = FrameRole.Brace;
                else role = FrameRole.Unknown;

                string label = names[i];
                string story = stories[i] ?? "";
                // The label lookup is best effort: failures and empty results keep the unique name
                // and the story from GetAllFrames.
                try
                {
                    string frLabel = "", frStory = "";
                    if (sap.FrameObj.GetLabelFromName(names[i], ref frLabel, ref frStory) == 0)
                    {
                        if (!string.IsNullOrEmpty(frLabel)) label = frLabel;
                        if (!string.IsNullOrEmpty(frStory)) story = frStory;
                    }
                }
                catch { }

                // A frame is X or Y only when its plan run along one axis is at least three times
                // the other; steeper diagonals in plan and vertical frames stay XY.
                string dir = "XY";
                if (horizLen > 1.0)
                {
                    if (Math.Abs(dx) >= 3 * Math.Abs(dy)) dir = "X";
                    else if (Math.Abs(dy) >= 3 * Math.Abs(dx)) dir = "Y";
                }

                // The plan midpoint, not an end, fixes the line id, so two braces of one bay get
                // the same id.
                double hx = 0.5 * (x1[i] + x2[i]), hy = 0.5 * (y1[i] + y2[i]);
                string lineId = BuildLineId(dir, hx, hy);

                result.Add(new FrameMember
                {
                    UniqueName = names[i],
                    Label = label,
                    Story = story,
                    SectionName = sec,
                    Point1 = p1[i] ?? "",
                    Point2 = p2[i] ?? "",
                    X1 = x1[i], Y1 = y1[i], Z1 = z1[i],
                    X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                    Length = length,
                    StoryHeightMm = absVertDz > 100 ? absVertDz : 3200,
                    AngleRad = Math.Atan2(absVertDz, horizLen),
                    Role = role,
                    Config = BraceConfig.SingleDiagonal,
                    DirectionAxis = dir,
                    LineId = lineId
                });
            }
            return result;
        }

        /// <summary>
        /// For X frames the Y of the midpoint is snapped to the 250 mm grid and shown in metres: my
        /// = 3620 gives 14.48, rounded to 14, 3500, so "X@Y=3.5m". XY frames use both coordinates
        /// rounded to whole metres.
        /// </summary>
        private static string BuildLineId(string axis, double mx, double my)
        {
            if (axis == "X")
            {
                double gridY = Math.Round(my / LineTolMm) * LineTolMm / 1000.0;
                return "X@Y=" + gridY.ToString("0.0", CultureInfo.InvariantCulture) + "m";
            }
            if (axis == "Y")
            {
                double gridX = Math.Round(mx / LineTolMm) * LineTolMm / 1000.0;
                return "Y@X=" + gridX.ToString("0.0", CultureInfo.InvariantCulture) + "m";
            }
            return "XY@" + Math.Round(mx / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "," + Math.Round(my / 1000.0).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Marks braces in place and returns the chevron pairs. Braces match only on the same story
        /// and line id; the first pass finds X-braces and the second finds chevrons among the
        /// braces still unpaired, so a brace already in an X is never also in a chevron.
        /// </summary>
        public static void ClassifyBraces(List<FrameMember> braces, out List<Tuple<FrameMember, FrameMember, BraceConfig>> chevronPairs)
        {
            chevronPairs = new List<Tuple<FrameMember, FrameMember, BraceConfig>>();
            HashSet<string> paired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Greedy pairing: each brace takes the first later unpaired match and the inner loop
            // breaks, so with three candidates the earliest two in list order pair.
            for (int i = 0; i < braces.Count; i++)
            {
                var bi = braces[i];
                if (paired.Contains(bi.UniqueName)) continue;

                for (int j = i + 1; j < braces.Count; j++)
                {
                    var bj = braces[j];
                    if (paired.Contains(bj.UniqueName)) continue;
                    if (!string.Equals(bi.Story, bj.Story, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(bi.LineId, bj.LineId, StringComparison.OrdinalIgnoreCase)) continue;

                    double minD = Dist3D(bi.MidX, bi.MidY, bi.MidZ, bj.MidX, bj.MidY, bj.MidZ);
                    // Two diagonals that cross have midpoints close together; besides distance
                    // under 300 mm they must slope opposite ways, so two parallel overlapping
                    // members are not paired.
                    if (minD < 300.0 && HasOppositeSlope(bi, bj))
                    {
                        bi.Config = BraceConfig.XBrace;
                        bj.Config = BraceConfig.XBrace;
                        paired.Add(bi.UniqueName);
                        paired.Add(bj.UniqueName);
                        break;
                    }
                }
            }

            // Chevron pass: the pair must share an endpoint within PointTolMm, rather than meeting
            // at their midpoints.
            for (int i = 0; i < braces.Count; i++)
            {
                var bi = braces[i];
                if (paired.Contains(bi.UniqueName)) continue;

                for (int j = i + 1; j < braces.Count; j++)
                {
                    var bj = braces[j];
                    if (paired.Contains(bj.UniqueName)) continue;
                    if (!string.Equals(bi.Story, bj.Story, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(bi.LineId, bj.LineId, StringComparison.OrdinalIgnoreCase)) continue;

                    double ax, ay, az;
                    if (TryGetSharedEndpoint(bi, bj, out ax, out ay, out az) && HasOppositeSlope(bi, bj))
                    {
                        double zLow = Math.Min(Math.Min(bi.Z1, bi.Z2), Math.Min(bj.Z1, bj.Z2));
                        double zHigh = Math.Max(Math.Max(bi.Z1, bi.Z2), Math.Max(bj.Z1, bj.Z2));
                        // The shared joint is compared with the lowest and highest ends of both
                        // braces; a joint that is at neither, such as a mid-height knee, leaves
                        // the pair unmarked.
                        bool isVLocalHigh = Math.Abs(az - zHigh) < PointTolMm;
                        bool isVLocalLow = Math.Abs(az - zLow) < PointTolMm;

                        if (isVLocalHigh || isVLocalLow)
                        {
                            // A joint at the top of the pair maps to ChevronV and one at the
                            // bottom to ChevronInvertedV.
                            BraceConfig cfg = isVLocalHigh ? BraceConfig.ChevronV : BraceConfig.ChevronInvertedV;
                            bi.Config = cfg;
                            bj.Config = cfg;
                            paired.Add(bi.UniqueName);
                            paired.Add(bj.UniqueName);
                            chevronPairs.Add(Tuple.Create(bi, bj, cfg));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole check and returns a snapshot. Brace counts are set before the early
        /// return, so a model with no braces still reports zeros and empty check lists. The
        /// sections map must be the one given to LoadSteelFrames, since braces are looked up in it
        /// by index without a guard.
        /// </summary>
        public static BrbfEvaluationSnapshot Evaluate(ControlContext ctx, cSapModel sap, BrbfParameters parameters, Dictionary<string, SteelSectionInfo> sections)
        {
            BrbfEvaluationSnapshot snap = new BrbfEvaluationSnapshot();
            var steelFrames = LoadSteelFrames(sap, sections);
            
            var braces = steelFrames.Where(f => f.Role == FrameRole.Brace).ToList();
            var beams = steelFrames.Where(f => f.Role == FrameRole.Beam).ToList();
            var columns = steelFrames.Where(f => f.Role == FrameRole.Column).ToList();
            snap.AllColumns = columns;

            List<Tuple<FrameMember, FrameMember, BraceConfig>> chevronPairs;
            ClassifyBraces(braces, out chevronPairs);

            snap.TotalBrbs = braces.Count;
            snap.XBraceCount = braces.Count(b => b.Config == BraceConfig.XBrace);
            snap.SingleDiagonalCount = braces.Count(b => b.Config == BraceConfig.SingleDiagonal);
            snap.ChevronCount = braces.Count(b => b.Config == BraceConfig.ChevronV || b.Config == BraceConfig.ChevronInvertedV);

            // Without braces nothing below has demand to check, and no results are read.
            if (braces.Count == 0) return snap;

            // Seismic loads detection
            var seismicCombos = DetectSeismicLoadCombos(sap);
            var seismicCases = DetectSeismicLoadCases(sap);
            var gravityCombos = DetectGravityLoadCombos(sap);

            // Both maps are keyed case-insensitively; a brace or story missing from them gets zero
            // demand below rather than an error.
            Dictionary<string, double> maxAxialForces = ReadMaxBraceAxialForces(sap, braces, seismicCombos, seismicCases);
            Dictionary<string, double> maxStoryDriftRatios = ReadMaxStoryDriftRatios(sap, seismicCases, seismicCombos);

            Dictionary<string, BrbCoreCheckResult> bCoreMap = new Dictionary<string, BrbCoreCheckResult>(StringComparer.OrdinalIgnoreCase);

            foreach (var br in braces)
            {
                SteelSectionInfo sec = sections[br.SectionName];
                // Core area is floored at 1 mm² so the capacity stays positive even for a section
                // with no area.
                double Asc = Math.Max(1.0, sec.Area);
                double Pysc = sec.Fy * Asc;
                double phiPysc = 0.9 * Pysc;
                // Tmax is Ω·Ry·Pysc and Cmax adds the β factor on top. For fy 240 and area 2000
                // mm², Pysc = 480000 N.
                double Tmax = parameters.OmegaFactor * parameters.RyFactor * Pysc;
                double Cmax = parameters.BetaFactor * parameters.OmegaFactor * parameters.RyFactor * Pysc;

                double PuDemand = 0;
                if (maxAxialForces.ContainsKey(br.UniqueName)) PuDemand = maxAxialForces[br.UniqueName];

                // With phiPysc = 432000 N and a demand of 400000 N, the DCR is 0.926. The 9.99
                // branch is not reached here because Asc is floored, unless fy is 0.
                double coreDcr = phiPysc > 0 ? (PuDemand / phiPysc) : 9.99;
                // The small margin above 1.0 lets a ratio that is 1 up to rounding still pass.
                bool strPass = coreDcr <= 1.000001;

                double deltaDesign = 0;
                if (!string.IsNullOrEmpty(br.Story) && maxStoryDriftRatios.ContainsKey(br.Story))
                    deltaDesign = maxStoryDriftRatios[br.Story];

                // Story height is the brace's own vertical rise, or 3200 when that is 100 mm or
                // less.
                double storyH = br.StoryHeightMm > 100 ? br.StoryHeightMm : 3200.0;
                double designDriftRatio = parameters.CdFactor * deltaDesign;
                double deltaDesignMm = designDriftRatio * storyH;
                // Design drift is doubled and floored at 1% of story height. With Cd 5.5, drift
                // 0.003 and height 3200: ratio 0.0165, 52.8 mm, then max(105.6, 32) = 105.6 mm.
                double deltaBm = Math.Max(2.0 * deltaDesignMm, 0.01 * storyH);
                // The story displacement projected on the brace axis. Continuing the example at a
                // brace angle of 0.675 rad (cos 0.781) gives 82.5 mm.
                double deltaCore = deltaBm * Math.Cos(br.AngleRad);
                // The core length is assumed to be at least 70% of the brace length and at least
                // 500 mm. For length 5122 that is 3585 mm, so strain is 82.5/3585 = 2.30%, which
                // passes.
                double lcMin = Math.Max(500.0, 0.7 * br.Length);
                double coreStrainPercent = (deltaCore / lcMin) * 100.0;
                bool drfPass = designDriftRatio <= 0.020001 && coreStrainPercent <= 2.500001;

                List<string> faults = new List<string>();
                // Each failed limit adds its own message with the value and limit, and the
                // messages are joined into FailureReason; an all-passing brace has an empty
                // reason.
                if (!strPass) faults.Add(string.Format(CultureInfo.InvariantCulture, "ظرفیت هسته DCR={0:F2}>1.0", coreDcr));
                if (designDriftRatio > 0.020001) faults.Add(string.Format(CultureInfo.InvariantCulture, "دریفت طراحی {0:F3}>{1:F3}", designDriftRatio, DesignDriftLimit));
                if (coreStrainPercent > 2.500001) faults.Add(string.Format(CultureInfo.InvariantCulture, "کرنش هسته {0:F2}%>{1:F1}%", coreStrainPercent, MaxCoreStrainPercent));

                // Capacities are stored in kN by dividing the N values by 1000.
                var res = new BrbCoreCheckResult
                {
                    Member = br,
                    Section = sec,
                    AscMm2 = Asc,
                    PyscKN = Pysc / 1000.0,
                    PhiPyscKN = phiPysc / 1000.0,
                    TmaxKN = Tmax / 1000.0,
                    CmaxKN = Cmax / 1000.0,
                    PuDemandKN = PuDemand / 1000.0,
                    CoreDCR = coreDcr,
                    CoreStrengthPassed = strPass,
                    DesignDriftRatio = designDriftRatio,
                    DeltaDesignMm = deltaDesignMm,
                    DeltaBmMm = deltaBm,
                    CoreAxialDeformMm = deltaCore,
                    CoreStrainPercent = coreStrainPercent,
                    DriftDeformPassed = drfPass,
                    FailureReason = string.Join("؛ ", faults)
                };
                // The map lets the beam and column passes find each brace's Tmax and Cmax by
                // unique name.
                snap.CoreChecks.Add(res);
                bCoreMap[br.UniqueName] = res;
            }

            // Frame checks for beams and columns
            HashSet<string> evalFrames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Chevron beams are checked first. A beam can be checked only once through evalFrames,
            // so a beam that is both at a chevron joint and at a brace end gets the unbalanced
            // chevron check.
            foreach (var pair in chevronPairs)
            {
                var br1 = pair.Item1;
                var br2 = pair.Item2;
                BraceConfig conf = pair.Item3;

                double jx, jy, jz;
                // Always true for pairs from ClassifyBraces; it is repeated only to recover the
                // joint coordinates.
                if (!TryGetSharedEndpoint(br1, br2, out jx, out jy, out jz)) continue;

                var r1 = bCoreMap[br1.UniqueName];
                var r2 = bCoreMap[br2.UniqueName];
                double angleAvg = 0.5 * (br1.AngleRad + br2.AngleRad);

                // The larger Cmax of the pair is taken against the smaller Tmax. Both are stored
                // in kN and brought back to N here.
                double tmax = Math.Max(r1.CmaxKN, r2.CmaxKN) * 1000.0;
                double tmin = Math.Min(r1.TmaxKN, r2.TmaxKN) * 1000.0;
                // Net vertical force at the joint, never negative. With 600 kN and 500 kN at sin
                // 0.625, it is 62.5 kN.
                double deltaF = Math.Max(0, (tmax - tmin) * Math.Sin(angleAvg));
                // Horizontal push on the beam is the sum of the two brace forces' horizontal
                // parts.
                double hUnb = (tmax + tmin) * Math.Cos(angleAvg);

                var intersectedBeams = FindIntersectedBeams(beams, jx, jy, jz);
                double totalSpan = intersectedBeams.Sum(b => b.Length);
                // A joint that touches no beam, or only stubs under 500 mm, falls back to a 4000
                // mm span.
                if (totalSpan < 500.0) totalSpan = 4000.0;

                foreach (var b in intersectedBeams)
                {
                    // HashSet.Add returns false for a beam already checked, which enforces the
                    // one-check rule.
                    if (!evalFrames.Add(b.UniqueName)) continue;
                    SteelSectionInfo bSec;
                    if (!sections.TryGetValue(b.SectionName, out bSec)) continue;

                    double PuGrav, VuGrav, MuGrav;
                    ReadMaxGravityForces(sap, b.UniqueName, gravityCombos, out PuGrav, out VuGrav, out MuGrav);

                    // The unbalanced load is treated as a midspan point load on a simple span: M =
                    // F·L/4, V = F/2, and half of the horizontal force goes into axial. With 62.5
                    // kN over 8000 mm, M = 125 kN·m.
                    double munb = deltaF * totalSpan * 0.25;
                    double vunb = deltaF * 0.5;
                    double pAdd = hUnb * 0.5;

                    snap.BeamChecks.Add(EvaluateBeamCapacity(b, bSec, conf == BraceConfig.ChevronV ? "شورون V" : "شورون V معکوس", 
                        deltaF, hUnb, Math.Abs(MuGrav) + munb, Math.Abs(VuGrav) + vunb, Math.Abs(PuGrav) + pAdd));
                }
            }

            // The remaining beams at either end of any brace are checked with the horizontal part
            // of that brace's Cmax added to gravity axial, and no added moment or shear.
            foreach (var br in braces)
            {
                // Computed in N; CmaxKN is converted back by multiplying by 1000.
                double axialH = bCoreMap[br.UniqueName].CmaxKN * 1000.0 * Math.Cos(br.AngleRad);
                var endBeams = FindBeamsAtEndpoints(beams, br);
                foreach (var b in endBeams)
                {
                    if (!evalFrames.Add(b.UniqueName)) continue;
                    SteelSectionInfo bSec;
                    if (!sections.TryGetValue(b.SectionName, out bSec)) continue;

                    double PuGrav, VuGrav, MuGrav;
                    ReadMaxGravityForces(sap, b.UniqueName, gravityCombos, out PuGrav, out VuGrav, out MuGrav);

                    snap.BeamChecks.Add(EvaluateBeamCapacity(b, bSec, "تیر مجاور BRB", 0, axialH,
                        Math.Abs(MuGrav), Math.Abs(VuGrav), Math.Abs(PuGrav) + axialH));
                }
            }

            // Columns frame checks
            Dictionary<string, double> colVertMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Vertical parts of Cmax are summed per column over every brace that has an end within
            // 225 mm of one of the column's ends.
            foreach (var br in braces)
            {
                double HdsgVert = bCoreMap[br.UniqueName].CmaxKN * 1000.0 * Math.Sin(br.AngleRad);
                var adjCols = FindAdjacentColumns(columns, br);
                foreach (var c in adjCols)
                {
                    double curr;
                    // TryGetValue sets curr to 0 for a column not yet seen, so the first brace
                    // starts the sum.
                    colVertMap.TryGetValue(c.UniqueName, out curr);
                    colVertMap[c.UniqueName] = curr + HdsgVert;
                }
            }

            // A column is in the map only if a brace touches it, so unbraced columns get no check.
            foreach (var kv in colVertMap)
            {
                var col = columns.FirstOrDefault(c => string.Equals(c.UniqueName, kv.Key, StringComparison.OrdinalIgnoreCase));
                SteelSectionInfo cSec;
                if (col != null && sections.TryGetValue(col.SectionName, out cSec))
                {
                    double cP, cV, cM;
                    ReadMaxGravityForces(sap, col.UniqueName, gravityCombos, out cP, out cV, out cM);
                    double total = Math.Abs(cP) + kv.Value;
                    // The effective length factor is 1: the full column length over the minimum
                    // radius, floored at 10 mm.
                    double kL = col.Length / Math.Max(cSec.RMin, 10.0);
                    double fcr = ComputeFcr(cSec.Fy, cSec.E, kL);
                    double phiPn = 0.9 * fcr * cSec.Area;
                    double ratio = phiPn > 0 ? (total / phiPn) : 9.99;

                    snap.ColumnChecks.Add(new BrbfColumnCheckResult
                    {
                        Column = col,
                        ColumnSection = cSec,
                        GravityAxialKN = Math.Abs(cP) / 1000.0,
                        AdjustedBraceVerticalKN = kv.Value / 1000.0,
                        TotalAxialDemandKN = total / 1000.0,
                        PhiPnKN = phiPn / 1000.0,
                        AxialRatio = ratio
                    });
                }
            }

            return snap;
        }

        /// <summary>
        /// Works in N and mm and returns values in kN and kN·m. The axial capacity uses full-length
        /// buckling about the weak axis, the flexural capacity uses 0.9·Fy times the larger of Z33
        /// and S33, and shear uses the web strip.
        /// </summary>
        private static BrbfBeamCheckResult EvaluateBeamCapacity(FrameMember bm, SteelSectionInfo bSec, string configType,
            double fUnbN, double hUnbN, double muNmm, double vuN, double puN)
        {
            // Taking the larger modulus keeps a real value when one of the two was left at 0.
            double phiMn = 0.9 * bSec.Fy * Math.Max(bSec.Z33, bSec.S33);
            double klrM = bm.Length / Math.Max(bSec.RMin, 10.0);
            double fcrM = ComputeFcr(bSec.Fy, bSec.E, klrM);
            double phiPn = 0.9 * fcrM * bSec.Area;
            // The web strip is depth times tw, or tf when tw is 0, and is floored at 1 mm².
            double webArea = Math.Max(1.0, bSec.Depth * (bSec.Tw > 0 ? bSec.Tw : bSec.Tf));
            // 0.54 equals 0.9 × 0.6, the shear yield factor times resistance factor.
            double phiVn = 0.54 * bSec.Fy * webArea;

            double pRatio = phiPn > 0 ? (puN / phiPn) : 9.99;
            double mRatio = phiMn > 0 ? (muNmm / phiMn) : 9.99;
            // The bilinear axial-moment interaction: at pRatio 0.3 and mRatio 0.6, 0.3 + 8/9·0.6 =
            // 0.833; below 0.2 the axial term is halved.
            double interaction = pRatio >= 0.2 ? pRatio + (8.0 / 9.0) * mRatio : 0.5 * pRatio + mRatio;
            double vRatio = phiVn > 0 ? (vuN / phiVn) : 9.99;

            return new BrbfBeamCheckResult
            {
                Beam = bm,
                BeamSection = bSec,
                ConfigType = configType,
                FunbKN = fUnbN / 1000.0,
                HunbKN = hUnbN / 1000.0,
                MuDemandKNm = muNmm / 1000000.0,
                PhiMnKNm = phiMn / 1000000.0,
                PuDemandKN = puN / 1000.0,
                PhiPnKN = phiPn / 1000.0,
                VuDemandKN = vuN / 1000.0,
                PhiVnKN = phiVn / 1000.0,
                InteractionRatio = interaction,
                ShearRatio = vRatio
            };
        }

        /// <summary>
        /// Critical buckling stress from yield, modulus and slenderness. For fy 240, E 200000 and
        /// slenderness 100: Fe = 197.4, fy/Fe = 1.216, so Fcr = 0.658^1.216·240 ≈ 144.
        /// </summary>
        public static double ComputeFcr(double fy, double eMod, double klr)
        {
            // Zero or negative slenderness returns full yield, which also avoids dividing by zero.
            if (klr <= 1e-6) return fy;
            double fe = (Math.PI * Math.PI * eMod) / (klr * klr);
            double ratio = fy / fe;
            // Up to a ratio of 2.25 the inelastic curve is used; above it, 0.877 of the elastic
            // stress.
            if (ratio <= 2.25)
                return Math.Pow(0.658, ratio) * fy;
            else
                return 0.877 * fe;
        }

        /// <summary>
        /// Chooses load cases as seismic from their trimmed, upper-cased names by prefix, by "SEIS"
        /// anywhere, or by being exactly "E". The original name is returned so the API lookup
        /// matches.
        /// </summary>
        private static List<string> DetectSeismicLoadCases(cSapModel sap)
        {
            List<string> res = new List<string>();
            int count = 0;
            string[] names = null;
            if (sap.LoadCases.GetNameList(ref count, ref names) != 0 || names == null) return res;
            foreach (string n in names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                string up = n.Trim().ToUpperInvariant();
                if (up.StartsWith("EX") || up.StartsWith("EY") || up.StartsWith("EQ") || up.StartsWith("SPEC") || up.StartsWith("RS") ||
                    up.Contains("SEIS") || up == "E" || up.StartsWith("E_") || up.StartsWith("E-"))
                    res.Add(n);
            }
            return res;
        }

        /// <summary>
        /// Combo matching uses Contains, not prefixes, so any combo naming a seismic case anywhere
        /// in its name is picked.
        /// </summary>
        private static List<string> DetectSeismicLoadCombos(cSapModel sap)
        {
            List<string> res = new List<string>();
            int count = 0;
            string[] names = null;
            if (sap.RespCombo.GetNameList(ref count, ref names) == 0 && names != null)
            {
                foreach (string n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    string up = n.ToUpperInvariant();
                    if (up.Contains("EX") || up.Contains("EY") || up.Contains("EQ") || up.Contains("SPEC") || up.Contains("SEIS") || up.Contains("UDSTLS"))
                        res.Add(n);
                }
            }
            return res;
        }

        /// <summary>
        /// A combo counts as gravity if it has a dead-load or factor marker and none of the seismic
        /// markers. "1.2" in a name is enough to match when no seismic marker is present.
        /// </summary>
        private static List<string> DetectGravityLoadCombos(cSapModel sap)
        {
            List<string> res = new List<string>();
            int count = 0;
            string[] names = null;
            if (sap.RespCombo.GetNameList(ref count, ref names) == 0 && names != null)
            {
                foreach (string n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    string up = n.ToUpperInvariant();
                    if ((up.Contains("DEAD") || up.Contains("DL") || up.Contains("1.2") || up.Contains("1.4") || up.Contains("GRAV")) &&
                        !up.Contains("EX") && !up.Contains("EY") && !up.Contains("EQ") && !up.Contains("SPEC"))
                        res.Add(n);
                }
            }
            return res;
        }

        /// <summary>
        /// Maps each brace's unique name to the largest absolute axial force over all its stations
        /// and output steps. Braces with no result are left out of the map, and any exception
        /// leaves a partial map.
        /// </summary>
        private static Dictionary<string, double> ReadMaxBraceAxialForces(cSapModel sap, List<FrameMember> braces, List<string> seismicCombos, List<string> seismicCases)
        {
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // With no seismic combos or cases, no output is selected and the map is empty, so
            // every brace gets zero demand.
            if (seismicCombos.Count == 0 && seismicCases.Count == 0) return map;
            try
            {
                // Combos take priority; cases are used only when no combo matched.
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                if (seismicCombos.Count > 0)
                    foreach (string c in seismicCombos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
                else
                    foreach (string c in seismicCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);

                foreach (var b in braces)
                {
                    int n = 0;
                    string[] oc = null, lc = null, st = null, se = null;
                    double[] dx = null, dy = null, dz = null, ns = null, vu2 = null, vu3 = null, to = null, my = null, mz = null;
                    if (sap.Results.FrameForce(b.UniqueName, eItemTypeElm.ObjectElm, ref n, ref oc, ref dx, ref st, ref dy, ref se, ref lc, ref dz, ref ns, ref vu2, ref vu3, ref to, ref my, ref mz) == 0 && n > 0)
                    {
                        double maxAbs = 0;
                        // Sign is dropped, so tension and compression demands compare together.
                        for (int k = 0; k < n; k++) if (Math.Abs(ns[k]) > maxAbs) maxAbs = Math.Abs(ns[k]);
                        map[b.UniqueName] = maxAbs;
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Maps each story name to its largest absolute drift ratio over all rows, directions and
        /// selected loads.
        /// </summary>
        private static Dictionary<string, double> ReadMaxStoryDriftRatios(cSapModel sap, List<string> seismicCases, List<string> seismicCombos)
        {
            Dictionary<string, double> dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                // Unlike the brace force reader, cases take priority over combos here.
                if (seismicCases.Count > 0)
                    foreach (string c in seismicCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
                else if (seismicCombos.Count > 0)
                    foreach (string c in seismicCombos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
                else return dict;

                int n = 0;
                string[] s = null, lc = null, st = null, dir = null, lbl = null;
                double[] stepNum = null, drift = null, px = null, py = null, pz = null;
                if (sap.Results.StoryDrifts(ref n, ref s, ref lc, ref st, ref stepNum, ref dir, ref drift, ref lbl, ref px, ref py, ref pz) == 0 && n > 0)
                {
                    for (int k = 0; k < n; k++)
                    {
                        string storyName = s[k] ?? "";
                        double drRatio = Math.Abs(drift[k]);
                        double curr;
                        // Keeps the first value for a new story and replaces it only when a later
                        // row is larger.
                        if (!dict.TryGetValue(storyName, out curr) || drRatio > curr) dict[storyName] = drRatio;
                    }
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// All three outputs stay 0 when there are no combos or a read fails, and are NaN when it
        /// throws, so the dependent checks do not pass.
        /// Moment is taken from mz and shear from vu2.
        /// </summary>
        private static void ReadMaxGravityForces(cSapModel sap, string frameName, List<string> combos, out double maxP, out double maxV, out double maxM)
        {
            // Every call resets the output selection, so this can be called per frame between
            // other result reads.
            maxP = 0; maxV = 0; maxM = 0;
            if (combos.Count == 0) return;
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (string c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);

                int n = 0;
                string[] oc = null, lc = null, st = null, se = null;
                double[] dx = null, dy = null, dz = null, ns = null, vu2 = null, vu3 = null, to = null, my = null, mz = null;
                if (sap.Results.FrameForce(frameName, eItemTypeElm.ObjectElm, ref n, ref oc, ref dx, ref st, ref dy, ref se, ref lc, ref dz, ref ns, ref vu2, ref vu3, ref to, ref my, ref mz) != 0 || n <= 0) return;

                // The three maxima are taken independently, possibly from different stations and
                // combos.
                for (int k = 0; k < n; k++)
                {
                    if (Math.Abs(ns[k]) > maxP) maxP = Math.Abs(ns[k]);
                    if (Math.Abs(vu2[k]) > maxV) maxV = Math.Abs(vu2[k]);
                    if (Math.Abs(mz[k]) > maxM) maxM = Math.Abs(mz[k]);
                }
            }
            catch { maxP = double.NaN; maxV = double.NaN; maxM = double.NaN; }
        }

        // Geometry helpers
        private static bool TryGetSharedEndpoint(FrameMember a, FrameMember b, out double x, out double y, out double z)
        {
            // Ends are tried in a fixed order and the first match returns; the reported point is
            // always the end of a, not b.
            x = y = z = 0;
            if (Dist3D(a.X1, a.Y1, a.Z1, b.X1, b.Y1, b.Z1) < PointTolMm) { x = a.X1; y = a.Y1; z = a.Z1; return true; }
            if (Dist3D(a.X1, a.Y1, a.Z1, b.X2, b.Y2, b.Z2) < PointTolMm) { x = a.X1; y = a.Y1; z = a.Z1; return true; }
            if (Dist3D(a.X2, a.Y2, a.Z2, b.X1, b.Y1, b.Z1) < PointTolMm) { x = a.X2; y = a.Y2; z = a.Z2; return true; }
            if (Dist3D(a.X2, a.Y2, a.Z2, b.X2, b.Y2, b.Z2) < PointTolMm) { x = a.X2; y = a.Y2; z = a.Z2; return true; }
            return false;
        }

        private static bool HasOppositeSlope(FrameMember a, FrameMember b)
        {
            // Each brace is first oriented to run upward, so the plan vectors compare rise
            // directions regardless of how the ends were drawn.
            double dx1 = a.Z2 >= a.Z1 ? (a.X2 - a.X1) : (a.X1 - a.X2);
            double dy1 = a.Z2 >= a.Z1 ? (a.Y2 - a.Y1) : (a.Y1 - a.Y2);
            double dx2 = b.Z2 >= b.Z1 ? (b.X2 - b.X1) : (b.X1 - b.X2);
            double dy2 = b.Z2 >= b.Z1 ? (b.Y2 - b.Y1) : (b.Y1 - b.Y2);
            // A negative dot product means the two rise toward opposite sides in plan. A brace
            // rising toward +X and another toward −X give a negative value.
            return (dx1 * dx2 + dy1 * dy2) < 0;
        }

        /// <summary>
        /// A beam qualifies when its midpoint height is within 300 mm of the joint and either end,
        /// or any point along it, is within PointTolMm of the joint. The segment test catches beams
        /// that run through a chevron joint.
        /// </summary>
        private static List<FrameMember> FindIntersectedBeams(List<FrameMember> beams, double ax, double ay, double az)
        {
            List<FrameMember> res = new List<FrameMember>();
            foreach (var b in beams)
            {
                double dz = Math.Abs(b.MidZ - az);
                if (dz > 300.0) continue;
                double d1 = Dist3D(b.X1, b.Y1, b.Z1, ax, ay, az);
                double d2 = Dist3D(b.X2, b.Y2, b.Z2, ax, ay, az);
                if (d1 < PointTolMm || d2 < PointTolMm || PointToSegmentDist3D(ax, ay, az, b.X1, b.Y1, b.Z1, b.X2, b.Y2, b.Z2) < PointTolMm)
                    res.Add(b);
            }
            return res;
        }

        /// <summary>
        /// Uses a fixed 225 mm tolerance at the brace ends, not PointTolMm; a beam touching both
        /// brace ends is added only once.
        /// </summary>
        private static List<FrameMember> FindBeamsAtEndpoints(List<FrameMember> beams, FrameMember br)
        {
            List<FrameMember> res = new List<FrameMember>();
            foreach (var b in beams)
            {
                if (Dist3D(b.X1, b.Y1, b.Z1, br.X1, br.Y1, br.Z1) < 225.0 ||
                    Dist3D(b.X2, b.Y2, b.Z2, br.X1, br.Y1, br.Z1) < 225.0 ||
                    Dist3D(b.X1, b.Y1, b.Z1, br.X2, br.Y2, br.Z2) < 225.0 ||
                    Dist3D(b.X2, b.Y2, b.Z2, br.X2, br.Y2, br.Z2) < 225.0)
                {
                    res.Add(b);
                }
            }
            return res;
        }

        /// <summary>
        /// Same end-to-end test as FindBeamsAtEndpoints, applied to columns.
        /// </summary>
        private static List<FrameMember> FindAdjacentColumns(List<FrameMember> columns, FrameMember br)
        {
            List<FrameMember> res = new List<FrameMember>();
            foreach (var c in columns)
            {
                if (Dist3D(c.X1, c.Y1, c.Z1, br.X1, br.Y1, br.Z1) < 225.0 ||
                    Dist3D(c.X2, c.Y2, c.Z2, br.X1, br.Y1, br.Z1) < 225.0 ||
                    Dist3D(c.X1, c.Y1, c.Z1, br.X2, br.Y2, br.Z2) < 225.0 ||
                    Dist3D(c.X2, c.Y2, c.Z2, br.X2, br.Y2, br.Z2) < 225.0)
                {
                    res.Add(c);
                }
            }
            return res;
        }

        private static double Dist3D(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the parameter to 0..1 so the nearest point
        /// stays between the ends, and measures to it.
        /// </summary>
        private static double PointToSegmentDist3D(double px, double py, double pz, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double canvasDx = x2 - x1, canvasDy = y2 - y1, canvasDz = z2 - z1;
            double lenSq = canvasDx * canvasDx + canvasDy * canvasDy + canvasDz * canvasDz;
            // A degenerate segment is treated as a single point.
            if (lenSq < 1e-6) return Dist3D(px, py, pz, x1, y1, z1);
            // For a segment from (0,0,0) to (1000,0,0) and the point (400,100,0), t = 0.4, giving
            // a distance of 100.
            double t = ((px - x1) * canvasDx + (py - y1) * canvasDy + (pz - z1) * canvasDz) / lenSq;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return Dist3D(px, py, pz, x1 + t * canvasDx, y1 + t * canvasDy, z1 + t * canvasDz);
        }
    }
}
