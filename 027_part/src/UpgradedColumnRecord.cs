/// <summary>
/// ثبت تغییر مقطع ستون (ارتقای خودکار) - برای گزارش نتایج.
/// </summary>
public class UpgradedColumnRecord
{
    /// <summary>
    /// One entry per successful section change; Iteration counts from 1.
    /// </summary>
    public string UniqueName;
    public string Story;
    public string OldSection;
    public string NewSection;
    public int Iteration;
    public string Reason;
}
