using System;
using System.Collections.Generic;

// A slab zone: one room/net area of a floor, carrying its own load split
// (the user picks finishes and live per occupancy type).
public class SlabZone {
    public List<P> Poly;            // net plan polygon
    public string Kind;             // gravity room type
    /// <summary>
    /// Recomputed from Poly on every read and never cached, so edits to Poly show up at once.
    /// </summary>
    public double Area { get { return Geo.Area(Poly); } }
    /// <summary>
    /// Assigning through the indexer replaces the value for an existing key, while Add throws on a
    /// duplicate key.
    /// </summary>
    public Dictionary<string, double> Loads = new Dictionary<string, double>(); // zone -> load on the zone's area
    public List<string> Refs = new List<string>();           // source drawings
    public string System;           // slab system override (null = project default)
    /// <summary>
    /// NaN is the unset default, and NaN never equals itself, so test it with double.IsNaN, not ==.
    /// </summary>
    public double JoistDeg = Double.NaN; // joist direction override, room-local
}

public class LineLoad {
    public Beam Target;             // beam carried (null for wall surcharges)
    public string Role;             // zone id or room/surface label
    public double Value;            // kN/m
    public string Why;
    /// <summary>
    /// The initializer binds only RelB, so RelA starts at 0 and a new load covers the whole span.
    /// </summary>
    public double RelA, RelB = 1.0; // portion of the beam span
    public string Kind;
}

// A single concentrated load at relative position Rel down a carrying beam.
public class PointLoad {
    public Beam Target;
    public double Rel;
    public string Role;
    public double Value;            // kN
    public string Why;
}

/// <summary>
/// Every list starts empty and non-null; Def, Sheet, Core and Below stay null until assigned.
/// </summary>
public class StoryModel {
    public StoryDef Def;
    public SheetPlan Sheet;
    public List<Column> Columns = new List<Column>();
    public List<ShearWall> Walls = new List<ShearWall>();
    public List<Beam> Beams = new List<Beam>();
    public List<SlabZone> Zones = new List<SlabZone>();
    public List<List<P>> Openings = new List<List<P>>();         // opening boundaries (in-story voids)
    public Raster Core;
    public Raster Below;
    public List<LineLoad> Lines = new List<LineLoad>();
    public List<PointLoad> Points = new List<PointLoad>();
    // ramp/stair sites: [run polygon, landing polygon]
    public List<Tuple<List<P>, List<P>>> Ramps = new List<Tuple<List<P>, List<P>>>();
    // basement retained-soil strips on wall centerlines
    public List<Tuple<ShearWall, double>> SoilLoads = new List<Tuple<ShearWall, double>>();
    public List<Warning> Warnings = new List<Warning>();
}
