/*
 * Two plain data holders for the joint shear check: one carries a run's settings (iteration cap,
 * output folder, framing type, phi factor and ratio limits), the other gathers its outcome, column
 * counts, duration and failure reasons.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل برش چشمهٔ اتصال.</summary>
    public class BorosheCheshmeResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string WorkingDirectory { get; set; }
        public int TotalColumns { get; set; }
        public int UpgradedColumns { get; set; }
        public int FailedColumns { get; set; }
        public int TotalIterations { get; set; }
        public double DurationMinutes { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, so reasons can be added to a new result straight
        /// away.
        /// </summary>
        public List<string> FailedReasons { get; set; } = new List<string>();
    }

    public class BorosheCheshmeParameters
    {
        public int MaxIterations { get; set; }
        public string OutputFolder { get; set; }
        /// <summary>"2" قاب خمشی ویژه؛ هر مقدار دیگر متوسط.</summary>
        public string FramingType { get; set; }
        public double PhiJointShear { get; set; }
        public double MajorRatioLimit { get; set; }
        public double MinorRatioLimit { get; set; }
    }
}
