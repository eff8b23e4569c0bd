namespace ETABS.Models
{
    /// <summary>ورودی کنترل ضریب تشدید پیچش تصادفی (Aj).</summary>
    public class AjAnalysisParameters
    {
        public bool HasRoofTruss { get; set; }
        /// <summary>طبقهٔ خرپای بام که کنترل نمی‌شود.</summary>
        public string RoofStoryName { get; set; }
        public bool IsDynamic { get; set; }
        public LoadCaseSettings LoadCaseSettings { get; set; }
        public string OutputFolder { get; set; }
    }

    public class AjAnalysisResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
