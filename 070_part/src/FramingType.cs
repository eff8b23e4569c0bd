using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// تنظیم فریمینگ تایپ ستون‌ها به Sway Special
/// </summary>
public static class FramingType
{
    /// <summary>شمارهٔ آیتمِ بازنویسی (Framing Type)</summary>
    public const int OverwriteItem = 1;

    /// <summary>مقدارِ Sway Special برای آیتمِ Framing Type</summary>
    public const double SwaySpecial = 1.0;

    /// <summary>
    /// تنظیم همه ستون‌ها به Sway Special
    /// </summary>
    public static void SetSwaySpecial(ControlContext ctx, cSapModel sap, SectionInfoExtractor sections)
    {
        try
        {
            // دریافت لیست فریم‌ها
            int NumberNames = 0;
            string[] MyName = null;
            // The return code is not checked. If MyName stays null, the foreach throws, and the
            // catch below logs and rethrows.
            sap.FrameObj.GetNameList(ref NumberNames, ref MyName);

            int columnsFound = 0;
            int columnsSet = 0;

            foreach (string frameName in MyName)
            {
                // گرفتن مصالح و سکشن
                string matProp = "";
                string sAuto = "";
                // matProp receives the frame's section property name, which is the key
                // GetSectionInfo looks up.
                sap.FrameObj.GetSection(frameName, ref matProp, ref sAuto);

                // فیلتر کردن ستون‌ها
               // بررسی اینکه آیا ستون است
                var sectionInfo = sections.GetSectionInfo(matProp);
                // Frames whose section is unknown or not a column are skipped and do not count
                // toward columnsFound.
                if (sectionInfo != null && sectionInfo.IsColumn)
                {
                    columnsFound++;

                    // تنظیم Sway Special با بازنویسیِ طراحیِ ACI 318-14
                    int ret = sap.DesignConcrete.ACI318_14.SetOverwrite(
                        frameName, OverwriteItem, SwaySpecial, eItemType.Objects);

                    // A failed overwrite is logged and the loop continues. The summary reports
                    // set/found, so partial failures show there.
                    if (ret == 0)
                    {
                        columnsSet++;
                    }
                    else
                    {
                        ctx.Log("⚠️ خطا در تنظیم " + frameName + " - کد: " + ret);
                    }
                }
            }

            ctx.Log("✅ " + columnsSet + "/" + columnsFound + " ستون به Sway Special تنظیم شد");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در SetFramingType: " + ex.Message);
            throw;
        }
    }
}
