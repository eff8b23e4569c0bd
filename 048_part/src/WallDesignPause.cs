/*
 * Holds the run while the user performs shear wall design inside ETABS, then confirms that a
 * design table exists. ShearPiers supplies the pier count. Wait brings ETABS to view, logs a
 * marker line carrying a JSON request that names a numbered reply file, and blocks until that file
 * has text. A reply of none ends the pause. Any other reply re-selects all output cases and counts
 * non-RW rows in the design summary, returning once there are some and asking again otherwise.
 * SaveDesigned writes the model back to its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// توقّف تا کاربر طراحیِ دیوار را در خودِ ایتبس اجرا کند
/// (Design ← Shear Wall Design ← Start Design/Check)؛ پس از تأیید،
/// جدولِ «Shear Wall Pier Design Summary» دوباره از مدل خوانده می‌شود.
/// </summary>
public static class WallDesignPause
{
    /// <summary>پیشوندِ پیامِ درخواست در گزارش.</summary>
    public const string Marker = "⏸PAUSE ";

    /// <summary>
    /// نام‌هایِ دیوارِ مدل (Pier) — همانی که ایتبس در جدولِ خلاصهٔ طراحیِ دیوار می‌نویسد
    /// (P1، P2، …، PCC1، PCC2 و …).
    /// </summary>
    public static List<string> ShearPiers(ControlContext ctx, cSapModel sap)
    {
        // Returns distinct pier labels in the order first met, skipping failed lookups, blank
        // labels, None and RW-prefixed labels. An exception is logged and the labels gathered so
        // far are returned.
        var list = new List<string>();
        try
        {
            int n = 0; string[] names = null;
            sap.AreaObj.GetNameList(ref n, ref names);
            for (int i = 0; i < n; i++)
            {
                string pier = "";
                if (sap.AreaObj.GetPier(names[i], ref pier) != 0) continue;
                if (string.IsNullOrWhiteSpace(pier)) continue;
                pier = pier.Trim();
                if (pier.Equals("None", StringComparison.OrdinalIgnoreCase)) continue; // سطحِ بدونِ دیوار
                if (pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
                if (!list.Contains(pier)) list.Add(pier);
            }
        }
        catch (Exception ex) { ctx.Log("ℹ فهرستِ دیوارها خوانده نشد: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// برای حالتِ دیوار ایستاده می‌ماند تا کاربر در خودِ ایتبس طراحیِ دیوار را
    /// اجرا و پایان دهد؛ آن‌گاه همین‌جا دوباره نتیجه را از مدل می‌خواند.
    /// </summary>
    public static PauseOutcome Wait(ControlContext ctx, cSapModel sap, string savedPath, int pierCount)
    {
        if (pierCount == 0) return PauseOutcome.NoWalls;
        try
        {
            cOAPI app = ctx.Etabs.Application as cOAPI;
            if (app != null) app.Unhide();
        }
        catch { }

        string model = string.IsNullOrEmpty(savedPath) ? Path.GetFileName(ctx.ModelPath ?? "") : Path.GetFileName(savedPath);
        // Reply files are expected in the parent folder of OutputFolder, or in OutputFolder itself
        // when it has no parent.
        string folder = Path.GetDirectoryName(Path.GetFullPath(ctx.OutputFolder)) ?? ctx.OutputFolder;

        ctx.Log("");
        ctx.Log("⏸ منتظرِ طراحیِ دیوار در ایتبس («" + model + "»): Design ← Shear Wall Design ← Start Design/Check، بعد «اتمامِ طراحیِ دیوار».");

        // Each attempt uses a new reply file name, so an answer left from an earlier attempt is
        // not read again. The loop leaves only through the two returns inside it.
        for (int attempt = 1; ; attempt++)
        {
            string reply = Path.Combine(folder, "pause-reply-" + attempt + ".txt");
            Ask(ctx, reply, model, savedPath, pierCount, attempt);
            string answer = WaitForReply(reply);
            // WaitForReply trims and lower-cases the answer, so None or NONE also match.
            if (answer == "none")
            {
                ctx.Log("ℹ این برنامه پنجرهٔ «اتمامِ طراحیِ دیوار» را ندارد — مرحلهٔ ۲ را بعد از طراحیِ دیوار جدا اجرا کنید.");
                return PauseOutcome.NoWindow;
            }

            LoadCaseSelection.SelectAllForOutput(ctx, sap);
            int designed = DesignedRows(ctx, sap, folder);
            if (designed > 0)
            {
                ctx.Log("✅ نتیجهٔ طراحیِ دیوار در مدل هست (" + designed + " ردیف).");
                return PauseOutcome.Designed;
            }
            ctx.Log("ℹ هنوز نتیجهٔ طراحیِ دیوار در ایتبس نیست — دوباره منتظر می‌مانیم.");
        }
    }

    /// <summary>
    /// تعدادِ ردیف‌های جدولِ خلاصهٔ طراحیِ دیوار (بدونِ RW…)، به شرطِ آن‌که جدول
    /// ستونِ آرماتورِ لازم یا D/C داشته باشد.
    /// </summary>
    private static int DesignedRows(ControlContext ctx, cSapModel sap, string folder)
    {
        try
        {
            string name = null;
            // A table whose name starts with the summary prefix is preferred; otherwise three
            // fixed ACI table names are tried in turn.
            IList<string> ids = ctx.Etabs.GetTableNames();
            if (ids != null)
                foreach (string id in ids)
                    if ((id ?? "").ToUpperInvariant().StartsWith("SHEAR WALL PIER DESIGN SUMMARY")) { name = id; break; }
            string[] fallbacks = name != null
                ? new string[] { name }
                : new string[] { "Shear Wall Pier Design Summary - ACI 318-14",
                                 "Shear Wall Pier Design Summary - ACI 318-19",
                                 "Shear Wall Pier Design Summary - ACI 318-11" };
            string csv = null;
            foreach (string table in fallbacks)
            {
                // Each export goes to a tick-stamped file so that exports do not overwrite one
                // another. The loop stops at the first table with a data row; otherwise csv keeps
                // the last export's result.
                csv = CsvReader.ExportTable(sap, table, Path.Combine(folder, "pause-check-" + DateTime.Now.Ticks + ".csv"));
                if (!string.IsNullOrEmpty(csv) && CsvReader.Read(csv).Count > 1) break;
            }
            if (string.IsNullOrEmpty(csv)) return 0;
            List<string[]> t = CsvReader.Read(csv);
            if (t.Count <= 1) return 0;
            int iP = -1; bool dc = false;
            for (int c = 0; c < t[0].Length; c++)
            {
                string h = t[0][c].Trim().ToUpperInvariant();
                if (iP < 0 && (h == "PIER LABEL" || h == "LABEL" || h == "PIER")) iP = c;
                if (h.StartsWith("REQUIRED REINF") || (h.Contains("D/C") && h.Contains("RATIO"))) dc = true;
            }
            // Rows are counted only when the header has a pier column and a required-reinforcement
            // or D/C column, so a table without design values counts as 0.
            if (iP < 0 || !dc) return 0;
            int n = 0;
            for (int i = 1; i < t.Count; i++)
                if (iP < 0 || t[i].Length <= iP || !t[i][iP].Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }
        catch { return 0; }
    }

    /// <summary>مدل را روی همان مسیرِ خودش ذخیره می‌کند.</summary>
    public static void SaveDesigned(ControlContext ctx, cSapModel sap, string savedPath)
    {
        try
        {
            // An empty savedPath calls Save with an empty string; a nonzero code is logged, not
            // thrown.
            int ret = string.IsNullOrEmpty(savedPath) ? sap.File.Save("") : sap.File.Save(savedPath);
            ctx.Log(ret == 0 ? "مدلِ طراحی‌شده ذخیره شد." : "ℹ ذخیرهٔ مدلِ طراحی‌شده کد " + ret + " داد.");
        }
        catch (Exception ex) { ctx.Log("ℹ ذخیرهٔ مدلِ طراحی‌شده نشد: " + ex.Message); }
    }

    private static void Ask(ControlContext ctx, string reply, string model, string modelPath, int piers, int attempt)
    {
        var j = new StringBuilder();
        // Example: model m.edb with 3 piers on attempt 1 logs
        // {"kind":"walldesign","reply":"…","model":"m.edb","modelPath":"…","piers":3,"attempt":1}.
        // Piers and attempt are bare numbers, and strings go through Q.
        j.Append("{\"kind\":\"walldesign\"");
        j.Append(",\"reply\":").Append(Q(reply));
        j.Append(",\"model\":").Append(Q(model));
        j.Append(",\"modelPath\":").Append(Q(modelPath ?? ""));
        j.Append(",\"piers\":").Append(piers);
        j.Append(",\"attempt\":").Append(attempt);
        j.Append("}");
        ctx.Log(Marker + j);
    }

    private static string WaitForReply(string path)
    {
        while (true)
        {
            try
            {
                // Polls every 700 ms with no time limit; a missing, empty or unreadable file just
                // waits again.
                if (File.Exists(path))
                {
                    string a = (File.ReadAllText(path) ?? "").Trim().ToLowerInvariant();
                    if (a.Length > 0) return a;
                }
            }
            catch { }
            Thread.Sleep(700);
        }
    }

    private static string Q(string s)
    {
        // Backslash and double quote are escaped, characters below 0x20 become spaces, and null
        // becomes an empty quoted string; for example, C:\m becomes "C:\\m".
        var b = new StringBuilder("\"");
        string v = s ?? "";
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            if (ch == '\\' || ch == '"') b.Append('\\').Append(ch);
            else if (ch < 0x20) b.Append(' ');
            else b.Append(ch);
        }
        return b.Append('"').ToString();
    }
}
