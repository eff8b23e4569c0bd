/*
 * Runs one step of a project's chain and records what it produced. RunStepAsync sends the step
 * either to RunBookletAsync or to RunPackAsync, turns any thrown exception or cancellation into a
 * failed StepOutcome, and on success stores a StepRecord in ProjectState, rebuilds the combined
 * report and saves the project. RunPackAsync prepares the input model, optionally tries the
 * FastEngine for the design step, runs the pack through PackRunner, then scores its steps and
 * picks the model for the next step. The static PluginRunner.CancelRequested flag is cleared at
 * the start of each step and read after it, so steps must run one at a time. Every user message
 * goes through Say, which appends it to run.log and raises Log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using ETABS.Reporting.Booklet;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    /// <summary>
    /// Result of a FastEngine run: a non-null Model means the engine produced a model; otherwise
    /// Reason says why not, and Cancelled stops the step.
    /// </summary>
    public class EngineResult
    {
        public string Model;
        public string Reason;
        public bool Cancelled;
    }

    public class ChainRunner
    {
        readonly ProjectState _project;
        readonly SettingsModel _settings;
        /// <summary>هر پیام = یک خط برای کاربر</summary>
        public event Action<string> Log;
        /// <summary>پیشرفتِ داخلیِ یک قدم: index, total, متن</summary>
        public event Action<int, int, string> Progress;
        /// <summary>مرحلهٔ موتور طراحی سریع و یادداشتِ آن</summary>
        public event Action<int, string> EnginePhase;
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null delegate to invoke.
        /// </summary>
        void RaisePhase(int i, string note) { var h = EnginePhase; if (h != null) h(i, note); }
        /// <summary>شناسهٔ اجرا</summary>
        public string RunId = Guid.NewGuid().ToString("N").Substring(0, 12);

        public ChainRunner(ProjectState project, SettingsModel settings)
        {
            _project = project;
            _settings = settings;
        }

        /// <summary>یک مرحله. هر خطای پیش‌بینی‌نشده هم به‌صورت نتیجهٔ ناموفق برگردانده می‌شود.</summary>
        public async Task<StepOutcome> RunStepAsync(ChainStep step)
        {
            // Cleared here so a cancel from an earlier step is not read as a cancel of this one.
            PluginRunner.CancelRequested = false;
            // پنجرهٔ پنهانِ بازمانده از انتخاب طبقه اینجا بسته می‌شود
            try { EtabsSessionCache.CloseCurrent(); } catch (Exception ex) { AppLog.Write("pick close: " + ex.Message); }
            // Timing stops before the automatic combined report is built, so Minutes and the
            // pack_end seconds cover only the step itself.
            var watch = Stopwatch.StartNew();
            Say("");
            Say("════════ " + step.Title + " ════════");
            // No outcome is passed, so Event leaves Seconds, Success and ErrorCode unset for the
            // start event.
            AppServices.Usage.Track(Event("pack_start", step, null, 0));

            StepOutcome outcome;

            try
            {
                outcome = step.IsBooklet
                    ? await RunBookletAsync(step)
                    : await RunPackAsync(step);
            }
            catch (Exception ex)
            {
                AppLog.Write("step " + step.PackId + ": " + ex);
                outcome = new StepOutcome
                {
                    Ok = false,
                    ErrorCode = "exception",
                    Headline = "این مرحله کامل نشد: " + ex.Message
                };
            }

            // A cancel requested during the step overrides even a successful outcome, so the
            // success branch below is skipped and LastProblem is set instead.
            if (PluginRunner.CancelRequested)
            {
                outcome.Ok = false;
                outcome.Cancelled = true;
            }

            watch.Stop();

            if (outcome.Ok && outcome.Record != null)
            {
                // Rounded to one decimal place; for example 95 seconds is 1.583 minutes, which is
                // stored as 1.6.
                outcome.Record.Minutes = Math.Round(watch.Elapsed.TotalMinutes, 1);
                outcome.Record.FinishedAt = DateTime.Now;

                // دفترچه و نسخهٔ ذخیره‌شده، پس از این قدم دوباره ساخته می‌شوند
                var word = _project.BookletWord;
                var pdf = _project.BookletPdf;
                // The booklet paths are read before ResetFrom and put back only when the step is
                // the booklet itself; after a pack step they keep whatever ResetFrom leaves, until
                // the auto report below may replace them.
                _project.ResetFrom(step.Index);
                if (step.IsBooklet)
                {
                    _project.BookletWord = word;
                    _project.BookletPdf = pdf;
                }

                // The record is added after the reset, so it stays in Done and its folder can feed
                // the report built next.
                _project.Done.Add(outcome.Record);
                _project.LastProblem = null;

                // گزارش جامعِ بسته‌ها: اگر نتایج در پوشهٔ همین پروژه مانده‌اند،
                // خودکار یک PDF/Word جامع ساخته می‌شود
                if (!step.IsBooklet)
                {
                    // Output folders of completed steps with Index below 5 whose folder still
                    // exists, in step order, with case-insensitive duplicates removed.
                    var foldersNow = _project.Done
                        .Where(d => d.Index < 5 && !string.IsNullOrWhiteSpace(d.OutputFolder)
                                    && Directory.Exists(d.OutputFolder))
                        .OrderBy(d => d.Index).Select(d => d.OutputFolder)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (foldersNow.Count > 0)
                    {
                        try
                        {
                            Say("در حال آماده‌سازی گزارش جامع PDF برای کنترل‌های انجام‌شده…");
                            // The progress callback throws its messages away, so the user sees
                            // only the start line and the success line.
                            var bo = await BookletAction.RunAsync(foldersNow, _ => { });
                            if (bo != null)
                            {
                                if (!string.IsNullOrWhiteSpace(bo.WordPath) && File.Exists(bo.WordPath))
                                    _project.BookletWord = bo.WordPath;
                                if (!string.IsNullOrWhiteSpace(bo.PdfPath) && File.Exists(bo.PdfPath))
                                {
                                    _project.BookletPdf = bo.PdfPath;
                                    Say("✔ گزارش جامع PDF آماده شد.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed combined report is only logged; the step still counts as
                            // successful.
                            AppLog.Write("auto pack report: " + ex);
                        }
                    }
                }

                MainOutputs.Collect(_project, Say);
            }
            else
            {
                // Title plus a stopped or incomplete suffix, chosen by the Cancelled flag.
                _project.LastProblem = step.Title + (outcome.Cancelled ? " — متوقف شد" : " — کامل نشد");
            }

            // Saving happens on both success and failure; a save error is only logged so the
            // outcome still returns.
            try { _project.Save(); }
            catch (Exception ex) { AppLog.Write("save state: " + ex.Message); }

            // The cast drops the fraction, so 95.8 seconds is reported as 95.
            AppServices.Usage.Track(Event("pack_end", step, outcome, (int)watch.Elapsed.TotalSeconds));

            return outcome;
        }

        /// <summary>
        /// پوشه و مقادیرِ خروجیِ قدمِ پی برای قدم‌های بعد. فایل‌های مفقود نادیده گرفته می‌شوند.
        /// </summary>
        Dictionary<string, object> FoundationCarry(int index)
        {
            // Only steps after the foundation step (index 3) receive its output, and only when
            // step 3 has a record whose folder still exists.
            if (index <= 3) return null;
            // خروجیِ قدمِ پی
            var des = _project.Record(3);
            if (des == null || string.IsNullOrWhiteSpace(des.OutputFolder)
                || !Directory.Exists(des.OutputFolder)) return null;
            // Lookups are case-insensitive; the run folder is always present, so even a failed
            // read below returns at least this key.
            var c = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "FoundationRunFolder", des.OutputFolder } };
            try
            {
                string vals = Path.Combine(des.OutputFolder, "_pack_values.json");
                if (File.Exists(vals))
                {
                    var d = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(vals, Encoding.UTF8));
                    if (d != null)
                    {
                        // Only these keys are copied; the two path keys are also dropped when the
                        // file they name no longer exists.
                        var keepStr = new[] { "SafeModelPath", "PunchingCsv",
                            "FoundationDepthMm", "FoundationThicknessMm", "FoundationType" };
                        foreach (string k in keepStr)
                        {
                            object val;
                            if (!d.TryGetValue(k, out val) || val == null) continue;
                            string fp = Convert.ToString(val, CultureInfo.InvariantCulture);
                            if ((k == "SafeModelPath" || k == "PunchingCsv") && !File.Exists(fp)) continue;
                            c[k] = val;
                        }
                    }
                }
                // When the values file did not supply a usable model path, the most recently
                // written *-FND.FDB file in the folder is used instead.
                if (!c.ContainsKey("SafeModelPath"))
                {
                    // آخرین فایلِ پیِ پوشهٔ خروجی
                    var edbs = Directory.GetFiles(des.OutputFolder, "*-FND.FDB")
                              .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                    if (edbs != null) c["SafeModelPath"] = edbs;
                }
            }
            catch (Exception ex) { AppLog.Write("foundation carry: " + ex.Message); }
            return c;
        }

        async Task<StepOutcome> RunPackAsync(ChainStep step)
        {
            var pack = _settings.Pack(step.PackId);
            if (pack == null)
                return new StepOutcome { Ok = false, ErrorCode = "missing_pack",
                    Headline = "بخشی از برنامه پیدا نشد (" + step.Short + "). برنامه را دوباره نصب کنید." };

            var input = _project.InputModelFor(step.Index);
            // قالبِ خودِ کاربر: اگر فایلش پاک شده باشد همین‌جا با پیامِ عملی جواب می‌دهد.
            if (step.Index == 0 && _project.HasUserTemplate && !File.Exists(input))
                return new StepOutcome { Ok = false, ErrorCode = "no_template",
                    Headline = "قالب ایتبس این پروژه پیدا نشد. در «تنظیمات» ← «قالب ایتبس» آن را دوباره انتخاب کنید یا به قالب برنامه برگردید." };

            if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
                return new StepOutcome { Ok = false, ErrorCode = "no_model",
                    Headline = "مدل مرحلهٔ قبل پیدا نشد. مرحلهٔ قبل را دوباره اجرا کنید." };

            // قدیمی تر از 21 → اولِ کار معادلِ «باز کردن ایتبس و ذخیره» را انجام بده.
            EtabsModelVersionInfo vinfo = EtabsModelVersion.Inspect(input);
            if (vinfo.NeedsRebuild)
            {
                // A separate local is used so the converter lambda reads a value that later
                // assignments to input do not touch.
                string srcInput = input;
                string cacheDir = Path.Combine(AppPaths.Data, "converted21");
                Etabs21ConvertResult conv = await Task.Run(() =>
                    Etabs21ModelConverter.EnsureCleanEtabs21(
                        srcInput, cacheDir, msg => Say(msg), null, false));
                if (conv != null && conv.Ok && !string.IsNullOrWhiteSpace(conv.ModelPath) && File.Exists(conv.ModelPath))
                    input = conv.ModelPath;
                else if (vinfo.IsTextModel)
                    return new StepOutcome { Ok = false, ErrorCode = "convert_failed",
                        Headline = "آماده‌سازی فایل متنی پروژه ناموفق بود: " + (conv != null ? conv.Message : "") };
            }
            ProjectSession.SetOriginalModel(input);

            var form = _settings.ValuesFor(pack, _project);
            // خروجیِ قدمِ پی برای قدم‌های بعد
            var foundationCarryFolder = FoundationCarry(step.Index);
            if (foundationCarryFolder != null)
            {
                // The carried foundation values go into the form as one nested dictionary under
                // "__carry".
                form["__carry"] = foundationCarryFolder;
                Say("پیِ همین پروژه: " + foundationCarryFolder["FoundationRunFolder"]);
            }
            Say("مدل ورودی: " + input);
            if (step.Index == 0 && _project.HasUserTemplate)
                Say("قالب ایتبس خودِ کاربر: " + _project.UserTemplateName +
                    " — مقطع‌ها و مصالح از همین فایل؛ ترکیب‌های بار طبق آیین‌نامه جایگزین می‌شوند.");
            if (_project.Fast)
                Say("⚡ شروع سریع — دورِ آخرِ طراحی با روشِ کامل کنترل می‌شود.");

            string engineModel = null;
            // The fast engine is tried only for the design step (index 2), and only when it is
            // enabled and the project is in fast mode.
            if (FastEngine.Enabled && _project.Fast && step.Index == 2)
            {
                var engine = new FastEngine(Path.Combine(_project.Folder, "engine"), Say);
                engine.Phase += i => RaisePhase(i, null);
                EngineResult er;
                // An engine exception becomes a result with only Reason set; because its Model is
                // null, the step continues on the normal pack path.
                try { er = await engine.RunAsync(input, form); }
                catch (Exception ex) { AppLog.Write("engine: " + ex); er = new EngineResult { Reason = ex.Message }; }
                // The early return carries no Record, so RunStepAsync treats the step as stopped
                // and sets LastProblem.
                if (er.Cancelled || PluginRunner.CancelRequested)
                    // لغوِ «شروع سریع» نباید با مسیرِ کامل ادامه دهد
                    return new StepOutcome { Ok = false, Cancelled = true };

                if (er.Model != null)
                {
                    // موتور آمده — همین مدل به کنترل‌های موردنیازِ بسته داده می‌شود
                    input = er.Model;
                    engineModel = er.Model;
                    ProjectSession.SetOriginalModel(input);
                    RaisePhase(3, null);
                }
                else
                {
                    // موتور به نتیجه نرسید: مسیرِ کامل همیشه هست تا کاربر پاسخ بگیرد
                    Say("موتور به نتیجه نرسید (" + er.Reason + ") — طراحی با «شروع سریع» ِ قبلی ادامه می‌یابد.");
                    RaisePhase(0, "طراحی سریع این بار به نتیجه نرسید؛ طراحی با روش سریع قبلی ادامه می‌یابد. نتیجهٔ نهایی همان کنترل کامل است.");
                }
            }

            // Progress is read again on each call, so subscribers added after this point still
            // receive updates.
            Action<int, int, string> onStep = (i, n, t) => { var h = Progress; if (h != null) h(i, n, t); };

            PackRunResult result = _project.Fast
                ? await PackRunner.RunAsync(pack, Say, onStep, form, true)
                : await PackRunner.RunAsync(pack, Say, onStep, form, false);

            var outcome = new StepOutcome();
            // Superseded steps are ignored completely. Not-applicable steps are listed but left
            // out of the total. For example, 5 steps with 1 superseded and 1 not applicable give a
            // total of 3.
            outcome.NotApplicable = result.Steps
                .Where(s => !s.Superseded && s.NotApplicable)
                .Select(s => Issue(s)).Distinct().ToList();
            var steps = result.Steps.Where(s => !s.Superseded && !s.NotApplicable).ToList();
            var total = steps.Count;
            var passed = steps.Count(s => s.Passed);
            // Only steps that ran and failed are listed. A step that never ran still counts in
            // total but not in passed; for example, 3 steps with 2 passed and 1 not run gives 2 of
            // 3 with an empty NotPassed.
            outcome.NotPassed = steps.Where(s => s.Ran && !s.Passed)
                .Select(s => Issue(s)).Distinct().ToList();

            // The step fails if the runner reports failure, or if it stopped with some counted
            // step left unrun. The headline is the summary's first line, and the error code is
            // classified from the same summary.
            if (!result.Ok ||
                (result.Stopped && steps.Any(s => !s.Ran)))
            {
                outcome.Ok = false;
                outcome.Headline = FirstLine(result.Summary) ?? "این مرحله کامل نشد.";
                outcome.ErrorCode = ETABS.Core.Services.EtabsErrorText
                    .Classify(result.Summary);
                return outcome;
            }

            // مدل بعدی را معین می‌کنیم (مدل ورودی مرحلهٔ بعد)
            var model = ModelAfter(result, input, step);
            if (engineModel != null && (model == null || !File.Exists(model)))
                model = engineModel;

            // تحلیل باید یک مدل بسازد؛ طراحی و پی روی همان مدل کار می‌کنند
            if (step.Index <= 2 && (model == null || !File.Exists(model)))
            {
                outcome.Ok = false;
                outcome.Headline = "اجرا به پایان رسید، اما مدل خروجی پیدا نشد. پوشهٔ خروجی را بررسی کنید: " + (result.OutputFolder ?? "—");
                return outcome;
            }

            outcome.Ok = true;
            outcome.Record = new ProjectState.StepRecord
            {
                Index = step.Index,
                PackId = step.PackId,
                AllPassed = outcome.NotPassed.Count == 0,
                Passed = passed,
                Total = total,
                NotApplicable = outcome.NotApplicable,
                OutputFolder = result.OutputFolder,
                Model = model,
                Summary = result.Summary
            };
            outcome.Headline = Headline(step, passed, total);

            // For step 0 the headline comes from the model counts in the summary; when the summary
            // does not match, the score headline is kept.
            if (step.Index == 0)
            {
                // مدلِ ساخته‌شده را در یک جملهٔ ساده می‌گوییم تا کاربر بداند پایه چیست
                outcome.Headline = ModelHeadline(result.Summary) ?? outcome.Headline;
            }
            else if (outcome.NotApplicable.Count > 0)
            {
                // For example, two not-applicable checks append a sentence that starts with "۲".
                outcome.Headline = outcome.Headline + " " + Num(outcome.NotApplicable.Count) + " کنترل برای این سازه موضوعیت نداشت.";
            }

            return outcome;
        }

        // -------------------------------------------------------------

        static string ModelAfter(PackRunResult result, string input, ChainStep step)
        {
            // Models are tried in this order: the runner's final model, a different model open in
            // ETABS, then the newest EDB file in the output folder. Steps 3 and above skip all of
            // these and pass their input through.
            if (step.Index >= 3) return input;     // پی و دفترچه همان مدلِ طراحی را می‌گیرند

            if (!string.IsNullOrWhiteSpace(result.FinalModel) && File.Exists(result.FinalModel))
                return result.FinalModel;

            // مدلِ فعلی در ایتبس، اگر با ورودی فرق دارد
            var cur = ProjectSession.CurrentModelPath;
            // Full paths are compared case-insensitively, so the input itself, named in another
            // form, is not mistaken for a new model.
            if (!string.IsNullOrWhiteSpace(cur) && File.Exists(cur) &&
                !string.Equals(Path.GetFullPath(cur), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase))
                return cur;

            // آخرین فایلِ EDB در پوشهٔ خروجی
            if (!string.IsNullOrWhiteSpace(result.OutputFolder) && Directory.Exists(result.OutputFolder))
            {
                // Only the top level of the output folder is searched; ties in write time go to
                // whichever file sorts first.
                var edbs = Directory.GetFiles(result.OutputFolder, "*.EDB", SearchOption.TopDirectoryOnly)
                             .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (edbs != null) return edbs;
            }

            return null;
        }

        string Headline(ChainStep step, int passed, int total)
        {
            // When the total is zero the score part is empty. In that case passed equals total, so
            // steps 1 and 2 show their all-passed text.
            var part = total > 0 ? " " + Num(passed) + " کنترل از " + Num(total) + " قبول شد." : "";
            switch (step.Index)
            {
                case 0: return "مدل در ایتبس ساخته شد.";
                case 1: return passed == total
                    ? "دورهٔ تناوب، Aj و ρ کنترل شد و همه قبول شد."
                    : "دورهٔ تناوب، Aj و ρ کنترل شد." + part;
                case 2: return passed == total
                    ? "طراحی به پایان رسید و همهٔ کنترل‌ها قبول شد."
                    : "طراحی به پایان رسید." + part;
                case 3: return "پی و دیوار حائل طراحی شد." + part;
                case 4: return "نقشه‌های اجرایی در اتوکد کشیده شد." + part;
                // Indices above 4 fall through to the booklet text.
                default: return "دفترچهٔ محاسبات آماده است.";
            }
        }

        /// <summary>«مدل ۱۵ ترازی در ایتبس ساخته شد: ۱۱۱ ستون، ۱۱۵ تیر.»</summary>
        static string ModelHeadline(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return null;
            // For example, "15 طبقه، 111 ستون، 115 تیر" becomes "مدل ۱۵ ترازی در ایتبس ساخته شد:
            // ۱۱۱ ستون، ۱۱۵ تیر."; any other summary returns null.
            var m = Regex.Match(summary, @"(\d+)\s*طبقه،\s*(\d+)\s*ستون،\s*(\d+)\s*تیر");
            if (!m.Success) return null;
            return "مدل " + Num(int.Parse(m.Groups[1].Value)) + " ترازی در ایتبس ساخته شد: "
                 + Num(int.Parse(m.Groups[2].Value)) + " ستون، " + Num(int.Parse(m.Groups[3].Value)) + " تیر.";
        }

        // -------------------------------------------------------------

        async Task<StepOutcome> RunBookletAsync(ChainStep step)
        {
            // دفترچه روی خروجیِ قدمِ طراحی ساخته می‌شود
            var tarh = _project.Record(2);
            // The base folder is the output of the design step (index 2).
            var folder = tarh == null ? null : tarh.OutputFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                // بستهٔ کاربر: نخستین پوشهٔ خروجیِ موجود
                if (_project.IsOwn)
                    folder = _project.Done
                        .Where(d => d.Index < 5 && !string.IsNullOrWhiteSpace(d.OutputFolder)
                                    && Directory.Exists(d.OutputFolder))
                        .OrderBy(d => d.Index).Select(d => d.OutputFolder).FirstOrDefault();
            }
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return new StepOutcome { Ok = false, Headline = "خروجی مرحلهٔ «طراحی و کنترل‌ها» پیدا نشد؛ دفترچه بر پایهٔ این خروجی ساخته می‌شود." };

            var prog = Progress;
            // A single progress tick covers the whole Word and PDF build.
            if (prog != null) prog(1, 1, "ساخت فایل Word و PDF");

            // The chosen folder comes first, followed by every existing completed-step folder
            // below index 5 in step order.
            var folders = new List<string> { folder };
            folders.AddRange(_project.Done
                .Where(d => d.Index < 5 && !string.IsNullOrWhiteSpace(d.OutputFolder) && Directory.Exists(d.OutputFolder))
                .OrderBy(d => d.Index).Select(d => d.OutputFolder));
            if (_project.IsOwn)
            {
                // بستهٔ کاربر: پوشه‌های اجرای قبلیِ همین مدل که در این پروژه نیستند افزوده می‌شوند
                Func<string, string> pk = f => { try { return Path.GetFileName(Path.GetDirectoryName(f.TrimEnd('\\', '/'))); } catch { return ""; } };
                var have = new HashSet<string>(folders.Select(pk), StringComparer.OrdinalIgnoreCase);
                // Earlier run folders are added only when their key is not already present, and
                // each key is added once with a warning to the user.
                foreach (var pf in BookletAction.ProjectFolders(folder, true))
                {
                    if (have.Contains(pk(pf))) continue;
                    folders.Add(pf); have.Add(pk(pf));
                    Say("⚠ دفترچه: «" + pk(pf) + "» در این پروژه اجرا نشده؛ از اجرای قبلیِ همین مدل (با نامِ فایل) آمد: " + pf);
                }
            }
            var output = await BookletAction.RunAsync(folders, Say);
            // The Word file is required for success; the PDF is optional and stored as null when
            // missing.
            if (output == null || string.IsNullOrWhiteSpace(output.WordPath) || !File.Exists(output.WordPath))
                return new StepOutcome { Ok = false, Headline = "دفترچه ساخته نشد. جزئیات فنی را بررسی کنید." };

            _project.BookletWord = output.WordPath;
            _project.BookletPdf = !string.IsNullOrWhiteSpace(output.PdfPath) && File.Exists(output.PdfPath) ? output.PdfPath : null;

            var pages = output.Booklet != null ? TryPages(output) : 0;

            return new StepOutcome
            {
                Ok = true,
                Headline = "دفترچهٔ محاسبات آماده است" + (pages > 0 ? " (" + Num(pages) + " صفحه)." : "."),
                Record = new ProjectState.StepRecord
                {
                    Index = step.Index,
                    PackId = null,
                    AllPassed = true,
                    OutputFolder = Path.GetDirectoryName(output.WordPath),
                    Summary = output.PdfError
                }
            };
        }

        /// <summary>تعداد صفحهٔ دفترچه؛ فعلاً شمرده نمی‌شود و صفر برمی‌گردد.</summary>
        static int TryPages(BookletRouter.Output o) { return 0; }

        // -------------------------------------------------------------

        public UsageEvent Event(string kind, ChainStep step = null, StepOutcome outcome = null, int seconds = 0)
        {
            // Without a step the pack label is "chain"; a null project mode is reported as "all".
            var e = new UsageEvent
            {
                Kind = kind,
                Pack = step == null ? "chain" : UsageTracker.PackLabel(step),
                RunId = RunId,
                Stories = _settings.Stories,
                System = UsageEvent.SystemLabel(_settings.Text("LateralSystemX")),
                SystemY = UsageEvent.SystemLabel(_settings.Text("LateralSystemY")),
                Mode = _project.Mode ?? "all",
                Sample = _project.IsSample
            };
            // Outcome fields are filled only for end events. AllPassed also requires success, and
            // a cancel takes precedence over any stored error code.
            if (outcome != null)
            {
                e.Seconds = seconds;
                e.Success = outcome.Ok;
                e.AllPassed = outcome.Ok && outcome.NotPassed.Count == 0;
                if (!outcome.Ok) e.ErrorCode = outcome.Cancelled ? "cancelled" : (outcome.ErrorCode ?? "step_failed");
            }
            return e;
        }

        readonly object _logGate = new object();

        /// <summary>
        /// Each line is written to run.log with a time prefix under a lock, so concurrent callers
        /// do not interleave lines. Write errors are swallowed so logging never stops a step, and
        /// Log is raised outside the lock.
        /// </summary>
        void Say(string line)
        {
            try
            {
                lock (_logGate)
                {
                    Directory.CreateDirectory(_project.Folder);
                    File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
            var h = Log;
            if (h != null) h(line);
        }

        /// <summary>
        /// Computed on each read, so it follows the project's current folder.
        /// </summary>
        public string LogPath { get { return Path.Combine(_project.Folder, "run.log"); } }

        // -------------------------------------------------------------

        /// <summary>
        /// نامِ کنترل + نتیجهٔ آن در یک خط.
        /// </summary>
        static string Issue(PackStepOutcome s)
        {
            var name = (s.Title ?? "").Trim();
            // A numbering prefix is removed only when the dash is within the first six characters;
            // for example "۱/۳ — Drift" becomes "Drift".
            var di = name.IndexOf('—');                 // «۱/۳ —» ← حذفِ شماره
            if (di > 0 && di < 6) name = name.Substring(di + 1).Trim();

            // خلاصهٔ ماژول: خطِ نتیجه با ⚠ آغاز می‌شود
            var sm = s.Summary ?? "";
            // The detail starts at the first ⚠, or is the summary's first line when there is none.
            // After a ⚠, a colon within the first 40 characters marks a leading label, which is
            // dropped. For example, "⚠ Drift: ratio 1.2" gives "Drift: ratio 1.2" from Issue.
            int wi = sm.IndexOf("⚠", StringComparison.Ordinal);
            var detail = wi >= 0 ? sm.Substring(wi).TrimStart('⚠', ' ') : FirstLine(sm);
            // عنوانِ مرحله در آغازِ بند؟ نامش را حذف کن
            int ci = detail == null ? -1 : detail.IndexOf(':');
            if (wi >= 0 && ci > 0 && ci < 40) detail = detail.Substring(ci + 1).Trim();

            if (string.IsNullOrWhiteSpace(detail)) return name;
            detail = FirstLine(detail);
            // The detail is cut to 260 characters plus an ellipsis, keeping each issue to one
            // line.
            if (detail.Length > 260) detail = detail.Substring(0, 260) + "…";
            return name + ": " + detail;
        }

        /// <summary>نخستین خطِ غیرخالی.</summary>
        static string FirstLine(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Splitting on '\n' and trimming each piece also removes a trailing '\r' from Windows
            // line endings.
            return s.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
        }

        public static string Num(int n)
        {
            var raw = n.ToString();
            var sb = new StringBuilder();
            // Each ASCII digit is shifted onto the matching Persian digit and any other character
            // is kept; for example 115 becomes "۱۱۵".
            foreach (var c in raw) sb.Append(c >= '0' && c <= '9' ? (char)('۰' + (c - '0')) : c);
            return sb.ToString();
        }
    }
}
