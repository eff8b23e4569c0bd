/*
 * Computes the redundancy factor rho of a steel structure in X and Y and returns it as a
 * ControlResult with a table, a text report and a formatted report. Run reads the inputs and gets
 * the required rho and SDC from SteelRhoMath. It returns early for SkipCheck, for site class VI
 * outside edition 4, and for the edition 4 exemption. Otherwise it analyses the model, gathers
 * members through ReadLateralMembers, and calls EvaluateDirection for X and then Y with a shared
 * analysis counter. A direction gets rho 1.0 only if both its strength check and its torsion check
 * pass; otherwise it gets the required rho.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq; using System.Text; using System.Globalization; using Etabs.Sdk; using ETABSv1;
/// <summary>
/// بخش ۳-۵-۲ آیین‌نامه زلزله ایران (استاندارد ۲۸۰۰)
/// محاسبه ضریب نامعینی سازه فولادی (مهاربندها و قاب‌های خمشی فولادی) در ETABS
/// </summary>
public class SteelRhoControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        int code = ctx.Code2800Edition;
        bool isIrregular = ctx.GetBool("IsIrregular", false);
        bool skipCheck   = ctx.GetBool("SkipCheck", false);
        bool runTorsion  = ctx.GetBool("RunTorsionRemoval", true);
        // Gives at least one removal test per direction. For example, 0.4 rounds to 0 and becomes
        // 1, and 6.5 rounds to 6 under banker's rounding.
        int maxTests     = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxRemovalTestsPerDir", 6)));

        // Stories whose name contains this text, ignoring case, are left out of storyHeights.
        // Their members fall back to the default height, and those stories do not count toward the
        // exemption. An empty value keeps every story.
        string trussFloor = ctx.GetText("TrussFloorName", "Pen");
        double I; int grp = SteelRhoMath.ParseImportanceGroup(ctx.GetText("ImportanceGroup", "گروه ۳"), out I);
        double ss = ctx.GetNumber("Ss", 1.0);
        double s1 = ctx.GetNumber("S1", 0.40);
        int siteClass = SteelRhoMath.ParseSiteClass(ctx.GetText("SiteClass", "III"));

        // A parsed site class of 6 fails at once, except in edition 4.
        if (code != 4 && siteClass == 6)
        {
            return new ControlResult { Passed = false, Summary = "زمین نوع VI طیف طرح استاندارد ندارد (بند ۲-۸)." };
        }

        string sdc;
        double reqRho = SteelRhoMath.RequiredRho(code, grp, I, ss, s1, siteClass, out sdc);

        // In this path the required rho is applied to both directions without any analysis.
        if (skipCheck)
        {
            ControlResult rSkip = ControlResult.Ok(string.Format(CultureInfo.InvariantCulture, "بدون تحلیل حذف عضو — ضریب نامعینی آیین‌نامه‌ای اعمال شد: ρX = ρY = {0:F1} ({1})", reqRho, sdc));
            rSkip.Values["RhoX"] = reqRho; rSkip.Values["RhoY"] = reqRho; rSkip.Values["Rho"] = reqRho; rSkip.Values["AnalysesRun"] = 0; rSkip.Values["SDC"] = sdc;
            return rSkip;
        }

        int analysesRun = 0;
        try
        {
            ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            ctx.Log("ρ شروع کنترل ضریب نامعینی سازه فولادی (۲۸۰۰ ویرایش " + code + " | " + sdc + ")");
            sap.SetPresentUnits(eUnits.N_mm_C);

            // استخراج ارتفاع طبقات
            int nS = 0; string[] sNames = null; string[] masterNames = null; double[] hStories = null; double[] elevs = null;
            double[] slaves = null; bool[] vis = null; bool[] dship = null; int[] actives = null; double base0 = 0.0;
            // GetStories_2 is tried first. If it fails or returns no names, GetStories fills the
            // same arrays.
            if (sap.Story.GetStories_2(ref base0, ref nS, ref sNames, ref elevs, ref hStories, ref vis, ref masterNames, ref dship, ref slaves, ref actives) != 0 || sNames == null)
            {
                sap.Story.GetStories(ref nS, ref sNames, ref elevs, ref hStories, ref vis, ref masterNames, ref dship, ref slaves);
            }
            var storyHeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            double totalGround = 0; int gsCount = 0;
            if (sNames != null)
            {
                for (int i = 0; i < nS; i++)
                {
                    if (string.IsNullOrWhiteSpace(trussFloor) || sNames[i].IndexOf(trussFloor.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Heights arrive in mm and are summed in metres. Three stories of 3200 mm
                        // give gsCount 3 and totalGround 9.6.
                        storyHeights[sNames[i]] = hStories[i];
                        totalGround += hStories[i] / 1000.0; gsCount++;
                    }
                }
            }

            if (code == 4)
            {
                // In edition 4, fewer than three counted stories or a total under 10 m sets rho to
                // 1.0 in both directions; the 9.6 m example is exempt.
                if (gsCount < 3 || totalGround < 10.0)
                {
                    ControlResult rExem = ControlResult.Ok(string.Format(CultureInfo.InvariantCulture, "معافیت بند ۳-۳-۲-۳-الف ویرایش ۴ ({0} طبقه، ارتفاع {1:F1}m): ρX = ρY = 1.0", gsCount, totalGround));
                    rExem.Values["RhoX"] = 1.0; rExem.Values["RhoY"] = 1.0; rExem.Values["Rho"] = 1.0; rExem.Values["AnalysesRun"] = 0; rExem.Values["SDC"] = sdc;
                    return rExem;
                }
            }

            // The analysis runs only when the model is unlocked; a locked model is used as it is.
            if (!sap.GetModelIsLocked()) { sap.Analyze.RunAnalysis(); analysesRun++; }
            SteelRhoAnalyzer.SelectAllForOutput(sap);

            // Capacities are read once from the unmodified model. Each removal test changes a
            // single member and restores it.
            List<RhoSteelMember> members = SteelRhoAnalyzer.ReadLateralMembers(sap, storyHeights);
            ctx.Log("📋 اعضای مقاوم جانبی فولادی شناسایی‌شده: " + members.Count(m => m.IsBrace) + " مهاربند، " + members.Count(m => m.IsBeam && !m.IsMomentReleased) + " تیر خمشی");

            string origPath = ctx.Etabs.ModelPath;
            if (string.IsNullOrEmpty(origPath)) origPath = sap.GetModelFilename(true);
            string removalPath = Path.Combine(ctx.OutputFolder, "_SteelRho_Removal.EDB");

            // The model is saved as a copy in the output folder before the removal tests edit it,
            // and the finally block reopens the original file afterwards.
            if (runTorsion)
            {
                sap.SetModelIsLocked(false);
                sap.File.Save(removalPath);
            }

            DirectionRhoOutcome outX;
            DirectionRhoOutcome outY;
            try
            {
                outX = EvaluateDirection(ctx, sap, "X", members, storyHeights, reqRho, isIrregular, runTorsion, maxTests, ref analysesRun);
                outY = EvaluateDirection(ctx, sap, "Y", members, storyHeights, reqRho, isIrregular, runTorsion, maxTests, ref analysesRun);
            }
            finally
            {
                // This runs even if EvaluateDirection throws, and the exception then reaches the
                // outer catch. The original is reopened only if its file exists.
                if (runTorsion && !string.IsNullOrEmpty(origPath) && File.Exists(origPath))
                {
                    sap.File.OpenFile(origPath);
                }
            }

            double overall = Math.Max(outX.Rho, outY.Rho);
            // The small tolerance absorbs floating error around 1.0. passed only chooses the pass
            // or warning headline; the result itself is always marked Passed.
            bool passed = (outX.Rho <= 1.000001) && (outY.Rho <= 1.000001);
            string summary = string.Format(CultureInfo.InvariantCulture, "ضریب نامعینی سازه فولادی ({0}): ρX = {1:F1} ، ρY = {2:F1} | بیشینه کاهش مقاومت: X={3:P0}، Y={4:P0}", sdc, outX.Rho, outY.Rho, outX.MaxStrengthLoss, outY.MaxStrengthLoss);

            ControlResult r = new ControlResult { Passed = true, Summary = summary };
            r.Values["RhoX"] = outX.Rho; r.Values["RhoY"] = outY.Rho; r.Values["Rho"] = overall; r.Values["AnalysesRun"] = analysesRun; r.Values["SDC"] = sdc;
            r.Values["MaxLossX"] = outX.MaxStrengthLoss; r.Values["MaxLossY"] = outY.MaxStrengthLoss;

            ResultTable t = new ResultTable { Title = "نتایج کنترل ضریب نامعینی (ρ) سازه فولادی" };
            t.Columns.AddRange(new[] { "امتداد", "بیشینه کاهش مقاومت (%)", "عضو بحرانی مقاومت", "بیشینه TIR پس از حذف", "عضو بحرانی پیچش", "ضریب ρ نهایی" });
            foreach (var o in new[] { outX, outY })
            {
                t.Rows.Add(new List<string> { o.Direction, (o.MaxStrengthLoss * 100).ToString("F1", CultureInfo.InvariantCulture) + "%", string.IsNullOrEmpty(o.WorstStrengthMember) ? "-" : o.WorstStrengthMember, o.MaxTirAfterRemoval.ToString("F2", CultureInfo.InvariantCulture), string.IsNullOrEmpty(o.WorstTorsionMember) ? "-" : o.WorstTorsionMember, o.Rho.ToString("F1", CultureInfo.InvariantCulture) });
            }
            r.Tables.Add(t);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== گزارش ضریب نامعینی (ρ) سازه فولادی ===");
            sb.AppendLine(summary);
            foreach (var n in outX.Notes.Concat(outY.Notes)) { sb.AppendLine(" - " + n); }
            // The text report overwrites any earlier file of the same name and lists the X notes
            // before the Y notes.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "SteelRho_Report.txt"), sb.ToString(), Encoding.UTF8);

            r.BeginReport()
                .SetSubtitle("کنترل ضریب نامعینی (ρ) سازه فولادی — بند ۳-۵-۲ آیین‌نامه ۲۸۰۰")
                .SetHeadline(summary, passed ? "pass" : "warning")
                .Indicator("گروه طراحی لرزه‌ای (SDC)", sdc)
                .Indicator("ضریب نامعینی ρX", outX.Rho.ToString("F1", CultureInfo.InvariantCulture), outX.Rho <= 1.0 ? "pass" : "warning")
                .Indicator("ضریب نامعینی ρY", outY.Rho.ToString("F1", CultureInfo.InvariantCulture), outY.Rho <= 1.0 ? "pass" : "warning")
                .Indicator("تعداد تحلیل‌های اجراشده", analysesRun.ToString())
                .Section("خلاصه نتایج در دو امتداد", 1)
                .Table(t);
            return r;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل ضریب نامعینی فولادی: " + ex.Message);
            return new ControlResult { Passed = false, Summary = "خطا در کنترل ضریب نامعینی فولادی: " + ex.Message };
        }
    }

    /// <summary>
    /// Decides rho for one direction in two stages. The strength stage removes, on paper, the
    /// strongest member in each story. The optional torsion stage removes the strongest of those
    /// members in the model and reruns the analysis. Notes and the worst members found are recorded
    /// on the outcome.
    /// </summary>
    private static DirectionRhoOutcome EvaluateDirection(ControlContext ctx, cSapModel sap, string dir, List<RhoSteelMember> allMembers, Dictionary<string, double> storyHeights, double reqRho, bool isIrregular, bool runTorsionRemoval, int maxRemovalTests, ref int analysesRun)
    {
        DirectionRhoOutcome outcome = new DirectionRhoOutcome { Direction = dir, Rho = 1.0, PassedStrength = true, PassedTorsion = true, MaxTirAfterRemoval = 1.0 };

        // ۱. فیلتر اعضایی که در امتداد زلزله ظرفیت برشی دارند
        var directionMembers = allMembers.Where(m => (dir == "X" ? m.ShearCapX : m.ShearCapY) > 0).ToList();

        // A direction with no member carrying capacity takes the required rho without any tests.
        if (directionMembers.Count == 0)
        {
            outcome.PassedStrength = false;
            outcome.Rho = reqRho;
            outcome.Notes.Add("امتداد " + dir + ": هیچ عضو مقاوم جانبی (مهاربند یا تیر خمشی) شناسایی نشد ← ρ = " + reqRho);
            return outcome;
        }

        // ۲. بررسی کاهش ۳۳ درصدی مقاومت برشی طبقه در صورت حذف هر عضو
        var groups = directionMembers.GroupBy(m => m.Story, StringComparer.OrdinalIgnoreCase);
        var extremeMembers = new List<RhoSteelMember>();

        foreach (var g in groups)
        {
            // The story capacity is the sum of member capacities, and the loss is the strongest
            // member's share of it. For example, 400, 300 and 300 give a loss of 0.4; a story with
            // a single member always has a loss of 1.0.
            double storyShear = g.Sum(m => (dir == "X" ? m.ShearCapX : m.ShearCapY));
            if (storyShear <= 0) continue;

            var worst = g.OrderByDescending(m => dir == "X" ? m.ShearCapX : m.ShearCapY).First();
            double loss = (dir == "X" ? worst.ShearCapX : worst.ShearCapY) / storyShear;

            // MaxStrengthLoss and WorstStrengthMember track the worst story across the whole
            // direction.
            if (loss > outcome.MaxStrengthLoss) { outcome.MaxStrengthLoss = loss; outcome.WorstStrengthMember = worst.Label + " (" + g.Key + ")"; }
            if (loss > SteelRhoMath.StrengthLossLimit)
            {
                outcome.PassedStrength = false;
                outcome.Notes.Add(string.Format(CultureInfo.InvariantCulture, "امتداد {0} طبقه {1}: حذف {2} موجب {3:P1} کاهش مقاومت (> 33%) می‌شود.", dir, g.Key, worst.Label, loss));
            }
            // Every story adds its strongest member, but these members are tested for torsion only
            // if no story failed the strength check.
            extremeMembers.Add(worst);
        }

        // ۳. کنترل نامنظمی پیچشی TIR با حذف اعضای بحرانی (در صورت قبول بودن کنترل مقاومت)
        if (outcome.PassedStrength && runTorsionRemoval)
        {
            // The strongest members are tested first, up to maxRemovalTests. Ties keep their
            // story-group order because the sort is stable.
            var testTargets = extremeMembers.OrderByDescending(m => dir == "X" ? m.ShearCapX : m.ShearCapY).Take(maxRemovalTests).ToList();
            foreach (var member in testTargets)
            {
                double tirAfter;
                SteelRhoAnalyzer.RemoveAndRestoreTest(ctx, sap, member, dir, out tirAfter, ref analysesRun);

                if (tirAfter > outcome.MaxTirAfterRemoval) { outcome.MaxTirAfterRemoval = tirAfter; outcome.WorstTorsionMember = member.Label + " (" + member.Story + ")"; }
                if (tirAfter > SteelRhoMath.ExtremeTorsionLimit)
                {
                    outcome.PassedTorsion = false;
                    outcome.Notes.Add(string.Format(CultureInfo.InvariantCulture, "امتداد {0}: حذف {1} ({2}) موجب نامنظمی پیچشی شدید TIR={3:F2} (> 1.4) شد.", dir, member.Label, member.Story, tirAfter));
                    // Testing stops at the first removal over the limit, so MaxTirAfterRemoval
                    // covers only the tests run until then.
                    break; 
                }
            }
        }

        // Rho is 1.0 only when both checks passed. If torsion testing was switched off,
        // PassedTorsion stays true.
        outcome.Rho = (outcome.PassedStrength && outcome.PassedTorsion) ? 1.0 : reqRho;
        ctx.Log(string.Format(CultureInfo.InvariantCulture, "   امتداد {0}: بیشینه کاهش مقاومت={1:P1}، بیشینه TIR={2:F2} ← ρ{0} = {3:F1}", dir, outcome.MaxStrengthLoss, outcome.MaxTirAfterRemoval, outcome.Rho));
        return outcome;
    }
}
