namespace ETABS.Models
{
    /// <summary>نام حالت‌های بار زلزله در مدل (استاتیکی با/بی برون‌محوری و طیفی).</summary>
    public class LoadCaseSettings
    {
        public string ExName { get; set; }
        public string EyName { get; set; }
        public string EXPName { get; set; }
        public string EYPName { get; set; }
        public string EXNName { get; set; }
        public string EYNName { get; set; }
        public string SPXName { get; set; }
        public string SPYName { get; set; }
    }
}
