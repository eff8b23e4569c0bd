/*
 * Shapes for the two-phase 50% shear wall check. Phase one reports whether walls are cracked, the
 * number of wall columns and a saved file path. Phase two lists a D/C ratio per story and pier,
 * per-pier design errors and an AllWallsOK flag.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ فاز اول کنترل ۵۰٪ دیوار برشی.</summary>
    public class ShearWall50Phase1Response
    {
        public string ReportUrl { get; set; }
        public string SavedFilePath { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool IsWallCracked { get; set; }
        public int WallColumnsCount { get; set; }
    }

    /// <summary>نتیجهٔ فاز دوم: نسبت D/C هر دیوار.</summary>
    public class ShearWall50Phase2Response
    {
        public string ReportUrl { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool AllWallsOK { get; set; }
        public List<WallDCRatio> DCRatioResults { get; set; } = new List<WallDCRatio>();
        /// <summary>
        /// Design errors are listed apart from DCRatioResults, so a pier may appear in either list
        /// or in both.
        /// </summary>
        public List<WallDesignError> DesignErrors { get; set; } = new List<WallDesignError>();
    }

    public class WallDCRatio
    {
        public string Story { get; set; }
        public string PierLabel { get; set; }
        public double DCRatio { get; set; }
        public bool IsOK { get; set; }
    }

    public class WallDesignError
    {
        public string Story { get; set; }
        public string PierLabel { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ShearWall50Settings
    {
        public bool CalculateCrack { get; set; }
        public double Wall50Percent { get; set; }
        public double WallShearCapacity { get; set; }
    }
}
