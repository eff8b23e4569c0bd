/*
 * Plain data holders for drawing and checking a building plan: side segments, parking entrances,
 * points, underlay lines, columns, walls, beams and beam definitions, slabs, typed boxes, vehicle
 * paths, health issues, parking layouts with their stalls, and whole plan suggestions. They have
 * no logic beyond field defaults and one key formatter. Every list field starts as an empty list,
 * so readers can iterate without null checks. Coordinates, sizes and angles are plain doubles with
 * no range checks.
 */
using System.Collections.Generic;

namespace BraroVel.App.Services
{
    /// <summary>
    /// A length paired with a SideKind; the two-argument constructor only copies its values, so a
    /// zero or negative length is kept as given.
    /// </summary>
    public class SideSegment
    {
        public double Length;
        public SideKind Kind;
        public SideSegment() { }
        public SideSegment(double len, SideKind kind) { Length = len; Kind = kind; }
    }

    /// <summary>
    /// Entrance fields: AngleDeg, a UseCustomPts flag with four endpoint coordinates, and Side, Pos
    /// and Width, which default to "south", 1.5 and 3.5. Nothing in this class links the flag to
    /// which set of fields gets filled.
    /// </summary>
    public class ParkingEntrance
    {
        public double AngleDeg;
        public bool UseCustomPts;
        public double X1, Y1, X2, Y2;
        public string Side = "south";
        public double Pos = 1.5;
        public double Width = 3.5;
        public string Label = "ورودی ۱";
    }

    public class PlanPt
    {
        public double X;
        public double Y;
        public PlanPt() { }
        public PlanPt(double x, double y) { X = x; Y = y; }
    }

    public class UnderlaySeg
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
    }

    public class VisualColumn
    {
        public int Id;
        public double X;
        public double Y;
        public double B = 0.45;
        public double H = 0.45;
        public bool Round;
    }

    public class VisualWall
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public double T = 0.25;
    }

    /// <summary>
    /// Refers to its end columns only by the integer ids ColAId and ColBId, the same kind of value
    /// VisualColumn.Id holds, and defaults to the layer name "S-BEAM-INT".
    /// </summary>
    public class VisualBeam
    {
        public int ColAId;
        public int ColBId;
        public string Layer = "S-BEAM-INT";
        public bool IsPerimeter;
        public double ArcBulge;
    }

    /// <summary>
    /// Unlike VisualBeam, it carries explicit endpoint coordinates, plus a Ref field that can point
    /// back to a VisualBeam.
    /// </summary>
    public class VisualBeamDef
    {
        public double X1, Y1, X2, Y2;
        public string Layer;
        public bool IsPerimeter;
        public double ArcBulge;
        public VisualBeam Ref;
    }

    public class VisualSlabDef
    {
        public List<PlanPt> Poly = new List<PlanPt>();
        public double Cx;
        public double Cy;
        public double MinSpan;
        public bool DefaultHoriz;
    }

    /// <summary>
    /// One box type whose many fields cover several kinds, told apart by Kind. Elevator type and
    /// capacity are kept as strings, defaulting to "mr" and "6". CustomPoly starts empty.
    /// </summary>
    public class VisualBox
    {
        public PlanBoxKind Kind;
        public double X;
        public double Y;
        public double W;
        public double H;
        public string Label = "";
        public string ElevatorType = "mr";
        public string ElevatorCap = "6";
        public bool RampUpNorth = true;
        public bool RampIsCurved;
        public double RampInnerRadius = 4.6;
        public double RampWidth = 3.65;
        public double RampArcDeg = 180.0;
        public string StoryScope = "all";
        public string BalconyShape = "rect";
        public double BalconyArcDepth = 1.2;
        public double RotationDeg;
        public List<PlanPt> CustomPoly = new List<PlanPt>();
    }

    public class VehiclePathInfo
    {
        public List<PlanPt> Points = new List<PlanPt>();
        public PlanPt ObstacleAt;
        public bool HasObstacle;
        public string Note = "";
    }

    public class HealthIssue
    {
        public string Message = "";
        public bool HasLine;
        public double X1, Y1, X2, Y2;
        public bool HasPoint;
        public double Px, Py;
    }

    /// <summary>
    /// Cars, AutoCars and ManualCars are separate fields; nothing here keeps Cars equal to the
    /// other two combined.
    /// </summary>
    public class VisualParkingInfo
    {
        public List<ParkingStallRect> Stalls = new List<ParkingStallRect>();
        public bool HorizontalAisle = true;
        public int Cars;
        public int AutoCars;
        public int ManualCars;
        public double AisleY0;
        public double AisleY1;
        public double DriveX0;
        public double DriveY0;
        public double DriveW;
        public double DriveH;
        public bool HasDriveway;
    }

    public class ParkingStallRect
    {
        public int Number;
        public double X;
        public double Y;
        public double W;
        public double H;
        public double AngleDeg;
        public bool IsManual;
        public bool HasConflict;
        /// <summary>
        /// Builds an invariant-culture "X,Y" key rounded to at most one decimal: X=12.04, Y=5 gives
        /// "12,5". Stalls whose positions round to the same tenth therefore share a key.
        /// </summary>
        public string Key() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#},{1:0.#}", X, Y); }
        public string ConflictReason = "";
        public List<PlanPt> CustomPath = new List<PlanPt>();
    }

    public class VisualPlanSuggestion
    {
        public string Title = "";
        public string Subtitle = "";
        public List<VisualColumn> Columns = new List<VisualColumn>();
        public List<VisualWall> Walls = new List<VisualWall>();
        public int Cars;
        public double MaxSpan;
    }
}
