using System.Collections.Generic;

namespace ETABS.Core.Services
{
    /// <summary>هندسهٔ سازه که از مدلِ باز در ETABS خوانده می‌شود (به متر).</summary>
    public class StructureGeometry
    {
        public List<FrameGeometry> Frames { get; set; } = new List<FrameGeometry>();
        public List<string> Stories { get; set; } = new List<string>();
        public List<GridLineInfo> GridLines { get; set; } = new List<GridLineInfo>();
    }

    /// <summary>یک عضوِ قابی با دو سرِ آن.</summary>
    public class FrameGeometry
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
    }

    /// <summary>یک خطِ شبکه: محور ('X' یا 'Y')، برچسب و مختص.</summary>
    public class GridLineInfo
    {
        public string Label { get; set; }
        public char Axis { get; set; }
        public double Ordinate { get; set; }
    }
}
