using System;
using System.Collections.Generic;

namespace ETABS.Core.Services
{
    /// <summary>الگوها و کیس‌های بارِ مدل، با زلزله‌های استاتیکی و طیفی.</summary>
    public class LoadCaseCatalog
    {
        /// <summary>نامِ الگو ← نوعِ آن (Dead, Seismic, ...).</summary>
        public Dictionary<string, string> PatternTypes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<SeismicLoadInfo> StaticSeismic { get; } = new List<SeismicLoadInfo>();
        public List<SeismicLoadInfo> SpectrumCases { get; } = new List<SeismicLoadInfo>();
        public List<string> AllCases { get; } = new List<string>();
        public List<string> Diagnostics { get; } = new List<string>();
    }

    /// <summary>یک بارِ زلزله: جهت، علامتِ خروج از مرکزیت و ضریب.</summary>
    public class SeismicLoadInfo
    {
        public string Name { get; set; }
        public bool IsSpectrum { get; set; }
        /// <summary>'X'، 'Y' یا '?' وقتی معلوم نیست.</summary>
        public char Direction { get; set; }
        /// <summary>+1 / -1 برای خروج از مرکزیتِ مثبت/منفی، 0 بدونِ آن.</summary>
        public int Sign { get; set; }
        public double Eccentricity { get; set; }
        public bool HasEccentricity { get; set; }
        public double ScaleFactor { get; set; }
        public bool IsDriftType { get; set; }
        public string RawApiLog { get; set; }
    }
}
