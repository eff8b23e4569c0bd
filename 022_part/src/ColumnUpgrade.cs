using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// منطق ارتقای ستون‌ها
/// </summary>
public static class ColumnUpgrade
{
    /// <summary>
    /// سناریو C: ارتقای ستون با بررسی کامل تمام ستون‌های پایین
    /// </summary>
    public static bool WithFullValidation(
        ControlContext ctx,
        cSapModel sap,
        BorosheCheshmeState state,
        ColumnInfo currentColumn,
        List<ColumnInfo> allColumns,
        List<SectionInfo> availableSections,
        ref int upgradeCount)
    {
        // Candidates are tried smallest area first, then fewer bars, then thinner bars. The first
        // candidate whose whole lower chain can be brought up to it is applied. upgradeCount grows
        // by one for each lower column changed and by one for this column. Any exception ends the
        // attempt with false.
        try
        {
            var currentSection = currentColumn.Section;
            if (currentSection == null)
                return false;

            // فیلتر سکشن‌های بزرگتر (کاندید اصلی)
            var candidates = availableSections
                .Where(s => s.IsBetterThan(currentSection))
                .OrderBy(s => s.Area)
                .ThenBy(s => s.RebarCount)
                .ThenBy(s => s.RebarSize)
                .ToList();

            // With no larger section in the list, nothing is tried and the column keeps its
            // section.
            if (candidates.Count == 0)
            {
                ctx.Log($"هیچ سکشن بزرگتری برای {currentColumn.Label} در {currentColumn.Story} یافت نشد");
                return false;
            }

            // تلاش برای هر سکشن
            foreach (var candidateSection in candidates)
            {
                // چک کردن و ارتقای تمام ستون‌های پایین
                if (CheckAndUpgradeAllLowerColumns(ctx, sap, state, currentColumn, candidateSection, allColumns, availableSections, ref upgradeCount))
                {
                    // اعمال ارتقای ستون فعلی
                    if (Apply(ctx, sap, state, currentColumn, candidateSection))
                    {
                        upgradeCount++;
                        ctx.Log($"✅ ارتقای {currentColumn.Label} در {currentColumn.Story} به {candidateSection.Name}");
                        return true;
                    }
                }
            }

            // Reached when every candidate failed either in its lower chain or in its own Apply.
            // Lower columns changed along the way keep their new sections.
            ctx.Log($"❌ سکشن مناسب برای {currentColumn.Label} در {currentColumn.Story} یافت نشد");
            return false;
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در ارتقا {currentColumn.Label}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// چک کردن و ارتقای تمام ستون‌های پایین
    /// </summary>
    private static bool CheckAndUpgradeAllLowerColumns(
        ControlContext ctx,
        cSapModel sap,
        BorosheCheshmeState state,
        ColumnInfo currentColumn,
        SectionInfo candidateSection,
        List<ColumnInfo> allColumns,
        List<SectionInfo> availableSections,
        ref int upgradeCount)
    {
        // ⭐⭐ پیدا کردن تمام ستون‌های پایین تا پی
        var allLowerColumns = FindAllLowerColumnsToBase(state, currentColumn, allColumns);
        
        // Nothing is below to check when this is the lowest level or no lower level holds this
        // label.
        if (allLowerColumns.Count == 0)
            return true;

        // ⭐⭐ مرتب‌سازی از بالا به پایین (برای اعمال تغییرات از بالا به پایین)
        allLowerColumns = allLowerColumns.OrderByDescending(c => state.Stories.LevelOf(c.Story)).ToList();

        // ⭐⭐ بررسی و ارتقای تمام ستون‌های پایین
        for (int i = 0; i < allLowerColumns.Count; i++)
        {
            // The list runs top to bottom, so each column is checked against the one directly
            // above it, whose section may just have been raised. Example: with the current column
            // at level 3 and lower ones at 2 and 1, level 2 is checked against the candidate and
            // level 1 against level 2's section.
            var lowerCol = allLowerColumns[i];
            var lowerSection = lowerCol.Section;
            
            // سکشن لازم برای این ستون (ستون بالای آن)
            var requiredSectionForUpper = (i == 0) ? candidateSection : allLowerColumns[i - 1].Section;

            // ⭐ چک کردن آیا این ستون باید ارتقا یابد
            if (!IsSectionValidForLower(lowerSection, requiredSectionForUpper))
            {
                ctx.Log($"ستون {lowerCol.Label} در {lowerCol.Story} نیاز به ارتقا دارد");
                
                // پیدا کردن سکشن مناسب
                var minSection = FindMinimumValidSection(lowerSection, requiredSectionForUpper, availableSections);
                
                // No fitting section, or a failed Apply, stops the chain with false. Columns
                // already raised above it stay raised.
                if (minSection != null)
                {
                    // اعمال تغییر
                    if (Apply(ctx, sap, state, lowerCol, minSection))
                    {
                        upgradeCount++;
                        ctx.Log($"✅ ارتقای زنجیره‌ای: {lowerCol.Label} در {lowerCol.Story} به {minSection.Name}");
                        // به‌روزرسانی سکشن در لیست
                        lowerCol.Section = minSection;
                    }
                    else
                    {
                        ctx.Log($"❌ خطا در ارتقای {lowerCol.Label} در {lowerCol.Story}");
                        return false;
                    }
                }
                else
                {
                    ctx.Log($"❌ سکشن مناسب برای {lowerCol.Label} در {lowerCol.Story} یافت نشد");
                    return false;
                }
            }
        }
        
        return true;
    }

    /// <summary>
    /// پیدا کردن تمام ستون‌های پایین تا پی
    /// </summary>
    private static List<ColumnInfo> FindAllLowerColumnsToBase(
        BorosheCheshmeState state,
        ColumnInfo currentColumn,
        List<ColumnInfo> allColumns)
    {
        var result = new List<ColumnInfo>();
        int currentLevel = state.Stories.LevelOf(currentColumn.Story);
        
        foreach (var col in allColumns)
        {
            // Every column with the same label at a lower level counts, even if the levels are not
            // consecutive. The strict comparison leaves out the current column.
            if (string.Equals(col.Label, currentColumn.Label, StringComparison.OrdinalIgnoreCase) && state.Stories.LevelOf(col.Story) < currentLevel)
            {
                result.Add(col);
            }
        }
        
        return result;
    }

    /// <summary>
    /// بررسی آیا سکشن پایین برای ستون بالا مناسب است
    /// </summary>
    public static bool IsSectionValidForLower(SectionInfo lowerSection, SectionInfo upperSection)
    {
        // شرط 1: ابعاد سکشن پایین باید بزرگتر یا مساوی سکشن بالا باشد
        if (lowerSection.Width < upperSection.Width)
            return false;
        
        if (lowerSection.Height < upperSection.Height)
            return false;
        
        // شرط 2: تعداد میلگرد سکشن پایین باید بیشتر یا مساوی سکشن بالا باشد
        if (upperSection.RebarCount > 0 && lowerSection.RebarCount > 0)
        {
            if (lowerSection.RebarCount < upperSection.RebarCount)
                return false;
        }
        
        // شرط 3: قطر میلگرد سکشن پایین باید بیشتر یا مساوی سکشن بالا باشد
        if (upperSection.RebarSize > 0 && lowerSection.RebarSize > 0)
        {
            if (lowerSection.RebarSize < upperSection.RebarSize)
                return false;
        }
        
        // Equal sections pass. Only a smaller width or height fails, or, where both sides are
        // positive, fewer or thinner bars. A zero rebar value on either side, as on a beam
        // section, skips the bar checks.
        return true;
    }

    /// <summary>
    /// پیدا کردن کمترین سکشن بزرگتر از سکشن فعلی که با سکشن لازم سازگار باشد
    /// </summary>
    public static SectionInfo FindMinimumValidSection(
        SectionInfo currentSection,
        SectionInfo requiredMinSection,
        List<SectionInfo> availableSections)
    {
        // Returns null when no section is both larger than the current one and at least the
        // required one in every compared property. Ties break the same way as the candidate order.
        return availableSections
            .Where(s => s.IsBetterThan(currentSection) && IsSectionValidForLower(s, requiredMinSection))
            .OrderBy(s => s.Area)
            .ThenBy(s => s.RebarCount)
            .ThenBy(s => s.RebarSize)
            .FirstOrDefault();
    }

    /// <summary>
    /// اعمال سکشن جدید به ستون
    /// </summary>
    public static bool Apply(
        ControlContext ctx,
        cSapModel sap,
        BorosheCheshmeState state,
        ColumnInfo column,
        SectionInfo newSection)
    {
        // An analysed model is locked and rejects edits, so it is unlocked first. A nonzero return
        // counts as failure.
        try
        {
            // ⭐ باز کردن قفل ایتبس
            int retLock = sap.SetModelIsLocked(false);
            if (retLock != 0)
            {
                ctx.Log("خطا در باز کردن قفل ETABS");
                return false;
            }

            // ⭐ ارتقا به سکشن جدید
            ctx.Log($"ارتقای ستون {column.Label} از {column.Section} به {newSection}");
            
            // 0 applies the name to the object itself. The name set is whatever
            // MaterialGuard.Frame returns for the requested section.
            int ret = sap.FrameObj.SetSection(column.UniqueName, MaterialGuard.Frame(sap, column.UniqueName, newSection.Name), 0);

            if (ret == 0)
            {
                // The in-memory section changes only after the model has accepted it, which keeps
                // the two in step.
                column.Section = newSection;
                return true;
            }
            else
            {
                // Both a nonzero return and an exception record this section as failed for the
                // column.
                RememberFailed(state, column, newSection);
                ctx.Log($"خطا در اعمال سکشن {newSection.Name} - کد: {ret}");
                return false;
            }
        }
        catch (Exception ex)
        {
            RememberFailed(state, column, newSection);
            ctx.Log($"خطا در ارتقای ستون {column.Label}: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// به خاطر سپردن سکشن‌های ناموفق
    /// </summary>
    public static void RememberFailed(BorosheCheshmeState state, ColumnInfo column, SectionInfo failedSection)
    {
        // Keyed by UniqueName. A section already listed, as judged by List.Contains, is not added
        // twice.
        string key = column.UniqueName;
        
        if (!state.FailedUpgrades.ContainsKey(key))
        {
            state.FailedUpgrades[key] = new List<SectionInfo>();
        }
        
        if (!state.FailedUpgrades[key].Contains(failedSection))
        {
            state.FailedUpgrades[key].Add(failedSection);
        }
    }
    
    /// <summary>
    /// دریافت سکشن‌های ناموفق قبلی
    /// </summary>
    public static List<SectionInfo> GetFailed(BorosheCheshmeState state, string columnUniqueName)
    {
        if (state.FailedUpgrades.ContainsKey(columnUniqueName))
        {
            // Returns the stored list itself, so changing it changes the state. An unknown name
            // gets a fresh empty list that is not stored.
            return state.FailedUpgrades[columnUniqueName];
        }
        
        return new List<SectionInfo>();
    }
}
