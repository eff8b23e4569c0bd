/*
 * Checks cracked-section stiffness modifiers on concrete frame members against the limits of 0.35
 * for beams and 0.7 for columns. Run gets each member's column or beam label from its geometry
 * through MemberKinds. For each member it reads the frame-object modifiers and finds the section.
 * Only sections whose material IsConcrete confirms go on; for these it multiplies in the section's
 * own modifiers and adds one row per member to a CrackedOutcome. Report logs that outcome, while
 * Table and Summary turn the same outcome into a result table and a short warning text. Every
 * model call in this class only reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// بررسی ضرایب ترک‌خوردگی (بند ۳-۱۲-۶ آیین‌نامه ۲۸۰۰ و مبحث نهم مقررات ملی
/// ساختمان — بند ۹-۵-۴-۸).
///
/// ضریب‌های سختیِ اعضا را می‌خواند و مقدار هرکدام را با میزانِ مبحث نهم مقایسه می‌کند.
///
/// در مبحث نهم: تیر ۰٫۳۵ و ستون ۰٫۷. فقط تیر و ستونِ بتنی بررسی می‌شوند.
/// </summary>
public static class CrackedSections
{
    public const string TableName = "Frame Assignments - Property Modifiers";

    /// <summary>حد مبحث نهم برای تیر و ستون خمشی.</summary>
    public const double BeamFactor = 0.35;
    /// <summary>
    /// Rows whose member is labelled as a column take this limit; every other row takes BeamFactor.
    /// </summary>
    public const double ColumnFactor = 0.7;

    /// <summary>سقفِ خط‌های گزارش.</summary>
    public const int ReportCap = 200;

    /// <summary>
    /// مقایسهٔ ضرایبِ سختیِ اعضا با حد مبحث نهم.
    /// </summary>
    public static CrackedOutcome Run(ControlContext ctx, cSapModel sap)
    {
        // Built fresh on each call; the catch below returns it before Report runs, so a failed
        // read is logged once, as a problem line.
        var outcome = new CrackedOutcome();
        try
        {
            // Keys are trimmed member names compared without case; a member whose end points could
            // not be read is missing here and is never checked.
            var kinds = MemberKinds(sap);
            // Caches section modifiers per section name, so a section shared by many members is
            // queried once; a null entry means the section's modifiers could not be read, and it
            // is cached too.
            var factorsByProp = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // Caches the concrete flag per section name for the same reason; a section found to be
            // non-concrete is cached as false and skipped for every later member using it.
            var kindOf = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in kinds)
            {
                double[] mods = new double[0];
                // In the ETABS modifier array, index 4 is I22 and index 5 is I33, so at least six
                // entries are needed; a member whose modifiers can't be read is skipped with no
                // log line.
                if (sap.FrameObj.GetModifiers(kv.Key, ref mods) != 0 || mods == null || mods.Length < 6) continue;

                string propName = "";
                string designType = "";
                // A member with no readable section is skipped before the concrete check, so it
                // never reaches kindOf.
                if (sap.FrameObj.GetSection(kv.Key, ref propName, ref designType) != 0 || string.IsNullOrEmpty(propName)) continue;

                bool concrete;
                if (!kindOf.TryGetValue(propName, out concrete))
                {
                    concrete = IsConcrete(sap, propName);
                    kindOf[propName] = concrete;
                }
                if (!concrete) continue;

                double[] prop;
                if (!factorsByProp.TryGetValue(propName, out prop))
                {
                    var propMods = new double[0];
                    // When the section modifiers can't be read, null is stored and the row below
                    // uses 1.0 in their place, leaving only the member's own modifier.
                    prop = (sap.PropFrame.GetModifiers(propName, ref propMods) == 0 && propMods != null && propMods.Length >= 6) ? propMods : null;
                    factorsByProp[propName] = prop;
                }

                outcome.HasConcrete = true;
                // Worked example: a beam with member modifier 0.5 on a section whose I33 modifier
                // is 0.7 gets I3 = 0.5 × 0.7 = 0.35, exactly at BeamFactor.
                outcome.Rows.Add(new CrackedRow
                {
                    Member = kv.Key,
                    Kind = kv.Value,
                    // ضریبِ مؤثر: ضریبِ عضو ضربدر ضریبِ مقطع
                    I2 = mods[4] * (prop == null ? 1.0 : prop[4]),
                    I3 = mods[5] * (prop == null ? 1.0 : prop[5]),
                    Expected = kv.Value == "ستون" ? ColumnFactor : BeamFactor
                });
            }

            outcome.Read = outcome.Rows.Count > 0 || !outcome.HasConcrete;

            // عضوها پیدا شدند ولی هیچ ضریبی خوانده نشد — صف خالی نباید
            // «همه مجاز» به نظر بیاید.
            if (outcome.Rows.Count == 0 && kinds.Count > 0 && kindOf.Count == 0)
            {
                // kindOf is empty only when no member got past GetModifiers and GetSection.
                // Setting Read false makes Report stay silent here, and makes Table and Summary
                // show "not read" rather than a pass.
                outcome.Read = false;
                outcome.Problem = "ضرایب سختیِ هیچ عضوِ بتنی خوانده نشد.";
                ctx.Log("⚠ " + outcome.Problem);
            }
        }
        catch (Exception ex)
        {
            // Rows gathered before the exception stay in the outcome, but with Read false Table
            // and Summary ignore them.
            outcome.Read = false;
            outcome.Problem = "خواندن ضرایب سختی نشد: " + ex.Message;
            ctx.Log("⚠ " + outcome.Problem);
            return outcome;
        }

        Report(ctx, outcome);
        return outcome;
    }

    /// <summary>
    /// آیا مقطع بتنی است.
    /// </summary>
    static bool IsConcrete(cSapModel sap, string prop)
    {
        // Goes from section to material name to material type; any failed call or exception counts
        // as non-concrete, so that member is left out of the check.
        try
        {
            string mat = "";
            if (sap.PropFrame.GetMaterial(prop, ref mat) != 0 || string.IsNullOrEmpty(mat)) return false;
            // Starts as Steel so that a call which leaves the value untouched cannot read as
            // concrete.
            var type = eMatType.Steel;
            int color = 0; string notes = "", guid = "";
            if (sap.PropMaterial.GetMaterial(mat, ref type, ref color, ref notes, ref guid) != 0) return false;
            return type == eMatType.Concrete;
        }
        catch { return false; }
    }

    /// <summary>
    /// نام هر عضو و نوعش (تیر/ستون) را از خودِ هندسهٔ مدل می‌خواند.
    ///
    /// ستون بودنِ عضو را از مختصاتِ آغاز و پایان می‌فهمیم: اگر اختلافِ ارتفاع
    /// از طولِ افقی بیشتر باشد ستون است.
    /// </summary>
    static Dictionary<string, string> MemberKinds(cSapModel sap)
    {
        // Comparison ignores case, matching the caches in Run; if the name list can't be read, an
        // empty map is returned and Run finds no members.
        var kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return kinds;
            foreach (var raw in names)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                try
                {
                    double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                    string p1 = "", p2 = "";
                    // A member whose end points or coordinates can't be read is left out of the
                    // map instead of being given a default label.
                    if (sap.FrameObj.GetPoints(raw, ref p1, ref p2) != 0) continue;
                    if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global") != 0) continue;
                    if (sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global") != 0) continue;
                    // Example: ends at (0,0,0) and (0,0,3.2) give vertical 3.2 against planar 0,
                    // so the member is a column. A brace from (0,0,0) to (4,0,3) gives 3 against
                    // 4, so it is a beam. Equal values also give beam.
                    double vertical = Math.Abs(z2 - z1);
                    double planar = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                    // Names are trimmed before storing, so two raw names that differ only by
                    // surrounding spaces share one entry, and the later one wins.
                    kinds[raw.Trim()] = vertical > planar ? "ستون" : "تیر";
                }
                catch (Exception) { /* یک عضو بدشکل نباید بقیه را بشکند */ }
            }
        }
        catch (Exception) { }
        return kinds;
    }

    static void Parse(ControlContext ctx, CrackedOutcome outcome, string csv,
                             Dictionary<string, string> kinds)
    {
        var lines = csv.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        if (lines.Length <= 1) return;

        var headers = lines[0].Split(',');
        int iUnique = -1, iI2 = -1, iI3 = -1, iMat = -1;
        for (int c = 0; c < headers.Length; c++)
        {
            var h = headers[c].Trim().ToUpperInvariant();
            if (h == "UNIQUENAME" || h == "UNIQUE NAME") iUnique = c;
            else if (h.Contains("I2")) iI2 = c;
            else if (h.Contains("I3")) iI3 = c;
            else if (h.Contains("MATERIAL")) iMat = c;
        }

        if (iUnique < 0 || (iI2 < 0 && iI3 < 0))
        {
            outcome.Read = false;
            outcome.Problem = "ستون‌های ضریب اینرسی در جدول نبودند. ستون‌های موجود: " + string.Join(" · ", headers);
            return;
        }

        outcome.Read = true;
        int need = Math.Max(iUnique, Math.Max(iI2, iI3));
        for (int r = 1; r < lines.Length; r++)
        {
            if (string.IsNullOrWhiteSpace(lines[r])) continue;
            var values = lines[r].Split(',');
            if (values.Length <= need) continue;

            var mat = iMat >= 0 && iMat < values.Length ? values[iMat].Trim().ToUpperInvariant() : "";

            var name = values[iUnique].Trim();
            if (name.Length == 0) continue;

            double i2 = Number(values, iI2);
            double i3 = Number(values, iI3);

            string kind;
            if (!kinds.TryGetValue(name, out kind)) kind = "تیر";
            if (mat.Contains("STEEL")) continue;
            outcome.HasConcrete = true;
            outcome.Rows.Add(new CrackedRow
            {
                Member = name,
                Kind = kind,
                I2 = i2,
                I3 = i3,
                Expected = kind == "ستون" ? ColumnFactor : BeamFactor
            });
        }
    }

    static double Number(string[] values, int col)
    {
        if (col < 0 || col >= values.Length) return 1.0;
        double v;
        return double.TryParse(values[col].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 1.0;
    }

    /// <summary>
    /// گزارشِ نتیجه در لاگ — فقط گزارش، مدل تغییر نمی‌کند.
    /// </summary>
    static void Report(ControlContext ctx, CrackedOutcome outcome)
    {
        // Nothing is logged when Read is false; the failure paths in Run have already logged the
        // problem.
        if (!outcome.Read) return;
        if (!outcome.HasConcrete)
        {
            ctx.Log("ضرایب ترک‌خوردگی بررسی نشد — مقطع بتنی در مدل نبود (بند ۳-۱۲-۶ فقط بتن‌آرمه).");
            return;
        }
        ctx.Log("ضرایب سختی خوانده شد — " + outcome.Rows.Count + " عضو بتنی");
        if (outcome.Ok)
        {
            ctx.Log("✅ ضرایب ترک‌خوردگی با مبحث نهم می‌خوانند (تیر ≤ " + BeamFactor.ToString("0.00") + " و ستون ≤ " + ColumnFactor.ToString("0.00") + ").");
            return;
        }

        var stiff = outcome.Stiff;
        ctx.Log("⚠ " + stiff.Count + " عضو ضریب سختیِ بیشتر از حدِ مبحث نهم دارند — یعنی سازه در تحلیل سخت‌تر از واقع است و دریفت کمتر درمی‌آید.");
        int shown = 0;
        foreach (var row in stiff)
        {
            // Lists at most ten offending members in the log; the full list goes to Table.
            if (shown++ >= 10) break;
            ctx.Log("   " + row.Kind + " " + row.Member + ": ضریب " + row.Governing.ToString("0.###") + " — انتظار: " + row.Expected.ToString("0.00"));
        }
        if (stiff.Count > shown) ctx.Log("   … و " + (stiff.Count - shown) + " مورد دیگر");
        ctx.Log("⚠⚠ اثرش روی نتیجه: سختیِ بیشتر یعنی دریفتِ کمتر. پس طبقه‌ای که");
        ctx.Log("   در جدولِ زیر «قبول» شده، با ضرایبِ ترک‌خوردگیِ درست ممکن است");
        ctx.Log("   مردود شود. مدلِ شما عوض نشد — تصمیم با خودتان است.");
    }

    /// <summary>
    /// جدولِ اعضایی که ضریبِ سختی‌شان از حدِ مبحث نهم بیشتر است.
    /// </summary>
    public static ResultTable Table(CrackedOutcome outcome)
    {
        var table = new ResultTable("ضرایب ترک‌خوردگی — بند ۳-۱۲-۶ و مبحث نهم",
            new[] { "عضو", "نوع", "ضریب فعلی", "حد مبحث نهم", "وضعیت" });
        // A null or unread outcome gives one placeholder row, so the table is never empty.
        if (outcome == null || !outcome.Read) { table.AddRow(new object[] { "—", "—", "—", "—", "خوانده نشد" }); return table; }
        if (!outcome.HasConcrete) { table.AddRow(new object[] { "—", "—", "—", "—", "مقطع بتنی در مدل نبود" }); return table; }

        var stiff = outcome.Stiff;
        // With no member over its limit, the table holds a single pass row.
        if (stiff.Count == 0) { table.AddRow(new object[] { "همهٔ اعضا", "—", "—", "—", "قبول" }); return table; }

        int n = 0;
        foreach (var row in stiff)
        {
            // Stops at ReportCap rows and adds one summary row for the remainder.
            if (n++ >= ReportCap) break;
            table.AddRow(new object[] { row.Member, row.Kind, row.Governing.ToString("0.###"), row.Expected.ToString("0.00"), "بیشتر از حد" });
        }
        if (stiff.Count > n) table.AddRow(new object[] { "…", "—", "—", "—", (stiff.Count - n) + " مورد دیگر" });
        return table;
    }

    /// <summary>
    /// متنِ کوتاهِ هشدار؛ اگر همهٔ ضرایب در حد باشند خالی است.
    /// </summary>
    public static string Summary(CrackedOutcome outcome)
    {
        // An empty string means there is nothing to warn about; this includes the cases where the
        // check could not run or found no concrete.
        if (outcome == null || !outcome.Read || !outcome.HasConcrete) return "";

        if (outcome.Ok) return "";  // قبول
        var stiff = outcome.Stiff;

        var sb = new StringBuilder();
        sb.Append("⚠ ").Append(stiff.Count).Append(" عضو بتنی ضریبِ سختیِ ");
        sb.Append("بیشتر از حدِ مبحث نهم دارند.\n");
        sb.Append("بند ۳-۱۲-۶ برای تعیین تغییرمکان‌های جانبی، اعمال ترک‌خوردگی را ");
        sb.Append("الزامی می‌کند: تیر ").Append(BeamFactor.ToString("0.00"));
        sb.Append(" و ستون ").Append(ColumnFactor.ToString("0.00")).Append(".\n");

        int n = 0;
        foreach (var row in stiff)
        {
            // Names at most five members; the text points to the full table for the rest.
            if (n++ >= 5) break;
            sb.Append("   • ").Append(row.Kind).Append(" ").Append(row.Member).Append(": ");
            sb.Append(row.Governing.ToString("0.###")).Append(" به‌جای ").Append(row.Expected.ToString("0.00")).Append("\n");
        }
        if (stiff.Count > n)
            sb.Append("   • … و ").Append(stiff.Count - n).Append(" عضو دیگر (جدولِ کامل پایین‌تر)\n");
        sb.Append("اثرش روی نتیجه: سختیِ بیشتر یعنی دریفتِ کمتر — پس طبقه‌ای که ");
        sb.Append("«قبول» شده ممکن است با ضرایبِ درست مردود شود.\n");
        sb.Append("جدولِ دریفتِ زیر با همین ضرایبِ فعلی محاسبه شده. مدلِ شما عوض نشد.");
        return sb.ToString();
    }

}
