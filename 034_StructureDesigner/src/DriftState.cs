/*
 * Carries the state of one run of the semi-smart algorithm: the settings, a timestamped working
 * directory under the output folder, cached section data, calibration values and size caps per
 * label. Other code builds file paths with FilePath, so the CSVs written through it land in the
 * same folder as the report.
 */
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// وضعیتِ یک نوبتِ اجرای الگوریتم نیمه هوشمند.
/// </summary>
public class DriftState
{
    public string WorkingDirectory { get; set; }
    public string ReportFilePath { get; set; }
    public DriftSettings Settings { get; set; }
    public double ScaleCoefficient = 1.0;
    public SectionInfoExtractor Sections { get; set; }
    public List<DetailedSectionInfo> BeamSectionCache { get; set; }
    public double CalibratedPeriodX;
    public double CalibratedPeriodY;
    public bool ChangedSinceCalibration;
    public int Recalibrations;
    public Func<string, bool> CountedStories;
    public int SoftLevel = -1;
    public string ScalingNote { get; set; }
    public System.Collections.Generic.Dictionary<string, double> BeamMaxHeightSpecificMm { get; set; }
    public System.Collections.Generic.Dictionary<string, double[]> ColumnDimCapsMm { get; set; }
    public PlanIrregularityOutcome PlanIrregularity { get; set; }
    public double BeamMaxHeightGeneralMm { get; set; }

    public DriftState(ControlContext ctx, DriftSettings settings)
    {
        Settings = settings;
        // The general beam height cap starts at double.MaxValue, so until a cap is set, no height
        // exceeds it.
        BeamMaxHeightGeneralMm = double.MaxValue;
        BeamMaxHeightSpecificMm = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        ColumnDimCapsMm = new System.Collections.Generic.Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The timestamp has one-second resolution, so two runs started in the same second
            // share one folder.
            string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            WorkingDirectory = Path.Combine(ctx.OutputFolder, "Drift_" + timestamp);
            Directory.CreateDirectory(WorkingDirectory);
            ctx.Log("✅ پوشه کاری ایجاد شد: " + WorkingDirectory);
        }
        catch(Exception ex)
        {
            ctx.Log("خطا در ایجاد پوشه کاری: " + ex.Message);
            // even if folder creation fails, use output folder as working directory to prevent subsequent errors
            WorkingDirectory = ctx.OutputFolder;
        }

        // Set after the try, so it points into whichever folder was finally chosen.
        ReportFilePath = Path.Combine(WorkingDirectory, "Drift_Report.txt");
        
    }

    /// <summary>
    /// Joins a bare file name to the working directory; for example, "FinalStoryDrifts.csv" ends up
    /// inside the run's folder.
    /// </summary>
    public string FilePath(string fileName)
    {
        return Path.Combine(WorkingDirectory, fileName);
    }
}
