/*
 * Reads steel section properties and steel frame members, with their analysis force envelopes,
 * from an ETABS model through its API, and defines the result records used for connection design.
 * ReadSections builds a case-insensitive dictionary of sections. Geometry comes from the shape
 * getters, gaps are estimated from the area, and material strengths are cached per material name.
 * ReadSteelFramesAndForces needs that dictionary: it keeps frames whose section is steel and
 * classifies them as column, beam or brace by orientation. It then selects combos (or load cases)
 * for output and folds every force row into end, base and overall maxima. Both readers set the
 * present units to N, mm, C first, so lengths are mm, forces N and moments N·mm.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Holds the properties of one frame section, in mm, mm² and MPa as read under N_mm_C units; any
/// value the API did not supply keeps a default or an estimate from ReadSections.
/// </summary>
public class SteelSectionInfo
{
    public string Name;
    public string Material;
    public bool   IsSteel;
    /// <summary>
    /// ReadSections assigns one of BOX, PG, IPB, IPE, CHANNEL, ANGLE, PIPE or OTHER.
    /// </summary>
    public string Family;
    public double Depth;
    public double Width;
    /// <summary>
    /// For PIPE sections both Tf and Tw hold the wall thickness.
    /// </summary>
    public double Tf;
    public double Tw;
    public double Area;
    /// <summary>
    /// Taken from GetSectProps; Z33, Z22, R33 and R22 are estimated in ReadSections when the API
    /// leaves them at zero or below.
    /// </summary>
    public double I33, I22, S33, S22, Z33, Z22, R33, R22;
    public double Fy;   // MPa
    public double Fu;   // MPa — ultimate strength
    public double Ry;   // expected-yield factor
    public double E;    // MPa
}

/// <summary>
/// Holds one steel frame object with its global end coordinates (mm) and force maxima folded from
/// every selected result row; all force fields are unsigned magnitudes in N or N·mm.
/// </summary>
public class SteelFrameInfo
{
    public string UniqueName;
    public string SectionName;
    public string Story;
    public string Point1, Point2;
    public double X1, Y1, Z1, X2, Y2, Z2;
    public double AngleDeg;
    public double Length;
    /// <summary>
    /// Each returned frame has exactly one of these flags set, because unclassified frames are
    /// skipped and the three tests exclude each other.
    /// </summary>
    public bool   IsColumn, IsBeam, IsBrace;
    /// <summary>
    /// Copied from release arrays indices 4 and 5 at each end, only when both arrays hold at least
    /// six entries; otherwise all stay false.
    /// </summary>
    public bool   ReleaseM3Start, ReleaseM3End, ReleaseM2Start, ReleaseM2End;
    /// <summary>
    /// Compression is read from negative P, so a P of -250000 gives 250000 here, and tension from
    /// positive P.
    /// </summary>
    public double MaxAxialCompN;
    public double MaxAxialTensN;
    /// <summary>
    /// Smallest compression magnitude over all rows; a tension row counts as zero compression, so
    /// any tension row drives this to 0.
    /// </summary>
    public double MinAxialCompN;
    /// <summary>
    /// Start and End maxima come only from rows whose station lies within the end tolerance of that
    /// end; the plain Max fields cover every row.
    /// </summary>
    public double MaxV2StartN, MaxV2EndN, MaxV2N;
    public double MaxV3N;
    public double MaxM3StartNmm, MaxM3EndNmm, MaxM3Nmm;
    public double MaxM2StartNmm, MaxM2EndNmm, MaxM2Nmm;
    /// <summary>
    /// Base fields are filled only for columns, from rows at the lower end.
    /// </summary>
    public double BasePuCompN;
    public double BasePuTensN;
    public double BaseMinCompN;
    public double BaseMu3Nmm;
    public double BaseMu2Nmm;
    /// <summary>
    /// Largest per-row resultant of V2 and V3, e.g. V2 30000 and V3 40000 give 50000.
    /// </summary>
    public double BaseVuN;
}

/// <summary>
/// Record for one designed moment connection; the unit suffixes in field names (Kn, KnM, Mm) give
/// each value's unit.
/// </summary>
public class MomentConnectionResult
{
    public string Id;
    public string Story;
    public string JointId;
    public double X, Y, Z;
    public string Direction;
    public string BeamUniqueName;
    public string BeamSection;
    public string ColumnUniqueName;
    public string ColumnSection;
    public string ColumnFamily;
    public string ConnectionType;
    public double Cpr;
    public double MprKnM;
    public double MfKnM;
    public double VuKn;
    public double FlangeForceKn;
    public double TopPlateWidthMm;
    public double TopPlateLengthMm;
    public double TopPlateThicknessMm;
    public double BotPlateWidthMm;
    public double BotPlateLengthMm;
    public double BotPlateThicknessMm;
    public bool   BfpEnabled;
    public int    BfpBoltCountPerFlange;
    public double BfpBoltDiaMm;
    public string BfpBoltGrade;
    public double BfpBoltPitchMm;
    public double BfpBoltEdgeMm;
    public string BfpGoverningMode;
    public bool   WufwEnabled;
    public double WeldAccessHoleHeightMm;
    public double WeldAccessHoleLengthMm;
    public bool   WeldAccessHoleOk;
    public bool   RbsEnabled;
    public double RbsAMm;
    public double RbsBMm;
    public double RbsCMm;
    public double RbsRadiusMm;
    public bool   EndPlateEnabled;
    public string EndPlateConfig;
    public double EndPlateWidthMm;
    public double EndPlateHeightMm;
    public double EndPlateThicknessMm;
    public int    EndPlateBoltCount;
    public double EndPlateBoltDiaMm;
    public string EndPlateBoltGrade;
    public bool   ThroughDiaphragmEnabled;
    public double DiaphragmThicknessMm;
    public double DiaphragmExtensionMm;
    public double WebPlateHeightMm;
    public double WebPlateWidthMm;
    public double WebPlateThicknessMm;
    public int    WebBoltCount;
    public double WebBoltDiaMm;
    public string WebBoltGrade;
    public string FlangeWeldType;
    public double FlangeWeldSizeMm;
    public double WebWeldSizeMm;
    public double ContinuityPlateMm;
    public double DoublerPlateMm;
    public double DCR;
    public bool   Passed;
    public string Note;
}

/// <summary>
/// Record for one designed simple (shear) connection; the PhiRn fields hold one value per limit
/// state and GoverningMode names the one chosen.
/// </summary>
public class SimpleConnectionResult
{
    public string Id;
    public string Story;
    public string JointId;
    public double X, Y, Z;
    public string BeamUniqueName;
    public string BeamSection;
    public string SupportType;
    public string SupportSection;
    public string ConnectionType;
    public double VuKn;
    public double PlateHeightMm;
    public double PlateWidthMm;
    public double PlateThicknessMm;
    public string AngleSection;
    public double SeatBearingLengthMm;
    public double SeatPlateThicknessMm;
    public double StiffenerThicknessMm;
    public double StiffenerHeightMm;
    public int    BoltCount;
    public double BoltDiaMm;
    public string BoltGrade;
    public double BoltPitchMm;
    public double EdgeDistMm;
    public double WeldSizeMm;
    public double PhiRnBoltShearKn;
    public double PhiRnBearingKn;
    public double PhiRnBlockShearKn;
    public double PhiRnPlateYieldKn;
    public double PhiRnPlateRuptureKn;
    public double PhiRnWeldKn;
    public string GoverningMode;
    public double DCR;
    public bool   Passed;
    public string Note;
}

/// <summary>
/// Record for one brace gusset plate design, with demands in kN and plate sizes in mm.
/// </summary>
public class GussetPlateResult
{
    public string Id;
    public string Story;
    public string JointId;
    public double X, Y, Z;
    public string BraceUniqueName;
    public string BraceSection;
    public double BraceAngleDeg;
    public string ConnectionCategory;
    public string ConnectionCategoryFa;
    public double EbfStiffenerThicknessMm;
    public string SplicePlateSummary;
    public double PuDemandKn;
    public double TexpKn;
    public double PcrExpKn;
    public double GussetThicknessMm;
    public double GussetWidthMm;
    public double GussetHeightMm;
    public double WhitmoreWidthMm;
    public double ThorntonPhiPnKn;
    public double Clearance2tMm;
    public double BraceWeldLengthMm;
    public double BraceWeldSizeMm;
    public double InterfaceWeldSizeMm;
    public double DCR;
    public bool   Passed;
    public string Note;
}

/// <summary>
/// Record for one column base plate design, with forces in kN, moments in kN·m and sizes in mm.
/// </summary>
public class BasePlateResult
{
    public string Id;
    public string Tag;
    public string JointId;
    public double X, Y, Z;
    public string ColumnUniqueName;
    public string ColumnSection;
    public string ColumnFamily;
    public double PuCompKn;
    public double PuTensKn;
    public double Mu3KnM;
    public double Mu2KnM;
    public double VuKn;
    public double PlateWidthBMm;
    public double PlateLengthNMm;
    public double PlateThicknessMm;
    public double BearingStressMPa;
    public double PhiFpMaxMPa;
    public int    AnchorCount;
    public double AnchorDiaMm;
    public string AnchorGrade;
    public string AnchorBoltType;
    public double AnchorEmbedMm;
    public double AnchorTensionPerBoltKn;
    public double A2OverA1Used;
    public int    StiffenerCount;
    public double StiffenerThicknessMm;
    public double StiffenerHeightMm;
    public bool   NeedsShearKey;
    public string ShearKeySection;
    public double ShearKeyDepthMm;
    public double DCR;
    public bool   Passed;
    public string Label;
    public string Note;
}

/// <summary>
/// Record for one column splice between a lower and an upper column.
/// </summary>
public class ColumnSpliceResult
{
    public string Id;
    public string Story;
    public string JointId;
    public double X, Y, Z;
    public string LowerColumnUniqueName;
    public string LowerSection;
    public string UpperColumnUniqueName;
    public string UpperSection;
    public bool   SectionChanged;
    public double TuOmegaKn;
    public double VuKn;
    public double MuKnM;
    public string SpliceType;
    public double FlangePlateWidthMm;
    public double FlangePlateLengthMm;
    public double FlangePlateThicknessMm;
    public double FillerPlateThicknessMm;
    public double WebPlateHeightMm;
    public double WebPlateThicknessMm;
    public double WeldSizeMm;
    public int    BoltCountPerSide;
    public double BoltDiaMm;
    public string GrooveWeldType;
    public string BackingBarSpec;
    public double DCR;
    public bool   Passed;
    public string Note;
}

/// <summary>
/// Collects every connection result; the five lists start empty, never null, so FailedCount can
/// scan them at once.
/// </summary>
public class ConnectionDesignSummary
{
    public List<MomentConnectionResult>  MomentConnections = new List<MomentConnectionResult>();
    public List<SimpleConnectionResult>  SimpleConnections = new List<SimpleConnectionResult>();
    public List<GussetPlateResult>       GussetPlates      = new List<GussetPlateResult>();
    public List<BasePlateResult>         BasePlates        = new List<BasePlateResult>();
    public List<ColumnSpliceResult>      ColumnSplices     = new List<ColumnSpliceResult>();
    public string ModelFile;

    /// <summary>
    /// Recomputed on each read by scanning all five lists and counting entries whose Passed is
    /// false.
    /// </summary>
    public int FailedCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < MomentConnections.Count; i++)
                if (!MomentConnections[i].Passed) n++;
            for (int i = 0; i < SimpleConnections.Count; i++)
                if (!SimpleConnections[i].Passed) n++;
            for (int i = 0; i < GussetPlates.Count; i++)
                if (!GussetPlates[i].Passed) n++;
            for (int i = 0; i < BasePlates.Count; i++)
                if (!BasePlates[i].Passed) n++;
            for (int i = 0; i < ColumnSplices.Count; i++)
                if (!ColumnSplices[i].Passed) n++;
            return n;
        }
    }
}

public static class ModelReader
{
    /// <summary>
    /// Rounds each coordinate to the nearest 10 model units and joins them with underscores, so
    /// nearby points share a key: (1234.9, 0, 3004) gives 123.49, 0, 300.4 and the key "123_0_300".
    /// </summary>
    public static string MakeJointKey(double x, double y, double z)
    {
        // Math.Round rounds midpoints to even, so 1235 gives 124 but 1225 gives 122; points either
        // side of a boundary, like 1244 and 1246, get different keys.
        long xi = (long)Math.Round(x / 10.0);
        long yi = (long)Math.Round(y / 10.0);
        long zi = (long)Math.Round(z / 10.0);
        // Invariant culture keeps the digits and minus sign the same whatever the machine's
        // locale.
        return xi.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" +
               yi.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" +
               zi.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps a material name to an expected-yield factor; null or blank names return defaultRy.
    /// </summary>
    public static double ResolveRy(string materialName, double defaultRy)
    {
        if (string.IsNullOrWhiteSpace(materialName)) return defaultRy;
        // Uppercasing and stripping spaces, hyphens and underscores lets "st-37" and "S 235"
        // match; the first matching test wins, so order matters.
        string m = materialName.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");

        if (m.Contains("ST37") || m.Contains("S235")) return 1.2;
        if (m.Contains("ST52") || m.Contains("S355")) return 1.15;
        if (m.Contains("A36")) return 1.5;
        if (m.Contains("A992") || m.Contains("A572")) return 1.1;

        return defaultRy;
    }

    /// <summary>
    /// Returns one SteelSectionInfo per frame section name, keyed case-insensitively so frame
    /// section names from GetAllFrames match regardless of case.
    /// </summary>
    public static Dictionary<string, SteelSectionInfo> ReadSections(ETABSv1.cSapModel sap, double defaultRy)
    {
        Dictionary<string, SteelSectionInfo> sections = new Dictionary<string, SteelSectionInfo>(
            StringComparer.OrdinalIgnoreCase);

        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

        // All five caches are written together when a material is first seen, so the lookups in
        // the cached branch always find their key.
        Dictionary<string, bool> isSteelCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> materialFyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> materialFuCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> materialRyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> materialECache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        int numSec = 0;
        string[] secNames = null;
        int ret = sap.PropFrame.GetNameList(ref numSec, ref secNames);
        // On a failed or empty name list the empty dictionary is returned and no sections are
        // read.
        if (ret != 0 || numSec <= 0 || secNames == null) return sections;

        for (int s = 0; s < numSec; s++)
        {
            string name = secNames[s];
            if (string.IsNullOrWhiteSpace(name)) continue;

            // These defaults match the local fy, fu, ry and eMod below, which overwrite them at
            // the end of the loop.
            SteelSectionInfo info = new SteelSectionInfo
            {
                Name = name,
                E = 200000.0,
                Fy = 240.0,
                Fu = 370.0,
                Ry = defaultRy,
            };

            double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            ret = sap.PropFrame.GetSectProps(name,
                ref area, ref as2, ref as3, ref torsion, ref i22, ref i33,
                ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);
            // If GetSectProps fails the properties stay zero, and the estimates further down fill
            // only some of them.
            if (ret == 0)
            {
                info.Area = area;
                info.I33 = i33;
                info.I22 = i22;
                info.S33 = s33;
                info.S22 = s22;
                info.Z33 = z33;
                info.Z22 = z22;
                info.R33 = r33;
                info.R22 = r22;
            }

            string shape;
            string materialName;
            double fd = 0, ftfk = 0, fwidth = 0, ftw = 0, fcr = 0, fsr = 0;
            int fcolor = 0;
            string fnotes = "", fguid = "";
            shape = "";

            materialName = "";
            // The shape getters below also take materialName by ref, so the name stored later is
            // whatever they leave in it.
            ret = sap.PropFrame.GetMaterial(name, ref materialName);
            if (ret != 0) materialName = "";

            // Shape getters are tried in order tube, I, channel, angle, pipe, and the first one
            // that returns 0 supplies the geometry.
            if (sap.PropFrame.GetTube(name, ref shape, ref materialName,
                    ref fd, ref fwidth, ref ftfk, ref ftw, ref fcolor, ref fnotes, ref fguid) == 0)
            {
                info.Family = "BOX";
                info.Depth = fd; info.Width = fwidth; info.Tf = ftfk; info.Tw = ftw;
            }
            else if (sap.PropFrame.GetISection(name, ref shape, ref materialName,
                    ref fd, ref fwidth, ref ftfk, ref ftw, ref fcr, ref fsr, ref fcolor, ref fnotes, ref fguid) == 0)
            {
                info.Depth = fd; info.Width = fwidth; info.Tf = ftfk; info.Tw = ftw;
                // Because && binds tighter than ||, the width-to-depth test runs only when both
                // are positive: width 300 and depth 300 give 1.0 and IPB, width 150 and depth 300
                // give 0.5 and IPE.
                String up = name.ToUpperInvariant();
                if (up.Contains("PG") || up.StartsWith("PLATE")) info.Family = "PG";
                else if (up.Contains("IPB") || up.Contains("HEB") || up.Contains("HEA") ||
                         fwidth > 0 && fd > 0 && fwidth / fd >= 0.75) info.Family = "IPB";
                else info.Family = "IPE";
            }
            else if (sap.PropFrame.GetChannel(name, ref shape, ref materialName,
                    ref fd, ref fwidth, ref ftfk, ref ftw, ref fcolor, ref fnotes, ref fguid) == 0)
            {
                info.Family = "CHANNEL";
                info.Depth = fd; info.Width = fwidth; info.Tf = ftfk; info.Tw = ftw;
            }
            else if (sap.PropFrame.GetAngle(name, ref shape, ref materialName,
                    ref fd, ref fwidth, ref ftfk, ref ftw, ref fcolor, ref fnotes, ref fguid) == 0)
            {
                info.Family = "ANGLE";
                info.Depth = fd; info.Width = fwidth; info.Tf = ftfk; info.Tw = ftw;
            }
            else if (sap.PropFrame.GetPipe(name, ref shape, ref materialName,
                    ref fd, ref ftw, ref fcolor, ref fnotes, ref fguid) == 0)
            {
                info.Family = "PIPE";
                // Pipe getters give a diameter and a wall thickness only, so the diameter fills
                // both Depth and Width.
                info.Depth = fd; info.Width = fd; info.Tf = ftw; info.Tw = ftw;
            }
            else
            {
                // No getter succeeded, so the family is guessed from the name alone; a name
                // starting with L becomes ANGLE, and here PG maps to IPE, not PG.
                string up = name.ToUpperInvariant();
                if (up.Contains("BOX") || up.Contains("TUBE") || up.Contains("HSS")) info.Family = "BOX";
                else if (up.Contains("UNP") || up.Contains("UPN") || up.Contains("CHAN")) info.Family = "CHANNEL";
                else if (up.Contains("2L") || up.StartsWith("L")) info.Family = "ANGLE";
                else if (up.Contains("IPB") || up.Contains("HEB")) info.Family = "IPB";
                else if (up.Contains("IPE") || up.Contains("PG")) info.Family = "IPE";
                else info.Family = "OTHER";
            }

            // Estimates missing geometry from area: A = 10000 mm² gives sqrt(40000) = 200, so
            // depth 200, width 110, Tf 9 and Tw 6; A = 5000 gives 141.4, rounded to 140, and the
            // floor of 140 holds.
            if (info.Depth <= 0 && info.Area > 0)
            {
                info.Depth = Math.Max(140, Math.Round(Math.Sqrt(info.Area * 4.0) / 10.0) * 10.0);
                info.Width = info.Family == "BOX" ? info.Depth : info.Depth * 0.55;
                info.Tf = Math.Max(8.0, info.Depth * 0.045);
                info.Tw = Math.Max(6.0, info.Depth * 0.03);
            }
            // Plastic moduli are estimated only when missing, e.g. A = 10000 and depth 200 give
            // Z33 = 700000 mm³.
            if (info.Z33 <= 0 && info.Depth > 0 && info.Area > 0)
                info.Z33 = info.Area * info.Depth * 0.35;
            if (info.Z22 <= 0 && info.Width > 0 && info.Area > 0)
                info.Z22 = info.Area * info.Width * 0.25;
            // Radius of gyration is sqrt(I/A), computed only when the API gave none and both
            // inputs are positive.
            if (info.R22 <= 0 && info.Area > 0 && info.I22 > 0)
                info.R22 = Math.Sqrt(info.I22 / info.Area);
            if (info.R33 <= 0 && info.Area > 0 && info.I33 > 0)
                info.R33 = Math.Sqrt(info.I33 / info.Area);

            info.Material = materialName ?? "";
            bool isSteel = false;
            double fy = 240.0, fu = 370.0, ry = defaultRy, eMod = 200000.0;

            // A blank material name leaves isSteel false and the defaults in place, so
            // ReadSteelFramesAndForces later skips frames with that section.
            if (!string.IsNullOrWhiteSpace(info.Material))
            {
                if (!isSteelCache.TryGetValue(info.Material, out isSteel))
                {
                    ETABSv1.eMatType matType = ETABSv1.eMatType.NoDesign;
                    int color = 0;
                    string notes = "";
                    string guid = "";
                    ret = sap.PropMaterial.GetMaterial(info.Material, ref matType, ref color, ref notes, ref guid);
                    // A material counts as steel only when GetMaterial succeeds and reports the
                    // Steel type.
                    isSteel = ret == 0 && matType == ETABSv1.eMatType.Steel;
                    isSteelCache[info.Material] = isSteel;

                    double mFy = 240.0, mFu = 370.0, mR = 0.0, meH = 0.0, eHin = 0.0, eHk = 0.0, eDmd = 0.0, eHmd = 0.0;
                    int gr = 0, cls = 0;
                    // Values are accepted only when the call succeeds and Fy exceeds 50 MPa.
                    if (sap.PropMaterial.GetOSteel_1(info.Material, ref mFy, ref mFu, ref mR, ref meH,
                            ref gr, ref cls, ref eHin, ref eHk, ref eDmd, ref eHmd) == 0
                        && mFy > 50.0)
                    {
                        fy = mFy;
                        // When the returned Fu is not above Fy, Fu falls back to 510 for Fy of 300
                        // or more, otherwise 370.
                        fu = mFu > mFy ? mFu : (mFy >= 300.0 ? 510.0 : 370.0);
                        // The ratio mR/mFy is used only inside 1.05 to 1.6: mFy 240 and mR 288
                        // give 1.2, while mR 480 gives 2.0 and falls back to ResolveRy.
                        ry = (mR > mFy && mR / mFy >= 1.05 && mR / mFy <= 1.6) ? (mR / mFy) : ResolveRy(info.Material, defaultRy);
                    }
                    else
                    {
                        ry = ResolveRy(info.Material, defaultRy);
                    }

                    double mE = 0, mU = 0, mT = 0, mG = 0;
                    // Elastic modulus is accepted only above 10000 MPa, otherwise 200000 stays.
                    if (sap.PropMaterial.GetMPIsotropic(info.Material, ref mE, ref mU, ref mT, ref mG, 0.0) == 0
                        && mE > 10000.0)
                    {
                        eMod = mE;
                    }

                    materialFyCache[info.Material] = fy;
                    materialFuCache[info.Material] = fu;
                    materialRyCache[info.Material] = ry;
                    materialECache[info.Material] = eMod;
                }
                else
                {
                    fy = materialFyCache[info.Material];
                    fu = materialFuCache[info.Material];
                    ry = materialRyCache[info.Material];
                    eMod = materialECache[info.Material];
                }
            }

            info.IsSteel = isSteel;
            info.Fy = fy;
            info.Fu = fu;
            info.Ry = ry;
            info.E = eMod;

            // A later name that differs only in case overwrites an earlier entry in the
            // case-insensitive dictionary.
            sections[name] = info;
        }
        return sections;
    }

    /// <summary>
    /// Needs the dictionary from ReadSections; sets units, then collects frames and reads force
    /// results, so result rows are in N and N·mm.
    /// </summary>
    public static List<SteelFrameInfo> ReadSteelFramesAndForces(ETABSv1.cSapModel sap,
        Dictionary<string, SteelSectionInfo> sections)
    {
        List<SteelFrameInfo> frames = new List<SteelFrameInfo>();
        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

        int nAll = 0;
        string[] allNames = null, allSecs = null, allStories = null, allP1 = null, allP2 = null;
        double[] pX1 = null, pY1 = null, pZ1 = null, pX2 = null, pY2 = null, pZ2 = null;
        double[] ang = null, off1X = null, off2X = null;
        double[] off1Y = null, off2Y = null, off1Z = null, off2Z = null;
        int[] cardinal = null;

        int retAll = sap.FrameObj.GetAllFrames(ref nAll,
            ref allNames, ref allSecs, ref allStories, ref allP1, ref allP2,
            ref pX1, ref pY1, ref pZ1, ref pX2, ref pY2, ref pZ2,
            ref ang, ref off1X, ref off2X, ref off1Y, ref off2Y, ref off1Z, ref off2Z,
            ref cardinal,
            "Global"
        );
        if (retAll != 0 || nAll <= 0) return frames;

        for (int i = 0; i < nAll; i++)
        {
            string secName = allSecs[i];
            SteelSectionInfo steel;
            // Frames whose section is absent from the dictionary or not steel are skipped.
            if (!sections.TryGetValue(secName, out steel)) continue;
            if (!steel.IsSteel) continue;

            double dxi = pX2[i] - pX1[i];
            double dyi = pY2[i] - pY1[i];
            double dzi = pZ2[i] - pZ1[i];
            double Lfi = Math.Sqrt(dxi * dxi + dyi * dyi + dzi * dzi);
            // Frames shorter than 100 mm are dropped before classification.
            if (Lfi < 100.0) continue;

            double hLen = Math.Sqrt(dxi * dxi + dyi * dyi);
            // With dx 3000 and dz 3000 the length is 4243 and |dz| is 0.71 of it, neither column
            // (over 0.90) nor beam (under 0.15), so the frame is a brace.
            bool isColumnFrame = Math.Abs(dzi) > 0.90 * Lfi;
            bool isBeamFrame   = Math.Abs(dzi) < 0.15 * Lfi && hLen > 300.0;
            bool isBraceFrame  = !isColumnFrame && !isBeamFrame && Math.Abs(dzi) >= 0.15 * Lfi && hLen >= 150.0;
            // Frames that fit no class, such as short steep members with horizontal length under
            // 150 mm, are not returned.
            if (!isColumnFrame && !isBeamFrame && !isBraceFrame) continue;

            SteelFrameInfo sfi = new SteelFrameInfo
            {
                UniqueName = allNames[i],
                SectionName = allSecs[i],
                Story = allStories[i] ?? "",
                Point1 = allP1[i] ?? "",
                Point2 = allP2[i] ?? "",
                X1 = pX1[i], Y1 = pY1[i], Z1 = pZ1[i],
                X2 = pX2[i], Y2 = pY2[i], Z2 = pZ2[i],
                AngleDeg = ang[i],
                Length = Lfi,
                IsColumn = isColumnFrame,
                IsBeam = isBeamFrame,
                IsBrace = isBraceFrame,
                MinAxialCompN = double.MaxValue,
                BaseMinCompN  = double.MaxValue,
            };

            bool[] fRel = null;
            bool[] fRelEnd = null;
            double[] fStartVal = null, fEndVal = null;
            if (sap.FrameObj.GetReleases(allNames[i], ref fRel, ref fRelEnd, ref fStartVal, ref fEndVal) == 0)
            {
                if (fRel != null && fRel.Length >= 6 && fRelEnd != null && fRelEnd.Length >= 6)
                {
                    sfi.ReleaseM2Start = fRel[4];
                    sfi.ReleaseM3Start = fRel[5];
                    sfi.ReleaseM2End = fRelEnd[4];
                    sfi.ReleaseM3End = fRelEnd[5];
                }
            }

            frames.Add(sfi);
        }

        // Output is cleared, then every combo is selected, or every load case only when no combo
        // exists, so the envelopes cover all of them.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        int nCombos = 0;
        string[] comboNames = null;
        int retCombo = sap.RespCombo.GetNameList(ref nCombos, ref comboNames);
        if (retCombo == 0 && nCombos > 0 && comboNames != null)
        {
            for (int c = 0; c < nCombos; c++)
                sap.Results.Setup.SetComboSelectedForOutput(comboNames[c], true);
        }
        else
        {
            int nLoadCases = 0;
            string[] loadCaseNames = null;
            int retCases = sap.LoadCases.GetNameList(ref nLoadCases, ref loadCaseNames);
            if (retCases == 0 && nLoadCases > 0 && loadCaseNames != null)
            {
                for (int c = 0; c < nLoadCases; c++)
                    sap.Results.Setup.SetCaseSelectedForOutput(loadCaseNames[c], true);
            }
        }

        for (int i = 0; i < frames.Count; i++)
        {
            SteelFrameInfo sf = frames[i];
            int nResults = 0;
            string[] obj = null;
            double[] objSta = null;
            string[] elm = null;
            double[] elmSta = null;
            string[] loadCase = null;
            string[] stepType = null;
            double[] stepNum = null;
            double[] P = null;
            double[] V2 = null;
            double[] V3 = null;
            double[] T = null;
            double[] M2 = null;
            double[] M3 = null;

            int retForce = sap.Results.FrameForce(sf.UniqueName,
                ETABSv1.eItemTypeElm.ObjectElm,
                ref nResults, ref obj, ref objSta, ref elm, ref elmSta, ref loadCase,
                ref stepType, ref stepNum, ref P, ref V2, ref V3, ref T, ref M2, ref M3);
            // With no results the minimum fields are reset to 0 and all maxima stay at 0.
            if (retForce != 0 || nResults <= 0)
            {
                sf.MinAxialCompN = 0.0;
                sf.BaseMinCompN = 0.0;
                continue;
            }

            // The base is the lower end, end 1 when Z1 <= Z2; the end tolerance is max(50, 8% of
            // length), e.g. 280 mm for a 3500 mm column.
            bool baseIsEnd1 = (sf.Z1 <= sf.Z2);
            double baseTol = Math.Max(50.0, 0.08 * sf.Length);

            for (int r = 0; r < nResults; r++)
            {
                double Pr  = P[r];
                double absV2 = Math.Abs(V2[r]);
                double absV3 = Math.Abs(V3[r]);
                double absM2 = Math.Abs(M2[r]);
                double absM3 = Math.Abs(M3[r]);
                // A null station array puts every row at station 0, so every row counts as near
                // the start.
                double objStation = objSta != null ? objSta[r] : 0.0;

                double compMag = Pr < 0 ? -Pr : 0.0;
                double tensMag = Pr > 0 ? Pr : 0.0;

                if (compMag > sf.MaxAxialCompN) sf.MaxAxialCompN = compMag;
                if (tensMag > sf.MaxAxialTensN) sf.MaxAxialTensN = tensMag;
                if (compMag < sf.MinAxialCompN) sf.MinAxialCompN = compMag;

                if (absV2 > sf.MaxV2N) sf.MaxV2N = absV2;
                if (absV3 > sf.MaxV3N) sf.MaxV3N = absV3;
                if (absM2 > sf.MaxM2Nmm) sf.MaxM2Nmm = absM2;
                if (absM3 > sf.MaxM3Nmm) sf.MaxM3Nmm = absM3;

                bool nearStart = (objStation <= baseTol);
                bool nearEnd   = (objStation >= sf.Length - baseTol);

                if (nearStart)
                {
                    if (absV2 > sf.MaxV2StartN) sf.MaxV2StartN = absV2;
                    if (absM3 > sf.MaxM3StartNmm) sf.MaxM3StartNmm = absM3;
                    if (absM2 > sf.MaxM2StartNmm) sf.MaxM2StartNmm = absM2;
                }
                if (nearEnd)
                {
                    if (absV2 > sf.MaxV2EndN) sf.MaxV2EndN = absV2;
                    if (absM3 > sf.MaxM3EndNmm) sf.MaxM3EndNmm = absM3;
                    if (absM2 > sf.MaxM2EndNmm) sf.MaxM2EndNmm = absM2;
                }

                if (sf.IsColumn)
                {
                    // The base end decides which end's rows feed the Base fields.
                    bool baseResult = baseIsEnd1 ? nearStart : nearEnd;
                    if (baseResult)
                    {
                        if (compMag > sf.BasePuCompN) sf.BasePuCompN = compMag;
                        if (tensMag > sf.BasePuTensN) sf.BasePuTensN = tensMag;
                        if (compMag < sf.BaseMinCompN) sf.BaseMinCompN = compMag;
                        if (absM3 > sf.BaseMu3Nmm) sf.BaseMu3Nmm = absM3;
                        if (absM2 > sf.BaseMu2Nmm) sf.BaseMu2Nmm = absM2;
                        double bv = Math.Sqrt(absV2 * absV2 + absV3 * absV3);
                        if (bv > sf.BaseVuN) sf.BaseVuN = bv;
                    }
                }
            }

            // The sentinel stays when no row lowered it, as for beams and braces whose Base fields
            // never update, so it is reset to 0.
            if (sf.MinAxialCompN == double.MaxValue) sf.MinAxialCompN = 0.0;
            if (sf.BaseMinCompN == double.MaxValue) sf.BaseMinCompN = 0.0;
        }

        return frames;
    }
}
