/*
 * Extends the column list with every other model frame whose label already appears in it, which
 * picks up same-named frames on other stories. Labels and unique names go into case-insensitive
 * sets. Each model frame is then looked up for its label and story. New matches are appended with
 * zero joint-shear ratios and a section from SectionCatalog.ForColumn. Errors are logged or
 * swallowed, and existing entries are never changed.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// تکمیل فهرست ستونهای هم‌نام
/// </summary>
public static class ColumnSiblings
{
    public static void Enrich(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
        List<ColumnInfo> allColumns)
    {
        try
        {
            var namesInCsv    = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var uniquesInCsv  = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in allColumns)
            {
                if (!string.IsNullOrEmpty(c.Label))
                    namesInCsv.Add(c.Label);
                if (!string.IsNullOrEmpty(c.UniqueName))
                    uniquesInCsv.Add(c.UniqueName);
            }

            // With no labels nothing could match, so the model's frame list is not read.
            if (namesInCsv.Count == 0)
                return;

            int nameCount = 0;
            string[] allNames = null;
            if (sap.FrameObj.GetNameList(ref nameCount, ref allNames)
                    == 0 && nameCount > 0 && allNames != null)
            {
                int added = 0;
                foreach (var name in allNames)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // Frames already in the list are skipped. Adding each new name to this set
                    // afterwards stops the same frame being appended twice.
                    if (uniquesInCsv.Contains(name)) continue;

                    try
                    {
                        int designProc = 0;
                        sap.FrameObj.GetDesignProcedure(name, ref designProc);

                        string nameOnly = "";
                        string story = "";
                        // A frame whose label lookup fails is skipped rather than added with an
                        // empty label.
                        if (sap.FrameObj.GetLabelFromName(name, ref nameOnly, ref story) != 0)
                            continue;

                        if (string.IsNullOrEmpty(nameOnly) || !namesInCsv.Contains(nameOnly))
                            continue;

                        var col = new ColumnInfo
                        {
                            UniqueName  = name,
                            Label       = nameOnly,
                            Story       = story,
                            JsMajorRatio = 0,
                            JsMinorRatio = 0
                        };
                        col.Section = SectionCatalog.ForColumn(ctx, sap, state, name);

                        // An exception for one frame, such as in ForColumn, drops only that frame
                        // through the inner catch.
                        allColumns.Add(col);
                        uniquesInCsv.Add(name);
                        added++;
                    }
                    catch
                    {
                        // frame تک با مشکل — نادیده
                    }
                }

                if (added > 0)
                    ctx.Log($"تعداد {added} ستون هم‌نام در طبقات دیگر اضافه شد");
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در غنی‌سازی لیست ستون‌ها: " + ex.Message);
        }    
    }
}
