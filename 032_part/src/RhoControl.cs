/*
 * Runs a redundancy (rho) check against an ETABS model and writes the resulting coefficient into
 * its load combinations. It reads form parameters and computes the required rho. Unless no check
 * is needed or an edition‑4 exemption applies, it then analyzes the model in N‑mm, reads members
 * and seismic tables, and computes section capacities. Next it evaluates each direction, runs a
 * torsion check after hypothetical member removal on a separately saved copy when that is called
 * for, and writes rho back. Every exit goes through Finish, which turns the shared RhoResult into
 * a ControlResult. CsvTable finds a header row by required column names and records every column
 * it had to locate by a fallback index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل عدم قطعیت (Rho) آیین‌نامه ۲۸۰۰ (ویرایش ۴ و ۵):
///   طبقه‌های مشمول با برش > ۳۵٪ برش پایه، دو دهانه در هر امتداد،
///   کاهش مقاومت طبقه پس از حذف فرضی اعضا و شرط پیچشی پس از حذف.
/// ضریب به‌دست‌آمده در ترکیب‌های بار مدل نوشته می‌شود.
/// تخمین ظرفیت فقط از آرماتورِ تعریف‌شده در مقاطع محاسبه می‌شود.
/// </summary>
public class RhoControl : IControl
{
    /// <summary>
    /// Works in two guarded stages. A failure while computing the required rho returns at once,
    /// with no analysis and no report file. A failure in the main stage is logged, reports
    /// RequiredRho as the coefficient and still saves the text report built so far.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        RhoParameters parameters = RhoParameters.FromForm(ctx);
        LoadCaseNames names = LoadCaseNames.FromModel(ctx);

        // Finish later reads RoofStories.Last, and this reset runs before any RoofStories.Get call
        // in this run.
        RoofStories.Reset();
        string folder = ctx.OutputFolder;

        RhoResult result = new RhoResult
        {
            IsIrregular = parameters.IsIrregular,
            WorkingDirectory = folder
        };
        StringBuilder report = new StringBuilder();
        List<string> reasons = result.Reasons;
        // Used for DurationMinutes on every exit after this point; the early parameter-failure
        // exit reports zero minutes instead.
        DateTime start = DateTime.Now;

        // برنامه‌ریزی ضریب از پارامترهای ورودی (بند ۳-۵-۲-الف و جدول ۲-۶ / ۳-۲)
        try
        {
            // Any edition value other than 4 is handled as edition 5.
            if (parameters.BuildingParameters.Edition == 4)
            {
                result.Edition = 4;
            }
            else
            {
                result.Edition = 5;
            }

            double sds, sd1;
            SeismicDesignCategory designCategory;
            bool highlyIrregular;
            // Required returns the rho that applies if the checks fail, and also passes back the
            // design category, SDS and SD1 through out parameters.
            result.RequiredRho = RedundancyFactor.Required(parameters.BuildingParameters,
                out designCategory, out highlyIrregular, out sds, out sd1);
            result.DesignCategory = designCategory;
            result.SDS = sds;
            result.SD1 = sd1;
            result.S1 = parameters.BuildingParameters.S1;
            result.ImportanceFactor = parameters.BuildingParameters.ImportanceFactor;
            result.ImportanceGroup = parameters.BuildingParameters.ImportanceGroup;
            // RhoCoefficient starts at the required value, so any exit that never reaches the
            // per-direction results reports the stricter coefficient.
            result.RhoCoefficient = result.RequiredRho;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ " + ex.Message);
            result.Success = false;
            result.Message = ex.Message;
            result.DurationMinutes = 0;
            // Returns before the units are changed or the model is touched.
            return Finish(result);
        }

        try
        {
            ctx.Log("🔵 شروع کنترل عدم قطعیت (Rho)");

            BuildingParameters building = parameters.BuildingParameters;
            if (result.IsEdition4)
            {
                ctx.Log("📐 آیین‌نامه ۲۸۰۰ ویرایش ۴ — بند ۳-۳-۲:");
                ctx.Log("   - ضریب نامعینی لازم در صورت رد: ρ = " + result.RequiredRho + " (ثابت، بند ۳-۳-۲-۱)");
            }
            else
            {
                ctx.Log("📐 پارامترهای آیین‌نامه ۲۸۰۰ ویرایش ۵:");
                ctx.Log("   - گروه اهمیت: " + building.ImportanceGroup + " (Ie = " + building.ImportanceFactor.ToString("F1") + ")");
                ctx.Log("   - Ss = " + building.Ss.ToString("F3") + " , S1 = " + building.S1.ToString("F3"));
                ctx.Log("   - SDS = " + result.SDS.ToString("F3") + " , SD1 = " + result.SD1.ToString("F3"));
                ctx.Log("   - Ie·SDS = " + (building.ImportanceFactor * result.SDS).ToString("F3") + " , Ie·SD1 = " + (building.ImportanceFactor * result.SD1).ToString("F3") + " , Ie·S1 = " + (building.ImportanceFactor * building.S1).ToString("F3"));
                ctx.Log("   - " + RedundancyFactor.LabelFa(result.DesignCategory) + " (" + RedundancyFactor.Label(result.DesignCategory) + ") — جدول ۲-۶");
                ctx.Log("   - ضریب نامعینی لازم در صورت رد: ρ = " + result.RequiredRho + " — جدول ۳-۲");
            }

            // Output selection is set here and set again after concrete design and after the
            // working file is reopened.
            cSapModel sm = (cSapModel)ctx.Etabs.SapModel;
            LoadCaseSelection.SelectAllForOutput(ctx, sm);

            // The report text gathered from here on is written by TextReport.Save on each later
            // exit, including the error path.
            report.AppendLine("".PadRight(60, '='));
            report.AppendLine("گزارش کنترل عدم قطعیت (Rho)");
            report.AppendLine("".PadRight(60, '='));
            report.AppendLine("تاریخ: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
            report.AppendLine("سازه نامنظم: " + (parameters.IsIrregular ? "بله" : "خیر"));
            report.AppendLine("طبقه خرپشته: " + parameters.TrussFloorName);
            report.AppendLine("نیاز به کنترل: " + (parameters.NeedCheck ? "بله" : "خیر"));
            report.AppendLine(result.IsEdition4
                ? "۲۸۰۰ ویرایش ۴ — ضریب نامعینی لازم طبق بند ۳-۳-۲-۱: " + result.RequiredRho
                : RedundancyFactor.LabelFa(result.DesignCategory) + " — ضریب نامعینی لازم طبق جدول ۳-۲: " + result.RequiredRho);
            report.AppendLine();

            // With no check requested, the model is neither analyzed nor modified, and the
            // required rho becomes the result.
            if (!parameters.NeedCheck)
            {
                reasons.Add("بر اساس تنظیمات، نیاز به کنترل نیست - Rho=" + result.RequiredRho);
                ctx.Log("✅ نیاز به کنترل نیست - Rho=" + result.RequiredRho);
                result.Success = true;
                result.RhoCoefficient = result.RequiredRho;
                result.Message = "Rho=" + result.RequiredRho + " (بدون نیاز به کنترل)";
                result.DurationMinutes = (DateTime.Now - start).TotalMinutes;
                result.ReportFilePath = TextReport.Save(ctx, result, parameters, folder, report);
                return Finish(result);
            }

            // تبدیل موقت واحدها به نیوتن-میلی‌متر
            eUnits previous = sm.GetPresentUnits();
            // All capacities, strengths and CSV values below are in newtons and millimetres; the
            // finally block at the end restores the previous units even when an exception is
            // thrown.
            sm.SetPresentUnits(eUnits.N_mm_C);
            try
            {
                ctx.Log("مرحله ۱: تحلیل مدل...");
                // A nonzero return code is turned into an exception, which the outer catch reports
                // as a failed control.
                int ret = sm.Analyze.RunAnalysis();
                // The counter rises once for each analysis run and is reported by Finish as
                // AnalysesRun.
                AnalysisCounter.Analyses++;
                if (ret != 0)
                {
                    throw new Exception("خطا در تحلیل - کد: " + ret);
                }

                // The base story name comes from settings and may be empty; Get is passed it
                // unchanged.
                RoofStoriesOutcome roof = RoofStories.Get(ctx, sm, ctx.GetText("BaseStoryName", ""));
                if (result.IsEdition4)
                {
                    // The edition‑4 exemption is tested only when the story count and height were
                    // actually read.
                    if (roof != null && roof.Read)
                    {
                        result.StoryCount = roof.CountedStoryCount;
                        result.Height = roof.Height;
                        string what = "طبقه‌های شمارا از ترازِ پایه " + roof.CountedStoryCount + "، H = " + roof.Height.ToString("F2") + " m";
                        if (RedundancyFactor.Edition4ShortExempt(roof.CountedStoryCount, roof.Height))
                        {
                            // بند ۳-۳-۲-۳-الف ِ ویرایش ۴: سازهٔ کمتر از ۳ طبقه یا کوتاه‌تر از ۱۰ متر مشمول ρ نیست.
                            result.Exempt = true;
                            reasons.Add("بند ۳-۳-۲-۳-الف ِ ویرایش ۴: " + what
                                + " (کمتر از ۳ طبقه یا کوتاه‌تر از ۱۰ m) — مشمولِ ضریب نامعینی نیست، ρ = ۱٫۰");
                            ctx.Log("✅ " + reasons[reasons.Count - 1]);
                            report.AppendLine(reasons[reasons.Count - 1]);

                            try
                            {
                                // Writes rho 1.0 in both directions and saves the model. A failure
                                // here is recorded as a limit, and the control still succeeds with
                                // rho 1.0.
                                string wroteP = RhoCombos.Apply(ctx, sm, 1.0, 1.0);
                                ctx.Log("✅ " + wroteP);
                                result.Limits.Add(wroteP);
                                if (sm.File.Save("") != 0)
                                {
                                    ctx.Log("⚠️ ذخیرهٔ مدل پس از نوشتنِ ρ ناموفق بود.");
                                }
                            }
                            catch (Exception exP)
                            {
                                result.Limits.Add("⚠ ρ در ترکیب‌ها نوشته نشد: " + exP.Message
                                    + " — ترکیب‌ها با ρ ِ قبلی (در جهتِ اطمینان) ماندند.");
                            }
                            result.Success = true;
                            result.RhoCoefficient = 1.0;
                            result.Message = "ρ = 1.0 (ویرایش ۴، بند ۳-۳-۲-۳-الف)";
                            result.DurationMinutes = (DateTime.Now - start).TotalMinutes;
                            result.ReportFilePath = TextReport.Save(ctx, result, parameters, folder, report);
                            return Finish(result);
                        }
                        ctx.Log("   ویرایش ۴: " + what + " — معافیتِ بند ۳-۳-۲-۳-الف ندارد.");
                    }
                    else
                    {
                        // When stories or height could not be read, the exemption is skipped and
                        // the full check continues, which can only yield the same or a higher rho.
                        result.Limits.Add("ویرایش ۴: تعداد طبقه و H خوانده نشد ("
                            + (roof == null ? "-" : roof.Problem)
                            + ") — معافیتِ «کمتر از ۳ طبقه یا ۱۰ m» (بند ۳-۳-۲-۳-الف) سنجیده نشد؛ کنترل ادامه یافت (سمتِ اطمینان).");
                    }
                }

                ctx.Log("مرحله ۲: خواندن اعضا و جدول‌های لرزه‌ای...");
                // The member model feeds the seismic tables, and both feed the capacity and
                // redundancy steps below.
                StructureModel model = StructureModel.Read(ctx, sm);
                SeismicTables tables = SeismicTables.Read(ctx, sm, folder, names, model);
                // پایهٔ ۰٫۰۰ فقط ترازِ مرجع است: زیرِ آن کاهظرفیت، بریدگی یا بند معنا ندارد (بند ۳-۵ فقط طبقه‌های بالا).
                if (Environment.GetEnvironmentVariable("PACK_RHO_BASE") != "0" && ctx.GetBool("RhoExcludeBelowBase", true))
                {
                    string baseStory = ctx.GetText("BaseStoryName", "");
                    // Falls back to the input field when the setting is blank; a null name becomes
                    // empty before trimming.
                    if (string.IsNullOrWhiteSpace(baseStory)) baseStory = ctx.InputText("BaseStoryName", "");
                    tables.ExcludeBelowBase(sm, (baseStory ?? "").Trim());
                    if (tables.BelowBase.Count > 0)
                    {
                        string msg = "طبقه‌های زیرِ ترازِ پایه از کنترلِ ρ کنار رفتند (بند ۳-۵ فقط طبقه‌های بالای ترازِ پایه): "
                                   + string.Join("، ", tables.BelowBase);
                        ctx.Log("ℹ " + msg);
                        result.Limits.Add(msg);
                        report.AppendLine(msg);
                    }
                }
                // Torsional irregularity rows per story for each axis; each call also writes its
                // own CSV file into the output folder.
                Dictionary<string, TirRow> tirX = SeismicTables.Tir(ctx, sm, folder, "03_tir_X.csv", names, Axis.X);
                Dictionary<string, TirRow> tirY = SeismicTables.Tir(ctx, sm, folder, "03_tir_Y.csv", names, Axis.Y);

                // Rho از مقاومت فعلی به‌دست می‌آید؛ مقاومت طبقه‌ها از مکانیزم سنتزشده محاسبه می‌شود.
                ctx.Log("مرحله ۳: طراحی بتن و ظرفیت اسمی اعضا...");
                // Concrete design runs before SectionCapacity.Compute, which fills the capacities
                // that DumpCapacities and the story mechanisms read from the model.
                sm.DesignConcrete.StartDesign();
                SectionCapacity.Compute(ctx, sm, model);
                LoadCaseSelection.SelectAllForOutput(ctx, sm);
                DumpCapacities(model, folder);

                // A column counts as overstressed when its Note is non-empty; that Note is also
                // appended to the Issue column of 05_capacities.csv.
                int overStressed = model.Columns.Count(c => c.Note.Length > 0);
                if (overStressed > 0)
                {
                    result.Limits.Add(overStressed + " ستون از " + model.Columns.Count
                        + " در طراحی بتن O/S شدند؛ برای ظرفیتشان آرماتورِ تعریف‌شده در مقطع به کار رفت"
                        + " (فهرست در 05_capacities.csv). مقطع این ستون‌ها باید اصلاح شود و کنترل دوباره اجرا شود.");
                }

                // بند ۳-۳-۲-۲ آیین‌نامه (ویرایش ۴): منظم یا نامنظم در پلان تعیین می‌شود و
                // همان عنوان در بند‌های الف/ب امتداد راهنمای تصمیم می‌گیرد.
                DirectionOutcome outcomeX, outcomeY;
                if (result.IsEdition4)
                {
                    // A story counts as a penthouse if it matches the truss-floor name, or if the
                    // roof data was read and the story is not one of the counted stories.
                    Func<string, bool> penthouse = s => RedundancyCheck.IsPenthouse(s, parameters.TrussFloorName)
                        || (roof != null && roof.Read && !roof.IsCounted(s));
                    string why;
                    // Plan regularity selects which edition‑4 clause each direction is judged by,
                    // and why records the basis for the log and report.
                    result.PlanRegular = RedundancyCheck.PlanRegularEdition4(parameters.IsIrregular, tirX, tirY, penthouse, out why);
                    result.PlanRegularWhy = why;
                    ctx.Log("مرحله ۴: بند ۳-۳-۲-۲ ِ ویرایش ۴ — " + (result.PlanRegular
                        ? "منظم در پلان ← «الف»: دو دهانه در هر سمتِ مرکز جرم"
                        : "نامنظم در پلان ← «ب»: کاهش مقاومت ≤ ۳۳٪ و پیچشیِ شدید")
                        + " (" + why + ")");
                    report.AppendLine("ویرایش ۴ — " + (result.PlanRegular ? "منظم در پلان، بند ۳-۳-۲-۲-الف" : "نامنظم در پلان، بند ۳-۳-۲-۲-ب") + ": " + why);

                    outcomeX = RedundancyCheck.EvaluateEdition4(model, tables, tirX, Axis.X, penthouse, result.PlanRegular);
                    outcomeY = RedundancyCheck.EvaluateEdition4(model, tables, tirY, Axis.Y, penthouse, result.PlanRegular);
                }
                else
                {
                    ctx.Log("مرحله ۴: بند ۳-۵-۲-الف — تبصرهٔ ۴، دو دهانه، کاهش مقاومت...");
                    outcomeX = RedundancyCheck.Evaluate(model, tables, tirX, Axis.X, parameters.TrussFloorName, result.RequiredRho);
                    outcomeY = RedundancyCheck.Evaluate(model, tables, tirY, Axis.Y, parameters.TrussFloorName, result.RequiredRho);
                }

                // The costly removal-and-reanalysis step runs only if at least one direction is
                // still adequate. In edition 4 that direction must also not have torsion marked as
                // skipped.
                if (result.IsEdition4
                    ? (outcomeX.Adequate && !outcomeX.SkipTorsion) || (outcomeY.Adequate && !outcomeY.SkipTorsion)
                    : outcomeX.Adequate || outcomeY.Adequate)
                {
                    ctx.Log("مرحله ۵: شرط پیچشی پس از حذف عضو...");
                    // حذف‌ها روی نسخهٔ جدای مدل (Save As) اعمال و تحلیل می‌شوند؛ سپس فایل کاری دوباره باز می‌شود.
                    string origPath = sm.GetModelFilename(true);
                    string remDir = Path.Combine(folder, "Rho_MemberRemoval");
                    Directory.CreateDirectory(remDir);
                    string remPath = Path.Combine(remDir, Path.GetFileNameWithoutExtension(origPath) + "_Rho-Removal.EDB");
                    int rS = sm.File.Save(remPath);
                    // If the save-as fails, the step aborts before any member is removed, so
                    // removals never reach the working file.
                    if (rS != 0)
                    {
                        throw new Exception("Save As فایلِ حذف‌ها ناموفق بود — کد " + rS + " (" + remPath + ")");
                    }
                    ctx.Log("   حذف‌ها روی فایل جدا: " + Path.GetFileName(remPath));
                    try
                    {
                        // X is processed before Y, and both work on the same removal copy.
                        RedundancyCheck.TorsionAfterRemoval(ctx, sm, model, names, folder, outcomeX, result.RequiredRho);
                        RedundancyCheck.TorsionAfterRemoval(ctx, sm, model, names, folder, outcomeY, result.RequiredRho);
                        sm.File.Save(remPath);
                    }
                    finally
                    {
                        // بازگشت به فایل کاریِ دست‌نخورده
                        int backS = sm.File.OpenFile(origPath);
                        if (backS != 0)
                        {
                            ctx.Log("⚠️ بازگشت به کپی کاری ناموفق بود — کد " + backS);
                        }
                        else
                        {
                            sm.File.Save(origPath);
                        }
                        LoadCaseSelection.SelectAllForOutput(ctx, sm);
                    }
                }
                else
                {
                    ctx.Log(result.IsEdition4
                        ? "مرحله ۵: شرط دیگری رد شده یا شرط پیچشی لازم نیست؛ حذف عضو و تحلیل دوباره انجام نشد."
                        : "مرحله ۵: شرط دیگری رد شده؛ حذف عضو و تحلیل دوباره لازم نیست.");
                }

                if (result.IsEdition4)
                {
                    // Merges the two edition‑4 direction outcomes before their Rho values are read
                    // below.
                    RedundancyCheck.CombineEdition4(outcomeX, outcomeY);
                }

                result.X = outcomeX;
                result.Y = outcomeY;
                reasons.AddRange(result.X.Reasons);
                reasons.AddRange(result.Y.Reasons);
                result.Limits.AddRange(result.X.Limits);
                result.Limits.AddRange(result.Y.Limits);
                // The direction with the larger rho supplies the critical story and member, and a
                // tie goes to X. Example: ρX = 1.3 and ρY = 1.0 gives X's governing story.
                DirectionOutcome governing = result.X.Rho >= result.Y.Rho ? result.X : result.Y;
                result.CriticalStory = governing.GoverningStory;
                result.CriticalMember = governing.GoverningMember;
                double rhoOut = Math.Max(result.X.Rho, result.Y.Rho);
                try
                {
                    // ویرایش ۴ بندِ ضریبِ سرشكن ندارد
                    bool readjust = !result.IsEdition4 && CminRhoNote.On;
                    bool omegaModel = false;
                    SeismicCases cases = null;
                    double[] rhoNone = null;
                    if (readjust)
                    {
                        cases = SeismicCases.Detect(null, sm);
                        rhoNone = CminRhoNote.ComboRho(sm, cases, out omegaModel);
                    }
                    // Writes each direction's own rho into the combinations, not the overall
                    // maximum.
                    string wroteR = RhoCombos.Apply(ctx, sm, result.X.Rho, result.Y.Rho);
                    ctx.Log("✅ " + wroteR);
                    result.Limits.Add(wroteR);
                    // بند ۳-۹-۱-۲ تبصرهٔ ۲ هم یک استثناست: در مدلِ پایه با Ω0 ضریبِ سرشكن اصلاً به کار نمی‌رود.
                    if (readjust && omegaModel)
                    {
                        result.Limits.Add("ℹ تبصرهٔ ρ ِ بند ۳-۹-۱-۲ اعمال نشد: مدل ترکیبِ Ω0 دارد.");
                    }
                    else if (readjust && rhoNone != null)
                    {
                        try
                        {
                            bool omegaX;
                            // Rereads the combination rho after writing. The calculator supplies
                            // Cmin and Ru for X and Y, which Readjust receives together with the
                            // importance factor.
                            double[] rhoAfter = CminRhoNote.ComboRho(sm, cases, out omegaX);
                            Standard2800Output s = new Standard2800Calculator().Calculate(building.ToInput(10.0, 1.0, 1.0));
                            result.Limits.AddRange(CminRhoNote.Readjust(ctx, sm, cases, rhoNone, rhoAfter, new double[] { s.CminX, s.CminY }, new double[] { s.RuX, s.RuY }, building.ImportanceFactor));
                        }
                        catch (Exception exR)
                        {
                            result.Limits.Add("⚠ تبصرهٔ ρ ِ بند ۳-۹-۱-۲ پس از ρ ِ تازه سنجیده نشد: " + exR.Message + " — C ِ قبلی ماند.");
                        }
                    }
                    // A failed save only logs a warning. Any exception in this block becomes a
                    // limit, and the check itself still counts as successful.
                    if (sm.File.Save("") != 0)
                    {
                        ctx.Log("⚠️ ذخیرهٔ مدل پس از نوشتنِ ρ ناموفق بود.");
                    }
                }
                catch (Exception exW)
                {
                    result.Limits.Add("⚠ ρ در ترکیب‌ها نوشته نشد: " + exW.Message
                        + " — ترکیب‌ها با ρ ِ قبلی (در جهتِ اطمینان) ماندند.");
                }

                // Per-direction report. Shear share is printed as a percent with no decimals, so
                // 0.42 prints as 42. TIR and bay counts appear only when that story has them.
                foreach (DirectionOutcome d in new[] { result.X, result.Y })
                {
                    string axis = AxisExt.Name(d.Axis);
                    report.AppendLine("── امتداد " + axis + ": ρ = " + d.Rho);
                    report.AppendLine("  طبقه‌های مشمول (برش > ۳۵٪ برش پایه): " + string.Join("، ", d.Qualifying));
                    foreach (string s in d.ShearShare.Keys)
                    {
                        TirRow tir;
                        double[] bx;
                        report.AppendLine("  " + s + ": برش/برش پایه = " + (d.ShearShare[s] * 100).ToString("F0") + "٪"
                            + (d.TirBefore.TryGetValue(s, out tir) ? " ، TIR = " + tir.Tir.ToString("F3") + " (" + tir.Case + ")" : "")
                            + (d.Bays.TryGetValue(s, out bx) ? " ، دهانه‌ها " + RedundancyCheck.BaysText(bx[0]) + " / " + RedundancyCheck.BaysText(bx[1]) : ""));
                    }
                    // Only the first five removals are printed. Strengths are stored in N and
                    // shown in kN, so 1,250,000 N prints as 1250.
                    foreach (RemovalResult rr in d.Removals.Take(5))
                    {
                        report.AppendLine("  حذف " + rr.Kind + " " + rr.Element + " (" + rr.ElementStory + ") ← مقاومت طبقه " + rr.AffectedStory
                            + ": " + (rr.V0 / 1e3).ToString("F0") + " → " + (rr.V1 / 1e3).ToString("F0") + " kN ، کاهش " + (rr.Reduction * 100).ToString("F1") + "٪");
                    }
                    foreach (string[] row in d.TorsionRows)
                    {
                        report.AppendLine("  پس از حذف " + row[0] + ": بیشترین TIR = " + row[2] + " در " + row[1] + " (" + row[3] + ")");
                    }
                    foreach (string reason in d.Reasons)
                    {
                        report.AppendLine("  ⇐ " + reason);
                    }
                    report.AppendLine();
                }
                foreach (string msg in result.Limits)
                {
                    report.AppendLine("ℹ️ " + msg);
                }

                result.Success = true;
                result.RhoCoefficient = rhoOut;
                // True only when the governing rho exceeds 1.0, meaning at least one direction
                // failed its checks.
                result.ConditionMet = rhoOut > 1.0;
                result.Message = "ρX=" + result.X.Rho + " , ρY=" + result.Y.Rho;
                result.DurationMinutes = (DateTime.Now - start).TotalMinutes;
                result.ReportFilePath = TextReport.Save(ctx, result, parameters, folder, report);
                ctx.Log("✅ کنترل Rho تکمیل شد — ρX = " + result.X.Rho + " ، ρY = " + result.Y.Rho);
            }
            finally
            {
                // Restores the model's units on every path out of the analysis stage.
                sm.SetPresentUnits(previous);
            }
        }
        catch (Exception ex)
        {
            // Failures in analysis, the save-as, table reading or capacity computation land here,
            // after the units have been restored.
            ctx.Log("❌ خطا در کنترل Rho: " + ex.Message);
            result.Success = false;
            result.Message = "خطا: " + ex.Message;
            result.RhoCoefficient = result.RequiredRho;
            result.DurationMinutes = (DateTime.Now - start).TotalMinutes;
            result.ReportFilePath = TextReport.Save(ctx, result, parameters, folder, report);
        }

        return Finish(result);
    }

    /// <summary>
    /// ظرفیت‌های اسمی در واحدهای SI (نیوتن و میلی‌متر)؛ واحد مدل نباید روی المان‌ها اثر بگذارد.
    /// </summary>
    private static void DumpCapacities(StructureModel m, string folder)
    {
        // The invariant culture keeps a dot as the decimal separator whatever the machine's
        // regional settings. Each row leaves blank the columns that do not apply to its element
        // kind.
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        StringBuilder c = new StringBuilder();
        c.AppendLine("Kind,Name,Story,Section,PBot_N,PTop_N,MnBotX_Nmm,MnTopX_Nmm,MnBotY_Nmm,MnTopY_Nmm,MnNegI_Nmm,MnPosI_Nmm,MnNegJ_Nmm,MnPosJ_Nmm,Vn_N,Issue");
        foreach (ColumnInfo col in m.Columns)
        {
            // The Issue column holds Issue followed by Note, and it is quoted so that commas in
            // the text do not split the cell.
            c.AppendLine(string.Format(inv, "Column,{0},{1},{2},{3:0},{4:0},{5:0},{6:0},{7:0},{8:0},,,,,,\"{9}\"",
                col.Name, col.Story, col.Prop, col.PBot, col.PTop, col.MnBotX, col.MnTopX, col.MnBotY, col.MnTopY,
                col.Issue + col.Note));
        }
        foreach (BeamInfo beam in m.Beams)
        {
            c.AppendLine(string.Format(inv, "Beam,{0},{1},{2},,,,,,,{3:0},{4:0},{5:0},{6:0},,\"{7}\"",
                beam.Name, beam.Story, beam.Prop, beam.MnNegI, beam.MnPosI, beam.MnNegJ, beam.MnPosJ, beam.Issue));
        }
        foreach (PierInfo pier in m.Piers)
        {
            // Wall rows are named panel/pier, and only their shear capacity Vn is filled in.
            foreach (WallPanel wp in pier.Panels)
                c.AppendLine(string.Format(inv, "Wall,{0},{1},{2},,,,,,,,,,,{3:0},\"{4}\"",
                    wp.Name + "/" + pier.Label, pier.Story, wp.Prop, wp.Vn, wp.Issue));
        }
        File.WriteAllText(Path.Combine(folder, "05_capacities.csv"), c.ToString(), Encoding.UTF8);

        StringBuilder s = new StringBuilder();
        s.AppendLine("Story,Height_mm,VX_plus_N,VX_minus_N,VY_plus_N,VY_minus_N,Walls_X_N,Walls_Y_N");
        // Story strengths are taken in both the positive and negative sense of each axis. Wall
        // shear sums are listed separately by axis from the piers on that story.
        StoryMechanism mx = new StoryMechanism(m, Axis.X), my = new StoryMechanism(m, Axis.Y);
        foreach (StoryInfo st in m.Stories)
        {
            s.AppendLine(string.Format(inv, "{0},{1:0},{2:0},{3:0},{4:0},{5:0},{6:0},{7:0}",
                st.Name, st.Height, mx.Strength(st, +1), mx.Strength(st, -1), my.Strength(st, +1), my.Strength(st, -1),
                m.Piers.Where(p => p.Story == st.Name).Sum(p => p.V(Axis.X)),
                m.Piers.Where(p => p.Story == st.Name).Sum(p => p.V(Axis.Y))));
        }
        File.WriteAllText(Path.Combine(folder, "06_story_strength.csv"), s.ToString(), Encoding.UTF8);
    }

    private static ControlResult Finish(RhoResult result)
    {
        // The success flag alone chooses Ok or Failed; the message is passed through either way.
        ControlResult cr = result.Success ? ControlResult.Ok(result.Message) : ControlResult.Failed(result.Message);
        ResultTable table = new ResultTable("دلایل تعیین ضریب", "ردیف", "دلیل");
        // Reasons are numbered from 1, and a null reason becomes an empty cell.
        int i = 1;
        foreach (string reason in result.Reasons)
        {
            table.AddRow(i.ToString(), reason ?? "");
            i++;
        }
        cr.AddTable(table);
        foreach (string msg in result.Limits)
        {
            cr.AddMessage(msg);
        }
        // The roof-story summary, warnings and table are added only when the last roof outcome was
        // actually read.
        RoofStoriesOutcome ro = RoofStories.Last;
        if (ro != null && ro.Read)
        {
            cr.AddMessage(RoofStories.Summary(ro));
            foreach (string w in ro.Warnings) cr.AddMessage(w);
            cr.AddTable(RoofStories.Table(ro));
        }
        cr.Set("Rho", result.RhoCoefficient);
        cr.Set("AnalysesRun", AnalysisCounter.Analyses);
        cr.Set("RequiredRho", result.RequiredRho);
        // A direction that produced no outcome, for example after an early exit, gets no RhoX or
        // RhoY value here.
        if (result.X != null)
        {
            cr.Set("RhoX", result.X.Rho);
        }
        if (result.Y != null)
        {
            cr.Set("RhoY", result.Y.Rho);
        }
        // ویرایش ۴ ردهٔ طراحی لرزه‌ای ندارد.
        if (!result.IsEdition4) cr.Set("SeismicDesignCategory", (int)result.DesignCategory);
        cr.Set("RhoEdition", result.Edition);
        if (result.IsEdition4)
        {
            // در ویرایش ۴ مقدار هر جهت همواره گزارش می‌شود؛ جهتِ فاقدِ نتیجه همان ضریب کلی را می‌گیرد.
            if (result.X == null) cr.Set("RhoX", result.RhoCoefficient);
            if (result.Y == null) cr.Set("RhoY", result.RhoCoefficient);
            cr.Set("RhoExempt", result.Exempt ? 1 : 0);
        }
        if (!string.IsNullOrEmpty(result.CriticalStory)) cr.Set("CriticalStory", result.CriticalStory);
        if (!string.IsNullOrEmpty(result.CriticalMember)) cr.Set("CriticalMember", result.CriticalMember);
        RhoReport.Build(cr, result);
        return cr;
    }
}

/// <summary>
/// خواندن جدول‌های CSV با تشخیص خودکار سربرگ و شماره‌گذاری ستون‌ها.
/// خروجی‌های مختلف ETABS تعداد خطوط توضیح بالای سربرگ و نام ستون‌ها را متفاوت می‌نویسند؛
/// اگر سربرگ پیدا نشود شمارهٔ پیش‌فرض قدیمی به کار می‌رود و گزارش به ستون‌های مبنا اشاره می‌کند.
/// </summary>
public class CsvTable
{
    /// <summary>
    /// Empty when no header was found and the default header line is out of range; columns are then
    /// addressed only by number.
    /// </summary>
    public List<string> Header { get; private set; }
    public List<List<string>> Rows { get; private set; }
    /// <summary>
    /// Each entry has the form "name → index" and is added every time a column lookup misses, so
    /// repeated lookups add duplicates.
    /// </summary>
    public List<string> Fallbacks { get; private set; }

    private CsvTable()
    {
        Header = new List<string>();
        Rows = new List<List<string>>();
        Fallbacks = new List<string>();
    }

    /// <param name="defaultHeaderLine">خط سربرگ اگر تشخیص داده نشد (خارج از محدوده → بدون سربرگ، ستون‌ها با شماره)</param>
    /// <param name="defaultFirstRow">خط شروع داده اگر سربرگ تشخیص داده نشد</param>
    /// <param name="required">نام ستون‌هایی که حضورشان نشانهٔ همین جدول است</param>
    public static CsvTable Load(string path, int defaultHeaderLine, int defaultFirstRow, params string[] required)
    {
        // Reads the whole file into memory; a missing file raises the usual file-system exception
        // to the caller.
        CsvTable table = new CsvTable();
        string[] lines = File.ReadAllLines(path);
        int headerLine = -1;
        for (int i = 0; i < lines.Length && i < 10; i++)
        {
            List<string> cells = Split(lines[i]);
            bool all = true;
            foreach (string name in required)
            {
                if (IndexIn(cells, name) < 0) { all = false; break; }
            }
            if (all) { headerLine = i; break; }
        }
        int firstData;
        // A detected header always has its data starting on the very next line. The caller's
        // defaults apply only when detection fails.
        if (headerLine >= 0)
        {
            firstData = headerLine + 1;
        }
        else
        {
            headerLine = defaultHeaderLine;
            firstData = defaultFirstRow;
        }
        // A negative or too-large default header line leaves Header empty, but the rows are still
        // read from the default first row.
        if (headerLine >= 0 && headerLine < lines.Length)
        {
            table.Header = Split(lines[headerLine]);
        }
        for (int i = firstData; i < lines.Length; i++)
        {
            // Whitespace-only lines are skipped. Other rows are kept untrimmed, and Cell trims
            // them on access.
            if (lines[i].Trim().Length == 0)
            {
                continue;
            }
            table.Rows.Add(Split(lines[i]));
        }
        return table;
    }

    /// <summary>
    /// شماره ستون نام داده‌شده در سربرگ؛ اگر نبود از پیش‌فرضِ قدیمی استفاده و ثبت می‌شود.
    /// </summary>
    public int Column(string name, int fallback)
    {
        // Returns the first matching header cell, or records the miss and returns the caller's
        // fallback index.
        int index = IndexIn(Header, name);
        if (index >= 0)
        {
            return index;
        }
        Fallbacks.Add(name + " → " + fallback);
        return fallback;
    }

    /// <summary>
    /// سلول با شماره ستون (صفر-مبنا)؛ خارج از محدوده → خالی.
    /// </summary>
    public static string Cell(List<string> row, int index)
    {
        // Out-of-range indexes, including negative ones, yield an empty string instead of
        // throwing.
        if (index < 0 || index >= row.Count)
        {
            return "";
        }
        return row[index].Trim();
    }

    public static bool TryNumber(string text, out double value)
    {
        // Tries the invariant culture first, so "1.5" parses anywhere, then the current culture as
        // a second attempt.
        return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, out value);
    }

    public static void LogFallbacks(ControlContext ctx, CsvTable table)
    {
        // Logs nothing when every column was found by name.
        if (table.Fallbacks.Count == 0)
        {
            return;
        }
        ctx.Log("⚠️ این ستون‌ها در سربرگ پیدا نشدند و با شمارهٔ قدیمی خوانده شدند: "
            + string.Join("، ", table.Fallbacks.ToArray()) + " — سربرگ: " + table.HeaderText());
    }

    public string HeaderText()
    {
        return string.Join(",", Header.ToArray());
    }

    private static int IndexIn(List<string> cells, string name)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            // Both sides are trimmed, so " Story " in a header matches "Story".
            if (string.Equals(cells[i].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Splits on commas outside quotes and drops the enclosing quotes. A doubled quote inside
    /// quotes becomes one quote, so a,"b,""c""" yields a and b,"c". The result always has at least
    /// one cell: an empty line gives one empty cell, and a trailing comma adds an empty last cell.
    /// </summary>
    public static List<string> Split(string line)
    {
        List<string> cells = new List<string>();
        StringBuilder sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // Adds the final cell, which has no comma after it.
        cells.Add(sb.ToString());
        return cells;
    }
}
