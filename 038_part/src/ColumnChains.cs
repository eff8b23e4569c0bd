using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>One lift of a column chain: one story's column, in mm.</summary>
public class ElevationSegment
{
    public string UniqueName, Story = "", Label = "", Section = "";
    public ColumnSectionType Type;
    public PlanColumn Column;
    public double Bottom, Top;
    /// <summary>One letter (N, E, S, W) for each exterior face; "" for an inner column.</summary>
    public string ExteriorSides = "";
}

/// <summary>The lifts of one plan position, bottom to top.</summary>
public class ColumnChain
{
    public string Label = "";
    public double X, Y;
    public List<ElevationSegment> Segments = new List<ElevationSegment>();
}

/// <summary>Chains that are the same from bottom to top, drawn once.</summary>
public class ColumnGroup
{
    public string Name = "";
    public ColumnChain Chain;
    public List<ColumnChain> Members = new List<ColumnChain>();
}

public static class ColumnChains
{
    const double Tolerance = 50;   // mm between the axes of one plan position

    /// <summary>
    /// Stacks the columns of one plan position. A chain with a lift whose section has no type
    /// (no rebar defined) is left out whole.
    /// </summary>
    public static List<ColumnChain> Build(List<PlanColumn> columns, List<ColumnSectionType> types)
    {
        var byName = new Dictionary<string, ColumnSectionType>(StringComparer.OrdinalIgnoreCase);
        foreach (ColumnSectionType t in types) byName[t.Name] = t;
        var chains = new List<ColumnChain>();
        foreach (PlanColumn c in columns.OrderBy(c => c.Bottom))
        {
            ColumnChain chain = chains.FirstOrDefault(ch => Math.Abs(ch.X - c.X) < Tolerance && Math.Abs(ch.Y - c.Y) < Tolerance);
            if (chain == null) chains.Add(chain = new ColumnChain { Label = c.Label, X = c.X, Y = c.Y });
            byName.TryGetValue(c.Section, out ColumnSectionType type);
            chain.Segments.Add(new ElevationSegment
            {
                UniqueName = c.UniqueName, Story = c.Story, Label = c.Label, Section = c.Section,
                Type = type, Column = c, Bottom = c.Bottom, Top = c.Top
            });
        }
        return chains.Where(ch => ch.Segments.All(s => s.Type != null))
            .OrderBy(ch => ch.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>Which faces of a column look out of the building, from the beams that frame into it.</summary>
public static class ColumnRoles
{
    const string Sides = "NESW";

    /// <summary>
    /// Hand-given roles from the form, such as "C1=NE; C4=S; C7=-" (label or unique name, then
    /// the exterior faces; "-" for an inner column).
    /// </summary>
    public static Dictionary<string, string> ParseOverrides(string text, Action<string> log)
    {
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string item in (text ?? "").Split(new[] { ';', '؛', ',', '،' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = item.Split('=');
            string key = kv[0].Trim(), value = kv.Length == 2 ? kv[1].Trim().ToUpperInvariant() : "";
            if (kv.Length != 2 || key.Length == 0 || (value != "-" && (value.Length == 0 || value.Any(ch => Sides.IndexOf(ch) < 0))))
            {
                log("⚠ نقشِ ستون خوانده نشد: «" + item.Trim() + "» (نمونه: C1=NE)");
                continue;
            }
            overrides[key] = value == "-" ? "" : new string(Sides.Where(value.Contains).ToArray());
        }
        return overrides;
    }

    /// <summary>
    /// Exterior faces of each column by unique name: a face with no beam of the column's own
    /// top level leaving it. A column that no beam reaches gets no role; an override wins.
    /// </summary>
    public static Dictionary<string, string> Resolve(List<PlanColumn> columns, List<PlanBeamLine> beams, Dictionary<string, string> overrides)
    {
        var roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (PlanColumn c in columns)
        {
            string role;
            if (overrides.TryGetValue(c.UniqueName, out role) || overrides.TryGetValue(c.Label, out role))
            {
                roles[c.UniqueName] = role;
                continue;
            }
            double reach = Math.Max(c.Width, c.Depth) / 2 + 50;
            var framed = new HashSet<char>();
            foreach (PlanBeamLine b in beams.Where(b => Math.Abs(b.Z - c.Top) < 50))
            {
                if (Near(b.X1, b.Y1, c, reach)) framed.Add(Side(b.X2 - c.X, b.Y2 - c.Y));
                else if (Near(b.X2, b.Y2, c, reach)) framed.Add(Side(b.X1 - c.X, b.Y1 - c.Y));
            }
            if (framed.Count == 0) continue;
            roles[c.UniqueName] = new string(Sides.Where(s => !framed.Contains(s)).ToArray());
        }
        return roles;
    }

    static bool Near(double x, double y, PlanColumn c, double reach)
    {
        return Math.Abs(x - c.X) <= reach && Math.Abs(y - c.Y) <= reach;
    }

    static char Side(double dx, double dy)
    {
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? 'E' : 'W') : (dy > 0 ? 'N' : 'S');
    }
}
