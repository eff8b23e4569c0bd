using System;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// گرفتن جدول طراحیِ دیوار از مدلِ فعالِ ایتبس به صورتِ CSV
/// </summary>
public static class ModelTable
{
    /// <summary>
    /// Must match the ETABS database table key exactly, or the export returns a nonzero code and
    /// throws.
    /// </summary>
    public const string TableName = "Shear Wall Pier Design Summary - ACI 318-14";

    /// <summary>
    /// جدول را از مدلِ فعال گرفته، روی دیسک می‌نویسد و مسیرِ فایل را برمی‌گرداند.
    /// در صورتِ هر مشکلی استثنا پرتاب می‌کند.
    /// </summary>
    public static string ExportToCsv(ControlContext ctx)
    {
        string tableKey = TableName;
        cSapModel sap = (cSapModel)ctx.Etabs.SapModel;

        // انتخاب همهٔ بارها و ترکیب‌ها برای خروجی — بدون این کار جدول ممکن است خالی بماند
        SelectAllCasesAndCombosForOutput(ctx, sap);

        // خروجی CSV کنار بقیهٔ خروجی‌های پک، داخلِ پوشهٔ خروجی
        string csvPath = Path.Combine(ctx.OutputFolder, "ShearWallDesign.csv");

        // جداکننده کاما
        string[] fieldsKeysIncluded = new string[0];
        string tableVersion = "";
        int numberRecords = 0;

        ctx.Log("در حال گرفتن جدول از ایتبس…");
        int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(
            tableKey, ref fieldsKeysIncluded, tableVersion, ref numberRecords, csvPath, ",");

        // A nonzero code is treated as failure. The caller catches this and falls back to the
        // stress method.
        if (ret != 0)
            throw new Exception("ایتبس جدول «" + tableKey + "» را نداد. کد خطا: " + ret);

        // A zero return code alone is not trusted. The file must also exist on disk.
        if (!File.Exists(csvPath))
            throw new Exception("فایل جدول ساخته نشد: " + csvPath);

        ctx.Log("جدول گرفته شد.");
        return csvPath;
    }

    /// <summary>واحدِ طولِ مدل برای چاپِ نتیجه‌ها همسان با مدل.</summary>
    public static string LengthUnitName(ControlContext ctx)
    {
        try
        {
            switch (((cSapModel)ctx.Etabs.SapModel).GetPresentUnits())
            {
                case eUnits.lb_in_F: case eUnits.kip_in_F:
                    return "in";
                case eUnits.lb_ft_F: case eUnits.kip_ft_F:
                    return "ft";
                case eUnits.kN_mm_C: case eUnits.kgf_mm_C:
                case eUnits.N_mm_C: case eUnits.Ton_mm_C:
                    return "mm";
                case eUnits.kN_m_C: case eUnits.kgf_m_C:
                case eUnits.N_m_C: case eUnits.Ton_m_C:
                    return "m";
                case eUnits.kN_cm_C: case eUnits.kgf_cm_C:
                case eUnits.N_cm_C: case eUnits.Ton_cm_C:
                    return "cm";
                // Any unit system not listed, or a failed read, gives "؟". This method never
                // throws.
                default:
                    return "؟";
            }
        }
        catch (Exception ex)
        {
            ctx.Log("واحد طول مدل خوانده نشد: " + ex.Message);
            return "؟";
        }
    }

    /// <summary>
    /// همهٔ حالت‌های بارگذاری و ترکیب‌ها را برای خروجی و جدول‌های دیوار انتخاب می‌کند.
    /// </summary>
    static void SelectAllCasesAndCombosForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return;
        try
        {
            ctx.Log("انتخاب همهٔ حالت‌های بارگذاری و ترکیب‌ها برای خروجی");
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();

            int n = 0;
            string[] names = null;
            // Cases or combos are only selected when the name list returns 0 and is non-null.
            // Errors are logged and swallowed so the export still proceeds.
            if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null)
            {
                foreach (string nm in names) sap.Results.Setup.SetCaseSelectedForOutput(nm, true);
                ctx.Log("حالت‌های بارگذاری انتخاب‌شده: " + n);
            }
            int ncb = 0;
            string[] combos = null;
            if (sap.RespCombo.GetNameList(ref ncb, ref combos) == 0 && combos != null)
            {
                foreach (string nm in combos) sap.Results.Setup.SetComboSelectedForOutput(nm, true);
                ctx.Log("ترکیب‌های انتخاب‌شده: " + ncb);
            }
        }
        catch (Exception ex)
        {
            ctx.Log("هشدار — انتخاب حالت‌ها کامل نشد: " + ex.Message);
        }
    }
}
