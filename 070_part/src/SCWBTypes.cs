/*
 * Plain data types for the strong column – weak beam check. SCWBSettings is filled from the form.
 * SCWBCheckResponse gathers the totals and per-column lists that SCWBReport and TextReport read.
 * The remaining classes describe single columns: an upgrade, an ignore with its reason, a failing
 * joint row with its major and minor B/C ratios and combinations, and a base coordinate.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;

/// <summary>تنظیماتِ کنترلِ SCWB از فرم</summary>
public class SCWBSettings
{
    /// <summary>
    /// SCWBReport prints this limit in the B/C formula, and TextReport writes it in the settings
    /// line.
    /// </summary>
    public double BCRatioLimit { get; set; } = 1.0;
    public string PushLoadComboName { get; set; } = "PUSH";
    /// <summary>MPa — فقط وقتی f'c ِ مقطع خوانده نشود</summary>
    public double ConcreteStrength { get; set; } = 30;
    public int MaxIterations { get; set; } = 5;

    /// <summary>
    /// Each form value falls back to the property's default when the form has no entry.
    /// </summary>
    public static SCWBSettings FromForm(ControlContext ctx)
    {
        var s = new SCWBSettings();
        s.BCRatioLimit = ctx.GetNumber("BCRatioLimit", s.BCRatioLimit);
        s.PushLoadComboName = ctx.GetText("PushLoadComboName", s.PushLoadComboName);
        s.ConcreteStrength = ctx.GetNumber("ConcreteStrength", s.ConcreteStrength);
        // The cast truncates, so a form value of 4.9 becomes 4 iterations.
        s.MaxIterations = (int)ctx.GetNumber("MaxIterations", s.MaxIterations);
        return s;
    }
}

/// <summary>نتیجهٔ کنترلِ ستون قوی - تیر ضعیف</summary>
public class SCWBCheckResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int TotalProblematic { get; set; }
    public int TotalUpgraded { get; set; }
    public int TotalIgnored { get; set; }
    public int TotalArticulated { get; set; }
    /// <summary>ستون‌هایی که پس از آخرین دور هنوز B/C بیش از حد دارند</summary>
    public int Remaining { get; set; }
    public double DurationMinutes { get; set; }
    public string ReportFilePath { get; set; }
    /// <summary>
    /// The lists start empty, so the report loops can iterate them without a null check.
    /// </summary>
    public List<SCWBColumnUpgradeInfo> UpgradedColumns { get; set; } = new List<SCWBColumnUpgradeInfo>();
    public List<ColumnIgnoreInfo> IgnoredColumns { get; set; } = new List<ColumnIgnoreInfo>();
    /// <summary>
    /// TextReport.Save writes each entry as a warning line. SCWBReport does not show them.
    /// </summary>
    public List<string> ChainFailures { get; set; } = new List<string>();
}

public class SCWBColumnUpgradeInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public bool WasArticulated { get; set; }
    public int Iteration { get; set; }
}

public class ColumnIgnoreInfo
{
    public string UniqueName { get; set; }
    public string Story { get; set; }
    public string Reason { get; set; }
}

/// <summary>یک ردیفِ خراب از Joint Design Summary</summary>
public class ProblematicColumn
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public double BCMajorRatio { get; set; }
    public double BCMinorRatio { get; set; }
    public string BCMajorCombo { get; set; }
    public string BCMinorCombo { get; set; }
}

/// <summary>مختصاتِ پایهٔ ستون (mm) و طبقه‌اش</summary>
public class ColumnCoordinate
{
    public string UniqueName { get; set; }
    public string Story { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// ColumnGeometry fills this with the lower end's elevation in mm.
    /// </summary>
    public double Z { get; set; }
}
