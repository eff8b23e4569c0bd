using System;
using System.Linq;
using System.Collections.Generic;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// اصلاح‌های مدل پیش از آنالیز؛ هر کدام با کلیدِ جدا:
/// ۱) پای ستون‌هایی که به دیوار متصل نیستند از گیردار به مفصلی تبدیل می‌شود.
/// ۲) در امتدادِ غیردوگانه ضریبِ بارهای زلزله (ایستا و طیفی) صفر می‌شود.
/// </summary>
public static class Fix50
{
    public const double NormalColumnI = 0.1;

    /// <summary>کلیدِ مفصلی‌کردنِ پای ستون‌ها (پیش‌فرض روشن).</summary>
    public static bool Columns(ControlContext ctx)
    {
        return ctx.GetBool("Fix50Columns", true);
    }

    /// <summary>کلیدِ صفرکردنِ بارِ زلزلهٔ امتدادِ غیردوگانه (پیش‌فرض روشن).</summary>
    public static bool DualOnly(ControlContext ctx)
    {
        return ctx.GetBool("Fix50DualOnly", true);
    }

    /// <summary>کلیدِ Fix50EtabsVerdict (پیش‌فرض روشن).</summary>
    public static bool EtabsVerdict(ControlContext ctx)
    {
        return ctx.GetBool("Fix50EtabsVerdict", true);
    }

    /// <summary>نظامِ لرزه‌ای دوگانه با دیوار است؟</summary>
    public static bool IsDual(string system)
    {
        system = system ?? "";
        return system.Contains("دوگانه") && system.Contains("دیوار");
    }

    /// <summary>(X، Y) دوگانه‌اند؟ اگر Y خالی یا «همان…» باشد، همانِ X است.</summary>
    public static bool[] Dual(ControlContext ctx)
    {
        string x = Text(ctx, "LateralSystemX");
        string y = Text(ctx, "LateralSystemY");
        // The lookup order is LateralSystemX, then LateralSystem, then a built-in dual system.
        // With no input both directions count as dual, and ZeroNonDual then does nothing.
        if (x.Length == 0) x = Text(ctx, "LateralSystem");   // یک نظام برای هردو
        if (x.Length == 0) x = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه"; // پیش‌فرض
        // A Y system that is empty or starts with "همان" takes the X system.
        if (y.Length == 0 || y.StartsWith("همان", StringComparison.Ordinal)) y = x;
        return new[] { IsDual(x), IsDual(y) };
    }

    private static string Text(ControlContext ctx, string key)
    {
        var v = (ctx.GetText(key, "") ?? "").Trim();
        // When GetText gives nothing, the raw input value is converted to text.
        if (v.Length == 0 && ctx.Input(key) != null)
            v = Convert.ToString(ctx.Input(key)).Trim();
        return v;
    }

    /// <summary>ستون است؟ (از روی DesignOrientation)</summary>
    public static bool IsColumn(cSapModel sap, string name)
    {
        var o = eFrameDesignOrientation.Null;
        return sap.FrameObj.GetDesignOrientation(name, ref o) == 0
            && o == eFrameDesignOrientation.Column;
    }

    /// <summary>
    /// امتدادِ تیر: ۰ اگر ΔX ≥ ΔY، ۱ اگر ΔX &lt; ΔY؛ ۱- اگر خوانده نشود یا طولِ افقی ندارد.
    /// </summary>
    public static int BeamDir(cSapModel sap, string name)
    {
        string i = "", j = "";
        if (sap.FrameObj.GetPoints(name, ref i, ref j) != 0) return -1;
        double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
        if (sap.PointObj.GetCoordCartesian(i, ref xi, ref yi, ref zi, "Global") != 0) return -1;
        if (sap.PointObj.GetCoordCartesian(j, ref xj, ref yj, ref zj, "Global") != 0) return -1;
        double dx = Math.Abs(xj - xi), dy = Math.Abs(yj - yi);
        // Members with no plan length, such as vertical ones, return -1.
        if (dx + dy < 1e-9) return -1;
        // Equal lengths count as X. Example: dx = 3 and dy = 4 gives 1.
        return dx < dy ? 1 : 0;
    }

    // ---------- ۱: پای ستون‌ها ← مفصلی ----------

    /// <summary>
    /// گره‌های ستون‌هایی که در wallColumns نیستند: اگر هر سه جابه‌جایی بسته و دست‌کم یک
    /// دوران بسته باشد، فقط جابه‌جایی‌ها بسته می‌مانند. تعدادِ گره‌های اصلاح‌شده.
    /// </summary>
    public static int PinColumnBases(ControlContext ctx, cSapModel sap, ICollection<string> wallColumns)
    {
        // Wall-connected column names are matched case-insensitively.
        var skip = new HashSet<string>(wallColumns ?? new string[0], StringComparer.OrdinalIgnoreCase);
        int pinned = 0;
        int n = 0; string[] names = null;
        if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (skip.Contains(name) || !IsColumn(sap, name)) continue;
            string i = "", j = "";
            if (sap.FrameObj.GetPoints(name, ref i, ref j) != 0) continue;
            foreach (var p in new[] { i, j })
            {
                // A joint shared by several columns is handled only once.
                if (!seen.Add(p)) continue;
                var r = new bool[6];
                // Only joints with all three translations fixed and at least one rotation fixed
                // are changed. Example: a fully fixed joint becomes {T,T,T,F,F,F}; a roller or a
                // free top joint is left alone.
                if (sap.PointObj.GetRestraint(p, ref r) != 0 || r == null || r.Length < 6
                    || !(r[0] && r[1] && r[2]) || !(r[3] || r[4] || r[5])) continue;
                var pin = new[] { true, true, true, false, false, false };
                if (sap.PointObj.SetRestraint(p, ref pin, eItemType.Objects) == 0) pinned++;
            }
        }
        ctx.Log("Fix50Columns: پای " + pinned + " ستونِ غیرِمتصل به دیوار مفصلیِ ثابت شد.");
        return pinned;
    }

    // ---------- ۲: امتدادِ غیردوگانه ← بارِ صفر ----------

    /// <summary>
    /// ضریبِ حالت‌های ایستای خطیِ الگوهای زلزله‌ای که فقط امتدادِ غیردوگانه را بار می‌کنند
    /// و ضریبِ شتابِ طیفیِ همان امتداد صفر می‌شود. تعدادِ ردیف‌های اصلاح‌شده.
    /// </summary>
    public static int ZeroNonDual(cSapModel sap, bool[] dual, Action<string> log)
    {
        // dual holds [X, Y].
        if (dual[0] && dual[1]) return 0;                 // هردو دوگانه‌اند ← کاری نیست

        // الگوهایی که فقط امتدادِ غیردوگانه را بار می‌کنند
        var pat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] fields = null, rows = null; string[] tk = null; int o = 0, n = 0;
        if (sap.DatabaseTables.GetTableForDisplayArray(
                "Load Pattern Definitions - Auto Seismic - User Coefficient",
                ref tk, "", ref o, ref fields, ref n, ref rows) == 0
            && fields != null && rows != null)
        {
            int nf = fields.Length;
            Func<int, string, bool> yes = (r, c) =>
            {
                for (int k = 0; k < nf; k++)
                    if (fields[k].Replace(" ", "").StartsWith(c, StringComparison.OrdinalIgnoreCase)
                        && rows[r * nf + k] == "Yes") return true;
                return false;
            };
            int iName = Array.FindIndex(fields, s => s.Equals("Name", StringComparison.OrdinalIgnoreCase));
            for (int r = 0; r < n && iName >= 0; r++)
            {
                bool d1 = yes(r, "XDir"), d2 = yes(r, "YDir");
                // A pattern that loads both X and Y is never added, even when one of those
                // directions is not dual.
                if ((d1 && !dual[0] && !d2) || (d2 && !dual[1] && !d1)) pat.Add(rows[r * nf + iName]);
            }
        }
        else
        {
            log("⚠ الگوهای زلزله (Auto Seismic - User Coefficient) خوانده نشد");
        }

        // حالت‌های ایستای خطیِ این الگوها
        int z = ZeroRows(sap, "Load Case Definitions - Linear Static",
            "loadname", "loadsf", v => pat.Contains(v), log);
        // شتابِ طیفیِ امتدادِ غیردوگانه
        z += ZeroRows(sap, "Load Case Definitions - Response Spectrum",
            "loadname", "transaccsf|transaccelsf",
            v => (v == "U1" && !dual[0]) || (v == "U2" && !dual[1]), log);
        log("Fix50DualOnly: امتدادِ غیرِدوگانه (" + (dual[0] ? "" : "X") + (dual[1] ? "" : "Y")
            + ")؛ ضریبِ " + z + " بارِ زلزله ۰ شد؛ الگوها " + string.Join(" ", pat));
        return z;
    }

    /// <summary>صفرکردنِ ضریبِ ردیف‌هایی از جدول که zero برایشان درست است. تعدادِ ردیف‌های اصلاح‌شده.</summary>
    private static int ZeroRows(cSapModel sap, string table, string loadKey, string sfKey,
        Func<string, bool> zero, Action<string> log)
    {
        string[] keys = null, data = null;
        int tv = 0, nf = 0;
        if (sap.DatabaseTables.GetTableForEditingArray(table, "", ref tv, ref keys, ref nf, ref data) != 0
            || keys == null || data == null) { log("⚠ " + table + " خوانده نشد"); return 0; }
        // نام ستون‌ها در نسخه‌های گوناگون فرق دارد؛ چند نامِ محتمل با | جدا می‌شوند
        Func<string, int> col = k => Array.FindIndex(keys, x =>
            Array.Exists(k.Split('|'), a => x.Replace(" ", "").Equals(a, StringComparison.OrdinalIgnoreCase)));
        int iLoad = col(loadKey), iSf = col(sfKey), nCols = keys.Length;
        int z = 0;
        if (iLoad < 0 || iSf < 0) { log("⚠ " + table + ": ستونِ " + loadKey + "/" + sfKey + " نبود (" + string.Join("|", keys) + ")"); return 0; }
        for (int r = 0; r < nf; r++)
        {
            // Cells that are already "0" are not counted. When nothing changes, the table is never
            // written back.
            if (zero(data[r * nCols + iLoad]) && data[r * nCols + iSf] != "0")
            { data[r * nCols + iSf] = "0"; z++; }
        }
        if (z == 0) return 0;
        // Table edits are applied to an unlocked model.
        sap.SetModelIsLocked(false);
        int ret = sap.DatabaseTables.SetTableForEditingArray(table, ref tv, ref keys, nf, ref data);
        if (ret != 0) { log("⚠ " + table + " پذیرفته نشد"); return 0; }
        int nf2 = 0, err = 0, wrn = 0, info = 0; string out0 = "";
        int ae = sap.DatabaseTables.ApplyEditedTables(true, ref nf2, ref err, ref wrn, ref info, ref out0);
        // When the apply step fails, 0 is reported even though rows were edited.
        if (ae != 0 || nf2 > 0) { log("⚠ " + table + " اعمال نشد (کد " + ae + "، خطای مهلک " + nf2 + ") " + out0); return 0; }
        return z;
    }
}
