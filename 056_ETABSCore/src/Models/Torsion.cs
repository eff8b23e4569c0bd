/*
 * Shapes for the two-pass beam torsion check. TorsionParameters holds CoverSize, FY and Phi, and
 * ProblematicBeamData records one beam's section, size, TorsionValue, PHITCR and TScale.
 * TorsionResult gives the problem count of each pass, the report folder and the completion time,
 * and has no Success flag.
 */
namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل پیچش تیرها در دو تکرار.</summary>
    public class TorsionResult
    {
        public string Message { get; set; }
        public System.DateTime CompletedAt { get; set; }
        public string ReportFolderPath { get; set; }
        public int Iteration1ProblematicBeamsCount { get; set; }
        public int Iteration2ProblematicBeamsCount { get; set; }
    }

    public class TorsionParameters
    {
        public double CoverSize { get; set; }
        public double FY { get; set; }
        public double Phi { get; set; }
    }

    public class ProblematicBeamData
    {
        public string UniqueName { get; set; }
        public string SectionName { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double TorsionValue { get; set; }
        public double PHITCR { get; set; }
        public double TScale { get; set; }
    }
}
