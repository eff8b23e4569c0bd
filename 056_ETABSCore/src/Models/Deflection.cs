/*
 * Shapes for the minimum beam depth check. The response counts processed, checked, failed and
 * changed beams and lists one BeamChangeInfo per changed beam, while DeflectionSettings holds a
 * single ApplyChanges switch.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل حداقل ارتفاع تیرها (خیز).</summary>
    public class DeflectionCheckResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportUrl { get; set; }
        public int ProcessedBeams { get; set; }
        public int CheckedBeams { get; set; }
        public int FailedBeams { get; set; }
        public int ChangedBeams { get; set; }
        public List<BeamChangeInfo> Changes { get; set; } = new List<BeamChangeInfo>();
    }

    public class BeamChangeInfo
    {
        public string Label { get; set; }
        public string SupportType { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public double BeamLength { get; set; }
        public double AllowableDeflection { get; set; }
        /// <summary>
        /// Heights are stored as whole numbers, unlike the double-valued length and allowable
        /// deflection.
        /// </summary>
        public int OldHeight { get; set; }
        public int NewHeight { get; set; }
    }

    public class DeflectionSettings
    {
        public bool ApplyChanges { get; set; }
    }
}
