using System.Collections.Generic;

/// <summary>نتیجهٔ کنترل ρ در یک امتداد.</summary>
public class DirectionOutcome
{
    public Axis Axis;
    public double Rho;
    public bool Adequate;
    /// <summary>شرط پیچش پس از حذف لازم نیست.</summary>
    public bool SkipTorsion;
    public bool Edition4;
    /// <summary>راهِ بند ۳-۳-۲-۲ ِ ویرایش ۴ («الف» یا «ب»).</summary>
    public string Route = "";
    /// <summary>حد مجاز کاهش مقاومت: ۰٫۳۵ (ویرایش ۵) یا ۰٫۳۳ (ویرایش ۴).</summary>
    public double StrengthLimit = RedundancyCheck.StrengthLimit;
    public string GoverningStory, GoverningMember;
    public List<string> Qualifying = new List<string>();
    public Dictionary<string, double> ShearShare = new Dictionary<string, double>();
    public Dictionary<string, TirRow> TirBefore = new Dictionary<string, TirRow>();
    /// <summary>طبقه → دهانه‌ها در دو سمتِ مرکز جرم.</summary>
    public Dictionary<string, double[]> Bays = new Dictionary<string, double[]>();
    public List<RemovalResult> Removals = new List<RemovalResult>();
    /// <summary>عضو حذف‌شده، طبقه، بیشترین TIR، حالت.</summary>
    public List<string[]> TorsionRows = new List<string[]>();
    public List<string> Reasons = new List<string>();
    public List<string> Limits = new List<string>();
}
