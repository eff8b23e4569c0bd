/*
 * Measures lateral-stiffness irregularity (soft and very soft stories) of an ETABS model, one
 * story at a time, and reports the result. RunStaged picks the stories to check and drops
 * penthouses that have no diaphragm. For edition 5 it tests the drift exemption on the seismic
 * cases. It then runs one analysis per story with that story's floor restrained and a unit lateral
 * load applied, and turns diaphragm displacements into stiffness. Judge compares each story with
 * the stories above it. A finally block restores every restraint and removes the temporary load
 * patterns. The outcome is kept in the static LastOutcome, and Table and Summary turn it into
 * report text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>یک طبقه در جدول K ِ X/Y.</summary>
public class SoftStoryRow
{
    public string Story;
    /// <summary>۰ منظم، ۱ نرم، ۲ خیلی نرم.</summary>
    public int LevelX;
    public int LevelY;
    /// <summary>
    /// Stays NaN when the story's analysis failed, its displacement was missing, or its drift was
    /// too small to divide by.
    /// </summary>
    public double KX = double.NaN;
    public double KY = double.NaN;
    /// <summary>نسبتِ K به طبقهٔ همسایهٔ بالا (وقتی در حالتِ X خوانده نشد NaN می\u200Cماند).</summary>
    public double AboveX = double.NaN;
    public double AboveY = double.NaN;
    /// <summary>نسبت به میانگینِ سه طبقهٔ بالا.</summary>
    public double Avg3X = double.NaN;
    public double Avg3Y = double.NaN;
}

/// <summary>نتیجه + متنی که در گزارش چاپ می\u200Cشود.</summary>
public class SoftStoryOutcome
{
    /// <summary>
    /// True when at least one row has an X or Y stiffness; Table and Summary print only a
    /// placeholder when it is false.
    /// </summary>
    public bool Read;
    /// <summary>۰/۱/۲ پیش از تبصرهٔ بند ۳-۳-۲-ث.</summary>
    public int RawLevel;
    /// <summary>true وقتی بیشینهٔ نسبتِ دریفت ≤ ۱٫۳ است.</summary>
    public bool Exempt;
    /// <summary>نسبتِ دریفت سنجیده شد یا نه (می\u200Cتواند RawLevel=0 باشد و سنجیده هم نشده باشد).</summary>
    public bool ExemptChecked;
    /// <summary>
    /// The exemption zeroes only the effective level; RawLevel is kept so the report can still name
    /// what was found. For example, RawLevel 2 with Exempt gives Level 0.
    /// </summary>
    public int Level => Exempt ? 0 : RawLevel;
    public string LevelText => LevelName(Level);
    /// <summary>طبقه\u200Cهای نرم با جهتشان، مثلاً «Story2 (X)».</summary>
    public List<string> SoftStories
    {
        get
        {
            var list = new List<string>();
            // Reads the per-row levels and ignores Exempt, so exempted soft stories are still
            // listed; Summary relies on this to name them.
            foreach (var r in Rows)
            {
                if (r.LevelX > 0) list.Add(r.Story + " (X)");
                if (r.LevelY > 0) list.Add(r.Story + " (Y)");
            }
            return list;
        }
    }
    /// <summary>
    /// Any value other than 1 or 2, including negatives, maps to the "none" text.
    /// </summary>
    public static string LevelName(int l) => l == 2 ? "طبقهٔ خیلی نرم" : l == 1 ? "طبقهٔ نرم" : "ندارد";
    public List<SoftStoryRow> Rows = new List<SoftStoryRow>();
    /// <summary>
    /// Stays NaN unless CheckDriftException runs to completion.
    /// </summary>
    public double WorstDriftJump = double.NaN;
    public string WorstDriftStory = "";
    /// <summary>ویرایش استاندارد ۲۸۰۰ (۴ یا ۵).</summary>
    public int Edition = 5;
    /// <summary>طبقاتی که در همین سنجشِ نرمی نادیده گرفته شدند (مثلاً خرپشتهٔ بدونِ دیافراگم) — برای خلاصهٔ گزارش.</summary>
    public List<string> SkippedNoDiaphragm = new List<string>();
}

/// <summary>
/// بند ۳-۳-۲-ث: نامنظمیِ سختیِ جانبی (طبقهٔ نرم/خیلی نرم).
/// با الگوهای بارِ موقت و بستنِ کفِ هر طبقه سنجیده می\u200Cشود.
/// </summary>
public static class SoftStoryAnalysis
{
    /// <summary>باری که حرکتِ جانبی می\u200Cآفریند.</summary>
    public const double UnitLateralLoad = 1000.0;
    /// <summary>
    /// A ratio below a Soft threshold gives level 1, and a ratio below an Extreme threshold gives
    /// level 2.
    /// </summary>
    public const double SoftAbove = 0.70;   // K_i < 0.7 × K_{i+1}
    public const double SoftAvg3 = 0.80;   // K_i < 0.8 × میانگین سه طبقهٔ بالا
    /// <summary>
    /// Judge tests the extreme limits first, so an immediate-above ratio of 0.55 yields level 2,
    /// not 1.
    /// </summary>
    public const double ExtremeAbove = 0.60;   // خیلی نرم
    public const double ExtremeAvg3 = 0.70;   // خیلی نرم
    /// <summary>
    /// The exemption holds when the largest story-to-upper drift ratio is at most this value,
    /// equality included.
    /// </summary>
    public const double DriftJump = 1.30;   // نسبت دریفت

    /// <summary>
    /// Shared across calls: Reset clears it at the start of each RunStaged, and it holds the
    /// message when stiffness could not be computed.
    /// </summary>
    public static string LastProblem;
    public static SoftStoryOutcome LastOutcome;

    public static void Reset() { LastProblem = null; LastOutcome = null; }

    /// <summary>
    /// محاسبه مرحله\u200Cبه\u200Cمرحله. اگر <paramref name="cases"/> تهی باشد، حالت\u200Cهای EQX/EQY به کار می\u200Cروند.
    /// </summary>
    public static SoftStoryOutcome RunStaged(ControlContext ctx, cSapModel sap, DriftState state,
                                             string ignoreStory, SeismicCases cases)
    {
        Reset();
        var o = new SoftStoryOutcome();
        // Published before any work so callers can still read a partial outcome after an early
        // return or an exception.
        LastOutcome = o;

        // تعاریفِ ویرایش ۴: «تعاریف — سختی طبقه» با Fix-ِ هر صفحه + بارِ جانبی در سقف و همهٔ طبقاتِ زیرین-تر؛
        // تبصرهٔ ۱٫۳ (دریفت) در ویرایش ۴ وجود ندارد.
        bool ed4 = ctx.Is2800Edition4;
        o.Edition = ed4 ? 4 : 5;

        // Judge assumes this list runs bottom to top. The ignored story and stories skipped in the
        // drift state are left out.
        var stories = StoryList.AllSorted(ctx, sap, ignoreStory: ignoreStory).Where(s => !StoryDrifts.Skipped(state, s)).ToList();

        // ---- بند ۱-۳-۴-ث: خرپشته ----
        var roofO = RoofStories.Last;
        // This block only logs; the story list is unchanged until the diaphragm check below.
        if (roofO != null && roofO.Read)
        {
            if (ed4 && roofO.LightPenthouses.Count > 0)
                ctx.Log("ℹ ویرایش ۴: خرپشتهٔ سبک (" + string.Join("، ", roofO.LightPenthouses)
                    + ") بخشی از بام است و در نرمی طبقه شمرده نشد.");
            else if (!ed4 && roofO.Penthouses.Count > 0)
                ctx.Log("ℹ ویرایش ۵: خرپشتهٔ " + string.Join("، ", roofO.Penthouses) + " مثلِ دریفت طبقه شمرده شد.");
        }
        else ctx.Log("ℹ بام از مدل شناخته نشد — «طبقهٔ خرپشته» ِ فرم (" + ignoreStory + ") از نرمی بیرون ماند.");

        // جابه\u200Cجاییِ دیافراگم یک بار
        string diaCsv = state.FilePath("DiaphragmDisplacements_Design.csv");
        // Exported once from the current analysis and reused by the penthouse and drift checks. A
        // failed export is logged and the run continues, so later reads may come back empty.
        try { DiaphragmDisplacements.Export(ctx, sap, diaCsv); }
        catch (Exception e) { ctx.Log("⚠ جدولِ جابه\u200Cجاییِ دیافراگم گرفته نشد: " + e.Message); }

        // بند ۱-۳-۴-ث: خرپشتهٔ بدونِ دیافراگم در نرمی\u200Cِ طبقه تحلیل نمی\u200Cشود.
        if (roofO != null && roofO.Read && roofO.Penthouses.Count > 0)
            try
            {
                // Uses the X seismic case, or "EQX" when no cases are given. A penthouse absent
                // from that case is treated as having no diaphragm.
                var diaResult = DiaphragmDisplacements.ReadCase(ctx, diaCsv, cases != null ? cases.EX : "EQX");
                // An empty table is ignored here; otherwise every penthouse would be dropped as
                // diaphragm-less.
                if (diaResult.Count > 0)
                {
                    var noDia = stories.Where(s => roofO.Penthouses.Contains(s, StringComparer.OrdinalIgnoreCase)
                                                   && !diaResult.ContainsKey(s)).ToList();
                    if (noDia.Count > 0)
                    {
                        stories = stories.Except(noDia).ToList();
                        ctx.Log("ℹ خرپشتهٔ " + string.Join("، ", noDia) + " دیافراگم ندارد — در نرمی طبقه تحلیل نشد.");
                        o.SkippedNoDiaphragm.AddRange(noDia);
                    }
                }
            }
            catch (Exception e) { ctx.Log("⚠ دیافراگمِ خرپشته وارسی نشد: " + e.Message); }

        // With edition 4 the check is skipped, so Exempt and ExemptChecked both stay false.
        if (ed4)
            ctx.Log("ℹ ویرایش ۴: تبصرهٔ دریفتِ ۱٫۳ (بند ۳-۳-۲ ِ ویرایش ۵) وجود ندارد — سنجیده نمی\u200Cشود.");
        else
            try { CheckDriftException(ctx, diaCsv, stories, cases, o); }
            catch (Exception e) { ctx.Log("⚠ تبصرهٔ دریفت سنجیده نشد: " + e.Message); }

        // ---- محاسبه ----
        Dictionary<string, bool[]> pointSaved = null;
        // The finally block below runs even for the early return after a pattern failure, so
        // cleanup always happens.
        try
        {
            string w = UserLoads.EnsurePatterns(ctx, sap);
            // A non-null message means the temporary patterns are not ready; the outcome returns
            // with Read false.
            if (w != null) { LastProblem = "طبقهٔ نرم حساب نشد: " + w; ctx.Log("⚠ " + LastProblem); return o; }

            try
            {
                ctx.Log(ed4
                    ? "🔧 نرمیِ طبقه (ویرایش ۴، «تعاریف — سختی طبقه»): کف و همهٔ طبقاتِ زیرین بی\u200Cحرکتِ جانبی، بارِ واحد روی سقف"
                    : "🔧 نرمیِ طبقه (بند ۳-۳-۲-ث): کفِ هر طبقه بدون حرکتِ جانبی، بارِ واحد روی سقفش");
                ctx.Log("📊 تعداد طبقات برای بررسی: " + stories.Count);

                // Snapshot of all restraints taken before any story is changed; the finally block
                // uses it to undo everything if the loop stops partway.
                pointSaved = ColumnRestraints.SaveAll(ctx, sap);
                var pointElev = ColumnRestraints.PointElevations(sap);

                foreach (var story in stories)
                {
                    ctx.Log("🔄 طبقه " + story);
                    // With edition 4, the floor and every story below it are restrained. The
                    // returned restraints are undone at the end of each pass, so fixes never pile
                    // up across stories.
                    var saved = ColumnRestraints.FixFloorOfStory(ctx, sap, state, story, pointElev, andBelow: ed4);
                    ctx.Log("🔒 نقطه\u200Cهای کفِ بسته\u200Cشده: " + saved.Count);

                    // UnitLateralLoad goes on this story's ceiling, so stiffness is that load
                    // divided by the relative displacement.
                    UserLoads.ApplyLateralForStiffness(ctx, sap, state, story, UnitLateralLoad);

                    // A nonzero return is treated as a failure; the row is still added, with NaN
                    // stiffness.
                    int r = sap.Analyze.RunAnalysis(); DriftCounter.Analyses++;
                    var row = new SoftStoryRow { Story = story };
                    if (r != 0)
                        ctx.Log("❌ خطا در تحلیل طبقه " + story + ". کد خطا: " + r);
                    else
                    {
                        // Each story gets its own file, so results from one pass never mix with
                        // another's.
                        string csv = state.FilePath("DiaphragmDisplacements_" + story + ".csv");
                        DiaphragmDisplacements.Export(ctx, sap, csv);
                        row.KX = Stiffness(ctx, csv, UserLoads.PatternX, story, 0);
                        row.KY = Stiffness(ctx, csv, UserLoads.PatternY, story, 1);
                        ctx.Log("✅ سختی " + story + ": X = " + Fmt(row.KX) + " ، Y = " + Fmt(row.KY));
                    }
                    // Adding every row, failed ones included, keeps row order equal to story
                    // order, which Judge's neighbour lookups depend on.
                    o.Rows.Add(row);
                    ColumnRestraints.Restore(ctx, sap, saved);
                }

                Judge(ctx, o);
                return o;
            }
            catch (Exception e)
            {
                LastProblem = "طبقهٔ نرم حساب نشد: " + e.Message;
                ctx.Log("❌ " + LastProblem);
                return o;
            }
        }
        finally
        {
            // Sets the temporary loads to zero before they are removed. Errors are swallowed so
            // the restraint restore still runs.
            try { if (UserLoads.Created.Count > 0) UserLoads.ApplyToStory(ctx, sap, state, "", 0); } catch { }
            if (pointSaved != null)
                try { ColumnRestraints.RestoreAll(ctx, sap, pointSaved); ctx.Log("✅ همه تکیه\u200Cگاه\u200Cها به حالت اولیه برگشتند"); }
                catch (Exception e) { ctx.Log("⚠ بازگرداندنِ تکیه\u200Cگاه\u200Cها خطا داد: " + e.Message); }
            // Removes the patterns created for this run.
            try { UserLoads.RemoveCreated(ctx, sap); }
            catch (Exception e) { ctx.Log("⚠ پاک کردنِ الگوهای موقت خطا داد: " + e.Message); }
        }
    }

    /// <summary>
    /// سختیِ طبقهٔ وارسی شده در جهتِ dir (0=X ، 1=Y):
    /// K = UnitLateralLoad ÷ |جابه\u200Cجاییِ نقاطِ سقفِ همین طبقه − جابه\u200Cجاییِ نقاطِ سقفِ طبقهٔ زیرین|.
    /// در ویرایش ۴ طبقاتِ زیرین همه کفِ بسته شده\u200Cاند.
    /// </summary>
    private static double Stiffness(ControlContext ctx, string csv, string caseName, string story, int dir)
    {
        // Reads the displacements of the temporary pattern for this direction; a story missing
        // from the table yields NaN.
        var all = DiaphragmDisplacements.ReadCase(ctx, csv, caseName);
        if (!all.TryGetValue(story, out double[] mine)) return double.NaN;

        string below = StoryList.Below(story);
        // A missing or absent lower story counts as zero displacement. For example, 0.004 on this
        // story and 0.001 below gives a drift of 0.003 and K = 1000 / 0.003 ≈ 333333.
        double lowerV = below != null && all.TryGetValue(below, out double[] lower) ? lower[dir] : 0.0;

        double drift = Math.Abs(mine[dir] - lowerV);
        // Drifts at or below 1e-9 give NaN instead of a huge or infinite stiffness.
        return drift > 1e-9 ? UnitLateralLoad / drift : double.NaN;
    }

    /// <summary>نسبت\u200Cها و طبقه\u200Cبندی طبق بند ۳-۳-۲-ث.</summary>
    private static void Judge(ControlContext ctx, SoftStoryOutcome o)
    {
        var rows = o.Rows;
        // If no row has stiffness in either direction, nothing is classified and RawLevel stays 0.
        o.Read = rows.Any(r => !double.IsNaN(r.KX) || !double.IsNaN(r.KY));
        if (!o.Read)
        {
            LastProblem = "طبقهٔ نرم حساب نشد: برای هیچ طبقه\u200Cای سختی درنیامد (جابه\u200Cجاییِ الگوهای موقتِ "
                          + UserLoads.PatternX + "/" + UserLoads.PatternY + " در جدولِ دیافراگم پیدا نشد).";
            ctx.Log("⚠ " + LastProblem);
            return;
        }

        // rows از پایین (اول) به بالا (آخر) — بالای طبقهٔ i پس از آن i+1, i+2, i+3 هستند.
        for (int i = 0; i < rows.Count; i++)
            for (int dir = 0; dir < 2; dir++)
            {
                double k = dir == 0 ? rows[i].KX : rows[i].KY;
                // Takes up to three rows above row i; fewer are returned near the top.
                var upper = rows.Skip(i + 1).Take(3).Select(r => dir == 0 ? r.KX : r.KY).ToList();
                // Skipped cases leave the row's level at 0 and its ratios at NaN.
                if (double.IsNaN(k) || upper.Count == 0 || double.IsNaN(upper[0])) continue;

                double above = k / upper[0];                                                                     // بالاییِ فوری
                // Example: k = 700 with uppers 1000, 1200 and 1100 gives above = 0.70, which is
                // not below 0.70, and avg = 700 / 1100 ≈ 0.636, which is below 0.70, so the level
                // is 2.
                double avg = upper.Count == 3 && upper.All(v => !double.IsNaN(v)) ? k / upper.Average() : double.NaN; // میانگینِ سه بالا

                // A NaN avg fails every comparison, so in that case only the immediate-above ratio
                // can raise the level.
                int lvl = (above < ExtremeAbove || avg < ExtremeAvg3) ? 2
                        : (above < SoftAbove  || avg < SoftAvg3 ) ? 1 : 0;

                if (dir == 0) { rows[i].AboveX = above; rows[i].Avg3X = avg; rows[i].LevelX = lvl; }
                else { rows[i].AboveY = above; rows[i].Avg3Y = avg; rows[i].LevelY = lvl; }
                // RawLevel is the highest level found over all rows and both directions.
                o.RawLevel = Math.Max(o.RawLevel, lvl);
            }

        ctx.Log("📊 سختیِ طبقه\u200Cها (بند ۳-۳-۲-ث):");
        foreach (var r in rows)
            ctx.Log("   " + r.Story + "  X: " + Fmt(r.KX) + " (" + Pct(r.AboveX) + "، " + Pct(r.Avg3X) + ")"
                    + "  Y: " + Fmt(r.KY) + " (" + Pct(r.AboveY) + "، " + Pct(r.Avg3Y) + ")");
        // Logged only when the drift check set Exempt and something was actually found.
        if (o.RawLevel > 0 && o.Exempt)
            ctx.Log("ℹ " + SoftStoryOutcome.LevelName(o.RawLevel) + " پیدا شد ولی تبصره برقرار است (بیشینهٔ نسبتِ دریفت به طبقهٔ فوقانی "
                    + o.WorstDriftJump.ToString("0.00") + " ≤ ۱٫۳) ← نادیده گرفته می\u200Cشود");
        ctx.Log("🎯 نرمیِ طبقه: " + o.LevelText + (o.SoftStories.Count > 0 ? " — " + string.Join("، ", o.SoftStories) : ""));
    }

    /// <summary>
    /// تبصرهٔ بند ۳-۳-۲-ث: اگر نسبت دریفت هیچ طبقه\u200Cای به دریفت طبقهٔ فوقانی\u200Cاش از ۱٫۳ بیشتر نباشد، نامنظمیِ سختی نادیده گرفته می\u200Cشود.
    /// دریفتِ هر طبقه = |جابه\u200Cجاییِ آن طبقه − طبقهٔ پایین\u200Cتر| ÷ ارتفاعِ طبقه؛
    /// بیشینهٔ نسبت و طبقه\u200Cاش در <paramref name="o"/> نوشته می\u200Cشود.
    /// </summary>
    private static void CheckDriftException(ControlContext ctx, string csv, List<string> stories,
                                            SeismicCases cases, SoftStoryOutcome o)
    {
        // Falls back to "EQX" and "EQY" when no cases are given.
        string[] caseNames = { cases != null ? cases.EX : "EQX", cases != null ? cases.EY : "EQY" };
        double worstJump = 0.0; string worstStory = "";

        for (int dir = 0; dir < 2; dir++)
        {
            var Di = DiaphragmDisplacements.ReadCase(ctx, csv, caseNames[dir]);
            // Returning here leaves ExemptChecked false, so Exempt stays false.
            if (Di.Count == 0) { ctx.Log("⚠ تبصرهٔ دریفت: حالتِ " + caseNames[dir] + " در جدولِ دیافراگم نیست"); return; }

            var drift = new List<double>();
            for (int k = 0; k < stories.Count; k++)
            {
                string s = stories[k]; string below = StoryList.Below(s);
                double h = StoryList.Elevation(s) - StoryList.Elevation(below);
                // A story without displacement, or with a height that is NaN or not positive, ends
                // the drift chain.
                if (!Di.TryGetValue(s, out double[] di) || double.IsNaN(h) || h <= 0.0)
                {
                    // اگر همهٔ طبقاتِ بالاتر دیافراگم ندارند، زنجیره همین\u200Cجا بسته می\u200Cشود.
                    if (stories.Skip(k).All(x => !Di.ContainsKey(x)) && k >= 2)
                    {
                        // When every remaining story lacks a diaphragm and at least two stories
                        // were read, the chain is cut here and the check goes on; any other gap
                        // aborts the whole check.
                        if (dir == 0) ctx.Log("ℹ تبصرهٔ دریفت: " + string.Join("، ", stories.Skip(k)) + " دیافراگم ندارد — تبصره تا " + stories[k - 1]);
                        break;
                    }
                    ctx.Log("⚠ تبصرهٔ دریفت: طبقهٔ " + s + " خوانده نشد"); return;
                }
                // The lowest story is measured from zero displacement.
                double below2 = below != null && Di.TryGetValue(below, out double[] db2) ? db2[dir] : 0;
                drift.Add(Math.Abs(di[dir] - below2) / h);
            }

            // With five drifts, last is 2, so the compared pairs are (0,1), (1,2) and (2,3), and
            // the top drift is never used. With two drifts only (0,1) is compared; with one, no
            // pair is compared.
            int last = drift.Count > 2 ? drift.Count - 3 : drift.Count - 2;
            for (int k = 0; k <= last; k++)
                if (drift[k + 1] > 0.0)
                {
                    double jump = drift[k] / drift[k + 1];
                    // The worst ratio is tracked over both directions, and the story is tagged
                    // with its axis.
                    if (jump > worstJump) { worstJump = jump; worstStory = stories[k] + (dir == 0 ? " (X)" : " (Y)"); }
                }
        }
        o.ExemptChecked = true; o.WorstDriftJump = worstJump; o.WorstDriftStory = worstStory;
        // If no pair was compared, worstJump stays 0 and the exemption holds.
        o.Exempt = worstJump <= DriftJump;
        ctx.Log("ℹ تبصرهٔ ۳-۳-۲-ث: بیشینهٔ نسبتِ دریفتِ طبقه به طبقهٔ فوقانی = " + worstJump.ToString("0.00") + " در "
                + worstStory + (o.Exempt ? " ≤ ۱٫۳ ← نامنظمیِ سختی را می\u200Cتوان نادیده گرفت"
                                         : " > ۱٫۳ ← تبصره برقرار نیست"));
    }

    public static ResultTable Table(SoftStoryOutcome o)
    {
        // Only an outcome with Edition 4 gets the edition-4 title; a null outcome uses the
        // edition-5 title.
        var t = new ResultTable(o != null && o.Edition == 4
            ? "نامنظمیِ سختیِ جانبی (طبقهٔ نرم) — ۲۸۰۰ ویرایش ۴ بند ۱-۷-۲-ث"
            : "نامنظمیِ سختیِ جانبی (طبقهٔ نرم) — بند ۳-۳-۲-ث",
            new[] { "طبقه", "K ِ X", "X ÷ بالایی", "X ÷ میانگینِ ۳", "K ِ Y", "Y ÷ بالایی", "Y ÷ میانگینِ ۳", "وضعیت" });

        // A single placeholder row replaces the table when nothing was computed.
        if (o == null || !o.Read) { t.AddRow("—", "—", "—", "—", "—", "—", "—", "بررسی نشد"); return t; }
        // Iterates in reverse so the top story is printed first.
        for (int k = o.Rows.Count - 1; k >= 0; k--)
        {
            // Status takes the worse of the two directions and is marked as exempted when Exempt
            // is set.
            var r = o.Rows[k]; int lvl = Math.Max(r.LevelX, r.LevelY);
            t.AddRow(r.Story, Fmt(r.KX), Pct(r.AboveX), Pct(r.Avg3X),
                              Fmt(r.KY), Pct(r.AboveY), Pct(r.Avg3Y),
                              lvl == 0 ? "منظم" : SoftStoryOutcome.LevelName(lvl) + (o.Exempt ? " (تبصره)" : ""));
        }
        return t;
    }

    public static string Summary(SoftStoryOutcome o)
    {
        // Returns an empty string when there is nothing to report.
        if (o == null || !o.Read) return "";
        // آستانه\u200Cهای یکسانِ بند ۳-۳-۲-ث و بند ۱-۷-۲-ث.
        const string thresh = "آستانه\u200Cها: نرم < ۷۰٪ ِ طبقهٔ روی خود یا < ۸۰٪ ِ میانگینِ سه طبقهٔ روی خود؛ خیلی نرم < ۶۰٪ یا < ۷۰٪.";
        // The edition-4 text reads RawLevel directly and never mentions Exempt.
        if (o.Edition == 4)
        {
            // بند ۱-۷-۲-ث ویرایش ۴: تبصرهٔ دریفتِ ۱٫۳ ندارد و سختی با بارِ جانبی در سقف و همهٔ طبقاتِ زیرین بی\u200Cحرکت سنجیده می\u200Cشود.
            const string mth4 = " سختی با بارِ جانبی در سقف و همهٔ طبقاتِ زیرین بی\u200Cحرکت («تعاریف — سختی طبقه» ِ ویرایش ۴).";
            if (o.RawLevel == 0)
                return "✅ نرمیِ طبقه (۲۸۰۰ ویرایش ۴ بند ۱-۷-۲-ث): هیچ طبقه\u200Cای نرم نیست. " + thresh + mth4;
            string s2800_4 = "⚠ نامنظمیِ سختی: " + SoftStoryOutcome.LevelName(o.RawLevel) + " در " + string.Join("، ", o.SoftStories)
                   + " (۲۸۰۰ ویرایش ۴ بند ۱-۷-۲-ث). " + thresh + mth4
                   + " پیامد: همپایه\u200Cسازیِ طیف " + (o.RawLevel == 2 ? "۱۰۰٪" : "دست\u200Cکم ۹۰٪") + " ِ برشِ استاتیکی (بند ۳-۴-۱-۴)";
            if (o.RawLevel == 2) s2800_4 += "؛ احداثِ «طبقهٔ خیلی نرم» در پهنهٔ خطرِ متوسط و بالاتر فقط روی زمینِ نوعِ I تا III (بند ۱-۷-۳-ب)";
            return s2800_4 + ". (ویرایش ۴ تبصرهٔ دریفتِ ۱٫۳ ندارد.)";
        }
        if (o.RawLevel == 0) return "✅ نرمیِ طبقه (بند ۳-۳-۲-ث): هیچ طبقه\u200Cای نرم نیست. " + thresh;
        string list = string.Join("، ", o.SoftStories);
        if (o.Exempt)
            return "ℹ نرمیِ طبقه: " + SoftStoryOutcome.LevelName(o.RawLevel) + " در " + list
                 + "، ولی طبقِ تبصرهٔ بند ۳-۳-۲-ث نادیده گرفته می\u200Cشود — نسبتِ دریفتِ هیچ طبقه\u200Cای از ۱٫۳ برابرِ طبقهٔ فوقانی\u200Cاش بیشتر نیست (بیشینه "
                 + o.WorstDriftJump.ToString("0.00") + "). " + thresh;
        string s = "⚠ نامنظمیِ سختی: " + SoftStoryOutcome.LevelName(o.RawLevel) + " در " + list
                 + " (بند ۳-۳-۲-ث). " + thresh;
        // The failed-exemption detail appears only when the drift check actually ran.
        if (o.ExemptChecked) s += " تبصره برقرار نیست (نسبتِ دریفت " + o.WorstDriftJump.ToString("0.00")
                               + " در " + o.WorstDriftStory + " > ۱٫۳).";
        s += " پیامد: روشِ استاتیکیِ معادل محدود می\u200Cشود (بند ۳-۸-۱)";
        if (o.RawLevel == 2) s += "، و احداثِ «طبقهٔ خیلی نرم» بسته به گروهِ طراحیِ لرزه\u200Cای مجاز نیست (بند ۳-۳-۳-ب) — سختیِ این طبقه را بیشتر کنید";
        return s + ".";
    }

    /// <summary>
    /// NaN prints as a dash; other values print with up to three decimals.
    /// </summary>
    private static string Fmt(double v) => double.IsNaN(v) ? "—" : v.ToString("0.###");
    /// <summary>
    /// The ratio is scaled to a whole percent, so 0.636 prints as "64٪"; NaN prints as a dash.
    /// </summary>
    private static string Pct(double v) => double.IsNaN(v) ? "—" : (v * 100.0).ToString("0") + "٪";
}
