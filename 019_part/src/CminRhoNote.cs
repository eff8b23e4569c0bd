/*
 * Applies the ρ note to the Cmin check: when the spectral coefficient is below Cmin and ρ is above
 * 1, the effective C becomes max(C, Cmin/ρ), so that ρ·C is not below Cmin. ComboRho reads ρ per
 * direction as the largest X and Y seismic factor across response combinations, and leaves out any
 * combination above Omega0Line. Design and Line compute and report the effective C for one
 * direction. Readjust round-trips the User Coefficient auto-seismic table as CSV, raises C on
 * single-direction Quake patterns, and writes the table back. Only after that write succeeds does
 * it scale the design response-spectrum loads by the same ratio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

// بند ۳-۹-۱-۲ — تبصرهٔ ρ × Cmin.
//
// تبصره: C ِ طیف وقتی از Cmin کمتر است و ρ > 1، C ِ موثّر = max(C ِ طیف، Cmin/ρ)
// تا ρ·C از Cmin کمتر نشود.
//
// ترکیبی که ضریب زلزلهٔ آن از Omega0Line بیشتر باشد ترکیبِ Ω به شمار می‌آید و در
// تعیین ρ ِ ترکیب‌ها وارد نمی‌شود.
public static class CminRhoNote
{
    // مرزِ ضریبِ زلزله در ترکیب که بالاتر از آن ترکیب Ω شمرده می‌شود.
    public const double Omega0Line = 1.5;
    /// <summary>
    /// Band used by Readjust when comparing a pattern C with Cmin.
    /// </summary>
    private const double Tol = 1.5e-05;

    // PACK_CMIN_RHO=0 → تبصرهٔ ρ را اعمال نکن.
    public static bool On { get { return Environment.GetEnvironmentVariable("PACK_CMIN_RHO") != "0"; } }

    // C ِ موثّرِ طیف بعد از کنترلِ Cmin = max(Csa, Cmin/ρ) وقتی ρ > 1.
    public static double Design(double cSa, double cmin, double rho)
    {
        // Without a usable ρ, or when the spectrum already reaches Cmin, Cmin is a plain floor.
        // Example: cSa 0.05, Cmin 0.1, ρ 1.3 gives max(0.05, 0.0769) = 0.0769.
        if (cSa >= cmin - 1e-12 || !(rho > 1.0 + 1e-9)) return Math.Max(cSa, cmin);
        return Math.Max(cSa, cmin / rho);
    }

    // بیشترین ضریب حالت‌های زلزلهٔ X و Y در ترکیب‌ها (ρ ِ ترکیب‌ها)؛ ترکیبی که ضریبش از
    // Omega0Line بیشتر است omega را روشن می‌کند و در بیشینه وارد نمی‌شود.
    public static double[] ComboRho(cSapModel sap, SeismicCases sc, out bool omega)
    {
        // Cleared first, so it reports only combinations seen in this call.
        omega = false;
        var spx = new HashSet<string>(new[] { sc.EX, sc.EXP, sc.EXN, sc.SPX, sc.SPXE }, StringComparer.OrdinalIgnoreCase);
        var spy = new HashSet<string>(new[] { sc.EY, sc.EYP, sc.EYN, sc.SPY, sc.SPYE }, StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null;
        // Null means no combinations exist or the name list could not be read.
        if (sap.RespCombo.GetNameList(ref n, ref names) != 0 || names == null || n == 0) return null;
        var mx = new double[2];
        foreach (var name in names)
        {
            int cn = 0; eCNameType[] ct = null; string[] cc = null; double[] fc = null;
            // A combination whose case list cannot be read is skipped.
            if (sap.RespCombo.GetCaseList(name, ref cn, ref ct, ref cc, ref fc) != 0) continue;
            double ax = 0, ay = 0;
            for (int i = 0; i < cn; i++)
            {
                // Only direct load cases count; nested combinations are not followed.
                if (ct[i] != eCNameType.LoadCase) continue;
                // Absolute value, so a factor of −1.3 counts as 1.3.
                if (spx.Contains(cc[i])) ax = Math.Max(ax, Math.Abs(fc[i]));
                if (spy.Contains(cc[i])) ay = Math.Max(ay, Math.Abs(fc[i]));
            }
            // Example: a combination with factor 2.0 sets omega and does not raise mx.
            if (Math.Max(ax, ay) > Omega0Line) { omega = true; continue; } // بند ۳-۹-۴-۱
            mx[0] = Math.Max(mx[0], ax); mx[1] = Math.Max(mx[1], ay);
        }
        // Index 0 is X and index 1 is Y; null when no combination uses an X or Y seismic case.
        return (mx[0] > 0 || mx[1] > 0) ? mx : null;
    }

    // سطر گزارشِ تبصرهٔ ρ برای یک جهت.
    public static string Line(string ax, double cSa, double cmin, double rho, double c)
    {
        // The phrase depends on whether ρ·cSa exceeds Cmin. The percent is C against Cmin, e.g. C
        // 0.08 with Cmin 0.1 prints −20.0.
        return string.Format(CultureInfo.InvariantCulture,
            "تبصرهٔ ρ ِ بند ۳-۹-۱-۲ ({0}): C ِ طیف {1:0.00000} < Cmin {2:0.00000}، ρ = {3:0.0#} ← {4} C = {5:0.00000} (ρ·C = {6:0.00000} به\u200Cجای ρ·Cmin = {7:0.00000}، {8:+0.0;-0.0}٪)",
            ax, cSa, cmin, rho, rho * cSa > cmin ? "ρ·C ِ طیف > Cmin، Vmin لازم نیست:" : "Vmin می\u200Cماند ولی ρ لازم نیست:",
            c, rho * c, rho * cmin, (c / cmin - 1.0) * 100.0);
    }

    // C ِ الگوهای زلزلهٔ User Coefficient را پس از تغییر ρ ِ ترکیب‌ها بازتنظیم می‌کند و
    // ضریبِ طیف‌های طراحی (غیر از طیف دریفت) را به همان نسبت بالا می‌برد.
    public static List<string> Readjust(Etabs.Sdk.ControlContext ctx, cSapModel sap, SeismicCases sc,
        double[] before, double[] after, double[] cmin, double[] ru, double ie)
    {
        var log = new List<string>();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Without both ρ arrays nothing is changed and the log stays empty.
        if (before == null || after == null) return log;

        var tab = Table(sap, "Load Pattern Definitions - Auto Seismic - User Coefficient");
        if (tab == null) return log;
        int cName = Col(tab, "Name");
        int cC = Col(tab, "C");
        int[] cX = { Col(tab, "X Dir?"), Col(tab, "X Dir Plus Ecc?"), Col(tab, "X Dir Minus Ecc?") };
        int[] cY = { Col(tab, "Y Dir?"), Col(tab, "Y Dir Plus Ecc?"), Col(tab, "Y Dir Minus Ecc?") };
        // A missing direction column gives −1, and Cell reads it as empty, so it counts as not
        // ticked.
        if (cName < 0 || cC < 0) return log;

        var rows = new List<List<string>>[] { new List<List<string>>(), new List<List<string>>() };
        foreach (var row in tab.Item2)
        {
            string name = Cell(row, cName);
            if (name.Length == 0) continue;
            ETABSv1.eLoadPatternType autoType = ETABSv1.eLoadPatternType.Other;
            // Only patterns the model reports as Quake are considered.
            bool hasEq = sap.LoadPatterns.GetLoadType(name, ref autoType) == 0 && autoType == ETABSv1.eLoadPatternType.Quake;
            if (!hasEq) continue;
            bool bOnlyX = cX.Any(i => Yes(Cell(row, i)));
            bool bOnlyY = cY.Any(i => Yes(Cell(row, i)));
            // Patterns ticked for both X and Y, or for neither, are left out. The stored rows are
            // the table's own lists, so edits to them reach the CSV written back.
            if (bOnlyX != bOnlyY) rows[bOnlyX ? 0 : 1].Add(row);
        }

        // وقتی C از Cmin کمتر است و ρ کاهش یافته: C نو = max(C, Cmin/ρ).
        var f = new double[] { 1.0, 1.0 };
        bool bAny = false;
        for (int b = 0; b < 2; b++)
        {
            string s = b == 0 ? "X" : "Y";
            double bef = before[b], aft = after[b];
            // No change in ρ leaves that direction untouched.
            if (rows[b].Count == 0 || Math.Abs(aft - bef) < 1e-6) continue;
            double C = rows[b].Max(r => Num(Cell(r, cC)));
            // Also rejects NaN from an unparsable C.
            if (!(C > 0)) continue;
            double newC = C;
            // C rises only when ρ fell. Example: C 0.08, Cmin 0.1, ρ 1.3→1.2 gives newC 0.0833. A
            // higher ρ is logged and C is kept.
            if (C < cmin[b] - Tol)
            {
                if (aft < bef)
                    newC = Math.Max(C, cmin[b] / Math.Max(aft, 1.0));
                else
                    log.Add(string.Format(inv,
                        "ℹ تبصرهٔ ρ ({0}): ρ از {1:0.0#} به {2:0.0#} رسید ولی C ِ طیف در این کنترل معلوم نیست — C = {3:0.00000} ماند (جهتِ اطمینان؛ کنترلِ دورهٔ تناوب آن را دقیق می\u200Cکند).",
                        s, bef, aft, C));
            }
            else if (C <= cmin[b] + Tol && aft > 1.000000001)
            {
                // C already at Cmin with ρ above 1 only adds a note.
                log.Add(string.Format(inv,
                    "ℹ تبصرهٔ ρ ({0}): Cmin = {1:0.00000} حاکم است و ρ = {2:0.0#}؛ C ِ طیف در این کنترل معلوم نیست — C = Cmin ماند (جهتِ اطمینان؛ کنترلِ دورهٔ تناوب تبصره را اعمال می\u200Cکند).",
                    s, cmin[b], aft));
            }
            if (Math.Abs(newC - C) <= 1e-6) continue;
            // newC is never below C, so f is at least 1; e.g. 0.1/0.08 = 1.25.
            f[b] = newC / C; bAny = true;
            foreach (var r in rows[b])
            {
                while (r.Count <= cC) r.Add("");
                // Short rows are padded before the C cell is written with five decimals.
                r[cC] = newC.ToString("F5", inv);
            }
            log.Add(string.Format(inv,
                "تبصرهٔ ρ ِ بند ۳-۹-۱-۲ ({0}): ρ ِ ترکیب\u200Cها {1:0.0#} → {2:0.0#} ← C ِ الگوهای طراحی {3:0.00000} → {4:0.00000} (ρ·C = {5:0.00000}؛ Cmin = {6:0.00000})؛ ضریبِ طیف\u200Cهای طراحی × {7:0.0000}",
                s, bef, aft, C, newC, Math.Max(aft, 1.0) * newC, cmin[b], f[b]));
        }
        // With no change the table is not rewritten and the log is returned without going to ctx.
        if (!bAny) return log;

        // جدولِ ویرایش‌شده را در مدل بنویس.
        sap.SetModelIsLocked(false);
        int nPat = 0; string[] pats = null;
        // All pattern names are selected for display before the table is edited.
        if (sap.LoadPatterns.GetNameList(ref nPat, ref pats) == 0 && pats != null && pats.Length > 0)
            sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pats);
        // The whole table is rebuilt, unchanged rows included, with Q quoting each field.
        var cs = new StringBuilder();
        cs.Append(string.Join(",", tab.Item1.Select(Q))).Append("\r\n");
        foreach (var row in tab.Item2) cs.Append(string.Join(",", row.Select(Q))).Append("\r\n");
        int tv = 0; string tcsv = "";
        // Fetched for the version number tv that the following set call takes.
        sap.DatabaseTables.GetTableForEditingCSVString("Load Pattern Definitions - Auto Seismic - User Coefficient", "", ref tv, ref tcsv, ",");
        string rcsv = cs.ToString();
        int fatal = 0, err = 0, warn = 0, info = 0; string msg = "";
        // Any failure returns before the spectra are scaled.
        if (sap.DatabaseTables.SetTableForEditingCSVString("Load Pattern Definitions - Auto Seismic - User Coefficient", ref tv, ref rcsv, ",") != 0
            || sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref err, ref warn, ref info, ref msg) != 0
            || fatal + err > 0)
        {
            log.Add("⚠ تبصرهٔ ρ: C ِ تازه در مدل ننشست (" + (msg ?? "").Trim() + ") — C ِ قبلی ماند (جهتِ اطمینان).");
            return log;
        }

        // ضریبِ طیف‌های طراحی (به‌جز طیف دریفت) به همان نسبت f.
        for (int d = 0; d < 2; d++)
        {
            // A direction whose C did not change keeps its spectrum factors.
            if (Math.Abs(f[d] - 1.0) < 1e-9) continue;
            string drift = d == 0 ? sc.SPXD : sc.SPYD;
            // Zero when ru is not positive, so it then limits nothing.
            double verticalC = ru[d] > 0 ? 9806.65 * ie / ru[d] : 0.0;
            // The drift spectrum is matched case-insensitively and left out.
            foreach (var s in (d == 0 ? sc.SpectralX : sc.SpectralY).Where(s => !string.Equals(s, drift, StringComparison.OrdinalIgnoreCase)))
            {
                int gn = 0; string[] gf = null, gd = null, gs = null; double[] gscale = null, gcoef = null;
                if (sap.LoadCases.ResponseSpectrum.GetLoads(s, ref gn, ref gf, ref gd, ref gscale, ref gs, ref gcoef) != 0 || gn == 0) continue;
                for (int dirIndex = 0; dirIndex < gn; dirIndex++)
                    gscale[dirIndex] = Math.Max(gscale[dirIndex] * f[d], Math.Min(gscale[dirIndex], verticalC));
                // A failed set is logged, and the remaining spectra are still processed.
                if (sap.LoadCases.ResponseSpectrum.SetLoads(s, gn, ref gf, ref gd, ref gscale, ref gs, ref gcoef) != 0)
                    log.Add("⚠ تبصرهٔ ρ: ضریبِ طیفِ «" + s + "» ننشست.");
            }
        }

        // Messages are indented under the calling step in ctx.
        if (ctx != null) foreach (var m in log) ctx.Log("   " + m);
        return log;
    }

    // ---------- CSV helpers ----------
    private static Tuple<List<string>, List<List<string>>> Table(cSapModel sap, string key)
    {
        int n = 0; string csv = "";
        // Null on API failure or empty text; the first non-empty line is the header.
        if (sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref n, ref csv, ",") != 0 || string.IsNullOrEmpty(csv)) return null;
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        // A header with no data rows is treated like a missing table.
        if (lines.Count < 2) return null;
        var head = Split(lines[0]);
        var rows = lines.Skip(1).Select(Split).ToList();
        return Tuple.Create(head, rows);
    }

    private static int Col(Tuple<List<string>, List<List<string>>> t, string name)
    {
        // Header match is trimmed and case-insensitive; −1 when absent.
        for (int i = 0; i < t.Item1.Count; i++) if (string.Equals(t.Item1[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// An out-of-range index yields an empty string, not an exception.
    /// </summary>
    private static string Cell(List<string> row, int i) { return i >= 0 && i < row.Count ? row[i].Trim() : ""; }
    /// <summary>
    /// Accepts Yes, True, or 1 as ticked.
    /// </summary>
    private static bool Yes(string v) { return v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("True", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Invariant culture; NaN when the text is not a number.
    /// </summary>
    private static double Num(string v) { double d; return double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : double.NaN; }
    /// <summary>
    /// Example: a"b becomes "a""b".
    /// </summary>
    private static string Q(string v) { v = v ?? ""; return v.IndexOfAny(new[] { ',', '"' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\""; }

    /// <summary>
    /// Splits a CSV line where a doubled quote inside quotes is a literal quote. The last field is
    /// always added, so "a," gives two fields and an empty line gives one empty field.
    /// </summary>
    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else inQuotes = false; }
                else sb.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields;
    }
}
