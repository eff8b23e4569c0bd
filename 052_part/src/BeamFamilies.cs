/*
 * Groups beams into families by story, axis and line position, then gives every beam in a family
 * the family's largest beam section. Build exports the point connectivity table to a CSV and reads
 * the beam connectivity CSV. It then classifies each beam whose two end points are known as
 * running along Y (end X values within Tolerance) or along X (end Y values within Tolerance).
 * Other beams are dropped. The family key combines story, axis letter and the mean perpendicular
 * coordinate rounded to one decimal. Unify reads each member's current section, picks the
 * largest-area beam section among them, assigns it to the rest, records each change in the
 * response and saves the model. Failures are logged, not thrown, so Build can return an empty or
 * partly filled object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public class BeamFamilies
{
    /// <summary>
    /// Table name handed to GetTableForDisplayCSVFile when exporting point coordinates.
    /// </summary>
    public const string PointTable = "Point Object Connectivity";

    /// <summary>
    /// Compared with the absolute difference of end coordinates, in model units. Ends at X=100 and
    /// X=105 give dx=5, below 10, so the beam counts as running along Y.
    /// </summary>
    public const double Tolerance = 10.0;

    /// <summary>
    /// Family key to the unique names of its beams. Only Build fills it, so an instance is
    /// read-only after Build returns.
    /// </summary>
    private readonly Dictionary<string, List<string>> _families;

    public int Count
    {
        get { return _families.Count; }
    }

    /// <summary>
    /// Private, so instances come only from Build.
    /// </summary>
    private BeamFamilies()
    {
        _families = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Points are loaded before beams because every beam is placed by looking up its two end
    /// points. An empty point or beam list ends early with zero families. An exception mid-loop
    /// leaves the families added so far.
    /// </summary>
    public static BeamFamilies Build(
        ControlContext ctx,
        cSapModel sap,
        string workingDirectory,
        string beamCsvPath)
    {
        var result = new BeamFamilies();

        try
        {
            ctx.Log("🔨 شروع ساخت خودکار خانواده‌های تیر...");

            var points = GetPointCoordinates(ctx, sap, workingDirectory);
            if (points.Count == 0)
            {
                ctx.Log("⚠️ هیچ نقطه‌ای یافت نشد");
                return result;
            }

            var beams = GetBeamConnectivity(ctx, beamCsvPath);
            if (beams.Count == 0)
            {
                ctx.Log("⚠️ هیچ تیری یافت نشد");
                return result;
            }

            foreach (var beam in beams)
            {
                // Beams whose end points are missing from the point table are skipped silently.
                if (!points.ContainsKey(beam.UniquePtI) || !points.ContainsKey(beam.UniquePtJ))
                {
                    continue;
                }

                var pI = points[beam.UniquePtI];
                var pJ = points[beam.UniquePtJ];

                double dx = Math.Abs(pI.X - pJ.X);
                double dy = Math.Abs(pI.Y - pJ.Y);

                string orientation;
                double coord;

                // dx is tested first, so a very short beam with both dx and dy under Tolerance is
                // classed as Y. For I(0,0) and J(0,500), dx=0, giving Y with coord 0. For I(0,300)
                // and J(600,304), dx=600 and dy=4, giving X with coord 302.
                if (dx < Tolerance)
                {
                    orientation = "Y";
                    coord = Math.Round((pI.X + pJ.X) / 2, 1);
                }
                else if (dy < Tolerance)
                {
                    orientation = "X";
                    coord = Math.Round((pI.Y + pJ.Y) / 2, 1);
                }
                else
                {
                    continue;
                }

                // The key keeps the raw story text and the rounded coordinate, e.g. story "S1"
                // with the second example above gives "S1_X_302". Beams on the same line in
                // different stories stay separate.
                string familyKey = beam.Story + "_" + orientation + "_" + coord;
                List<string> group;
                if (!result._families.TryGetValue(familyKey, out group))
                {
                    group = new List<string>();
                    result._families[familyKey] = group;
                }

                // A beam name repeated in the CSV is added again. Unify's per-family name map then
                // holds it once.
                group.Add(beam.UniqueName);
            }

            foreach (var kv in result._families)
            {
                ctx.Log("  ✅ خانواده " + kv.Key + ": " + kv.Value.Count + " تیر");
            }

            ctx.Log("✅ تعداد کل خانواده‌ها: " + result._families.Count);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در BuildBeamFamiliesAutomatically: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Families with zero or one beam are skipped because there is nothing to unify. The model is
    /// saved at the end even when no beam changed, and only a successful save is logged.
    /// </summary>
    public void Unify(
        ControlContext ctx,
        cSapModel sap,
        SectionInfoExtractor sections,
        Wall25CheckResponse response)
    {
        try
        {
            ctx.Log("🔧 شروع یکسان‌سازی سکشن‌های تیر...");

            if (_families.Count == 0)
            {
                ctx.Log("  ℹ️ هیچ خانواده‌ای تعریف نشده");
                return;
            }

            int total = 0;
            foreach (var kv in _families)
            {
                string familyName = kv.Key;
                var beamNames = kv.Value;

                if (beamNames.Count <= 1)
                {
                    continue;
                }

                ctx.Log("  📦 خانواده: " + familyName + " (" + beamNames.Count + " تیر)");

                var sectionMap = new Dictionary<string, string>();
                foreach (var name in beamNames)
                {
                    string li = "";
                    string si = "";
                    // GetSection returns 0 on success, and li receives the section name. Beams
                    // whose lookup fails or yields an empty name are left out and never
                    // reassigned.
                    if (sap.FrameObj.GetSection(name, ref li, ref si) == 0 && !string.IsNullOrEmpty(li))
                    {
                        sectionMap[name] = li;
                    }
                }

                if (sectionMap.Count == 0)
                {
                    continue;
                }

                // maxArea starts at 0, so only a section with a positive Width×Height can win. On
                // equal areas the first section met is kept. If no section qualifies, the family
                // is left unchanged.
                string largest = null;
                double maxArea = 0;
                var seenNames = new HashSet<string>();
                foreach (var secName in sectionMap.Values)
                {
                    // seenNames makes each distinct section go through GetSectionInfo only once,
                    // even when many beams share it.
                    if (!seenNames.Add(secName))
                    {
                        continue;
                    }

                    var info = sections.GetSectionInfo(secName);
                    // Sections the extractor does not know, or does not mark as beams, cannot
                    // become the target.
                    if (info == null || !info.IsBeam)
                    {
                        continue;
                    }

                    double area = info.Width * info.Height;
                    if (area > maxArea)
                    {
                        maxArea = area;
                        largest = secName;
                    }
                }

                if (largest == null)
                {
                    continue;
                }

                var largestInfo = sections.GetSectionInfo(largest);
                ctx.Log("    📏 بزرگترین: " + largest + " (" + largestInfo.Width + "×" + largestInfo.Height + ")");

                int changed = 0;
                foreach (var kvp in sectionMap)
                {
                    string name = kvp.Key;
                    string currentName = kvp.Value;

                    // Beams already on the target section are not touched or recorded.
                    if (currentName == largest)
                    {
                        continue;
                    }

                    // The section name goes through MaterialGuard.Frame before assignment. A
                    // change is counted and recorded only when SetSection returns 0.
                    if (sap.FrameObj.SetSection(name, MaterialGuard.Frame(sap, name, largest)) == 0)
                    {
                        changed++;
                        total++;
                        ctx.Log("      ⬆️ " + name + ": " + currentName + " → " + largest);

                        // These records carry Iteration -1 and a message naming the family.
                        // CheckAndUpgrade's records carry its iteration argument instead.
                        response.BeamUpgrades.Add(new BeamUpgradeInfo()
                        {
                            UniqueName = name,
                            Label = LabelOf(sap, name),
                            Story = StoryOf(sap, name),
                            OldSection = currentName,
                            NewSection = largest,
                            Iteration = -1,
                            ErrorMessage = "یکسان‌سازی " + familyName
                        });
                    }
                }

                ctx.Log("    ✅ " + changed + " تیر یکسان‌سازی شد");
            }

            ctx.Log("✅ مجموع: " + total + " تیر");

            if (sap.File.Save() == 0)
            {
                ctx.Log("💾 فایل ذخیره شد");
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در UnifyBeamSectionsInFamilies: " + ex.Message);
        }
    }

    /// <summary>
    /// One row of the exported point table, stored by UniqueName.
    /// </summary>
    private class FamilyPoint
    {
        public string UniqueName { get; set; }
        public string Story { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    private class FamilyBeam
    {
        public string UniqueName { get; set; }
        public string Story { get; set; }
        public string UniquePtI { get; set; }
        public string UniquePtJ { get; set; }
    }

    /// <summary>
    /// Exports the point table to Point_Connectivity.csv in the working directory. The function
    /// continues only if the export call returns 0 and the file then exists. Header columns are
    /// found case-insensitively: UniqueName, X and Y are required, while Story and Z are optional.
    /// Rows are split on every comma with no quote handling.
    /// </summary>
    private static Dictionary<string, FamilyPoint> GetPointCoordinates(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        var result = new Dictionary<string, FamilyPoint>();

        try
        {
            string pointCsv = Path.Combine(workingDirectory, "Point_Connectivity.csv");

            cDatabaseTables db = sap.DatabaseTables;
            string[] columns = new string[] { };
            int log = 0;
            if (db.GetTableForDisplayCSVFile(PointTable, ref columns, "", ref log, pointCsv, ",") != 0 || !File.Exists(pointCsv))
            {
                ctx.Log("⚠️ نمی‌توان Point Connectivity را دریافت کرد");
                return result;
            }

            var lines = File.ReadAllLines(pointCsv);
            if (lines.Length < 2)
            {
                return result;
            }

            var header = lines[0].Split(',');
            int idxName = IndexOf(header, "UniqueName");
            int idxStory = IndexOf(header, "Story");
            int idxX = IndexOf(header, "X");
            int idxY = IndexOf(header, "Y");
            int idxZ = IndexOf(header, "Z");

            if (idxName < 0 || idxX < 0 || idxY < 0)
            {
                ctx.Log("❌ ستون‌های مورد نیاز در Point Connectivity یافت نشد");
                return result;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                var fields = lines[i].Split(',');
                // Rows too short to hold all required columns are skipped.
                if (fields.Length <= Math.Max(Math.Max(idxName, idxX), idxY))
                {
                    continue;
                }

                // A row with an unparsable number is dropped silently. A later row with the same
                // UniqueName replaces the earlier one.
                try
                {
                    var fp = new FamilyPoint
                    {
                        UniqueName = fields[idxName].Trim(),
                        Story = idxStory >= 0 && idxStory < fields.Length ? fields[idxStory].Trim() : "",
                        X = double.Parse(fields[idxX].Trim(), CultureInfo.InvariantCulture),
                        Y = double.Parse(fields[idxY].Trim(), CultureInfo.InvariantCulture),
                        Z = idxZ >= 0 && idxZ < fields.Length ? double.Parse(fields[idxZ].Trim(), CultureInfo.InvariantCulture) : 0
                    };
                    result[fp.UniqueName] = fp;
                }
                catch
                {
                }
            }

            ctx.Log("✅ " + result.Count + " نقطه از Point Connectivity خوانده شد");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در GetPointCoordinates: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Reads an existing beam CSV rather than exporting one. The name column may be titled "Unique
    /// Name" or "UniqueName", and both end point columns are required. Rows too short for the
    /// required columns are skipped.
    /// </summary>
    private static List<FamilyBeam> GetBeamConnectivity(ControlContext ctx, string csvPath)
    {
        var result = new List<FamilyBeam>();

        try
        {
            if (!File.Exists(csvPath))
            {
                ctx.Log("⚠️ فایل Beam Connectivity موجود نیست");
                return result;
            }

            var lines = File.ReadAllLines(csvPath);
            if (lines.Length < 2)
            {
                return result;
            }

            var header = lines[0].Split(',');
            int idxName = IndexOf(header, "Unique Name", "UniqueName");
            int idxStory = IndexOf(header, "Story");
            int idxPtI = IndexOf(header, "UniquePtI");
            int idxPtJ = IndexOf(header, "UniquePtJ");

            if (idxName < 0 || idxPtI < 0 || idxPtJ < 0)
            {
                ctx.Log("❌ ستون‌های مورد نیاز در Beam Connectivity یافت نشد");
                return result;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                var fields = lines[i].Split(',');
                if (fields.Length <= Math.Max(Math.Max(idxName, idxPtI), idxPtJ))
                {
                    continue;
                }

                try
                {
                    result.Add(new FamilyBeam
                    {
                        UniqueName = fields[idxName].Trim(),
                        Story = idxStory >= 0 && idxStory < fields.Length ? fields[idxStory].Trim() : "",
                        UniquePtI = fields[idxPtI].Trim(),
                        UniquePtJ = fields[idxPtJ].Trim()
                    });
                }
                catch
                {
                }
            }

            ctx.Log("✅ " + result.Count + " تیر از Beam Connectivity خوانده شد");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در GetBeamConnectivity: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns the first header position whose trimmed text equals any given name, ignoring case,
    /// or -1 if none matches. For the header "Story, UniqueName ,X" and the name "uniquename", the
    /// result is 1.
    /// </summary>
    private static int IndexOf(string[] header, params string[] names)
    {
        for (int i = 0; i < header.Length; i++)
        {
            string h = header[i].Trim();
            foreach (var n in names)
            {
                if (h.Equals(n, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Falls back to the unique name when the lookup returns non-zero or throws, so the upgrade
    /// record always has a label.
    /// </summary>
    private static string LabelOf(cSapModel sap, string uniqueName)
    {
        try
        {
            string label = "";
            string story = "";
            return sap.FrameObj.GetLabelFromName(uniqueName, ref label, ref story) == 0 ? label : uniqueName;
        }
        catch
        {
            return uniqueName;
        }
    }

    /// <summary>
    /// Falls back to an empty story on a non-zero return or an exception.
    /// </summary>
    private static string StoryOf(cSapModel sap, string uniqueName)
    {
        try
        {
            string label = "";
            string story = "";
            return sap.FrameObj.GetLabelFromName(uniqueName, ref label, ref story) == 0 ? story : "";
        }
        catch
        {
            return "";
        }
    }
}
