/*
 * Holds the data shared between steps: the output folder, the text report writing into it, the
 * section reader, story levels and failed section upgrades keyed by string. The constructor sets
 * only the folder, report and map. Sections and Stories stay null until assigned, which is why
 * IsColumnBySection checks Sections for null.
 */
using System.Collections.Generic;

/// <summary>
/// وضعیت و دادهٔ مشترک بین مراحل
/// </summary>
public class BorosheCheshmeState
{
    public string OutputFolder { get; set; }
    public TextReport Report { get; set; }
    public EtabsSectionReader Sections { get; set; }
    public StoryLevels Stories { get; set; }
    /// <summary>ارتقاهای ناموفق مقطع</summary>
    public Dictionary<string, List<SectionInfo>> FailedUpgrades { get; set; }

    public BorosheCheshmeState(string outputFolder)
    {
        OutputFolder = outputFolder;
        Report = new TextReport(outputFolder);
        FailedUpgrades = new Dictionary<string, List<SectionInfo>>();
    }

    /// <summary>مسیر کامل فایل در پوشهٔ خروجی</summary>
    public string FilePath(string fileName)
    {
        return System.IO.Path.Combine(OutputFolder, fileName);
    }

    public static string TimeStamp()
    {
        // Gives a seconds-resolution local stamp for file names, so two calls within the same
        // second return the same text.
        return System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
    }
}
