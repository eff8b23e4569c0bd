/*
 * Checks the steel strong-column/weak-beam rule at each beam-column joint of an ETABS model, and
 * can enlarge the columns at failing joints until they pass. Run reads steel frames and their
 * sections, fills each column's peak axial compression from the combo results, and passes both to
 * JointChecker.EvaluateAllJoints for per-joint X and Y ratios. When auto-upgrade is on, failing
 * joints get bigger column sections, weaker columns below follow the same section, and the model
 * is reanalysed and checked again. The final pass builds the table, summary values and report.
 * JointChecker builds joints by snapping member ends to a 50 mm coordinate grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل ستون قوی-تیر ضعیف (SCWB) مخصوص سازه‌های فولادی - مبحث دهم، بند ۱۰-۳-۳-۲-۴:
/// نسبت مجموع لنگر خمشی مقاوم ستون‌ها به مجموع لنگر خمشی مقاوم تیرهای متصل
/// به هر اتصال تیر-ستون فولادی باید حداقل برابر حد مجاز تنظیمات باشد.
/// </summary>
public class SteelSCWBControl : IControl
{
    /// <summary>
    /// Returns Failed instead of throwing. Any exception inside the try is logged and turned into a
    /// Failed result with its message.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var settings = SteelSCWBSettings.FromForm(ctx);
        // Counts every RunAnalysis call, including the first one made for an unanalysed model. The
        // count is reported as AnalysesRun.
        int analysesRun = 0;
        try
        {
            ctx.Log("🔵 شروع کنترل ستون قوی - تیر ضعیف فولادی (مبحث ۱۰ بند ۱۰-۳-۳-۲-۴)");
            ctx.Log("📋 نوع قاب: " + settings.FrameType + " | حد مجاز: " + settings.MinRatio.ToString("F2")
                    + " | Ry پیش‌فرض: " + settings.RyFactor.ToString("F2"));

            var sap = (cSapModel)ctx.Etabs.SapModel;
            // All later readings assume N and mm, so stresses come out in N/mm² (MPa) and plastic
            // moments in N·mm.
            sap.SetPresentUnits(eUnits.N_mm_C);

            // A model that is not locked has no current results, so it is analysed first. The
            // axial forces read later come from these results.
            if (!sap.GetModelIsLocked())
            {
                ctx.Log("🔄 مدل تحلیل نشده است؛ در حال اجرای تحلیل...");
                int rc = sap.Analyze.RunAnalysis();
                analysesRun++;
                if (rc != 0)
                    return ControlResult.Failed("خطا در اجرای تحلیل ETABS (کد " + rc + ")");
            }

            // ---- حلقه ارتقای خودکار مقطع ----
            // در هر دور: مقاطع خوانده می‌شوند، Mpc/Mpb و نسبت SCWB محاسبه می‌شوند؛
            // اگر اتصالاتی ناموفق باشند و حداکثر دور مجاز هنوز تمام نشده باشد، ستون‌های
            // مؤثر به مقطع بزرگ‌تر ارتقا داده می‌شوند و مدل تحلیل مجدد می‌گردد.
            int maxIterations = settings.AutoUpgrade ? settings.MaxIterations : 0;
            // Collects every section change across all rounds, including the ones made along the
            // column chain below. Its count and contents go to the summary and the report.
            var upgradedColumns = new List<UpgradedColumnRecord>();
            // Holds the evaluation from the last round that ran. This is the state the final
            // report describes, not the state before any upgrade.
            List<JointSCWBResult> results = new List<JointSCWBResult>();
            bool modelModified = false;
            // Counts upgrade rounds. Round 0 is only the plain evaluation, and the final value is
            // passed to the report.
            int iteration = 0;

            // Each round re-reads sections and members, because SetSection and any new sections
            // change them. With auto-upgrade off, maxIterations is 0 and the loop stops after one
            // evaluation.
            for (; ; )
            {
                var sections = SteelCatalog.ReadAllSections(ctx, sap, settings.RyFactor);
                var members = JointChecker.ReadSteelFrames(sap, sections);
                if (members.Count == 0)
                    return ControlResult.Failed("هیچ عضو فولادی (تیر یا ستون) در مدل یافت نشد.");

                // Axial forces must be in place before evaluation, because ComputeColumnMpc lowers
                // Fy by P/A.
                JointChecker.PopulateColumnAxialForces(ctx, sap, members);
                results = JointChecker.EvaluateAllJoints(members, sections, settings);

                // Roof-exempt joints count as passed here, so they never start an upgrade.
                var failingNow = results.Where(j => !j.Passed).ToList();
                ctx.Log("📊 دور " + iteration + ": کل اتصالات=" + results.Count + " | ناموفق=" + failingNow.Count);

                if (failingNow.Count == 0 || iteration >= maxIterations)
                    break;
                iteration++;

                ctx.Log("🔨 دور ارتقای " + iteration + " از " + maxIterations + " برای " + failingNow.Count + " اتصال ناموفق...");

                // The model has to be unlocked before section assignments can change. Unlocking
                // drops the existing results, which is why a reanalysis follows.
                sap.SetModelIsLocked(false);
                int changedThisIter = 0;
                // Cleared each round. It keeps a column that is shared by two failing joints
                // (upper column of one, lower of the next) from being upgraded twice in the same
                // round.
                var alreadyQueued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var jr in failingNow)
                {
                    // Asks for a size-up in proportion to the shortfall. With MinRatio 1.0 and a
                    // governing ratio of 0.8, the ratio is 1.25. At or below 0.1 the fixed value
                    // 1.35 is used, which avoids a huge or infinite ratio.
                    double ratio = jr.GoverningRatio > 0.1 ? settings.MinRatio / jr.GoverningRatio : 1.35;
                    var colsAtJoint = new List<SteelFrameMember>();
                    if (jr.LowerColumn != null) colsAtJoint.Add(jr.LowerColumn);
                    if (jr.UpperColumn != null) colsAtJoint.Add(jr.UpperColumn);

                    foreach (var col in colsAtJoint)
                    {
                        // Skips columns already changed this round, whether changed directly or as
                        // part of a chain below.
                        if (alreadyQueued.Contains(col.UniqueName)) continue;
                        if (!sections.TryGetValue(col.SectionName, out SteelSectionProps curProps)) continue;

                        string cloneUsed;
                        string newName = SteelCatalog.FindNextBiggerColumn(sap, curProps,
                                              sections, settings.AllowNewSections, ratio, out cloneUsed);
                        // An empty name means no larger section was found for this column. It is
                        // skipped and no change is counted.
                        if (string.IsNullOrEmpty(newName)) continue;

                        if (!string.IsNullOrEmpty(cloneUsed))
                            ctx.Log("   ➕ " + cloneUsed);

                        // The record, queue entry and modified flag are set only when ETABS
                        // accepts the new section (return code 0).
                        int rc = sap.FrameObj.SetSection(col.UniqueName, newName, eItemType.Objects, 0, 0);
                        if (rc == 0)
                        {
                            upgradedColumns.Add(new UpgradedColumnRecord
                            {
                                UniqueName = col.UniqueName,
                                Story = col.Story,
                                OldSection = col.SectionName,
                                NewSection = newName,
                                Iteration = iteration,
                                Reason = "SCWB گره " + jr.JointId + " (نسبت " + jr.GoverningRatio.ToString("F2") + ")"
                            });
                            alreadyQueued.Add(col.UniqueName);
                            changedThisIter++;
                            modelModified = true;

                            // ستون‌های زیرین هم به همان مقطع جدید ارتقا می‌گیرند (جلوگیری از کوچک‌تر
                            // بودن مقطع ستون پایین‌تر) - فقط اگر مقطع فعلی‌شان واقعاً کوچک‌تر
                            // از مقطع جدید باشد.
                            SteelSectionProps newProps = sections[newName];
                            // GetColumnsBelow returns the stack top-down. Each column in it is
                            // compared with the new section, not with the one directly above it.
                            foreach (var lower in JointChecker.GetColumnsBelow(col, members))
                            {
                                if (alreadyQueued.Contains(lower.UniqueName)) continue;
                                if (!sections.TryGetValue(lower.SectionName, out SteelSectionProps lowerProps)) continue;
                                // A lower column is replaced if its Z33 or its area is more than
                                // 1% below the new section's. For example, with a new Z33 of 2.0e6
                                // mm³, a lower Z33 of 1.97e6 counts as weaker.
                                bool lowerIsWeaker = lowerProps.Z33 < newProps.Z33 * 0.99 || lowerProps.Area < newProps.Area * 0.99;
                                if (!lowerIsWeaker) continue;

                                if (sap.FrameObj.SetSection(lower.UniqueName, newName, eItemType.Objects, 0, 0) == 0)
                                {
                                    upgradedColumns.Add(new UpgradedColumnRecord
                                    {
                                        UniqueName = lower.UniqueName,
                                        Story = lower.Story,
                                        OldSection = lower.SectionName,
                                        NewSection = newName,
                                        Iteration = iteration,
                                        Reason = "زنجیرهٔ ستون‌های زیرین (عدم کاهش مقطع)"
                                    });
                                    alreadyQueued.Add(lower.UniqueName);
                                    changedThisIter++;
                                }
                            }
                        }
                    }
                }

                // If no section could change, another analysis would give the same failures, so
                // the loop stops. The last results stand.
                if (changedThisIter == 0)
                {
                    ctx.Log("⚠️ هیچ مقطع بزرگ‌تری برای ارتقا یافت نشد؛ توقف حلقه.");
                    break;
                }

                int rc2;
                ctx.Log("🔄 تحلیل مجدد مدل پس از " + changedThisIter + " تغییر مقطع...");
                // The model is saved before every reanalysis in the loop.
                sap.File.Save("");
                rc2 = sap.Analyze.RunAnalysis();
                analysesRun++;
                // A failed reanalysis ends the whole control at once, so no table or report is
                // built for that run.
                if (rc2 != 0)
                    return ControlResult.Failed("خطا در تحلیل مجدد پس از ارتقا (کد " + rc2 + ")");
            }

            // Writes a separate copy to the output folder only when at least one section actually
            // changed.
            if (modelModified && !string.IsNullOrEmpty(ctx.OutputFolder))
            {
                string savePath = System.IO.Path.Combine(ctx.OutputFolder, "Model_SteelSCWB.EDB");
                int rcSave = sap.File.Save(savePath);
                if (rcSave == 0)
                    ctx.Log("💾 مدل اصلاح‌شده ذخیره شد: " + savePath);
            }

            // Roof joints (no upper column) stay out of the counts, table and minimum ratios.
            var considered = results.Where(j => !j.IsRoofExempt).ToList();
            var failing = considered.Where(j => !j.Passed).ToList();

            // Failures make the result Failed only for a special moment frame. For other frame
            // types the same message comes back as Ok.
            bool normativeOk = failing.Count == 0 || !settings.IsSMF;
            string msg = failing.Count == 0
                ? "همه " + considered.Count + " اتصال تیر-ستون فولادی شرط SCWB را برآورده می‌کنند."
                : failing.Count + " اتصال از " + considered.Count + " اتصال شرط SCWB را برآورده نمی‌کند.";

            var result = normativeOk ? ControlResult.Ok(msg) : ControlResult.Failed(msg);

            var table = new ResultTable("نتایج کنترل SCWB فولادی",
                new[] { "طبقه", "گره", "ستون پایین", "ستون بالا", "ΣM*pc/ΣM*pb (X)", "ΣM*pc/ΣM*pb (Y)", "وضعیت" });
            foreach (var jr in considered)
            {
                table.AddRow(
                    jr.Story ?? "—",
                    jr.JointId ?? "—",
                    jr.LowerColumn != null ? jr.LowerColumn.SectionName : "—",
                    jr.UpperColumn != null ? jr.UpperColumn.SectionName : "—",
                    double.IsInfinity(jr.RatioX) ? "—" : jr.RatioX.ToString("F2"),
                    double.IsInfinity(jr.RatioY) ? "—" : jr.RatioY.ToString("F2"),
                    jr.Passed ? "قبول" : "مردود"
                );
            }
            result.AddTable(table);

            // Ratios with no beams in a direction are infinite and are left out. If none are left,
            // the minimum falls back to 99.
            double minX = considered.Where(j => !double.IsInfinity(j.RatioX)).Select(j => j.RatioX).DefaultIfEmpty(99).Min();
            double minY = considered.Where(j => !double.IsInfinity(j.RatioY)).Select(j => j.RatioY).DefaultIfEmpty(99).Min();

            result.Set("TotalJoints", considered.Count);
            result.Set("FailedJoints", failing.Count);
            result.Set("UpgradedColumns", upgradedColumns.Count);
            result.Set("AnalysesRun", analysesRun);
            result.Set("MinRatioX", Math.Round(minX, 3));
            result.Set("MinRatioY", Math.Round(minY, 3));

            SteelSCWBReport.Build(result, settings, results, upgradedColumns, iteration);

            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل SCWB فولادی: " + ex.Message);
            return ControlResult.Failed("خطا در کنترل SCWB فولادی: " + ex.Message);
        }
    }
}

/// <summary>
/// اطلاعات یک عضو فولادی خوانده‌شده از مدل ETABS.
/// </summary>
public class SteelFrameMember
{
    /// <summary>
    /// Name passed to ETABS calls such as SetSection and FrameForce, and used as the key for the
    /// upgrade queue.
    /// </summary>
    public string UniqueName;
    public string SectionName;
    public string Story;
    /// <summary>
    /// ETABS point names at the two ends. EvaluateAllJoints uses them as joint ids.
    /// </summary>
    public string Point1, Point2;
    public double X1, Y1, Z1, X2, Y2, Z2;
    public double AngleDeg;
    public double Length;
    /// <summary>
    /// At most one of IsColumn and IsBeam is true, as set by ReadSteelFrames from the member's
    /// slope. Sloped members in between are not read.
    /// </summary>
    public bool IsColumn;
    public bool IsBeam;
    /// <summary>
    /// True when the beam end at point 1 or 2 releases major-axis moment. That end is then not
    /// attached to a joint, so it adds nothing to the beam moment sum.
    /// </summary>
    public bool ReleaseM3Start;
    public bool ReleaseM3End;
    // حداکثر نیروی محوری فشاری (N) در بین ترکیب‌بارهای موجود در نتایج
    public double MaxAxialCompN;
}

/// <summary>
/// نتیجهٔ بررسی شرط SCWB در یک اتصال تیر-ستون فولادی.
/// </summary>
public class JointSCWBResult
{
    /// <summary>
    /// Point name from the first column end that created this joint. Joints are matched by snapped
    /// coordinates, not by this name.
    /// </summary>
    public string JointId;
    /// <summary>
    /// Left empty for a joint first created from a column's bottom end. It is filled when a column
    /// below reaches the joint.
    /// </summary>
    public string Story;
    public double X, Y, Z;
    /// <summary>
    /// The column whose top end is at this joint. Joints without one are never evaluated.
    /// </summary>
    public SteelFrameMember LowerColumn;
    public SteelFrameMember UpperColumn;
    /// <summary>
    /// Beams whose longer plan span is along X go in BeamsX and the others in BeamsY. A beam
    /// appears once for each unreleased end that lands on this joint.
    /// </summary>
    public List<SteelFrameMember> BeamsX = new List<SteelFrameMember>();
    public List<SteelFrameMember> BeamsY = new List<SteelFrameMember>();
    public bool IsRoofExempt;

    /// <summary>
    /// Moment sums are in N·mm. A ratio is positive infinity when there are no beams in that
    /// direction or the beam sum is zero.
    /// </summary>
    public double SumMpcX, SumMpbX, RatioX;
    public double SumMpcY, SumMpbY, RatioY;

    public bool PassX, PassY;
    /// <summary>
    /// A roof joint always passes. Otherwise both directions must pass.
    /// </summary>
    public bool Passed => IsRoofExempt || (PassX && PassY);
    /// <summary>
    /// The weaker direction decides. This value sets the result order and the upgrade ratio in Run.
    /// </summary>
    public double GoverningRatio => Math.Min(RatioX, RatioY);
}

/// <summary>
/// خواندن اعضای فولادی (تیر/ستون)، نیروی محوری ستون‌ها از ترکیب‌بارها
/// و بررسی شرط SCWB هر اتصال.
/// </summary>
public static class JointChecker
{
    /// <summary>
    /// Returns an empty list when GetAllFrames fails or finds no frames. Run treats that as a
    /// failed control.
    /// </summary>
    public static List<SteelFrameMember> ReadSteelFrames(cSapModel sap, Dictionary<string, SteelSectionProps> sections)
    {
        var list = new List<SteelFrameMember>();
        sap.SetPresentUnits(eUnits.N_mm_C);

        int n = 0; string[] name = null, prop = null, storyArr = null, p1 = null, p2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
        double[] ang = null, l1 = null, l2 = null, r1 = null, r2 = null, cX = null, cY = null; int[] ccol = null;
        if (sap.FrameObj.GetAllFrames(ref n, ref name, ref prop, ref storyArr, ref p1, ref p2,
                                      ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref ang,
                                      ref l1, ref l2, ref r1, ref r2, ref cX, ref cY, ref ccol,
                                      "Global") != 0 || n <= 0)
            return list;

        for (int i = 0; i < n; i++)
        {
            // Only frames whose section is in the catalog and flagged as steel are kept.
            if (!sections.TryGetValue(prop[i], out SteelSectionProps sp)) continue;
            if (!sp.IsSteel) continue;

            double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Frames shorter than 100 mm are ignored.
            if (len < 100) continue;

            double horiz = Math.Sqrt(dx * dx + dy * dy);
            // Column means more than 90% of the length is vertical. Beam means less than 15%
            // vertical and more than 300 mm in plan. A 45° brace meets neither test and is
            // dropped.
            bool isCol = Math.Abs(dz) > 0.9 * len;
            bool isBeam = Math.Abs(dz) < 0.15 * len && horiz > 300;
            if (!isCol && !isBeam) continue;

            var m = new SteelFrameMember
            {
                UniqueName = name[i],
                SectionName = prop[i],
                Story = storyArr[i],
                Point1 = p1[i],
                Point2 = p2[i],
                X1 = x1[i], Y1 = y1[i], Z1 = z1[i],
                X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                AngleDeg = ang[i],
                Length = len,
                IsColumn = isCol,
                IsBeam = isBeam
            };

            if (isBeam)
            {
                bool[] relStart = null, relEnd = null; double[] startVal = null, endVal = null;
                // Release arrays follow the ETABS order U1, U2, U3, R1, R2, R3, so index 5 is the
                // R3 (major-axis moment) release. Releases are left false if the call fails or the
                // arrays are short.
                if (sap.FrameObj.GetReleases(name[i], ref relStart, ref relEnd, ref startVal, ref endVal) == 0
                    && relStart != null && relStart.Length >= 6 && relEnd != null && relEnd.Length >= 6)
                {
                    m.ReleaseM3Start = relStart[5];
                    m.ReleaseM3End = relEnd[5];
                }
            }
            list.Add(m);
        }
        return list;
    }

    /// <summary>
    /// مقدار حداکثر فشار محوری فشاری خالص هر ستون فولادی از بین همه ترکیب‌بارهای
    /// موجود در نتایج را در <see cref="SteelFrameMember.MaxAxialCompN"/> پر می‌کند.
    /// </summary>
    public static void PopulateColumnAxialForces(ControlContext ctx, cSapModel sap, List<SteelFrameMember> members)
    {
        sap.SetPresentUnits(eUnits.N_mm_C);
        // Only response combinations are selected for output, not load cases. If the model has no
        // combos, nothing is selected.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        int nCombo = 0; string[] comboNames = null;
        if (sap.RespCombo.GetNameList(ref nCombo, ref comboNames) == 0 && nCombo > 0 && comboNames != null)
        {
            for (int i = 0; i < nCombo; i++)
                sap.Results.Setup.SetComboSelectedForOutput(comboNames[i], true);
        }

        // FrameForce returns one row for each output station and each selected combo. The largest
        // compression across all of them is kept.
        foreach (var m in members.Where(mm => mm.IsColumn))
        {
            int n = 0; string[] o1 = null, o2 = null, case_ = null, step = null; double[] loc = null, elmSta = null, stepNum = null;
            double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
            int ret = sap.Results.FrameForce(m.UniqueName, eItemTypeElm.ObjectElm, ref n,
                                             ref o1, ref loc, ref o2, ref elmSta, ref case_, ref step, ref stepNum,
                                             ref p, ref v2, ref v3, ref t, ref m2, ref m3);
            // Starts at zero, so a column that is only in tension, or has no results, keeps
            // MaxAxialCompN = 0 and its full Fy.
            double maxComp = 0;
            if (ret == 0 && n > 0 && p != null)
            {
                for (int i = 0; i < n; i++)
                {
                    // طبق قرارداد ETABS، فشار محوری فشاری به صورت منفی گزارش می‌شود
                    double comp = -p[i];
                    if (comp > maxComp) maxComp = comp;
                }
            }
            m.MaxAxialCompN = maxComp;
        }
    }

    /// <summary>
    /// Needs MaxAxialCompN to be filled already. Keys in every lookup on sections are assumed to
    /// exist, since members were read against the same dictionary.
    /// </summary>
    public static List<JointSCWBResult> EvaluateAllJoints(List<SteelFrameMember> members,
                                                         Dictionary<string, SteelSectionProps> sections,
                                                         SteelSCWBSettings settings)
    {
        var results = new List<JointSCWBResult>();
        var columns = members.Where(m => m.IsColumn).ToList();
        var beams = members.Where(m => m.IsBeam).ToList();

        // Joints are keyed by snapped coordinates, so the top of one column and the bottom of the
        // next share a single entry.
        var jointMap = new Dictionary<string, JointSCWBResult>(StringComparer.OrdinalIgnoreCase);

        foreach (var col in columns)
        {
            // Ends are sorted by Z, so a column drawn top-down gives the same joints as one drawn
            // bottom-up.
            bool startIsLower = col.Z1 <= col.Z2;

            // انتهای بالایی ستون: این ستون، ستون پایینِ این اتصال است
            double ux = startIsLower ? col.X2 : col.X1;
            double uy = startIsLower ? col.Y2 : col.Y1;
            double uz = startIsLower ? col.Z2 : col.Z1;
            string keyUpper = MakeKey(ux, uy, uz);
            if (!jointMap.TryGetValue(keyUpper, out JointSCWBResult jr))
            {
                jr = new JointSCWBResult
                {
                    JointId = startIsLower ? col.Point2 : col.Point1,
                    Story = col.Story,
                    X = ux, Y = uy, Z = uz
                };
                jointMap[keyUpper] = jr;
            }
            // If two columns have their tops on the same key, the one processed later replaces the
            // earlier as LowerColumn.
            jr.LowerColumn = col;
            if (string.IsNullOrEmpty(jr.Story)) jr.Story = col.Story;

            // انتهای پایینی ستون: این ستون، ستون بالایِ این اتصال است
            double lx = startIsLower ? col.X1 : col.X2;
            double ly = startIsLower ? col.Y1 : col.Y2;
            double lz = startIsLower ? col.Z1 : col.Z2;
            string keyLower = MakeKey(lx, ly, lz);
            // The column's bottom end is registered as well, so the column below can find its
            // UpperColumn there.
            if (!jointMap.TryGetValue(keyLower, out JointSCWBResult jr2))
            {
                jr2 = new JointSCWBResult
                {
                    JointId = startIsLower ? col.Point1 : col.Point2,
                    Story = "",
                    X = lx, Y = ly, Z = lz
                };
                jointMap[keyLower] = jr2;
            }
            jr2.UpperColumn = col;
        }

        foreach (var b in beams)
        {
            double dxB = Math.Abs(b.X2 - b.X1), dyB = Math.Abs(b.Y2 - b.Y1);
            // A beam counts as X-direction when its X extent is at least its Y extent. An exact
            // 45° beam goes to X.
            bool isXDir = dxB >= dyB;  // تیر در امتداد X است (قاب در صفحه XZ)

            if (!b.ReleaseM3Start)
            {
                string keyS = MakeKey(b.X1, b.Y1, b.Z1);
                // Beam ends that meet no column end are ignored.
                if (jointMap.TryGetValue(keyS, out JointSCWBResult jr))
                {
                    if (isXDir) jr.BeamsX.Add(b); else jr.BeamsY.Add(b);
                }
            }
            if (!b.ReleaseM3End)
            {
                string keyE = MakeKey(b.X2, b.Y2, b.Z2);
                if (jointMap.TryGetValue(keyE, out JointSCWBResult jr))
                {
                    if (isXDir) jr.BeamsX.Add(b); else jr.BeamsY.Add(b);
                }
            }
        }

        foreach (var jr in jointMap.Values)
        {
            // Skips column bases (no column below) and column splices with no moment-connected
            // beams.
            if (jr.LowerColumn == null) continue;
            if (jr.BeamsX.Count == 0 && jr.BeamsY.Count == 0) continue;

            // With no column above, the joint is marked roof-exempt, gets infinite ratios and is
            // still added so the report can list it.
            if (jr.UpperColumn == null)
            {
                jr.IsRoofExempt = true;
                jr.RatioX = double.PositiveInfinity; jr.RatioY = double.PositiveInfinity;
                jr.PassX = true; jr.PassY = true;
                results.Add(jr);
                continue;
            }

            if (jr.BeamsX.Count > 0)
            {
                // The deepest beam framing in this direction sets the column length factor.
                double beamDepthMaxX = jr.BeamsX.Max(b => sections[b.SectionName].Depth);
                double mpcLower = ComputeColumnMpc(jr.LowerColumn, sections, forXDirection: true, beamDepthMm: beamDepthMaxX);
                double mpcUpper = ComputeColumnMpc(jr.UpperColumn, sections, forXDirection: true, beamDepthMm: beamDepthMaxX);
                jr.SumMpcX = mpcLower + mpcUpper;

                // For X-direction beams the column depth used is its section Depth. For Y it is
                // Width, as used below.
                double columnDepthMaxX = Math.Max(sections[jr.LowerColumn.SectionName].Depth,
                                                  sections[jr.UpperColumn.SectionName].Depth);
                jr.SumMpbX = jr.BeamsX.Sum(b => ComputeBeamMpb(b, sections, columnDepthMaxX));
                // Example: column sum 9.0e8 N·mm and beam sum 7.5e8 N·mm give RatioX = 1.2, which
                // passes a MinRatio of 1.0.
                jr.RatioX = jr.SumMpbX > 0 ? jr.SumMpcX / jr.SumMpbX : double.PositiveInfinity;
                jr.PassX = jr.RatioX >= settings.MinRatio;
            }
            else
            {
                jr.RatioX = double.PositiveInfinity;
                jr.PassX = true;
            }

            if (jr.BeamsY.Count > 0)
            {
                double beamDepthMaxY = jr.BeamsY.Max(b => sections[b.SectionName].Depth);
                double mpcLower = ComputeColumnMpc(jr.LowerColumn, sections, forXDirection: false, beamDepthMm: beamDepthMaxY);
                double mpcUpper = ComputeColumnMpc(jr.UpperColumn, sections, forXDirection: false, beamDepthMm: beamDepthMaxY);
                jr.SumMpcY = mpcLower + mpcUpper;

                double columnDepthMaxY = Math.Max(sections[jr.LowerColumn.SectionName].Width,
                                                  sections[jr.UpperColumn.SectionName].Width);
                jr.SumMpbY = jr.BeamsY.Sum(b => ComputeBeamMpb(b, sections, columnDepthMaxY));
                jr.RatioY = jr.SumMpbY > 0 ? jr.SumMpcY / jr.SumMpbY : double.PositiveInfinity;
                jr.PassY = jr.RatioY >= settings.MinRatio;
            }
            else
            {
                jr.RatioY = double.PositiveInfinity;
                jr.PassY = true;
            }

            results.Add(jr);
        }

        // Sorted worst first. Infinite ratios, including roof joints, come last.
        return results.OrderBy(r => r.GoverningRatio).ToList();
    }

    /// <summary>
    /// مقاومت خمشی پلاستیک ستون فولادی در هر جهت: Z مؤثر × (Fy − P/A)، با ضریب
    /// افزایش وابسته به ارتفاع بزرگ‌ترین تیر متصل.
    /// </summary>
    private static double ComputeColumnMpc(SteelFrameMember col,
                                           Dictionary<string, SteelSectionProps> sections,
                                           bool forXDirection, double beamDepthMm)
    {
        // A missing column or a zero area contributes nothing to the column sum.
        if (col == null) return 0;
        SteelSectionProps sp = sections[col.SectionName];
        if (sp.Area <= 0) return 0;

        // اعمال زاویه چرخش ستون: مؤلفه خمشی واقعی ستون در هر جهت سراسری
        double angRad = col.AngleDeg * Math.PI / 180.0;
        double cos = Math.Abs(Math.Cos(angRad));
        double sin = Math.Abs(Math.Sin(angRad));

        // Combines the two plastic moduli by the column's rotation angle. At 0° the X direction
        // uses Z33. At 90° it uses Z22, since cos is 0 and sin is 1.
        double z33Eff = forXDirection
            ? Math.Sqrt(sp.Z33 * cos * (sp.Z33 * cos) + sp.Z22 * sin * (sp.Z22 * sin))
            : Math.Sqrt(sp.Z22 * cos * (sp.Z22 * cos) + sp.Z33 * sin * (sp.Z33 * sin));

        double axialStress = col.MaxAxialCompN / sp.Area;
        // Clamped at zero, so a column already past Fy in compression gives no moment instead of a
        // negative one. Example: P = 480000 N and A = 10000 mm² give 48 MPa, leaving 192 MPa of a
        // 240 MPa Fy.
        double fyRemaining = Math.Max(0, sp.Fy - axialStress);

        // Example: Z = 1.0e6 mm³ and 192 MPa give 1.92e8 N·mm.
        double mpRaw = z33Eff * fyRemaining;

        // ضریب افزایش L / (L − d_beam) با سقف ۱٫۱۵
        double lengthFactor = 1.0;
        // The factor applies only when the column is more than 500 mm longer than the beam depth.
        // Example: L = 3200 and d = 400 give 3200/2800 = 1.143, under the 1.15 cap.
        if (col.Length > beamDepthMm + 500 && beamDepthMm > 0)
            lengthFactor = Math.Min(1.15, col.Length / (col.Length - beamDepthMm));

        return mpRaw * lengthFactor;
    }

    /// <summary>محاسبهٔ Mpb = Mpr + V×(d_col/2 + d_beam/2) با Mpr = 1.1·Ry·Fy·Z (مبحث ۱۰-۳-۳-۲-۴)</summary>
    private static double ComputeBeamMpb(SteelFrameMember beam, Dictionary<string, SteelSectionProps> sections, double colDepthMm)
    {
        // Ry, Fy and Z33 come from the section catalog. Run passes the default Ry into
        // SteelCatalog.ReadAllSections.
        SteelSectionProps sp = sections[beam.SectionName];
        double mpr = 1.1 * sp.Ry * sp.Fy * sp.Z33;
        // The shear is taken as 2·Mpr over the clear span (length minus column depth and beam
        // depth), with the span floored at 1000 mm. Example: 6000 − 300 − 400 gives a span of 5300
        // mm.
        double vShear = 2.0 * mpr / Math.Max(1000, beam.Length - colDepthMm - sp.Depth);
        // Moves the hinge moment to the column centreline. Continuing the example, the arm is 150
        // + 200 = 350 mm.
        double plusTerm = vShear * (0.5 * colDepthMm + 0.5 * sp.Depth);
        return mpr + plusTerm;
    }

    /// <summary>
    /// ستون‌های هم‌محور (در تلورانس ۱۵۰ میلی‌متر) که تراز بالای آن‌ها پایین‌تر از تراز پایین
    /// ستون داده‌شده است، به ترتیب از بالا به پایین - برای زنجیرهٔ ارتقای مقطع.
    /// </summary>
    public static List<SteelFrameMember> GetColumnsBelow(SteelFrameMember topCol, List<SteelFrameMember> allMembers)
    {
        // Matching is done on plan midpoints, so slightly out-of-plumb columns can still form a
        // stack.
        double cx = 0.5 * (topCol.X1 + topCol.X2), cy = 0.5 * (topCol.Y1 + topCol.Y2);
        double zBot = Math.Min(topCol.Z1, topCol.Z2);
        return allMembers.Where(m => m.IsColumn
                                     && Math.Abs(0.5 * (m.X1 + m.X2) - cx) < 150
                                     && Math.Abs(0.5 * (m.Y1 + m.Y2) - cy) < 150
                                     && Math.Max(m.Z1, m.Z2) <= zBot + 50)
                         .OrderByDescending(m => Math.Max(m.Z1, m.Z2))
                         .ToList();
    }

    /// <summary>
    /// Snaps each coordinate to a 50 mm grid. Points that round to the same cell share a key.
    /// Example: x = 1230 mm → 24.6 → 25, and x = 1240 → 24.8 → 25.
    /// </summary>
    private static string MakeKey(double x, double y, double z)
    {
        const double tol = 50.0;
        long kx = (long)Math.Round(x / tol);
        long ky = (long)Math.Round(y / tol);
        long kz = (long)Math.Round(z / tol);
        return kx + "_" + ky + "_" + kz;
    }
}
