using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraroVel.App.Services
{
    public class SideSegment
    {
        public double Length; public SideKind Kind;
        public SideSegment() { }
        public SideSegment(double len, SideKind kind) { Length = len; Kind = kind; }
    }

    public class ParkingEntrance
    {
        public string Side = "south";   // "south","east","north","west","diagonal"
        public double Pos = 1.5;        // x (horiz) or y (vert) along the side, m
        public double Width = 3.5;      // m
        public string Label = "ورودی ۱";
        public double AngleDeg;
        public bool UseCustomPts;
        public double X1, Y1, X2, Y2;
    }

    public class PlanPt { public double X, Y; public PlanPt() { } public PlanPt(double x, double y) { X = x; Y = y; } }

    public class UnderlaySeg { public double X1, Y1, X2, Y2; }

    public class VisualColumn { public int Id; public double X, Y, B = 0.45, H = 0.45; public bool Round; }
    public class VisualWall { public double X1, Y1, X2, Y2, T = 0.25; }
    public class VisualBeam { public int ColAId, ColBId; public string Layer = "S-BEAM-INT"; public bool IsPerimeter; public double ArcBulge; }

    // Un-snapped beam record — original line coordinates stored separately from
    // the rendered (snapped) VisualBeam.
    public class VisualBeamDef
    {
        public double X1, Y1, X2, Y2;
        public string Layer;
        public bool IsPerimeter;
        public double ArcBulge;
        public VisualBeam Ref;  // Rendered beam this def is bound to (may be null).
    }

    // Slab outline record.
    public class VisualSlabDef
    {
        // Outline polygon in plan coords.
        public System.Collections.Generic.List<PlanPt> Poly = new System.Collections.Generic.List<PlanPt>();

        // Bounding-box center.
        public double Cx, Cy;
        public double MinSpan;          // smaller bbox dimension.

        public bool DefaultHoriz;
    }

    public class VisualBox
    {
        public PlanBoxKind Kind;
        public double X, Y, W, H;
        public string Label = "";
        public string ElevatorType = "mr";
        public string ElevatorCap = "6";
        public double RotationDeg;
        public bool RampUpNorth = true;
        public bool RampIsCurved;
        public double RampInnerRadius = 4.6;
        public double RampWidth = 3.65;
        public double RampArcDeg = 180;
        public string BalconyShape = "rect";
        public double BalconyArcDepth = 1.2;
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public System.Collections.Generic.List<PlanPt> CustomPoly = new System.Collections.Generic.List<PlanPt>();
        public string StoryScope = "all";
    }

    public class VehiclePathInfo
    {
        public System.Collections.Generic.List<PlanPt> Points = new System.Collections.Generic.List<PlanPt>();
        public bool HasObstacle;
        public PlanPt ObstacleAt;
        public string Note = "";
    }

    // A finding with the plan line or point it refers to.
    public class HealthIssue
    {
        public bool HasLine;
        public double X1, Y1, X2, Y2;       // violation segment
        public bool HasPoint;
        public double Px, Py;                // annotation point
        public string Message = "";
    }

    // Per-stall bounding box in local space.
    public class ParkingStallRect
    {
        public double X, Y, W, H;       // bounding box in local space (before rotation)
        public double AngleDeg;         // per-stall rotation
        public int Number;
        public bool IsManual;           // true for stalls drawn by the user
        public bool HasConflict;        // true when a manual stall overlaps something
        public string ConflictReason = ""; // human-readable reason for the conflict
        public System.Collections.Generic.List<PlanPt> CustomPath = new System.Collections.Generic.List<PlanPt>();

        // Key for this stall, computed from its position at point of use.
        public string Key()
        {
            // The invariant culture with "0.#" turns X = 12.34, Y = 5.06 into "12.3,5.1", and X =
            // 3 into "3". Stalls that round to the same tenth share a key, and moving a stall
            // changes its key.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.#} ,{1:0.#}", X, Y).Replace(" ", "");
        }
    }

    public class VisualParkingInfo
    {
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
        public bool HorizontalAisle = true;
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public System.Collections.Generic.List<ParkingStallRect> Stalls = new System.Collections.Generic.List<ParkingStallRect>();
    }

    public class VisualPlanSuggestion
    {
        public string Title = "";
        public string Subtitle = "";
        /// <summary>
        /// Columns and Walls start empty, and Title and Subtitle start as "", never null.
        /// </summary>
        public System.Collections.Generic.List<VisualColumn> Columns = new System.Collections.Generic.List<VisualColumn>();
        public System.Collections.Generic.List<VisualWall> Walls = new System.Collections.Generic.List<VisualWall>();
        public int Cars;
        public double MaxSpan;
    }
}
