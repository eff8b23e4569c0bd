/*
 * Hosts the generated form of one control below a header that shows the active model and offers
 * back and home buttons. Before the form appears, its fields are prefilled from a
 * "_pack_values.json" file in the model's folder. Beam-role fields are first copied from their
 * auto-detected counterparts unless a non-blank value was already saved for the same model. Notes
 * report how many values came from the model and which beam roles were filled. The form's run
 * events toggle the shell's SingleRunning flag, which blocks navigation while a run is in
 * progress. They also send start and end usage events that share one run id and a stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;
using ETABS.Desktop.Services;
using ETABS.Desktop.Views.Controls;
using Newtonsoft.Json;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    /// <summary>
    /// جریان «کنترل مستقل»: این صفحه فرم جاسازی‌شدهٔ همان کنترل را نشان می‌دهد؛
    /// انتخاب فایل مدل در فرم پنهان است و شروع و پایان اجرا در گزارش مصرف ثبت می‌شود.
    /// </summary>
    public class SingleControlPage : Grid
    {
        private readonly ControlManifest _control;
        /// <summary>
        /// A 12-character prefix of a GUID's 32 hex digits. It is replaced at each run start so
        /// that the start and end events of one run share an id.
        /// </summary>
        private string _runId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Null until the first run starts. Event reports 0 seconds in that case.
        /// </summary>
        private Stopwatch _watch;

        public string Model { get; private set; }

        public SingleControlPage(ShellWindow shell, ControlManifest control, string model)
        {
            _control = control;
            Model = model;
            ProjectSession.SetOriginalModel(model);

            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var head = new StackPanel { Margin = new Thickness(30, 14, 30, 4) };
            var headBar = new DockPanel();
            var badge = Ui.Pill("مدل فعال: " + Path.GetFileName(model), Theme.Pri, Theme.PriSoft);
            DockPanel.SetDock(badge, Dock.Left);
            headBar.Children.Add(badge);
            var ext = ((Path.GetExtension(model ?? "") ?? "").ToLowerInvariant());
            // Models with a .fdb or .f2k extension go back to the drawing page. Any other model
            // goes back to the control picker for the same path.
            var isSafeFile = ext == ".fdb" || ext == ".f2k";
            var back = Ui.Outline("→ بازگشت", () =>
            {
                // Back and home do nothing while a single run is active.
                if (shell.SingleRunning) return;
                if (isSafeFile) shell.ShowDrawing();
                else shell.ShowControlPick(model);
            });
            var home = Ui.Outline("صفحه اصلی", () =>
            {
                if (!shell.SingleRunning) shell.ShowDrawing();
            });
            headBar.Children.Add(Ui.Buttons(back, home));
            head.Children.Add(headBar);
            Children.Add(head);

            // فرم جاسازی‌شدهٔ همین کنترل (انتخاب فایل مدل پنهان می‌شود)
            var form = new GeneratedControlView(control) { FlowDirection = FlowDirection.RightToLeft };
            form.HideFilePicker();

            // مقادیر فرم از فایل مقادیر کنار مدل پیش‌پر می‌شوند.
            var modelValues = ModelValues(model) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var assigned = 0;
            var beamRoleDetected = BeamRoleDefaults(control, model, modelValues, out assigned);
            // Subtracts the role entries that BeamRoleDefaults wrote into the dictionary from the
            // Prefill result, so those roles are reported by the second note instead. For example,
            // a result of 7 with 2 roles assigned reports 5.
            var detected = form.Prefill(modelValues) - assigned;
            if (detected > 0)
                head.Children.Add(Ui.Note(
                    "✔ " + ChainRunner.Num(detected) + " مقدار (مثل تراز پایه، خرپشته، تعداد طبقه و پارامترهای ۲۸۰۰) " +
                        "از خود این مدل خوانده شد؛ لطفاً بررسی کنید.", Theme.Ok, Theme.OkSoft));
            if (beamRoleDetected.Count > 0)
                head.Children.Add(Ui.Note(
                    "✔ " + string.Join("، ", beamRoleDetected) + " بر اساس نقش تیرهای همین مدل پر شد (تشخیص خودکار " +
                        "هنگام ساخت مدل). می\u200Cتوانید آن را تغییر دهید یا از نقشه انتخاب کنید؛ کادر خالی هنگام اجرا " +
                        "از خود مدل تشخیص داده می\u200Cشود و «-» به معنای هیچ\u200Cکدام است.", Theme.Ok, Theme.OkSoft));

            // Marks the shell busy, closes any hidden ETABS instance left by plan picking, and
            // starts a fresh run id and stopwatch before logging "pack_start".
            form.RunStarted += () =>
            {
                shell.SingleRunning = true;
                PlanPickWindow.CloseHiddenEtabs();
                _runId = Guid.NewGuid().ToString("N").Substring(0, 12);
                _watch = Stopwatch.StartNew();
                AppServices.Usage.Track(Event("pack_start", null));
            };
            // The busy flag is cleared even when the result is null. PlanGate is notified only for
            // a successful result.
            form.RunFinished += r =>
            {
                shell.SingleRunning = false;
                AppServices.Usage.Track(Event("pack_end", r));
                if (r != null && r.Ok)
                    PlanGate.Completed("control", null, "control", PackSettingsLayout.Short(_control.Id), _runId);
            };

            Grid.SetRow(form, 1);
            Children.Add(form);
        }

        /// <summary>
        /// کلید فیلد فرم، کلید مقدار تشخیص‌داده‌شده از مدل، و نام نمایشی هر نقش تیر.
        /// </summary>
        private static readonly string[][] RoleKeys =
        {
            new[] { "PerimeterBeamLabels", "AutoPerimeterBeamLabels", "تیرهای پیرامونی" },
            new[] { "ExcludedBeamLabels", "AutoExcludedBeamLabels", "تیرهای کنارگذاشتنی" },
            new[] { "IgnoredBeamLabels", "AutoIgnoredBeamLabels", "تیرهای مستثنا" },
            new[] { "EquilibriumBeams", "AutoEquilibriumBeams", "تیرهای پیچش تعادلی" },
        };

        /// <summary>
        /// For each role in RoleKeys whose first key is a field of the form, copies the
        /// auto-detected value (the second key) into the field key as a string, using "" when it is
        /// absent. A role is skipped when saved settings for this control hold a non-blank value
        /// and came from the same model key. Each copy increments assigned, and only non-empty
        /// copies add the role's display name.
        /// </summary>
        private static List<string> BeamRoleDefaults(ControlManifest control, string model,
            Dictionary<string, object> values, out int assigned)
        {
            assigned = 0;
            var names = new List<string>();
            if (control == null || control.Form == null) return names;
            var saved = ControlSettingsStore.Load(control.Id);
            object mk;
            // The saved settings count as belonging to this model only when their stored
            // "_ModelKey" equals the key computed for the current path, ignoring case.
            var sameModel = saved.TryGetValue("_ModelKey", out mk)
                && string.Equals(Convert.ToString(mk), ControlSettingsStore.ModelKey(model, null), StringComparison.OrdinalIgnoreCase);
            foreach (var role in RoleKeys)
            {
                if (!control.Form.Any(f => f != null && string.Equals(f.Key, role[0], StringComparison.OrdinalIgnoreCase)))
                    continue;
                object existing;
                // مقدار ذخیره‌شدهٔ همین مدل دست‌نخورده می‌ماند
                if (sameModel && saved.TryGetValue(role[0], out existing) && !string.IsNullOrWhiteSpace(Convert.ToString(existing)))
                    continue;
                object v;
                var value = values.TryGetValue(role[1], out v) && v != null ? Convert.ToString(v) : "";
                // An empty string is written even when nothing was detected, which overwrites any
                // earlier value under the field key in the dictionary.
                values[role[0]] = value;
                assigned++;
                if (value.Length > 0) names.Add(role[2]);
            }
            return names;
        }

        /// <summary>
        /// Reads the JSON object beside the model file. A missing file or any exception, including
        /// bad JSON, yields null.
        /// </summary>
        private static Dictionary<string, object> ModelValues(string model)
        {
            try
            {
                var p = Path.Combine(Path.GetDirectoryName(model) ?? "", "_pack_values.json");
                return File.Exists(p)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(p, System.Text.Encoding.UTF8))
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private UsageEvent Event(string kind, PluginRunResult result)
        {
            var ev = new UsageEvent
            {
                Kind = kind,
                Pack = "control",
                Control = PackSettingsLayout.Short(_control.Id),
                RunId = _runId,
                Mode = "single"
            };
            if (kind == "pack_end")
            {
                // Whole seconds, truncated, so a 12.9-second run is logged as 12.
                ev.Seconds = _watch == null ? 0 : (int)_watch.Elapsed.TotalSeconds;
                ev.Success = result != null && result.Ok;
                ev.AllPassed = result != null && result.Ok && result.Passed;
                // A null result and a result that is not Ok both get the same error code.
                // AllPassed can be true only when the run is Ok.
                if (result == null || !result.Ok) ev.ErrorCode = "step_failed";
            }
            return ev;
        }
    }
}
