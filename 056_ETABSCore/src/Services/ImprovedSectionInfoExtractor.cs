namespace ETABS.Core.Services
{
    /// <summary>خوانندهٔ اطلاعات مقطع؛ کنترل‌ها آن را فقط به‌صورت فیلد نگه می‌دارند.</summary>
    public class ImprovedSectionInfoExtractor
    {
    }
}
