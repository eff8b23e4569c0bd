/*
 * Exports two ETABS database tables, beam connectivity and frame section assignments, as
 * comma-separated CSV files in outputFolder, logging each success. It returns null on success, or
 * a Persian error message at the first failing export. Both out paths are set before any call, so
 * the caller receives them even when it gets an error.
 */
using System;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>جداول خامِ ورودیِ مدل که از ETABS گرفته می‌شوند.</summary>
public static class ModelTables
{
    public const string ConnectivityTable = "Beam Object Connectivity";
    public const string SectionPropertiesTable = "Frame Assignments - Section Properties";

    public static string Export(
        ControlContext ctx,
        cSapModel sap,
        string outputFolder,
        out string csvConnectivityPath,
        out string csvSectionPath)
    {
        csvConnectivityPath = Path.Combine(outputFolder, "BeamConnectivity.csv");
        csvSectionPath = Path.Combine(outputFolder, "FrameSectionProperties.csv");
        var fields = new[] { "" };
        var group = "";
        int total = 0;

        if (sap.DatabaseTables.GetTableForDisplayCSVFile(
                ConnectivityTable, ref fields, group, ref total, csvConnectivityPath, ",") != 0)
            return "خطا در گرفتن اطلاعات Beam Connectivity";

        ctx.Log("جدول Beam Connectivity دریافت شد");

        // The section table is exported with the editing-CSV call, unlike the display-CSV call
        // used for connectivity.
        if (sap.DatabaseTables.GetTableForEditingCSVFile(
                SectionPropertiesTable, group, ref total, csvSectionPath, ",") != 0)
            return "خطا در گرفتن اطلاعات Frame Section Properties";

        ctx.Log("جدول Frame Section Properties دریافت شد");
        return null;
    }
}
