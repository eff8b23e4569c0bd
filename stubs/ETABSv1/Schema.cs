// Stand-in for the ETABS API: ETABS table names and their fields, used when the stand-in creates a table.
using System;
using System.Collections.Generic;

namespace ETABSv1
{
    internal static class Schema
    {
        // ---- stories and geometry
        public const string Stories = "Story Definitions";
        public const string TowerBase = "Tower and Base Story Definitions";
        public const string Grids = "Grid Definitions - Grid Lines";
        public const string Points = "Point Object Connectivity";
        public const string Beams = "Beam Object Connectivity";
        public const string Columns = "Column Object Connectivity";
        public const string Braces = "Brace Object Connectivity";
        public const string Floors = "Floor Object Connectivity";
        public const string Walls = "Wall Object Connectivity";

        // ---- frame assignments
        public const string FrameSections = "Frame Assignments - Section Properties";
        public const string FrameSummary = "Frame Assignments - Summary";
        public const string FrameLocalAxes = "Frame Assignments - Local Axes";
        public const string FrameReleases = "Frame Assignments - Releases and Partial Fixity";
        public const string FrameOffsets = "Frame Assignments - End Length Offsets";
        public const string FrameModifiers = "Frame Assignments - Property Modifiers";
        public const string FramePiers = "Frame Assignments - Pier Labels";
        public const string FrameSpandrels = "Frame Assignments - Spandrel Labels";
        public const string FrameLoadsDist = "Frame Loads - Distributed";
        public const string FrameLoadsPoint = "Frame Loads - Point";

        // ---- area and joint assignments
        public const string AreaSections = "Area Assignments - Section Properties";
        public const string AreaPiers = "Area Assignments - Pier Labels";
        public const string AreaSpandrels = "Area Assignments - Spandrel Labels";
        public const string AreaDiaphragms = "Area Assignments - Diaphragms";
        public const string AreaLocalAxes = "Area Assignments - Local Axes";
        public const string AreaOpenings = "Area Assignments - Openings";
        public const string AreaModifiers = "Area Assignments - Stiffness Modifiers";
        public const string AreaLoadsUniform = "Area Load Assignments - Uniform";
        public const string JointRestraints = "Joint Assignments - Restraints";
        public const string JointDiaphragms = "Joint Assignments - Diaphragms";
        public const string JointLoadsForce = "Joint Loads Assignments - Force";

        // ---- materials and sections
        public const string MatGeneral = "Material Properties - General";
        public const string MatMech = "Material Properties - Basic Mechanical Properties";
        public const string MatSteel = "Material Properties - Steel Data";
        public const string MatConcrete = "Material Properties - Concrete Data";
        public const string MatRebar = "Material Properties - Rebar Data";
        public const string MassSource = "Mass Source Definition";
        public const string FrameSecPrefix = "Frame Section Property Definitions - ";
        public const string SecI = "Frame Section Property Definitions - Steel I/Wide Flange";
        public const string SecTube = "Frame Section Property Definitions - Steel Box/Tube";
        public const string SecPipe = "Frame Section Property Definitions - Steel Pipe";
        public const string SecSteelRect = "Frame Section Property Definitions - Steel Rectangular";
        public const string SecSteelCircle = "Frame Section Property Definitions - Steel Circle";
        public const string SecConcRect = "Frame Section Property Definitions - Concrete Rectangular";
        public const string SecConcCircle = "Frame Section Property Definitions - Concrete Circle";
        public const string SecGeneral = "Frame Section Property Definitions - General";
        public const string SecBeamRebar = "Frame Section Property Definitions - Concrete Beam Reinforcing";
        public const string SecColumnRebar = "Frame Section Property Definitions - Concrete Column Reinforcing";
        public const string SlabProps = "Area Section Property Definitions - Slab";
        public const string DeckProps = "Area Section Property Definitions - Deck";
        public const string WallProps = "Wall Property Definitions - Specified";

        // ---- labels, diaphragms, loads, design
        public const string Diaphragms = "Diaphragm Definitions";
        public const string PierLabels = "Pier Label Definitions";
        public const string SpandrelLabels = "Spandrel Label Definitions";
        public const string LoadPatterns = "Load Pattern Definitions";
        public const string CasesSummary = "Load Case Definitions - Summary";
        public const string CasesStatic = "Load Case Definitions - Linear Static";
        public const string CasesModal = "Modal Case Definitions - Eigen";
        public const string CasesRS = "Load Case Definitions - Response Spectrum";
        public const string Combos = "Load Combination Definitions";
        public const string SteelPrefs = "Steel Frame Design Preferences";
        public const string ConcretePrefs = "Concrete Frame Design Preferences";

        static readonly string[] SecProps = { "Area", "J", "I33", "I22", "As2", "As3", "S33", "S22", "Z33", "Z22", "R33", "R22" };

        static string[] Sec(params string[] dims)
        {
            var l = new List<string> { "Name", "Material", "FromFile" };
            l.AddRange(dims); l.AddRange(SecProps); l.AddRange(new[] { "Color", "GUID", "Notes" });
            return l.ToArray();
        }

        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Stories, new[] { "Tower", "Story", "Height", "MasterStory", "SimilarTo", "SpliceStory", "SpliceHeight", "Color", "GUID" } },
            { TowerBase, new[] { "Tower", "BSName", "BSElev" } },
            { Grids, new[] { "Name", "LineType", "ID", "Ordinate", "BubbleLoc", "Visible" } },
            { Points, new[] { "UniqueName", "Story", "PointBay", "IsAuto", "X", "Y", "Z", "GUID" } },
            { Beams, new[] { "UniqueName", "Story", "BeamBay", "UniquePtI", "UniquePtJ", "Length", "GUID" } },
            { Columns, new[] { "UniqueName", "Story", "ColumnBay", "UniquePtI", "UniquePtJ", "Length", "GUID" } },
            { Braces, new[] { "UniqueName", "Story", "BraceBay", "UniquePtI", "UniquePtJ", "Length", "GUID" } },
            { Floors, new[] { "UniqueName", "Story", "FloorBay", "NumOfPts", "UniquePt1", "UniquePt2", "UniquePt3", "UniquePt4", "GUID" } },
            { Walls, new[] { "UniqueName", "Story", "WallBay", "UniquePt1", "UniquePt2", "UniquePt3", "UniquePt4", "NumOfPts", "GUID" } },

            { FrameSections, new[] { "Story", "Label", "UniqueName", "Shape", "Auto Select List", "Section Property" } },
            { FrameSummary, new[] { "Story", "Label", "UniqueName", "Design Type", "Length", "Analysis Section", "Design Section", "AxisAngle" } },
            { FrameLocalAxes, new[] { "Story", "Label", "UniqueName", "Angle" } },
            { FrameReleases, new[] { "Story", "Label", "UniqueName", "PI", "V2I", "V3I", "TI", "M2I", "M3I", "PJ", "V2J", "V3J", "TJ", "M2J", "M3J" } },
            { FrameOffsets, new[] { "Story", "Label", "UniqueName", "OffsetOption", "OffsetI", "OffsetJ", "Rigid Factor" } },
            { FrameModifiers, new[] { "Story", "Label", "UniqueName", "AMod", "A2Mod", "A3Mod", "JMod", "I2Mod", "I3Mod", "MMod", "WMod" } },
            { FramePiers, new[] { "Story", "Label", "UniqueName", "Pier Name" } },
            { FrameSpandrels, new[] { "Story", "Label", "UniqueName", "Spandrel Name" } },
            { FrameLoadsDist, new[] { "Story", "Label", "UniqueName", "LoadPattern", "LoadType", "Dir", "DistType", "RelDistA", "RelDistB", "AbsDistA", "AbsDistB", "FOverLA", "FOverLB", "CoordSys" } },
            { FrameLoadsPoint, new[] { "Story", "Label", "UniqueName", "LoadPattern", "LoadType", "Dir", "DistType", "RelDist", "AbsDist", "Force", "CoordSys" } },

            { AreaSections, new[] { "Story", "Label", "UniqueName", "Section Property", "Property Type" } },
            { AreaPiers, new[] { "Story", "Label", "UniqueName", "Pier Name" } },
            { AreaSpandrels, new[] { "Story", "Label", "UniqueName", "Spandrel Name" } },
            { AreaDiaphragms, new[] { "Story", "Label", "UniqueName", "Diaphragm" } },
            { AreaLocalAxes, new[] { "Story", "Label", "UniqueName", "Angle" } },
            { AreaOpenings, new[] { "Story", "Label", "UniqueName", "Opening" } },
            { AreaModifiers, new[] { "Story", "Label", "UniqueName", "f11Mod", "f22Mod", "f12Mod", "m11Mod", "m22Mod", "m12Mod", "v13Mod", "v23Mod", "MMod", "WMod" } },
            { AreaLoadsUniform, new[] { "Story", "Label", "UniqueName", "Load Pattern", "Direction", "Load", "CoordSys" } },
            { JointRestraints, new[] { "Story", "Label", "UniqueName", "UX", "UY", "UZ", "RX", "RY", "RZ" } },
            { JointDiaphragms, new[] { "Story", "Label", "UniqueName", "Diaphragm Option", "Diaphragm" } },
            { JointLoadsForce, new[] { "Story", "Label", "UniqueName", "Load Pattern", "FX", "FY", "FZ", "MX", "MY", "MZ" } },

            { MatGeneral, new[] { "Material", "Type", "SymType", "Grade", "Color", "GUID", "Notes" } },
            { MatMech, new[] { "Material", "UnitWeight", "UnitMass", "E1", "G12", "U12", "A1" } },
            { MatSteel, new[] { "Material", "Fy", "Fu", "Fye", "Fue", "SSCurveOpt", "SSHysType", "SHard", "SMax", "SRup", "FinalSlope" } },
            { MatConcrete, new[] { "Material", "Fc", "LtWtConc", "SSCurveOpt", "SSHysType", "SFc", "SCap", "FinalSlope", "FAngle", "DAngle" } },
            { MatRebar, new[] { "Material", "Fy", "Fu", "Fye", "Fue", "SSCurveOpt", "SSHysType", "SHard", "SCap", "FinalSlope", "UseCTDef" } },
            { MassSource, new[] { "Name", "Elements", "Masses", "Loads", "IsDefault", "LoadPattern", "Multiplier" } },

            { SecI, Sec("t3", "t2", "tf", "tw", "t2b", "tfb") },
            { SecTube, Sec("t3", "t2", "tf", "tw") },
            { SecPipe, Sec("t3", "tw") },
            { SecSteelRect, Sec("t3", "t2") },
            { SecSteelCircle, Sec("t3") },
            { SecConcRect, Sec("Depth", "Width") },
            { SecConcCircle, Sec("Diameter") },
            { SecGeneral, Sec("t3", "t2") },
            { SecBeamRebar, new[] { "Name", "LongRebarMat", "ConfRebarMat", "CoverTop", "CoverBot", "AreaTopI", "AreaTopJ", "AreaBotI", "AreaBotJ" } },
            { SecColumnRebar, new[] { "Name", "LongRebarMat", "ConfRebarMat", "ReinfConfig", "LatReinf", "Cover", "NumBarsCirc", "NumBars3Dir", "NumBars2Dir", "BarSizeL", "BarSizeC", "SpacingC", "NumCBars2", "NumCBars3", "ToBeDesigned" } },
            { SlabProps, new[] { "Name", "Material", "ModelingType", "SlabType", "Thickness", "OverallDepth", "StemWidthTop", "StemWidthBot", "RibSpacing", "RibSpacing2", "RibsParallelTo", "Color", "GUID", "Notes" } },
            { DeckProps, new[] { "Name", "DeckType", "ModelingType", "Material", "Thickness", "SlabDepth", "RibDepth", "RibWidthTop", "RibWidthBot", "RibSpacing", "ShearThickness", "UnitWeight", "StudDia", "StudHeight", "StudFu", "Color", "GUID", "Notes" } },
            { WallProps, new[] { "Name", "Material", "Modeling Type", "Wall Thickness", "Color", "GUID", "Notes" } },

            { Diaphragms, new[] { "Name", "Rigidity" } },
            { PierLabels, new[] { "Name" } },
            { SpandrelLabels, new[] { "Name", "MultiStory" } },
            { LoadPatterns, new[] { "Name", "Is Auto Load", "Type", "Self Weight Multiplier", "Auto Load" } },
            { CasesSummary, new[] { "Name", "Type" } },
            { CasesStatic, new[] { "Name", "Exclude Group", "Mass Source", "Initial Condition", "Load Type", "Load Name", "Load SF" } },
            { CasesModal, new[] { "Name", "Exclude Group", "Mass Source", "Initial Condition", "Max Modes", "Min Modes", "Freq Shift", "Cutoff Freq", "Conv Tol" } },
            { CasesRS, new[] { "Name", "Mass Source", "Modal Case", "Modal Combo", "Dir Combo", "Diaph Ecc", "Eccentricity Ratio", "Load Name", "Function", "Trans Accel SF", "CoordSys", "Angle" } },
            { Combos, new[] { "Name", "Type", "Is Auto", "Load Name", "SF" } },
            { "Load Pattern Definitions - Auto Seismic - User Coefficient", new[] { "Name", "Is Auto Load", "X Dir?", "X Dir Plus Ecc?", "X Dir Minus Ecc?", "Y Dir?", "Y Dir Plus Ecc?", "Y Dir Minus Ecc?", "Ecc Ratio", "Top Story", "Bottom Story", "Ecc Overwrite Story", "Ecc Overwrite Diaphragm", "Ecc Overwrite Length", "C", "K" } },
            { "Functions - Response Spectrum - User Defined", new[] { "Name", "Period", "Value", "Damping Ratio" } },
            { SteelPrefs, new[] { "Item", "Value" } },
            { ConcretePrefs, new[] { "Item", "Value" } },
        };

        public static string[] FieldsOf(string table)
        {
            string[] f;
            return Known.TryGetValue(table, out f) ? (string[])f.Clone() : new string[0];
        }

        public static bool IsKnown(string table) { return Known.ContainsKey(table); }

        public static IEnumerable<string> KnownNames { get { return Known.Keys; } }
    }
}
