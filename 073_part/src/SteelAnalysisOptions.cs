/// <summary>گزینه‌های آماده‌سازیِ تحلیلِ مدلِ فولادی (SteelAnalysisSetup.Configure).</summary>
public class SteelAnalysisOptions
{
    public SteelSeismicParams Seismic = new SteelSeismicParams();
    public int StoryCount = 1;
    public string TopStoryName = "Story1";
    public int SnowZone = 3;
    /// <summary>
    /// SteelAutoModelControl sets each flag from the form with true as fallback; SpectralCombos
    /// turns false only when the seismic method text contains استاتیکی.
    /// </summary>
    public bool SpectralCombos = true, Orthogonal = true, IncludeOmega0Combos = true, ApplyDirectAnalysis = true, AsdCombos = true, ServiceCombos = true;
}
