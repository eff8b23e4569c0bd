using Etabs.Sdk;

public class ColumnShearSettings
{
    /// <summary>
    /// سیستمِ باربرِ جانبیِ پیش‌فرض
    /// </summary>
    public const LateralSystemType DefaultSystem = LateralSystemType.ConcreteIntermediateMomentFrame;

    /// <summary>
    /// ضریبِ اضافه‌مقاومت Ω0: مقدارِ مؤثر = دستیِ مثبت یا جدولِ ۳-۱ (سیستمِ لرزه\u200Cای)
    /// </summary>
    public double Omega0 { get; set; }
    public double Omega0FromTable { get; set; }
    public double Omega0Manual { get; set; }

    /// <summary>
    /// مقدارِ دستیِ مثبت وارد شده است
    /// </summary>
    public bool Omega0IsManual { get; set; }

    public string LateralSystemName { get; set; }
    public LateralSystemType LateralSystem { get; set; }

    /// <summary>
    /// تغییرِ سطحِ آرماتورِ تیرها در جدولِ Concrete Beam Reinforcing
    /// </summary>
    public bool ModifyBeamReinforcing { get; set; }

    /// <summary>
    /// Defaults match DefaultSystem. Omega0 starts at the table value because there is no manual
    /// entry.
    /// </summary>
    public ColumnShearSettings()
    {
        LateralSystem = LateralSystemType.ConcreteIntermediateMomentFrame;
        LateralSystemName = LateralSystemCatalog.Get(LateralSystemType.ConcreteIntermediateMomentFrame).PersianName;
        Omega0FromTable = LateralSystemCatalog.Get(LateralSystemType.ConcreteIntermediateMomentFrame).Omega0;
        Omega0Manual = 0;
        Omega0IsManual = false;
        Omega0 = Omega0FromTable;
        ModifyBeamReinforcing = false;
    }

    /// <summary>
    /// ساختن از ورودیِ فرم
    /// </summary>
    public static ColumnShearSettings FromForm(ControlContext ctx)
    {
        var s = new ColumnShearSettings();

        string lsName = ctx.GetText("LateralSystem", "");
        // An empty or unknown name gets the intermediate moment frame passed as the default.
        s.LateralSystem = LateralSystemCatalog.ByName(lsName, LateralSystemType.ConcreteIntermediateMomentFrame);
        var lsInfo = LateralSystemCatalog.Get(s.LateralSystem);
        s.LateralSystemName = lsInfo.PersianName;
        s.Omega0FromTable = lsInfo.Omega0;

        s.Omega0Manual = ctx.GetNumber("Omega0", 0);
        // Zero or negative input means no manual value. For example, 2.5 overrides the table, and
        // 0 keeps it.
        s.Omega0IsManual = s.Omega0Manual > 0;
        s.Omega0 = s.Omega0IsManual ? s.Omega0Manual : s.Omega0FromTable;

        s.ModifyBeamReinforcing = ctx.GetBool("ModifyBeamReinforcing", false);
        return s;
    }

    /// <summary>
    /// برای گزارش: از کجا مقدارِ ضریبِ ارتقا آمده است؟
    /// </summary>
    public string Omega0Source()
    {
        if (!Omega0IsManual) return $"جدول ۳-۱ ویرایش ۵ — {LateralSystemName}";
        // Exact equality, so 3 typed against a table 3.0 matches.
        if (Omega0Manual == Omega0FromTable) return $"ورودی دستی، برابر با جدول ۳-۱ ({LateralSystemName})";
        return $"ورودی دستی — جدول ۳-۱ برای «{LateralSystemName}» مقدار {Omega0FromTable:F1} می‌دهد";
    }
}
