/*
 * Holds the settings, result records and element lookup for an iterative check that upgrades
 * column and beam sections. Wall25Settings.FromForm reads the form values, falling back to fixed
 * defaults. WallElements.Identify exports the model's connectivity tables to CSV and picks out the
 * columns and beams with an end point on a wall corner. Wall25CheckResponse gathers the column and
 * beam upgrade records, tagged with the iteration that made them, along with the counts and flags
 * reported at the end.
 */
using System;
using System.Collections.Generic;
using ETABSv1;

// ---------------------------------------------------------------------------
// Class: Wall25CheckResponse
// ---------------------------------------------------------------------------
public class Wall25CheckResponse
{
    /// <summary>
    /// Compares case-insensitively, so labels that differ only in letter case count as one seen
    /// entry.
    /// </summary>
    public readonly HashSet<string> IgnoredSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public List<string> LastBadColumns = new List<string>();
    public List<string> LastBadBeams = new List<string>();
    public List<string> ChainFailures = new List<string>();

    public Wall25CheckResponse()
    {
        ColumnUpgrades = new List<ColumnUpgradeInfo>();
        BeamUpgrades = new List<BeamUpgradeInfo>();
        IgnoredBeamLabels = new List<string>();
    }

    public bool Success { get; set; }
    public string Message { get; set; }
    public int TotalIterations { get; set; }
    public int WallColumnsCount { get; set; }
    public int WallBeamsCount { get; set; }
    public int IgnoredBeamsCount { get; set; }
    public Frame25Outcome Frame25 { get; set; }
    public DualRule Rule { get; set; }
    public bool FrameUnverified { get; set; }
    public bool FinalCheckRun { get; set; }
    public bool ResidualFail { get; set; }
    public List<string> IgnoredBeamLabels { get; set; }
    /// <summary>
    /// The constructor does not set this list, so it stays null until a caller assigns it.
    /// </summary>
    public List<BeamRoles.Beam> AutoIgnoredBeams { get; set; }
    public List<ColumnUpgradeInfo> ColumnUpgrades { get; set; }
    public List<BeamUpgradeInfo> BeamUpgrades { get; set; }

    /// <summary>
    /// Counts distinct non-empty beam names rather than upgrade records, ignoring case. For
    /// example, records for "B12", "b12" and "B7" give 2, and a beam upgraded in several iterations
    /// counts once.
    /// </summary>
    public int UpgradedBeamCount
    {
        get
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var upgrade in BeamUpgrades)
            {
                if (!string.IsNullOrEmpty(upgrade.UniqueName))
                    names.Add(upgrade.UniqueName);
            }
            return names.Count;
        }
    }

    public string ReportUrl { get; set; }
}

// ---------------------------------------------------------------------------
// Class: ColumnUpgradeInfo
// ---------------------------------------------------------------------------
public class ColumnUpgradeInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public double PMMRatio { get; set; }
    public int Iteration { get; set; }
}

// ---------------------------------------------------------------------------
// Class: BeamUpgradeInfo
// ---------------------------------------------------------------------------
public class BeamUpgradeInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Paired with RebarPercentageLimit in Wall25Settings, which defaults to 0.25.
    /// </summary>
    public double RebarPercentage { get; set; }
    /// <summary>
    /// Paired with TorsionReinforcingLimit in Wall25Settings, which defaults to 1.0.
    /// </summary>
    public double TorsionReinforcing { get; set; }
    public int Iteration { get; set; }
    public bool WasIgnored { get; set; }
}

// ---------------------------------------------------------------------------
// Class: Wall25Settings
// ---------------------------------------------------------------------------
public class Wall25Settings
{
    public const string DefaultSystem = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه";
    public const string FailRuleKey = "Wall25FailRule";

    /// <summary>
    /// These defaults match the fallbacks FromForm uses when a form value is absent.
    /// </summary>
    public Wall25Settings()
    {
        MaxIterations = 5;
        RebarPercentageLimit = 0.25;
        TorsionReinforcingLimit = 1.0;
        IgnoredBeamLabels = "";
        AutoIgnoreLBeams = true;
    }

    public int MaxIterations { get; set; }
    public double RebarPercentageLimit { get; set; }
    public double TorsionReinforcingLimit { get; set; }
    /// <summary>
    /// Held as one raw string here, while the response keeps ignored labels as a list.
    /// </summary>
    public string IgnoredBeamLabels { get; set; }
    public bool AutoIgnoreLBeams { get; set; }
    public string SystemX { get; set; }
    public string SystemY { get; set; }

    /// <summary>
    /// Both flags are computed on each read from the current system strings, so changing SystemX or
    /// SystemY changes them immediately.
    /// </summary>
    public bool DualX { get { return IsDual(SystemX); } }
    public bool DualY { get { return IsDual(SystemY); } }

    public static bool IsDual(string system)
    {
        // A null system is treated as an empty string, so it never counts as dual.
        return (system ?? "").Contains("دوگانه");
    }

    public bool IgnoredAuto { get; set; }
    public bool Edition4 { get; set; }
    public bool FailRule { get; set; }

    /// <summary>
    /// Builds settings from form controls, trimming both lateral-system entries before testing
    /// them.
    /// </summary>
    public static Wall25Settings FromForm(Etabs.Sdk.ControlContext ctx)
    {
        var sx = (ctx.GetText("LateralSystemX", "") ?? "").Trim();
        var sy = (ctx.GetText("LateralSystemY", "") ?? "").Trim();
        // An empty X entry falls back to DefaultSystem.
        if (sx.Length == 0)
            sx = Wall25Settings.DefaultSystem;
        // An empty Y entry, or one starting with the literal prefix, reuses the already resolved X
        // system.
        if (sy.Length == 0 || sy.StartsWith("همان", StringComparison.Ordinal))
            sy = sx;
        // The cast truncates the numeric MaxIterations value, so 5.9 becomes 5. FailRule is false
        // whenever the PACK_WALL25_FAIL environment variable is exactly "0"; otherwise it follows
        // the FailRuleKey checkbox, which defaults to true.
        return new Wall25Settings
        {
            MaxIterations = (int)ctx.GetNumber("MaxIterations", 5.0),
            RebarPercentageLimit = ctx.GetNumber("RebarPercentageLimit", 0.25),
            TorsionReinforcingLimit = ctx.GetNumber("TorsionReinforcingLimit", 1.0),
            IgnoredBeamLabels = ctx.GetText("IgnoredBeamLabels", ""),
            AutoIgnoreLBeams = ctx.GetBool("AutoIgnoreLBeams", true),
            SystemX = sx,
            SystemY = sy,
            Edition4 = ctx.Is2800Edition4,
            FailRule = !string.Equals(Environment.GetEnvironmentVariable("PACK_WALL25_FAIL"), "0", StringComparison.Ordinal) && ctx.GetBool(FailRuleKey, true),
        };
    }
}

// ---------------------------------------------------------------------------
// Class: WallElements
// ---------------------------------------------------------------------------
public class WallElements
{
    public const string ColumnTable = "Column Object Connectivity";
    public const string WallTable = "Wall Object Connectivity";
    public const string BeamTable = "Beam Object Connectivity";

    /// <summary>
    /// Private, so instances come only from Identify.
    /// </summary>
    private WallElements()
    {
        Columns = new HashSet<string>();
        Beams = new HashSet<string>();
    }

    public HashSet<string> Columns { get; private set; }
    public HashSet<string> Beams { get; private set; }
    public string BeamCsvPath { get; private set; }

    /// <summary>
    /// Returns the names of the columns and beams that touch at least one corner point of a wall
    /// element. The exported CSV files are written into workingDirectory.
    /// </summary>
    public static WallElements Identify(Etabs.Sdk.ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        var result = new WallElements();
        // The three exports run outside the try block, so a failure here propagates without the
        // wrapped message used below.
        var columnCsv = CsvReader.ExportTable(sap, WallElements.ColumnTable, System.IO.Path.Combine(workingDirectory, "Column_Connectivity.csv"));
        var wallCsv = CsvReader.ExportTable(sap, WallElements.WallTable, System.IO.Path.Combine(workingDirectory, "Wall_Connectivity.csv"));
        var beamCsv = CsvReader.ExportTable(sap, WallElements.BeamTable, System.IO.Path.Combine(workingDirectory, "Beam_Connectivity.csv"));
        // The beam CSV path is kept on the result for callers to reuse.
        result.BeamCsvPath = beamCsv;
        try
        {
            var columnRows = CsvReader.Read(columnCsv);
            var wallRows = CsvReader.Read(wallCsv);
            var beamRows = CsvReader.Read(beamCsv);

            // Collect corner points of wall elements outside RW* piers
            var wallPoints = new HashSet<string>();
            // Starts at index 1 to skip the header row.
            for (int i = 1; i < wallRows.Count; i++)
            {
                var r = wallRows[i];
                // Rows with fewer than 8 fields are skipped, and fields 3 to 6 are read as the
                // four corner point names.
                if (r.Length < 8)
                    continue;
                var area = r[0].Trim();
                string pier = "";
                // The pier assignment is looked up for each area, and areas whose pier name starts
                // with RW, in any letter case, add no points.
                sap.AreaObj.GetPier(area, ref pier);
                if (pier != null && pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A point shared by several walls is stored once in the set.
                wallPoints.Add(r[3].Trim());
                wallPoints.Add(r[4].Trim());
                wallPoints.Add(r[5].Trim());
                wallPoints.Add(r[6].Trim());
            }
            // Columns/beams whose ends touch wall elements
            for (int i = 1; i < columnRows.Count; i++)
            {
                var r = columnRows[i];
                // Column and beam rows need at least 7 fields, and fields 3 and 4 are read as the
                // two end point names.
                if (r.Length < 7)
                    continue;
                var name = r[0].Trim();
                var pi = r[3].Trim();
                var pj = r[4].Trim();
                // One matching end is enough. For example, a column whose first end point is a
                // wall corner counts even if its other end is not.
                if (wallPoints.Contains(pi) || wallPoints.Contains(pj))
                {
                    result.Columns.Add(name);
                }
            }
            for (int i = 1; i < beamRows.Count; i++)
            {
                var r = beamRows[i];
                if (r.Length < 7)
                    continue;
                var name = r[0].Trim();
                var pi = r[3].Trim();
                var pj = r[4].Trim();
                // Beams use the same rule as columns: either end on a wall corner point.
                if (wallPoints.Contains(pi) || wallPoints.Contains(pj))
                {
                    result.Beams.Add(name);
                }
            }
            ctx.Log("شناسایی المان\u200Cهای دیواری: " + result.Columns.Count + " ستون، " + result.Beams.Count + " تیر");
        }
        catch (Exception ex)
        {
            // Reading or matching errors are rethrown with a prefixed message that carries only
            // the original exception's message text.
            throw new Exception("خطا در شناسایی المان\u200Cها: " + ex.Message);
        }
        return result;
    }
}

// ---------------------------------------------------------------------------
// Class: FrameDesignType
// ---------------------------------------------------------------------------
public enum FrameDesignType
{
    /// <summary>
    /// Unknown is the first member, so it is the enum's default value.
    /// </summary>
    Unknown,
    Column,
    Beam,
    Brace,
}
