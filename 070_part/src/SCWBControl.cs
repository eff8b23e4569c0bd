using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل Strong Column - Weak Beam (SCWB)
///
/// قواعد:
/// 1. فقط قاب خمشی ویژه
/// 2. تنظیم Framing Type به Sway Special و اجرای تحلیل و طراحی
/// 3. بررسی ستون‌های مشکل‌دار از Joint Design Summary
/// 4. نادیده گرفتن ستون‌های داخل دیوار و ستون‌های مشمول بندهای ۹-۲۰-۶-۴-۴ و ۹-۲۰-۶-۴-۵
/// 5. ارتقای پله‌ای مقطع ستون‌ها تا رفع نیاز، یا مفصلی کردن
/// 6. ذخیره گزارش و فایل ETABS در پوشهٔ خروجی
/// </summary>
public class SCWBControl : IControl
{
    /// <summary>
    /// Any exception below is caught and turned into a failed result. Finish builds the output on
    /// every path.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var settings = SCWBSettings.FromForm(ctx);
        var response = new SCWBCheckResponse { Success = false };
        var startTime = DateTime.Now;

        // خروجی(های) کنترل در زیر مسیر اصلی ذخیره می‌شوند
        string workingDirectory = ctx.OutputFolder;

        try
        {
            ctx.Log("کنترل Strong Column - Weak Beam (SCWB)");

            // کنترلِ خمشیِ ویژه طبق مبحث ۹ الزامیِ سیستم‌های سازه‌ای دیگر (قاب خمشی متوسط،
            // دوگانهٔ ویژه، …) نیست. اگر سیستم عمومی این‌ها را هم می‌فرستد، سازه اصلاً خمشی
            // ویژه نیست و تبدیل خودکار به Sway Special نامناسب است.
            string sysX = (ctx.GetText("LateralSystemX", "") ?? "").Trim();
            string sysY = (ctx.GetText("LateralSystemY", "") ?? "").Trim();
            // When both system texts are empty the check runs. It is skipped only when some system
            // is given and neither direction names a special moment frame.
            if (sysX.Length > 0 || sysY.Length > 0)
            {
                bool specialMoment = sysX.Contains("قاب خمشی ویژه") || sysY.Contains("قاب خمشی ویژه")
                    || sysX.Contains("قاب خمشی بتنی ویژه") || sysY.Contains("قاب خمشی بتنی ویژه");
                if (!specialMoment)
                {
                    ctx.Log($"ℹ️ سیستم سازه‌ای قاب خمشی ویژه نیست ({sysX} / {sysY}) — کنترل SCWB طبق مبحث ۹ الزامی نیست و بدون تغییر Framing Type رد شد.");
                    // This return comes before any change to the model, so the framing type stays
                    // as it was.
                    return ControlResult.Ok(
                        "سیستم قاب خمشی ویژه نیست؛ کنترل ستون قوی/تیر ضعیف (SCWB) طبق مبحث ۹ الزامی نیست و اعمال نشد.");
                }
            }

            ctx.Log($"📊 حد مجاز B/C Ratio: {settings.BCRatioLimit}");
            ctx.Log($"🔧 ترکیب بار PUSH: {settings.PushLoadComboName}");
            ctx.Log($"💪 مقاومت بتن f'c: {settings.ConcreteStrength} MPa");
            ctx.Log($"🔁 حداکثر تکرار: {settings.MaxIterations}");

            var SapModel = (cSapModel)ctx.Etabs.SapModel;
            // نتایج وقتی قابل بازخواناند که همهٔ حالت‌های بار انتخاب شده باشند.
            LoadCaseSelection.SelectAllForOutput(ctx, SapModel);

            // مرحله 1: مقداردهی سیستم استخراج سکشن
            ctx.Log("📦 مرحله 1: مقداردهی سیستم استخراج سکشن...");
            var sectionInfo = new SectionInfoExtractor(ctx, SapModel, workingDirectory);
            ctx.Log($"✅ سیستم استخراج سکشن آماده شد");

            // مرحله 2: تنظیم Framing Type به Sway Special
            ctx.Log("⚙️ مرحله 2: تنظیم Framing Type = Sway Special...");
            // This must come before DesignRun.Run, because the B/C ratios read afterwards come
            // from that design.
            FramingType.SetSwaySpecial(ctx, SapModel, sectionInfo);

            // مرحله 3: اضافه کردن ترکیب بار PUSH به طراحی
            ctx.Log("🔧 مرحله 3: اضافه کردن ترکیب بار PUSH به طراحی...");
            ctx.Log($"ℹ️ نیروی محوری از ترکیبِ '{settings.PushLoadComboName}' اگر در مدل باشد، وگرنه بیشینهٔ همهٔ ترکیب‌های طراحیِ بتن (AxialForces.cs)");

            // مرحله 4: اجرای تحلیل و طراحی
            ctx.Log("🔄 مرحله 4: اجرای تحلیل و طراحی...");
            DesignRun.Run(ctx, SapModel);

            // مرحله 5: شناسایی طبقات
            ctx.Log("🏢 مرحله 5: شناسایی طبقات...");
            var storyInfo = StoryList.Load(ctx, SapModel);

            // مرحله 6: محاسبه ستون‌های مشکل‌دار
            ctx.Log("📊 مرحله 6: دریافت نتایج Joint Design Summary...");
            var problematicColumns = JointDesignSummary.GetProblematicColumns(
                ctx, SapModel, workingDirectory, settings);
            response.TotalProblematic = problematicColumns.Count;

            // With no failing column the method returns early, so neither the text report nor the
            // model file is saved.
            if (problematicColumns.Count == 0)
            {
                ctx.Log("✅ همه ستون‌ها جوابگو هستند - نیازی به ارتقا نیست");
                response.Success = true;
                response.Message = "همه ستون‌ها در محدوده مجاز هستند";
                response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
                return Finish(response, settings);
            }

            ctx.Log($"⚠️ تعداد ستون‌های مشکل‌دار: {problematicColumns.Count}");

            // مرحله 7: دریافت مختصات ستون‌ها
            ctx.Log("📍 مرحله 7: بارگذاری مختصات ستون‌ها...");
            var columnCoordinates = ColumnGeometry.Load(ctx, SapModel, workingDirectory);

            // مرحله 8: دریافت نیروهای محوری
            ctx.Log("💪 مرحله 8: بارگذاری نیروهای محوری از PUSH...");
            var axialForces = AxialForces.Load(ctx, SapModel, workingDirectory, settings);

            // مرحله 8.5: Export تمام خروجی‌ها به CSV برای بررسی
            ctx.Log("📊 مرحله 8.5: Export تمام خروجی‌ها به CSV...");
            DebugExport.Run(ctx, SapModel, workingDirectory);

            // مرحله 9: پردازش ستون‌های مشکل‌دار
            ctx.Log("🔨 مرحله 9: پردازش و ارتقای ستون‌ها...");
            // ProcessColumns sets response.Remaining. Finish turns a positive count into a failed
            // result even when Success is true.
            ProcessColumns(ctx, SapModel, workingDirectory, settings, sectionInfo,
                columnCoordinates, axialForces, storyInfo.TopStory, problematicColumns, response);

            // مرحله 10: ذخیره گزارش نهایی
            ctx.Log("💾 مرحله 10: ذخیره گزارش نهایی...");
            response.ReportFilePath = TextReport.Save(ctx, workingDirectory, response, settings, startTime);

            // مرحله 11: ذخیره فایل ETABS
            ctx.Log("💾 مرحله 11: ذخیره فایل ETABS...");
            // The fixed name means repeated runs into the same folder write to the same file.
            string etabsFile = System.IO.Path.Combine(workingDirectory, "Model_SCWB.edb");
            int saveResult = SapModel.File.Save(etabsFile);
            // A failed save is only logged, and the run is still marked successful.
            if (saveResult == 0)
            {
                ctx.Log($"✅ فایل ETABS ذخیره شد: {etabsFile}");
            }
            else
            {
                ctx.Log($"⚠️ خطا در ذخیره فایل ETABS: کد {saveResult}");
            }

            response.Success = true;
            response.Message = "کنترل با موفقیت انجام شد";
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;

            ctx.Log($"✅ کنترل با موفقیت انجام شد");
            ctx.Log($"⏱️ مدت زمان: {response.DurationMinutes:F2} دقیقه");
            ctx.Log($"📊 تعداد ارتقا: {response.TotalUpgraded}");
            ctx.Log($"⏭️ تعداد Ignore: {response.TotalIgnored}");
        }
        catch (Exception ex)
        {
            ctx.Log($"❌ خطای کلی: {ex.Message}");
            response.Success = false;
            response.Message = ex.Message;
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
        }

        return Finish(response, settings);
    }

    /// <summary>
    /// ستون‌های معاف را جدا می‌کند و بقیه را برای ارتقا به ColumnUpgrade می‌سپارد.
    /// </summary>
    private static void ProcessColumns(
        ControlContext ctx,
        cSapModel sap,
        string workingDirectory,
        SCWBSettings settings,
        SectionInfoExtractor sections,
        Dictionary<string, ColumnCoordinate> coordinates,
        Dictionary<string, double> axialForces,
        string topStory,
        List<ProblematicColumn> columns,
        SCWBCheckResponse response)
    {
        ctx.Log($"🔨 شروع پردازش {columns.Count} ستون مشکل‌دار...");
        // The set is case-insensitive. It is passed to Batch so that exempt columns stay excluded
        // after every redesign.
        var ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (InWallColumns.On(ctx))
        {
            // معاف: ستون‌های داخلِ دیوار.
            var inWall = InWallColumns.Find(ctx, sap);
            foreach (var hit in columns.Where(c => inWall.ContainsKey(c.UniqueName)).ToList())
            {
                string note = InWallColumns.Note(inWall[hit.UniqueName]);
                ctx.Log($"   ⏭️  IGNORE {hit.Label}/{hit.Story} (B/C {Math.Max(hit.BCMajorRatio, hit.BCMinorRatio):F2}): {note}");
                response.TotalIgnored++;
                response.IgnoredColumns.Add(new ColumnIgnoreInfo {
                    UniqueName = hit.UniqueName, Story = hit.Story, Reason = note });
                ignored.Add(hit.UniqueName);
            }
            // All in-wall frames are added, not only the failing ones. An in-wall column that
            // starts failing after a redesign is therefore skipped as well.
            foreach (string key in inWall.Keys) ignored.Add(key);
            columns = columns.Where(c => !inWall.ContainsKey(c.UniqueName)).ToList();
        }
        else
        {
            ctx.Log("ℹ معافیتِ ستونِ داخلِ دیوار خاموش (InWallExempt / PACK_INWALL=0)");
        }
        var rules = new IgnoreRules(settings, coordinates, axialForces, sections, topStory, columns);
        // f'c هر مقطع از کاتالوگ خوانده می‌شود و عدد فرم فقط فالبک است —
        // بند ۹-۲۰-۶-۴-۵ باید f'c واقعی را ببیند.
        var fcCatalog = new Dictionary<string, SizingSection>(StringComparer.OrdinalIgnoreCase);
        // The catalog is read in N and mm so that Fc comes in MPa. If reading fails, the catalog
        // stays empty and SectionFc gives NaN for every section.
        try { sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C); fcCatalog = ColumnSizing.Catalog(sap); }
        catch (Exception ex) { ctx.Log($"⚠ f'c ِ مقطع‌ها خوانده نشد ({ex.Message}) — عددِ فرم به کار می‌رود"); }
        rules.SectionFc = s => s != null && fcCatalog.TryGetValue(s, out var sec) ? sec.Fc : double.NaN;

        var toUpgrade = new List<ProblematicColumn>();
        foreach (var column in columns)
        {
            ctx.Log($"━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            ctx.Log($"🔍 بررسی ستون: {column.UniqueName}");
            ctx.Log($"   📍 طبقه: {column.Story}");
            ctx.Log($"   📊 BC Major: {column.BCMajorRatio:F3} | BC Minor: {column.BCMinorRatio:F3}");

            // The four-column rule is tested before the low-axial rule, so a column that meets
            // both is recorded once, under the first.
            if (rules.ByFourColumnRule(column))
            {
                ctx.Log("   ⏭️  IGNORE: بند ۹-۲۰-۶-۴-۴ (از هر ۴ ستونِ قاب یکی) — باید ۹-۲۰-۶-۴-۶ را داشته باشد");
                response.TotalIgnored++;
                response.IgnoredColumns.Add(new ColumnIgnoreInfo {
                    UniqueName = column.UniqueName, Story = column.Story,
                    Reason = "بند ۹-۲۰-۶-۴-۴ (از هر ۴ ستونِ قاب یکی) — باید ۹-۲۰-۶-۴-۶ را داشته باشد" });
                ignored.Add(column.UniqueName);
                continue;
            }

            if (rules.ByLowAxialForce(ctx, column))
            {
                ctx.Log("   ⏭️  IGNORE: بند ۹-۲۰-۶-۴-۵ (P < 0.1·Ag·f'c) — باید ۹-۲۰-۶-۴-۶ را داشته باشد");
                response.TotalIgnored++;
                response.IgnoredColumns.Add(new ColumnIgnoreInfo {
                    UniqueName = column.UniqueName, Story = column.Story,
                    Reason = "بند ۹-۲۰-۶-۴-۵ (P < 0.1·Ag·f'c) — باید ۹-۲۰-۶-۴-۶ را داشته باشد" });
                ignored.Add(column.UniqueName);
                continue;
            }

            toUpgrade.Add(column);
        }

        response.Remaining = ColumnUpgrade.Batch(
            ctx, sap, workingDirectory, settings, toUpgrade, ignored, response);
    }

    /// <summary>
    /// نتیجهٔ کنترل را با جدول‌های ستون‌های ارتقا یافته و نادیده‌گرفته‌شده و آمار می‌سازد.
    /// </summary>
    private static ControlResult Finish(SCWBCheckResponse response, SCWBSettings settings) {
        var result = response.Success ? ControlResult.Ok(response.Message) : ControlResult.Failed(response.Message);
        var up = new ResultTable("ستون‌های ارتقا یافته", new[] {"ردیف","ستون","طبقه","سکشن قدیم","سکشن جدید","تکرار"});
        // Null fields show as a dash, and the label falls back to the unique name.
        int i=1; foreach (var c in response.UpgradedColumns) { up.AddRow(new object[] {i++.ToString(),c.Label??c.UniqueName??"—",c.Story??"—",c.OldSection??"—",c.NewSection??"—",c.Iteration.ToString()}); }
        result.AddTable(up);
        if (response.IgnoredColumns.Count > 0) {
            var ig = new ResultTable("ستون‌های نادیده‌گرفته‌شده", new[] {"ردیف","ستون","طبقه","دلیل"});
            i=1; foreach (var c in response.IgnoredColumns) ig.AddRow(new object[] {i++.ToString(),c.UniqueName??"—",c.Story??"—",c.Reason??"—"});
            result.AddTable(ig);
        }
        result.Set("TotalProblematic", response.TotalProblematic);
        result.Set("TotalUpgraded", response.TotalUpgraded);
        result.Set("TotalIgnored", response.TotalIgnored);
        result.Set("TotalArticulated", response.TotalArticulated);
        result.Set("AnalysesRun", DesignRun.Analyses);
        // Success در پاسخ یعنی «کنترل تمام شد»؛ ستون‌های باقیمانده نباید
        // بی‌سروصدا نتیجه را قبول علامت بزنند.
        if (response.Success && response.Remaining > 0) { result.Passed = false; result.Summary = $"{response.Remaining} ستون هنوز B/C بیش از حد دارد"; result.Set("Status", "fail"); }
        // At most 20 chain failures become messages, and the rest are counted in one line. For
        // example, 27 failures give 20 messages plus "… و 7".
        for (int j=0; j < response.ChainFailures.Count && j < 20; j++) result.AddMessage("⚠ " + response.ChainFailures[j]);
        if (response.ChainFailures.Count > 20) result.AddMessage($"… و {response.ChainFailures.Count-20} ستونِ دیگر (لاگ)");
        SCWBReport.Build(result, response, settings);
        return result;
    }
}
