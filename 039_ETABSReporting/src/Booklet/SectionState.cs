namespace ETABS.Reporting.Booklet
{
    /// <summary>وضعیت هر بند — عبور / هشدار / شکست / اجرا نشده / اطلاعات / غیر قابل اعمال (n/a)</summary>
    public enum SectionState { Pass, Warning, Fail, NotRun, Info, NotApplicable }
}
