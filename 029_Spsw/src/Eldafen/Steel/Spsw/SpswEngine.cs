/*
 * Reads steel frame sections, steel shell properties, frame objects and area objects from an ETABS
 * model through the cSapModel API, and checks each steel web-plate panel together with its
 * boundary columns (VBEs) and beams (HBEs). Evaluate controls the flow: it classifies frames,
 * finds panels and links them to nearby columns and beams, reads seismic and gravity results, and
 * then runs four checks in order (panel, VBE, HBE, strong-column/weak-beam). Strut angles computed
 * in the panel pass are reused by the VBE and HBE passes. The axial demands from the VBE pass feed
 * the joint pass. Lengths are in mm, forces in N and stresses in MPa, and results are converted to
 * kN and kN·m only when stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Eldafen.Steel.Spsw
{
    public static class SpswEngine
    {
        /// <summary>
        /// Plan or 3D distance, in mm, within which a member end or midpoint counts as touching a
        /// panel edge or joint. It is shared by panel linking and joint matching.
        /// </summary>
        private const double JointTolMm = 300.0;

        /// <summary>
        /// Pre-scans all steel sections to build SteelSectionInfo with full geometry.
        /// </summary>
        public static Dictionary<string, SteelSectionInfo> LoadSteelSections(ETABSv1.cSapModel sap)
        {
            // Keys ignore case, so lookups by frame section labels or area property names match
            // regardless of letter case.
            var dict = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            string[] names = null;
            // If the name list cannot be read, the result is an empty dictionary, not null. Every
            // later lookup then finds nothing and no frames are treated as steel.
            if (sap.PropFrame.GetNameList(ref n, ref names, default(ETABSv1.eFramePropType)) != 0 || names == null)
                return dict;

            // Blank names are skipped. A section whose read fails or whose material is not steel
            // is left out, so every key present has a fully populated, steel-only entry.
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var info = ReadSingleSection(sap, name);
                if (info != null && info.IsSteel)
                    dict[name] = info;
            }
            return dict;
        }

        /// <summary>
        /// Returns null unless the property type, the material name and the material record can all
        /// be read and the material is Steel or ColdFormed. Otherwise it gathers stiffness,
        /// strength, section constants and shape dimensions into one SteelSectionInfo with
        /// compactness ratios already filled in.
        /// </summary>
        public static SteelSectionInfo ReadSingleSection(ETABSv1.cSapModel sap, string name)
        {
            ETABSv1.eFramePropType propType = ETABSv1.eFramePropType.General;
            if (sap.PropFrame.GetTypeOAPI(name, ref propType) != 0)
                return null;

            string mat = "";
            if (sap.PropFrame.GetMaterial(name, ref mat) != 0 || string.IsNullOrWhiteSpace(mat))
                return null;

            ETABSv1.eMatType matType = ETABSv1.eMatType.NoDesign;
            int colorU = 0;
            string gu = "", m = "";
            if (sap.PropMaterial.GetMaterial(mat, ref matType, ref colorU, ref gu, ref m) != 0)
                return null;

            // Only process steel materials
            if (matType != ETABSv1.eMatType.Steel && matType != ETABSv1.eMatType.ColdFormed)
                return null;

            // Material properties
            double E = 200000.0; double Pois = 0.3; double At = 0; double A = 0;
            // When the isotropic read fails or gives a non-positive modulus, 200000 MPa is used so
            // later sqrt(E/Fy) and Euler-stress terms stay finite.
            if (sap.PropMaterial.GetMPIsotropic(mat, ref E, ref Pois, ref At, ref A) != 0 || E <= 0)
                E = 200000.0;

            double Fy = 240.0, Fu = 370.0, Fye = 0, Fue = 0, FyC = 0, FuC = 0, EPlusH = 0;
            int NUHard = 0, NCyclic = 0;
            // Fy and Fu fall back together to 240/370 MPa if the steel read fails or Fy is
            // non-positive. This keeps Fy > 0 for every divide by Fy later on.
            if (sap.PropMaterial.GetOSteel(mat, ref Fy, ref Fu, ref Fye, ref Fue, ref NUHard, ref NCyclic, ref FyC, ref FuC, ref EPlusH) != 0 || Fy <= 0)
            { Fy = 240.0; Fu = 370.0; }

            // Standard section properties
            double pArea = 0, aS2 = 0, aS3 = 0, tMod = 0, I22 = 0, I33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            // Gives area, moments of inertia, elastic (S) and plastic (Z) moduli and radii of
            // gyration. Values the call leaves at zero are filled in from the dimensions below
            // where possible.
            sap.PropFrame.GetSectProps(name, ref pArea, ref aS2, ref aS3, ref tMod, ref I22, ref I33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

            // Section geometry from specific property type
            double t3 = 0, t2 = 0, tf = 0, tw = 0, t2b = 0, tfb = 0, dis = 0;
            string fileName = "", matStr = "", notes = "";
            int clr = 0;

            // Only I, Box, Pipe, Channel and DbChannel shapes supply dimensions. Any other type
            // keeps depth, width, tf and tw at 0, so the area fallback and compactness ratios stay
            // 0 for it.
            switch (propType)
            {
                case ETABSv1.eFramePropType.I:
                    sap.PropFrame.GetISection(name, ref fileName, ref matStr, ref t3, ref t2, ref tf, ref tw, ref t2b, ref tfb, ref clr, ref notes, ref m);
                    break;
                case ETABSv1.eFramePropType.Box:
                    sap.PropFrame.GetTube(name, ref fileName, ref matStr, ref t3, ref t2, ref tf, ref tw, ref clr, ref notes, ref m);
                    break;
                case ETABSv1.eFramePropType.Pipe:
                    // A pipe supplies only its outer size and one wall thickness. Copying them
                    // into t2 and tw gives Width and Tw usable values for the ratio and web-area
                    // formulas.
                    sap.PropFrame.GetPipe(name, ref fileName, ref matStr, ref t3, ref tf, ref clr, ref notes, ref m);
                    t2 = t3; tw = tf;
                    break;
                case ETABSv1.eFramePropType.Channel:
                    sap.PropFrame.GetChannel(name, ref fileName, ref matStr, ref t3, ref t2, ref tf, ref tw, ref clr, ref notes, ref m);
                    break;
                case ETABSv1.eFramePropType.DbChannel:
                    sap.PropFrame.GetDblChannel(name, ref fileName, ref matStr, ref t3, ref t2, ref tf, ref tw, ref dis, ref clr, ref notes, ref m);
                    break;
                default:
                    break;
            }

            // If standard shapes didn't give area, calculate from dimensions
            if (pArea <= 0 && t3 > 0 && t2 > 0)
            {
                if (propType == ETABSv1.eFramePropType.Box && tw > 0)
                    pArea = (t3 * t2) - (Math.Max(0, t3 - 2 * tf) * Math.Max(0, t2 - 2 * tw));
                else if (propType == ETABSv1.eFramePropType.I && tf > 0 && tw > 0)
                    pArea = (2 * t2 * tf) + (Math.Max(0, t3 - 2 * tf) * tw);
            }
            // Radii of gyration are derived as sqrt(I/A) only when missing. For example, I33 = 2e8
            // mm⁴ and A = 8000 mm² give r33 = 158 mm.
            if (r33 <= 0 && I33 > 0 && pArea > 0)
                r33 = Math.Sqrt(I33 / pArea);
            if (r22 <= 0 && I22 > 0 && pArea > 0)
                r22 = Math.Sqrt(I22 / pArea);
            // Only Z33 gets this fallback. Z22 stays as read, so later flexure uses max(Z33, S33)
            // and never Z22.
            if (z33 <= 0 && s33 > 0)
                z33 = 1.12 * s33; // Z33 estimate

            var sec = new SteelSectionInfo
            {
                Name = name, PropType = propType, Material = mat,
                Fy = Fy, Fu = Fu, E = E,
                Area = pArea, I33 = I33, I22 = I22, Z33 = z33, Z22 = z22, S33 = s33,
                R33 = r33, R22 = r22,
                Depth = t3, Width = t2, Tf = tf, Tw = tw,
                IsSteel = true
            };
            // Must run after the dimensions are set on the object, because the ratios are computed
            // from Depth, Width, Tf and Tw.
            ComputeCompactnessRatios(sec);
            return sec;
        }

        /// <summary>
        /// Stores width-to-thickness style ratios on the section for the compactness check. A ratio
        /// stays 0 when the needed thickness is missing, so a missing value can never fail the
        /// limit.
        /// </summary>
        private static void ComputeCompactnessRatios(SteelSectionInfo sec)
        {
            double d = sec.Depth, b = sec.Width, tf = sec.Tf, tw = sec.Tw;
            switch (sec.PropType)
            {
                case ETABSv1.eFramePropType.Box:
                    // Uses the thinner of the two walls, taking the other if one is zero. The
                    // larger flat width, side minus 3t, is then divided by it. For 200×200×10 that
                    // gives (200 − 30)/10 = 17 for both stored ratios.
                    double t = Math.Min(tf > 0 ? tf : tw, tw > 0 ? tw : tf);
                    if (t > 0) {
                        double wall = Math.Max(b - 3 * t, d - 3 * t);
                        if (wall < 0) wall = Math.Max(b, d);
                        sec.FlangeWidthRatio = wall / t;
                        sec.WebDepthRatio = wall / t;
                    }
                    break;
                case ETABSv1.eFramePropType.Pipe:
                    if (tw > 0) { sec.FlangeWidthRatio = d / tw; sec.WebDepthRatio = d / tw; }
                    break;
                case ETABSv1.eFramePropType.I:
                    // I-shape: flange ratio is half-width over tf, and web ratio is clear depth
                    // over tw. For b=200, tf=10, d=400, tw=8 these give 10 and (400 − 20)/8 =
                    // 47.5.
                    if (tf > 0) sec.FlangeWidthRatio = 0.5 * b / tf;
                    if (tw > 0) sec.WebDepthRatio = Math.Max(0, d - 2 * tf) / tw;
                    break;
                default:
                    // Channels and other shapes use the same formulas as the I-shape, but only
                    // when the needed dimension is also positive.
                    if (tf > 0 && b > 0) sec.FlangeWidthRatio = 0.5 * b / tf;
                    if (tw > 0 && d > 0) sec.WebDepthRatio = Math.Max(0, d - 2 * tf) / tw;
                    break;
            }
        }

        /// <summary>
        /// Loads all shell area objects with their section properties.
        /// </summary>
        public static Dictionary<string, SteelPlatePropInfo> LoadSteelPlateProps(ETABSv1.cSapModel sap)
        {
            // Holds only properties whose material is steel, keyed without case. An area with a
            // concrete or unreadable property is later dropped as a panel.
            var dict = new Dictionary<string, SteelPlatePropInfo>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            string[] names = null;
            // The 0 passed as the type argument is kept as given. A failed read returns an empty
            // dictionary.
            if (sap.PropArea.GetNameList(ref n, ref names, 0) != 0 || names == null)
                return dict;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var info = ReadSinglePlateProp(sap, name);
                if (info != null) dict[name] = info;
            }
            return dict;
        }

        /// <summary>
        /// Resolves thickness and material by trying the wall reader, then the slab reader. Returns
        /// null when neither gives a positive thickness, the material is blank or unreadable, or
        /// the material is not steel.
        /// </summary>
        public static SteelPlatePropInfo ReadSinglePlateProp(ETABSv1.cSapModel sap, string name)
        {
            string mat = "", matWall = "", matCoup = "";
            double thk = 0; int col = 0;
            var shellType = ETABSv1.eShellType.ShellThin;

            // Try wall first
            var wallType = ETABSv1.eWallPropType.Specified;
            bool isWall = false;
            // A wall read counts only with a positive thickness. If it fails, the same shell-type
            // and material variables are refilled by the slab read, and wallType keeps its
            // Specified start value.
            if (sap.PropArea.GetWall(name, ref wallType, ref shellType, ref mat, ref thk, ref col, ref matWall, ref matCoup) == 0 && thk > 0)
                isWall = true;
            else
            {
                // Try slab
                var slabType = ETABSv1.eSlabType.Slab;
                if (sap.PropArea.GetSlab(name, ref slabType, ref shellType, ref mat, ref thk, ref col, ref matWall, ref matCoup) != 0 || thk <= 0)
                    return null;
            }

            // Both readers can succeed yet leave the material blank. Such a property is not a
            // plate.
            if (string.IsNullOrWhiteSpace(mat)) return null;

            var matType = ETABSv1.eMatType.NoDesign;
            int colU = 0;
            string gu = "", m = "";
            if (sap.PropMaterial.GetMaterial(mat, ref matType, ref colU, ref gu, ref m) != 0)
                return null;
            if (matType != ETABSv1.eMatType.Steel && matType != ETABSv1.eMatType.ColdFormed)
                return null;

            // Uses the same 200000/240/370 MPa fallbacks as frame sections, so plates and frames
            // from a partly defined material still get positive stiffness and strength.
            double Fy = 240.0, Fu = 370.0, E = 200000.0, Pois = 0.3, At = 0, A = 0;
            double Fye = 0, Fue = 0, FyC = 0, FuC = 0, EPlusH = 0;
            int NUH = 0, NC = 0;
            if (sap.PropMaterial.GetMPIsotropic(mat, ref E, ref Pois, ref At, ref A) != 0 || E <= 0) E = 200000.0;
            if (sap.PropMaterial.GetOSteel(mat, ref Fy, ref Fu, ref Fye, ref Fue, ref NUH, ref NC, ref FyC, ref FuC, ref EPlusH) != 0 || Fy <= 0)
            { Fy = 240.0; Fu = 370.0; }

            return new SteelPlatePropInfo
            {
                Name = name, Material = mat, ThicknessMm = thk,
                Fy = Fy, Fu = Fu, E = E,
                ShellType = shellType, WallPropType = wallType, IsWallProp = isWall
            };
        }

        /// <summary>
        /// Loads all frame objects with steel sections, classifies as Column/Beam/Brace/Unknown.
        /// Uses GetAllFrames for a single-call bulk read.
        /// </summary>
        public static List<FrameMember> LoadSteelFrames(ETABSv1.cSapModel sap, Dictionary<string, SteelSectionInfo> sections)
        {
            // Returns only frames whose section label is a key of sections. Every member here can
            // therefore index sections directly in later steps without a missing-key case.
            var result = new List<FrameMember>();
            int n = 0;
            string[] names = null, labels = null, stories = null, p1 = null, p2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[] ang = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
            int[] col = null;

            // One bulk call fills parallel arrays indexed by frame. A failed call or zero frames
            // gives an empty list, and Evaluate then finds no columns or beams.
            if (sap.FrameObj.GetAllFrames(ref n, ref names, ref labels, ref stories, ref p1, ref p2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref ang, ref off1x, ref off2x,
                ref off1y, ref off2y, ref off1z, ref off2z, ref col, "Global") != 0 || n <= 0 || names == null)
                return result;

            for (int i = 0; i < n; i++)
            {
                // The array filled into labels holds the frame's section name here and is matched
                // against the steel section keys.
                string secName = labels[i] ?? "";
                if (!sections.ContainsKey(secName)) continue; // not a steel section

                double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
                // horiz is the plan length and total the 3D length. Members shorter than 10 mm are
                // dropped so the ratio tests below never divide by a near-zero length.
                double horiz = Math.Sqrt(dx * dx + dy * dy), total = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (total < 10.0) continue;

                double dzAbs = Math.Abs(dz);
                FrameRole role;
                // Column: nearly vertical (plan/total < 0.20) and rising more than 200 mm. Beam:
                // nearly flat (rise/total < 0.12) and more than 200 mm long in plan. Brace: both
                // rise and plan share large. For example, (0,0,0)→(4000,0,3000) has total 5000,
                // rise share 0.6 and plan share 0.8, so it is a Brace. Anything else is Unknown.
                if (horiz / total < 0.20 && dzAbs > 200.0) role = FrameRole.Column;
                else if (dzAbs / total < 0.12 && horiz > 200.0) role = FrameRole.Beam;
                else if (dzAbs / total >= 0.12 && horiz / total >= 0.15) role = FrameRole.Brace;
                else role = FrameRole.Unknown;

                // Resolve story label
                string story = stories[i] ?? "";
                // Starts from the API names and story, then lets the label lookup below replace
                // either one when it returns a non-empty value. A failure or exception keeps the
                // starting values.
                string frameLabel = names[i];
                
                // Try to get label assignment from FrameObj.GetLabelFromName
                try {
                    string labelName = "", labelStory = "";
                    if (sap.FrameObj.GetLabelFromName(names[i], ref labelName, ref labelStory) == 0) {
                        if (!string.IsNullOrEmpty(labelName)) frameLabel = labelName;
                        if (!string.IsNullOrEmpty(labelStory)) story = labelStory;
                    }
                } catch { } // Ignore if method fails

                // Point names default to empty, so the joint check later falls back to its grid
                // key when a point name is missing.
                result.Add(new FrameMember
                {
                    UniqueName = names[i], Label = frameLabel, Story = story,
                    SectionName = secName, Point1 = p1[i] ?? "", Point2 = p2[i] ?? "",
                    X1 = x1[i], Y1 = y1[i], Z1 = z1[i],
                    X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                    Length = total, Role = role
                });
            }
            return result;
        }

        /// <summary>
        /// Loads all Web_Plate panels (area objects with plate design procedure).
        /// </summary>
        public static List<WebPlatePanel> LoadWebPlatePanels(
            ETABSv1.cSapModel sap,
            Dictionary<string, SteelPlatePropInfo> plateProps,
            List<FrameMember> columns,
            List<FrameMember> beams,
            Dictionary<string, SteelSectionInfo> sections)
        {
            // Builds a panel for each area whose property is a steel plate and whose footprint is
            // at least 400 mm tall and 400 mm long in plan. Each panel is linked to the columns
            // and beams around it and given a clear width.
            var result = new List<WebPlatePanel>();
            int n = 0;
            string[] areaNames = null;
            if (sap.AreaObj.GetNameList(ref n, ref areaNames) != 0 || n <= 0 || areaNames == null)
                return result;

            for (int i = 0; i < n; i++)
            {
                string areaName = areaNames[i];
                if (string.IsNullOrWhiteSpace(areaName)) continue;

                bool isOpening = false;
                // Openings are never panels. A failed opening query is treated as not an opening.
                if (sap.AreaObj.GetOpening(areaName, ref isOpening) == 0 && isOpening) continue;

                string propName = "";
                if (sap.AreaObj.GetProperty(areaName, ref propName) != 0) continue;
                if (string.IsNullOrWhiteSpace(propName)) continue;

                // Only areas assigned a property present in plateProps (steel plates) continue.
                // This is the filter that separates web plates from other shells.
                if (!plateProps.TryGetValue(propName, out var platePropInfo))
                    continue;

                int np = 0;
                string[] ptNames = null;
                // Needs at least three corner point names. Points whose coordinates fail to read
                // are dropped, and the count is checked again below.
                if (sap.AreaObj.GetPoints(areaName, ref np, ref ptNames) != 0 || np < 3 || ptNames == null) continue;

                var coords = new List<Tuple<double, double, double>>();
                for (int p = 0; p < np; p++)
                {
                    double px = 0, py = 0, pz = 0;
                    if (sap.PointObj.GetCoordCartesian(ptNames[p], ref px, ref py, ref pz, "Global") == 0)
                        coords.Add(Tuple.Create(px, py, pz));
                }
                if (coords.Count < 3) continue;

                double minZ = coords.Min(c => c.Item3);
                double maxZ = coords.Max(c => c.Item3);
                double hMm = maxZ - minZ;
                // Height is the vertical extent of all corners. Panels under 400 mm tall, and
                // under 400 mm long below, are skipped as too small.
                if (hMm < 400.0) continue;

                // Find maximum horizontal span
                double maxHoriz = 0;
                double p1x = coords[0].Item1, p1y = coords[0].Item2;
                double p2x = coords[0].Item1, p2y = coords[0].Item2;
                // Checks every pair of corners and keeps the pair with the longest plan distance
                // as the panel's ends A and B. For a 6000×3000 rectangle in a vertical plane, the
                // two corners of each vertical edge coincide in plan, so the span found is 6000.
                for (int k = 0; k < coords.Count; k++)
                    for (int l = k + 1; l < coords.Count; l++)
                    {
                        double d = Math.Sqrt(Math.Pow(coords[l].Item1 - coords[k].Item1, 2) + Math.Pow(coords[l].Item2 - coords[k].Item2, 2));
                        if (d > maxHoriz) { maxHoriz = d; p1x = coords[k].Item1; p1y = coords[k].Item2; p2x = coords[l].Item1; p2y = coords[l].Item2; }
                    }
                if (maxHoriz < 400.0) continue;

                // Starting values stand in when the label lookup fails. The two strings from
                // GetLabelFromName go into story and lbl as written here and then into Label and
                // Story below, and the pier name stays empty if GetPier fails.
                string story = areaName, lbl = "", pierName = "";
                try
                {
                    string l = "", s = "";
                    if (sap.AreaObj.GetLabelFromName(areaName, ref l, ref s) == 0)
                    {
                        if (!string.IsNullOrEmpty(l)) story = l;
                        if (!string.IsNullOrEmpty(s)) lbl = s;
                    }
                    sap.AreaObj.GetPier(areaName, ref pierName);
                }
                catch { }

                var panel = new WebPlatePanel
                {
                    UniqueName = areaName, Label = story, Story = lbl,
                    PierName = pierName ?? "", PropertyName = propName, PlateProp = platePropInfo,
                    XA = p1x, YA = p1y, XB = p2x, YB = p2y,
                    MinZ = minZ, MaxZ = maxZ, LengthMm = maxHoriz, HeightMm = hMm
                };

                // Link to adjacent Vertical Boundary Elements (Columns) and Horizontal Boundary Elements (Beams)
                // Columns spanning the panel height whose plan position is within 300mm of a panel end
                foreach (var col in columns)
                {
                    // A column counts only if it overlaps the panel height by more than 200 mm at
                    // both ends. A short stub at the top or bottom is not linked.
                    bool spansPanelZ = col.MaxZ > minZ + 200.0 && col.MinZ < maxZ - 200.0;
                    if (!spansPanelZ) continue;
                    
                    // Uses the column's plan midpoint, which for a vertical member is its plan
                    // position. The column is linked if that point lies within 300 mm of either
                    // panel end.
                    double distP1 = Math.Sqrt(Math.Pow(col.MidX - p1x, 2) + Math.Pow(col.MidY - p1y, 2));
                    double distP2 = Math.Sqrt(Math.Pow(col.MidX - p2x, 2) + Math.Pow(col.MidY - p2y, 2));
                    if (distP1 <= JointTolMm || distP2 <= JointTolMm)
                        panel.AdjacentVbes.Add(col);
                }

                foreach (var beam in beams)
                {
                    // A beam is linked when its mid-height is within 300 mm of the panel top or
                    // bottom and its plan midpoint lies within 300 mm of the A–B segment. Beams in
                    // adjacent bays whose midpoints sit beyond the segment end are excluded.
                    bool atTop = Math.Abs(beam.MidZ - maxZ) <= JointTolMm;
                    bool atBottom = Math.Abs(beam.MidZ - minZ) <= JointTolMm;
                    if (!atTop && !atBottom) continue;
                    
                    // Measures to the segment, not the infinite line, so a beam aligned with the
                    // panel but past its end is not linked.
                    double distToPlane = PointToSegmentDist2D(beam.MidX, beam.MidY, p1x, p1y, p2x, p2y);
                    if (distToPlane <= JointTolMm)
                        panel.AdjacentHbes.Add(beam);
                }

                // Compute Clear Width calculating half-depths of adjacent VBES to subtract
                double sumHalfV = 0;
                // Two or more columns subtract half of each of the first two depths. A single
                // column subtracts its full depth. For L=6000 with depths 400 and 500, the clear
                // width is 6000 − 450 = 5550. With no columns it stays at L.
                if (panel.AdjacentVbes.Count >= 2) {
                    sumHalfV = 0.5 * sections[panel.AdjacentVbes[0].SectionName].Depth + 0.5 * sections[panel.AdjacentVbes[1].SectionName].Depth;
                } else if (panel.AdjacentVbes.Count == 1) {
                    sumHalfV = sections[panel.AdjacentVbes[0].SectionName].Depth;
                }
                
                // Clear width is not taken less than half the panel length
                panel.ClearWidthMm = Math.Max(0.5 * panel.LengthMm, panel.LengthMm - sumHalfV);

                result.Add(panel);
            }
            return result;
        }

        /// <summary>
        /// Full engine evaluation over the selected panels and shear wall design loads.
        /// </summary>
        public static SpswEvaluationSnapshot Evaluate(
            Etabs.Sdk.ControlContext ctx,
            ETABSv1.cSapModel sap,
            SpswParameters parameters,
            Dictionary<string, SteelSectionInfo> sections,
            Dictionary<string, SteelPlatePropInfo> plateProps)
        {
            // The snapshot is returned even when empty. TotalPanels and AllColumns are set before
            // the early exit, so callers can tell whether any panels were found.
            var snapshot = new SpswEvaluationSnapshot();

            // Load model framing
            var allFrames = LoadSteelFrames(sap, sections);
            // Only Column and Beam roles take part. Braces and Unknown frames are loaded but not
            // checked.
            var columns = allFrames.Where(f => f.Role == FrameRole.Column).ToList();
            var beams = allFrames.Where(f => f.Role == FrameRole.Beam).ToList();
            snapshot.AllColumns = columns;

            // Load Web Plate panels
            var panels = LoadWebPlatePanels(sap, plateProps, columns, beams, sections);
            snapshot.TotalPanels = panels.Count;
            
            // With no panels, nothing else is read from results, so no load cases are selected for
            // output.
            if (panels.Count == 0) return snapshot;

            // Load seismic load cases
            var seismicCombos = DetectSeismicLoadCombos(sap);
            // Combos are used for panel demand when any exist, and cases only when no combo
            // matches. Gravity combos are detected separately for member forces.
            var seismicCases = DetectSeismicLoadCases(sap);
            var gravityCombos = DetectGravityLoadCombos(sap);

            // Panel target shear per demand
            var panelVuDemand = ReadPanelShearDemands(sap, panels, seismicCombos, seismicCases);

            // ═══════════════════════════════════════════════════
            //  1. PANEL CHECKS (shear & aspect ratio)
            // ═══════════════════════════════════════════════════
            var panelAlpha = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var panel in panels)
            {
                double tMm = panel.PlateProp.ThicknessMm;
                double L = panel.LengthMm;
                double h = panel.HeightMm;
                // Clear width, not the full length, enters the shear strength. The full length L
                // is used for the aspect ratio and the angle.
                double wd = panel.ClearWidthMm;

                // Aspect ratio L/h must lie within the configured limits
                double aspectRatio = h > 0 ? (L / h) : 0;
                // The small 1e-6 slack lets a ratio equal to a limit after floating-point rounding
                // still pass.
                bool aspectRatioPass = aspectRatio >= parameters.MinAspectRatio - 1e-6 && aspectRatio <= parameters.MaxAspectRatio + 1e-6;
                
                // Compute equivalent strut angle alpha (AISC 341 Commentary)
                double avgVbeArea = panel.AdjacentVbes.Count > 0 
                    ? panel.AdjacentVbes.Average(v => Math.Max(100.0, sections[v.SectionName].Area)) 
                    : 10000.0;
                // Section values are clamped from below (area ≥ 100 mm², Ic ≥ 1e6 mm⁴) to keep the
                // fractions finite. Fixed values stand in when the panel has no linked columns or
                // beams.
                double avgVbeIc = panel.AdjacentVbes.Count > 0 
                    ? panel.AdjacentVbes.Average(v => Math.Max(1e6, sections[v.SectionName].I33)) : 2.0e8;
                double avgHbeArea = panel.AdjacentHbes.Count > 0 
                    ? panel.AdjacentHbes.Average(b => Math.Max(100.0, sections[b.SectionName].Area)) : 8000.0;

                // Worked example: t=5, L=6000, h=3000, column area 20000, beam area 10000, Ic=5e8.
                // Then A1 = 1 + 30000/40000 = 1.75 and A2 = 1 + 15000·(1e-4 + 2.7e10/1.08e15) =
                // 2.875. The ratio is 0.609, its fourth root is 0.883, and alpha ≈ 41.5°.
                double A1 = 1.0 + (tMm * L / (2.0 * avgVbeArea));
                double A2 = 1.0 + (tMm * h * ((1.0 / avgHbeArea) + (Math.Pow(h, 3) / (360.0 * avgVbeIc * L))));
                // If A2 is not positive, the ratio is taken as 1, which gives alpha = 45°.
                double ratioTanPow4 = A2 > 0 ? (A1 / A2) : 1.0;
                
                // alpha = atan( (A1/A2)^0.25 )
                double alphaRad = Math.Atan(Math.Pow(Math.Max(1e-6, ratioTanPow4), 0.25)); 
                double alphaDeg = alphaRad * 180.0 / Math.PI;
                // Stored in radians per panel name. The VBE and HBE passes read it back by the
                // same key, so this loop must run first.
                panelAlpha[panel.UniqueName] = alphaRad;

                // The angle is reported as a pass only inside 38°–52°, with a tiny tolerance.
                bool alphaPass = alphaDeg >= 38.0 - 1e-4 && alphaDeg <= 52.0 + 1e-4;

                // phi*Vn = 0.378 * Fy * t * wd_clear * sin(2α)
                double VnMinN = 0.378 * panel.PlateProp.Fy * tMm * wd * Math.Sin(2.0 * alphaRad);
                double VuN = 0.0;
                panelVuDemand.TryGetValue(panel.UniqueName, out VuN);
                
                // A panel with no demand found gets 0 and passes. A zero capacity gets the 9.99
                // marker ratio and fails.
                double panelDCR = VnMinN > 0 ? (VuN / VnMinN) : 9.99;
                bool shearPass = panelDCR <= 1.000001;

                var reasons = new List<string>();
                // Each failed test adds one formatted message. The messages are joined with the
                // separator below, and the text is empty when all three tests pass.
                if (!aspectRatioPass) reasons.Add(string.Format(CultureInfo.InvariantCulture, "نسبت ابعاد L/h={0:F2} خارج از [{1:F1}..{2:F1}]", aspectRatio, parameters.MinAspectRatio, parameters.MaxAspectRatio));
                if (!alphaPass) reasons.Add(string.Format(CultureInfo.InvariantCulture, "زاویه α={0:F1}° خارج از [38°..52°]", alphaDeg));
                if (!shearPass) reasons.Add(string.Format(CultureInfo.InvariantCulture, "برش DCR={0:F2}>1.0", panelDCR));

                snapshot.PanelChecks.Add(new WebPlateCheckResult
                {
                    Panel = panel,
                    AspectRatio = aspectRatio, AspectRatioPassed = aspectRatioPass,
                    AlphaDeg = alphaDeg, AlphaPassed = alphaPass,
                    PhiVnKN = VnMinN / 1000.0, VuDemandKN = VuN / 1000.0,
                    ShearDCR = panelDCR, ShearPassed = shearPass,
                    FailureReason = string.Join("؛ ", reasons)
                });
            }

            // ═══════════════════════════════════════════════════
            //  2. VBE CHECKS (Stiffness, Compactness, Interaction)
            // ═══════════════════════════════════════════════════
            var vbeToPanels = new Dictionary<string, List<WebPlatePanel>>(StringComparer.OrdinalIgnoreCase);
            // Inverts the panel-to-member links so each boundary member is checked once against
            // all its panels. AddMap keeps each panel at most once per member.
            var hbeToPanels = new Dictionary<string, List<WebPlatePanel>>(StringComparer.OrdinalIgnoreCase);
            foreach (var panel in panels)
            {
                foreach (var vbe in panel.AdjacentVbes)
                    AddMap(vbeToPanels, vbe.UniqueName, panel);
                foreach (var hbe in panel.AdjacentHbes)
                    AddMap(hbeToPanels, hbe.UniqueName, panel);
            }

            // Filled with each VBE's total axial demand in N. The joint check later uses it to
            // reduce column flexural strength.
            var vbeGravityTotal = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in vbeToPanels)
            {
                // Linking added members straight from columns, so this lookup finds them. The null
                // guard only skips a key with no match.
                var col = columns.FirstOrDefault(c => string.Equals(c.UniqueName, kv.Key, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;

                var sec = sections[col.SectionName];
                var attachedPanels = kv.Value;

                // Sum tension strip rigidities to check stiffness ratio
                double sumIcLb = 0.0, sumTensionProjY = 0.0, sumTensionProjZ = 0.0;
                // Starts at the member's own length and grows to the tallest attached panel
                // height, as the length over which tension-field load is spread.
                double vbeLengthM = col.Length;

                foreach (var panel in attachedPanels)
                {
                    double tMm = panel.PlateProp.ThicknessMm;
                    // Takes the largest requirement over the attached panels rather than their
                    // sum. For t=5, h=3000, L=6000: 0.00307·5·8.1e13/6000 ≈ 2.07e8 mm⁴.
                    double icMin = 0.00307 * tMm * Math.Pow(panel.HeightMm, 4) / Math.Max(1.0, panel.LengthMm);
                    if (icMin > sumIcLb) sumIcLb = icMin;

                    double alphaRad = panelAlpha[panel.UniqueName];
                    double Ry = parameters.RyFactor;
                    // Expected plate tension per unit length, Ry·Fy·t, in N/mm. Its horizontal
                    // part (sin²α) and vertical part (½·sin2α) are summed over the panels on both
                    // sides of the column.
                    double dT = Ry * panel.PlateProp.Fy * tMm;
                    
                    sumTensionProjY += dT * Math.Pow(Math.Sin(alphaRad), 2);
                    sumTensionProjZ += 0.5 * dT * Math.Sin(2.0 * alphaRad);

                    if (panel.HeightMm > vbeLengthM) vbeLengthM = panel.HeightMm;
                }

                // Minimum VBE stiffness: Ic >= 0.00307 t h^4 / L
                double icSection = Math.Max(sec.I33, sec.I22);
                // The required stiffness is divided by the larger of the two section inertias, so
                // values ≤ 1 pass. A section with no inertia gets the 9.99 marker.
                double stiffRatio = icSection > 0 ? (sumIcLb / icSection) : 9.99;
                bool stiffPass = stiffRatio <= 1.000001;

                // Section Compactness High Ductility (Table D1.1 / Fig C2.2)
                EvaluateHighDuctilityCompactness(sec, true, out double bfOt, out double lambdaOt, out string compElement);
                // The column flag selects the stricter web limit for VBEs.
                bool compPass = bfOt <= lambdaOt + 1e-6;

                // Gravity loads for H1 Interaction
                ReadMaxGravityForces(sap, col.UniqueName, gravityCombos, out double gravP, out double gravV, out double gravM);

                // Axial demand from the vertical tension-field component over the member height
                double puGrav = Math.Abs(gravP) + (sumTensionProjZ * vbeLengthM);

                // Gravity shear should ADD to the panel plastic shear force (Vu_tension_proj)
                double vuGrav = Math.Abs(gravV) + (0.5 * sumTensionProjY * vbeLengthM);

                // Tension-field moment w*h^2/12 added to the gravity moment
                double muGrav = Math.Abs(gravM) + (sumTensionProjY * vbeLengthM * vbeLengthM / 12.0);

                // Stored before the capacity check so the joint pass sees the same axial force
                // used here.
                vbeGravityTotal[col.UniqueName] = puGrav;

                // The member's own length, not the grown length above, sets slenderness for the
                // compressive strength.
                ComputeH1Ratios(col.Length, sec, puGrav, vuGrav, muGrav, out double interDCR, out double shearDCR);
                bool capOk = interDCR <= 1.000001 && shearDCR <= 1.000001;

                var failReasons = new List<string>();
                if (!stiffPass) failReasons.Add(string.Format(CultureInfo.InvariantCulture, "سختی Ic<{0:E2}", sumIcLb));
                if (!compPass) failReasons.Add(string.Format(CultureInfo.InvariantCulture, "فشردگی {0}={1:F1}>{2:F1}", compElement, bfOt, lambdaOt));
                if (!capOk) failReasons.Add(string.Format(CultureInfo.InvariantCulture, "ظرفیت H1={0:F2}، برش={1:F2}", interDCR, shearDCR));

                snapshot.VbeChecks.Add(new VbeCheckResult
                {
                    Column = col, Section = sec,
                    IcProvidedMm4 = icSection, IcMinRequiredMm4 = sumIcLb, StiffnessRatio = stiffRatio, StiffnessPassed = stiffPass,
                    CompactnessRatio = bfOt, CompactnessLimit = lambdaOt, CompactnessElement = compElement, CompactnessPassed = compPass,
                    InteractionRatio = interDCR, ShearRatio = shearDCR, CapacityPassed = capOk,
                    FailureReason = string.Join("؛ ", failReasons)
                });
            }

            // ═══════════════════════════════════════════════════
            //  3. HBE CHECKS (Tension Demand / Compactness / Shear)
            // ═══════════════════════════════════════════════════
            foreach (var kv in hbeToPanels)
            {
                // As for columns, linked beams come from beams, so the lookup only guards against
                // a key with no match.
                var beam = beams.FirstOrDefault(b => string.Equals(b.UniqueName, kv.Key, StringComparison.OrdinalIgnoreCase));
                if (beam == null) continue;

                var sec = sections[beam.SectionName];
                var attachedPanels = kv.Value;

                // The least clear width starts at the beam length and shrinks to the narrowest
                // attached panel. It is the span used for the tension-field loads below.
                double tensionTop = 0.0, tensionBottom = 0.0, hbeShearTension = 0.0, leastClearWidth = beam.Length;

                foreach (var panel in attachedPanels)
                {
                    double alphaRad = panelAlpha[panel.UniqueName];
                    double dT = parameters.RyFactor * panel.PlateProp.Fy * panel.PlateProp.ThicknessMm;
                    
                    // Vertical pull on the beam, dT·cos²α, is summed separately for panels above
                    // and below. Equal panels on both sides then largely cancel.
                    double uplift = dT * Math.Pow(Math.Cos(alphaRad), 2);
                    double shear = 0.5 * dT * Math.Sin(2.0 * alphaRad);

                    // Uses the panel's mid-height against the beam's. A panel centred exactly at
                    // the beam's height counts as below.
                    if (panel.MidZ > beam.MidZ) tensionTop += uplift;
                    else tensionBottom += uplift;

                    hbeShearTension += shear;
                    leastClearWidth = Math.Min(leastClearWidth, panel.ClearWidthMm);
                }

                // The net pull is the difference of the two sides. When they cancel to near zero
                // (for example 1000 and 1000 N/mm), a quarter of the larger side, 250 N/mm, is
                // used so the beam still carries some pull.
                double puTens = Math.Abs(tensionBottom - tensionTop);
                if (puTens < 0.001 && attachedPanels.Count > 0) 
                    puTens = Math.Max(tensionBottom, tensionTop) * 0.25;

                // Section Compactness High Ductility for Beams
                EvaluateHighDuctilityCompactness(sec, false, out double bfOt, out double lambdaOt, out string compElement);
                bool compPass = bfOt <= lambdaOt + 1e-6;

                // Gravity loads for Beam H1 checks
                ReadMaxGravityForces(sap, beam.UniqueName, gravityCombos, out double gravP, out double gravV, out double gravM);

                // Tension-field demands over the least clear span
                double puGrav = Math.Abs(gravP) + (hbeShearTension * leastClearWidth * 0.5);
                // The net pull acts as a uniform load over the clear span: shear w·L/2 and moment
                // w·L²/8. For w=250 N/mm and L=5550 mm this gives 6.94e5 N and 9.63e8 N·mm.
                double vuGrav = Math.Abs(gravV) + (puTens * leastClearWidth * 0.5);
                double muGrav = Math.Abs(gravM) + (puTens * leastClearWidth * leastClearWidth / 8.0);

                // The beam's full length sets slenderness, while loads use the clear span.
                ComputeH1Ratios(beam.Length, sec, puGrav, vuGrav, muGrav, out double interDCR, out double shearDCR);
                bool capOk = interDCR <= 1.000001 && shearDCR <= 1.000001;

                var failReasons = new List<string>();
                if (!compPass) failReasons.Add(string.Format(CultureInfo.InvariantCulture, "فشردگی {0}={1:F1}>{2:F1}", compElement, bfOt, lambdaOt));
                if (!capOk) failReasons.Add(string.Format(CultureInfo.InvariantCulture, "ظرفیت H1={0:F2}، برش={1:F2}", interDCR, shearDCR));

                snapshot.HbeChecks.Add(new HbeCheckResult
                {
                    Beam = beam, Section = sec,
                    CompactnessRatio = bfOt, CompactnessLimit = lambdaOt, CompactnessElement = compElement, CompactnessPassed = compPass,
                    InteractionRatio = interDCR, ShearRatio = shearDCR, CapacityPassed = capOk,
                    FailureReason = string.Join("؛ ", failReasons)
                });
            }

            // ═══════════════════════════════════════════════════
            //  4. SCWB JOINT CHECKS (Column vs Beam Flexural Capacity)
            // ═══════════════════════════════════════════════════
            CheckHbeVbeScwb(vbeToPanels, hbeToPanels, columns, beams, sections, vbeGravityTotal, parameters, snapshot.ScwbChecks);

            // Panel, VBE, HBE and joint results are all on the snapshot. Members with no panel are
            // absent from the VBE and HBE lists.
            return snapshot;
        }

        /// <summary>
        /// Strong-column/weak-beam check at joints shared by boundary columns and beams.
        /// </summary>
        private static void CheckHbeVbeScwb(
            Dictionary<string, List<WebPlatePanel>> vbeToPanels,
            Dictionary<string, List<WebPlatePanel>> hbeToPanels,
            List<FrameMember> columns,
            List<FrameMember> beams,
            Dictionary<string, SteelSectionInfo> sections,
            Dictionary<string, double> vbeAxialDemandN,
            SpswParameters parameters,
            List<ScwbJointCheckResult> scwbOut)
        {
            // Restrict search to members that are boundary elements of plates
            var activeVbes = columns.Where(c => vbeToPanels.ContainsKey(c.UniqueName)).ToList();
            // Only columns and beams linked to at least one panel take part. Without both kinds,
            // no joint can be formed and nothing is added.
            var activeHbes = beams.Where(b => hbeToPanels.ContainsKey(b.UniqueName)).ToList();
            if (activeVbes.Count == 0 || activeHbes.Count == 0) return;

            // Scan shared joints
            var allPanelNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hbe in activeHbes)
            {
                // Joints are searched only at beam ends. A column end with no linked beam end
                // nearby is never a joint.
                var endPts = new[] {
                    Tuple.Create(hbe.X1, hbe.Y1, hbe.Z1, hbe.Point1),
                    Tuple.Create(hbe.X2, hbe.Y2, hbe.Z2, hbe.Point2)
                };

                foreach (var end in endPts)
                {
                    // Snaps the end point to a 200 mm grid to form a key. For example, (6123, 0,
                    // 3050) becomes 31_0_15. Math.Round uses round-half-to-even here, and two
                    // nearby ends can still land in different cells if they straddle a cell edge.
                    string jointKey = string.Format(CultureInfo.InvariantCulture, "{0:0}_{1:0}_{2:0}", 
                        Math.Round(end.Item1 / 200.0), Math.Round(end.Item2 / 200.0), Math.Round(end.Item3 / 200.0));
                    
                    // Each grid cell is checked once. The first beam end reaching it decides the
                    // joint id, and repeated ends are skipped.
                    if (!allPanelNodes.Add(jointKey)) continue;

                    // Find VBEs meeting at this joint
                    var attachedVbes = activeVbes.Where(c => 
                        Dist3D(c.X1, c.Y1, c.Z1, end.Item1, end.Item2, end.Item3) <= JointTolMm ||
                        Dist3D(c.X2, c.Y2, c.Z2, end.Item1, end.Item2, end.Item3) <= JointTolMm).ToList();

                    // A column touches the joint if either of its end points lies within 300 mm in
                    // 3D. Without at least one column and one beam there, the point is skipped.
                    if (attachedVbes.Count == 0) continue;

                    // Find other HBEs meeting at this joint
                    var attachedHbes = activeHbes.Where(b =>
                        Dist3D(b.X1, b.Y1, b.Z1, end.Item1, end.Item2, end.Item3) <= JointTolMm ||
                        Dist3D(b.X2, b.Y2, b.Z2, end.Item1, end.Item2, end.Item3) <= JointTolMm).ToList();

                    if (attachedHbes.Count == 0) continue;

                    // Calculate columns flexural strength at this joint
                    double sumMpc = 0.0;
                    foreach (var col in attachedVbes)
                    {
                        var sec = sections[col.SectionName];
                        double puC = 0.0;
                        vbeAxialDemandN.TryGetValue(col.UniqueName, out puC);
                        
                        // Column strength is reduced by axial stress: Fy − P/A, floored at 0. For
                        // Fy=345, P=1e6 N and A=10000 mm², the result is 245 MPa, multiplied by
                        // max(Z33, S33). A column with no stored demand uses P=0.
                        double stressReduction = Math.Max(0.0, sec.Fy - (puC / Math.Max(1.0, sec.Area)));
                        sumMpc += (Math.Max(sec.Z33, sec.S33) * stressReduction);
                    }

                    // Calculate beams plastic capacity at this joint
                    double sumMpb = 0.0;
                    foreach (var jointBeam in attachedHbes)
                    {
                        var sec = sections[jointBeam.SectionName];
                        // Beam strength is 1.1·Ry·Fy·max(Z33, S33), summed over every linked beam
                        // touching the joint, including the one whose end defined it.
                        sumMpb += (1.1 * parameters.RyFactor * sec.Fy * Math.Max(sec.Z33, sec.S33));
                    }

                    // A joint whose beams have no flexural capacity is skipped to avoid a divide
                    // by zero.
                    if (sumMpb <= 1e-3) continue;

                    // Column-to-beam strength ratio. No pass flag is stored here, so callers judge
                    // it against their own limit.
                    double ratio = sumMpc / sumMpb;
                    // Sums go from N·mm to kN·m by dividing by 1e6. The story is taken from the
                    // first attached beam, and labels are de-duplicated.
                    scwbOut.Add(new ScwbJointCheckResult
                    {
                        JointId = string.IsNullOrEmpty(end.Item4) ? jointKey : end.Item4,
                        Story = attachedHbes[0].Story,
                        VbeLabels = string.Join("، ", attachedVbes.Select(v => v.Label).Distinct()),
                        HbeLabels = string.Join("، ", attachedHbes.Select(h => h.Label).Distinct()),
                        VbeMembers = attachedVbes,
                        SumMpcKNm = sumMpc / 1e6,
                        SumMpbKNm = sumMpb / 1e6,
                        Ratio = ratio
                    });
                }
            }
        }

        /// <summary>
        /// Evaluates high-ductility compactness vs AISC 341-16 Table D1.1 / Fig C2.2.
        /// Flange bf/2tf &lt;= 0.3sqrt(E/Fy); web h/tw &lt;= 0.77sqrt(E/Fy) for VBE, 2.45sqrt(E/Fy) for HBE.
        /// </summary>
        private static void EvaluateHighDuctilityCompactness(SteelSectionInfo sec, bool isColumn, out double ratio, out double limit, out string element)
        {
            // Fy is floored at 1 MPa so the square root stays finite. For E=200000 and Fy=345,
            // sqrt(E/Fy) ≈ 24.08.
            double sqrtE_Fy = Math.Sqrt(sec.E / Math.Max(sec.Fy, 1.0));
            switch (sec.PropType)
            {
                case ETABSv1.eFramePropType.Box:
                    // Box and pipe sections use one ratio, stored in the flange field, with their
                    // own limits. The column flag does not affect them.
                    ratio = sec.FlangeWidthRatio;
                    limit = 0.55 * sqrtE_Fy;
                    element = "دیواره قوطی b/t";
                    break;
                case ETABSv1.eFramePropType.Pipe:
                    ratio = sec.FlangeWidthRatio;
                    limit = 0.038 * (sec.E / Math.Max(sec.Fy, 1.0));
                    element = "لوله D/t";
                    break;
                default:
                    // With sqrt(E/Fy) = 24.08 the limits are 7.22 for the flange, 18.5 for a
                    // column web and 59.0 for a beam web.
                    double flLimit = 0.3 * sqrtE_Fy;
                    double webLimit = (isColumn ? 0.77 : 2.45) * sqrtE_Fy;
                    
                    // Reports whichever element is closer to or further past its limit. An I-shape
                    // with ratios 10 and 47.5 gives 1.39 vs 2.57 as a column, so the web is
                    // reported, but 1.39 vs 0.81 as a beam, so the flange is reported. On a tie
                    // the flange is reported.
                    double rFl = flLimit > 0 ? sec.FlangeWidthRatio / flLimit : 0;
                    double rWeb = webLimit > 0 ? sec.WebDepthRatio / webLimit : 0;
                    
                    if (rFl >= rWeb) {
                        ratio = sec.FlangeWidthRatio; limit = flLimit; element = "بال bf/2tf";
                    } else {
                        ratio = sec.WebDepthRatio; limit = webLimit; element = "جان h/tw";
                    }
                    break;
            }
        }

        /// <summary>
        /// Evaluates P-M and shear interaction indices under factored loading.
        /// </summary>
        private static void ComputeH1Ratios(double lengthMm, SteelSectionInfo sec, double puN, double vuN, double muNmm, out double interaction, out double shearRatio)
        {
            // Flexural design strength: Mn = 0.9 * Fy * max(Z33, S33)
            double mn = 0.9 * sec.Fy * Math.Max(sec.Z33, sec.S33);

            // Compressive nominal: Pn = Fcr * A with 0.9 factor
            double klr = lengthMm / Math.Max(sec.RMin, 10.0);
            // Slenderness is length over RMin (floored at 10 mm) with an effective-length factor
            // of 1. Compressive capacity is 0.9·Fcr·A.
            double fcr = ComputeFcr(sec.Fy, sec.E, klr);
            double pn = 0.9 * fcr * sec.Area;

            // Shear nominal: Vn_web = 0.54 * Fy * A_web (AISC 360 Eq. G2-1, Cv=1.0, phi=0.9)
            double webArea = Math.Max(1.0, sec.Depth * (sec.Tw > 0 ? sec.Tw : sec.Tf));
            // Web area is depth times tw, or times tf when tw is zero, floored at 1 mm². Nominal
            // shear strength is 0.54·Fy times this area.
            double vn = 0.54 * sec.Fy * webArea;

            // A zero capacity gives the 9.99 marker ratio instead of dividing by zero.
            double pDCR = pn > 0 ? (puN / pn) : 9.99;
            double mDCR = mn > 0 ? (muNmm / mn) : 9.99;

            // AISC 360 H1-1a and H1-1b
            if (pDCR >= 0.2) interaction = pDCR + (8.0 / 9.0) * mDCR;
            else interaction = 0.5 * pDCR + mDCR;
            
            // Two equations apply. With axial 0.4 and moment 0.5 the result is 0.4 + 0.889·0.5 =
            // 0.844. With axial 0.1 and moment 0.5 it is 0.05 + 0.5 = 0.55. Shear is checked
            // separately.
            shearRatio = vn > 0 ? (vuN / vn) : 9.99;
        }

        /// <summary>
        /// Returns critical stress in the units of fy. Zero slenderness returns fy. Otherwise the
        /// Euler stress fe decides between the inelastic and elastic branches at fy/fe = 2.25.
        /// </summary>
        public static double ComputeFcr(double fy, double eMod, double klr)
        {
            if (klr <= 1e-6) return fy;
            // For E=200000 and KL/r=60, fe = π²·200000/3600 ≈ 548 MPa.
            double fe = (Math.PI * Math.PI * eMod) / (klr * klr);
            double fRatio = (fy / fe);
            // For fy=345 and fe=548 the ratio is 0.63, which gives 0.658^0.63·345 ≈ 265 MPa. At
            // KL/r=150, fe ≈ 87.7, so the ratio is above 2.25 and 0.877·87.7 ≈ 77 MPa.
            if (fRatio <= 2.25) return Math.Pow(0.658, fRatio) * fy;
            return 0.877 * fe;
        }

        /// <summary>
        /// Gets the panel shear demand from pier forces and the maximum in-plane shell shear F12 times the clear width.
        /// </summary>
        private static Dictionary<string, double> ReadPanelShearDemands(
            ETABSv1.cSapModel sap,
            List<WebPlatePanel> panels,
            List<string> seismicCombos,
            List<string> seismicCases)
        {
            // The demand for each panel is the larger of its pier shear and its peak shell shear
            // times its clear width. Panels with nothing found get 0, and a panel missing from the
            // map reads as 0 in Evaluate.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // With no seismic combos or cases, the output selection is left alone and no demand is
            // read.
            if (seismicCombos.Count == 0 && seismicCases.Count == 0) return dict;

            try
            {
                // Output selection is state shared across the API. This call clears it, and
                // ReadMaxGravityForces clears and resets it again later, so panel demand must be
                // read before member forces.
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                // Combos win. Seismic cases are selected only when no seismic combo exists.
                if (seismicCombos.Count > 0)
                    foreach (var c in seismicCombos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
                else
                    foreach (var c in seismicCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);

                // Keyed by story and pier name, holding the largest absolute V2 across all
                // selected loads and locations.
                var pierShears = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    int n = 0; string[] stories = null, pierNames = null, loadCases = null, locations = null;
                    double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
                    if (sap.Results.PierForce(ref n, ref stories, ref pierNames, ref loadCases, ref locations, ref p, ref v2, ref v3, ref t, ref m2, ref m3) == 0 && n > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            // The separator is kept the same here and in the panel lookup below.
                            string key = stories[i] + "|" + pierNames[i];
                            double absV = Math.Abs(v2[i]);
                            double curr;
                            if (!pierShears.TryGetValue(key, out curr) || absV > curr)
                                pierShears[key] = absV;
                        }
                    }
                }
                catch { }

                foreach (var panel in panels)
                {
                    double maxSpecVu = 0.0;
                    double specPllKn;
                    // A panel uses pier shear only when it has a pier name and its Story plus pier
                    // name matches a key read above.
                    if (!string.IsNullOrEmpty(panel.PierName) && pierShears.TryGetValue(panel.Story + "|" + panel.PierName, out specPllKn))
                        maxSpecVu = Math.Max(maxSpecVu, specPllKn);

                    try
                    {
                        int n = 0; string[] objs = null, elms = null, ptElms = null, loadCases = null, stepTypes = null;
                        double[] stepNums = null, f11 = null, f22 = null, f12 = null, fMax = null, fMin = null, fAngle = null, fvm = null;
                        double[] m11 = null, m22 = null, m12 = null, mMax = null, mMin = null, mAngle = null, v13 = null, v23 = null, vMax = null, vAngle = null;
                        // The per-length in-plane shear F12 is scanned over every element result
                        // row. Its peak times the clear width is compared with the pier shear.
                        if (sap.Results.AreaForceShell(panel.UniqueName, ETABSv1.eItemTypeElm.ObjectElm, ref n, ref objs, ref elms, ref ptElms, ref loadCases, ref stepTypes, ref stepNums, ref f11, ref f22, ref f12, ref fMax, ref fMin, ref fAngle, ref fvm, ref m11, ref m22, ref m12, ref mMax, ref mMin, ref mAngle, ref v13, ref v23, ref vMax, ref vAngle) == 0 && n > 0)
                        {
                            double maxStripShearPerLen = 0.0;
                            for (int i = 0; i < n; i++)
                            {
                                if (Math.Abs(f12[i]) > maxStripShearPerLen)
                                    maxStripShearPerLen = Math.Abs(f12[i]);
                            }
                            // For F12 = 400 N/mm and a clear width of 5550 mm this gives 2.22e6 N.
                            maxSpecVu = Math.Max(maxSpecVu, maxStripShearPerLen * panel.ClearWidthMm);
                        }
                    }
                    catch { }
                    // Each panel is written even when both sources fail, so a read error for one
                    // panel leaves its demand at 0 without stopping the others.
                    dict[panel.UniqueName] = maxSpecVu;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Selects cases by name only. Names are trimmed and upper-cased, then checked for a listed
        /// prefix, for containing SEIS, or for being exactly E, so a case named "EXTRA" is also
        /// picked.
        /// </summary>
        private static List<string> DetectSeismicLoadCases(ETABSv1.cSapModel sap)
        {
            var result = new List<string>();
            int n = 0; string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names, default(ETABSv1.eLoadCaseType)) != 0 || names == null) return result;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                string up = name.Trim().ToUpperInvariant();
                // A name matching several tests is still added once, because the loop visits each
                // name once.
                if (up.StartsWith("EX") || up.StartsWith("EY") || up.StartsWith("EQ") ||
                    up.StartsWith("SPEC") || up.StartsWith("RS") || up.Contains("SEIS") ||
                    up == "E" || up.StartsWith("E_") || up.StartsWith("E-"))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Matches combo names by substring anywhere, not by prefix, after upper-casing without
        /// trimming.
        /// </summary>
        private static List<string> DetectSeismicLoadCombos(ETABSv1.cSapModel sap)
        {
            var result = new List<string>();
            int n = 0; string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) != 0 || names == null) return result;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The substring tests are kept as written, so any combo whose name contains one of
                // these letter groups is treated as seismic.
                string up = name.ToUpperInvariant();
                if (up.Contains("EX") || up.Contains("EY") || up.Contains("EQ") ||
                    up.Contains("SPEC") || up.Contains("SEIS") || up.Contains("UDSTLS"))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// A combo counts as gravity when its name contains a gravity marker and none of the
        /// seismic markers. For example, "1.2D+1.6L" is included and "1.2D+EX" is excluded.
        /// </summary>
        private static List<string> DetectGravityLoadCombos(ETABSv1.cSapModel sap)
        {
            var result = new List<string>();
            int n = 0; string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            {
                foreach (var name in names)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string up = name.ToUpperInvariant();
                    if (up.Contains("DEAD") || up.Contains("DL") || up.Contains("1.2") || up.Contains("1.4") || up.Contains("GRAV"))
                    {
                        if (!up.Contains("EX") && !up.Contains("EY") && !up.Contains("EQ") && !up.Contains("SPEC"))
                            result.Add(name);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Returns the largest absolute axial force, shear V2 and moment M3 over all stations and
        /// selected gravity combos. Each maximum is tracked separately, so the three may come from
        /// different stations or combos.
        /// </summary>
        private static void ReadMaxGravityForces(ETABSv1.cSapModel sap, string frameName, List<string> combos, out double maxP, out double maxV, out double maxM)
        {
            maxP = 0.0; maxV = 0.0; maxM = 0.0;
            // With no gravity combinations all three forces stay 0; when the read throws they are
            // NaN, so the dependent checks do not pass.
            if (combos.Count == 0) return;
            // Re-selects only the gravity combos, replacing any seismic selection made earlier. It
            // runs once per member, so each call repeats the selection.
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (var c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
                int n = 0; string[] objs = null, elms = null, loadCases = null, stepTypes = null;
                double[] objSta = null, elmSta = null, stepNums = null, p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
                if (sap.Results.FrameForce(frameName, ETABSv1.eItemTypeElm.ObjectElm, ref n, ref objs, ref objSta, ref elms, ref elmSta, ref loadCases, ref stepTypes, ref stepNums, ref p, ref v2, ref v3, ref t, ref m2, ref m3) == 0 && n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (Math.Abs(p[i]) > maxP) maxP = Math.Abs(p[i]);
                        if (Math.Abs(v2[i]) > maxV) maxV = Math.Abs(v2[i]);
                        if (Math.Abs(m3[i]) > maxM) maxM = Math.Abs(m3[i]);
                    }
                }
            }
            catch { maxP = double.NaN; maxV = double.NaN; maxM = double.NaN; }
        }

        /// <summary>
        /// Creates the list for a new key and appends the value only if List.Contains does not
        /// already find it.
        /// </summary>
        private static void AddMap<T>(Dictionary<string, List<T>> map, string key, T val)
        {
            List<T> l;
            if (!map.TryGetValue(key, out l)) { l = new List<T>(); map[key] = l; }
            if (!l.Contains(val)) l.Add(val);
        }

        private static double Dist3D(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Plan distance from a point to segment 1–2. The projection parameter is clamped to [0,1],
        /// so points beyond an end are measured to that end.
        /// </summary>
        private static double PointToSegmentDist2D(double px, double py, double x1, double y1, double x2, double y2)
        {
            double vx = x2 - x1, vy = y2 - y1;
            double wx = px - x1, wy = py - y1;
            double c2 = vx * vx + vy * vy;
            // A segment shorter than about 1e-3 mm is treated as a single point to avoid dividing
            // by zero.
            if (c2 < 1e-6) return Math.Sqrt(Math.Pow(px - x1, 2) + Math.Pow(py - y1, 2));
            // Example: point (3000, 200) and segment (0,0)–(6000,0) give t = 0.5, so the distance
            // is 200. Point (6500, 0) clamps to t = 1 and gives 500.
            double t = (wx * vx + wy * vy) / c2;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            double lx = x1 + t * vx, ly = y1 + t * vy;
            return Math.Sqrt(Math.Pow(px - lx, 2) + Math.Pow(py - ly, 2));
        }
    }
}
