/*
 * Replaces the sections of members whose compactness check failed, then stops stacked columns from
 * growing toward the top. For each failed result it first searches the section dictionary for the
 * lightest section of the same shape that passes CompactnessEngine.Evaluate. If none passes and
 * the parameters allow it, it steps the plates up to build a new section in ETABS. Each new
 * section is read back through GetSectProps and added to the shared dictionary, so later members
 * can reuse it. Each successful assignment updates both the member and a name map, and the column
 * cascade then reads that map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// فاز دوم: ارتقای خودکارِ مقاطع مردود.
/// برای هر عضو مردود، کوچک‌ترین مقطع همسانِ شکل در همان جدول که
/// ابعادش از مقطع قبلی کمتر نباشد جستجو می‌شود. در صورت نبودِ
/// مصداق، مقطعِ جدیدی به‌صورت پارامتریک ساخته می‌شود.
/// پس از تعیین مقطع هر ستون، سلسله‌مراتب مقطعی برقرار می‌شود
/// (ستون طبقهٔ بالا ≤ طبقهٔ پایین).
/// </summary>
public static class CompactnessAutoUpgrader
{
    /// <summary>
    /// Returns one record per applied change, direct or cascaded, in the order applied.
    /// modelModified turns true once any SetSection call returns 0. Members in results are changed
    /// in place through SectionName, and sections gains every created section.
    /// </summary>
    public static List<UpgradedMemberRecord> Run(ControlContext ctx, cSapModel sap,
        List<MemberCompactnessResult> results, Dictionary<string, SteelSectionInfo> sections,
        CompactnessParameters p, out bool modelModified)
    {
        modelModified = false;
        var upgrades = new List<UpgradedMemberRecord>();
        // The failed list is built once, so the later changes to members do not alter which
        // results are processed. With nothing failed, the model lock is left as it is.
        var failed = results.Where(r => !r.OverallPassed).ToList();
        if (failed.Count == 0) return upgrades;

        ctx.Log("🔧 فاز ۲: شروع ارتقای خودکار " + failed.Count + " عضو مردود...");
        // Unlocks the model so the property definitions and frame assignments below can be made.
        sap.SetModelIsLocked(false);

        // مقطع فعلیِ هر عضو
        var assignedSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Passing members are included too, because the cascade looks up the current section of
        // every column through this map's indexer.
        foreach (var r in results)
            assignedSection[r.Member.UniqueName] = r.Member.SectionName;

        foreach (var fail in failed)
        {
            SteelSectionInfo pick = FindBestExistingSection(fail.Member, fail.Section, sections, p);

            if (pick == null && p.AllowNewSections)
                pick = CreateUpgradedSection(ctx, sap, fail.Member, fail.Section, sections, p);

            // Reassigning the failed member's own section would change nothing, so that case is
            // handled the same as finding no section.
            if (pick == null || string.Equals(pick.Name, fail.Section.Name, StringComparison.OrdinalIgnoreCase))
            {
                ctx.Log("   ⚠ مقطع مناسبی برای " + fail.Member.Label + "/" + fail.Member.Story +
                        " (" + fail.Section.Name + ") یافت یا ساخته نشد.");
                continue;
            }

            // A nonzero return leaves the member, the map and the record list untouched and writes
            // no log line.
            int ret = sap.FrameObj.SetSection(fail.Member.UniqueName, pick.Name, eItemType.Objects, 0, 0);
            if (ret == 0)
            {
                modelModified = true;
                // fail.Section still holds the old section, so the record and the log can name
                // both sections.
                assignedSection[fail.Member.UniqueName] = pick.Name;
                fail.Member.SectionName = pick.Name;
                upgrades.Add(new UpgradedMemberRecord
                {
                    UniqueName = fail.Member.UniqueName, Label = fail.Member.Label,
                    Story = fail.Member.Story, RoleText = RoleLabel(fail.Member.Role),
                    OldSection = fail.Section.Name, NewSection = pick.Name,
                    Reason = fail.GoverningReason, IsCascade = false
                });
                ctx.Log("   ✅ " + fail.Member.Label + "/" + fail.Member.Story + ": " +
                        fail.Section.Name + " ← " + pick.Name);
            }
        }

        // The cascade runs only after at least one direct change, and it compares columns using
        // the updated map.
        if (modelModified)
            ApplyColumnHierarchyCascade(ctx, sap, results, sections, assignedSection, upgrades, ref modelModified);

        return upgrades;
    }

    /// <summary>کوچک‌ترین مقطع همان شکل با ابعاد هندسی برابر یا بزرگ‌تر.</summary>
    private static SteelSectionInfo FindBestExistingSection(SteelMemberInfo member, SteelSectionInfo current,
        Dictionary<string, SteelSectionInfo> sections, CompactnessParameters p)
    {
        // Candidates have the same shape and a different name, and are not smaller in area, depth
        // or flange width by more than 0.001. They are sorted by area, so the first one that
        // passes is the lightest. Example: with a current A of 100, candidates with A 99.9995, 120
        // and 150 are tried in that order.
        var candidates = sections.Values
            .Where(s => s.Shape == current.Shape && !string.Equals(s.Name, current.Name, StringComparison.OrdinalIgnoreCase))
            .Where(s => s.A >= current.A - 0.001 && s.D >= current.D - 0.001 && s.Bf >= current.Bf - 0.001)
            .OrderBy(s => s.A).ToList();

        foreach (SteelSectionInfo c in candidates)
        {
            MemberCompactnessResult ev = CompactnessEngine.Evaluate(member, c, p);
            // A candidate is taken only when OverallPassed holds for this member, which includes
            // slenderness where it applies.
            if (ev.OverallPassed) return c;
        }
        return null;
    }

    /// <summary>ساخت مقطع جدید: افزایش پلّه‌ای ورق‌بندی (≈ ۲ میلی‌متر در هر گام).</summary>
    private static SteelSectionInfo CreateUpgradedSection(ControlContext ctx, cSapModel sap, SteelMemberInfo member,
        SteelSectionInfo cur, Dictionary<string, SteelSectionInfo> sections, CompactnessParameters p)
    {
        // The working dimensions carry over from step to step, so each step builds on the previous
        // one and not on the failed section.
        double d = cur.D, bf = cur.Bf, tf = cur.Tf, tw = cur.Tw, rCorner = cur.R;

        // There are at most 12 tries. Steps 1 to 6 only thicken the plates, and steps 7 to 12 also
        // enlarge the outline. For a box 300x300-10x10, step 1 gives BOX300X300-12X12, step 7
        // gives BOX325X325-24X24 and step 12 gives BOX450X450-34X34. If no step passes, null is
        // returned.
        for (int step = 1; step <= 12; step++)
        {
            string name = null;
            if (cur.Shape == SteelShapeKind.Box)
            {
                tf += 2; tw += 2;                               // افزایش ضخامت جان و بال
                if (step > 6) { d += 25; bf += 25; }
                // The corner radius given to ETABS is at least 2, even when the failed section's
                // radius is smaller or zero.
                double cr = Math.Max(rCorner, 2.0);
                // Box names carry depth, flange width and both plate thicknesses, rounded to whole
                // numbers in invariant culture; a name already present is reused as it stands.
                name = string.Format(CultureInfo.InvariantCulture, "BOX{0:0}X{1:0}-{2:0}X{3:0}", d, bf, tf, tw);
                var b = EnsureBoxSection(sap, name, cur.Material, d, bf, tf, tw, cr, cur, sections);
                if (b != null && CompactnessEngine.Evaluate(member, b, p).OverallPassed)
                {
                    ctx.Log("   🆕 مقطع جدید ساخته شد: " + b.Name);
                    return b;
                }
            }
            else if (cur.Shape == SteelShapeKind.I)
            {
                tf += 2; tw += 2;
                if (step > 6) { d += 20; bf += 10; }
                name = string.Format(CultureInfo.InvariantCulture, "PG{0:0}X{1:0}-{2:0}X{3:0}", d, bf, tf, tw);
                var il = EnsureISection(sap, name, cur.Material, d, bf, tf, tw, rCorner, cur, sections);
                if (il != null && CompactnessEngine.Evaluate(member, il, p).OverallPassed)
                {
                    ctx.Log("   🆕 مقطع جدید ساخته شد: " + il.Name);
                    return il;
                }
            }
            else if (cur.Shape == SteelShapeKind.Pipe)
            {
                // A pipe has one wall thickness, held in tw, so bf and tf are not grown for this
                // shape.
                tw += 2;
                if (step > 6) { d += 20; }
                name = string.Format(CultureInfo.InvariantCulture, "PIPE{0:0}X{1:0}", d, tw);
                var pp = EnsurePipeSection(sap, name, cur.Material, d, tw, cur, sections);
                if (pp != null && CompactnessEngine.Evaluate(member, pp, p).OverallPassed)
                {
                    ctx.Log("   🆕 مقطع جدید ساخته شد: " + pp.Name);
                    return pp;
                }
            }
            else if (cur.Shape == SteelShapeKind.Channel)
            {
                tf += 2; tw += 2;
                if (step > 6) { d += 20; bf += 10; }
                name = string.Format(CultureInfo.InvariantCulture, "CH{0:0}X{1:0}-{2:0}X{3:0}", d, bf, tf, tw);
                var ch = EnsureChannelSection(sap, name, cur.Material, d, bf, tf, tw, cur, sections);
                if (ch != null && CompactnessEngine.Evaluate(member, ch, p).OverallPassed)
                {
                    ctx.Log("   🆕 مقطع جدید ساخته شد: " + ch.Name);
                    return ch;
                }
            }
            else break;
        }
        return null;
    }

    private static SteelSectionInfo EnsureBoxSection(cSapModel sap, string name, string mat,
        double d, double bf, double tf, double tw, double cornerR, SteelSectionInfo template,
        Dictionary<string, SteelSectionInfo> sections)
    {
        // The lookup by generated name comes first, so a section that already exists is returned
        // without being defined again in ETABS.
        if (sections.TryGetValue(name, out SteelSectionInfo ex)) return ex;
        // The call with a corner radius is tried first. If ETABS returns nonzero, the call without
        // a radius is tried, and null is returned only when both fail.
        int ret = sap.PropFrame.SetTube_1(name, mat, d, bf, tf, tw, cornerR, -1, "", "");
        if (ret != 0)
            ret = sap.PropFrame.SetTube(name, mat, d, bf, tf, tw, -1, "", "");
        if (ret != 0) return null;
        return RegisterNewSection(sap, name, SteelShapeKind.Box, mat, d, bf, tf, tw, cornerR,
            SteelProductionKind.BuiltUp, template, sections);
    }

    private static SteelSectionInfo EnsureISection(cSapModel sap, string name, string mat,
        double d, double bf, double tf, double tw, double r, SteelSectionInfo template,
        Dictionary<string, SteelSectionInfo> sections)
    {
        if (sections.TryGetValue(name, out SteelSectionInfo ex)) return ex;
        // The bottom flange gets the same width and thickness as the top flange.
        int ret = sap.PropFrame.SetISection_1(name, mat, d, bf, tf, tw, bf, tf, r, -1, "", "");
        if (ret != 0)
            ret = sap.PropFrame.SetISection(name, mat, d, bf, tf, tw, bf, tf, -1, "", "");
        if (ret != 0) return null;
        return RegisterNewSection(sap, name, SteelShapeKind.I, mat, d, bf, tf, tw, r,
            SteelProductionKind.BuiltUp, template, sections);
    }

    private static SteelSectionInfo EnsurePipeSection(cSapModel sap, string name, string mat,
        double d, double tw, SteelSectionInfo template, Dictionary<string, SteelSectionInfo> sections)
    {
        if (sections.TryGetValue(name, out SteelSectionInfo ex)) return ex;
        if (sap.PropFrame.SetPipe(name, mat, d, tw, -1, "", "") != 0) return null;
        // For a pipe, depth also fills the width field and the wall thickness fills both thickness
        // fields.
        return RegisterNewSection(sap, name, SteelShapeKind.Pipe, mat, d, d, tw, tw, 0,
            SteelProductionKind.RolledTube, template, sections);
    }

    private static SteelSectionInfo EnsureChannelSection(cSapModel sap, string name, string mat,
        double d, double bf, double tf, double tw, SteelSectionInfo template,
        Dictionary<string, SteelSectionInfo> sections)
    {
        if (sections.TryGetValue(name, out SteelSectionInfo ex)) return ex;
        if (sap.PropFrame.SetChannel(name, mat, d, bf, tf, tw, -1, "", "") != 0) return null;
        return RegisterNewSection(sap, name, SteelShapeKind.Channel, mat, d, bf, tf, tw, 0,
            SteelProductionKind.BuiltUp, template, sections);
    }

    /// <summary>ثبت مشخصات مقطع جدید در فرهنگ داده برای استفاده در همین جلسه.</summary>
    private static SteelSectionInfo RegisterNewSection(cSapModel sap, string name, SteelShapeKind shape,
        string mat, double d, double bf, double tf, double tw, double r, SteelProductionKind prod,
        SteelSectionInfo template, Dictionary<string, SteelSectionInfo> sections)
    {
        double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0;
        double s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
        // Area, inertias and radii of gyration are read from ETABS after the definition instead of
        // being computed here.
        sap.PropFrame.GetSectProps(name, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33,
            ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

        // E, Fy and Fu are copied from the failed section, so the new section is evaluated with
        // the same steel.
        var s = new SteelSectionInfo
        {
            Name = name, Shape = shape, Material = mat, Production = prod,
            D = d, Bf = bf, Tf = tf, Tw = tw,
            Bfb = (shape == SteelShapeKind.I) ? bf : 0, Tfb = (shape == SteelShapeKind.I) ? tf : 0,
            R = r, A = area, I22 = i22, I33 = i33, R22 = r22, R33 = r33,
            E = template.E, FyNominal = template.FyNominal, FuModel = template.FuModel
        };
        sections[name] = s;
        return s;
    }

    /// <summary>
    /// سلسله‌مراتب مقطعی: در هر ردیف قائم ستون‌ها، مقطع طبقهٔ بالاتر
    /// نباید بزرگ‌تر (از نظر سطح و ابعاد) از طبقهٔ پایین‌تر باشد.
    /// </summary>
    private static void ApplyColumnHierarchyCascade(ControlContext ctx, cSapModel sap,
        List<MemberCompactnessResult> results, Dictionary<string, SteelSectionInfo> sections,
        Dictionary<string, string> assignedSection, List<UpgradedMemberRecord> upgrades, ref bool modelModified)
    {
        // All columns are included, passing or not, because a passing column below an upgraded one
        // may need raising.
        var columns = results.Where(r => r.Member.Role == FrameRoleKind.Column).Select(r => r.Member).ToList();
        if (columns.Count < 2) return;

        // گروه‌بندی به ردیف قائم بر اساس موقعیت افقی مشترک (تحمل ۱۵۰ میلی‌متر)
        var columnLines = new List<List<SteelMemberInfo>>();
        foreach (SteelMemberInfo c in columns)
        {
            List<SteelMemberInfo> line = null;
            foreach (List<SteelMemberInfo> l in columnLines)
            {
                SteelMemberInfo head = l[0];
                // A column is compared only with the first member of each line, and it joins the
                // first line within 150 of that member in both X and Y. Example: with the head at
                // X 0, a column at X 140 joins that line, but one at X 280 starts a new line.
                if (Math.Abs(head.MidX - c.MidX) <= 150 && Math.Abs(head.MidY - c.MidY) <= 150)
                { line = l; break; }
            }
            if (line == null)
            {
                line = new List<SteelMemberInfo>();
                columnLines.Add(line);
            }
            line.Add(c);
        }

        foreach (List<SteelMemberInfo> line in columnLines)
        {
            // After sorting by descending mid-height, index 0 is the top column and each pair is
            // an upper column and the one directly below it.
            line.Sort((a, b) => b.MidZ.CompareTo(a.MidZ)); // از بالا به پایین
            for (int i = 0; i < line.Count - 1; i++)
            {
                SteelMemberInfo upper = line[i];
                SteelMemberInfo lower = line[i + 1];
                if (!sections.TryGetValue(assignedSection[upper.UniqueName], out SteelSectionInfo su)) continue;
                if (!sections.TryGetValue(assignedSection[lower.UniqueName], out SteelSectionInfo sl)) continue;

                // The change is triggered when area, depth or flange width is larger above by more
                // than 0.001, and the lower column then takes the upper column's own section. The
                // map is updated before the next pair, so a raise carries downward: areas of 120,
                // 100 and 110 from the top all become 120. The cascaded section is not
                // re-evaluated.
                if (su.A > sl.A + 0.001 || su.D > sl.D + 0.001 || su.Bf > sl.Bf + 0.001)
                {
                    int ret = sap.FrameObj.SetSection(lower.UniqueName, su.Name, eItemType.Objects, 0, 0);
                    if (ret == 0)
                    {
                        modelModified = true;
                        string old = sl.Name;
                        assignedSection[lower.UniqueName] = su.Name;
                        lower.SectionName = su.Name;
                        upgrades.Add(new UpgradedMemberRecord
                        {
                            UniqueName = lower.UniqueName, Label = lower.Label, Story = lower.Story,
                            RoleText = "ستون", OldSection = old, NewSection = su.Name,
                            Reason = "رعایت سلسله‌مراتب ستون (تبعیت از ستون طبقهٔ " + upper.Story + ")",
                            IsCascade = true
                        });
                        ctx.Log("   ⬇️ سلسله‌مراتب ستون " + lower.Label + "/" + lower.Story + ": " + old + " ← " + su.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Column and brace get their own labels, and every other role falls to the beam label.
    /// </summary>
    public static string RoleLabel(FrameRoleKind role)
    {
        switch (role)
        {
            case FrameRoleKind.Column: return "ستون";
            case FrameRoleKind.Brace: return "مهاربند";
            default: return "تیر";
        }
    }
}
