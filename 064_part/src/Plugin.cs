/*
 * Checks steel beam-column panel zones in an ETABS model for doubler plates and continuity plates,
 * and can enlarge columns so that doubler plates are no longer needed. Run makes sure the model
 * has been analysed. It then loops: it reads sections and steel frames, evaluates every joint,
 * and, if allowed, swaps under-strength columns for bigger sections and re-analyses. The last
 * round's results become a pass/fail verdict, a result table, summary values and a report.
 * PZSectionProps, PZFrameMember and PanelZoneJointResult are the plain records passed between Run
 * and PanelZoneEngine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public class SteelPanelZoneControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        PanelZoneSettings settings = PanelZoneSettings.FromForm(ctx);
        int analysesRun = 0;
        int upgradedCount = 0;
        bool anyUpgrade = false;
        List<PanelZoneJointResult> results = new List<PanelZoneJointResult>();
        try
        {
            ctx.Log("🔵 شروع کنترل چشمه اتصال، ورق مضاعف و ورق پیوستگی (مبحث ۱۰ بند ۱۰-۳-۳-۲-۶ و ۱۰-۲-۹)");
            ctx.Log("📋 نوع قاب: " + settings.FrameType + " | φv=" + settings.PhiPanelZone.ToString("F2")
                + " | ارتقای ستون به‌جای ورق مضاعف: " + (settings.AutoUpgradeColumnIfNoDoubler ? "روشن" : "خاموش"));

            cSapModel sapModel = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // All later reads and section comparisons assume newtons and millimetres, so this must
            // run before any engine call.
            sapModel.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

            // An unlocked model is taken to have no analysis results, so the analysis runs once
            // before anything is read.
            if (!sapModel.GetModelIsLocked())
            {
                ctx.Log("🔄 مدل تحلیل نشده است؛ در حال اجرای تحلیل...");
                int ret = sapModel.Analyze.RunAnalysis();
                analysesRun++;
                if (ret != 0) return ControlResult.Failed("خطا در اجرای تحلیل ETABS (کد " + ret + ")");
            }

            // With auto-upgrade off, maxIters is 0, so the loop evaluates once and then breaks at
            // the exit check.
            int maxIters = settings.AutoUpgradeColumnIfNoDoubler ? settings.MaxIterations : 0;
            int iteration = 0;
            while (true)
            {
                // Sections and frames are re-read on every round, because the previous round may
                // have changed column sections and forces.
                Dictionary<string, PZSectionProps> sections = PanelZoneEngine.ReadSections(sapModel, settings.RyFactor);
                List<PZFrameMember> steelFrames = PanelZoneEngine.ReadSteelFrames(sapModel, sections);
                if (steelFrames.Count == 0) return ControlResult.Failed("هیچ عضو فولادی در مدل یافت نشد.");

                results = PanelZoneEngine.EvaluatePanelZones(steelFrames, sections, settings);
                List<PanelZoneJointResult> needUpgrade = results.Where(r => r.NeedsDoubler).ToList();

                ctx.Log("📊 دور " + iteration + ": کل اتصالات=" + results.Count
                    + " | نیازمند ورق مضاعف=" + needUpgrade.Count
                    + " | نیازمند ورق پیوستگی=" + results.Count(r => r.NeedsContinuity));

                // Exits when nothing needs a doubler or the round limit is reached. For example,
                // MaxIterations = 3 allows at most three upgrade rounds and four evaluations.
                if (needUpgrade.Count == 0 || iteration >= maxIters) break;
                iteration++;

                ctx.Log("🔨 دور ارتقای " + iteration + " برای حذف ورق مضاعف در " + needUpgrade.Count + " اتصال...");
                // ETABS refuses section edits on a locked model, so the model is unlocked before
                // SetSection.
                sapModel.SetModelIsLocked(false);

                int changedThisIter = 0;
                // Several joints or directions can share one column, and this set makes each
                // column be upgraded at most once per round. Names are compared without regard to
                // case.
                HashSet<string> upgradedColNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PanelZoneJointResult jr in needUpgrade)
                {
                    if (jr.Column == null) continue;
                    if (upgradedColNames.Contains(jr.Column.UniqueName)) continue;
                    PZSectionProps colSec;
                    if (!sections.TryGetValue(jr.Column.SectionName, out colSec)) continue;
                    string bigger = PanelZoneEngine.FindNextBiggerColumnForPZ(sapModel, colSec, sections, settings.AllowNewSections);
                    if (string.IsNullOrEmpty(bigger)) continue;
                    int rc = sapModel.FrameObj.SetSection(jr.Column.UniqueName, bigger);
                    if (rc == 0)
                    {
                        upgradedColNames.Add(jr.Column.UniqueName);
                        changedThisIter++;
                        upgradedCount++;
                        anyUpgrade = true;

                        // همگام‌سازی ستون‌های پایین‌تر (تکمیل ستون دوتیکه/سه تیکه)
                        PZSectionProps upgradedSec = sections[bigger];
                        List<PZFrameMember> lowerParts = PanelZoneEngine.GetColumnsBelow(jr.Column, steelFrames);
                        foreach (PZFrameMember lower in lowerParts)
                        {
                            if (upgradedColNames.Contains(lower.UniqueName)) continue;
                            PZSectionProps lowerSec;
                            if (!sections.TryGetValue(lower.SectionName, out lowerSec)) continue;
                            // A lower segment is left alone if its area is already within 1% of
                            // the new section. For example, with an upgraded area of 10000 mm², a
                            // lower area of 9950 passes the 9900 threshold and is skipped.
                            if (lowerSec.Area >= upgradedSec.Area * 0.99) continue;
                            int rc2 = sapModel.FrameObj.SetSection(lower.UniqueName, bigger);
                            if (rc2 == 0)
                            {
                                upgradedColNames.Add(lower.UniqueName);
                                changedThisIter++;
                                upgradedCount++;
                            }
                        }
                    }
                }

                // Stops the loop when no column could be changed, so the same failing model is not
                // re-analysed again and again.
                if (changedThisIter == 0)
                {
                    ctx.Log("⚠️ مقطع بزرگ‌تری یافت نشد؛ توقف حلقه ارتقا.");
                    break;
                }
                // Saves under the model's current file name before re-analysis. A non-zero
                // analysis code aborts the whole control.
                sapModel.File.Save("");
                int rcA = sapModel.Analyze.RunAnalysis();
                analysesRun++;
                if (rcA != 0) return ControlResult.Failed("خطا در تحلیل مجدد پس از ارتقا (کد " + rcA + ")");
            }

            // ذخیره مدل اصلاح‌شده پس از پایان حلقه
            if (anyUpgrade && !string.IsNullOrEmpty(ctx.OutputFolder))
            {
                string savePath = System.IO.Path.Combine(ctx.OutputFolder, "Model_SteelPanelZone.EDB");
                int rcS = sapModel.File.Save(savePath);
                if (rcS == 0) ctx.Log("💾 مدل اصلاح‌شده ذخیره شد: " + savePath);
            }

            int needDoubler = results.Count(r => r.NeedsDoubler);
            int needContinuity = results.Count(r => r.NeedsContinuity);
            // DefaultIfEmpty keeps Max from throwing when there are no joints, and gives 0
            // instead.
            double maxPl = results.Select(r => r.RequiredDoublerMm).DefaultIfEmpty(0).Max();
            // With auto-upgrade off, the control always passes and leftover doublers are only
            // reported. With it on, any remaining doubler fails the control.
            bool passAll = !settings.AutoUpgradeColumnIfNoDoubler || needDoubler == 0;
            string resultMsg = needDoubler == 0
                ? "تمامی " + results.Count + " چشمه اتصال بدون نیاز به ورق مضاعف جوابگو هستند."
                : needDoubler + " اتصال نیازمند ورق مضاعف (حداکثر PL" + maxPl.ToString("F0") + ") و " + needContinuity + " اتصال نیازمند ورق پیوستگی است.";

            ControlResult ok = passAll ? ControlResult.Ok(resultMsg) : ControlResult.Failed(resultMsg);
            var table = new ResultTable("نتایج چشمه اتصال، ورق مضاعف و ورق پیوستگی",
                new[] { "طبقه", "گره", "جهت", "ستون", "Vpz (kN)", "φRv (kN)", "D/C", "t_w / t_min (mm)", "ورق مضاعف", "ورق پیوستگی" });
            foreach (PanelZoneJointResult jr in results)
            {
                // Null text fields are shown as a dash. Doubler and continuity columns show the
                // rounded plate thickness, or the word for none.
                table.AddRow(jr.Story ?? "—", jr.JointId ?? "—", jr.Direction, jr.ColumnSection ?? "—",
                    jr.VpzKn.ToString("F1"), jr.PhiRvKn.ToString("F1"), jr.ShearDCR.ToString("F2"),
                    jr.WebThicknessMm.ToString("F1") + " / " + jr.MinWebThicknessMm.ToString("F1"),
                    jr.NeedsDoubler ? "PL" + jr.RequiredDoublerMm.ToString("F0") : "ندارد",
                    jr.NeedsContinuity ? "PL" + jr.RequiredContinuityMm.ToString("F0") + " (" + jr.ContinuityReason + ")" : "ندارد");
            }
            ok.AddTable(table);
            // These named values repeat the summary counts so that callers can read them without
            // parsing the message.
            ok.Set("TotalJoints", results.Count);
            ok.Set("JointsNeedingDoubler", needDoubler);
            ok.Set("JointsNeedingContinuity", needContinuity);
            ok.Set("MaxDoublerMm", maxPl);
            ok.Set("UpgradedColumns", upgradedCount);
            ok.Set("AnalysesRun", analysesRun);
            PanelZoneReport.Build(ok, settings, results, upgradedCount);
            return ok;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل چشمه اتصال فولادی: " + ex.Message);
            return ControlResult.Failed("خطا در کنترل چشمه اتصال فولادی: " + ex.Message);
        }
    }
}

/// <summary>
/// Section data read from the model after units are set to N_mm_C, keyed by Name in the sections
/// dictionary.
/// </summary>
public class PZSectionProps
{
    public string Name;
    public string Material;
    public bool IsSteel;
    public string Family;
    public double Depth;
    public double Width;
    public double Tf;
    public double Tw;
    public double Area;
    public double Z33;
    public double Z22;
    public double Fy;
    public double Ry;
    public double E;
}

/// <summary>
/// A frame object with its end coordinates, releases and axial force. IsColumn and IsBeam decide
/// the role it plays in joint evaluation.
/// </summary>
public class PZFrameMember
{
    public string UniqueName;
    public string SectionName;
    public string Story;
    public string Point1;
    public string Point2;
    public double X1, Y1, Z1;
    public double X2, Y2, Z2;
    public double AngleDeg;
    public double Length;
    public bool IsColumn;
    public bool IsBeam;
    public bool ReleaseM3Start;
    public bool ReleaseM3End;
    public double MaxAxialCompN;
}

/// <summary>
/// Outcome for one joint in one direction. Run reads these to upgrade columns and to fill the
/// table.
/// </summary>
public class PanelZoneJointResult
{
    public string JointId;
    public string Story;
    public string Direction;
    /// <summary>
    /// May be null, and Run then skips the joint during upgrades.
    /// </summary>
    public PZFrameMember Column;
    public string ColumnSection;
    public double VpzKn;
    public double PhiRvKn;
    public double ShearDCR;
    public double WebThicknessMm;
    public double MinWebThicknessMm;
    public bool WebSlendernessOk;
    public double RequiredDoublerMm;
    /// <summary>
    /// Derived rather than stored, so any RequiredDoublerMm of zero or less means no doubler.
    /// </summary>
    public bool NeedsDoubler { get { return RequiredDoublerMm > 0; } }
    public bool NeedsContinuity;
    public double RequiredContinuityMm;
    public string ContinuityReason;
}
