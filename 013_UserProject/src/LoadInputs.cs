using System.Collections.Generic;

// ---- Load inputs and derived tables ------------------------------------

public class LoadInputs {
    public string Occupancy = "residential";
    // Finishes (kN/m²)
    public double LiveOverride;
    /// <summary>
    /// This field, RoofSD and LiveOverride have no initializer, so each starts at 0.
    /// </summary>
    public double FloorSD;
    public double RoofSD;
    public double PlasterCm = 2.5;
    public string ExtMaterial;   // aac | opc
    public string IntMaterial;   // aac | opc
    public string Stone; // stone lining on wall faces: "ext"|"int"|null
    public double StoneCm = 2.0, StoneMortarCm = 5.0;
    public double StairDead;
    public double WindowHeight = 1.5;
    public bool RoofConsoleAsBalcony;
    public double ParapetHeight = 1.1;
    public bool BalconyWall;
    public double BalconyWallHeight = 1.1;
    public double FacadeOpeningPct;
    /// <summary>
    /// Only SnowZone is an int; the three snow factors are doubles defaulting to 1.
    /// </summary>
    public int SnowZone = 3; public double SnowIs = 1, SnowCn = 1, SnowCh = 1;

    public bool StairPointLoads;
    public double ElevatorAxialDead, ElevatorAxialLive;
    public double Fy = 400;
    public double DefaultWallT = 0.25, RailingDead = 0.5;
    public bool GroundIsParking = true;
    public double ExtWallT = 0.25, IntWallT = 0.15;
    public double PenthouseHeight = 2.80;
    public string ElevatorType = "mr"; // hl | mr | lr
    public string ElevatorCapacity = "6";
    public int StoryCountForm; // >0 = the -numStories flag (user's form count)
    public double BasementHeight = 3.0;
    public double RetainT = 0.30;
    public double SoilGamma = 18, SoilK0 = 0.5, Surcharge = 10, SoilPhi = 30;
    public string RetainMode = "drawing"; // "soil"|"drawing"|"both"
    public bool BaseAtBasementTop = true;
    public string SlabSystem = "joist";      // default project-wide
    public string StoryHeightsSpec = ""; // per-story height overrides
    public string BasementHeightsSpec = ""; // per-level clear height overrides
    /// <summary>
    /// Starts at -1 while StoryCountForm starts at 0; both defaults lie outside the &gt;0 range
    /// that marks a form count.
    /// </summary>
    public int BasementCountForm = -1; // >0 = the -numBasements flag (user's form count)
    /// <summary>
    /// Starts empty so names can be appended without a null check.
    /// </summary>
    public List<string> Defaulted = new List<string>();
}
