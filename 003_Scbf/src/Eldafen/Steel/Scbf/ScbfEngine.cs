/*
 * Reads steel sections and frame objects from an ETABS model, sorts frames into columns, beams and
 * braces by their geometry, and runs seismic brace checks on the result. Evaluate is the entry
 * point. It takes a section dictionary built by LoadSteelSections, loads and classifies frames,
 * and lets ClassifyBraces overwrite each brace's Config in place. Brace checks are then stored by
 * UniqueName so the chevron beam and column checks can reuse Pyt and Pnc. Lengths and tolerances
 * are in mm and forces in N, and results are divided by 1000 or 1e6 for kN and kN·m. Each results
 * read replaces the model's output case selection, so every reader selects its own cases first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

namespace Eldafen.Steel.Scbf
{
    public static class ScbfEngine
    {
        /// <summary>
        /// Two end points closer than this many mm count as one joint. It is used for shared brace
        /// ends, the chevron apex height test and finding beams at an apex.
        /// </summary>
        private const double PointTolMm = 150.0;
        /// <summary>
        /// Grid step for snapping a brace midpoint into a LineId. For example, a midpoint Y of 5080
        /// gives Round(20.32) = 20, times 250 = 5000, so the id is "X@Y=5.0m". Math.Round rounds
        /// exact halves to even.
        /// </summary>
        private const double LineTolMm = 250.0;

        /// <summary>
        /// Returns only sections whose material is Steel or ColdFormed, keyed by name without
        /// regard to case. It returns an empty dictionary when the name list cannot be read.
        /// Sections that fail any read in ReadSingleSection are left out.
        /// </summary>
        public static Dictionary<string, SteelSectionInfo> LoadSteelSections(ETABSv1.cSapModel sap)
        {
            // Case-insensitive keys let LoadSteelFrames look up frame property names whatever
            // their case.
            var result = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
            int n = 0; string[] names = null;
            if (sap.PropFrame.GetNameList(ref n, ref names) != 0 || names == null) return result;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var info = ReadSingleSection(sap, name);
                if (info != null && info.IsSteel) result[name] = info;
            }
            return result;
        }

        /// <summary>
        /// Returns null if the property type, material name or material type cannot be read, or if
        /// the material is not steel or cold-formed. Otherwise it fills in defaults for E, Fy and
        /// Fu and for missing section properties, then computes width-thickness ratios.
        /// </summary>
        public static SteelSectionInfo ReadSingleSection(ETABSv1.cSapModel sap, string name)
        {
            eFramePropType propType = eFramePropType.General;
            if (sap.PropFrame.GetTypeOAPI(name, ref propType) != 0) return null;

            string matName = "";
            if (sap.PropFrame.GetMaterial(name, ref matName) != 0 || string.IsNullOrWhiteSpace(matName)) return null;

            eMatType matType = eMatType.NoDesign;
            int colorT = 0; string notesT = ""; string guidT = "";
            if (sap.PropMaterial.GetMaterial(matName, ref matType, ref colorT, ref notesT, ref guidT) != 0) return null;

            if (matType != eMatType.Steel && matType != eMatType.ColdFormed) return null;

            double E = 200000.0, poisson = 0.3, thermal = 0.0, mass = 0.0;
            // E falls back to 200000 when the call fails or returns zero or a negative value.
            if (sap.PropMaterial.GetMPIsotropic(matName, ref E, ref poisson, ref thermal, ref mass) != 0 || E <= 0) E = 200000.0;

            double fy = 240.0, fu = 370.0, ey = 0.0, ehs = 0.0, sh = 0.0, ef = 0.0;
            double su = 0.0; int shma = 0, cu = 0;
            // When Fy cannot be read or is not positive, both Fy and Fu are reset together, even
            // if Fu itself was read.
            if (sap.PropMaterial.GetOSteel(matName, ref fy, ref fu, ref ey, ref ehs, ref shma, ref cu, ref sh, ref ef, ref su) != 0 || fy <= 0)
            {
                fy = 240.0; fu = 370.0;
            }

            double area = 0, as2 = 0, as3 = 0;
            double torsion = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            // The return code is not checked. On failure every property stays 0, and the fallbacks
            // below then try to derive area, r and Z.
            sap.PropFrame.GetSectProps(name, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

            double depth = 0, width = 0, tf = 0, tw = 0, widthBot = 0, tfBot = 0, dis = 0;
            string shp = "", sh_col = "", sh_sm = "", spec = "";
            int color = 0;

            // Only these shapes fill depth, width and thicknesses. Other property types leave them
            // at 0, so their width-thickness ratios stay 0.
            switch (propType)
            {
                case eFramePropType.I:
                    sap.PropFrame.GetISection(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref widthBot, ref tfBot, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.Box:
                    sap.PropFrame.GetTube(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.Pipe:
                    sap.PropFrame.GetPipe(name, ref shp, ref sh_col, ref depth, ref tf, ref color, ref sh_sm, ref spec);
                    // A pipe gives only its outside diameter and wall thickness. Width copies
                    // depth and tw copies tf so later code that reads Width or Tw works for pipes
                    // too.
                    width = depth; tw = tf;
                    break;
                case eFramePropType.Channel:
                    sap.PropFrame.GetChannel(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.DbChannel:
                    sap.PropFrame.GetDblChannel(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref dis, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.Angle:
                    sap.PropFrame.GetAngle(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.DblAngle:
                    sap.PropFrame.GetDblAngle(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref dis, ref color, ref sh_sm, ref spec);
                    break;
                case eFramePropType.T:
                    sap.PropFrame.GetTee(name, ref shp, ref sh_col, ref depth, ref width, ref tf, ref tw, ref color, ref sh_sm, ref spec);
                    break;
            }

            if (area <= 0 && depth > 0 && width > 0)
            {
                if (propType == eFramePropType.Box && tw > 0)
                    area = depth * width - Math.Max(0, depth - 2 * tf) * Math.Max(0, width - 2 * tw);
                else if (propType == eFramePropType.Pipe && tw > 0)
                    area = Math.PI * (depth * depth - Math.Pow(Math.Max(0, depth - 2 * tw), 2)) / 4.0;
                else if (propType == eFramePropType.I && tf > 0 && tw > 0)
                    area = 2 * width * tf + Math.Max(0, depth - 2 * tf) * tw;
            }

            if (r22 <= 0 && i22 > 0 && area > 0) r22 = Math.Sqrt(i22 / area);
            if (r33 <= 0 && i33 > 0 && area > 0) r33 = Math.Sqrt(i33 / area);
            // A missing plastic modulus is estimated as 1.12 times the elastic modulus S33.
            if (z33 <= 0 && s33 > 0) z33 = 1.12 * s33;

            var steelInfo = new SteelSectionInfo
            {
                Name = name, PropType = propType, Material = matName, Fy = fy, Fu = fu, E = E,
                Area = area, I33 = i33, I22 = i22, Z33 = z33, Z22 = z22, S33 = s33, R33 = r33, R22 = r22,
                Depth = depth, Width = width, Tf = tf, Tw = tw, IsSteel = true
            };

            // Must run after the shape dimensions are set above, because it reads Depth, Width, Tf
            // and Tw from the object.
            ComputeSlendernessRatios(steelInfo);
            return steelInfo;
        }

        /// <summary>
        /// Fills FlangeWidthRatio and WebDepthRatio according to shape. A ratio stays 0 when the
        /// thickness it needs is not positive. For example, a box 200 wide, 150 deep, t = 8 gives
        /// max(176, 126) / 8 = 22 for both ratios.
        /// </summary>
        private static void ComputeSlendernessRatios(SteelSectionInfo sec)
        {
            double d = sec.Depth, b = sec.Width, tf = sec.Tf, tw = sec.Tw;
            switch (sec.PropType)
            {
                case eFramePropType.Box:
                    // Uses the smaller of tf and tw. If only one is positive, that one is used; if
                    // both are 0, t is 0 and no ratio is set.
                    double t = Math.Min(tf > 0 ? tf : tw, tw > 0 ? tw : tf);
                    if (t > 0)
                    {
                        double flatW = Math.Max(b - 3.0 * t, d - 3.0 * t);
                        // The flat width is negative only when 3t exceeds both sides. In that case
                        // the full larger side is used.
                        if (flatW < 0) flatW = Math.Max(b, d);
                        sec.FlangeWidthRatio = flatW / t;
                        sec.WebDepthRatio = flatW / t;
                    }
                    break;
                case eFramePropType.Pipe:
                    if (tw > 0) { sec.FlangeWidthRatio = d / tw; sec.WebDepthRatio = d / tw; }
                    break;
                case eFramePropType.I:
                    if (tf > 0) sec.FlangeWidthRatio = 0.5 * b / tf;
                    if (tw > 0) sec.WebDepthRatio = Math.Max(0, d - 2 * tf) / tw;
                    break;
                case eFramePropType.Channel:
                case eFramePropType.DbChannel:
                    if (tf > 0) sec.FlangeWidthRatio = b / tf;
                    if (tw > 0) sec.WebDepthRatio = Math.Max(0, d - 2 * tf) / tw;
                    break;
                // For angles the longer leg is divided by the thinner thickness, and the same
                // value is used for both ratios.
                case eFramePropType.Angle:
                case eFramePropType.DblAngle:
                    double tFree = Math.Min(tf > 0 ? tf : tw, tw > 0 ? tw : tf);
                    if (tFree > 0)
                    {
                        sec.FlangeWidthRatio = Math.Max(d, b) / tFree;
                        sec.WebDepthRatio = sec.FlangeWidthRatio;
                    }
                    break;
                default:
                    if (tf > 0 && b > 0) sec.FlangeWidthRatio = 0.5 * b / tf;
                    if (tw > 0 && d > 0) sec.WebDepthRatio = Math.Max(0, d - 2 * tf) / tw;
                    break;
            }
        }

        /// <summary>
        /// Reads every frame in global coordinates and keeps only those whose section is in the
        /// steel dictionary. Each kept frame gets a role from its direction, a plan direction axis
        /// and a LineId. Returns an empty list if the read fails or there are no frames.
        /// </summary>
        public static List<FrameMember> LoadSteelFrames(ETABSv1.cSapModel sap, Dictionary<string, SteelSectionInfo> sections)
        {
            var result = new List<FrameMember>();
            int n = 0;
            string[] name = null, propName = null, storyName = null, p1 = null, p2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null, l = null, rotR = null;
            double[] b1 = null, b2 = null, d1 = null, d2 = null, totLen = null;
            int[] color = null;

            if (sap.FrameObj.GetAllFrames(ref n, ref name, ref propName, ref storyName, ref p1, ref p2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref l, ref rotR, ref b1, ref b2, ref d1, ref d2, ref totLen, ref color, "Global") != 0 || n <= 0 || name == null) return result;

            for (int i = 0; i < n; i++)
            {
                // A null property name becomes "", which is never a key, because LoadSteelSections
                // skips blank names.
                string sectionKey = propName[i] ?? "";
                if (!sections.ContainsKey(sectionKey)) continue;

                double dx = x2[i] - x1[i];
                double dy = y2[i] - y1[i];
                double dz = z2[i] - z1[i];
                double horizLen = Math.Sqrt(dx * dx + dy * dy);
                double totalLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Frames shorter than 10 mm are skipped. This also keeps the ratio divisions below
                // away from a zero length.
                if (totalLen < 10.0) continue;

                double absDz = Math.Abs(dz);
                FrameRole role;
                // Column: horizontal share under 20% and rise over 200 mm. Beam: vertical share
                // under 12% and horizontal run over 200 mm. Brace: vertical share at least 12% and
                // horizontal share at least 15%. For example, a run of 4000 and rise of 3000 gives
                // length 5000 with shares 0.8 and 0.6, so the frame is a Brace.
                if (horizLen / totalLen < 0.20 && absDz > 200.0) role = FrameRole.Column;
                else if (absDz / totalLen < 0.12 && horizLen > 200.0) role = FrameRole.Beam;
                else if (absDz / totalLen >= 0.12 && horizLen / totalLen >= 0.15) role = FrameRole.Brace;
                else role = FrameRole.Unknown;

                string uniqueName = name[i];
                string story = storyName[i] ?? "";
                // Any error while reading the label keeps the name and story from GetAllFrames.
                // Label is for display only; UniqueName stays the key for results and
                // classification.
                try
                {
                    string lbl = "", st = "";
                    if (sap.FrameObj.GetLabelFromName(name[i], ref lbl, ref st) == 0)
                    {
                        if (!string.IsNullOrEmpty(lbl)) uniqueName = lbl;
                        if (!string.IsNullOrEmpty(st)) story = st;
                    }
                }
                catch { }

                // X when |dx| is at least 3|dy|, Y for the reverse, otherwise XY. XY is also used
                // when the plan length is 1 mm or less. For example, dx = 4000 and dy = 500 gives
                // X.
                string dir = "XY";
                if (horizLen > 1.0)
                {
                    if (Math.Abs(dx) >= 3.0 * Math.Abs(dy)) dir = "X";
                    else if (Math.Abs(dy) >= 3.0 * Math.Abs(dx)) dir = "Y";
                }

                // The id is built from the midpoint, so braces in one bay line share it.
                // BuildLineId does not use the story, so callers compare Story separately.
                string lineId = BuildLineId(story, dir, 0.5*(x1[i]+x2[i]), 0.5*(y1[i]+y2[i]));

                // Every member starts as SingleDiagonal. ClassifyBraces may change this for
                // braces. AngleRad is the slope above horizontal, from 0 to π/2.
                result.Add(new FrameMember
                {
                    UniqueName = name[i], Label = uniqueName, Story = story, SectionName = sectionKey,
                    Point1 = p1[i] ?? "", Point2 = p2[i] ?? "",
                    X1 = x1[i], Y1 = y1[i], Z1 = z1[i], X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                    Length = totalLen, AngleRad = Math.Atan2(absDz, horizLen),
                    Role = role, Config = BraceConfig.SingleDiagonal,
                    DirectionAxis = dir, LineId = lineId
                });
            }
            return result;
        }

        /// <summary>
        /// For X or Y lines, the coordinate across the line is snapped to LineTolMm and printed in
        /// metres to one decimal. XY lines use both midpoint coordinates rounded to whole metres.
        /// </summary>
        private static string BuildLineId(string story, string axis, double mx, double my)
        {
            if (axis == "X")
            {
                double yc = Math.Round(my / LineTolMm) * LineTolMm;
                return "X@Y=" + (yc/1000.0).ToString("0.0",CultureInfo.InvariantCulture) + "m";
            }
            if (axis == "Y")
            {
                double xc = Math.Round(mx / LineTolMm) * LineTolMm;
                return "Y@X=" + (xc/1000.0).ToString("0.0",CultureInfo.InvariantCulture) + "m";
            }
            // For example, a midpoint of (2600, 7400) gives "XY@3,7".
            return "XY@" + Math.Round(mx/1000.0).ToString("0",CultureInfo.InvariantCulture) + "," + Math.Round(my/1000.0).ToString("0",CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs three passes in a fixed order. A brace's UniqueName goes into classified once it is
        /// matched, so no brace is matched twice. Braces never matched keep SingleDiagonal. Only
        /// the third pass adds entries to chevronPairs.
        /// </summary>
        public static void ClassifyBraces(List<FrameMember> braces, List<FrameMember> beams, out List<Tuple<FrameMember, FrameMember, BraceConfig>> chevronPairs)
        {
            chevronPairs = new List<Tuple<FrameMember, FrameMember, BraceConfig>>();
            var classified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Pass one pairs braces in the same story and line whose midpoints lie within 300 mm
            // of each other and that lean in opposite directions. Both become XBrace.
            for (int i = 0; i < braces.Count; i++)
            {
                var b1 = braces[i];
                if (classified.Contains(b1.UniqueName)) continue;

                for (int j = i + 1; j < braces.Count; j++)
                {
                    var b2 = braces[j];
                    if (classified.Contains(b2.UniqueName)) continue;

                    if (!string.Equals(b1.Story, b2.Story, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(b1.LineId, b2.LineId, StringComparison.OrdinalIgnoreCase)) continue;

                    double dist = Dist3D(b1.MidX, b1.MidY, b1.MidZ, b2.MidX, b2.MidY, b2.MidZ);
                    if (dist < 300.0 && HasOppositeSlope(b1, b2))
                    {
                        b1.Config = BraceConfig.XBrace; b2.Config = BraceConfig.XBrace;
                        classified.Add(b1.UniqueName); classified.Add(b2.UniqueName);
                        // Once b1 has a partner, the inner search stops.
                        break;
                    }
                }
            }

            // Pass two looks at point names shared by the braces still unmatched. An X split at
            // its crossing joint has four halves meeting there. Without this pass, two lower
            // halves meeting at that joint would satisfy pass three as an inverted V.
            var nodeMap = new Dictionary<string, List<FrameMember>>(StringComparer.OrdinalIgnoreCase);
            foreach (var br in braces)
            {
                if (classified.Contains(br.UniqueName)) continue;
                AddNodeMap(nodeMap, br.Point1, br); AddNodeMap(nodeMap, br.Point2, br);
            }
            foreach (var kv in nodeMap)
            {
                // Exactly four braces must meet at the point; three or five do not qualify.
                if (kv.Value.Count == 4)
                {
                    foreach (var br in kv.Value) { br.Config = BraceConfig.XBrace; classified.Add(br.UniqueName); }
                }
            }

            // Pass three pairs unmatched braces in the same story and line that share an end
            // within PointTolMm and lean in opposite directions.
            for (int i = 0; i < braces.Count; i++)
            {
                var b1 = braces[i];
                if (classified.Contains(b1.UniqueName)) continue;
                for (int j = i + 1; j < braces.Count; j++)
                {
                    var b2 = braces[j];
                    if (classified.Contains(b2.UniqueName)) continue;
                    if (!string.Equals(b1.Story, b2.Story, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(b1.LineId, b2.LineId, StringComparison.OrdinalIgnoreCase)) continue;

                    double cx, cy, cz;
                    if (TryGetSharedEndpoint(b1, b2, out cx, out cy, out cz) && HasOppositeSlope(b1, b2))
                    {
                        // The shared end is compared with the highest and lowest Z of the pair's
                        // four end points. A top apex gives ChevronInvertedV and a bottom apex
                        // gives ChevronV. Any other shared point leaves both braces unmatched.
                        double nodeMinZ = Math.Min(Math.Min(b1.Z1, b1.Z2), Math.Min(b2.Z1, b2.Z2));
                        double nodeMaxZ = Math.Max(Math.Max(b1.Z1, b1.Z2), Math.Max(b2.Z1, b2.Z2));
                        bool isMax = Math.Abs(cz - nodeMaxZ) < PointTolMm;
                        bool isMin = Math.Abs(cz - nodeMinZ) < PointTolMm;
                        if (isMax || isMin)
                        {
                            var cfg = isMax ? BraceConfig.ChevronInvertedV : BraceConfig.ChevronV;
                            b1.Config = cfg; b2.Config = cfg;
                            classified.Add(b1.UniqueName); classified.Add(b2.UniqueName);
                            chevronPairs.Add(Tuple.Create(b1, b2, cfg));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Skips empty point names, and does not add the same member twice to one point's list.
        /// </summary>
        private static void AddNodeMap(Dictionary<string, List<FrameMember>> map, string pt, FrameMember m)
        {
            if (string.IsNullOrEmpty(pt)) return;
            List<FrameMember> l;
            if (!map.TryGetValue(pt, out l)) { l = new List<FrameMember>(); map[pt] = l; }
            if (!l.Contains(m)) l.Add(m);
        }

        /// <summary>
        /// Checks the four end-point pairings in a fixed order and returns a's coordinate for the
        /// first pair within PointTolMm. The outputs are 0 when it returns false.
        /// </summary>
        private static bool TryGetSharedEndpoint(FrameMember a, FrameMember b, out double x, out double y, out double z)
        {
            x = y = z = 0;
            if (Dist3D(a.X1,a.Y1,a.Z1, b.X1,b.Y1,b.Z1) < PointTolMm) { x=a.X1; y=a.Y1; z=a.Z1; return true; }
            if (Dist3D(a.X1,a.Y1,a.Z1, b.X2,b.Y2,b.Z2) < PointTolMm) { x=a.X1; y=a.Y1; z=a.Z1; return true; }
            if (Dist3D(a.X2,a.Y2,a.Z2, b.X1,b.Y1,b.Z1) < PointTolMm) { x=a.X2; y=a.Y2; z=a.Z2; return true; }
            if (Dist3D(a.X2,a.Y2,a.Z2, b.X2,b.Y2,b.Z2) < PointTolMm) { x=a.X2; y=a.Y2; z=a.Z2; return true; }
            return false;
        }

        /// <summary>
        /// Points each brace upward, from its lower end to its upper end, and takes its plan
        /// vector. A negative dot product means the two braces lean opposite ways in plan. For
        /// example, (0,0,0)→(4000,0,3000) gives (4000,0) and (8000,0,0)→(4000,0,3000) gives
        /// (−4000,0). The dot product is −16e6, so they are opposite.
        /// </summary>
        private static bool HasOppositeSlope(FrameMember a, FrameMember b)
        {
            double aDx = a.Z2 >= a.Z1 ? a.X2 - a.X1 : a.X1 - a.X2;
            double aDy = a.Z2 >= a.Z1 ? a.Y2 - a.Y1 : a.Y1 - a.Y2;
            double bDx = b.Z2 >= b.Z1 ? b.X2 - b.X1 : b.X1 - b.X2;
            double bDy = b.Z2 >= b.Z1 ? b.Y2 - b.Y1 : b.Y1 - b.Y2;
            return (aDx*bDx + aDy*bDy) < 0.0;
        }

        /// <summary>
        /// The order matters. The configuration counts are taken after ClassifyBraces has changed
        /// Config, and every brace check is stored in braceCheckMap before CheckChevronCapacity
        /// reads it.
        /// </summary>
        public static ScbfEvaluationSnapshot Evaluate(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, ScbfParameters parameters, Dictionary<string, SteelSectionInfo> sections)
        {
            var snapshot = new ScbfEvaluationSnapshot();
            var frames = LoadSteelFrames(sap, sections);
            var braces = frames.Where(f=>f.Role==FrameRole.Brace).ToList();
            var beams = frames.Where(f=>f.Role==FrameRole.Beam).ToList();
            var columns = frames.Where(f=>f.Role==FrameRole.Column).ToList();

            List<Tuple<FrameMember,FrameMember,BraceConfig>> chevPairs;
            ClassifyBraces(braces, beams, out chevPairs);
            snapshot.TotalBraces = braces.Count;
            snapshot.XBraceCount = braces.Count(b=>b.Config==BraceConfig.XBrace);
            snapshot.SingleDiagonalCount = braces.Count(b=>b.Config==BraceConfig.SingleDiagonal);
            snapshot.ChevronCount = braces.Count(b=>b.Config==BraceConfig.ChevronV||b.Config==BraceConfig.ChevronInvertedV);

            var braceCheckMap = new Dictionary<string, BraceCheckResult>(StringComparer.OrdinalIgnoreCase);
            foreach (var br in braces)
            {
                // The indexer cannot miss, because LoadSteelFrames keeps only frames whose section
                // is in this dictionary.
                var sec = sections[br.SectionName];
                var check = CheckBraceSlendernessAndCompactness(br, sec, parameters);
                snapshot.BraceChecks.Add(check);
                braceCheckMap[br.UniqueName] = check;
            }

            snapshot.BalanceChecks = CheckTensionCompressionBalance(sap, braces);
            CheckChevronCapacity(sap, chevPairs, beams, columns, sections, braceCheckMap, parameters, snapshot.ChevronBeamChecks, snapshot.ChevronColumnChecks);
            return snapshot;
        }

        /// <summary>
        /// K is 0.5 for X braces and 1.0 otherwise, and rMin falls back to 10 mm. The slenderness
        /// limit is 200 for special systems and 4·sqrt(E/Fy) otherwise. For example, E = 200000 and
        /// Fy = 240 give 115.5. With K = 1, L = 5000 and r = 40, KL/r is 125, which passes as
        /// special and fails as ordinary.
        /// </summary>
        private static BraceCheckResult CheckBraceSlendernessAndCompactness(FrameMember br, SteelSectionInfo sec, ScbfParameters parameters)
        {
            double K = br.Config == BraceConfig.XBrace ? 0.5 : 1.0;
            double rMin = sec.RMin > 0 ? sec.RMin : 10.0;
            double kl_r = K * br.Length / rMin;
            double sqrtEFy = Math.Sqrt(sec.E / Math.Max(sec.Fy, 1.0));
            double klrLimit = parameters.IsSpecial ? 200.0 : 4.0 * sqrtEFy;
            // The 1e-6 margin lets a value exactly at the limit pass despite rounding.
            bool slendOK = kl_r <= klrLimit + 1e-6;

            double cRatio, cLimit;
            string cElem;
            EvaluateCompactness(sec, parameters.IsSpecial, sqrtEFy, out cRatio, out cLimit, out cElem);
            bool compactOK = cRatio <= cLimit + 1e-6;

            double ry = parameters.RyFactor;
            double pyt = ry * sec.Fy * sec.Area;
            double fcr = ComputeFcr(ry * sec.Fy, sec.E, kl_r);
            // Pyt is Ry·Fy·A. Pnc is 1.14·Fcr·A with Fcr computed from Ry·Fy, capped at Pyt.
            double pnc = Math.Min(pyt, 1.14 * fcr * sec.Area);

            var reasons = new List<string>();
            // Failure texts are joined with the Persian semicolon. FailureReason is empty when
            // both checks pass.
            if (!slendOK) reasons.Add(string.Format(CultureInfo.InvariantCulture, "لاغری KL/r={0:F1}>{1:F1}", kl_r, klrLimit));
            if (!compactOK) reasons.Add(string.Format(CultureInfo.InvariantCulture, "فشردگی {0}={1:F1}>{2:F1}", cElem, cRatio, cLimit));

            return new BraceCheckResult
            {
                Member = br, Section = sec, KFactor = K, KLOverR = kl_r, KLOverRLimit = klrLimit, SlendernessPassed = slendOK,
                CompactnessRatio = cRatio, CompactnessLimit = cLimit, CompactnessElement = cElem, CompactnessPassed = compactOK,
                Pyt = pyt, Pnc = pnc, FailureReason = string.Join("؛ ", reasons)
            };
        }

        private static void EvaluateCompactness(SteelSectionInfo sec, bool isSpecial, double sqrtEFy, out double ratio, out double limit, out string element)
        {
            switch (sec.PropType)
            {
                case eFramePropType.Box:
                    ratio = sec.FlangeWidthRatio;
                    limit = (isSpecial ? 0.55 : 0.64) * sqrtEFy;
                    element = "دیواره قوطی b/t"; break;
                case eFramePropType.Pipe:
                    ratio = sec.FlangeWidthRatio;
                    // The pipe limit scales with E/Fy, not its square root. For example, 0.038 ×
                    // 833 = 31.7 when E = 200000 and Fy = 240.
                    limit = (isSpecial ? 0.038 : 0.044) * (sec.E / Math.Max(sec.Fy, 1.0));
                    element = "لوله D/t"; break;
                case eFramePropType.I:
                case eFramePropType.Channel:
                case eFramePropType.DbChannel:
                    double flangeLimit = (isSpecial ? 0.30 : 0.38) * sqrtEFy;
                    double webLimit = (isSpecial ? 0.77 : 1.49) * sqrtEFy;
                    double flangeRatio = flangeLimit > 0 ? sec.FlangeWidthRatio / flangeLimit : 0;
                    double webRatio = webLimit > 0 ? sec.WebDepthRatio / webLimit : 0;
                    if (flangeRatio >= webRatio) { ratio = sec.FlangeWidthRatio; limit = flangeLimit; element = "بال bf/2tf"; }
                    else { ratio = sec.WebDepthRatio; limit = webLimit; element = "جان h/tw"; }
                    break;
                case eFramePropType.Angle:
                case eFramePropType.DblAngle:
                    ratio = sec.FlangeWidthRatio;
                    limit = (isSpecial ? 0.30 : 0.45) * sqrtEFy;
                    element = "ساق نبشی b/t"; break;
                default:
                    ratio = sec.FlangeWidthRatio;
                    limit = (isSpecial ? 0.30 : 0.38) * sqrtEFy;
                    element = "مقطع b/t"; break;
            }
        }

        /// <summary>
        /// Fe = π²E/klr². When Fy/Fe is at most 2.25 the result is 0.658^(Fy/Fe)·Fy, otherwise
        /// 0.877·Fe. For example, Fy = 288, E = 200000 and klr = 100 give Fe = 197.4, a ratio of
        /// 1.459 and Fcr of about 156.4. A klr near zero returns Fy and avoids dividing by zero.
        /// </summary>
        public static double ComputeFcr(double fy, double eMod, double klr)
        {
            if (klr <= 1e-6) return fy;
            double fe = Math.PI * Math.PI * eMod / (klr * klr);
            double dd = fy / fe;
            if (dd <= 2.25) return Math.Pow(0.658, dd) * fy;
            return 0.877 * fe;
        }

        /// <summary>
        /// Groups braces by story and LineId. For each seismic case, it sums the horizontal share
        /// |P|·cos θ separately for tension and compression. A row passes when tension is 30–70% of
        /// the total. For example, 100 kN tension and 80 kN compression, both at 45°, give 70.7 and
        /// 56.6, so tension is 55.6% and the row passes.
        /// </summary>
        private static List<BalanceCheckResult> CheckTensionCompressionBalance(ETABSv1.cSapModel sap, List<FrameMember> braces)
        {
            var results = new List<BalanceCheckResult>();
            if (braces.Count == 0) return results;

            var seismicCases = DetectSeismicLoadCases(sap);
            var forceMap = ReadBraceAxialForces(sap, braces, seismicCases);

            var groups = braces.GroupBy(b => b.Story + "|" + b.LineId).ToList();
            foreach (var g in groups)
            {
                var list = g.ToList();
                // Every brace in a group shares the LineId, and the LineId starts with the axis,
                // so the first brace's DirectionAxis applies to the whole group.
                string story = list[0].Story, lineId = list[0].LineId, axis = list[0].DirectionAxis;

                if (seismicCases.Count > 0 && forceMap.Count > 0)
                {
                    bool anyComboFound = false;
                    foreach (var cs in seismicCases)
                    {
                        double tSum = 0, cSum = 0;
                        foreach (var br in list)
                        {
                            double p;
                            if (forceMap.TryGetValue(br.UniqueName + "|" + cs, out p))
                            {
                                double axisProj = Math.Abs(p) * Math.Cos(br.AngleRad);
                                // A force of exactly zero is counted as tension, but it adds
                                // nothing to the sum.
                                if (p >= 0) tSum += axisProj; else cSum += axisProj;
                            }
                        }
                        double total = tSum + cSum;
                        // Cases where no brace in the group has a force, or the total is under
                        // 0.001 N, produce no row.
                        if (total < 0.001) continue;
                        anyComboFound = true;
                        double tPct = 100.0 * tSum / total;
                        double cPct = 100.0 * cSum / total;
                        bool passed = (tPct >= 29.999 && tPct <= 70.001);
                        results.Add(new BalanceCheckResult { Story = story, LineId = lineId, DirectionAxis = axis, LoadCase = cs, BraceCount = list.Count, TensionShearKN = tSum/1000.0, CompressionShearKN = cSum/1000.0, TensionPercent = tPct, CompressionPercent = cPct, Passed = passed, Note = passed ? "متعادل (بین ۳۰٪ تا ۷۰٪)" : "نقض قانون ۳۰٪-۷۰٪ (سهم کشش یا فشار بیش از ۷۰٪)" });
                    }
                    // The geometric fallback below runs only when no seismic case produced a row
                    // for this group.
                    if (anyComboFound) continue;
                }

                int tCount = 0, cCount = 0;
                foreach (var br in list)
                {
                    double dx = br.Z2 >= br.Z1 ? br.X2 - br.X1 : br.X1 - br.X2;
                    double dy = br.Z2 >= br.Z1 ? br.Y2 - br.Y1 : br.Y1 - br.Y2;
                    // Counts braces by the sign of their upward plan run along the line axis; XY
                    // lines use dx. For example, three braces leaning toward +X and one toward −X
                    // give 75%, which fails.
                    double proj = axis == "Y" ? dy : dx;
                    if (proj >= 0) tCount++; else cCount++;
                }
                double tPctGeom = 100.0 * tCount / Math.Max(1, list.Count);
                double cPctGeom = 100.0 * cCount / Math.Max(1, list.Count);
                bool passedGeom = (tPctGeom >= 29.999 && tPctGeom <= 70.001);
                results.Add(new BalanceCheckResult { Story = story, LineId = lineId, DirectionAxis = axis, LoadCase = "هندسی (بدون بار زلزله)", BraceCount = list.Count, TensionShearKN = 0, CompressionShearKN = 0, TensionPercent = tPctGeom, CompressionPercent = cPctGeom, Passed = passedGeom, Note = passedGeom ? "توزیع جهت مهاربندها متعادل" : "تک‌جهته / نامتعادل (بیش از ۷۰٪ در یک جهت)" });
            }
            return results;
        }

        /// <summary>
        /// Matches case names by prefix or substring after trimming and upper-casing. The original
        /// spelling is kept so the name matches the results later.
        /// </summary>
        private static List<string> DetectSeismicLoadCases(ETABSv1.cSapModel sap)
        {
            var list = new List<string>();
            int n = 0; string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names) != 0 || names == null) return list;
            foreach (var lc in names)
            {
                if (string.IsNullOrWhiteSpace(lc)) continue;
                var u = lc.Trim().ToUpperInvariant();
                // Response spectrum results carry no sign, so they cannot split tension from compression.
                if (u.StartsWith("SPEC") || u.StartsWith("RS")) continue;
                // Matches names starting EX, EY or EQ, containing SEIS, equal to E, or starting E_
                // or E-.
                if (u.StartsWith("EX") || u.StartsWith("EY") || u.StartsWith("EQ") || u.Contains("SEIS") || u=="E" || u.StartsWith("E_") || u.StartsWith("E-")) list.Add(lc);
            }
            return list;
        }

        /// <summary>
        /// Maps "UniqueName|case" to the axial force with the largest magnitude over all stations
        /// and steps, with its sign kept. For example, stations at −50 and +30 keep −50. An
        /// exception returns whatever was collected up to that point.
        /// </summary>
        private static Dictionary<string, double> ReadBraceAxialForces(ETABSv1.cSapModel sap, List<FrameMember> braces, List<string> loadCases)
        {
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (loadCases.Count == 0) return map;
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (var cs in loadCases) sap.Results.Setup.SetCaseSelectedForOutput(cs, true);

                foreach (var br in braces)
                {
                    int n = 0; string[] obj=null,elm=null,cse=null,stepType=null; double[] objSta=null, elmSta=null, stepNum=null, p=null, v2=null, v3=null, tor=null, m2=null, m3=null;
                    if (sap.Results.FrameForce(br.UniqueName, eItemTypeElm.ObjectElm, ref n, ref obj, ref objSta, ref elm, ref elmSta, ref cse, ref stepType, ref stepNum, ref p, ref v2, ref v3, ref tor, ref m2, ref m3) == 0 && n > 0)
                    {
                        for (int k = 0; k < n; k++)
                        {
                            string key = br.UniqueName + "|" + cse[k];
                            double current;
                            if (!map.TryGetValue(key, out current) || Math.Abs(p[k]) > Math.Abs(current)) map[key] = p[k];
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// For each chevron pair, it builds the unbalanced forces from the larger Pyt and the
        /// smaller Pnc of the two braces. Those forces load every beam at the apex and each column
        /// near the braces' ends. Gravity forces are added, and the totals are written to beamOut
        /// and colOut.
        /// </summary>
        private static void CheckChevronCapacity(ETABSv1.cSapModel sap, List<Tuple<FrameMember,FrameMember,BraceConfig>> chevronPairs, List<FrameMember> beams, List<FrameMember> columns, Dictionary<string, SteelSectionInfo> sections, Dictionary<string, BraceCheckResult> braceChecks, ScbfParameters parameters, List<ChevronBeamCheckResult> beamOut, List<ChevronColumnCheckResult> colOut)
        {
            if (chevronPairs.Count == 0) return;
            var gravityCombos = DetectGravityLoadCombos(sap);
            // A column shared by several chevrons is checked only once, with the first pair's
            // brace force.
            var processedCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pr in chevronPairs)
            {
                var b1 = pr.Item1; var b2 = pr.Item2; var cfg = pr.Item3;
                double jx, jy, jz;
                // The shared end is found again to get the apex coordinates. Pairs were formed on
                // this same test, so the guard is not expected to skip.
                if (!TryGetSharedEndpoint(b1, b2, out jx, out jy, out jz)) continue;

                var c1 = braceChecks[b1.UniqueName];
                var c2 = braceChecks[b2.UniqueName];
                double T_exp = Math.Max(c1.Pyt, c2.Pyt);
                double P_exp = Math.Min(c1.Pnc, c2.Pnc);
                double theta = 0.5 * (b1.AngleRad + b2.AngleRad);
                // The vertical force is (T − 0.3P)·sin θ, floored at 0, and the horizontal force
                // is (T + 0.3P)·cos θ. For example, T = 1000 kN, P = 600 kN and θ = 45° give a
                // vertical force of 579.8 kN.
                double funbV = Math.Max(0, (T_exp - 0.3 * P_exp) * Math.Sin(theta));
                double hunbH = (T_exp + 0.3 * P_exp) * Math.Cos(theta);

                var connectedBeams = FindIntersectedBeams(beams, jx, jy, jz);
                double totalSpanL = connectedBeams.Sum(b => b.Length);
                // The span is the total length of the beams at the apex. When it is under 500 mm,
                // 4000 mm is used.
                if (totalSpanL < 500.0) totalSpanL = 4000.0;

                foreach (var bm in connectedBeams)
                {
                    SteelSectionInfo bSec;
                    if (!sections.TryGetValue(bm.SectionName, out bSec)) continue;
                    double V_grav, M_grav, P_grav;
                    ReadMaxGravityForces(sap, bm.UniqueName, gravityCombos, out P_grav, out V_grav, out M_grav);

                    // The moment is a midspan point load on a simple span: 579.8 kN over 6000 mm
                    // gives 869.7 kN·m. Shear and axial force are each half of their unbalanced
                    // force.
                    double M_unb = funbV * totalSpanL / 4.0;
                    double V_unb = funbV / 2.0;
                    double P_unb = hunbH / 2.0;

                    double Mu = Math.Abs(M_grav) + M_unb;
                    double Vu = Math.Abs(V_grav) + V_unb;
                    double Pu = Math.Abs(P_grav) + P_unb;

                    // Moment capacity uses the larger of Z33 and S33. The beam's KL/r uses its
                    // full length with rMin floored at 10. The shear area is depth times tw, or tf
                    // when tw is 0.
                    double phiMn = 0.90 * bSec.Fy * Math.Max(bSec.Z33, bSec.S33);
                    double klr = bm.Length / Math.Max(bSec.RMin, 10.0);
                    double phiPn = 0.90 * ComputeFcr(bSec.Fy, bSec.E, klr) * bSec.Area;
                    double webArea = Math.Max(1.0, bSec.Depth * (bSec.Tw > 0 ? bSec.Tw : bSec.Tf));
                    double phiVn = 0.54 * bSec.Fy * webArea;

                    // 9.99 is used when a capacity is 0, so the check fails.
                    double pRatio = phiPn > 0 ? Pu / phiPn : 9.99;
                    double mRatio = phiMn > 0 ? Mu / phiMn : 9.99;
                    // At pRatio ≥ 0.2 the sum is p + (8/9)m, otherwise p/2 + m. For example, p =
                    // 0.3 and m = 0.6 give 0.833, and p = 0.1 and m = 0.9 give 0.95.
                    double interact = pRatio >= 0.20 ? pRatio + (8.0/9.0) * mRatio : 0.5 * pRatio + mRatio;
                    double shearRatio = phiVn > 0 ? Vu / phiVn : 9.99;

                    // Values are converted from N to kN by dividing by 1000, and from N·mm to kN·m
                    // by dividing by 1e6.
                    beamOut.Add(new ChevronBeamCheckResult { Beam = bm, BeamSection = bSec, ConfigType = cfg == BraceConfig.ChevronV ? "شورون V" : "شورون V معکوس", Brace1Name = b1.Label, Brace2Name = b2.Label, FunbKN = funbV / 1000.0, HunbKN = hunbH / 1000.0, MuDemandKNm = Mu / 1e6, PhiMnKNm = phiMn / 1e6, PuDemandKN = Pu / 1000.0, PhiPnKN = phiPn / 1000.0, VuDemandKN = Vu / 1000.0, PhiVnKN = phiVn / 1000.0, InteractionRatio = interact, ShearRatio = shearRatio });
                }

                var connectedCols = FindAdjacentColumns(columns, b1, b2);
                foreach (var cl in connectedCols)
                {
                    SteelSectionInfo cSec;
                    if (!processedCols.Add(cl.UniqueName) || !sections.TryGetValue(cl.SectionName, out cSec)) continue;
                    double P_col_grav, V_col_grav, M_col_grav;
                    ReadMaxGravityForces(sap, cl.UniqueName, gravityCombos, out P_col_grav, out V_col_grav, out M_col_grav);

                    // Column demand is the gravity axial force plus the larger vertical component
                    // of either brace's Pyt.
                    double vVert = Math.Max(c1.Pyt * Math.Sin(b1.AngleRad), c2.Pyt * Math.Sin(b2.AngleRad));
                    double Pu = Math.Abs(P_col_grav) + vVert;
                    double klr = cl.Length / Math.Max(cSec.RMin, 10.0);
                    double phiPn = 0.90 * ComputeFcr(cSec.Fy, cSec.E, klr) * cSec.Area;
                    double pRatio = phiPn > 0 ? Pu / phiPn : 9.99;
                    colOut.Add(new ChevronColumnCheckResult { Column = cl, ColumnSection = cSec, GravityAxialKN = Math.Abs(P_col_grav)/1000.0, ExpectedBraceVerticalKN = vVert/1000.0, TotalAxialDemandKN = Pu/1000.0, PhiPnKN = phiPn/1000.0, AxialRatio = pRatio });
                }
            }
        }

        /// <summary>
        /// Keeps beams whose mid-height is within 300 mm of the joint and that either end at the
        /// joint or pass within PointTolMm of it. The second test catches an apex at midspan.
        /// </summary>
        private static List<FrameMember> FindIntersectedBeams(List<FrameMember> beams, double ax, double ay, double az)
        {
            var res = new List<FrameMember>();
            foreach (var bm in beams)
            {
                if (Math.Abs(bm.MidZ - az) > 300.0) continue;
                double d1 = Dist3D(bm.X1, bm.Y1, bm.Z1, ax, ay, az);
                double d2 = Dist3D(bm.X2, bm.Y2, bm.Z2, ax, ay, az);
                if (d1 < PointTolMm || d2 < PointTolMm) { res.Add(bm); continue; }
                if (PointToSegmentDist3D(ax, ay, az, bm.X1, bm.Y1, bm.Z1, bm.X2, bm.Y2, bm.Z2) < PointTolMm) res.Add(bm);
            }
            return res;
        }

        /// <summary>
        /// Keeps columns with either end within 225 mm of any of the four brace ends.
        /// </summary>
        private static List<FrameMember> FindAdjacentColumns(List<FrameMember> columns, FrameMember b1, FrameMember b2)
        {
            var res = new List<FrameMember>();
            var targets = new[] { Tuple.Create(b1.X1, b1.Y1, b1.Z1), Tuple.Create(b1.X2, b1.Y2, b1.Z2), Tuple.Create(b2.X1, b2.Y1, b2.Z1), Tuple.Create(b2.X2, b2.Y2, b2.Z2) };
            foreach (var c in columns)
            {
                bool match = false;
                foreach (var t in targets)
                {
                    if (Dist3D(c.X1, c.Y1, c.Z1, t.Item1, t.Item2, t.Item3) < 225.0 || Dist3D(c.X2, c.Y2, c.Z2, t.Item1, t.Item2, t.Item3) < 225.0) { match = true; break; }
                }
                if (match) res.Add(c);
            }
            return res;
        }

        /// <summary>
        /// Keeps combos whose upper-cased name contains DEAD, DL, 1.2, 1.4 or GRAV, and none of EX,
        /// EY, EQ or SPEC. An empty result makes the gravity forces 0.
        /// </summary>
        private static List<string> DetectGravityLoadCombos(ETABSv1.cSapModel sap)
        {
            var list = new List<string>();
            int n = 0; string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            {
                foreach (var cn in names)
                {
                    if (string.IsNullOrWhiteSpace(cn)) continue;
                    var u = cn.ToUpperInvariant();
                    if (u.Contains("DEAD") || u.Contains("DL") || u.Contains("1.2") || u.Contains("1.4") || u.Contains("GRAV"))
                    {
                        if (!u.Contains("EX") && !u.Contains("EY") && !u.Contains("EQ") && !u.Contains("SPEC")) list.Add(cn);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the maximum |P|, |V2| and |M3| over all stations and selected combos, with signs
        /// dropped. All three are 0 when there are no combos or a call fails, and NaN when an
        /// exception occurs, so the dependent checks do not pass.
        /// </summary>
        private static void ReadMaxGravityForces(ETABSv1.cSapModel sap, string frameName, List<string> combos, out double maxP, out double maxV, out double maxM)
        {
            maxP = 0; maxV = 0; maxM = 0;
            if (combos.Count == 0) return;
            try
            {
                // The output selection is reset for every frame, because ReadBraceAxialForces and
                // earlier calls leave other cases selected.
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (var c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
                int n = 0; string[] obj=null,elm=null,cse=null,stepType=null; double[] objSta=null, elmSta=null, stepNum=null, p=null, v2=null, v3=null, tor=null, m2=null, m3=null;
                if (sap.Results.FrameForce(frameName, eItemTypeElm.ObjectElm, ref n, ref obj, ref objSta, ref elm, ref elmSta, ref cse, ref stepType, ref stepNum, ref p, ref v2, ref v3, ref tor, ref m2, ref m3) != 0 || n<=0) return;
                for (int i=0;i<n;i++)
                {
                    if (Math.Abs(p[i]) > maxP) maxP = Math.Abs(p[i]);
                    if (Math.Abs(v2[i]) > maxV) maxV = Math.Abs(v2[i]);
                    if (Math.Abs(m3[i]) > maxM) maxM = Math.Abs(m3[i]);
                }
            }
            catch { maxP = double.NaN; maxV = double.NaN; maxM = double.NaN; }
        }

        private static double Dist3D(double x1,double y1,double z1,double x2,double y2,double z2){ double dx=x2-x1, dy=y2-y1, dz=z2-z1; return Math.Sqrt(dx*dx+dy*dy+dz*dz); }
        /// <summary>
        /// Projects the point onto the segment with t clamped to 0..1. A segment with almost no
        /// length falls back to the distance to its first end. For example, the point (3000,100,0)
        /// against (0,0,0)–(6000,0,0) gives t = 0.5 and a distance of 100.
        /// </summary>
        private static double PointToSegmentDist3D(double px,double py,double pz,double x1,double y1,double z1,double x2,double y2,double z2){
            double dx=x2-x1, dy=y2-y1, dz=z2-z1; double l2=dx*dx+dy*dy+dz*dz;
            if(l2<1e-6) return Dist3D(px,py,pz,x1,y1,z1);
            double t=((px-x1)*dx+(py-y1)*dy+(pz-z1)*dz)/l2; t=Math.Max(0,Math.Min(1,t));
            return Dist3D(px,py,pz,x1+t*dx,y1+t*dy,z1+t*dz);
        }
    }
}
