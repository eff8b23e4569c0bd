using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One story, bottom and top in mm.</summary>
public class WallStory
{
    public string Name = "";
    public double Bottom, Top;
}

/// <summary>A pier on one story with the section its design overwrites give it.</summary>
public class PierStory
{
    public WallStory Story;
    public string Section = "", SectionType = "";
    /// <summary>Uniform Reinforcing: the section is laid out from the bar, spacing and cover of the overwrites.</summary>
    public bool Uniform;
}

/// <summary>A shear-wall pier and its stories, bottom to top.</summary>
public class WallPier
{
    public string Label = "";
    public List<PierStory> Stories = new List<PierStory>();
}

/// <summary>A bar of a wall section: position in the section (mm) and diameter.</summary>
public class WallBar
{
    public double U, V, Dia;
}

/// <summary>A shape of a wall section: its outline and its bars.</summary>
public class WallShape
{
    public string Name = "";
    public List<double[]> Poly = new List<double[]>();
    public List<WallBar> Bars = new List<WallBar>();
    public double Fy;
    public double MinU { get { return Poly.Min(p => p[0]); } }
    public double MaxU { get { return Poly.Max(p => p[0]); } }
    public double MinV { get { return Poly.Min(p => p[1]); } }
    public double MaxV { get { return Poly.Max(p => p[1]); } }
}

/// <summary>
/// A wall section, laid along U (the wall's length) and V (its thickness). The largest shape is
/// the web; the others, at the ends, are the tied boundary zones.
/// </summary>
public class WallSection
{
    public string Name = "";
    public List<WallShape> Shapes = new List<WallShape>();

    public WallShape Web { get { return Shapes.OrderByDescending(s => (s.MaxU - s.MinU) * (s.MaxV - s.MinV)).First(); } }
    public IEnumerable<WallShape> Boundaries { get { WallShape web = Web; return Shapes.Where(s => s != web && s.Bars.Count > 0); } }
    public double Length { get { return Shapes.Max(s => s.MaxU) - Shapes.Min(s => s.MinU); } }
    public double Thickness { get { return Web.MaxV - Web.MinV; } }
    public IEnumerable<WallBar> Bars { get { return Shapes.SelectMany(s => s.Bars); } }
}

/// <summary>Design forces at the bottom of a pier story: largest compression, moment and shear (N, N·mm).</summary>
public class PierForce
{
    public double Pu, Mu, Vu;
}

/// <summary>What the wall drawings read from the model.</summary>
public class WallModel
{
    public List<WallStory> Stories = new List<WallStory>();
    public List<WallPier> Piers = new List<WallPier>();
    public Dictionary<string, WallSection> Sections = new Dictionary<string, WallSection>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Retaining-wall piers (RW…), drawn by the retaining-wall sheets.</summary>
    public List<string> Retaining = new List<string>();
    public List<PlanCol> Columns = new List<PlanCol>();
    public PlanModelData Plan = new PlanModelData();
    public double Fc, Fy;
    /// <summary>Seismic load cases whose displacements the displacement method reads.</summary>
    public List<string> DispCases = new List<string>();
    /// <summary>Bottom forces by "pier|story".</summary>
    public Dictionary<string, PierForce> Forces = new Dictionary<string, PierForce>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Largest centre-of-mass displacement {UX, UY} of each story in the seismic cases (mm).</summary>
    public Dictionary<string, double[]> StoryDisp = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Horizontal shear reinforcing Av/s (mm²/mm) from ETABS's pier design, by "pier|story".</summary>
    public Dictionary<string, double> ShearAvs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public WallStory Story(string name)
    {
        return Stories.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
