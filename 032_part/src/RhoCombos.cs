using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ρ را در ترکیب‌های بار می‌نویسد: ضریبِ جمله‌های زلزلهٔ هر امتداد در نسبتِ ρ ِ همان امتداد ضرب می‌شود.
/// ترکیب‌هایی که ضریبِ زلزله‌شان بزرگ‌تر از ۱٫۵ است (Ω0) دست نخورده می‌مانند.
/// «Design System Rho» ِ تنظیمِ طراحی هم برابر بیشینهٔ ρ دو امتداد نوشته می‌شود.
/// </summary>
public static class RhoCombos
{
    /// <summary>
    /// A starting factor counts as recognised only when it lies within 0.005 of one of these
    /// levels; otherwise the user is asked.
    /// </summary>
    static readonly double[] CodeRho = { 1.0, 1.2, 1.3 };

    public static string Apply(ControlContext ctx, cSapModel sap, double rhoX, double rhoY)
    {
        var c = SeismicCases.Detect(null, sap);

        var xs = new HashSet<string>(new[] { c.EX, c.EXP, c.EXN, c.SPX, c.SPXE }, StringComparer.OrdinalIgnoreCase);
        var ys = new HashSet<string>(new[] { c.EY, c.EYP, c.EYN, c.SPY, c.SPYE }, StringComparer.OrdinalIgnoreCase);

        int n = 0; string[] names = null;
        sap.RespCombo.GetNameList(ref n, ref names);
        // With no combinations nothing is written, not even Design System Rho.
        if (names == null || n == 0) return "ترکیبی در مدل نیست — ρ نوشته نشد.";
        var entries = new List<Tuple<string, eCNameType, string, double>>();   // (ترکیب، نوع، حالت، ضریب)
        var hasScale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // ترکیب‌هایی که ضریبِ جملهٔ زلزله دارند ← دست نخورده
        double mainX = 0, mainY = 0;                                            // بیشینهٔ ضریبِ حالت‌های اصلیِ زلزله در قالب
        foreach (var combo in names)
        {
            int m = 0; eCNameType[] types = null; string[] cases = null; double[] facts = null;
            // A combination whose case list cannot be read is skipped entirely, so none of its
            // terms are rescaled.
            if (sap.RespCombo.GetCaseList(combo, ref m, ref types, ref cases, ref facts) != 0) continue;
            double seis = 0;
            for (int i = 0; i < m; i++)
                if (types[i] == eCNameType.LoadCase && (xs.Contains(cases[i]) || ys.Contains(cases[i])))
                    seis = Math.Max(seis, Math.Abs(facts[i]));
            // One seismic term above 1.5 marks the whole combination as Ω0. For example, 2.5 EX +
            // 0.75 EY is left alone and is kept out of mainX and mainY.
            bool scaled = seis > 1.5;            // ضربِ جملهٔ زلزله ← نوشتن روی RespCombo مجاز نیست (double count)
            if (scaled) hasScale.Add(combo);
            for (int i = 0; i < m; i++)
            {
                if (types[i] != eCNameType.LoadCase) continue;
                bool ax = xs.Contains(cases[i]);
                bool ay = ys.Contains(cases[i]);
                if (!ax && !ay) continue;                               // غیرزلزله ← هرگز
                // Ω0 combinations are still recorded, because the template path works out its own
                // per-combination maximum.
                entries.Add(Tuple.Create(combo, types[i], cases[i], facts[i]));
                if (scaled) continue;
                // The template's level is the largest full term. A 30% companion term such as 0.3
                // EY never raises mainY while a full EY term exists.
                if (ax) mainX = Math.Max(mainX, Math.Abs(facts[i]));
                if (ay) mainY = Math.Max(mainY, Math.Abs(facts[i]));
            }
        }
        if (mainX <= 0 && mainY <= 0) return "ترکیبی با حالت‌های زلزلهٔ طراحی پیدا نشد — ρ نوشته نشد.";

        // This path returns before Design System Rho is written, so the design preferences stay as
        // they are.
        if (ctx.GetBool("KeepTemplateSettings", false))
            return ApplyToUserCombos(ctx, sap, entries, xs, rhoX, rhoY);

        // Example: rhoX 1.3 and mainX 1.0 give kx 1.3, so a 0.3 EX term becomes 0.39. A direction
        // with no terms keeps a ratio of 1.
        double kx = mainX > 0 ? rhoX / mainX : 1.0;
        double ky = mainY > 0 ? rhoY / mainY : 1.0;
        int changed = 0;
        // When both ratios are 1, no combination is touched, but Design System Rho is still
        // written below.
        if (Math.Abs(kx - 1) > 1e-6 || Math.Abs(ky - 1) > 1e-6)
        {
            sap.SetModelIsLocked(false);
            foreach (var e in entries)
            {
                if (hasScale.Contains(e.Item1)) continue;
                // A case that is in both xs and ys is scaled by kx.
                double f = xs.Contains(e.Item3) ? kx : ky;
                if (Math.Abs(f - 1) < 1e-6) continue;
                eCNameType type = e.Item2;
                // The factor is rounded to 6 decimals. Only writes that return 0 are counted as
                // changed.
                if (sap.RespCombo.SetCaseList(e.Item1, ref type, e.Item3, Math.Round(e.Item4 * f, 6)) == 0) changed++;
            }
        }

        // «Design System Rho» (تنظیمِ طراحیِ بتن/دیوار برشی) ← بیشینهٔ ρ دو امتداد
        double rho = Math.Max(rhoX, rhoY);
        // Both preference tables get the same value. A table that cannot be read, or that has no
        // such column, is passed over silently.
        foreach (string key in new[] { "Concrete Frame Design Preferences - ACI 318-14", "Shear Wall Design Preferences - ACI 318-14" })
            SetPref(sap, key, "Design System Rho", rho);

        return string.Format(CultureInfo.InvariantCulture,
            "ρ در ترکیب‌های بار نوشته شد: امتدادِ X = {0:0.0#} (پیش‌تر {1:0.0#})، امتدادِ Y = {2:0.0#} (پیش‌تر {3:0.0#}) — {4} ضریب عوض شد؛ جملهٔ ۳۰٪ ِ هر امتداد با ρ ِ همان امتداد. «Design System Rho» ِ تنظیمِ طراحی = {5:0.0#} (بیشینهٔ دو امتداد).",
            rhoX, mainX, rhoY, mainY, changed, rho);
    }

    /// <summary>
    /// مسیر «با قالبِ شما هماهنگ»: ضریبِ جمله‌های زلزلهٔ هر ترکیب در نسبتِ ρ/ρ₀ ِ امتدادش ضرب می‌شود.
    /// ρ₀ ِ هر امتداد از ترکیب‌ها تشخیص داده می‌شود (پرتکرارترین ضریب در بازهٔ [۰٫۹۵، ۱٫۳۵])؛ اگر با
    /// ضریب‌های آیین‌نامه نخواند، از کاربر پرسیده می‌شود. ترکیب‌هایی با ضریبِ زلزلهٔ بزرگ‌تر از ۱٫۵ دست نخورده می‌مانند.
    /// </summary>
    static string ApplyToUserCombos(ControlContext ctx, cSapModel sap, List<Tuple<string, eCNameType, string, double>> entries,
                                    HashSet<string> xs, double rhoX, double rhoY)
    {
        var inv = CultureInfo.InvariantCulture;
        // بیشینهٔ قدرمطلقِ ضریبِ جمله‌های زلزله در هر ترکیب
        var main = entries.GroupBy(e => e.Item1, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.Max(e => Math.Abs(e.Item4)), StringComparer.OrdinalIgnoreCase);
        // ρ₀ ِ هر جهت ← پرتکرارترین ضریبِ آن جهت، وقتی همان بیشینهٔ ترکیب است و در بازهٔ منطقی است
        Func<bool, double?> levelOf = isX =>
        {
            // A direction's largest term counts only when it is also the largest term of its
            // combination and lies in [0.95, 1.35]. Values are rounded to 2 decimals, the most
            // frequent wins, and ties go to the larger value. Example: 1.2, 1.2, 1.0 gives 1.2.
            var hits = entries.GroupBy(e => e.Item1, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { L = main[g.Key], D = g.Where(e => xs.Contains(e.Item3) == isX).Select(e => Math.Abs(e.Item4)).DefaultIfEmpty(0).Max() })
                .Where(v => v.D > 0 && Math.Abs(v.D - v.L) < 1e-6 && v.D >= 0.95 && v.D <= 1.35)
                .Select(v => Math.Round(v.D, 2)).GroupBy(v => v).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToList();
            // Null when no combination qualifies, which always leads to asking the user.
            return hits.Count > 0 ? (double?)hits[0].Key : null;
        };
        double? r0x = levelOf(true), r0y = levelOf(false);
        // «Design System Rho» فقط برای نمایش به کاربر خوانده می‌شود
        double? prefX = GetPref(sap, "Concrete Frame Design Preferences - ACI 318-14", "Design System Rho");
        // A null level is never trusted.
        Func<double?, bool> trusted = v => v.HasValue && CodeRho.Any(c => Math.Abs(c - v.Value) < 0.005);
        string source = "از ترکیب‌های قالبِ شما تشخیص داده شد";
        // If either direction is unrecognised, both directions take the single value the user
        // enters.
        if (!(trusted(r0x) && trusted(r0y)))
        {
            // The left-to-right marks keep "X = 1.2" in order inside right-to-left Persian log
            // text.
            Func<string, string> lr = x => "\u200E" + x + "\u200E";
            string seen = "در ترکیب‌ها: " + lr("X = " + (r0x.HasValue ? r0x.Value.ToString("0.0#", inv) : "?")) + "، " + lr("Y = " + (r0y.HasValue ? r0y.Value.ToString("0.0#", inv) : "?")) + (prefX.HasValue ? "؛ " + lr("Design System Rho = " + prefX.Value.ToString("0.0#", inv)) : "");
            ctx.Log("ℹ ρ ِ اولیهٔ ترکیب‌های قالبِ شما با اطمینان شناخته نشد (" + seen + ") — از شما پرسیده می‌شود.");
            // This plain copy, without direction marks, is sent in the pause request.
            string seenT = "X = " + (r0x.HasValue ? r0x.Value.ToString("0.0#", inv) : "?") + ",  Y = " + (r0y.HasValue ? r0y.Value.ToString("0.0#", inv) : "?") + (prefX.HasValue ? ";  Design System Rho = " + prefX.Value.ToString("0.0#", inv) : "");
            double? rr = RhoPause.Ask(ctx, rhoX, rhoY, seenT);
            // Null means the reply was not a number in [0.9, 1.5]. In that case no combination is
            // changed.
            if (!rr.HasValue)
                return "⚠ ρ ِ محاسبه‌شده (X = " + rhoX.ToString("0.0#", inv) + "، Y = " + rhoY.ToString("0.0#", inv) + ") در ترکیب‌های قالبِ شما اعمال نشد، چون ρ ِ اولیهٔ آن‌ها معلوم نشد (" + seen + "). ضریبِ زلزلهٔ ترکیب‌ها را خودتان با این ρ اصلاح کنید.";
            r0x = r0y = (double?)rr.Value;   // هر دو جهت همان عددی که کاربر داد
            source = "شما وارد کردید";
        }
        // Example: a starting level of 1.2 and rho 1.0 give 0.8333, so a 1.2 term becomes 1.0.
        double kx = rhoX / r0x.Value, ky = rhoY / r0y.Value;
        const double hugeFloor = 1.5;          // ترکیب‌هایی با ضریبِ زلزلهٔ بزرگ‌تر (Ω0) دست نخورده می‌مانند
        int changed = 0, skipped = 0;
        if (Math.Abs(kx - 1) > 1e-6 || Math.Abs(ky - 1) > 1e-6)
        {
            sap.SetModelIsLocked(false);
            foreach (var e in entries)
            {
                double lev = main[e.Item1];
                // skipped counts terms, not combinations.
                if (lev > hugeFloor) { skipped++; continue; }     // Ω0: دست نخورده
                double f = xs.Contains(e.Item3) ? kx : ky;
                if (Math.Abs(f - 1) < 1e-6) continue;
                eCNameType type = e.Item2;
                if (sap.RespCombo.SetCaseList(e.Item1, ref type, e.Item3, Math.Round(e.Item4 * f, 6)) == 0) changed++;
            }
        }
        return string.Format(CultureInfo.InvariantCulture,
            "ρ در ترکیب‌های قالبِ شما: ρ ِ اولیه X = {0:0.0#}، Y = {1:0.0#} ({2}) ← محاسبه‌شده X = {3:0.0#}، Y = {4:0.0#} — {5} ضریب عوض شد{6}. بقیهٔ ترکیب‌ها و «Design System Rho» ِ تنظیمِ طراحی دست نخورد.",
            r0x.Value, r0y.Value, source, rhoX, rhoY, changed, skipped > 0 ? "؛ جمله‌های ترکیب‌هایی که ضریبِ زلزله‌شان از ρ بزرگ‌تر است (Ω0) دست نخورد" : "");
    }

    /// «Design System Rho» را از ردیف اول می‌خواند (null اگر نبود/خواندنی نبود)
    static double? GetPref(cSapModel sap, string key, string col)
    {
        try
        {
            int n = 0; string csv = "";
            // Any failure, including an exception, yields null. Only the first data row is read.
            if (sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref n, ref csv, ",") != 0 || string.IsNullOrEmpty(csv)) return null;
            var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
            if (lines.Count < 2) return null;
            var headers = CsvTable.Split(lines[0]);
            int ci = headers.FindIndex(h => string.Equals(h.Trim(), col, StringComparison.OrdinalIgnoreCase));
            if (ci < 0) return null;
            var cells = CsvTable.Split(lines[1]);
            double v;
            return (ci < cells.Count && double.TryParse(cells[ci].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? (double?)v : null;
        }
        catch { return null; }
    }

    /// «Design System Rho» را در همه ردیف‌ها می‌نویسد
    static void SetPref(cSapModel sap, string key, string col, double value)
    {
        int n = 0; string csv = "";
        if (sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref n, ref csv, ",") != 0 || string.IsNullOrEmpty(csv)) return;
        // Carriage returns and blank lines are dropped, and the rows are rejoined with CRLF.
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        if (lines.Count < 2) return;
        var headers = CsvTable.Split(lines[0]);
        int ci = headers.FindIndex(h => string.Equals(h.Trim(), col, StringComparison.OrdinalIgnoreCase));
        if (ci < 0) return;
        var sb = new StringBuilder();
        sb.Append(lines[0]).Append("\r\n");
        foreach (string row in lines.Skip(1))
        {
            var cells = CsvTable.Split(row);
            while (cells.Count < headers.Count) cells.Add("");
            // Formatted invariantly with up to 3 decimals: 1.3 becomes "1.3", never "1,3".
            cells[ci] = value.ToString("0.###", CultureInfo.InvariantCulture);
            sb.Append(string.Join(",", cells.Select(Q))).Append("\r\n");
        }
        string csv2 = sb.ToString();
        sap.SetModelIsLocked(false);
        if (sap.DatabaseTables.SetTableForEditingCSVString(key, ref n, ref csv2, ",") != 0) return;
        int nE = 0, nF = 0, nSk = 0, nWm = 0; string w = "";
        // Edited tables take effect only after this call.
        sap.DatabaseTables.ApplyEditedTables(false, ref nE, ref nF, ref nSk, ref nWm, ref w);
    }

    /// <summary>
    /// Only values containing a comma or a quote are wrapped, with inner quotes doubled: a"b
    /// becomes "a""b". Null becomes empty.
    /// </summary>
    static string Q(string v) { v = v ?? ""; return (v.IndexOfAny(new[] { ',', '"' }) < 0) ? v : "\"" + v.Replace("\"", "\"\"") + "\""; }
}
