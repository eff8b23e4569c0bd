/*
 * Finds beams that fail design, moves each to the next larger beam section, then evens out its
 * group. CheckAndUpgrade groups the beams listed in wallBeams by story and label, keeping one
 * record per unique name. It rebuilds the response's failing-beam list and, unless checkOnly is
 * set, replaces each failing, non-ignored beam's section with ClosestLargerBeam's choice. Any
 * group that changed then has its non-auto-ignored beams set to the group's largest section. Dims
 * caches sizes per section name in a static dictionary, which is cleared whenever a different
 * SectionInfoExtractor instance is passed. Lookup prefers the extractor's dimensions, divided by
 * ten, and falls back to parsing the section name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public static class BeamGroupUpgrade
{
    /// <summary>
    /// A default value (zero sizes, IsBeam false) has zero Area. ClosestLargerBeam rejects such
    /// sections and LargestInGroup never picks them.
    /// </summary>
    public struct BeamDims
    {
        public double Width;
        public double Height;
        public bool IsBeam;

        public double Area
        {
            get { return Width * Height; }
        }
    }

    // کش ابعاد هر سکشن؛ با تغییر منبع سکشن‌ها پاک می‌شود
    private static readonly Dictionary<string, BeamDims> _dims =
        new Dictionary<string, BeamDims>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared by reference, so passing a different extractor, or switching between null and an
    /// extractor, empties the cache.
    /// </summary>
    private static SectionInfoExtractor _dimsOwner;

    /// <summary>
    /// Returns true only when at least one failing beam got a larger section in this call.
    /// checkOnly, errors and groups with nothing to fix return false. The model is unlocked for
    /// section changes except under checkOnly, and relocked in finally on every path.
    /// </summary>
    public static bool CheckAndUpgrade(
        ControlContext ctx,
        cSapModel sap,
        List<BeamData> allBeams,
        HashSet<string> wallBeams,
        IgnoredBeams ignored,
        int iteration,
        Wall25CheckResponse response,
        SectionInfoExtractor sections,
        bool checkOnly = false)
    {
        try
        {
            if (!checkOnly)
            {
                sap.SetModelIsLocked(false);
            }

            bool upgraded = false;

            var groups = GroupByStoryLabel(allBeams, wallBeams);
            ctx.Log("تعداد گروه‌های تیر برای بررسی: " + groups.Count);

            // تیرهای رد — همیشه محاسبه می‌شود (حالت وارسیِ پایانی هم از همین می‌خواند)
            response.LastBadBeams.Clear();
            // Beams excluded by label are still listed, marked as excluded. Only auto-ignored
            // beams are left out.
            foreach (var kv in groups)
            {
                foreach (var beam in kv.Value)
                {
                    if (DesignData.IsProblematic(beam) && !ignored.IsAutoIgnored(beam.UniqueName))
                    {
                        response.LastBadBeams.Add("تیر " + beam.Label + "/" + beam.Story
                            + " (" + beam.Section + "، «" + beam.ErrMsg + "»"
                            + (ignored.ShouldIgnore(beam.Label) ? "، مستثنا با لیبل" : "") + ")");
                    }
                }
            }
            // The check-only path returns before any section change. The finally block still
            // relocks the model.
            if (checkOnly)
            {
                ctx.Log("وارسیِ پایانی — تیرهای رد: " + response.LastBadBeams.Count);
                return false;
            }

            foreach (var kv in groups)
            {
                var beams = kv.Value;
                string story = beams.Count > 0 ? beams[0].Story : "";
                string label = beams.Count > 0 ? beams[0].Label : "";
                ctx.Log("--- بررسی گروه تیر: Story=" + story + ", Label=" + label + " ---");

                // بررسی ایرادهای تیر
                var problematicBeams = new List<BeamData>();
                foreach (var beam in beams)
                {
                    // This list still contains ignored beams. They are filtered out one by one
                    // below so they can be counted and reported.
                    if (DesignData.IsProblematic(beam))
                    {
                        problematicBeams.Add(beam);
                    }
                }

                if (problematicBeams.Count == 0)
                {
                    ctx.Log("✅ همه تیرهای این گروه OK هستند");
                    continue;
                }

                ctx.Log("🔴 " + problematicBeams.Count + " تیر مشکل‌دار در این گروه");
                bool groupUpgraded = false;

                foreach (var beam in problematicBeams)
                {
                    // بررسی ignore — Ignore List + LABEL
                    if (ignored.ShouldIgnore(beam.Label, beam.UniqueName))
                    {
                        ctx.Log("⏭️ تیر " + beam.Label + " (" + beam.UniqueName + ") Ignore شد");

                        // هر تیر فقط یک بار شمرده می‌شود؛ مستثنای خودکار در فهرست لیبل‌ها نمی‌آید
                        if (response.IgnoredSeen.Add(beam.UniqueName))
                        {
                            response.IgnoredBeamsCount++;
                        }

                        if (!ignored.IsAutoIgnored(beam.UniqueName)
                            && !response.IgnoredBeamLabels.Contains(beam.Label))
                        {
                            response.IgnoredBeamLabels.Add(beam.Label);
                        }
                        continue;
                    }

                    string currentSection = beam.Section;
                    ctx.Log("  تیر " + beam.UniqueName + ": خطا='" + beam.ErrMsg + "', سکشن فعلی=" + currentSection);

                    // Returns currentSection unchanged when nothing larger fits, which the
                    // comparison below treats as "no upgrade".
                    string newSection = ClosestLargerBeam(ctx, sap, currentSection, sections);
                    if (newSection != currentSection)
                    {
                        if (sap.FrameObj.SetSection(beam.UniqueName, MaterialGuard.Frame(sap, beam.UniqueName, newSection)) == 0)
                        {
                            ctx.Log("    ✅ ارتقا: " + currentSection + " → " + newSection);
                            response.BeamUpgrades.Add(new BeamUpgradeInfo
                            {
                                UniqueName = beam.UniqueName,
                                Label = beam.Label,
                                Story = beam.Story,
                                OldSection = currentSection,
                                NewSection = newSection,
                                ErrorMessage = beam.ErrMsg,
                                Iteration = iteration
                            });
                            // Updating beam.Section lets LargestInGroup below see the new section.
                            // This happens only after SetSection reports success.
                            beam.Section = newSection;
                            upgraded = true;
                            groupUpgraded = true;
                        }
                    }
                    else
                    {
                        ctx.Log("    ⚠️ هیچ سکشن بزرگتری پیدا نشد!");
                    }
                }

                // یکسان‌سازی سکشن کل گروه — تیرهای مستثنای خودکار کنار گذاشته می‌شوند
                if (groupUpgraded)
                {
                    ctx.Log("  🔄 شروع یکسان‌سازی کل گروه...");

                    // Beams skipped by label above are still included here. Only auto-ignored
                    // beams are excluded from unification.
                    var unignoredBeams = beams.FindAll((BeamData b) => { return !ignored.IsAutoIgnored(b.UniqueName); });
                    // Returns an empty string if no beam in the list has a positive area. In that
                    // case every beam with a section differs from it and is sent to SetSection
                    // with that value.
                    string largestSecInGroup = LargestInGroup(unignoredBeams, sections);
                    ctx.Log("  بزرگترین سکشن در گروه پس از ارتقا: " + largestSecInGroup);

                    int unifiedCount = 0;
                    foreach (var beam in unignoredBeams)
                    {
                        if (beam.Section != largestSecInGroup)
                        {
                            // OldSection comes from beam.Section. For beams upgraded earlier in
                            // this call, that already holds their new section.
                            if (sap.FrameObj.SetSection(beam.UniqueName, MaterialGuard.Frame(sap, beam.UniqueName, largestSecInGroup)) == 0)
                            {
                                ctx.Log("    ✅ یکسان‌سازی " + beam.UniqueName + ": " + beam.Section + " → " + largestSecInGroup);
                                response.BeamUpgrades.Add(new BeamUpgradeInfo
                                {
                                    UniqueName = beam.UniqueName,
                                    Label = beam.Label,
                                    Story = beam.Story,
                                    OldSection = beam.Section,
                                    NewSection = largestSecInGroup,
                                    ErrorMessage = "Uniformity Upgrade",
                                    Iteration = iteration
                                });
                                unifiedCount++;
                            }
                        }
                    }
                    if (unifiedCount > 0)
                    {
                        ctx.Log("  📊 " + unifiedCount + " تیر دیگر یکسان‌سازی شدند");
                    }
                }
            }

            ctx.Log("نتیجه کلی بررسی تیرها: ارتقا انجام شد = " + upgraded.ToString());
            return upgraded;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در بررسی تیرها: " + ex.Message);
            return false;
        }
        finally
        {
            // Runs on every path, including checkOnly and exceptions, so the model always ends
            // locked.
            sap.SetModelIsLocked(true);
        }
    }

    /// <summary>
    /// Removes duplicates case-insensitively by unique name, keeping the first record, and drops
    /// records with no name. If the kept record passes but a later duplicate fails, the failure
    /// message is copied onto the kept record, which is the caller's own object. For example, A("")
    /// followed by A("fail") leaves one A with ErrMsg "fail". Only beams in wallBeams are grouped,
    /// under the key "Story|Label".
    /// </summary>
    private static Dictionary<string, List<BeamData>> GroupByStoryLabel(
        List<BeamData> allBeams,
        HashSet<string> wallBeams)
    {
        var groups = new Dictionary<string, List<BeamData>>();
        var byName = new Dictionary<string, BeamData>(StringComparer.OrdinalIgnoreCase);
        var distinct = new List<BeamData>();

        foreach (var beam in allBeams)
        {
            if (string.IsNullOrEmpty(beam.UniqueName))
            {
                continue;
            }

            BeamData existing;
            if (!byName.TryGetValue(beam.UniqueName, out existing))
            {
                byName[beam.UniqueName] = beam;
                distinct.Add(beam);
            }
            else if (!DesignData.IsProblematic(existing) && DesignData.IsProblematic(beam))
            {
                existing.ErrMsg = beam.ErrMsg;
            }
        }

        foreach (var beam in distinct)
        {
            if (wallBeams.Contains(beam.UniqueName))
            {
                string key = beam.Story + "|" + beam.Label;
                List<BeamData> group;
                if (!groups.TryGetValue(key, out group))
                {
                    group = new List<BeamData>();
                    groups[key] = group;
                }
                group.Add(beam);
            }
        }

        return groups;
    }

    // sections اختیاری — بدون آن فقط نام سکشن تجزیه می‌شود
    public static string LargestInGroup(List<BeamData> beams, SectionInfoExtractor sections = null)
    {
        string largest = "";
        double maxArea = 0;

        foreach (var beam in beams)
        {
            double area = Dims(beam.Section, sections).Area;
            if (area > maxArea)
            {
                maxArea = area;
                largest = beam.Section;
            }
        }

        return largest;
    }

    /// <summary>
    /// A candidate must be a beam with positive area, width and height each at least the current
    /// value minus 0.5, and area strictly larger. Among those, the smallest area wins. For current
    /// 30×50 (1500): 25×70 fails the width test, and 30×60 (1800) loses to 35×50 (1750). Equal
    /// areas keep the earlier name in the list.
    /// </summary>
    public static string ClosestLargerBeam(ControlContext ctx, cSapModel sap, string currentSection, SectionInfoExtractor sections = null)
    {
        try
        {
            var cur = Dims(currentSection, sections);
            if (!cur.IsBeam || cur.Area <= 0)
            {
                return currentSection;
            }

            double curArea = cur.Area;

            int num = 0;
            string[] names = null;
            // A failed or empty name list leaves the section unchanged.
            if (sap.PropFrame.GetNameList(ref num, ref names) != 0 || num == 0)
            {
                return currentSection;
            }

            string cand = currentSection;
            double best = double.MaxValue;

            ctx.Log("  جستجوی سکشن بزرگتر برای تیر " + currentSection + " (مساحت فعلی=" + curArea + "):");

            foreach (string name in names)
            {
                var d = Dims(name, sections);
                if (!d.IsBeam || d.Area <= 0) continue;
                double area = d.Area;
                ctx.Log("    - بررسی " + name + ": " + d.Width + "x" + d.Height + " = " + area);
                if (d.Width >= cur.Width - 0.5 && d.Height >= cur.Height - 0.5 && area > curArea && area < best)
                {
                    cand = name;
                    best = area;
                    ctx.Log("      ✅ کاندید جدید: " + cand + " (مساحت=" + best + ")");
                }
            }

            if (cand == currentSection)
            {
                ctx.Log("    ❌ هیچ سکشن بزرگتری برای تیر " + currentSection + " پیدا نشد!");
            }
            else
            {
                ctx.Log("    🎯 سکشن انتخاب شده: " + cand + " (مساحت=" + best + ")");
            }

            return cand;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در GetClosestLargerBeamSection: " + ex.Message);
            return currentSection;
        }
    }

    /// <summary>
    /// An empty name returns zero sizes and is not cached. Cache keys ignore case, so "B30X50" and
    /// "b30x50" share one entry.
    /// </summary>
    public static BeamDims Dims(string sectionName, SectionInfoExtractor sections)
    {
        BeamDims d = new BeamDims();
        if (string.IsNullOrEmpty(sectionName)) return d;

        if (!ReferenceEquals(_dimsOwner, sections))
        {
            _dimsOwner = sections;
            _dims.Clear();
        }

        BeamDims cached;
        if (_dims.TryGetValue(sectionName, out cached)) return cached;

        d = Lookup(sectionName, sections);
        _dims[sectionName] = d;
        return d;
    }

    /// <summary>
    /// The extractor is used only when it reports both a positive width and a positive height.
    /// Otherwise the name is parsed. Extractor values are divided by ten, while name-parsed values
    /// are used unchanged.
    /// </summary>
    private static BeamDims Lookup(string sectionName, SectionInfoExtractor sections)
    {
        BeamDims d = new BeamDims();

        // منبع اصلی: اطلاعات سکشن
        DetailedSectionInfo info = sections != null ? sections.GetSectionInfo(sectionName) : null;
        if (info != null && info.Width > 0 && info.Height > 0)
        {
            d.Width = info.Width / 10.0;
            d.Height = info.Height / 10.0;
            d.IsBeam = info.IsBeam;
            return d;
        }

        // جایگزین با نام سکشن
        SectionNameInfo p = SectionName.Parse(sectionName);
        d.Width = p.Width;
        d.Height = p.Height;
        d.IsBeam = SectionName.IsBeam(sectionName);
        return d;
    }
}
