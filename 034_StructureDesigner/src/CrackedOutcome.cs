using System;
using System.Collections.Generic;
using Etabs.Sdk;

/// <summary>
/// Governing is the larger of I2 and I3, so one over-stiff axis is enough. TooStiff allows 1e-6:
/// 0.3500005 against 0.35 passes, 0.351 fails.
/// </summary>
public class CrackedRow
{
    public string Member { get; set; }
    public string Kind { get; set; }
    public double I2 { get; set; }
    public double I3 { get; set; }
    /// <summary>مقدارِ مورد انتظار از تنظیم کاربر</summary>
    public double Expected { get; set; }

    /// <summary>بزرگ‌ترِ I2 و I3</summary>
    public double Governing { get { return Math.Max(I2, I3); } }

    /// <summary>عضو از مقدارِ مورد انتظار سخت‌تر است (ترک‌خوردگی اعمال نشده)</summary>
    public bool TooStiff { get { return Governing > Expected + 0.000001; } }
}

/// <summary>
/// Ok requires Read, so an unread outcome is never Ok, even with no rows.
/// </summary>
public class CrackedOutcome
{
    public bool Read { get; set; }
    public string Problem { get; set; }
    public bool HasConcrete { get; set; }
    public List<CrackedRow> Rows { get; set; }

    public CrackedOutcome() { Rows = new List<CrackedRow>(); }

    /// <summary>اعضایی که سخت‌تر از مقدارِ مورد انتظار مانده‌اند</summary>
    public List<CrackedRow> Stiff
    {
        get
        {
            // A new list is built on every access.
            List<CrackedRow> list = new List<CrackedRow>();
            foreach (CrackedRow r in Rows) if (r.TooStiff) list.Add(r);
            return list;
        }
    }

    /// <summary>همهٔ اعضا درست ترک‌خورده شده‌اند</summary>
    public bool Ok { get { return Read && Stiff.Count == 0; } }
}
