/*
 * Builds the set of beams to skip from three sources. The first is beams found by BeamRoles.Detect
 * when the ignored-labels setting is in auto mode. The second is labels listed in the settings as
 * comma-separated text. The third, when AutoIgnoreLBeams is set, is labels matching L plus digits,
 * read from the ETABS frame assignments table exported to CSV. Detected beams are kept by unique
 * name and the others by label, both ignoring case, and callers test a beam with
 * ShouldIgnore(label, uniqueName). Build is the only way to get an instance, and it also writes
 * settings.IgnoredAuto and may overwrite settings.IgnoredBeamLabels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// لیست تیرهایی که باید کنار بمانند.
/// </summary>
public class IgnoredBeams
{
    public const string FrameAssignmentsTable = "Frame Assignments - Section Properties";
    /// <summary>
    /// Anchored at both ends, so "L12" and "l7" match, but "L", "L12A" and "BL3" do not.
    /// </summary>
    public const string LBeamPattern = @"^L\d+$";

    /// <summary>
    /// Holds manual and L-pattern entries; auto-detected beams go to _names by unique name instead.
    /// </summary>
    private readonly HashSet<string> _labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>تیرهایی که خودِ تحلیل‌گر تشخیص داده و سیو کرده.</summary>
    public List<BeamRoles.Beam> AutoBeams { get; private set; }

    /// <summary>
    /// Private so that instances come only from Build, which fills both sets.
    /// </summary>
    private IgnoredBeams()
    {
        AutoBeams = new List<BeamRoles.Beam>();
    }

    /// <summary>
    /// Adds the two sets' sizes, so label entries and unique-name entries are counted separately.
    /// </summary>
    public int Count { get { return _labels.Count + _names.Count; } }

    public static IgnoredBeams Build(
        ControlContext ctx, cSapModel sap, string workingDirectory, Wall25Settings settings)
    {
        IgnoredBeams list = new IgnoredBeams();

        // Written back to settings so later code can see which mode was used.
        settings.IgnoredAuto = BeamRoles.IsAuto(settings.IgnoredBeamLabels);
        if (settings.IgnoredAuto)
        {
            // پلان را بخوان و تیرهای رابط را پیدا کن — همه با هم، یک‌بار
            BeamRoles found = BeamRoles.Detect(sap, ctx.Log);
            // Sorting by Z and then by label makes the per-story log below read floor by floor.
            list.AutoBeams = new List<BeamRoles.Beam>(
                found.IgnoredNames().OrderBy(b => b.Z).ThenBy(b => b.Label, StringComparer.OrdinalIgnoreCase));
            foreach (BeamRoles.Beam b in list.AutoBeams) list._names.Add(b.Name);
            // Clearing the text means the manual-label loop below adds nothing in auto mode.
            settings.IgnoredBeamLabels = "";
            ctx.Log("   تیرهای مستثنا: خودکار از مدل، تیر‌به‌تیر — " +
                    (list._names.Count == 0 ? "هیچ" : list._names.Count + " تیر"));
            // تیرهای هر طبقه را گزارش بده
            foreach (var g in list.AutoBeams.GroupBy(b => b.Story))
                ctx.Log("     " + g.Key + ": " + string.Join(", ",
                    g.Select(b => b.Label + " (" + b.Name + ")").ToArray()));
        }
        else if (BeamRoles.IsNone(settings.IgnoredBeamLabels))
        {
            // The value returned by Fill replaces the setting, with a fallback delegate that
            // yields an empty string.
            settings.IgnoredBeamLabels = BeamRoles.Fill(ctx, "تیرهای مستثنا",
                settings.IgnoredBeamLabels, () => "");
        }

        if (!string.IsNullOrEmpty(settings.IgnoredBeamLabels))
        {
            foreach (string s in settings.IgnoredBeamLabels.Split(','))
            {
                // Pieces are trimmed and blanks are skipped, so "A1, ,B2" adds A1 and B2; repeats
                // fold into the case-insensitive set.
                string label = s.Trim();
                if (string.IsNullOrEmpty(label)) continue;
                list._labels.Add(label);
                ctx.Log("  ➕ تیر " + label + " به لیست Ignore اضافه شد (دستی)");
            }
        }

        if (settings.AutoIgnoreLBeams)
        {
            List<string> found = FindLBeams(ctx, sap, workingDirectory);
            foreach (string label in found)
            {
                // A label already present is skipped, so only new L labels are logged.
                if (list._labels.Contains(label)) continue;
                list._labels.Add(label);
                ctx.Log("  ➕ تیر " + label + " به لیست Ignore اضافه شد (خودکار - لیبل L)");
            }
        }

        ctx.Log("📋 تعداد کل تیرهای Ignore: " + list._labels.Count + " لیبل" +
                (list._names.Count > 0 ? " + " + list._names.Count + " تیرِ خودکار (UniqueName)" : ""));
        return list;
    }

    /// <summary>بررسی اینکه آیا تیر باید نادیده گرفته شود.</summary>
    /// <param name="beamLabel">لیبل تیر</param>
    public bool ShouldIgnore(string beamLabel)
    {
        // A null or empty label is never matched.
        if (string.IsNullOrEmpty(beamLabel)) return false;
        return _labels.Contains(beamLabel);
    }

    public bool ShouldIgnore(string beamLabel, string uniqueName)
    {
        // Matches if either the label or the unique name is listed.
        return ShouldIgnore(beamLabel) || IsAutoIgnored(uniqueName);
    }

    /// <summary>همان تیرهایی که تحلیلِ پلان تشخیص داده (به لیبل متکی نیست).</summary>
    public bool IsAutoIgnored(string uniqueName)
    {
        return !string.IsNullOrEmpty(uniqueName) && _names.Contains(uniqueName);
    }

    /// <summary>پیدا کردن تیرها با لیبل L از طریق جدول ETABS.</summary>
    private static List<string> FindLBeams(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        // Any failure below (export error, missing file, no label column, exception) returns
        // whatever was gathered so far, which is often an empty list.
        List<string> found = new List<string>();
        try
        {
            string csvPath = Path.Combine(workingDirectory, "FrameAssignments.csv");
            cDatabaseTables ctables = sap.DatabaseTables;
            string[] fieldsKeyList = new string[0];
            int tableVersion = 0;

            // The table is exported to FrameAssignments.csv in the working directory and then read
            // back; a nonzero return or a missing file ends the search.
            int ret = ctables.GetTableForDisplayCSVFile(FrameAssignmentsTable, ref fieldsKeyList, "", ref tableVersion, csvPath, ",");
            if (ret != 0 || !File.Exists(csvPath))
            {
                ctx.Log("⚠️ جدول Frame Assignments یافت نشد");
                return found;
            }

            string[] lines = File.ReadAllLines(csvPath);
            // A header line with no data rows gives nothing to scan.
            if (lines.Length < 2) return found;

            string[] headers = lines[0].Split(',');
            int labelCol = -1;
            for (int i = 0; i < headers.Length; i++)
            {
                string h = headers[i].Trim().Trim('"').ToUpper();
                // Takes the first header that is exactly LABEL, or contains LABEL but not STORY,
                // so a "Story Label" column is passed over.
                if (h == "LABEL" || (h.Contains("LABEL") && !h.Contains("STORY")))
                {
                    labelCol = i;
                    break;
                }
            }
            if (labelCol == -1)
            {
                ctx.Log("⚠️ ستون Label در جدول یافت نشد");
                return found;
            }

            // Removes duplicates ignoring case; the first spelling met is the one returned.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int row = 1; row < lines.Length; row++)
            {
                string[] cols = lines[row].Split(',');
                // Rows with too few cells to reach the label column are skipped.
                if (cols.Length <= labelCol) continue;
                string label = cols[labelCol].Trim().Trim('"');

                if (Regex.IsMatch(label, LBeamPattern, RegexOptions.IgnoreCase) && !seen.Contains(label))
                {
                    found.Add(label);
                    seen.Add(label);
                }
            }

            ctx.Log("✅ " + found.Count + " تیر با لیبل L شناسایی شد");
            return found;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در شناسایی تیرهای L: " + ex.Message);
            return found;
        }
    }
}
