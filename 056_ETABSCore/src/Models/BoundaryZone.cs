/*
 * Result shapes for the wall boundary-zone calculation. The response holds one BoundaryZoneResult
 * per story and pier label, each giving the largest zone at the left and right ends, and Results
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ محاسبهٔ ناحیهٔ مرزی دیوارها.</summary>
    public class BoundaryZoneResponse
    {
        public string ReportUrl { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalPiers { get; set; }
        public string LengthUnit { get; set; }
        public List<BoundaryZoneResult> Results { get; set; } = new List<BoundaryZoneResult>();
    }

    public class BoundaryZoneResult
    {
        public string Story { get; set; }
        public string PierLabel { get; set; }
        public double MaxBoundaryZoneLeft { get; set; }
        public double MaxBoundaryZoneRight { get; set; }
    }
}
