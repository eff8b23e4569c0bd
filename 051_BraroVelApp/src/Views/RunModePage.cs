/*
 * Two WPF pages drive a run of the project's step chain. RunModePage lets the user pick continuous
 * or step-by-step mode and optionally redo the last finished step, then hands a start index to
 * ShellWindow.ShowRunning. RunningPage takes that index, checks the plan gate, and runs the
 * remaining steps one by one through a ChainRunner. It shows progress, logs and errors, and either
 * returns to the shell for review after each step or shows the result at the end. The runner's
 * events are marshalled onto the UI dispatcher, and a 20-second timer keeps the time estimates
 * fresh.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// نحوهٔ اجرا: بی‌وقفه یا مرحله به مرحله.
    /// </summary>
    public class RunModePage : ScrollViewer
    {
        /// <summary>
        /// The page's Paint and Start read this field, and the option buttons write it.
        /// </summary>
        readonly ShellWindow _shell;
        readonly Border _all, _step;
        /// <summary>
        /// Holds "all" or "step". Clicking an option card sets it, and Start copies it into the
        /// project.
        /// </summary>
        string _mode;
        /// <summary>
        /// Stays null unless the project has both finished and unfinished steps, so Start must
        /// null-check it.
        /// </summary>
        CheckBox _redo;
        readonly Border _siteNote = Ui.Note("", Theme.Ink, Theme.PriSoft);
        /// <summary>
        /// Option fills this dictionary, keyed by mode. The constructor adds these buttons, not the
        /// cards they wrap, to the layout.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Button> _hosts = new System.Collections.Generic.Dictionary<string, Button>();

        public RunModePage(ShellWindow shell)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var p = shell.Project;
            // Any project mode other than "step", or no project at all, falls back to continuous
            // mode.
            _mode = p != null && p.Mode == "step" ? "step" : "all";

            var col = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 780, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            col.Children.Add(Ui.H1("چطور اجرا شود؟"));

            // The start index is the project's next unfinished step, or 0 when there is no
            // project.
            int from = p == null ? 0 : p.NextIndex;
            int stories = shell.Settings.Stories;
            var steps = ChainStep.ForMaterial(shell.Project != null && shell.Project.IsSteel);
            // زمان حدودی فقط برای همان مراحلی که هنوز مانده‌اند
            double total = 0;
            // Only steps at or after the start index count toward the estimate. For example, with
            // from = 2, the estimates of steps 0 and 1 are left out of total.
            foreach (var s in System.Linq.Enumerable.Where(steps, s => s.Index >= from)) total += s.EstimateMinutes(stories);

            _all = Option("اجرای پیوستهٔ همهٔ مراحل",
                "ساخت مدل، کنترل‌های تحلیل، طراحی، پی، نقشه‌ها و دفترچه، بدون توقف. "
                + "برای " + ChainRunner.Num(stories) + " طبقه حدود " + Ui.Minutes(total) + ". در این مدت نیازی به حضور شما نیست.", "all");
            _step = Option("مرحله‌به‌مرحله",
                "پس از هر مرحله، اجرا متوقف می‌شود تا نتیجه را در ایتبس یا اتوکد بررسی کنید و سپس «ادامه» را انتخاب کنید. "
                + "پس از ساخت مدل نیز توقف می‌کند تا اگر نقشه ایراد دارد، پیش از کنترل دوره، Aj و ρ آن را اصلاح کنید و مدل دوباره ساخته شود.", "step");
            // Option registered these buttons in _hosts while _all and _step were being built, so
            // the lookups are safe only after both Option calls.
            col.Children.Add(_hosts["all"]);
            col.Children.Add(_hosts["step"]);
            col.Children.Add(Ui.Note("در طول اجرا، ایتبس و اتوکد را نبندید. اگر برق قطع شود یا برنامه بسته شود، در اجرای بعدی از همان مرحله ادامه می‌یابد.",
                Theme.Warn, Theme.WarnSoft));
            col.Children.Add(_siteNote);
            // The site note starts hidden when the project has no note text.
            ShowSiteNote(p == null ? null : p.SiteNote);

            // The redo offer appears only partway through the chain: from = 0 means nothing is
            // done yet, and from equal to the step count means every step is done.
            if (from > 0 && from < steps.Length)
            {
                col.Children.Add(Ui.Muted("مراحل انجام‌شدهٔ این پروژه دوباره اجرا نمی‌شوند؛ اجرا از «" + steps[from].Title + "» شروع می‌شود.", 13));
                // This checkbox offers the step just before the start index, which is the last
                // completed one. Start moves the start back by one when it is ticked.
                _redo = new CheckBox { Content = "«" + steps[from - 1].Title + "» نیز با تنظیمات تازه دوباره اجرا شود", Margin = new Thickness(0, 8, 0, 0) };
                col.Children.Add(_redo);
            }

            // قبل از ساخت دکمه‌ها: راهنما و دکمهٔ «شروع سریع» هر دو به این مفهوم نیاز دارند
            bool fastAllowed = FastAllowed();
            col.Children.Add(Ui.Muted(fastAllowed
                ? (FastEngine.Enabled
                    ? "«شروع سریع»: در مرحلهٔ طراحی، سرور دلتا مقطع‌ها را بیرون از ایتبس پیشنهاد می‌دهد و در مدل اعمال می‌کند؛ سپس «طراحی و کنترل‌ها» همان مدل را با روش کامل بررسی می‌کند، پس حکم نهایی همان «شروع» است. اگر به نتیجه نرسد، طراحی با روش سریع قبلی ادامه می‌یابد."
                    : "«شروع سریع»: نتیجهٔ نهایی همان «شروع» است، چون دور آخر طراحی با روش کامل کنترل می‌شود؛ دورهای میانی سریع‌ترند. ایتبس‌های کمکی پنهان می‌مانند و فقط مدل اصلی دیده می‌شود.")
                  : "«شروع سریع» در پلن پایه نیست؛ در پلن حرفه‌ای در دسترس است (از «حساب ← پلن‌ها»). «شروع» معمولی همان نتیجه را می‌دهد.", 13));

            // The button is always built, but it is disabled when the license forbids the fast
            // start. The note above explains why.
            var fast = Ui.Outline("شروع سریع", () => Start(true));
            fast.IsEnabled = fastAllowed;
            col.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () => _shell.ShowSettings()),
                Ui.Buttons(Ui.Primary("شروع", () => Start(false)), fast)));

            Content = col;
            // The first Paint highlights whichever mode the constructor chose.
            Paint();
        }

        /// <summary>
        /// When no license is loaded, the fast start is allowed.
        /// </summary>
        static bool FastAllowed()
        {
            var lic = AppServices.CurrentLicense;
            return lic == null || lic.FastStartAllowed;
        }

        /// <summary>
        /// The cast relies on Ui.Note producing a Border whose child is a TextBlock. Blank text
        /// clears the note and collapses it, and any other text gets the instruction suffix.
        /// </summary>
        public void ShowSiteNote(string text)
        {
            ((TextBlock)_siteNote.Child).Text = string.IsNullOrWhiteSpace(text) ? ""
                : text + " برای تغییر، «قبلی» را انتخاب کنید.";
            _siteNote.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds the card, wraps it in a link-styled button so the whole card is clickable, and
        /// stores that button in _hosts under the mode. It returns the card itself, so Paint can
        /// restyle the border and background.
        /// </summary>
        Border Option(string title, string text, string mode)
        {
            var card = Ui.Card(new StackPanel
            {
                Children = { new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 15.5 }, Ui.Muted(text, 13.5) },
            });
            card.BorderThickness = new Thickness(2);
            card.Margin = new Thickness(0);
            // کل کادر قابل کلیک است
            var hit = new Button { Content = card, Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                Margin = new Thickness(0, 0, 0, 14), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            System.Windows.Automation.AutomationProperties.SetName(hit, title);
            hit.Click += (_, args) => { _mode = mode; Paint(); };
            _hosts[mode] = hit;
            return card;
        }

        /// <summary>
        /// The selected card gets the primary border and soft fill, and the other card gets the
        /// line colour and window background.
        /// </summary>
        void Paint()
        {
            _all.BorderBrush = Theme.B(_mode == "all" ? Theme.Pri : Theme.Line);
            _all.Background = Theme.B(_mode == "all" ? Theme.PriSoft : Theme.Win);
            _step.BorderBrush = Theme.B(_mode == "step" ? Theme.Pri : Theme.Line);
            _step.Background = Theme.B(_mode == "step" ? Theme.PriSoft : Theme.Win);
        }

        /// <summary>
        /// With no project loaded, this returns to the drawing page instead of starting. Otherwise
        /// it stores the mode and fast flag on the project before opening the running page.
        /// </summary>
        void Start(bool fast)
        {
            var p = _shell.Project;
            if (p == null) { _shell.ShowDrawing(); return; }
            p.Mode = _mode;
            p.Fast = fast;
            // Any exception from Save is swallowed, so the run starts even when the choices could
            // not be persisted.
            try { p.Save(); } catch { }
            // A finished project restarts from step 0. Otherwise the run resumes at NextIndex,
            // minus one when redo is ticked. For example, NextIndex 3 with redo ticked gives from
            // = 2.
            int from = p.Finished ? 0 : p.NextIndex;
            if (_redo != null && _redo.IsChecked == true && from > 0) from -= 1;
            _shell.ShowRunning(from);
        }
    }

    /// <summary>
    /// صفحهٔ در حال اجرا: نوشته‌های فارسی به جای خروجی خام ایتبس، بررسی بینابینی، و پیغام روشن هنگام خطا.
    /// </summary>
    public class RunningPage : ScrollViewer
    {
        readonly ShellWindow _shell;
        readonly int _from;
        /// <summary>
        /// Project and settings are captured once from the shell when the page is built.
        /// </summary>
        readonly ProjectState _p;
        readonly SettingsModel _m;
        readonly ChainRunner _runner;

        readonly TextBlock _title = Ui.H1("");
        readonly TextBlock _remaining = Ui.Muted("", 14);
        readonly StackPanel _steps = new StackPanel();
        readonly TextBox _log = new TextBox { IsReadOnly = true, Height = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        readonly System.Windows.Controls.Button _stop;
        /// <summary>
        /// Keeps at most 3000 log lines. The TextBox text is rebuilt from this queue.
        /// </summary>
        readonly System.Collections.Generic.Queue<string> _pendingLog = new System.Collections.Generic.Queue<string>();
        /// <summary>
        /// This placeholder stays empty until ShowBlocked or ShowProblem fills it with a card.
        /// </summary>
        readonly ContentControl _problem = new ContentControl();
        /// <summary>
        /// The column is kept as a field because ShowBlocked clears it and rebuilds it.
        /// </summary>
        readonly StackPanel _col = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 780, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        /// <summary>
        /// Each tick repaints, so the remaining-time text keeps moving even when the runner raises
        /// no events.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Holds the chain index of the step now running. Paint uses it to pick the title and mark
        /// rows.
        /// </summary>
        int _current;
        DateTime _stepStarted;
        string _detail = "";
        /// <summary>
        /// 0 means no design sub-phases are shown. Values 1 to 3 select an entry of EnginePhases,
        /// shown as the active one.
        /// </summary>
        int _enginePhase;      // بازهٔ فعال در مرحلهٔ طراحی
        string _engineNote;
        /// <summary>
        /// This list is rebuilt on every access, so its first label follows the current
        /// FastEngine.ViaDelta value.
        /// </summary>
        static string[] EnginePhases => FastEngine.ViaDelta
            ? new[] { "بهینه‌سازی با دلتا (سرور)", "اعمال در ایتبس", "بررسیِ نهایی با پک" }
            : new[] { "طراحیِ موتور", "اعمال در ایتبس", "بررسیِ نهایی با پک" };

        public RunningPage(ShellWindow shell, int fromIndex)
        {
            _shell = shell;
            _from = fromIndex;
            _p = shell.Project;
            _m = shell.Settings;
            // The runner is created per page, so each visit to the running page gets its own
            // RunId.
            _runner = new ChainRunner(_p, _m);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            var col = _col;
            col.Children.Add(_title);
            col.Children.Add(_remaining);
            col.Children.Add(new Border { Height = 12 });
            col.Children.Add(Ui.Card(_steps));
            col.Children.Add(Ui.Note("ایتبس را نبندید. در این مدت می‌توانید با رایانه کار دیگری انجام دهید.", Theme.Warn, Theme.WarnSoft));
            col.Children.Add(_problem);
            var details = Ui.Link("نمایش جزئیات فنی", null);
            // The link toggles the log's visibility and swaps its own caption to match.
            details.Click += (_, args) => { _log.Visibility = _log.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; details.Content = _log.Visibility == Visibility.Visible ? "پنهان کردن جزئیات فنی" : "نمایش جزئیات فنی"; };
            _stop = Ui.Outline("توقف", Stop);
            col.Children.Add(Ui.Footer(details, _stop));
            col.Children.Add(_log);
            Content = col;

            // All runner events go through Dispatcher.BeginInvoke, so their handlers may touch
            // controls whatever thread raises them.
            _runner.Log += line => Dispatcher.BeginInvoke((System.Action)(() => AppendLog(line)));
            // When the runner reports more than one sub-step, the detail reads "step i of n:
            // text". For example, i = 2 and n = 5 gives a "2 of 5" prefix. With n ≤ 1, only the
            // trimmed text is shown.
            _runner.Progress += (i, n, t) => Dispatcher.BeginInvoke((System.Action)(() => { _detail = n > 1 ? "مرحلهٔ " + ChainRunner.Num(i) + " از " + ChainRunner.Num(n) + ": " + Clean(t) : Clean(t); Paint(); }));
            // A null note keeps the previous engine note. Any positive phase clears the sub-step
            // detail, so the phase list replaces it.
            _runner.EnginePhase += (i, note) => Dispatcher.BeginInvoke((System.Action)(() => { _enginePhase = i; if (note != null) _engineNote = note; if (i > 0) _detail = ""; Paint(); }));
            _timer.Tick += (_, args) => Paint();

            bool started = false;
            // Loaded can fire again when the page is re-attached to the visual tree. The flag
            // makes sure the chain is started only once per page instance.
            Loaded += async (_, args) => { if (started) return; started = true; await RunAsync(); };
            Unloaded += (_, args) => _timer.Stop();
        }

        async System.Threading.Tasks.Task RunAsync()
        {
            // Two or more packs make the run a "chain", and fewer make it a single "pack". Gate
            // checks and completion reports use this kind.
            string kind = _p.PackCount >= 2 ? "chain" : "pack";
            string project = _p.EnsureSiteId();
            string chainRun = kind == "pack" ? null : _p.EnsureChainRun(_from);
            // A failed save is ignored here too.
            if (chainRun != null) { try { _p.Save(); } catch { } }   // تا پس از قطع زنجیره، ادامه هم شناسهٔ زنجیرهٔ قبل را یابد
            // The project is reset only when starting before NextIndex, which is the redo or retry
            // case.
            if (_from < _p.NextIndex) _p.ResetFrom(_from);

            var first = _p.Steps.FirstOrDefault(s => s.Index >= _from);
            // A pack run whose first step is the booklet skips the gate. A chain run always checks
            // it.
            if (first != null && (kind == "chain" || !first.IsBooklet))
            {
                _title.Text = "در حال آماده‌سازی…";
                // Stop stays disabled while the gate is being awaited, so there is nothing to
                // cancel yet.
                _stop.IsEnabled = false;
                var gate = await PlanGate.CheckAsync(kind, project, UsageTracker.PackLabel(first), null, _runner.RunId, chainRun, _p.Fast);
                _stop.IsEnabled = true;
                // A refused gate shows the blocked card and returns before Running is set or the
                // timer starts.
                if (!gate.Allowed) { ShowBlocked(gate); return; }
            }

            _shell.Running = true;
            _timer.Start();
            AppServices.Usage.Track(_runner.Event("chain_start"));
            var chainWatch = DateTime.Now;
            bool allOk = true;
            try
            {
                // The steps are snapshotted once, so the loop runs over a fixed list even if
                // project state changes during it.
                var steps = _p.Steps.Where(s => s.Index >= _from).ToList();
                for (int k = 0; k < steps.Count; k++)
                {
                    var step = steps[k];
                    _current = step.Index;
                    _stepStarted = DateTime.Now;
                    _detail = "";
                    _enginePhase = 0; _engineNote = null;
                    Paint();
                    // Resetting the per-step fields before the await makes the first Paint of a
                    // step show no leftover phases or detail from the previous step.
                    _shell.PaintSide(_shell.SideOf(_current));

                    var outcome = await _runner.RunStepAsync(step);
                    if (!outcome.Ok)
                    {
                        allOk = false;
                        ShowProblem(step, outcome);
                        // This return still runs the finally block. allOk is false there, so
                        // chain_end is tracked with a failed outcome.
                        return;
                    }
                    if (kind == "chain" || !step.IsBooklet)
                        PlanGate.Completed(kind, project, UsageTracker.PackLabel(step), null, _runner.RunId, chainRun);
                    Paint();

                    // In step mode the run pauses after each step except the last one. The last
                    // step falls through to ShowResult.
                    if (_p.Mode == "step" && k < steps.Count - 1)
                    {
                        Flash();
                        _shell.ShowReview(step, outcome);
                        return;
                    }
                }
                Flash();
                _shell.ShowResult();
            }
            finally
            {
                _shell.Running = false;
                _timer.Stop();
                if (_p.Finished || !allOk)
                {
                    // chain_end is sent only when the project is finished or a step failed. A
                    // step-mode pause with unfinished work sends nothing. Ok needs both success
                    // and completion, and the elapsed time is sent as whole seconds.
                    var ev = _runner.Event("chain_end", null, new StepOutcome { Ok = allOk && _p.Finished }, (int)(DateTime.Now - chainWatch).TotalSeconds);
                    AppServices.Usage.Track(ev);
                }
            }
        }

        void Paint()
        {
            var chain = ChainStep.ForMaterial(_shell.Project != null && _shell.Project.IsSteel);
            // _current is clamped to the last chain entry, so an index past the end cannot go out
            // of range.
            var step = chain[Math.Min(_current, chain.Length - 1)];
            _title.Text = "در حال " + Doing(step) + "…";

            int stories = Math.Max(1, _m.Stories);
            double since = (DateTime.Now - _stepStarted).TotalMinutes;
            double current = step.EstimateMinutes(stories);
            // The current step's share never drops below 10% of its estimate. For example, an
            // estimate of 10 minutes with 12 already spent shows 1 minute, not a negative number.
            // Estimates of all later steps are then added.
            double remaining = Math.Max(current - since, current * 0.1) + _p.Steps.Where(s => s.Index > _current).Sum(s => s.EstimateMinutes(stories));
            _remaining.Text = _p.Mode == "step"
                ? "زمان باقی‌ماندهٔ این مرحله حدود " + Ui.Minutes(Math.Max(current - since, current * 0.1)) + ". پس از آن، اجرا برای بررسی شما متوقف می‌شود."
                : "حدود " + Ui.Minutes(remaining) + " باقی مانده است. در پایان، پنجرهٔ برنامه چشمک می‌زند.";

            // The whole step list is rebuilt on every Paint rather than updated in place.
            _steps.Children.Clear();
            foreach (var s in _p.Steps)
            {
                var rec = _p.Record(s.Index);
                var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                var txt = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                string mark; System.Windows.Media.Color c;
                // A step with a record counts as done even if it is the current index. Only
                // unrecorded steps can show the running mark.
                if (rec != null) { mark = "✔"; c = Theme.Ok; }
                else if (s.Index == _current) { mark = "…"; c = Theme.Pri; }
                else { mark = "○"; c = Theme.Muted; }
                txt.Children.Add(new TextBlock { Text = mark, Width = 22, FontWeight = FontWeights.Bold, Foreground = Theme.B(c) });
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = s.Title, FontWeight = s.Index == _current && rec == null ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = Theme.B((rec != null || s.Index == _current) ? Theme.Ink : Theme.Muted) });
                // نوشته‌های فارسی به جای خروجی خام ایتبس
                if (s.Index == _current && rec == null)
                {
                    // Phases before the active one get a tick, the active one an ellipsis, and
                    // later ones a circle. For example, phase 2 gives ✔, …, ○.
                    for (int i = 1; _enginePhase > 0 && i <= EnginePhases.Length; i++)
                    {
                        inner.Children.Add(new TextBlock
                        {
                            Text = (i < _enginePhase ? "✔  " : i == _enginePhase ? "…  " : "○  ") + EnginePhases[i - 1],
                            FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0),
                            FontWeight = i == _enginePhase ? FontWeights.SemiBold : FontWeights.Normal,
                            Foreground = Theme.B(i < _enginePhase ? Theme.Ok : i == _enginePhase ? Theme.Ink : Theme.Muted)
                        });
                    }
                    if (!string.IsNullOrEmpty(_engineNote)) inner.Children.Add(Ui.Muted(_engineNote, 12.5));
                }
                if (s.Index == _current && rec == null && _detail.Length > 0)
                    inner.Children.Add(Ui.Muted(_detail, 12.5));
                txt.Children.Add(inner);
                row.Children.Add(txt);
                var durationText = new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Foreground = Theme.B(Theme.Muted), FontSize = 13 };
                // Done rows show their recorded minutes, the running row a label, and pending rows
                // the estimate for the current story count.
                if (rec != null) durationText.Text = Ui.Minutes(rec.Minutes);
                else if (s.Index == _current) { durationText.Text = "در حال اجرا"; durationText.Foreground = Theme.B(Theme.Pri); }
                else durationText.Text = "حدود " + Ui.Minutes(s.EstimateMinutes(stories));
                row.Children.Add(durationText);
                _steps.Children.Add(row);
            }
        }

        static string Doing(ChainStep s)
        {
            // Indexes 0 to 4 have their own phrase. Any higher index falls to the booklet phrase.
            switch (s.Index)
            {
                case 0: return "ساخت مدل";
                case 1: return "کنترل دورهٔ تناوب، Aj و ρ";
                case 2: return "طراحی";
                case 3: return "طراحی پی";
                case 4: return "کشیدن نقشه‌ها";
                default: return "ساخت دفترچه";
            }
        }

        /// <summary>
        /// A null becomes an empty string before trimming.
        /// </summary>
        static string Clean(string t) => (t ?? "").Trim();

        void AppendLog(string line)
        {
            _pendingLog.Enqueue(line);
            while (_pendingLog.Count > 3000) _pendingLog.Dequeue();
            // While the log is hidden, the text is rebuilt only when the queue count is a multiple
            // of 20. This cuts the cost of joining up to 3000 lines on every event.
            if (_log.Visibility != Visibility.Visible && _pendingLog.Count % 20 != 0) return;
            _log.Text = string.Join(Environment.NewLine, _pendingLog);
            _log.ScrollToEnd();
        }

        void Stop()
        {
            // Nothing happens unless the user confirms.
            if (!Ui.Ask(_shell, "اجرا متوقف شود؟\n\nمراحل انجام‌شده حفظ می‌شوند و بعداً می‌توانید از ابتدای همین مرحله ادامه دهید.")) return;
            _stop.IsEnabled = false;
            _stop.Content = "در حال توقف…";
            // Cancellation goes through the plugin runner. The step's outcome then reaches
            // RunAsync, and ShowProblem gives a cancelled outcome its own title and text.
            ETABS.Desktop.Platform.PluginRunner.CancelActive();
        }

        /// <summary>بازخورد روشن هنگام بسته بودن دسترسی یا رسیدن به سهم رایگان.</summary>
        void ShowBlocked(GateResult gate)
        {
            _stop.IsEnabled = false;
            // The title is chosen in this order: trial ended, fast start blocked, quota ended,
            // then a generic message.
            _title.Text = gate.TrialEnded ? "دورهٔ رایگان تمام شده است" : gate.FastBlocked ? "«شروع سریع» در پلن پایه نیست" : gate.QuotaEnded ? "سهم پلن رایگان تمام شده است" : "اجرا شروع نشد";
            _remaining.Text = "";
            // Only the title and problem card are put back, so the steps list, notes and log
            // disappear from the blocked view.
            _col.Children.Clear();
            _col.Children.Add(_title);
            _col.Children.Add(new Border { Height = 12 });
            _col.Children.Add(_problem);
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = gate.Message ?? "", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
            body.Children.Add(Ui.Muted("مراحل انجام‌شدهٔ این پروژه حفظ شده‌اند.", 13));
            var buttons = new System.Collections.Generic.List<UIElement>();
            // Trial and quota cases offer the plans window. Any other refusal offers a retry from
            // the same start index.
            if (gate.TrialEnded)
                buttons.Add(Ui.Primary("خرید پلن حرفه‌ای", () => PlanWindow.Open(_shell)));
            else if (gate.QuotaEnded)
                buttons.Add(Ui.Primary("پلن‌ها", () => PlanWindow.Open(_shell)));
            else
                buttons.Add(Ui.Primary("تلاش دوباره", () => _shell.ShowRunning(_from)));
            buttons.Add(Ui.Outline("برگشت", () => _shell.ShowDrawing()));
            body.Children.Add(Ui.Buttons(buttons.ToArray()));
            _problem.Content = Ui.Card(body, Theme.WarnSoft, Theme.Line);
        }

        void ShowProblem(ChainStep step, StepOutcome outcome)
        {
            _stop.IsEnabled = false;
            _title.Text = outcome.Cancelled ? "اجرا متوقف شد" : "«" + step.Title + "» کامل نشد";
            _remaining.Text = "";
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = outcome.Cancelled ? "اجرا به درخواست شما متوقف شد." : (outcome.Headline ?? ""), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
            body.Children.Add(Ui.Muted("مراحل انجام‌شده حفظ شده‌اند. هر زمان که بخواهید، می‌توانید از همین مرحله دوباره شروع کنید.", 13));
            // Retrying restarts at the failed step's own index, not at the page's original start.
            body.Children.Add(Ui.Buttons(
                Ui.Primary("دوباره از «" + step.Short + "»", () => _shell.ShowRunning(step.Index)),
                Ui.Outline("برگشت به تنظیمات", () => _shell.ShowSettings()),
                Ui.Outline("گزارش اجرا", () => { if (!Ui.Open(_runner.LogPath)) Ui.Say(_shell, "گزارش پیدا نشد."); })));
            if (!outcome.Cancelled)
                body.Children.Add(Ui.Muted("اگر ایتبس یا اتوکد پنجرهٔ پیامی باز کرده است، ابتدا آن را ببندید.", 12));
            // A cancellation gets the warning colour, and a real failure gets a reddish fill.
            _problem.Content = Ui.Card(body, outcome.Cancelled ? Theme.WarnSoft : Theme.Hex("#FDECEA"), Theme.Line);
            _log.Visibility = Visibility.Visible;
            // The log is made visible and rebuilt from the queue, because while hidden it may lag
            // up to 19 lines behind.
            _log.Text = string.Join(Environment.NewLine, _pendingLog);
            _log.ScrollToEnd();
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// This flashes the shell window through the Win32 FlashWindowEx call. Any exception,
        /// including one from getting the handle, is ignored, so a failed flash never interrupts
        /// the run's ending.
        /// </summary>
        void Flash()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(_shell).Handle;
                var f = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = h, dwFlags = 15, uCount = 0, dwTimeout = 0 };
                FlashWindowEx(ref f);
            }
            catch { }
        }
    }
}
