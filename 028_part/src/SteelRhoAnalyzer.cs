/*
 * Reads the steel lateral-force members of an ETABS model and runs single-member removal analyses
 * for the redundancy check. ReadLateralMembers first builds per-section dictionaries (area, Zx,
 * least radius of gyration, Fy, E). It then walks every frame and keeps only frames whose section
 * survived that pass. Each kept frame is classified as a brace or a beam and gets a shear capacity
 * in X and in Y. RemoveAndRestoreTest weakens one member, reanalyses, reads the worst diaphragm
 * drift ratio through SelectAllForOutput and ReadMaxTir, and then puts the member's original
 * settings back.
 */
using System; using System.Collections.Generic; using System.Linq; using Etabs.Sdk; using ETABSv1;
public static class SteelRhoAnalyzer
{
    /// <summary>
    /// خواندن تمام اعضای مقاومت‌جانبی فولادی (مهاربندها و تیرهای خمشی)
    /// </summary>
    public static List<RhoSteelMember> ReadLateralMembers(cSapModel sap, Dictionary<string, double> storyHeightsMm)
    {
        // Every length, area and stress below is read in N and mm, and the story heights passed in
        // are expected in mm too, so capacities and lengths share one unit set.
        sap.SetPresentUnits(eUnits.N_mm_C);
        var result = new List<RhoSteelMember>();

        // استخراج مشخصات مقاطع فولادی
        var parsedSections = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sectionZx = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sectionMinRadius = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sectionFy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sectionE = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        int nFS = 0; string[] sNames = null;
        if (sap.PropFrame.GetNameList(ref nFS, ref sNames) == 0 && sNames != null)
        {
            foreach (string secName in sNames)
            {
                double area = 0, as2 = 0, as3 = 0, torsion = 0, I22 = 0, I33 = 0, S22 = 0, S33 = 0, Z22 = 0, Z33 = 0, R22 = 0, R33 = 0;
                if (sap.PropFrame.GetSectProps(secName, ref area, ref as2, ref as3, ref torsion, ref I22, ref I33, ref S22, ref S33, ref Z22, ref Z33, ref R22, ref R33) == 0)
                {
                    string matName = "";
                    // A failed material lookup clears the name, so the steel filter and the
                    // property reads below are skipped and the defaults stand.
                    if (sap.PropFrame.GetMaterial(secName, ref matName) != 0) matName = "";
                    
                    // A section is dropped only when its material is read successfully and is not
                    // Steel. A section with no material name, or whose material read fails, is
                    // still kept.
                    if (!string.IsNullOrEmpty(matName))
                    {
                        eMatType mtype = eMatType.Steel;
                        int color = 0; string notes = "", guid = "";
                        if (sap.PropMaterial.GetMaterial(matName, ref mtype, ref color, ref notes, ref guid) == 0)
                        {
                            if (mtype != eMatType.Steel) continue; // Skip non-steel sections
                        }
                    }

                    // These values remain if GetOSteel_1 throws or there is no material name. Only
                    // fy is used afterwards.
                    double fy = 240.0; double fu = 370.0; double fye = 264.0; double fue = 400.0;
                    double E = 200000.0; // Default steel elastic modulus (MPa)
                    int ssType = 0, ssHysType = 0; double strainHardening = 0, strainMaxStress = 0, strainRupture = 0, finalSlope = 0;
                    if (!string.IsNullOrEmpty(matName))
                    { 
                        try { sap.PropMaterial.GetOSteel_1(matName, ref fy, ref fu, ref fye, ref fue, ref ssType, ref ssHysType, ref strainHardening, ref strainMaxStress, ref strainRupture, ref finalSlope, 0); } catch { }
                        double p1 = 0, p2 = 0, p3 = 0, p4 = 0;
                        // E is replaced only when the modulus read is above 1000; otherwise the
                        // 200000 default stays.
                        try { if (sap.PropMaterial.GetMPIsotropic(matName, ref p1, ref p2, ref p3, ref p4, 0) == 0) { if (p1 > 1000) E = p1; } } catch { }
                    }
                    
                    // Any yield stress of 10 or less, including a zero from the API, resets to
                    // 240.
                    if (fy <= 10) fy = 240.0;

                    parsedSections[secName] = area;
                    // Major-axis plastic modulus. When Z33 is not positive, S33 times 1.12 is used
                    // instead, e.g. S33 = 500000 mm3 gives 560000 mm3.
                    sectionZx[secName] = (Z33 > 0) ? Z33 : (S33 * 1.12);
                    // A non-positive radius is replaced by 1e6 so it cannot win the Math.Min. If
                    // both radii are non-positive, the stored radius is 1e6.
                    sectionMinRadius[secName] = Math.Min((R22 > 0) ? R22 : 1e6, (R33 > 0) ? R33 : 1e6);
                    sectionFy[secName] = fy;
                    sectionE[secName] = E;
                }
            }
        }

        int nObj = 0; string[] objNames = null, sectionNames = null, storyNames = null, pt1Names = null, pt2Names = null;
        double[] pt1x = null, pt1y = null, pt1z = null, pt2x = null, pt2y = null, pt2z = null, angles = null, offsetsI_x = null, offsetsJ_x = null, offsetsI_y = null, offsetsJ_y = null, offsetsI_z = null, offsetsJ_z = null;
        int[] cardinalPoints = null;

        // Coordinates come back in the Global system. A failed call or a null name array returns
        // the empty list.
        if (sap.FrameObj.GetAllFrames(ref nObj, ref objNames, ref sectionNames, ref storyNames, ref pt1Names, ref pt2Names,
            ref pt1x, ref pt1y, ref pt1z, ref pt2x, ref pt2y, ref pt2z, ref angles, ref offsetsI_x, ref offsetsJ_x, ref offsetsI_y,
            ref offsetsJ_y, ref offsetsI_z, ref offsetsJ_z, ref cardinalPoints, "Global") != 0 || objNames == null)
        {
            return result;
        }

        for (int i = 0; i < nObj; i++)
        {
            string secName = sectionNames[i] ?? "";
            if (!parsedSections.ContainsKey(secName)) continue; // Only steel sections

            eFrameDesignOrientation dorient = eFrameDesignOrientation.Other;
            sap.FrameObj.GetDesignOrientation(objNames[i], ref dorient);

            double dx = Math.Abs(pt2x[i] - pt1x[i]);
            double dy = Math.Abs(pt2y[i] - pt1y[i]);
            double dz = Math.Abs(pt2z[i] - pt1z[i]);
            double lengthMm = Math.Sqrt(dx*dx + dy*dy + dz*dz);
            // Frames shorter than 10 mm are skipped, which also keeps the divisions by lengthMm
            // below away from zero.
            if (lengthMm < 10) continue;

            // متد طبقه‌بندی هوشمند (Smart Classification Fallback):
            bool isVertical = (dz > 100.0 && Math.Sqrt(dx*dx + dy*dy) > 100.0);
            // isVertical is true only when the member has more than 100 mm of both vertical and
            // plan extent, which makes it an inclined member. isHorizontal covers members rising
            // less than 100 mm. A column (large dz, plan extent under 100 mm) matches neither
            // flag.
            bool isHorizontal = !isVertical && (dz < 100.0);

            // The design orientation or the geometry can set each flag, so one member can be both
            // brace and beam. In that case the brace branch decides its capacity.
            bool isBraceClassified = (dorient == eFrameDesignOrientation.Brace) || isVertical;
            bool isBeamClassified = (dorient == eFrameDesignOrientation.Beam) || isHorizontal;

            if (!isBraceClassified && !isBeamClassified) continue;

            bool momentReleased = false;
            if (isBeamClassified)
            {
                bool[] IFhas = new bool[6], JFhas = new bool[6];
                double[] IF = new double[6], JF = new double[6];
                if (sap.FrameObj.GetReleases(objNames[i], ref IFhas, ref JFhas, ref IF, ref JF) == 0)
                {
                    // Index 5 is the M3 release. The beam counts as released only when both ends
                    // are released, so a beam with one pinned end still acts as a moment beam.
                    momentReleased = (IFhas[5] && JFhas[5]); // Released at both ends
                }
            }

            string label = "", labelStory = "";
            sap.FrameObj.GetLabelFromName(objNames[i], ref label, ref labelStory);
            // The story from GetAllFrames is preferred, and the label's story is the fallback. The
            // chosen name selects the height in storyHeightsMm.
            string storyMapping = !string.IsNullOrEmpty(storyNames[i]) ? storyNames[i] : labelStory;

            // This is the member's story height, or 3200 mm when the story is missing from the
            // map. It is only used as the length argument of MomentBeamShearCapacityN.
            double lx_mm = 3200.0;
            if (!string.IsNullOrEmpty(storyMapping) && storyHeightsMm.ContainsKey(storyMapping))
                lx_mm = storyHeightsMm[storyMapping];

            // Plan direction cosines. For example, dx=3000, dy=0, dz=4000 gives length 5000,
            // cosX=0.6 and cosY=0.
            double cosX = dx / lengthMm;
            double cosY = dy / lengthMm;

            double shearCapX = 0, shearCapY = 0;
            if (isBraceClassified)
            {
                // A brace counts in a direction only when its cosine there exceeds 0.25, so the
                // example above gets capacity in X only.
                shearCapX = (cosX > 0.25) ? SteelRhoMath.BraceHorizontalCapacityN(parsedSections[secName], sectionMinRadius[secName], lengthMm, cosX, sectionFy[secName], sectionE[secName]) : 0;
                shearCapY = (cosY > 0.25) ? SteelRhoMath.BraceHorizontalCapacityN(parsedSections[secName], sectionMinRadius[secName], lengthMm, cosY, sectionFy[secName], sectionE[secName]) : 0;
            }
            else if (isBeamClassified && !momentReleased)
            {
                // A moment beam puts its whole capacity into the plan direction it is more aligned
                // with; a tie goes to X.
                double plasticShear = SteelRhoMath.MomentBeamShearCapacityN(sectionZx[secName], sectionFy[secName], lx_mm);
                if (cosX >= cosY) shearCapX = plasticShear;
                else shearCapY = plasticShear;
            }

            // Members with zero capacity in both directions, such as released beams, are still
            // listed. EvaluateDirection filters them out per direction.
            result.Add(new RhoSteelMember {
                UniqueName = objNames[i], Label = string.IsNullOrEmpty(label) ? objNames[i] : label, Story = storyMapping ?? "", Section = secName,
                IsBrace = isBraceClassified, IsBeam = isBeamClassified, IsMomentReleased = momentReleased,
                DirCosX = cosX, DirCosY = cosY, ShearCapX = shearCapX, ShearCapY = shearCapY
            });
        }
        return result;
    }

    /// <summary>
    /// Returns the largest Ratio among rows whose case name starts with EX, EY, EQ or SP and whose
    /// item or case name contains the direction letter. The result never drops below 1.0, and an
    /// empty table or any exception returns 1.0.
    /// </summary>
    public static double ReadMaxTir(Etabs.Sdk.ControlContext ctx, string dir)
    {
        double maxTir = 1.0;
        try
        {
            Table t = ctx.Etabs.GetTable("Diaphragm Max Over Avg Drifts");
            if (t == null || t.RowCount == 0) return maxTir;
            for (int i = 0; i < t.RowCount; i++)
            {
                string lc = t.Get(i, "OutputCase");
                // The second column name is the fallback when OutputCase is empty.
                if (string.IsNullOrEmpty(lc)) lc = t.Get(i, "Load Case/Combo");
                string lcUpper = lc.Trim().ToUpperInvariant();

                if (lcUpper.StartsWith("EX") || lcUpper.StartsWith("EY") || lcUpper.StartsWith("EQ") || lcUpper.StartsWith("SP"))
                {
                    string item = t.Get(i, "Item").Trim().ToUpperInvariant();
                    // Matching is by substring, and any dir other than "X" is treated as Y. For
                    // example, case "EY1" with item "D1 X" still counts for X.
                    bool match = (dir == "X") ? (item.Contains("X") || lcUpper.Contains("X")) : (item.Contains("Y") || lcUpper.Contains("Y"));
                    if (match)
                    {
                        double ratio = t.GetNumber(i, "Ratio", 0);
                        if (ratio > maxTir) maxTir = ratio;
                    }
                }
            }
        }
        catch { }
        return maxTir;
    }

    /// <summary>
    /// Each call runs exactly one analysis and adds one to analysesRun. tirAfter is set on both
    /// branches.
    /// </summary>
    public static void RemoveAndRestoreTest(Etabs.Sdk.ControlContext ctx, cSapModel sap, RhoSteelMember m, string dir, out double tirAfter, ref int analysesRun)
    {
        // The model has to be unlocked before modifiers or releases can be changed.
        sap.SetModelIsLocked(false);
        if (m.IsBrace)
        {
            double[] initMod = new double[8];
            // The first six of the eight modifiers (area, shear areas, torsion, both inertias)
            // drop to 0.0001. The mass and weight modifiers at indices 6 and 7 keep their values.
            sap.FrameObj.GetModifiers(m.UniqueName, ref initMod);
            // The clone keeps initMod untouched for the restore after the analysis.
            double[] removedMod = (double[])initMod.Clone();
            for (int k=0; k<6; k++) removedMod[k] = 0.0001;
            
            sap.FrameObj.SetModifiers(m.UniqueName, ref removedMod, eItemType.Objects);
            sap.Analyze.RunAnalysis(); analysesRun++;
            SelectAllForOutput(sap);
            tirAfter = ReadMaxTir(ctx, dir);
            
            // The analysis locks the model, so it is unlocked again before the original modifiers
            // are written back.
            sap.SetModelIsLocked(false);
            sap.FrameObj.SetModifiers(m.UniqueName, ref initMod, eItemType.Objects);
        }
        else
        {
            bool[] IF = new bool[6], JF = new bool[6];
            double[] Ival = new double[6], Jval = new double[6];
            sap.FrameObj.GetReleases(m.UniqueName, ref IF, ref JF, ref Ival, ref Jval);
            
            bool[] newIF = (bool[])IF.Clone(), newJF = (bool[])JF.Clone();
            double[] newIval = (double[])Ival.Clone(), newJval = (double[])Jval.Clone();
            // M2 and M3 (indices 4 and 5) are released at both ends with zero partial-fixity
            // values, which pins the beam for this one run. Its other releases are kept.
            newIF[4] = newIF[5] = newJF[4] = newJF[5] = true;
            newIval[4] = newIval[5] = newJval[4] = newJval[5] = 0;

            sap.FrameObj.SetReleases(m.UniqueName, ref newIF, ref newJF, ref newIval, ref newJval, eItemType.Objects);
            sap.Analyze.RunAnalysis(); analysesRun++;
            SelectAllForOutput(sap);
            tirAfter = ReadMaxTir(ctx, dir);
            
            sap.SetModelIsLocked(false);
            // Writes back the arrays read before the change, restoring the beam's original end
            // conditions.
            sap.FrameObj.SetReleases(m.UniqueName, ref IF, ref JF, ref Ival, ref Jval, eItemType.Objects);
        }
    }

    /// <summary>
    /// All cases and combos are deselected, then every load case is selected by name, so combos
    /// stay deselected. Any exception is swallowed.
    /// </summary>
    public static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int nC = 0; string[] cNames = null;
            if (sap.LoadCases.GetNameList(ref nC, ref cNames) == 0 && cNames != null)
            {
                foreach (string c in cNames) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            }
        }
        catch { }
    }
}
