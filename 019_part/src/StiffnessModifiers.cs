using System;
using System.Collections.Generic;
using cSapModel = ETABSv1.cSapModel;
using Context = Etabs.Sdk.ControlContext;

/// <summary>
/// ضرایب سختی تحلیل (بندهای ۳-۹-۲ و ۳-۹-۳ ویرایش ۵ / ۳-۳-۳ ویرایش ۴):
/// همان مقادیری که در نرم\u200Cافزار برنامه‌ریزیِ کنترلِ طراحی دیده می\u200Cشوند
/// (ستون ۰٫۷، تیر ۰٫۳۵) — برای تحلیلِ دوره با همان ضریبِ طراحی.
/// Inspect ضرایب را فقط از مدل می‌خواند و ApplyEdition4 ضرایبِ ویرایش ۴ را می‌نویسد.
/// </summary>
public static class StiffnessModifiers
{
    /// <summary>
    /// Expected effective values; Inspect compares both the minimum and maximum against these with
    /// a tolerance of 0.01.
    /// </summary>
    public const double ColumnExpected = 0.7;
    public const double BeamExpected = 0.35;

    public static StiffnessModifierSummary Inspect(Context ctx, cSapModel sap)
    {
        var summary = new StiffnessModifierSummary();
        ctx.Log("ضرایب سختی: همان ضرایبِ طراحیِ مدل به کار می‌رود (۲۸۰۰ ویرایش ۵، تبصرهٔ ۳-۹-۲) — چیزی عوض نمی‌شود");

        // Names returns an empty list when a table cannot be read, so the loop then counts nothing
        // and no warning is raised for that member kind.
        List<string> columns = Names(ctx, sap, "Column Object Connectivity");
        List<string> beams = Names(ctx, sap, "Beam Object Connectivity");

        foreach (string c in columns)
        {
            double i;
            // Members whose object modifiers cannot be read make Governing return false, so they
            // are left out of the count and the range.
            if (Governing(sap, c, out i))
            { summary.Columns++; summary.ColumnMin = Math.Min(summary.ColumnMin, i); summary.ColumnMax = Math.Max(summary.ColumnMax, i); }
        }
        foreach (string b in beams)
        {
            double i;
            if (Governing(sap, b, out i))
            { summary.Beams++; summary.BeamMin = Math.Min(summary.BeamMin, i); summary.BeamMax = Math.Max(summary.BeamMax, i); }
        }

        // Guarded so the range is only reported once at least one column contributed a value.
        if (summary.Columns > 0)
        {
            ctx.Log("ستون\u200Cها: " + summary.Columns + " عضو، I = " + summary.ColumnMin.ToString("0.###") + " تا " + summary.ColumnMax.ToString("0.###"));
            // A warning is raised if either extreme is off, e.g. columns spanning 0.7–1.0 give
            // |1.0−0.7| = 0.3 > 0.01 and warn, while 0.695–0.705 stays within tolerance.
            if (Math.Abs(summary.ColumnMin - ColumnExpected) > 0.01 || Math.Abs(summary.ColumnMax - ColumnExpected) > 0.01)
                summary.Warnings.Add("ضریب I ستون\u200Cها " + summary.ColumnMin.ToString("0.###") + "–" + summary.ColumnMax.ToString("0.###") + " است؛ جدول ۹-۶-۲-الف مبحث نهم ۰٫۷ می‌دهد. دوره تناوب با مقدار فعلیِ مدل حساب شد.");
        }
        if (summary.Beams > 0)
        {
            ctx.Log("تیرها: " + summary.Beams + " عضو، I = " + summary.BeamMin.ToString("0.###") + " تا " + summary.BeamMax.ToString("0.###"));
            if (Math.Abs(summary.BeamMin - BeamExpected) > 0.01 || Math.Abs(summary.BeamMax - BeamExpected) > 0.01)
                summary.Warnings.Add("ضریب I تیرها " + summary.BeamMin.ToString("0.###") + "–" + summary.BeamMax.ToString("0.###") + " است؛ جدول ۹-۶-۲-الف مبحث نهم ۰٫۳۵ می‌دهد. دوره تناوب با مقدار فعلیِ مدل حساب شد.");
        }

        // Warnings are logged after both summaries, so they appear together at the end.
        foreach (string w in summary.Warnings) ctx.Log("⚠ " + w);
        return summary;
    }

    // --------------------------------------------------------------
    // ۲۸۰۰ ویرایش چهارم، بند ۳-۳-۳-۳: برای تحلیلِ دوره، سختیِ تیرِ بتنی
    // به ۵۰٪ و سختیِ ستون و دیوارِ بتنی به ۱۰۰٪ مقطعِ ترک‌نخورده
    // تغییر می‌کند. این تغییر فقط روی کپیِ موقتِ فایل انجام می‌شود؛
    // مقدارِ هدف، حاصل‌ضربِ ضریبِ مقطع و ضریبِ عضو است.
    // --------------------------------------------------------------
    public static StiffnessModifierSummary ApplyEdition4(Context ctx, cSapModel sap)
    {
        var summary = new StiffnessModifierSummary();
        ctx.Log("ضرایب سختی (۲۸۰۰ ویرایش ۴، بند ۳-۳-۳-۳): تیرِ بتنی ۰٫۵Ig، ستون و دیوارِ بتنی Ig — روی کپیِ PERIOD.edb");

        // The "F|" and "A|" prefixes added below keep frame and area sections with the same name
        // apart; names compare ordinal and case-insensitive, and the cache lasts only for this
        // call.
        var concrete = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        int col = 0, beam = 0, wall = 0, skipped = 0, failed = 0;
        foreach (string c in Names(ctx, sap, "Column Object Connectivity"))
        {
            // SetFrame returns 1 when written, 0 for a non-concrete member left unchanged and −1
            // on any read or write failure.
            int r = SetFrame(sap, c, concrete, 1.0);
            if (r > 0) col++; else if (r == 0) skipped++; else failed++;
        }
        foreach (string b in Names(ctx, sap, "Beam Object Connectivity"))
        {
            int r = SetFrame(sap, b, concrete, 0.5);
            if (r > 0) beam++; else if (r == 0) skipped++; else failed++;
        }
        int nArea = 0; string[] areaNames = null;
        // If the area list cannot be read, walls are skipped entirely and nothing is counted as
        // failed.
        if (sap.AreaObj.GetNameList(ref nArea, ref areaNames) == 0 && areaNames != null)
        {
            foreach (string w in areaNames)
            {
                ETABSv1.eAreaDesignOrientation o = ETABSv1.eAreaDesignOrientation.Other;
                // Only areas whose design orientation reads as Wall are touched; floors, other
                // areas and areas whose orientation cannot be read are skipped without being
                // counted.
                if (sap.AreaObj.GetDesignOrientation(w, ref o) != 0 || o != ETABSv1.eAreaDesignOrientation.Wall) continue;
                int r = SetWall(sap, w, concrete);
                if (r > 0) wall++; else if (r == 0) skipped++; else failed++;
            }
        }

        // Failures are not stored in the summary; they appear only in the log line and the warning
        // below.
        summary.Columns = col; summary.Beams = beam; summary.Walls = wall; summary.NonConcrete = skipped;
        // Written is set even when some members failed.
        summary.Written = true;
        ctx.Log("ضرایبِ دوره نوشته شد — ستون: " + col + "، تیر: " + beam + "، دیوار: " + wall
            + (skipped > 0 ? "، غیربتنی (بی‌تغییر): " + skipped : "")
            + (failed > 0 ? "، خطا: " + failed : ""));
        if (failed > 0)
            summary.Warnings.Add("ضرایبِ سختیِ دوره (بند ۳-۳-۳-۳ ویرایش ۴) روی " + failed + " عضو نوشته نشد — دوره تناوب برای آن‌ها با ضرایبِ فعلیِ مدل حساب شد.");
        return summary;
    }

    private static int SetFrame(cSapModel sap, string name, System.Collections.Generic.Dictionary<string, bool> concrete, double goal)
    {
        string section = "", auto = "";
        // A frame with no resolvable section counts as a failure (−1), not as non-concrete.
        if (sap.FrameObj.GetSection(name, ref section, ref auto) != 0 || string.IsNullOrEmpty(section)) return -1;
        bool c;
        if (!concrete.TryGetValue("F|" + section, out c))
        {
            // A section whose material lookup fails is cached as non-concrete, so its members
            // return 0 rather than −1.
            string mat = ""; c = sap.PropFrame.GetMaterial(section, ref mat) == 0 && IsConcreteMaterial(sap, mat);
            concrete["F|" + section] = c;
        }
        if (!c) return 0;
        double[] m = new double[0];
        if (sap.FrameObj.GetModifiers(name, ref m) != 0 || m == null || m.Length < 6) return -1;
        double[] sec = new double[0];
        // Missing or short section modifiers become null, which Target treats as a section factor
        // of 1.
        if (sap.PropFrame.GetModifiers(section, ref sec) != 0 || sec == null || sec.Length < 6) sec = null;
        // Example: for a beam with goal 0.5 and a section modifier of 0.35, the object gets 0.5 /
        // 0.35 ≈ 1.4286, so the effective product is 0.5.
        m[4] = Target(goal, sec, 4);
        m[5] = Target(goal, sec, 5);
        // eItemType.Objects applies the array to this named object only.
        if (sap.FrameObj.SetModifiers(name, ref m, ETABSv1.eItemType.Objects) != 0) return -1;
        return 1;
    }

    /// <summary>
    /// Sets the first six modifiers of a concrete wall area to an effective 1.0; indices 6 and
    /// beyond keep the values read from the object.
    /// </summary>
    private static int SetWall(cSapModel sap, string name, System.Collections.Generic.Dictionary<string, bool> concrete)
    {
        string section = "";
        if (sap.AreaObj.GetProperty(name, ref section) != 0 || string.IsNullOrEmpty(section)) return -1;
        bool c;
        if (!concrete.TryGetValue("A|" + section, out c))
        {
            ETABSv1.eWallPropType wt = ETABSv1.eWallPropType.Specified;
            ETABSv1.eShellType sty = ETABSv1.eShellType.ShellThin;
            string mat = "", gl = "", preview = "";
            double th = 0; int mod = 0;
            // The material comes from the wall property, and a failed GetWall caches the section
            // as non-concrete.
            c = sap.PropArea.GetWall(section, ref wt, ref sty, ref mat, ref th, ref mod, ref gl, ref preview) == 0 && IsConcreteMaterial(sap, mat);
            concrete["A|" + section] = c;
        }
        if (!c) return 0;
        double[] m = new double[0];
        if (sap.AreaObj.GetModifiers(name, ref m) != 0 || m == null || m.Length < 6) return -1;
        double[] sec = new double[0];
        if (sap.PropArea.GetModifiers(section, ref sec) != 0 || sec == null || sec.Length < 6) sec = null;
        // Example: a section modifier of 0.7 at index k gives the object 1 / 0.7 ≈ 1.4286, so the
        // product is 1.0.
        for (int k = 0; k < 6; k++) m[k] = Target(1.0, sec, k);
        if (sap.AreaObj.SetModifiers(name, ref m, ETABSv1.eItemType.Objects) != 0) return -1;
        return 1;
    }

    /// <summary>
    /// Returns the object modifier that makes section × object equal goal. A null array, an
    /// out-of-range index or a non-positive section value counts as 1, which avoids dividing by
    /// zero; e.g. a section value of 0 with goal 1.0 yields 1.0.
    /// </summary>
    private static double Target(double goal, double[] sec, int m)
    {
        double sectionModifier = (sec == null || m >= sec.Length || sec[m] <= 0) ? 1.0 : sec[m];
        return goal / sectionModifier;
    }

    /// <summary>
    /// True only when the material exists and its type is Concrete; an empty name, a failed lookup
    /// or any exception gives false.
    /// </summary>
    private static bool IsConcreteMaterial(cSapModel sap, string mat)
    {
        if (string.IsNullOrEmpty(mat)) return false;
        try
        {
            ETABSv1.eMatType t = ETABSv1.eMatType.Steel;
            int color = 0; string c2 = "", n = "";
            return sap.PropMaterial.GetMaterial(mat, ref t, ref color, ref c2, ref n) == 0
                && t == ETABSv1.eMatType.Concrete;
        }
        catch { return false; }
    }

    private static bool Governing(cSapModel sap, string name, out double value)
    {
        value = 0;
        double[] modifiers = new double[0];
        if (sap.FrameObj.GetModifiers(name, ref modifiers) != 0 || modifiers == null || modifiers.Length < 6)
            return false;
        double[] property = null;
        string section = "", auto = "";
        if (sap.FrameObj.GetSection(name, ref section, ref auto) == 0 && !string.IsNullOrEmpty(section))
        {
            double[] sec = new double[0];
            if (sap.PropFrame.GetModifiers(section, ref sec) == 0 && sec != null && sec.Length >= 6) property = sec;
        }
        // The effective I modifier (4/5) is the section modifier times the object modifier.
        double major = modifiers[4] * (property == null ? 1.0 : property[4]);
        double minor = modifiers[5] * (property == null ? 1.0 : property[5]);
        // Example: object modifiers 1 and 1 with section modifiers 0.35 and 0.7 give major 0.35
        // and minor 0.7, so 0.7 is reported.
        value = Math.Max(major, minor);
        return true;
    }

    /// <summary>
    /// The table data is one flat array of nRec rows of fields.Length entries, and the first column
    /// is taken as the object name. With 3 fields, for example, row 2's name is data[6]. On failure
    /// it logs the return code and returns an empty list.
    /// </summary>
    private static List<string> Names(Context ctx, cSapModel sap, string table)
    {
        var names = new List<string>();
        int tableVersion = 0, nRec = 0;
        string[] fields = null; string[] data = null;
        int ret = sap.DatabaseTables.GetTableForEditingArray(table, "", ref tableVersion, ref fields, ref nRec, ref data);
        if (ret != 0 || fields == null || data == null)
        { ctx.Log("خطا در خواندن " + table + " - کد: " + ret); return names; }
        for (int i = 0; i < nRec; i++)
        {
            string name = data[i * fields.Length];
            // Rows repeating a name are listed once, so each object is inspected or modified only
            // once, in first-seen order.
            if (!names.Contains(name)) names.Add(name);
        }
        return names;
    }
}
