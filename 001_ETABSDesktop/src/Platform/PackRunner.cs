/*
 * Runs a pack, which is an ordered list of control steps, against the project's current model.
 * Each step's manifest runs through PluginRunner, and the step passes its values and its output
 * model on to the next step. RunAsync validates and prices the pack, then seeds a shared value bag
 * from saved pack values, carried values and the form. It then takes one of three paths: a single
 * pass in order, RunRounds, which repeats steps until the model stops changing, or RunRoundsFast,
 * which does the same through a live session with parallel hidden runs and a full-method certify
 * round. Every path records outcomes in one PackRunResult and moves the project model through
 * Advance. Outputs are then copied from a temporary work folder to a kept folder, values are saved
 * beside them, and the work folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ETABS.Core.Services;
using ETABS.Desktop.Services;
using AppBrand = ETABS.Core.Services.AppBrand;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// Static class, so SkipAccounting and the constants are shared by every run in the process;
    /// MarkupFor and TotalPriceFor expose the pricing rules that AffordPack and ChargePack apply.
    /// </summary>
    public static class PackRunner
    {
        /// <summary>
        /// When true, RunAsync skips ChargePack after a run; as a static field it applies to every
        /// later run in the process until it is reset.
        /// </summary>
        public static bool SkipAccounting;

        /// <summary>
        /// File name used both for values read next to the current model by PreloadPackValues and
        /// for values written into the shared and kept folders by SavePackValues, so one run can
        /// pick up an earlier run's values.
        /// </summary>
        public const string PackValuesFile = "_pack_values.json";
        /// <summary>
        /// formValues key whose value maps a control id to that control's settings dictionary;
        /// ControlsFromForm reads it while StepSettings builds each step's settings.
        /// </summary>
        public const string ControlsKey = "__controls";
        /// <summary>
        /// formValues key whose value, a string-to-object dictionary, is copied into the bag before
        /// any step runs; blank keys and null values are skipped.
        /// </summary>
        public const string CarryKey = "__carry";

        /// <summary>
        /// Returns an error result before any step runs when the pack is invalid, not ready, has a
        /// step manifest that can't be loaded, or can't be paid for. onStep receives a one-based
        /// index, the step count and a title. fast creates a FastSession, which RunRoundsFast uses
        /// or which prepares each step of the single pass. The result is returned only after
        /// outputs are kept, values are saved and the work folder is deleted.
        /// </summary>
        public async static Task<PackRunResult> RunAsync(ControlManifest pack, Action<string> onLog, Action<int, int, string> onStep = null, System.Collections.Generic.IDictionary<string, object> formValues = null, bool fast = false)
        {
            if (pack == null || !pack.IsPack)
                return PackRunResult.Error(Lang.T("pack.err.notpack"));

            // ── اول خواندن همه، خطا در وسط کار نباشد
            var unready = pack.PackReadiness();
            // A non-null text from PackReadiness is the reason the pack can't run and is returned
            // unchanged as the error.
            if (unready != null)
                return PackRunResult.Error(unready);

            // Manifests are collected in the same order as pack.Pack.Steps, so index i in steps
            // matches Steps[i] in every runner below.
            var steps = new List<ControlManifest>();
            foreach (var ps in pack.Pack.Steps)
            {
                var one = PackStore.LoadStep(pack, ps);
                // A step that can't be loaded aborts the whole run; the error names it by its
                // title, or by its control id when it has no title.
                if (one == null)
                    return PackRunResult.Error(Lang.T("pack.err.missing") + (ps.Title ?? ps.ControlId));
                steps.Add(one);
            }

            {
                // The pricing check runs after loading but before any work folder or model is
                // touched, so a refused run leaves nothing behind.
                var problem = AffordPack(pack);
                if (problem != null)
                    return PackRunResult.Error(problem);
            }

            // مقدارهای میانی ـ تا gate بعد ازشان خوانَد
            var bag = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Ok starts true and is cleared only when a main step fails to run; Values is the bag
            // itself, so the caller sees every value harvested during the run.
            var outcome = new PackRunResult { Ok = true, Values = bag };
            // The loading order sets precedence: saved pack values from next to the current model
            // come first, then carried values overwrite them, then Code2800Edition from the form.
            PreloadPackValues(bag,
                ProjectSession.CurrentModelPath, onLog);

            if (formValues != null && formValues.TryGetValue(CarryKey, out var carried)
                && carried is System.Collections.Generic.IDictionary<string, object> fromMap)
                foreach (var c in fromMap)
                    if (!string.IsNullOrWhiteSpace(c.Key) && c.Value != null)
                        bag[c.Key] = c.Value;

            // Stored only when Code2800.Parse returns a positive number, and it is the parsed
            // value, not the raw form value, that goes into the bag.
            if (formValues != null && formValues.TryGetValue("Code2800Edition", out var c28) && Code2800.Parse(c28) > 0)
                bag["Code2800Edition"] = Code2800.Parse(c28);

            // Each run gets a fresh folder under the temp path, named by a GUID in N format, so
            // repeated runs never share files; the finally block deletes it.
            var context = new PluginRunner.PackContext
            {
                WorkFolder = Path.Combine(Path.GetTempPath(), AppBrand.DataFolderName, "Packs", Guid.NewGuid().ToString("N")),
            };
            // shared is the output subfolder that every step not given its own context writes
            // into; at the end Keep copies it to the kept output folder.
            var shared = Path.Combine(context.WorkFolder, "output");
            // مقدارهای بسته کنارِ کپیِ کاریِ مدلِ هر مرحله، مثلِ کنارِ مدلِ بستهٔ نگه‌داشته (TitleBlock.InSet)
            Directory.CreateDirectory(shared);
            // Writes the starting values into shared before any step runs; folder and shared are
            // the same here, so paths inside shared map to themselves and are kept only if they
            // exist.
            SavePackValues(shared, formValues, bag, shared);

            // «سریع»: همان بسته، ایتبس باز نگاه داشته می‌شود تا میانه دوباره باز کردنِ مدل را نخورد.
            var session = fast ? new FastSession(onLog, Path.Combine(context.WorkFolder, "_fast")) : null;
            try
            {
                // Rounds in the pack select a round runner, fast or normal; without rounds each
                // step runs once, in order, in the loop below.
                if (pack.Pack.Rounds != null && session != null)
                    await RunRoundsFast(pack, steps, bag, outcome, context, shared, onLog, onStep, formValues, session);
                else if (pack.Pack.Rounds != null)
                    await RunRounds(pack, steps, bag, outcome, context, shared, onLog, onStep, formValues);
                else for (var i = 0; i < pack.Pack.Steps.Count; i++)
                {
                    var step = pack.Pack.Steps[i];
                    var manifest = steps[i];
                    // The title falls back from the pack step's title to the manifest title and
                    // then to the manifest key.
                    var title = !string.IsNullOrWhiteSpace(step.Title) ? step.Title : (manifest.Title ?? manifest.Key);

                    // A step whose EnabledBy form value is off is logged and skipped, and no
                    // outcome is added for it.
                    if (StepDisabled(step, formValues))
                    {
                        if (onLog != null)
                            onLog($"⏭ {title} — {Lang.T("pack.step.off")}");
                        continue;
                    }

                    {
                        // Progress is reported one-based; for example, the third of five steps is
                        // reported as (3, 5, title).
                        if (onStep != null)
                            onStep(i + 1, pack.Pack.Steps.Count, title);

                        if (onLog != null)
                        {
                            onLog("");
                            onLog(new string('─', 44));
                            onLog(string.Format(Lang.T("pack.step"), i + 1, pack.Pack.Steps.Count, title));
                        }

                        // هر مرحله این مدل را به ارث می‌برد (نتیجهٔ مرحلهٔ پیش).
                        var input = ProjectSession.CurrentModelPath;
                        // The first step always uses the project's model; each later step switches
                        // to a file of the same name in shared when one exists there.
                        if (i > 0 && !string.IsNullOrWhiteSpace(input))
                        {
                            var previous = Path.Combine(shared, Path.GetFileName(input));
                            if (File.Exists(previous)) input = previous;
                        }
                        // StepSettings merges form defaults, remembered settings, bag values, the
                        // pack step's own settings and form values, in that order.
                        var stepSettings = StepSettings(manifest, step, bag, formValues);
                        // Every step but the last is told not to keep the hosts open, so only the
                        // final step may leave them running.
                        if (i < pack.Pack.Steps.Count - 1)
                        {
                            stepSettings["keepEtabsOpen"] = false;
                            stepSettings["keepCadOpen"] = false;
                        }
                        PluginRunResult result = null;
                        // خطای بازدسترسی میزبان (اتوکد) در سلسلهٔ چند کنترل قابل تکرار است — فقط خطای
                        // تصادفی ارتباط را ۲ بار تکرار می\u200cکنیم (نه خطای ورودی/داخلی را).
                        for (var attempt = 0; ; attempt++)
                        {
                            if (session != null)
                                await session.Prepare(manifest, stepSettings, true, true, false);
                            // Each run gets its own copy of the bag, so a step can't change the
                            // shared bag directly; its values come back only through Harvest.
                            result = await PluginRunner.RunAsync(manifest, stepSettings, input, onLog, new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), context);
                            // StepEnded is called after every attempt, retries included, whenever
                            // a fast session exists.
                            if (session != null) session.StepEnded(stepSettings);
                            if (PluginRunner.IsSuccess(result) || attempt >= 2 || !IsTransientCadError(manifest, result))
                                break;
                            if (onLog != null)
                                onLog($"⚠ خطای ارتباطی با اتوکد در «{title}» — تلاش خودکار مجدد ({attempt + 2} از {3})...");
                            await Task.Delay(2000);
                        }
                        // Ran means PluginRunner judged the run a success, while Passed is the
                        // control's own verdict, so a step can run and still fail its check.
                        var ran = new PackStepOutcome
                        {
                            ControlId = manifest.Id,
                            Title = title,
                            Ran = PluginRunner.IsSuccess(result),
                            Passed = result != null && result.Passed,
                            Summary = result == null ? "" : result.Summary,
                            Result = result,
                        };
                        outcome.Steps.Add(ran);

                        // A step that did not run ends the pack with Ok false; the step's own
                        // summary, trimmed, is appended after a dash.
                        if (!ran.Ran)
                        {
                            outcome.Ok = false;
                            outcome.Stopped = true;
                            outcome.Summary = string.Format(Lang.T("pack.err.step"), i + 1, title);
                            var stepDetail = ran.Summary;
                            if (!string.IsNullOrWhiteSpace(stepDetail))
                                outcome.Summary += " — " + stepDetail.Trim();
                            break;
                        }

                        // Harvest must come before the next step builds its settings, because
                        // StepSettings reads the bag; Advance then makes this step's model the
                        // project's current model.
                        Harvest(bag, result, onLog);
                        Advance(title, result);

                        // A failed check stops the chain only when the pack sets StopsOnFail, and
                        // Ok stays true in that case.
                        if (!ran.Passed && pack.Pack.StopsOnFail)
                        {
                            outcome.Stopped = true;
                            outcome.Summary = string.Format(Lang.T("pack.stopped"), i + 1, title);
                            break;
                        }
                    }
                }

                // Reached after a normal finish or a stop; everything in shared is copied out
                // before the finally block deletes the work folder.
                outcome.OutputFolder = Keep(pack, shared, onLog);
                BookletResults.Save(pack, outcome, formValues, shared);
                // Saved a second time into the kept folder, so values that pointed inside shared
                // now point at the kept copies.
                SavePackValues(outcome.OutputFolder, formValues, bag, shared);

                // Points the project at a model inside the kept folder, since the temporary copies
                // disappear when the work folder is deleted.
                Relink(outcome, HostModel.ExtensionFor(pack.Host));

                // Drawings are opened only for this one pack id and only when the run was Ok; the
                // call returns at once and does its work in the background.
                if (outcome.Ok && string.Equals(pack.Id, "eldafen.pack.drawings", StringComparison.OrdinalIgnoreCase))
                    OpenDrawingsInAutoCadBackground(outcome.OutputFolder, onLog);

                // Charging requires that the first step actually ran; standalone builds and
                // SkipAccounting never charge.
                if (outcome.Steps.Count > 0 && outcome.Steps[0].Ran && !SkipAccounting && !AppBrand.Standalone)
                    ChargePack(pack, outcome);

                // A summary already set by a stop or a failure is kept; otherwise Describe builds
                // one from the step outcomes.
                if (outcome.Summary == null)
                    outcome.Summary = Describe(outcome);

                if (!string.IsNullOrWhiteSpace(outcome.RoundsReport))
                    outcome.Summary += "\n\n" + outcome.RoundsReport;

                return outcome;
            }
            finally
            {
                // Runs on every exit, including an exception thrown by a step, so the session is
                // disposed and the temp folder removed even when no outputs were kept.
                if (session != null) session.Dispose();
                TryDelete(context.WorkFolder);
            }
        }

        /// <summary>
        /// Decides whether a failed CAD-hosted step is worth another try. Null input, a host that
        /// isn't CAD, a cancelled or compile stage, and the listed script or data exceptions are
        /// never retried. Otherwise, a connection-like marker in Summary plus Stage makes the error
        /// transient.
        /// </summary>
        private static bool IsTransientCadError(ControlManifest manifest, PluginRunResult result)
        {
            if (manifest == null || result == null)
                return false;

            var host = (manifest.Host ?? "").ToLowerInvariant();
            if (!host.Contains("autocad"))
                return false;

            // لغو آگاهانه کاربر یا خطای اسکریپت ⇒ دوباره زدن فقط همان پیام را تکرار می‌کند.
            if (string.Equals(result.Stage, "cancelled", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(result.Stage, "compile", StringComparison.OrdinalIgnoreCase))
                return false;

            // The concatenation can never be null, so when Summary and Stage are both null the
            // blob is a single space and the error counts as transient.
            var blob = (result.Summary + " " + result.Stage) ?? "";
            if (string.IsNullOrWhiteSpace(blob))
                return true;

            // خطای اسکریپت/داده قطعی است — تلاش مجدد همان را می‌گوید.
            if (blob.IndexOf("Sequence contains no elements", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("NullReferenceException", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("IndexOutOfRangeException", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("ArgumentOutOfRangeException", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("DivideByZeroException", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("کامپایل", StringComparison.Ordinal) >= 0
                || blob.IndexOf("لغو", StringComparison.Ordinal) >= 0)
                return false;

            // One marker is enough; English markers are matched ignoring case and local-language
            // phrases ordinally, and "COM" is a plain substring test that matches wherever those
            // three letters appear.
            return blob.IndexOf("COM", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("RPC_E_", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("0x8001", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("rejected", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("disconnected", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("server fault", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("مشغول", StringComparison.Ordinal) >= 0
                || blob.IndexOf("جواب نداد", StringComparison.Ordinal) >= 0
                || blob.IndexOf("اتوکد", StringComparison.Ordinal) >= 0
                || blob.IndexOf("باز کردن نقشه ناموفق", StringComparison.Ordinal) >= 0
                || blob.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                || blob.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>وقتی کار تمام شد، نقشه‌های پروژه را در اتوکد (تب‌های باز) نگه می‌داریم تا کاربر تب‌به‌تب برود.</summary>
        private static void OpenDrawingsInAutoCadBackground(string packOutputFolder, Action<string> onLog)
        {
            // Nothing happens without a kept output folder that holds a Drawings subfolder with at
            // least one .dwg file.
            if (string.IsNullOrWhiteSpace(packOutputFolder))
                return;

            var folder = Path.Combine(packOutputFolder, "Drawings");
            if (!Directory.Exists(folder))
                return;

            // Files open in case-insensitive name order, so the tabs appear in a stable sequence;
            // for example, A-01 comes before a-02, which comes before B-01.
            var files = Directory.GetFiles(folder, "*.dwg").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length == 0)
                return;

            // Fire-and-forget: RunAsync does not wait, and any exception inside is caught and
            // logged instead of reaching the caller.
            _ = Task.Run(() =>
            {
                try
                {
                    if (onLog != null)
                        onLog($"📐 در حال باز کردن {files.Length} نقشهٔ اجرایی در اتوکد...");

                    // The unsuffixed ProgID is tried first, then the numbered ones in the listed
                    // order, both when looking for a running instance and when starting a new one.
                    var progIds = new[]
                    {
                        "AutoCAD.Application",
                        "AutoCAD.Application.25",
                        "AutoCAD.Application.24",
                        "AutoCAD.Application.23",
                    };

                    object app = null;
                    var started = false;
                    // A running instance is looked for first; a ProgID that isn't registered or
                    // has no running object throws, and that ProgID is skipped.
                    foreach (var progId in progIds)
                    {
                        try
                        {
                            app = System.Runtime.InteropServices.Marshal.GetActiveObject(progId);
                            if (app != null)
                                break;
                        }
                        catch
                        {
                        }
                    }

                    // A new instance is created only when none is running; started records that
                    // this code launched it, which later allows closing its blank startup
                    // document.
                    if (app == null)
                    {
                        foreach (var progId in progIds)
                        {
                            Type type = Type.GetTypeFromProgID(progId);
                            if (type == null)
                                continue;

                            try
                            {
                                // Creation is retried through CadComRetry, up to 60 retries of 500
                                // ms each, while the new process is still too busy to accept
                                // calls.
                                app = CadComRetry(() => Activator.CreateInstance(type), 60);
                                if (app != null)
                                {
                                    started = true;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (app == null)
                        return;

                    // Setting Visible and reading Documents are late-bound reflection calls, each
                    // retried up to 120 times, about a minute of sleeping, while the application
                    // rejects calls.
                    _ = CadComRetry(() =>
                    {
                        app.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, app, new object[] { true });
                        return null;
                    }, 120);

                    var docs = CadComRetry(() =>
                        app.GetType().InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, app, Array.Empty<object>()), 120);

                    // اتوکدِ تازه‌باز یک سند خالی دارد؛ پس از باز شدن نقشه‌ها بسته می‌شود.
                    var blanks = new List<object>();
                    // Only in an instance this code started, any document with no full path whose
                    // name starts with Drawing is taken as the empty startup drawing and kept for
                    // closing later.
                    if (started && docs != null)
                    {
                        try
                        {
                            var existing = Convert.ToInt32(CadComRetry(() =>
                                docs.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, docs, Array.Empty<object>()), 20));
                            for (var i = 0; i < existing; i++)
                            {
                                // idx copies the loop variable, so the lambda passed to
                                // CadComRetry reads this iteration's index.
                                var idx = i;
                                var doc = CadComRetry(() =>
                                    docs.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, docs,
                                        new object[] { idx }), 20);
                                if (doc == null)
                                    continue;

                                var path = Convert.ToString(doc.GetType().InvokeMember("FullName",
                                    System.Reflection.BindingFlags.GetProperty, null, doc, Array.Empty<object>()));
                                var name = Convert.ToString(doc.GetType().InvokeMember("Name",
                                    System.Reflection.BindingFlags.GetProperty, null, doc, Array.Empty<object>()));
                                if (string.IsNullOrWhiteSpace(path) && name != null
                                    && name.StartsWith("Drawing", StringComparison.OrdinalIgnoreCase))
                                    blanks.Add(doc);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Each file is opened with false as the second argument and counted only when
                    // Open returns without throwing; a file that fails is skipped and the rest
                    // still open.
                    var opened = 0;
                    foreach (var file in files)
                    {
                        var path = file;
                        try
                        {
                            _ = CadComRetry(() =>
                                docs.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod,
                                    null, docs, new object[] { path, false }), 120);
                            opened++;
                        }
                        catch
                        {
                        }
                    }

                    // Blank startup documents are closed only after the real drawings have been
                    // opened, each with false passed to Close; any failure is ignored.
                    foreach (var blank in blanks)
                    {
                        var b = blank;
                        try
                        {
                            _ = CadComRetry(() => b.GetType().InvokeMember("Close",
                                System.Reflection.BindingFlags.InvokeMethod, null, b, new object[] { false }), 20);
                        }
                        catch
                        {
                        }
                    }

                    // The success line reports how many files actually opened, which can be fewer
                    // than files.Length.
                    if (opened > 0 && onLog != null)
                        onLog($"✓ {opened} نقشهٔ اجرایی به‌صورت تب در اتوکد باز شد.");
                }
                catch (Exception ex)
                {
                    if (onLog != null)
                        onLog("⚠ باز کردن خودکار نقشه‌ها در اتوکد انجام نشد: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// فراخوانی COM به اتوکد خطای مشغول‌سازی موقت «برنامهٔ فراخوانده‌شده نپذیرفت» (0x80010001) می‌دهد.
        /// تکرار با فاصلهٔ کوتاه تا صفِ رابط باز شود — اگر نشد، همان خطای اصلی برگردانده می‌شود.
        /// </summary>
        private static object CadComRetry(Func<object> action, int attempts)
        {
            // i counts failures, and a call is retried while i is below attempts, so attempts 20
            // allows up to 21 calls and 10 seconds of sleeping.
            for (var i = 0; ; i++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    // Reflection wraps COM failures in TargetInvocationException, so the inner
                    // exception is the one tested and rethrown.
                    var inner = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                        ? tie.InnerException
                        : ex;
                    // Only the two listed COM error codes are retried; any other exception, or
                    // these codes once the attempts are used up, is thrown at once.
                    if (inner is System.Runtime.InteropServices.COMException com
                        && (com.ErrorCode == unchecked((int)0x8001010A) || com.ErrorCode == unchecked((int)0x80010001))
                        && i < attempts)
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }

                    throw inner;
                }
            }
        }

        /// <summary>
        /// Decides whether a step with the given Runs mode runs in a round. In round 1 every mode
        /// runs except loads. In later rounds, once never reruns and loads reruns only when the
        /// previous round changed dimension-like items. Other modes rerun on dimension-like changes
        /// or moved loads, from the previous round or from earlier steps of this round; rebar also
        /// reacts to rebar changes, and stirrups to rebar or stirrup changes. For example, previous
        /// Rebar 2 with nothing else gives false for dims but true for rebar.
        /// </summary>
        private static bool ShouldRun(int round, string runs, ModelChanges previous, ModelChanges sofar)
        {
            if (round == 1)
                return runs != "loads";

            // A missing previous round is treated as a round with no changes.
            if (previous == null)
                previous = new ModelChanges();

            switch (runs)
            {
                case "once":
                    return false;
                case "loads":
                    return previous.DimsLike > 0;
                default:
                    var changed = previous.DimsLike > 0 || previous.LoadsMoved
                        || sofar.DimsLike > 0 || sofar.LoadsMoved;
                    if (runs == "rebar")
                        return changed || previous.Rebar > 0 || sofar.Rebar > 0;
                    if (runs == "stirrups")
                        return changed || previous.Rebar > 0 || previous.Stirrups > 0
                            || sofar.Rebar > 0 || sofar.Stirrups > 0;
                    return changed;
            }
        }

        /// <summary>
        /// Tells whether deferred changes still owe a run to a building-level step, meaning a
        /// Building step or a loads step that is neither final nor marked not applicable. Such a
        /// step is due if it failed last time or if ShouldRun for a later round fires on the
        /// pending changes alone, with an empty same-round set. Null pending changes, or changes
        /// with no Any, give false.
        /// </summary>
        private static bool BuildingDue(List<PackStep> steps, ModelChanges pending, HashSet<int> failedLast, HashSet<int> notApplicable)
        {
            if (pending == null || !pending.Any)
                return false;

            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                var runs = (step.Runs ?? "dims").Trim().ToLowerInvariant();
                if (step.Final) continue;
                var builds = step.Building || runs == "loads";
                if (!builds) continue;
                if (notApplicable.Contains(i)) continue;
                if (failedLast.Contains(i) || ShouldRun(2, runs, pending, new ModelChanges()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Round cap: without a RoundsMode form value it is spec.Max with a floor of 1, and a mode
        /// whose text contains the checked marker means no cap. Otherwise a MaxRounds value of at
        /// least 1, parsed invariantly and rounded, is used; 3.6 gives 4, while 0.5 or text that
        /// won't parse falls back to spec.Max.
        /// </summary>
        private static int RoundsLimit(PackRoundsSpec spec, System.Collections.Generic.IDictionary<string, object> formValues)
        {
            if (formValues == null || !formValues.TryGetValue("RoundsMode", out var m) || m == null)
                return Math.Max(1, spec.Max);
            if (Convert.ToString(m).IndexOf("همگرا", StringComparison.Ordinal) >= 0)
                return int.MaxValue;
            if (formValues.TryGetValue("MaxRounds", out var v) && v != null
                && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n >= 1)
                return (int)Math.Round(n);
            return Math.Max(1, spec.Max);
        }

        /// <summary>
        /// Two signatures count as the same model only when Compare returns a known result with no
        /// dimension-like, rebar or stirrup differences and a load shift within threshold; a null
        /// comparison counts as different.
        /// </summary>
        private static bool SameModel(ModelSignature a, ModelSignature b, double threshold)
        {
            var c = ModelSignature.Compare(a, b);
            return c != null && !c.Unknown && c.DimsLike == 0 && c.Rebar == 0 && c.Stirrups == 0
                && c.LoadShift <= threshold;
        }

        /// <summary>
        /// چند-دوری: همان بسته پیرویِ نتیجهٔ خودش، تا هیچ مرحله چیزی تغییر نگیرد یا سقف برسد.
        /// ابعاد و بار درونِ همین دورها حل می‌شوند، نه با دکمهٔ تکرارِ کاربر.
        /// </summary>
        private static async Task RunRounds(ControlManifest pack, List<ControlManifest> steps,
            Dictionary<string, object> bag, PackRunResult outcome, PluginRunner.PackContext context,
            string shared, Action<string> onLog, Action<int, int, string> onStep,
            System.Collections.Generic.IDictionary<string, object> formValues)
        {
            // Each round runs the non-final steps whose Runs mode ShouldRun accepts against the
            // basis changes, and merges what each step changed into this round's changes. A round
            // with no changes ends the loop, a model matching an earlier round end stops it as a
            // cycle, and otherwise the cap in max stops it. Final steps then run once on the
            // resulting model, and the report goes to outcome.RoundsReport.
            var spec = pack.Pack.Rounds;
            var max = RoundsLimit(spec, formValues);
            // Signatures of the model at the start and at each round end; a new round end that
            // matches any of them means the rounds are looping.
            var roundEnds = new List<ModelSignature>();
            // Indexes of steps that ran but failed their check in their latest run; such a step is
            // forced to rerun later even when ShouldRun would skip it.
            var failedLast = new HashSet<int>();
            // Indexes of steps that reported not applicable; once added, they are skipped in every
            // remaining round.
            var notApplicable = new HashSet<int>();
            bool cycled = false;
            var initial = ModelSignature.Read(ProjectSession.CurrentModelPath);
            if (initial != null)
                roundEnds.Add(initial);
            // LoadShiftPercent becomes a fraction, so 5 gives 0.05; a negative percent becomes 0,
            // which makes any load shift count.
            var threshold = Math.Max(0, spec.LoadShiftPercent) / 100.0;
            Action<string> log = s => { if (onLog != null) onLog(s); };
            // current is the model the next step reads; it moves only when a main step returns an
            // existing model, and for a probe only when its model is adopted.
            var current = ProjectSession.CurrentModelPath;
            // The project file name without its extension, used at the end to give the final model
            // the project's name.
            var projectStem = string.IsNullOrWhiteSpace(current) ? null : Path.GetFileNameWithoutExtension(current);
            ModelChanges previous = null;
            var report = new StringBuilder();
            // Latest outcome per key, where the key is the control id plus #side, #probe or
            // #final; an earlier outcome under the same key is marked Superseded so Describe
            // counts each control once.
            var last = new Dictionary<string, PackStepOutcome>(StringComparer.OrdinalIgnoreCase);
            int totalAnalyses = 0;
            int roundsUsed = 0;
            bool converged = false;
            bool approximate = false;
            var total = pack.Pack.Steps.Count;

            // Member limit passed to IsLocal; changes within it count as local and lead to a tail
            // round instead of a full round.
            var tailMembers = Math.Max(0, spec.TailMembers);
            var kind = "full";              // full | tail | verify
            var lastKind = "";
            // Local changes gathered over tail rounds that the building-level steps have not yet
            // seen; a verify round uses them as its basis.
            ModelChanges pendingBuilding = null;
            // Ids of controls whose FirstRoundSettings ran in the latest verify round; after
            // convergence in such a round, their final steps are skipped as already covered.
            var softChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // r keeps counting through tail and verify rounds, so those rounds use up the cap as
            // well.
            for (var r = 1; r <= max; r++)
            {
                roundsUsed = r;
                var changes = new ModelChanges();
                int roundAnalyses = 0;
                var ran = new List<string>();
                // A verify round judges the building-level steps against all deferred local
                // changes; every other round judges against the previous round's changes.
                var basis = kind == "verify" ? pendingBuilding : previous;
                if (kind == "verify")
                    softChecked.Clear();
                log("");
                log(new string('═', 44));
                log((max == int.MaxValue ? string.Format(Lang.T("pack.round.free"), r) : string.Format(Lang.T("pack.round"), r, max))
                    + (kind == "tail" ? Lang.T("pack.round.kind.tail") : kind == "verify" ? Lang.T("pack.round.kind.verify") : "")
                    + (basis == null ? "" : " — " + basis.Describe(threshold)));

                for (var i = 0; i < total; i++)
                {
                    var step = pack.Pack.Steps[i];
                    var manifest = steps[i];
                    // A step with no Runs value behaves as dims.
                    var runs = (step.Runs ?? "dims").Trim().ToLowerInvariant();
                    if (step.Final) continue;
                    if (notApplicable.Contains(i)) continue;
                    // Building-level steps are skipped in tail rounds and are the only steps that
                    // run in verify rounds.
                    var isBuilding = step.Building || runs == "loads";
                    if (kind == "tail" && isBuilding) continue;
                    if (kind == "verify" && !isBuilding) continue;
                    // A step that failed its check last time is rerun whenever the basis has any
                    // change, except for load probes and side steps.
                    var forceBroken = r > 1 && basis != null && basis.Any && failedLast.Contains(i)
                        && runs != "loads" && !step.Side;
                    if (!ShouldRun(r, runs, basis, changes) && !forceBroken) continue;

                    var baseTitle = !string.IsNullOrWhiteSpace(step.Title) ? step.Title : (manifest.Title ?? manifest.Key);
                    if (StepDisabled(step, formValues))
                    {
                        if (r == 1) { log(""); log("⏭ " + baseTitle + " — " + Lang.T("pack.step.off")); }
                        continue;
                    }
                    var title = string.Format(Lang.T("pack.round.step"), r, baseTitle);
                    if (onStep != null)
                        onStep(i + 1, total, title);
                    log(""); log(new string('─', 44)); log(title);
                    // A loads step is a probe, and a step marked Side runs aside; both get their
                    // own work folder named by kind, round and one-based index, such as
                    // probe_r2_3, so their model doesn't replace the chain's model unless it is
                    // adopted.
                    var probe = runs == "loads";
                    var side = step.Side;
                    var context2 = (probe || side
                        ? new PluginRunner.PackContext { WorkFolder = Path.Combine(context.WorkFolder, (probe ? "probe" : "side") + "_r" + r + "_" + (i + 1)) }
                        : context);
                    // Signature taken before the step and later compared with its result model to
                    // measure what the step changed.
                    var before = ModelSignature.Read(current);
                    var stepSettings2 = StepSettings(manifest, step, bag, formValues);
                    // FirstRoundSettings are laid over the normal settings only in round 1 and in
                    // verify rounds.
                    if ((r == 1 || kind == "verify") && step.FirstRoundSettings != null)
                    {
                        foreach (var kv in step.FirstRoundSettings)
                            stepSettings2[kv.Key] = kv.Value;
                        if (kind == "verify")
                            softChecked.Add(manifest.Id);
                    }
                    stepSettings2["keepEtabsOpen"] = false;
                    stepSettings2["keepCadOpen"] = false;
                    // Waits until the model file is released by any earlier run before the next
                    // run starts.
                    WaitUntilFree(current, log);
                    var runResult = await PluginRunner.RunAsync(manifest, stepSettings2, current, onLog,
                        new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), context2);

                    // COM ایتبس بعد از تلاش‌های انبوه گاهی رد می‌کند؛ یک مکث و یک دوباره.
                    if (EtabsFailed(runResult))
                    {
                        log("   ↻ " + Lang.T("pack.round.retry"));
                        await Task.Delay(TimeSpan.FromSeconds(20));
                        WaitUntilFree(current, log);
                        // The retry uses the same settings and a fresh copy of the bag, and its
                        // result replaces the first one whatever that result is.
                        runResult = await PluginRunner.RunAsync(manifest, stepSettings2, current, onLog,
                            new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), context2);
                    }

                    var ran2 = new PackStepOutcome
                    {
                        ControlId = manifest.Id, Title = title,
                        Ran = PluginRunner.IsSuccess(runResult), Passed = runResult != null && runResult.Passed,
                        Summary = runResult == null ? "" : runResult.Summary, Result = runResult,
                    };
                    outcome.Steps.Add(ran2);
                    ran.Add(baseTitle);
                    // A step that did not run is also removed from failedLast, so only a completed
                    // run that failed its check forces a rerun.
                    if (ran2.Ran && !ran2.Passed) failedLast.Add(i); else failedLast.Remove(i);
                    if (ran2.Ran && ran2.NotApplicable) notApplicable.Add(i);

                    // A side step that fails to run only logs a warning; a main step that fails
                    // stops the pack, writes this round's report line with a dash for changes, and
                    // returns before any final step runs.
                    if (!ran2.Ran)
                    {
                        if (side)
                        {
                            log("   ⚠ " + Lang.T("pack.step.side.fail"));
                            continue;
                        }
                        outcome.Ok = false; outcome.Stopped = true;
                        outcome.Summary = string.Format(Lang.T("pack.err.step"), i + 1, title)
                            + (string.IsNullOrWhiteSpace(ran2.Summary) ? "" : " — " + ran2.Summary.Trim());
                        report.AppendLine(string.Format(Lang.T("pack.round.line"), r, string.Join("، ", ran), roundAnalyses, "—"));
                        outcome.RoundsReport = report.ToString().TrimEnd();
                        return;
                    }

                    Harvest(bag, runResult, onLog);


                    // A step that doesn't report AnalysesRun counts as one analysis and sets
                    // approximate, which adds a plus sign to the totals.
                    var costed = AnalysesOf(runResult);
                    if (costed < 0) { approximate = true; costed = 1; }
                    roundAnalyses += costed;

                    {
                        var key = manifest.Id + (side ? "#side" : "") + (probe ? "#probe" : "");
                        if (last.TryGetValue(key, out var prev1)) prev1.Superseded = true;
                        last[key] = ran2;
                    }

                    // Only an existing file counts as a result model; a blank or missing path
                    // means the step left the model unchanged.
                    var resultModel = runResult == null || string.IsNullOrWhiteSpace(runResult.ModelPath) || !File.Exists(runResult.ModelPath)
                        ? null : runResult.ModelPath;

                    if (side)
                    {
                        // Side outputs are copied to shared/_side/<safe id>_r<round>, so each
                        // round's side results are kept apart, and the chain model stays as it
                        // was.
                        CopyTree(Path.Combine(context2.WorkFolder, "output"), Path.Combine(shared, "_side", SafeName(manifest.Id) + "_r" + r));
                        continue;
                    }

                    if (resultModel == null)
                    {
                        log("   " + Lang.T("pack.round.nochange"));
                        continue;
                    }
                    var after = ModelSignature.Read(resultModel);
                    var delta = ModelSignature.Compare(before, after);

                    if (probe)
                    {
                        // A probe's model is adopted only when its load shift exceeds the
                        // threshold or can't be measured; with threshold 0.05, a shift of 0.08 is
                        // adopted, while 0.03 is skipped and the note is appended to the step's
                        // summary.
                        if (delta.LoadShift > threshold || delta.Unknown)
                        {
                            log("   ✅ " + string.Format(Lang.T("pack.round.loads.adopt"), (delta.LoadShift * 100).ToString("0.#")));
                            // Setting LoadsMoved makes an adopted probe count as a load change for
                            // ShouldRun in later steps and rounds.
                            delta.LoadsMoved = true;
                            changes.Merge(delta);
                            current = resultModel;
                            Advance(title, runResult);
                        }
                        else
                        {
                            log("   ℹ " + string.Format(Lang.T("pack.round.loads.skip"), (delta.LoadShift * 100).ToString("0.#"), spec.LoadShiftPercent));
                            ran2.Summary += " — " + string.Format(Lang.T("pack.round.loads.skip"), (delta.LoadShift * 100).ToString("0.#"), spec.LoadShiftPercent);
                        }
                        continue;
                    }

                    // For regular steps, LoadsMoved comes from the measured shift alone, so small
                    // load drift does not trigger reruns.
                    delta.LoadsMoved = delta.LoadShift > threshold;
                    changes.Merge(delta);

                    current = resultModel;
                    Advance(title, runResult);
                    log("   " + Lang.T("pack.round.delta") + delta.Describe(threshold));
                }

                totalAnalyses += roundAnalyses;
                report.AppendLine(string.Format(Lang.T("pack.round.line"), r, string.Join("، ", ran), roundAnalyses, changes.Describe(threshold)));

                // A round that changed nothing either hands off to a verify round, when a tail
                // round leaves building-level work due, or counts as converged.
                if (!changes.Any)
                {
                    if (kind == "tail" && BuildingDue(pack.Pack.Steps, pendingBuilding, failedLast, notApplicable))
                    {
                        log(""); log("↪ " + Lang.T("pack.round.tail.done"));
                        kind = "verify";
                        continue;
                    }
                    converged = true;
                    lastKind = kind;
                    log("");
                    // A converged result is logged as stuck instead when any latest outcome still
                    // fails its check.
                    log(last.Values.Any(s => !s.Passed) ? ("⚠ " + string.Format(Lang.T("pack.round.stuck"), r)) : ("✅ " + string.Format(Lang.T("pack.round.converged"), r)));
                    break;
                }
                // A verify round consumes the deferred changes before the next round's kind is
                // decided.
                if (kind == "verify")
                    pendingBuilding = null;
                // Local changes are deferred into pendingBuilding and followed by a tail round;
                // wider changes are merged with anything deferred and followed by a full round
                // judged against both.
                if (changes.IsLocal(tailMembers, threshold))
                {
                    if (pendingBuilding == null) pendingBuilding = new ModelChanges();
                    pendingBuilding.Merge(changes);
                    previous = changes;
                    kind = "tail";
                }
                else
                {
                    var meet = new ModelChanges();
                    meet.Merge(pendingBuilding);
                    meet.Merge(changes);
                    previous = meet;
                    pendingBuilding = null;
                    kind = "full";
                }

                // محافظ حلقه: اگر مدل به حالتِ یک دور پیش برگشت (A پس از B پس از A...)، تکرار بی‌فایده است.
                var endSig = ModelSignature.Read(current);
                // An unreadable signature skips the cycle check for this round, and a matching
                // signature stops the loop before it is added.
                if (endSig != null)
                {
                    if (roundEnds.Any(e => SameModel(e, endSig, threshold)))
                    {
                        cycled = true;
                        log("");
                        log("⚠ " + string.Format(Lang.T("pack.round.cycle"), r));
                        break;
                    }
                    roundEnds.Add(endSig);
                }
            }

            // مرحلهٔ پایانی: یک‌بار با مدلِ همگرا.
            for (var i = 0; i < total; i++)
            {
                var step = pack.Pack.Steps[i];
                if (!step.Final) continue;
                // With only one round, a final step whose control also appears as a regular step
                // is skipped, because round 1 already ran that control.
                if (roundsUsed <= 1 && pack.Pack.Steps.Any(o => !o.Final
                    && string.Equals(o.ControlId, step.ControlId, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var manifest = steps[i];
                var baseTitle = !string.IsNullOrWhiteSpace(step.Title) ? step.Title : (manifest.Title ?? manifest.Key);
                // Skipped as covered when the rounds converged right after a verify round that ran
                // this control with its FirstRoundSettings.
                if (converged && lastKind == "verify" && softChecked.Contains(manifest.Id))
                {
                    log(""); log("✅ " + baseTitle + " — " + Lang.T("pack.round.final.covered"));
                    report.AppendLine(string.Format(Lang.T("pack.round.finalline"), baseTitle, 0, Lang.T("pack.round.final.covered")));
                    continue;
                }
                var title = string.Format(Lang.T("pack.round.final"), baseTitle);
                if (onStep != null)
                    onStep(i + 1, total, title);
                log(""); log(new string('─', 44)); log(title);
                // Each final step gets its own work folder, final_<index>, and its outputs are
                // copied to shared/_final/<safe id> afterwards.
                var ctx = new PluginRunner.PackContext { WorkFolder = Path.Combine(context.WorkFolder, "final_" + (i + 1)) };
                var stepSettings = StepSettings(manifest, step, bag, formValues);
                stepSettings["keepEtabsOpen"] = false;
                stepSettings["keepCadOpen"] = false;
                WaitUntilFree(current, log);
                var pr = await PluginRunner.RunAsync(manifest, stepSettings, current, onLog,
                    new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), ctx);
                if (EtabsFailed(pr))
                {
                    log("   ↻ " + Lang.T("pack.round.retry"));
                    await Task.Delay(TimeSpan.FromSeconds(20));
                    WaitUntilFree(current, log);
                    pr = await PluginRunner.RunAsync(manifest, stepSettings, current, onLog,
                        new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), ctx);
                }
                var ran2 = new PackStepOutcome
                {
                    ControlId = manifest.Id, Title = title,
                    Ran = PluginRunner.IsSuccess(pr), Passed = pr != null && pr.Passed,
                    Summary = pr == null ? "" : pr.Summary, Result = pr,
                };
                outcome.Steps.Add(ran2);
                last[manifest.Id + "#final"] = ran2;
                // Values are harvested only from a final run that succeeded; a failed final step
                // is still recorded and counted, but it does not stop the pack.
                if (ran2.Ran) Harvest(bag, pr, onLog);
                // A final step can hand back an upgraded model under WallUpgradedModelPath, which
                // then becomes current for later final steps and for the final model.
                current = UpgradedByFinal(pr, current, log);
                var fcosted = AnalysesOf(pr);
                if (fcosted < 0) { approximate = true; fcosted = 1; }
                totalAnalyses += fcosted;
                report.AppendLine(string.Format(Lang.T("pack.round.finalline"), baseTitle, fcosted, ran2.Summary == null ? "" : ran2.Summary.Trim()));
                CopyTree(Path.Combine(ctx.WorkFolder, "output"), Path.Combine(shared, "_final", SafeName(manifest.Id)));
            }

            // Copies the last model into shared under the project's name, so the kept output holds
            // it, and then makes it the project's model.
            var lastModel = WithProjectName(current, projectStem, shared);
            if (lastModel != null)
            {
                outcome.FinalModel = lastModel;
                Advance(Lang.T("pack.chain"), new PluginRunResult { ModelPath = lastModel });
            }

            // True when at least one latest outcome did not pass, which selects the okfail summary
            // over ok.
            var allPassed = last.Values.Any(s => !s.Passed);
            string coa;
            // The summary line depends on how the loop ended: convergence, a detected cycle, or
            // reaching the cap.
            if (converged)
                coa = string.Format(Lang.T(allPassed ? "pack.round.sum.okfail" : "pack.round.sum.ok"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            else if (cycled)
                coa = string.Format(Lang.T("pack.round.sum.cycle"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            else
                coa = string.Format(Lang.T("pack.round.sum.cap"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            var failingTitles = last.Values.Where(s => !s.Passed)
                .Select(s => "  • " + s.Title + (string.IsNullOrWhiteSpace(s.Summary) ? "" : " — " + s.Summary.Trim())).ToList();
            var rep = coa + "\n" + report.ToString().TrimEnd();
            // When the rounds did not converge, the changes seen last are listed as still
            // remaining.
            if (!converged && previous != null)
                rep += "\n" + Lang.T("pack.round.remaining") + previous.Describe(threshold);
            if (failingTitles.Count > 0)
                rep += "\n" + Lang.T("pack.round.failing") + "\n" + string.Join("\n", failingTitles);
            outcome.RoundsReport = rep;
            log("");
            log(rep);
        }

        /// <summary>
        /// A bool is taken as it is; any other value is true only when its trimmed text is true in
        /// any case, so 1 or yes count as false.
        /// </summary>
        private static bool IsTrue(object v)
        {
            if (v is bool b) return b;
            return v != null && string.Equals(Convert.ToString(v).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>اجرای یک مرحله در ایتبسِ پنهان، موازی با زنجیرهٔ اصلی.</summary>
        private static Task Hidden(FastSession session, ControlManifest manifest, Dictionary<string, object> settings,
            string from, Dictionary<string, object> bag, PluginRunner.PackContext where, string title, string label,
            Action<string> onLog, Action<string> log, PackRunResult outcome, Dictionary<string, PackStepOutcome> last,
            string key, string copyTo)
        {
            // The bag is copied before the task starts, so values the main chain harvests later
            // never reach this run. The task adds its outcome under a lock on outcome and marks
            // the earlier outcome for key as superseded. Copying its output to copyTo is deferred
            // until RunDeferred, which AwaitSides calls after every parallel run has finished.
            var inputs = new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase);
            return Task.Run(async () =>
            {
                var prefix = "   [" + label + "] ";
                // Log lines get the label as a prefix and blank lines are dropped, so parallel
                // output stays distinguishable in the shared log.
                Action<string> relay = s => { if (onLog != null && !string.IsNullOrWhiteSpace(s)) onLog(prefix + s); };
                var r = await PluginRunner.RunAsync(manifest, settings, from, relay, inputs, where).ConfigureAwait(false);
                session.StepEnded(settings);
                var record = new PackStepOutcome
                {
                    ControlId = manifest.Id, Title = title, Ran = PluginRunner.IsSuccess(r),
                    Passed = r != null && r.Passed, Summary = r == null ? "" : r.Summary, Result = r,
                };
                lock (outcome)
                {
                    outcome.Steps.Add(record);
                    if (last.TryGetValue(key, out var prev)) prev.Superseded = true;
                    last[key] = record;
                }
                if (!record.Ran)
                    log("   ⚠ " + label + " (موازی): " + Lang.T("pack.step.side.fail"));
                else
                {
                    session.Defer(() => CopyTree(Path.Combine(where.WorkFolder, "output"), copyTo));
                    log("   ✅ " + label + " (موازی) تمام شد — " + FirstLineOf(record.Summary));
                }
            });
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed and cut to 160 characters plus an ellipsis; a
        /// 200-character first line gives 160 characters and an ellipsis, and null or blank input
        /// gives an empty string.
        /// </summary>
        private static string FirstLineOf(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var line = (s.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "");
            return line.Length > 160 ? line.Substring(0, 160) + "…" : line;
        }

        /// <summary>
        /// A result counts as approximate only when its Values hold FastApprox with the text true
        /// in any case; RunRoundsFast uses this to decide whether a certify round is still needed.
        /// </summary>
        private static bool IsApprox(PluginRunResult result)
        {
            return result != null && result.Values != null
                && result.Values.TryGetValue("FastApprox", out var v) && v != null
                && string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// یک مرحله در نشست زنده: آماده‌سازی نشست، اجرا، و یک تلاش دوباره اگر ارتباط با ایتبس قطع شد.
        /// </summary>
        private static async Task<PluginRunResult> FastStep(FastSession session,
            ControlManifest manifest, Dictionary<string, object> stepSettings, string current,
            Action<string> onLog, Dictionary<string, object> bag,
            PluginRunner.PackContext where, bool fast, Action<string> log)
        {
            // fast is passed on to Prepare, and it is false for certify rounds and final steps,
            // which use the full method.
            await session.Prepare(manifest, stepSettings, true, fast, false);
            WaitUntilFree(current, log);
            var r = await PluginRunner.RunAsync(manifest, stepSettings, current, onLog,
                new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), where);
            // StepEnded follows every run, the retry included.
            session.StepEnded(stepSettings);
            // COM ایتبس بعد از تلاش‌های انبوه گاهی رد می‌کند؛ یک مکث و همین یک‌باره.
            if (EtabsFailed(r))
            {
                log("   ↻ " + Lang.T("pack.round.retry"));
                await Task.Delay(TimeSpan.FromSeconds(20));
                // The settings dictionary is shared with the retry, so any etabsAttachPid entry is
                // removed before the session is prepared again.
                stepSettings.Remove("etabsAttachPid");
                await session.Prepare(manifest, stepSettings, true, fast, false);
                WaitUntilFree(current, log);
                r = await PluginRunner.RunAsync(manifest, stepSettings, current, onLog,
                    new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase), where);
                session.StepEnded(stepSettings);
            }
            return r;
        }

        /// <summary>
        /// Waits for every parallel task and logs how many were still running; an exception from
        /// any of them is logged instead of thrown. The list is then cleared and the deferred
        /// copies run, so copying from parallel runs happens only after they finish. With no tasks,
        /// the deferred actions still run.
        /// </summary>
        private static async Task AwaitSides(List<Task> sides, Action<string> log, FastSession session)
        {
            if (sides.Count == 0) { session.RunDeferred(log); return; }
            var pending = sides.Where(t => !t.IsCompleted).ToList();
            if (pending.Count > 0)
                log("   ⏳ منتظرِ مرحلهٔ موازی (" + pending.Count + ")…");
            try { await Task.WhenAll(sides); } catch (Exception ex) { log("   ⚠ مرحلهٔ موازی: " + ex.Message); }
            sides.Clear();
            session.RunDeferred(log);
        }

        private static async Task RunRoundsFast(ControlManifest pack, List<ControlManifest> steps,
            Dictionary<string, object> bag, PackRunResult outcome, PluginRunner.PackContext context,
            string shared, Action<string> onLog, Action<int, int, string> onStep,
            System.Collections.Generic.IDictionary<string, object> formValues, FastSession session)
        {
            // Follows the same round logic as RunRounds through one live FastSession. Side steps
            // and a soft-story split can run in parallel in a hidden instance, and fast rounds may
            // take approximate shortcuts. A round counts as converged only when it had no
            // shortcut, so an approximate round that converges, cycles or hits the cap is followed
            // by a certify round running every main step with the full method.
            var spec = pack.Pack.Rounds;
            var max = RoundsLimit(spec, formValues);
            var roundEnds = new List<ModelSignature>();
            var failedLast = new HashSet<int>();
            var notApplicable = new HashSet<int>();
            bool cycled = false;
            var initial = ModelSignature.Read(ProjectSession.CurrentModelPath);
            if (initial != null) roundEnds.Add(initial);
            var threshold = Math.Max(0, spec.LoadShiftPercent) / 100.0;
            Action<string> log = s => { if (onLog != null) onLog(s); };
            var current = ProjectSession.CurrentModelPath;
            var projectStem = string.IsNullOrWhiteSpace(current) ? null : Path.GetFileNameWithoutExtension(current);
            ModelChanges previous = null;
            var report = new StringBuilder();
            var last = new Dictionary<string, PackStepOutcome>(StringComparer.OrdinalIgnoreCase);
            int totalAnalyses = 0, roundsUsed = 0, certifyRounds = 0;
            bool converged = false, approximate = false;
            var total = pack.Pack.Steps.Count;
            var tailMembers = Math.Max(0, spec.TailMembers);
            var kind = "full"; var lastKind = "";
            ModelChanges pendingBuilding = null;
            var softChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sides = new List<Task>();   // مراحلِ موازی با دور جاری؛ پیش از پایان دور منتظرشان می‌مانیم
            bool lastApprox = false;        // آخرین دور سریع میان‌برِ تقریبی داشته است
            log("⚡ شروع سریع: دورهای میانی سریع، دورِ آخر با روشِ کامل (همان «شروع»).");

            // There is no bound in the loop header: past max, the loop stops if the last round was
            // a certify round or had no approximate result; otherwise one certify round runs
            // beyond the cap.
            for (var r = 1; ; r++)
            {
                if (r > max)
                {
                    if (lastKind == "certify" || !lastApprox) break;
                    if (kind != "certify")
                    {
                        log(""); log("↪ سقفِ دورها پر شد — یک دورِ کامل برای حکمِ نهایی روی همین مدل.");
                        kind = "certify";
                    }
                }
                roundsUsed = r;
                var changes = new ModelChanges();
                int roundAnalyses = 0;
                var ran = new List<string>();
                // certify is read once per round, so a kind change made at the end of a round
                // takes effect from the next round.
                var certify = kind == "certify";
                var approxRound = false;
                var basis = kind == "verify" ? pendingBuilding : previous;
                // softChecked is reset in verify and certify rounds, the rounds that apply
                // FirstRoundSettings and so may cover final steps.
                if (kind == "verify" || certify) softChecked.Clear();
                if (certify) certifyRounds++;
                log("");
                log(new string('═', 44));
                log((max == int.MaxValue ? string.Format(Lang.T("pack.round.free"), r) : string.Format(Lang.T("pack.round"), r, max))
                    + (kind == "tail" ? Lang.T("pack.round.kind.tail") : kind == "verify" ? Lang.T("pack.round.kind.verify") : "")
                    + (certify ? " — ✔ دورِ کنترلِ نهایی با روشِ کامل" : " — ⚡ سریع")
                    + (basis == null || certify ? "" : " — " + basis.Describe(threshold)));

                for (var i = 0; i < total; i++)
                {
                    var step = pack.Pack.Steps[i];
                    var manifest = steps[i];
                    var runs = (step.Runs ?? "dims").Trim().ToLowerInvariant();
                    if (step.Final) continue;
                    if (notApplicable.Contains(i)) continue;
                    var isBuilding = step.Building || runs == "loads";
                    // دورِ کنترلِ نهایی: همهٔ مراحلِ اصلی با روشِ کامل، بی مراحلِ یک‌باره و فرعی.
                    if (certify)
                    {
                        // Certify rounds skip ShouldRun and the tail and verify filters, so every
                        // applicable non-final step runs except once-only and side steps.
                        if (runs == "once") continue;
                        if (step.Side) continue;
                    }
                    else
                    {
                        if (kind == "tail" && isBuilding) continue;
                        if (kind == "verify" && !isBuilding) continue;
                        var forceBroken = r > 1 && basis != null && basis.Any && failedLast.Contains(i)
                            && runs != "loads" && !step.Side;
                        if (!ShouldRun(r, runs, basis, changes) && !forceBroken) continue;
                    }

                    var baseTitle = !string.IsNullOrWhiteSpace(step.Title) ? step.Title : (manifest.Title ?? manifest.Key);
                    if (StepDisabled(step, formValues))
                    {
                        if (r == 1) { log(""); log("⏭ " + baseTitle + " — " + Lang.T("pack.step.off")); }
                        continue;
                    }
                    var title = string.Format(Lang.T("pack.round.step"), r, baseTitle);
                    var probe = runs == "loads";
                    var side = step.Side;
                    var where = (probe || side
                        ? new PluginRunner.PackContext { WorkFolder = Path.Combine(context.WorkFolder, (probe ? "probe" : "side") + "_r" + r + "_" + (i + 1)) }
                        : context);
                    var stepSettings = StepSettings(manifest, step, bag, formValues);
                    if ((r == 1 || kind == "verify" || certify) && step.FirstRoundSettings != null)
                    {
                        foreach (var kv in step.FirstRoundSettings)
                            stepSettings[kv.Key] = kv.Value;
                        if (kind == "verify" || certify) softChecked.Add(manifest.Id);
                    }
                    stepSettings["keepEtabsOpen"] = false;
                    stepSettings["keepCadOpen"] = false;

                    // When a step with FirstRoundSettings has EnableSoftStory on, a copy with
                    // SoftStoryOnly true runs in the hidden instance if Prepare accepts it, and
                    // the main run turns EnableSoftStory off so the check is not done twice.
                    if (step.FirstRoundSettings != null && stepSettings.TryGetValue("EnableSoftStory", out var esWall) && IsTrue(esWall))
                    {
                        var soft = new Dictionary<string, object>(stepSettings, StringComparer.OrdinalIgnoreCase) { ["SoftStoryOnly"] = true };
                        if (await session.Prepare(manifest, soft, true, false, true))
                        {
                            stepSettings["EnableSoftStory"] = false;
                            log(""); log("⚡ " + title + " — نرمیِ طبقه موازی، در ایتبسِ پنهان");
                            // The parallel soft-story outcome is stored under the #soft key, and
                            // its output goes to shared/_side/<safe id>_soft_r<round>.
                            sides.Add(Hidden(session, manifest, soft, current, bag,
                                new PluginRunner.PackContext { WorkFolder = Path.Combine(context.WorkFolder, "soft_r" + r + "_" + (i + 1)) },
                                title + " — نرمیِ طبقه (موازی)", "نرمیِ طبقه", onLog, log, outcome, last,
                                manifest.Id + "#soft", Path.Combine(shared, "_side", SafeName(manifest.Id) + "_soft_r" + r)));
                        }
                    }

                    // Side steps outside certify rounds run in parallel only when the hidden
                    // instance can be prepared; otherwise they fall through and run inline like
                    // any other step.
                    if (side && !certify && await session.Prepare(manifest, stepSettings, true, true, true))
                    {
                        log(""); log("⚡ " + title + " — موازی، در ایتبسِ پنهان (زنجیره منتظرش نمی‌ماند)");
                        // Settings, model path, bag copy, title and round are captured in locals,
                        // because current, bag and the loop's r can change while the task is still
                        // running.
                        var sideSettings = stepSettings;
                        var sideFrom = current;
                        var sideBag = new Dictionary<string, object>(bag, StringComparer.OrdinalIgnoreCase);
                        var sideTitle = title;
                        var ri = r;
                        sides.Add(Task.Run(async () =>
                        {
                            var prefix = "   [" + baseTitle + "] ";
                            Action<string> relay = s => { if (onLog != null && !string.IsNullOrWhiteSpace(s)) onLog(prefix + s); };
                            var r2 = await PluginRunner.RunAsync(manifest, sideSettings, sideFrom, relay, sideBag, where).ConfigureAwait(false);
                            session.StepEnded(sideSettings);
                            var rec = new PackStepOutcome
                            {
                                ControlId = manifest.Id, Title = sideTitle, Ran = PluginRunner.IsSuccess(r2),
                                Passed = r2 != null && r2.Passed, Summary = r2 == null ? "" : r2.Summary, Result = r2,
                            };
                            lock (outcome)
                            {
                                outcome.Steps.Add(rec);
                                var key = manifest.Id + "#side";
                                if (last.TryGetValue(key, out var prev7)) prev7.Superseded = true;
                                last[key] = rec;
                            }
                            if (!rec.Ran)
                                log("   ⚠ " + baseTitle + ": " + Lang.T("pack.step.side.fail"));
                            else
                            {
                                session.Defer(() => CopyTree(Path.Combine(where.WorkFolder, "output"),
                                    Path.Combine(shared, "_side", SafeName(manifest.Id) + "_r" + ri)));
                                log("   ✅ " + baseTitle + " (موازی) تمام شد.");
                            }
                        }));
                        // The chain goes on without waiting; the side step appears in this round's
                        // list but adds no analyses and no changes.
                        ran.Add(baseTitle);
                        continue;
                    }

                    if (onStep != null) onStep(i + 1, total, title + (certify ? " — کنترلِ نهایی" : ""));
                    log(""); log(new string('─', 44)); log(title + (certify ? " — ✔ روشِ کامل" : ""));
                    var before = ModelSignature.Read(current);
                    // fast is false in certify rounds, so those rounds run with the full method.
                    var runResult = await FastStep(session, manifest, stepSettings, current, onLog, bag, where, !certify, log);
                    var runOutcome = new PackStepOutcome
                    {
                        ControlId = manifest.Id, Title = title,
                        Ran = PluginRunner.IsSuccess(runResult), Passed = runResult != null && runResult.Passed,
                        Summary = runResult == null ? "" : runResult.Summary, Result = runResult,
                    };
                    // Locked because parallel tasks may be adding to outcome.Steps at the same
                    // moment.
                    lock (outcome) { outcome.Steps.Add(runOutcome); }
                    ran.Add(baseTitle);
                    if (runOutcome.Ran && !runOutcome.Passed) failedLast.Add(i); else failedLast.Remove(i);
                    if (runOutcome.Ran && runOutcome.NotApplicable) notApplicable.Add(i);

                    if (!runOutcome.Ran)
                    {
                        if (side)
                        {
                            log("   ⚠ " + Lang.T("pack.step.side.fail"));
                            continue;
                        }
                        outcome.Ok = false; outcome.Stopped = true;
                        outcome.Summary = string.Format(Lang.T("pack.err.step"), i + 1, title)
                            + (string.IsNullOrWhiteSpace(runOutcome.Summary) ? "" : " — " + runOutcome.Summary.Trim());
                        report.AppendLine(string.Format(Lang.T("pack.round.line"), r, string.Join("، ", ran), roundAnalyses, "—"));
                        outcome.RoundsReport = report.ToString().TrimEnd();
                        // Parallel runs are awaited before returning, so none is still running
                        // after the pack stops.
                        await AwaitSides(sides, log, session);
                        return;
                    }

                    Harvest(bag, runResult, onLog);
                    // Any approximate result outside a certify round marks the whole round as
                    // approximate.
                    if (!certify && IsApprox(runResult)) approxRound = true;
                    var costed = AnalysesOf(runResult);
                    if (costed < 0) { approximate = true; costed = 1; }
                    roundAnalyses += costed;

                    var key2 = manifest.Id + (side ? "#side" : "") + (probe ? "#probe" : "");
                    lock (outcome)
                    {
                        if (last.TryGetValue(key2, out var prev)) prev.Superseded = true;
                        last[key2] = runOutcome;
                    }

                    var resultModel = runResult == null || string.IsNullOrWhiteSpace(runResult.ModelPath) || !File.Exists(runResult.ModelPath)
                        ? null : runResult.ModelPath;

                    if (side)
                    {
                        CopyTree(Path.Combine(where.WorkFolder, "output"),
                            Path.Combine(shared, "_side", SafeName(manifest.Id) + "_r" + r));
                        continue;
                    }
                    if (resultModel == null) { log("   " + Lang.T("pack.round.nochange")); continue; }
                    var after = ModelSignature.Read(resultModel);
                    var delta = ModelSignature.Compare(before, after);

                    if (probe)
                    {
                        if (delta.LoadShift > threshold || delta.Unknown)
                        {
                            log("   ✅ " + string.Format(Lang.T("pack.round.loads.adopt"), (delta.LoadShift * 100).ToString("0.#")));
                            delta.LoadsMoved = true;
                            changes.Merge(delta);
                            current = resultModel;
                            Advance(title, runResult);
                        }
                        else
                        {
                            log("   ℹ " + string.Format(Lang.T("pack.round.loads.skip"), (delta.LoadShift * 100).ToString("0.#"), spec.LoadShiftPercent));
                            runOutcome.Summary += " — " + string.Format(Lang.T("pack.round.loads.skip"), (delta.LoadShift * 100).ToString("0.#"), spec.LoadShiftPercent);
                        }
                        continue;
                    }
                    delta.LoadsMoved = delta.LoadShift > threshold;
                    changes.Merge(delta);
                    current = resultModel;
                    Advance(title, runResult);
                    log("   " + Lang.T("pack.round.delta") + delta.Describe(threshold));
                }

                // The round's parallel runs finish, and their outputs are copied, before the round
                // is judged.
                await AwaitSides(sides, log, session);

                totalAnalyses += roundAnalyses;
                report.AppendLine(string.Format(Lang.T("pack.round.line"), r, string.Join("، ", ran), roundAnalyses, changes.Describe(threshold))
                    + (certify ? " — ✔ روشِ کامل" : approxRound ? " — ⚡ سریع (کارِ مجازی)" : " — ⚡ سریع"));

                // lastKind and lastApprox describe the round just finished, and the cap check at
                // the top of the loop reads them.
                lastKind = kind;
                lastApprox = approxRound;
                if (!changes.Any)
                {
                    if (kind == "tail" && BuildingDue(pack.Pack.Steps, pendingBuilding, failedLast, notApplicable))
                    {
                        log(""); log("↪ " + Lang.T("pack.round.tail.done"));
                        kind = "verify";
                        continue;
                    }
                    // A certify round with no changes is the only way a run that took approximate
                    // shortcuts reaches convergence.
                    if (certify)
                    {
                        converged = true;
                        log("");
                        log(last.Values.Any(s => !s.Passed) ? ("⚠ " + string.Format(Lang.T("pack.round.stuck"), r)) : ("✅ " + string.Format(Lang.T("pack.round.converged"), r) + " — دورِ آخر با روشِ کامل."));
                        break;
                    }
                    // A fast round with no changes and no approximate result already counts as
                    // converged, since it took no shortcut.
                    if (!approxRound)
                    {
                        converged = true;
                        log("");
                        log(last.Values.Any(s => !s.Passed) ? ("⚠ " + string.Format(Lang.T("pack.round.stuck"), r)) : ("✅ " + string.Format(Lang.T("pack.round.converged"), r) + " — دورِ آخر بی میان\u200Cبرِ تقریبی (همان تحلیل\u200Cهای کامل)."));
                        break;
                    }
                    // Here no change was seen only with shortcuts, so a certify round follows.
                    log(""); log("↪ دورهای سریع دیگر چیزی عوض نمی‌کنند — دورِ کنترلِ نهایی با روشِ کامل (همان «شروع»).");
                    kind = "certify";
                    continue;
                }
                // Changes found by a certify round send the loop back to fast rounds; deferred
                // building changes are dropped, because the certify round already ran the
                // building-level steps.
                if (certify)
                {
                    log(""); log("↩ دورِ کنترلِ نهایی چیزی عوض کرد — برگشت به دورهای سریع.");
                    pendingBuilding = null;
                }
                if (kind == "verify")
                    pendingBuilding = null;
                if (changes.IsLocal(tailMembers, threshold))
                {
                    if (pendingBuilding == null) pendingBuilding = new ModelChanges();
                    pendingBuilding.Merge(changes);
                    previous = changes;
                    kind = "tail";
                }
                else
                {
                    var meet = new ModelChanges();
                    meet.Merge(pendingBuilding);
                    meet.Merge(changes);
                    previous = meet;
                    pendingBuilding = null;
                    kind = "full";
                }

                var endSig = ModelSignature.Read(current);
                if (endSig != null)
                {
                    if (roundEnds.Any(e => SameModel(e, endSig, threshold)))
                    {
                        cycled = true;
                        log(""); log("⚠ " + string.Format(Lang.T("pack.round.cycle"), r));
                        // A cycle found in an approximate round gets one certify round, with max
                        // lowered to r so the loop ends after it; otherwise the cycle ends the
                        // loop. In both cases the matching signature is not added to roundEnds.
                        if (!certify && approxRound)
                        {
                            kind = "certify";
                            max = Math.Min(max, r);
                        }
                        else
                            break;
                    }
                    else
                        roundEnds.Add(endSig);
                }
            }

            // Parallel runs from the last round are awaited before the final steps read the model.
            await AwaitSides(sides, log, session);

            for (var i = 0; i < total; i++)
            {
                var step = pack.Pack.Steps[i];
                if (!step.Final) continue;
                if (roundsUsed <= 1 && pack.Pack.Steps.Any(o => !o.Final
                    && string.Equals(o.ControlId, step.ControlId, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var manifest = steps[i];
                var baseTitle = !string.IsNullOrWhiteSpace(step.Title) ? step.Title : (manifest.Title ?? manifest.Key);
                // Here a final step counts as covered only after convergence in a certify round
                // that applied this control's FirstRoundSettings.
                if (converged && lastKind == "certify" && softChecked.Contains(manifest.Id))
                {
                    log(""); log("✅ " + baseTitle + " — " + Lang.T("pack.round.final.covered"));
                    report.AppendLine(string.Format(Lang.T("pack.round.finalline"), baseTitle, 0, Lang.T("pack.round.final.covered")));
                    continue;
                }
                var title = string.Format(Lang.T("pack.round.final"), baseTitle);
                if (onStep != null) onStep(i + 1, total, title);
                log(""); log(new string('─', 44)); log(title);
                var ctx = new PluginRunner.PackContext { WorkFolder = Path.Combine(context.WorkFolder, "final_" + (i + 1)) };
                var stepSettings = StepSettings(manifest, step, bag, formValues);
                stepSettings["keepEtabsOpen"] = false;
                stepSettings["keepCadOpen"] = false;
                // A final step whose settings ask for SoftStoryOnly runs in parallel in the hidden
                // instance when Prepare allows it; it is reported with zero analyses, and its
                // results arrive through the later AwaitSides.
                if (stepSettings.TryGetValue("SoftStoryOnly", out var soWall) && IsTrue(soWall) && await session.Prepare(manifest, stepSettings, true, false, true))
                {
                    log("   ⚡ موازی، در ایتبسِ پنهان");
                    sides.Add(Hidden(session, manifest, stepSettings, current, bag, ctx, title, baseTitle, onLog, log, outcome, last,
                        manifest.Id + "#final", Path.Combine(shared, "_final", SafeName(manifest.Id))));
                    report.AppendLine(string.Format(Lang.T("pack.round.finalline"), baseTitle, 0, "موازی"));
                    continue;
                }
                // Other final steps run inline with the full method, with fast set to false.
                var pr = await FastStep(session, manifest, stepSettings, current, onLog, bag, ctx, false, log);
                var ran2 = new PackStepOutcome
                {
                    ControlId = manifest.Id, Title = title,
                    Ran = PluginRunner.IsSuccess(pr), Passed = pr != null && pr.Passed,
                    Summary = pr == null ? "" : pr.Summary, Result = pr,
                };
                lock (outcome)
                {
                    outcome.Steps.Add(ran2);
                    last[manifest.Id + "#final"] = ran2;
                }
                if (ran2.Ran) Harvest(bag, pr, onLog);
                current = UpgradedByFinal(pr, current, log);
                var fcosted = AnalysesOf(pr);
                if (fcosted < 0) { approximate = true; fcosted = 1; }
                totalAnalyses += fcosted;
                report.AppendLine(string.Format(Lang.T("pack.round.finalline"), baseTitle, fcosted, ran2.Summary == null ? "" : ran2.Summary.Trim()));
                CopyTree(Path.Combine(ctx.WorkFolder, "output"), Path.Combine(shared, "_final", SafeName(manifest.Id)));
            }

            // Every hidden final run finishes, and its outputs are copied, before the report is
            // built.
            await AwaitSides(sides, log, session);

            // نتیجهٔ نرمیِ طبقه وقتی مرحلهٔ پایانیِ همان کنترل اجرا شده، کنار گذاشته می‌شود.
            lock (outcome)
            {
                // A #soft outcome is superseded when a #final outcome for the same control ran;
                // for example, abc#soft gives way to abc#final, so Describe counts that control
                // once.
                foreach (var kv in last.ToList())
                    if (kv.Key.EndsWith("#soft", StringComparison.Ordinal)
                        && last.TryGetValue(kv.Key.Substring(0, kv.Key.Length - "#soft".Length) + "#final", out var fin)
                        && fin != null && fin.Ran)
                        kv.Value.Superseded = true;
            }

            var lastModel = WithProjectName(current, projectStem, shared);
            if (lastModel != null)
            {
                outcome.FinalModel = lastModel;
                Advance(Lang.T("pack.chain"), new PluginRunResult { ModelPath = lastModel });
            }

            var allPassed = last.Values.Any(s => !s.Passed);
            string coa;
            if (converged)
                coa = string.Format(Lang.T(allPassed ? "pack.round.sum.okfail" : "pack.round.sum.ok"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            else if (cycled)
                coa = string.Format(Lang.T("pack.round.sum.cycle"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            else
                coa = string.Format(Lang.T("pack.round.sum.cap"), roundsUsed, totalAnalyses + (approximate ? "+" : ""));
            // The added note states whether the last round was free of shortcuts, and
            // session.Describe is appended at the end of the report.
            var rep = coa + (lastKind == "certify" || !lastApprox
                ? " ⚡ شروع سریع — دورِ آخر با روشِ کامل (بی میان\u200Cبرِ تقریبی)."
                : " ⚡ شروع سریع — ⚠ دورِ آخر میان\u200Cبرِ تقریبی داشت.")
                ;
            var failingTitles = last.Values.Where(s => !s.Passed)
                .Select(s => "  • " + s.Title + (string.IsNullOrWhiteSpace(s.Summary) ? "" : " — " + s.Summary.Trim())).ToList();
            rep = rep + "\n" + report.ToString().TrimEnd();
            if (!converged && previous != null)
                rep += "\n" + Lang.T("pack.round.remaining") + previous.Describe(threshold);
            if (failingTitles.Count > 0)
                rep += "\n" + Lang.T("pack.round.failing") + "\n" + string.Join("\n", failingTitles);
            rep += "\n" + session.Describe();
            outcome.RoundsReport = rep;
            log(""); log(rep);
        }

        private static void PreloadPackValues(Dictionary<string, object> bag, string modelPath, Action<string> onLog)
        {
            // Reads the saved values file from the current model's folder into the bag; a blank
            // model path, a missing file, unreadable JSON or any other error leaves the bag as it
            // was.
            try
            {
                if (string.IsNullOrWhiteSpace(modelPath)) return;
                var file = Path.Combine(Path.GetDirectoryName(modelPath) ?? "", PackValuesFile);
                if (!File.Exists(file)) return;

                var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(file, System.Text.Encoding.UTF8));
                if (saved == null) return;

                // Blank keys, null values, and paths into an earlier run's temp pack folder that
                // no longer exist are skipped.
                foreach (var kv in saved)
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null && !LostTempPath(kv.Value))
                        bag[kv.Key] = kv.Value;
                // LateralSystem falls back to LateralSystemX when only the latter was saved.
                if (!bag.ContainsKey("LateralSystem") && bag.TryGetValue("LateralSystemX", out var sx))
                    bag["LateralSystem"] = sx;

                if (onLog != null)
                    onLog(Lang.T("pack.values.loaded") + Path.GetFileName(Path.GetDirectoryName(file)));
            }
            catch { }
        }

        private static void SavePackValues(string folder, System.Collections.Generic.IDictionary<string, object> formValues,
            Dictionary<string, object> bag, string shared)
        {
            // Writes the values file into folder; a blank or missing folder writes nothing, and
            // any error is swallowed.
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

                var values = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // From the bag only scalar and JSON values are kept; form values then win over
                // them unless they are collections.
                foreach (var kv in bag)
                    if (kv.Value is string || kv.Value is bool || kv.Value is double || kv.Value is int || kv.Value is long
                        || kv.Value is Newtonsoft.Json.Linq.JValue)
                        values[kv.Key] = kv.Value;
                if (formValues != null)
                    foreach (var kv in formValues)
                        if (kv.Value != null && !(kv.Value is System.Collections.ICollection))
                            values[kv.Key] = kv.Value;
                // Status, Warnings and AnalysesRun hold per-step results and are not saved.
                foreach (var stale in new[] { "Status", "Warnings", "AnalysesRun" })
                    values.Remove(stale);

                // مسیرهای درون پوشهٔ موقت به پوشهٔ خروجی نگاشته می‌شوند؛ آنچه آنجا نمانده حذف می‌شود.
                foreach (var key in values.Keys.ToList())
                {
                    var p = PathText(values[key]);
                    if (p == null) continue;
                    // Example: with shared C:\T\output, the value C:\T\output\Drawings\A.dwg and
                    // folder D:\Out\R map to D:\Out\R\Drawings\A.dwg, which is kept only if that
                    // file exists. A path into shared that did not survive, or any path under the
                    // temp pack root, is dropped, and other paths stay unchanged.
                    var inside = UnderFolder(p, shared) ? Path.Combine(folder, p.Substring(shared.Length).TrimStart('\\', '/')) : null;
                    if (inside != null && (File.Exists(inside) || Directory.Exists(inside)))
                        values[key] = inside;
                    else if (inside != null || IsPackTemp(p))
                        values.Remove(key);
                }

                File.WriteAllText(Path.Combine(folder, PackValuesFile),
                    Newtonsoft.Json.JsonConvert.SerializeObject(values, Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private static string PathText(object v)
        {
            // Accepts a plain string or string JValue of at least 4 characters with no invalid
            // path characters, rooted with a drive letter or starting with two backslashes; C:\a
            // passes, while \a or relative text gives null.
            string s = (v as Newtonsoft.Json.Linq.JValue)?.Value as string ?? v as string;
            if (string.IsNullOrWhiteSpace(s) || s.Length < 4) return null;
            if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
            try { return Path.IsPathRooted(s) && (s[1] == ':' || s.StartsWith("\\\\")) ? s : null; }
            catch { return null; }
        }

        private static bool UnderFolder(string path, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            var root = folder.TrimEnd('\\', '/');
            // A separator must follow the root, so C:\out2\x is not inside C:\out, and a folder is
            // not inside itself.
            return path.Length > root.Length
                && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (path[root.Length] == '\\' || path[root.Length] == '/');
        }

        private static bool IsPackTemp(string path)
        {
            // Uses the same temp root under which RunAsync builds each run's work folder, so it
            // matches temporary files from any run.
            return UnderFolder(path, Path.Combine(Path.GetTempPath(), AppBrand.DataFolderName, "Packs"));
        }

        private static bool LostTempPath(object v)
        {
            var p = PathText(v);
            // Only temp pack paths that no longer exist count as lost; other paths are kept even
            // when missing.
            return p != null && IsPackTemp(p) && !File.Exists(p) && !Directory.Exists(p);
        }

        private static bool EtabsFailed(PluginRunResult r)
        {
            // A null result counts as a host failure; otherwise the summary and messages are
            // scanned, ignoring case, for the listed connection-failure phrases, and any one match
            // triggers the single retry.
            if (r == null) return true;
            var text = (r.Summary ?? "") + " " + string.Join(" ", r.Messages ?? new System.Collections.Generic.List<string>());
            foreach (var token in new[] { "IPC Port", "pipe has been ended", "RPC_E_", "باز کردن مدل ناموفق", "returned no result", "ارتباط با ایتبس وسطِ کار قطع شد" })
                if (text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void WaitUntilFree(string path, Action<string> log)
        {
            // There is nothing to wait for when the path is blank or the file doesn't exist.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            var hasta = DateTime.Now.AddMinutes(2);
            var said = false;
            // Tries an exclusive read-write open every 2 seconds for up to 2 minutes. Success
            // returns at once, and an IO error means another process still holds the file, so it
            // tries again. Any other error returns at once, and after the deadline it returns
            // silently so the step runs anyway.
            while (DateTime.Now < hasta)
            {
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    return;
                }
                catch (IOException)
                {
                    // The wait message is logged once per call, not every 2 seconds.
                    if (!said) { log("   ⏳ " + Lang.T("pack.round.wait")); said = true; }
                    System.Threading.Thread.Sleep(2000);
                }
                catch { return; }
            }
        }

        private static int AnalysesOf(PluginRunResult result)
        {
            // Returns -1 when AnalysesRun is missing, null or not a number, which callers count as
            // one analysis with approximate set; a value such as 2.9 is truncated to 2.
            if (result == null || result.Values == null || !result.Values.TryGetValue("AnalysesRun", out var a) || a == null)
                return -1;
            if (!double.TryParse(System.Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                return -1;
            return (int)v;
        }

        private static string WithProjectName(string model, string stem, string shared)
        {
            try
            {
                // Returns null for a blank model or stem, a missing file, or an exception while
                // copying, and in those cases no final model is set.
                if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(stem) || !File.Exists(model))
                    return null;
                var current = Path.GetFileNameWithoutExtension(model);
                // A model already named after the project and already inside shared is used as it
                // is.
                if (string.Equals(current, stem, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetDirectoryName(model), shared, StringComparison.OrdinalIgnoreCase))
                    return model;
                Directory.CreateDirectory(shared);
                // Every file sharing the model's base name is copied with that base replaced, so
                // r3.mdl and r3.log become Proj.mdl and Proj.log in shared, overwriting older
                // copies.
                foreach (var part in Directory.GetFiles(Path.GetDirectoryName(model), current + ".*"))
                    File.Copy(part, Path.Combine(shared, stem + Path.GetFileName(part).Substring(current.Length)), true);
                var copy = Path.Combine(shared, stem + Path.GetExtension(model));
                return File.Exists(copy) ? copy : null;
            }
            catch { return null; }
        }

        private static string SafeName(string s)
        {
            // Letters, digits, dots and hyphens are kept and every other character becomes an
            // underscore, so ctl id/2 gives ctl_id_2; null gives an empty string.
            var b = new StringBuilder();
            foreach (var ch in s ?? "")
                b.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' ? ch : '_');
            return b.ToString();
        }

        private static void CopyTree(string from, string to)
        {
            // Copies every file under from to the same relative path under to, overwriting
            // existing files; a missing source does nothing, and the first error silently stops
            // the copy, leaving later files uncopied.
            try
            {
                if (!Directory.Exists(from)) return;
                foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(to, file.Substring(from.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            catch { }
        }

        private static string Keep(ControlManifest pack, string shared, Action<string> onLog)
        {
            // Copies the whole shared tree into a new output folder named after the pack; it
            // returns null when shared is missing or empty, or when copying fails, in which case
            // the error message is logged.
            try
            {
                if (!Directory.Exists(shared)) return null;
                var all = Directory.GetFiles(shared, "*", SearchOption.AllDirectories);
                if (all.Length == 0) return null;

                var folder = new OutputPathService().CreateOutputFolder(SafeFolderName(pack));
                foreach (var file in all)
                {
                    var destination = Path.Combine(folder, file.Substring(shared.Length).TrimStart('\\', '/'));
                    var above = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(above)) Directory.CreateDirectory(above);
                    File.Copy(file, destination, true);
                }
                if (onLog != null)
                    onLog(Lang.T("pib7967e45") + folder);
                return folder;
            }
            catch (Exception ex)
            {
                if (onLog != null)
                    onLog(Lang.T("pid5287c67") + ex.Message);
                return null;
            }
        }

        private static string UpgradedByFinal(PluginRunResult result, string current, Action<string> log)
        {
            // Keeps current unless the result's WallUpgradedModelPath names an existing file,
            // which then becomes the model for later steps.
            if (result == null || result.Values == null || !result.Values.TryGetValue("WallUpgradedModelPath", out var upgraded))
                return current;
            var path = upgraded == null ? null : upgraded.ToString();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return current;
            if (log != null) log("   ↻ " + Path.GetFileName(path) + " — دیوارهای ارتقایافته در مدلِ نهایی");
            return path;
        }

        private static void Relink(PackRunResult outcome, string modelExtension)
        {
            // Without a kept output folder, the project keeps pointing wherever the last step left
            // it.
            if (string.IsNullOrWhiteSpace(outcome.OutputFolder))
                return;
            var found = ProjectSession.FindProducedModel(outcome.OutputFolder, modelExtension);
            if (string.IsNullOrWhiteSpace(found))
                return;
            Advance(Lang.T("pack.chain"), new PluginRunResult { ModelPath = found });
        }

        private static string SafeFolderName(ControlManifest pack)
        {
            // Takes the run folder name AppBrand gives for the pack id, or pack when there is
            // none, and replaces every character other than letters, digits, underscore, hyphen
            // and dot with an underscore.
            var raw = pack == null ? null : AppBrand.RunFolderName(pack.Id);
            if (string.IsNullOrWhiteSpace(raw)) raw = "pack";
            var sb = new StringBuilder();
            foreach (var c in raw)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        private static void TryDelete(string folder)
        {
            // Deletes recursively; a folder still in use simply stays, because errors are ignored.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }

        private static System.Collections.Generic.Dictionary<string, object> StepSettings(
            ControlManifest manifest, PackStep step, System.Collections.Generic.IDictionary<string, object> bag,
            System.Collections.Generic.IDictionary<string, object> formValues)
        {
            // Builds a step's settings in rising precedence: form field defaults, control settings
            // sent with the form or else remembered ones, bag values, the pack step's own
            // Settings, and then the form values. Only keys declared in the manifest's form are
            // taken from any source, except step.Settings, which can add any key. For example, a
            // default of 3, a bag value of 4, a step setting of 5 and empty form text give 5.
            var settings = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var keys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest.Form != null)
                foreach (var field in manifest.Form)
                    if (field != null && !string.IsNullOrWhiteSpace(field.Key))
                    {
                        keys.Add(field.Key);
                        if (field.Default != null)
                            settings[field.Key] = field.Default;
                    }

            // Settings sent for this control under __controls take the place of its remembered
            // settings; internal keys and computed pack keys are never copied from either source.
            var inner = ControlsFromForm(formValues, manifest) ?? ControlSettingsStore.Remembered(manifest, null);
            if (inner != null)
                foreach (var kv in inner)
                    if (keys.Contains(kv.Key) && kv.Value != null
                        && !ControlSettingsStore.IsInternal(kv.Key) && !PackSettingsLayout.Computed.Contains(kv.Key))
                        settings[kv.Key] = kv.Value;

            if (bag != null)
                foreach (var kv in bag)
                    if (keys.Contains(kv.Key) && kv.Value != null)
                        settings[kv.Key] = kv.Value;

            if (step.Settings != null)
                foreach (var kv in step.Settings)
                    settings[kv.Key] = kv.Value;

            // Non-string form values, including false and 0, always override what is held for a
            // declared key.
            if (formValues != null)
                foreach (var kv in formValues)
                    // متن خالیِ فرم مقدارِ موجود را پاک نمی‌کند.
                    if (keys.Contains(kv.Key) && kv.Value != null
                        && !(kv.Value is string doAgree && string.IsNullOrWhiteSpace(doAgree)
                             && settings.TryGetValue(kv.Key, out var held) && !string.IsNullOrWhiteSpace(Convert.ToString(held))))
                        settings[kv.Key] = kv.Value;

            return settings;
        }

        private static System.Collections.Generic.IDictionary<string, object> ControlsFromForm(
            System.Collections.Generic.IDictionary<string, object> formValues, ControlManifest manifest)
        {
            // Expects __controls to map an id to a settings dictionary; any other shape, or no
            // entry for the manifest's id (or its key when the id is null), gives null, so
            // remembered settings are used.
            if (formValues == null || manifest == null) return null;
            if (!formValues.TryGetValue(ControlsKey, out var v)) return null;
            var all = v as System.Collections.Generic.IDictionary<string, System.Collections.Generic.Dictionary<string, object>>;
            return all != null && all.TryGetValue(manifest.Id ?? manifest.Key ?? "", out var one) ? one : null;
        }

        private static bool StepDisabled(PackStep step, System.Collections.Generic.IDictionary<string, object> formValues)
        {
            // A step is disabled only when its EnabledBy form value is false, the text false in
            // any case, or 0; no EnabledBy, no form values, or a missing or null value leaves it
            // enabled.
            if (step == null || string.IsNullOrWhiteSpace(step.EnabledBy) || formValues == null) return false;
            if (!formValues.TryGetValue(step.EnabledBy, out var v) || v == null) return false;
            if (v is bool b) return !b;
            var s = System.Convert.ToString(v).Trim();
            return s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0";
        }

        private static void Harvest(System.Collections.Generic.Dictionary<string, object> bag, PluginRunResult result, Action<string> onLog)
        {
            // Copies every non-null result value into the bag under its trimmed key, so a later
            // step's value replaces an earlier one. It then logs the summary with a mark for not
            // applicable, passed, warning status or failure, checked in that order.
            if (result == null || result.Values == null || result.Values.Count == 0)
                return;

            foreach (var kv in result.Values)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                bag[kv.Key.Trim()] = kv.Value;
            }

            if (onLog != null && !string.IsNullOrWhiteSpace(result.Summary))
            {
                object st;
                bool warn = result.Values.TryGetValue("Status", out st) && string.Equals(Convert.ToString(st), "warning", StringComparison.OrdinalIgnoreCase);
                onLog((PluginRunResult.IsNotApplicable(result) ? "ℹ " + Lang.T("run.na") + " — " : result.Passed ? "✅ " : warn ? "⚠ " : "✖ ") + result.Summary);
            }
        }

        /// <summary>نتیجهٔ این مرحله مدلِ جاریِ پروژه می‌شود.</summary>
        private static void Advance(string title, PluginRunResult result)
        {
            // A result without a model path leaves the project's model as it is.
            if (result == null || string.IsNullOrWhiteSpace(result.ModelPath))
                return;

            var path = result.ModelPath;
            // Without WPF in the process (Mono) there is no UI thread to hand over to.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
            {
                ProjectSession.AdvanceModel(title, path);
                return;
            }
            // With WPF loaded, the update goes through the UI dispatcher.
            AdvanceOnUi(title, path);
        }

        private static void AdvanceOnUi(string title, string path)
        {
            // Runs inline when there is no application or dispatcher, or when already on the
            // dispatcher's thread; otherwise Invoke blocks until the UI thread has applied the
            // change.
            var ui = Application.Current == null ? null : Application.Current.Dispatcher;
            if (ui == null || ui.CheckAccess())
                ProjectSession.AdvanceModel(title, path);
            else
                ui.Invoke(() => ProjectSession.AdvanceModel(title, path));
        }

        public static double MarkupFor(ControlManifest pack)
        {
            // The markup is waived when Identity.Hwid matches the pack's author or root owner; an
            // empty Hwid or no match pays the full markup, and a markup of zero or less gives 0.
            if (pack == null || !pack.IsPack) return 0;
            if (pack.Pack.Markup <= 0) return 0;
            var me = Identity.Hwid;
            if (string.IsNullOrWhiteSpace(me)) return pack.Pack.Markup;
            if (Owns(pack.AuthorHwid, me) || Owns(pack.RootHwid, me))
                return 0;
            return pack.Pack.Markup;
        }

        private static bool Owns(string owner, string me)
        {
            // Ownership needs a non-blank owner that equals me after trimming, ignoring case.
            return !string.IsNullOrWhiteSpace(owner) && string.Equals(owner.Trim(), me, StringComparison.OrdinalIgnoreCase);
        }

        public static double TotalPriceFor(ControlManifest pack)
        {
            // A fixed price from PriceBook wins outright; otherwise the price is the markup plus
            // each ingredient with a positive price not authored by the caller, so a markup of 2
            // with ingredients of 3 (own) and 4 gives 6.
            if (pack == null || !pack.IsPack) return 0;
            var fixedPrice = PriceBook.Of(pack.Id);
            if (fixedPrice.HasValue) return fixedPrice.Value;

            double fee = MarkupFor(pack);
            if (pack.Pack.Ingredients == null) return fee;
            var me = Identity.Hwid;
            foreach (var i in pack.Pack.Ingredients)
            {
                if (i == null || i.Price <= 0 || Owns(i.AuthorHwid, me)) continue;
                fee += i.Price;
            }
            return fee;
        }

        private static string AffordPack(ControlManifest pack)
        {
            // Returns the refusal text, or null to allow the run; standalone builds, a price of
            // zero or less, and any exception while checking all allow it.
            if (AppBrand.Standalone) return null;
            try
            {
                if (Wallet.IsBanned) return Lang.T("pp.banned");
                var price = TotalPriceFor(pack);
                if (price <= 0) return null;
                if (Wallet.OfflineLimitReached)
                    return Lang.T("");
                // The credit message is formatted with the price and the current Balance.
                if (!Wallet.CanAfford(price))
                    return string.Format(Lang.T("pack.err.credit"), price, Wallet.Balance);
                return null;
            }
            catch { return null; }
        }

        private static void ChargePack(ControlManifest pack, PackRunResult outcome)
        {
            try
            {
                // The session id joins the pack folder name, the UTC time in yyyyMMdd-HHmmss form,
                // and the first six hex characters of a new GUID.
                var price = TotalPriceFor(pack);
                var session = string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}",
                    SafeFolderName(pack), DateTime.UtcNow, Guid.NewGuid().ToString("N").Substring(0, 6));
                // Reports the pack as succeeded with the original model path, the kept output
                // folder, 0 and the total price; errors are ignored, so charging never fails the
                // run.
                PostControlHooks.OnControlSucceeded(pack.Id, session,
                    ProjectSession.OriginalModelPath ?? "", outcome.OutputFolder ?? "",
                    0, price);
            }
            catch { }
        }

        internal static bool HarmlessEtabsLine(string line)
        {
            // Blank lines, lines starting with Cannot open file or BufferFileIn, and fileName =
            // lines whose extension starts with .Y or .K, in any case, count as harmless; every
            // other line does not.
            var raw = (line ?? "").Trim();
            if (raw.Length == 0) return true;
            if (raw.StartsWith("Cannot open file", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw.StartsWith("BufferFileIn", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw.StartsWith("fileName =", StringComparison.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(raw).ToUpperInvariant();
                if (ext.StartsWith(".Y") || ext.StartsWith(".K")) return true;
            }
            return false;
        }

        private static string Describe(PackRunResult outcome)
        {
            // Counts each outcome that is not superseded: not-applicable outcomes are listed
            // separately and passed ones are counted. A failing outcome is listed as a warning
            // only when it ran with Status warning, and as a failure otherwise.
            var pass = 0;
            var fail = new System.Collections.Generic.List<string>();
            var warned = new System.Collections.Generic.List<string>();
            var na = new System.Collections.Generic.List<string>();
            foreach (var s in outcome.Steps)
            {
                if (s.Superseded) continue;
                if (s.NotApplicable) { na.Add((s.Title ?? s.ControlId) + (string.IsNullOrWhiteSpace(s.Summary) ? "" : " — " + s.Summary)); continue; }
                if (s.Passed) { pass++; continue; }
                object st = null;
                var warn = s.Result != null && s.Result.Values != null && s.Result.Values.TryGetValue("Status", out st)
                    && string.Equals(Convert.ToString(st), "warning", StringComparison.OrdinalIgnoreCase);
                var title = (s.Title ?? s.ControlId) + (string.IsNullOrWhiteSpace(s.Summary) ? "" : " — " + s.Summary);
                if (warn && s.Ran) warned.Add(title); else fail.Add(title);
            }

            // نام مدل نهایی: مدل پایانی بسته، وگرنه آخرین مدلی که مرحله‌ای ساخته است.
            var finalName = string.IsNullOrWhiteSpace(outcome.FinalModel) ? null : Path.GetFileName(outcome.FinalModel);
            // Without a final model, the name comes from the latest step, searching backwards,
            // whose result names a model.
            for (var k = outcome.Steps.Count - 1; k >= 0 && finalName == null; k--)
            {
                var rv = outcome.Steps[k].Result;
                if (rv != null && !string.IsNullOrWhiteSpace(rv.ModelPath))
                    finalName = Path.GetFileName(rv.ModelPath);
            }
            // The closing line follows the worst outcome: failure first (with a rounds variant
            // when a rounds report exists), then warning, then ok; with no model name at all it is
            // omitted.
            var endTag = finalName == null ? "" : "\n" + string.Format(Lang.T(fail.Count > 0
                ? (outcome.RoundsReport != null ? "pack.final.fail.rounds" : "pack.final.fail")
                : warned.Count > 0 ? "pack.final.warn" : "pack.final.ok"), finalName);

            var naText = "";
            if (na.Count > 0)
            {
                naText = "\n" + string.Format(Lang.T("pack.done.na"), na.Count);
                foreach (var t in na) naText += "\n" + Lang.T("pack.step.na") + t;
            }

            // When nothing failed or warned but nothing passed either and some steps were not
            // applicable, only the not-applicable text is shown, with its leading newline removed.
            if (fail.Count == 0 && warned.Count == 0)
                return (pass == 0 && naText.Length > 0 ? naText.Substring(1) : string.Format(Lang.T("pack.done.all"), pass) + naText) + endTag;
            var text = string.Format(Lang.T("pack.done.mix"), pass, warned.Count, fail.Count);
            foreach (var t in warned) text += "\n" + Lang.T("pack.step.warn") + t;
            foreach (var t in fail) text += "\n" + Lang.T("pack.step.fail") + t;
            return text + naText + endTag;
        }
    }
}
