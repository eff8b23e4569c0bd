/*
 * Runs the optimization screen. The user picks full code optimization or lightening against their
 * own file, enters prices, a column-type limit and soil inputs, then starts a run. RunAsync, or
 * ResumeAsync for a job that CheckPendingAsync found on the server, hands the model to a
 * DeltaVerify instance. Its log lines, phases, job id, bundle and step updates are marshalled to
 * the UI thread to drive the stepper, progress bar, event list and _heeds dashboard. FinishRun
 * turns summary.csv into compared designs, a report and KPI cards, and RunAutoSafeAsync may then
 * build a foundation file. The _running flag keeps these operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ETABS.Desktop.Platform;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The page is a ScrollViewer, so the form, progress area, KPI cards, dashboard and buttons
    /// scroll as one stack. After construction, only the banner, KPI host and verdict hosts get new
    /// content.
    /// </summary>
    public class OptimizePage : ScrollViewer
    {
        /// <summary>
        /// Host window. It supplies settings, the current project, the material choice and the
        /// shell-wide Running flag that SetBusy sets.
        /// </summary>
        private readonly ShellWindow _shell;
        /// <summary>
        /// Model path given at construction. CurrentModelPath falls back to it when the project has
        /// no existing own model.
        /// </summary>
        private readonly string _model;
        /// <summary>
        /// False selects the full code optimization card and true the lightening card. It is read
        /// when the run mode, report title and foundation form key are built.
        /// </summary>
        private bool _isDom;
        /// <summary>
        /// Captured once in the constructor and used for the scratch option. Run-time steel
        /// decisions use _lastRunIsSteel instead.
        /// </summary>
        private readonly bool _isSteel;
        private readonly Border _cardPack;
        private readonly Border _cardDom;
        private readonly Button _btnPickPack;
        private readonly Button _btnPickDom;
        private readonly Border _domScratchBox;
        private readonly Border _trackPill;
        private readonly Button _back;
        private readonly Button _start;
        private readonly Button _retrySend;
        private readonly Button _open;
        private readonly Button _savePdf;
        private readonly Button _saveWord;
        private readonly Button _saveModel;
        private readonly Button _saveSafe;
        private readonly Button _rebuildSafeStep;
        private readonly Button _stop;
        /// <summary>
        /// Path chosen in PickUserSafeFile. MergeFoundationSettings passes it as UserBaselineFdb
        /// only if the file still exists at that moment.
        /// </summary>
        private string? _userSafeModel;
        /// <summary>
        /// Newest .FDB found by RunAutoSafeAsync. RunAsync clears it at the start of each run, so
        /// an earlier run's file is not offered with new results.
        /// </summary>
        private string? _finalSafeModel;
        /// <summary>
        /// Set on the first Loaded event. WPF raises Loaded again whenever the page re-enters a
        /// visual tree, and this flag keeps the pending-job check to one call.
        /// </summary>
        private bool _checkedPending;
        /// <summary>
        /// Re-entrancy guard. Each entry point returns early while it is true, and each operation
        /// clears it on completion, failure or cancel.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Current DeltaVerify run. FinishRun reads its CurrentPhase to decide which stepper step
        /// to flag as failed.
        /// </summary>
        private DeltaVerify? _run;
        /// <summary>
        /// HTML used by OpenReport and SavePdfReport. It is either the run folder's report.html or
        /// the regenerated comparison-report.html.
        /// </summary>
        private string? _report;
        /// <summary>
        /// Model file that SaveModel copies and the foundation step builds from. It is replaced
        /// when a chosen step is applied and produces a model.
        /// </summary>
        private string? _finalModel;
        /// <summary>
        /// Bundle folder of the last RunAsync. It is kept after a failure so the retry button can
        /// resend without a new export, and cleared after a successful run.
        /// </summary>
        private string? _cachedBundle;
        /// <summary>
        /// Short code shown in the tracking pill and quoted by ShowFail in its support hint.
        /// </summary>
        private string? _lastTrackCode;
        /// <summary>
        /// Server job id, set by the JobIdReady event. Without it, ApplyChosenStepAsync refuses and
        /// the dashboard's apply action stays disabled.
        /// </summary>
        private string? _lastJobId;
        /// <summary>
        /// Work folder of the last RunAsync. Step downloads, comparison-report.html and the summary
        /// lookup in RunAutoSafeAsync all reuse it.
        /// </summary>
        private string? _lastWorkDir;
        /// <summary>
        /// report.html from the run's design folder, or null when absent. It is passed to both
        /// report writers with the compared designs.
        /// </summary>
        private string? _origGoldReport;
        /// <summary>
        /// Steel flag of the latest run, updated from the summary's mode. Reports and KPI labels
        /// follow it so they match the data even if the shell's selection changes.
        /// </summary>
        private bool _lastRunIsSteel;

        private readonly CheckBox _cbDomScratch = new CheckBox
        {
            Content = "حداکثر صرفه‌جویی از صفر تا شاخص فایل (شروع از کفِ آیین‌نامه — scratch)",
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Ink),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        /// <summary>
        /// Default concrete price text. ParsePrice falls back to the same number when the box is
        /// emptied or invalid.
        /// </summary>
        private readonly TextBox _tbConc = new TextBox { Text = "5000000", Width = 140, FontSize = 13.5, Padding = new Thickness(8, 5, 8, 5), FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Default steel price per kilogram. ParsePrice uses the same fallback when the text is
        /// unusable.
        /// </summary>
        private readonly TextBox _tbSteel = new TextBox { Text = "105000", Width = 140, FontSize = 13.5, Padding = new Thickness(8, 5, 8, 5), FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Empty until CheckPendingAsync finds a resumable job. ResumeAsync clears it again when it
        /// starts.
        /// </summary>
        private readonly ContentControl _pendingBanner = new ContentControl();
        /// <summary>
        /// BuildStepper fills these three arrays with one entry each. Their length must equal
        /// StepTitles.Length because PaintStepper indexes both with the same loop.
        /// </summary>
        private readonly Border[] _stepDots = new Border[6];
        private readonly TextBlock[] _stepNums = new TextBlock[6];
        private readonly TextBlock[] _stepLabels = new TextBlock[6];
        /// <summary>
        /// Progress uses fixed checkpoints, for example 10–15 while preparing, 45 on the server, up
        /// to 80 from server log lines, 82 while applying, 88 for the foundation and 100 when
        /// finished.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 8, Margin = new Thickness(0, 6, 0, 12) };
        private readonly TextBlock _status = new TextBlock { Text = "آمادهٔ شروع", FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _subStatus = Ui.Muted("روش بهینه‌سازی و قیمت مصالح را بررسی کرده و روی «شروع بهینه‌سازی» کلیک کنید.", 12.8);
        private readonly TextBlock _trackText = new TextBlock { FontSize = 12, FontFamily = new FontFamily("Consolas"), FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Holds at most five recent log lines. AddCleanEvent drops the oldest before adding a new
        /// one.
        /// </summary>
        private readonly StackPanel _events = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        private readonly ContentControl _kpiHost = new ContentControl();
        /// <summary>
        /// Hidden until RunAsync resets it with the prices and mode. Its ApplyStepRequested event
        /// is what starts ApplyChosenStepAsync.
        /// </summary>
        private readonly DeltaHeedsDashboard _heeds = new DeltaHeedsDashboard { Visibility = Visibility.Collapsed };
        private readonly ContentControl _verdict = new ContentControl();
        /// <summary>
        /// Filled in the constructor from settings. MergeFoundationSettings sends the parsed value
        /// unchanged, and its tooltip treats 0 as no limit.
        /// </summary>
        private readonly TextBox _tbMaxColTypes = new TextBox
        {
            Width = 52, FontSize = 13, Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Center,
            ToolTip = "حداکثر تعداد تیپ ستون در هر طبقه (پیش‌فرض ۵؛ ۰ = بدون محدودیت)",
        };
        /// <summary>
        /// Checked by default. When it is on, a successful run or resume continues straight into
        /// RunAutoSafeAsync.
        /// </summary>
        private readonly CheckBox _cbAutoSafe = new CheckBox
        {
            Content = "ساخت و کنترل خودکار پی در SAFE (تولید فایل .FDB) پس از بهینه‌سازی ایتبس",
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Ink), IsChecked = true,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        private readonly TextBox _tbQa = new TextBox { Width = 72, FontSize = 13, Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Center };
        private readonly TextBox _tbKs = new TextBox { Width = 72, FontSize = 13, Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Center };
        private readonly ComboBox _cbSoil = new ComboBox { Width = 148, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4) };
        private readonly TextBlock _lblSafeFile = new TextBlock
        {
            Text = "انتخاب نشده (مبنای پی خودکار محاسبه می‌شود)", FontSize = 12, Foreground = Theme.B(Theme.Muted),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
        };
        /// <summary>
        /// Designs shown in the comparison report. FinishRun adds the baseline first and the tuned
        /// design second, and applied steps follow with one entry per key.
        /// </summary>
        private readonly List<DeltaComparedDesign> _comparedDesigns = new List<DeltaComparedDesign>();

        public OptimizePage(ShellWindow shell, string model)
        {
            _shell = shell;
            _model = model;

            // Material is read once here. Title, card texts, price labels and the hidden concrete
            // price follow this value for the page's lifetime.
            bool steel = _shell.SelectedIsSteel;
            _lastRunIsSteel = steel;

            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            StackPanel body = new StackPanel { Margin = new Thickness(24, 20, 24, 28), HorizontalAlignment = HorizontalAlignment.Stretch };

            // ---------- عنوان و نشان ----------
            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The pill shows only the file name of the model passed in, not the path
            // CurrentModelPath may later choose.
            Border pill = Ui.Pill("مدل انتخاب‌شده: " + Path.GetFileName(model), Theme.Pri, Theme.PriSoft);
            DockPanel.SetDock(pill, Dock.Left);
            head.Children.Add(pill);
            StackPanel titles = new StackPanel();
            titles.Children.Add(Ui.H1(steel ? "بهینه‌سازی هوشمند سازه فولادی" : "بهینه‌سازی هوشمند سازه"));
            titles.Children.Add(Ui.Muted("فایل اصلی شما هیچ تغییری نمی‌کند؛ نتیجه روی یک کپی تازه از مدل اعمال می‌شود.", 13.5));
            head.Children.Add(titles);
            body.Children.Add(head);

            body.Children.Add(_pendingBanner);   // پیام «نتیجهٔ قبلی آماده است» — بالای صفحه، همیشه دیده شود

            // ---------- هدف و قیمت‌ها ----------
            StackPanel form = new StackPanel();
            form.Children.Add(new TextBlock { Text = "۱. انتخاب روش بهینه‌سازی و قیمت مصالح", FontWeight = FontWeights.Bold, FontSize = 14.5, Margin = new Thickness(0, 0, 0, 10) });

            // Three columns: two equal cards with a fixed 12-pixel gap between them.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _cardPack = BuildModeCard("بهینه‌سازی کامل آیین‌نامه‌ای", "پیشنهادی", Theme.Pri, Theme.PriSoft,
                steel
                    ? "ایرادهای آیین‌نامه‌ای مبحث ۱۰ و ۲۸۰۰ را برطرف می‌کند و سپس وزن اسکلت فولادی را با کمترین هزینه سبک‌سازی می‌کند."
                    : "ایرادهای آیین‌نامه‌ای و پک را برطرف می‌کند و سپس کل سازه را با کمترین هزینه سبک‌سازی می‌کند.");
            _cardDom = BuildModeCard("سبک‌سازی بر مبنای فایل خودم", "تضمینی ارزان‌تر", Theme.Ok, Theme.OkSoft,
                steel
                    ? "بدون اینکه هیچ کنترلی از مبحث ۱۰ و ۲۸۰۰ بدتر شود، وزن فولاد مصرفی اسکلت (ستون، تیر و مهاربند) را کاهش می‌دهد."
                    : "بدون اینکه هیچ کنترلی از فایل فعلی شما بدتر شود، هزینهٔ بتن و میلگرد را کاهش می‌دهد.");
            _isSteel = steel;

            // Card clicks are ignored during a run so the mode cannot change under an active job.
            // PaintModeCards then repaints both cards and the scratch box.
            _btnPickPack = WrapCardButton(_cardPack, () => { if (_running) return; _isDom = false; PaintModeCards(); });
            _btnPickDom = WrapCardButton(_cardDom, () => { if (_running) return; _isDom = true; PaintModeCards(); });
            // The cards sit in columns 0 and 2, leaving the gap column empty.
            Grid.SetColumn(_btnPickPack, 0); Grid.SetColumn(_btnPickDom, 2);
            grid.Children.Add(_btnPickPack);
            grid.Children.Add(_btnPickDom);
            form.Children.Add(grid);

            {
                StackPanel scr = new StackPanel();
                scr.Children.Add(_cbDomScratch);
                scr.Children.Add(new TextBlock
                {
                    Text = "به‌جای کوچک‌سازیِ تدریجی از مقاطعِ فعلی، از کفِ آیین‌نامه شروع می‌کند و تا رسیدن به شاخص‌های فایل شما رشد می‌دهد (معمولاً صرفه‌جویی بسیار بیشتری در بتن و میلگرد می‌دهد).",
                    FontSize = 11.5, Foreground = Theme.B(Theme.Muted), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 24, 0),
                });
                // The scratch box starts collapsed. PaintModeCards shows it only for the
                // lightening card on a concrete model.
                _domScratchBox = new Border
                {
                    Background = Theme.B(Theme.OkSoft), BorderBrush = Theme.B(Theme.Hex("#A8D5B5")), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0),
                    Visibility = Visibility.Collapsed, Child = scr,
                };
                form.Children.Add(_domScratchBox);
            }

            Border divider = new Border { Height = 1, Background = Theme.B(Theme.Line), Margin = new Thickness(0, 12, 0, 12) };
            form.Children.Add(divider);

            WrapPanel pricesRow = new WrapPanel();
            TextBlock lconc = new TextBlock { Text = "قیمت هر مترمکعب بتن (تومان):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), FontSize = 13, Foreground = Theme.B(Theme.Muted) };
            TextBlock lsteel = new TextBlock { Text = (steel ? "قیمت هر کیلوگرم فولاد ساختمانی (تومان):" : "   قیمت هر کیلوگرم میلگرد (تومان):"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(steel ? 0 : 16, 0, 8, 0), FontSize = 13, Foreground = Theme.B(Theme.Muted) };
            // Steel models have no concrete price, so its label and box are collapsed. RunAsync
            // also forces the concrete price to 0 for steel.
            if (steel) { lconc.Visibility = Visibility.Collapsed; _tbConc.Visibility = Visibility.Collapsed; }
            pricesRow.Children.Add(lconc);
            pricesRow.Children.Add(_tbConc);
            pricesRow.Children.Add(lsteel);
            pricesRow.Children.Add(_tbSteel);

            // ---------- حداکثر تیپ ستون در هر طبقه ----------
            int maxTypes = 5;
            // The stored setting replaces the default 5 only when present and non-negative,
            // rounded to the nearest integer. A stored 3.6 gives 4, and −1 keeps 5.
            if (_shell.Settings != null && _shell.Settings.Values != null && _shell.Settings.Values.ContainsKey("MaxColTypesPerStory"))
            {
                double n = _shell.Settings.Number("MaxColTypesPerStory");
                if (n >= 0) maxTypes = (int)Math.Round(n);
            }
            // Written in invariant culture so MergeFoundationSettings can parse it back with the
            // same culture.
            _tbMaxColTypes.Text = maxTypes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            pricesRow.Children.Add(new TextBlock { Text = "   حداکثر تیپ ستون/طبقه:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0), FontSize = 13, Foreground = Theme.B(Theme.Muted) });
            pricesRow.Children.Add(_tbMaxColTypes);

            form.Children.Add(pricesRow);

            // ---------- ساخت و کنترل خودکار پی در SAFE + پارامترهای خاک ----------
            form.Children.Add(new Border { Height = 1, Background = Theme.B(Theme.Line), Margin = new Thickness(0, 12, 0, 10) });
            {
                StackPanel fnd = new StackPanel();
                fnd.Children.Add(_cbAutoSafe);

                // Saved soil values are reused only when positive. Zero or missing values fall
                // back to 1.5 and 1.8, written with at most two decimals.
                double savedQa = (_shell.Settings != null) ? _shell.Settings.Number("_QaKgPerCm2") : 0;
                double savedKs = (_shell.Settings != null) ? _shell.Settings.Number("_KsKgPerCm3") : 0;
                _tbQa.Text = (savedQa > 0 ? savedQa : 1.5).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                _tbKs.Text = (savedKs > 0 ? savedKs : 1.8).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                _cbSoil.Items.Add("خاک دانه‌ای (ماسه/شن)");
                _cbSoil.Items.Add("خاک چسبنده (رس/لای)");
                string currentSoil = _shell.Settings == null ? "" : (_shell.Settings.Text("SoilType") ?? "");
                // Index 1 (cohesive) is chosen when the saved soil text contains either the
                // cohesive or the clay word. Any other or empty value selects granular.
                _cbSoil.SelectedIndex = (currentSoil.Contains("چسبنده") || currentSoil.Contains("رس")) ? 1 : 0;

                WrapPanel fndRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                fndRow.Children.Add(new TextBlock { Text = "ظرفیت باربری خاک qa (kg/cm²):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), FontSize = 12.5, Foreground = Theme.B(Theme.Muted) });
                fndRow.Children.Add(_tbQa);
                fndRow.Children.Add(new TextBlock { Text = "   ضریب بستر ks (kg/cm³):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0), FontSize = 12.5, Foreground = Theme.B(Theme.Muted) });
                fndRow.Children.Add(_tbKs);
                fndRow.Children.Add(new TextBlock { Text = "   نوع خاک:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0), FontSize = 12.5, Foreground = Theme.B(Theme.Muted) });
                fndRow.Children.Add(_cbSoil);
                fnd.Children.Add(fndRow);

                WrapPanel fileRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                fileRow.Children.Add(new TextBlock { Text = "فایل پی SAFE فعلی شما (اختیاری):", VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 0, 8, 0) });
                Button btnPick = Ui.Outline("انتخاب فایل .FDB…", PickUserSafeFile);
                // Clearing only forgets the chosen path and restores the label's default text.
                Button btnClear = Ui.Outline("حذف", () => { _userSafeModel = null; _lblSafeFile.Text = "انتخاب نشده (مبنای پی خودکار محاسبه می‌شود)"; });
                fileRow.Children.Add(btnPick);
                fileRow.Children.Add(new Border { Width = 6 });
                fileRow.Children.Add(btnClear);
                fileRow.Children.Add(_lblSafeFile);
                fnd.Children.Add(fileRow);

                form.Children.Add(new Border
                {
                    Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Child = fnd,
                });
            }

            body.Children.Add(Ui.Card(form));

            // ---------- اجرا و پیشرفت ----------
            StackPanel prog = new StackPanel();
            // Tracking pill is docked left of the heading and stays collapsed until SetTrackCode
            // receives a usable code.
            DockPanel trackBar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            _trackPill = new Border {
                Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 3, 10, 3), Visibility = Visibility.Collapsed,
                Child = _trackText, VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(_trackPill, Dock.Left);
            trackBar.Children.Add(_trackPill);
            trackBar.Children.Add(new TextBlock { Text = "۲. وضعیت اجرا و پیشرفت", FontWeight = FontWeights.Bold, FontSize = 14.5, VerticalAlignment = VerticalAlignment.Center });
            prog.Children.Add(trackBar);
            prog.Children.Add(BuildStepper());
            prog.Children.Add(_progress);
            StackPanel statusBox = new StackPanel();
            statusBox.Children.Add(_status);
            statusBox.Children.Add(_subStatus);
            statusBox.Children.Add(_events);
            prog.Children.Add(new Border
            {
                Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Child = statusBox,
            });
            prog.Children.Add(_kpiHost);
            prog.Children.Add(_verdict);
            // Back is ignored while running, in addition to SetBusy disabling it.
            _back = Ui.Outline("→ بازگشت", () => { if (!_running) _shell.ShowDrawing(); });
            // Start performs a full export. The retry button passes true so RunAsync attaches
            // _cachedBundle instead of re-exporting.
            _start = Ui.Primary("شروع بهینه‌سازی", () => RunAsync(false));
            _retrySend = Ui.Primary("تلاش مجدد برای ارسال", () => RunAsync(true));
            _retrySend.Visibility = Visibility.Collapsed;

            // Result buttons start hidden. FinishRun, ApplyChosenStepAsync and RunAutoSafeAsync
            // each reveal a button only when the file it needs exists.
            _open = Ui.Primary("مشاهده گزارش مقایسه‌ای", () => OpenReport()); _open.Visibility = Visibility.Collapsed;
            _savePdf = Ui.Outline("ذخیرهٔ گزارش PDF…", () => SavePdfReport()); _savePdf.Visibility = Visibility.Collapsed;
            _saveWord = Ui.Outline("ذخیرهٔ گزارش Word…", () => SaveWordReport()); _saveWord.Visibility = Visibility.Collapsed;
            _saveModel = Ui.Outline("ذخیرهٔ فایل نهایی ETABS…", () => SaveModel()); _saveModel.Visibility = Visibility.Collapsed;
            _saveSafe = Ui.Outline("ذخیرهٔ فایل پی SAFE (.FDB)…", () => SaveSafeModel()); _saveSafe.Visibility = Visibility.Collapsed;
            // Rebuild is offered after a step is applied, so the foundation can be rebuilt for
            // that step's model.
            _rebuildSafeStep = Ui.Outline("بازسازی پی (SAFE) برای این گام…", () => RebuildSafeForAppliedStepAsync()); _rebuildSafeStep.Visibility = Visibility.Collapsed;
            _stop = Ui.Outline("توقف", () => Stop()); _stop.Visibility = Visibility.Collapsed;

            // The dashboard requests a step by number. ApplyChosenStepAsync checks _running and
            // the job id itself before doing anything.
            _heeds.ApplyStepRequested += step => { ApplyChosenStepAsync(step); };
            prog.Children.Add(_heeds);

            prog.Children.Add(Ui.Footer(_back, Ui.Buttons(_start, _retrySend, _open, _savePdf, _saveWord, _saveModel, _saveSafe, _rebuildSafeStep, _stop)));
            body.Children.Add(Ui.Card(prog));
            Content = body;
            // Initial paint: _isDom is false, so the pack card is selected and no stepper step is
            // active.
            PaintModeCards();
            PaintStepper(0, 0, false);

            // نتیجهٔ باقی‌مانده روی سرور — اگر هست پیشنهاد بده تا با یک کلیک دریافت و اعمال شود
            Loaded += async (s, e) => { if (_checkedPending) { return; } _checkedPending = true; await CheckPendingAsync(); };
        }

        // =============================================================== مود سازه/کارت

        private static Border BuildModeCard(string title, string badgeText, Color badgeFg, Color badgeBg, string desc)
        {
            // Returns an unselected card. PaintModeCards swaps only the border brush and
            // background later, so the 2-pixel border keeps the layout steady when selection
            // changes.
            StackPanel panel = new StackPanel();
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            Border badge = Ui.Pill(badgeText, badgeFg, badgeBg);
            badge.Margin = new Thickness(0);
            DockPanel.SetDock(badge, Dock.Left);
            header.Children.Add(badge);
            header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(header);
            panel.Children.Add(Ui.Muted(desc, 12.5));
            return new Border
            {
                Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Child = panel,
            };
        }

        /// <summary>
        /// Makes the whole card clickable by using it as a button's content styled with the
        /// application's LinkButtonStyle resource. FindResource throws if that resource is missing.
        /// </summary>
        private static Button WrapCardButton(Border card, Action click)
        {
            Button b = new Button { Content = card, Style = (Style)Application.Current.FindResource("LinkButtonStyle"), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// The selected card gets the primary border and soft background, and the other reverts to
        /// plain.
        /// </summary>
        private void PaintModeCards()
        {
            _cardPack.BorderBrush = Theme.B(!_isDom ? Theme.Pri : Theme.Line);
            _cardPack.Background = Theme.B(!_isDom ? Theme.PriSoft : Theme.Win);
            _cardDom.BorderBrush = Theme.B(_isDom ? Theme.Pri : Theme.Line);
            _cardDom.Background = Theme.B(_isDom ? Theme.PriSoft : Theme.Win);
            // The scratch option applies only to the lightening mode on concrete models, matching
            // the mode choice in RunAsync.
            if (_domScratchBox != null) _domScratchBox.Visibility = (_isDom && !_isSteel) ? Visibility.Visible : Visibility.Collapsed;
        }

        // =============================================================== نوار مراحل
        private static readonly string[] StepTitles = { "آماده‌سازی مدل", "ارسال به سرور", "بهینه‌سازی ابری", "اعمال در ایتبس", "گزارش نهایی", "ساخت فایل پی (SAFE)" };

        /// <summary>
        /// Builds one equal-width column per title, each with a round numbered dot and a label. The
        /// parts are stored in the three arrays so PaintStepper can restyle them in place.
        /// </summary>
        private UIElement BuildStepper()
        {
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            for (int i = 0; i < StepTitles.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                StackPanel s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                TextBlock num = new TextBlock { Text = ChainRunner.Num(i + 1), FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Border dot = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = Theme.B(Theme.Line), Child = num, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
                TextBlock label = new TextBlock { Text = StepTitles[i], FontSize = 11.5, Foreground = Theme.B(Theme.Muted), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                _stepDots[i] = dot; _stepNums[i] = num; _stepLabels[i] = label;
                s.Children.Add(dot); s.Children.Add(label);
                Grid.SetColumn(s, i);
                g.Children.Add(s);
            }
            return g;
        }

        /// <summary>
        /// Both numbers are 1-based, and 0 means none. PaintStepper(2, 3, false) ticks steps 1–2 in
        /// the success colour and highlights step 3. With isError, the active step turns red and
        /// shows "!" instead of its number.
        /// </summary>
        private void PaintStepper(int doneCount, int activeIndex, bool isError)
        {
            for (int i = 0; i < StepTitles.Length; i++)
            {
                int stepNum = i + 1;
                // A finished step takes precedence, so an activeIndex at or below doneCount is
                // never highlighted.
                if (stepNum <= doneCount)
                {
                    _stepDots[i].Background = Theme.B(Theme.Ok);
                    _stepNums[i].Foreground = Brushes.White;
                    _stepNums[i].Text = "✓";
                    _stepLabels[i].Foreground = Theme.B(Theme.Ok);
                    _stepLabels[i].FontWeight = FontWeights.SemiBold;
                }
                else if (stepNum == activeIndex)
                {
                    _stepDots[i].Background = Theme.B(isError ? Theme.Hex("#B3261E") : Theme.Pri);
                    _stepNums[i].Foreground = Brushes.White;
                    _stepNums[i].Text = isError ? "!" : ChainRunner.Num(stepNum);
                    _stepLabels[i].Foreground = Theme.B(isError ? Theme.Hex("#B3261E") : Theme.Pri);
                    _stepLabels[i].FontWeight = FontWeights.Bold;
                }
                else
                {
                    _stepDots[i].Background = Theme.B(Theme.Line);
                    _stepNums[i].Foreground = Theme.B(Theme.Muted);
                    _stepNums[i].Text = ChainRunner.Num(stepNum);
                    _stepLabels[i].Foreground = Theme.B(Theme.Muted);
                    _stepLabels[i].FontWeight = FontWeights.Normal;
                }
            }
        }

        // =============================================================== کد پیگیری
        private void SetTrackCode(string? jobId)
        {
            // A blank code, for example from a null job id, leaves the previous code and pill as
            // they were.
            string code = DeltaVerify.TrackCodeOf(jobId);
            if (string.IsNullOrWhiteSpace(code)) return;
            _lastTrackCode = code;
            _trackText.Text = "کد پیگیری: " + code;
            _trackPill.Visibility = Visibility.Visible;
        }

        // =============================================================== بنر نتایج قبلی
        private async Task CheckPendingAsync()
        {
            // Without a configured server nothing is checked and the banner stays empty.
            if (!DeltaServerClient.Configured) return;
            List<DeltaPendingJob> localList = DeltaPendingStore.Load();
            LicenseInfo? lic = AppServices.CurrentLicense;
            // The server is asked for pending jobs only when a license is present. Otherwise only
            // the local store is consulted.
            List<DeltaJobStatus> serverPending = (lic != null) ? await DeltaServerClient.PendingAsync(lic.InstallId) : new List<DeltaJobStatus>();
            string? foundJobId = null;
            string foundModel = CurrentModelPath();
            string foundKind = "optimize";
            string foundMsg = "";
            // The first server job that is done, running or queued is taken. A matching local
            // record whose model file still exists supplies the model path to resume against.
            foreach (DeltaJobStatus s in serverPending)
            {
                if (s.Status == "done" || s.Status == "running" || s.Status == "queued")
                {
                    foundJobId = s.Id;
                    foundKind = s.Kind ?? "optimize";
                    // The wording differs for a finished job and one still running or queued. The
                    // model name falls back to the tracking code.
                    foundMsg = s.Status == "done"
                        ? "نتیجهٔ بهینه‌سازی قبلی (" + (s.ModelName ?? DeltaVerify.TrackCodeOf(s.Id)) + ") روی سرور آمادهٔ دریافت است."
                        : "یک کار بهینه‌سازی قبلی (" + (s.ModelName ?? DeltaVerify.TrackCodeOf(s.Id)) + ") روی سرور در حال اجراست.";
                    foreach (DeltaPendingJob pj in localList)
                    {
                        if (string.Equals(pj.JobId, s.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pj.ModelPath) && File.Exists(pj.ModelPath)) foundModel = pj.ModelPath;
                    }
                    break;
                }
            }
            // Fallback: only the first locally stored job is checked. An inactive status removes
            // it from the store so it is not offered again. Any exception leaves the store
            // unchanged and shows no banner.
            if (foundJobId == null && localList.Count > 0)
            {
                DeltaPendingJob first = localList[0];
                try
                {
                    DeltaJobStatus st = await DeltaServerClient.StatusAsync(first.JobId);
                    if (st.Status == "done" || st.Status == "running" || st.Status == "queued")
                    {
                        foundJobId = first.JobId;
                        foundKind = first.Kind ?? "optimize";
                        if (!string.IsNullOrWhiteSpace(first.ModelPath) && File.Exists(first.ModelPath)) foundModel = first.ModelPath;
                        foundMsg = st.Status == "done"
                            ? "نتیجهٔ بهینه‌سازی قبلی (" + Path.GetFileName(foundModel) + ") روی سرور آمادهٔ دریافت است."
                            : "یک کار بهینه‌سازی قبلی روی سرور در حال اجراست.";
                    }
                    else
                    {
                        DeltaPendingStore.Remove(first.JobId);
                    }
                }
                catch { }
            }
            if (foundJobId == null) return;

            DockPanel row = new DockPanel();
            // The button resumes with the captured job, model and kind. ResumeAsync removes the
            // banner once it starts.
            Button btn = Ui.Primary("دریافت و اعمال نتیجه", () => ResumeAsync(foundJobId, foundModel, foundKind));
            DockPanel.SetDock(btn, Dock.Left);
            row.Children.Add(btn);
            StackPanel info = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = foundMsg, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Ok), TextWrapping = TextWrapping.Wrap });
            info.Children.Add(Ui.Muted("کد پیگیری: " + DeltaVerify.TrackCodeOf(foundJobId) + " — تا ۴ روز روی سرور نگهداری می‌شود.", 12));
            row.Children.Add(info);
            _pendingBanner.Content = new Border
            {
                Background = Theme.B(Theme.OkSoft), BorderBrush = Theme.B(Theme.Ok), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 14), Child = row,
            };
        }

        private string CurrentModelPath()
        {
            // Prefers the project's own model when it is set and exists on disk. Otherwise it
            // returns the path given to the constructor.
            ProjectState? p = _shell.Project;
            if (p != null && !string.IsNullOrWhiteSpace(p.OwnModel) && File.Exists(p.OwnModel)) return p.OwnModel!;
            return _model;
        }

        private double ParsePrice(TextBox tb, double fallback)
        {
            double v;
            // Commas and Arabic commas are treated as thousands separators and removed, so
            // "5,000,000" parses as 5000000. Zero, negative or unparsable text yields the
            // fallback.
            if (double.TryParse((tb.Text ?? "").Replace(",", "").Replace("،", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) return v;
            return fallback;
        }

        // دریافت و اعمال یک نتیجهٔ قبلی (بدون ساختن مجدد مدل)
        private async Task ResumeAsync(string jobId, string model, string kind)
        {
            // A resume starts from an existing server job, so the stepper opens with steps 1–2
            // done and step 3 active at 60 percent.
            if (_running) return;
            _running = true;
            // The banner is cleared so the same job cannot be resumed twice from this page.
            _pendingBanner.Content = null;
            _events.Children.Clear(); _kpiHost.Content = null; _verdict.Content = null;
            SetTrackCode(jobId);
            SetBusy(true);
            PaintStepper(2, 3, false);
            _progress.Value = 60;
            _status.Text = "در حال دریافت نتیجه از سرور…";
            _subStatus.Text = "لطفاً کمی صبر کنید تا نتیجه دریافت و روی کپی مدل اعمال شود.";
            // Each operation gets a fresh timestamped folder under the app data delta folder. If
            // creation fails, the resume ends and the busy state is released.
            string work = Path.Combine(AppPaths.Data, "delta", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            try { Directory.CreateDirectory(work); }
            catch (Exception ex) { ShowFail("پوشهٔ کار ساخته نشد: " + ex.Message, 1); SetBusy(false); _running = false; return; }
            // Solver settings come from the pack of the third chain step for the current material.
            // With no such pack, the form is null here.
            ControlManifest? foundPack = _shell.Settings.Pack(ChainStep.ForMaterial(_shell.SelectedIsSteel)[2].PackId);
            IDictionary<string, object?>? form = foundPack != null ? _shell.Settings.ValuesFor(foundPack, _shell.Project) : null;
            // Log lines and phase numbers come from the run and are marshalled to the UI thread
            // before they touch any control.
            _run = new DeltaVerify(work, line => Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
            _run.Phase += i => Dispatcher.BeginInvoke(new Action(() => OnPhase(i)));
            DeltaRunResult res = await _run.ResumeJobAsync(jobId, model, form, kind);
            // FinishRun is told not to offer a retry, because no local bundle belongs to a resumed
            // job.
            FinishRun(res, false);

            // ساخت خودکار پی در SAFE روی مدل نهایی
            if (!res.Cancelled && res.Reason == null && _cbAutoSafe.IsChecked == true && !string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel))
            {
                // A null form is replaced with a case-insensitive dictionary so soil and
                // foundation values can still be merged for the foundation step.
                IDictionary<string, object?> fndForm = form ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                MergeFoundationSettings(fndForm, _shell.Project);
                await RunAutoSafeAsync(_finalModel!, fndForm);
            }
        }

        // =============================================================== اجرا
        private async Task RunAsync(bool retryUploadOnly)
        {
            if (_running) return;
            ProjectState? p = _shell.Project;
            string model = CurrentModelPath();
            // Guards run in this order, and each stops before _running is set: missing model, plan
            // gate, export tool, then a configured server or local design tool.
            if (string.IsNullOrWhiteSpace(model) || !File.Exists(model)) { ShowFail("فایل مدل پیدا نشد.", 1); return; }

            string siteId = p?.EnsureSiteId();
            // The gate receives the project's site id and an 8-character token cut from a new
            // GUID's plain hex form.
            GateResult gate = await PlanGate.CheckOptimizeAsync(siteId, Guid.NewGuid().ToString("N").Substring(0, 8));
            if (!gate.Allowed) { ShowFail(gate.Message, 1); return; }

            if (DeltaConnector.ExportExe == null) { ShowFail("ابزار آماده‌سازی مدل پیدا نشد. لطفاً برنامه را دوباره نصب کنید.", 1); return; }
            if (!DeltaServerClient.Configured && DeltaConnector.DesignExe == null) { ShowFail(DeltaConnector.MissingMessage, 1); return; }

            ControlManifest? foundPack = _shell.Settings.Pack(ChainStep.ForMaterial(_shell.SelectedIsSteel)[2].PackId);
            // Unlike ResumeAsync, a missing pack yields an empty case-insensitive dictionary, so
            // foundation settings are always merged before the run.
            IDictionary<string, object?>? form = foundPack != null ? _shell.Settings.ValuesFor(foundPack, p) : new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // ورودی‌های پی (خاک/پارامترها) از همین فرم اضافه شود.
            MergeFoundationSettings(form, p);

            // فایل پی دور قبل پاک شود — برای هر دور نتیجهٔ جدا می‌خواهیم.
            _finalSafeModel = null;
            _saveSafe.Visibility = Visibility.Collapsed;

            string work = Path.Combine(AppPaths.Data, "delta", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // _lastJobId is cleared so a step of the previous job cannot be applied. JobIdReady
            // later supplies this run's id.
            _lastWorkDir = work;
            _lastJobId = null;
            try { Directory.CreateDirectory(work); }
            catch (Exception ex) { ShowFail("پوشهٔ کار ساخته نشد: " + ex.Message, 1); return; }

            _running = true;
            _events.Children.Clear(); _kpiHost.Content = null; _verdict.Content = null;
            _retrySend.Visibility = Visibility.Collapsed;
            // Clears a stop request left from an earlier cancel. Stop sets this shared flag.
            ETABS.Desktop.Platform.PluginRunner.CancelRequested = false;
            SetBusy(true); PaintStepper(0, 1, false); _progress.Value = 10; _status.Text = retryUploadOnly ? "در حال ارسال مجدد بستهٔ آماده به سرور…" : "در حال آماده‌سازی مدل…";
            _subStatus.Text = retryUploadOnly ? "لطفاً چند لحظه صبر کنید." : "مدل در پس‌زمینه (بدون باز شدن پنجرهٔ ایتبس) در حال آماده‌سازی است؛ لطفاً کمی صبر کنید.";

            _run = new DeltaVerify(work, line => Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
            _run.Phase += i => Dispatcher.BeginInvoke(new Action(() => OnPhase(i)));
            // _lastJobId is assigned on the thread that raises the event. Only the pill update is
            // marshalled.
            _run.JobIdReady += id => { _lastJobId = id; Dispatcher.BeginInvoke(new Action(() => SetTrackCode(id))); };
            _run.BundleReady += bdir => Dispatcher.BeginInvoke(new Action(() => _heeds.SetBundle(bdir)));
            _run.StepsUpdated += steps => Dispatcher.BeginInvoke(new Action(() => _heeds.UpdateSteps(steps)));
            // Mode is "optimize" for the pack card and "dominance" for the lightening card.
            // "dominance-scratch" is used only when that card, the scratch checkbox and a concrete
            // model are all selected.
            _run.Mode = _isDom ? (_cbDomScratch != null && _cbDomScratch.IsChecked == true && !_isSteel ? "dominance-scratch" : "dominance") : "optimize";
            _lastRunIsSteel = _shell.SelectedIsSteel;
            _run.IsSteel = _lastRunIsSteel;
            // Concrete price is 0 for steel models. Both prices fall back to the defaults when
            // their boxes are invalid.
            _run.ConcretePriceM3 = _lastRunIsSteel ? 0 : ParsePrice(_tbConc, 5000000);
            _run.SteelPriceKg = ParsePrice(_tbSteel, 105000);
            // The dashboard starts each run empty with this run's prices and mode, then becomes
            // visible.
            _heeds.Reset(_run.ConcretePriceM3, _run.SteelPriceKg, _isDom);
            _heeds.Visibility = Visibility.Visible;

            // بستهٔ ذخیره‌شده همراه شود تا ارسال مجدد بدون بازکردن دوبارهٔ مدل انجام شود
            if (retryUploadOnly && !string.IsNullOrWhiteSpace(_cachedBundle)) { _run.CachedBundle = _cachedBundle; }

            // همگام‌سازی کتابخانهٔ مقاطع با پوشهٔ کار و پوشهٔ مدل
            PropertyLibraryStore.SyncToFolder(work, line =>
                Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
            // The model's own folder is synced as well, without logging.
            PropertyLibraryStore.SyncToFolder(Path.GetDirectoryName(model), null);

            if (!_lastRunIsSteel)
            {
                // Concrete models get a wall-design callback. It opens the pause window for the
                // model and returns true only when the window answers "done", ignoring case. Steel
                // models get none.
                _run.WallDesign = modelPath => string.Equals(WallDesignPauseWindow.Ask(
                    new ETABS.Desktop.Platform.PauseRequest
                    {
                        Kind = "walldesign", Model = Path.GetFileName(modelPath), ModelPath = modelPath,
                        Piers = 0, Attempt = 1, SaveAndClose = true,
                    }), "done", StringComparison.OrdinalIgnoreCase);
            }
            else _run.WallDesign = null;

            DeltaRunResult res = await _run.RunAsync(model, form);
            // The bundle folder is remembered before FinishRun, which decides whether to keep it
            // for a retry or clear it.
            if (!string.IsNullOrWhiteSpace(_run.LastBundleDir)) _cachedBundle = _run.LastBundleDir;
            FinishRun(res, true);

            // ساخت خودکار پی در SAFE روی مدل نهایی
            if (!res.Cancelled && res.Reason == null && _cbAutoSafe.IsChecked == true && !string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel))
            {
                await RunAutoSafeAsync(_finalModel!, form);
            }
        }

        private void FinishRun(DeltaRunResult res, bool allowRetry)
        {
            // State is released first so the page is usable whatever the result.
            _running = false;
            _heeds.SetLiveRunning(false);
            SetBusy(false);
            if (res.Cancelled)
            {
                // A cancel resets the stepper and progress to zero without any error styling.
                PaintStepper(0, 0, false); _progress.Value = 0; _status.Text = "عملیات متوقف شد.";
                _subStatus.Text = "در صورت تمایل می‌توانید دوباره شروع کنید.";
                return;
            }
            if (res.Reason != null)
            {
                // Retry is offered only for a fresh run whose cached bundle folder still contains
                // manifest.json.
                bool hasCachedBundle = allowRetry && !string.IsNullOrWhiteSpace(_cachedBundle) && File.Exists(Path.Combine(_cachedBundle!, "manifest.json"));
                if (hasCachedBundle) _retrySend.Visibility = Visibility.Visible;
                int failPhase = _run == null ? 1 : _run.CurrentPhase;
                // The failed phase maps to the red step. Phase 0 or 1 gives step 1. Phase 2 gives
                // step 2 when the bundle is kept, else 3. Phase 3 gives step 4, and any later
                // phase gives 5.
                int stepIdx = failPhase <= 1 ? 1 : failPhase == 2 ? (hasCachedBundle ? 2 : 3) : failPhase == 3 ? 4 : 5;
                ShowFail(res.Reason + (hasCachedBundle ? "\nبستهٔ مدل ذخیره مانده است؛ بدون بازکردن مجدد ETABS می‌توانید «تلاش مجدد برای ارسال» را بزنید." : ""), stepIdx);
                return;
            }
            // A successful run no longer needs the cached bundle or the retry button.
            _cachedBundle = null; _retrySend.Visibility = Visibility.Collapsed;

            // ---------- ساخت داده‌های گزارش مقایسه‌ای ----------
            _comparedDesigns.Clear();
            // An empty folder turns these names into bare relative file names. The File.Exists
            // checks below decide whether any of them are used.
            string dDir = res.Design ?? "";
            string duplicateReport = Path.Combine(dDir, "report.html");
            _origGoldReport = File.Exists(duplicateReport) ? duplicateReport : null;
            string summaryCsv = Path.Combine(dDir, "summary.csv");
            Dictionary<string, double>? summaryMap = ReadSummaryCsv(summaryCsv, out string mode);
            // The data is treated as steel when the summary says so or the shell's current
            // selection is steel.
            bool isSteel = string.Equals(mode, "steel", StringComparison.OrdinalIgnoreCase) || _shell.SelectedIsSteel;
            _lastRunIsSteel = isSteel;

            // The dashboard supplies the baseline and tuned designs. Summary values then overwrite
            // their quantity and cost fields.
            DeltaComparedDesign? baselineDesign = _heeds.GetBaselineDesign();

            string lastChangesCsv = Path.Combine(dDir, "changes.csv");
            // The dashboard reads changes.csv only when it exists, otherwise it gets null.
            DeltaComparedDesign? tunedDesignBase = _heeds.GetGoldDesign(File.Exists(lastChangesCsv) ? lastChangesCsv : null);

            if (isSteel && summaryMap != null)
            {
                // مسیر فولاد: مقادیر از خلاصهٔ فولاد خوانده می‌شود
                EnrichSteelDesignFromSummary(baselineDesign, summaryMap, isBaseline: true);
                EnrichSteelDesignFromSummary(tunedDesignBase, summaryMap, isBaseline: false);
            }
            else if (!isSteel && summaryMap != null)
            {
                // مسیر بتن
                Action<DeltaComparedDesign?, string> fillConc = (d, suf) => {
                    // suf is "0" for the baseline and "1" for the tuned design. Keys missing from
                    // the summary read as 0.
                    if (d == null) return;
                    summaryMap.TryGetValue("concrete" + suf, out double fb);
                    summaryMap.TryGetValue("walls" + suf, out double fw);
                    summaryMap.TryGetValue("steel" + suf, out double lb);
                    summaryMap.TryGetValue("ties" + suf, out double lt);
                    summaryMap.TryGetValue("beamties" + suf, out double lbt);
                    summaryMap.TryGetValue("wallsteel" + suf, out double lw);
                    // Quantities are replaced only when their sums are positive, so dashboard
                    // values survive an incomplete summary.
                    if (fb + fw > 1e-6) d.Conc = fb + fw;
                    if (lb + lt + lbt + lw > 1e-6) d.Steel = lb + lt + lbt + lw;
                    // Prices recorded in the summary win. Missing or non-positive ones fall back
                    // to the text boxes.
                    if (!summaryMap.TryGetValue("concretePriceM3", out double cp) || cp <= 0) cp = ParsePrice(_tbConc, 5000000);
                    if (!summaryMap.TryGetValue("steelPriceKg", out double sp) || sp <= 0) sp = ParsePrice(_tbSteel, 105000);
                    summaryMap.TryGetValue("fndCost" + suf, out double fc);
                    // Steel is in tons and priced per kilogram. 100 m³ at 5,000,000 plus 10 t at
                    // 105,000 gives 500,000,000 + 1,050,000,000 = 1,550,000,000, stored as
                    // SuperCostM 1550. Foundation cost is added only to CostM.
                    double superCostT = d.Conc * cp + d.Steel * 1000.0 * sp;
                    d.SuperCostM = superCostT / 1000000.0;
                    d.FndCostM = fc / 1000000.0;
                    d.CostM = (superCostT + fc) / 1000000.0;
                };
                fillConc(baselineDesign, "0");
                fillConc(tunedDesignBase, "1");
                double pfc1 = 0;
                summaryMap.TryGetValue("fndCost1", out pfc1);
                // The dashboard's final design is locked to the tuned quantities and the
                // foundation cost in millions.
                if (tunedDesignBase != null) _heeds.LockFinalGold(tunedDesignBase.Conc, tunedDesignBase.Steel, pfc1 / 1000000.0);
            }
            if (tunedDesignBase != null && !string.IsNullOrWhiteSpace(duplicateReport) && File.Exists(duplicateReport))
            {
                // The tuned design links to the run's own report.html as its detail report.
                tunedDesignBase.DetailReportPath = duplicateReport;
            }

            if (baselineDesign != null) _comparedDesigns.Add(baselineDesign);
            if (tunedDesignBase != null) _comparedDesigns.Add(tunedDesignBase);

            // For steel, the comparison needs both designs and at least one with positive steel
            // weight. Concrete runs always pass this check.
            bool hasValidSteelContent = !isSteel || (_comparedDesigns.Count >= 2 && (_comparedDesigns[0].Steel > 1e-6 || _comparedDesigns[1].Steel > 1e-6));

            // Regeneration points _report at comparison-report.html. Otherwise the plain run
            // report path is used even if that file does not exist.
            if (_comparedDesigns.Count >= 2 && hasValidSteelContent)
            {
                RegenerateComparisonReport();
            }
            else
            {
                // حالت baseline/پیش‌فرض: گزارش اصلی را نمایش بده
                _report = duplicateReport;
            }

            bool hasReport = !string.IsNullOrWhiteSpace(_report) && File.Exists(_report);
            _open.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
            _savePdf.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
            // Word export depends only on the compared designs, not on an HTML file.
            _saveWord.Visibility = (_comparedDesigns.Count >= 2 && hasValidSteelContent) ? Visibility.Visible : Visibility.Collapsed;

            _finalModel = res.FinalModel;
            _saveModel.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!)) ? Visibility.Visible : Visibility.Collapsed;
            // Applying a dashboard step needs a server job id from this run.
            _heeds.SetCanApplyStep(!string.IsNullOrWhiteSpace(_lastJobId));

            bool hasSynthModel = _cbAutoSafe.IsChecked == true && !string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel);
            // When the foundation step will follow, step 6 stays active at 88 percent because
            // RunAutoSafeAsync continues after this. Otherwise all six steps are ticked at 100.
            PaintStepper(hasSynthModel ? 5 : 6, hasSynthModel ? 6 : 0, false); _progress.Value = hasSynthModel ? 88 : 100;
            // A missing verdict counts as success.
            bool finalOk = res.Verdict == null || res.Verdict.Ok;
            _status.Text = finalOk ? "بهینه‌سازی با موفقیت انجام شد!" : "بهینه‌سازی انجام شد (با چند مورد نیازمند بررسی مهندس)";
            _subStatus.Text = "تغییرات روی کپی تازهٔ مدل اعمال شد. اکنون می‌توانید گزارش مقایسه‌ای (HTML / PDF / Word) را ببینید یا فایل نهایی را ذخیره کنید.";
            // KPI cards are built from the summary file directly, not from the compared designs.
            BuildKpiCards(summaryCsv, finalOk);
        }

        private static Dictionary<string, double>? ReadSummaryCsv(string summaryCsv, out string mode)
        {
            // Each line splits at its first comma, so a value may contain commas. The "mode" key
            // is kept as text. Other values that parse as invariant numbers are stored, later
            // duplicates overwrite earlier ones, and non-numeric values are dropped. A missing
            // file or any read error returns null.
            mode = "";
            if (string.IsNullOrWhiteSpace(summaryCsv) || !File.Exists(summaryCsv)) return null;
            try {
                Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in File.ReadAllLines(summaryCsv))
                {
                    string[] parts = raw.Split(new char[] { ',' }, 2);
                    if (parts.Length >= 2)
                    {
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();
                        if (string.Equals(key, "mode", StringComparison.OrdinalIgnoreCase)) mode = val;
                        else if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) map[key] = v;
                    }
                }
                return map;
            } catch { return null; }
        }

        private void EnrichSteelDesignFromSummary(DeltaComparedDesign? d, Dictionary<string, double>? map, bool isBaseline)
        {
            // Missing keys read as 0, and every assignment below needs a positive value, so an
            // absent entry leaves the design's existing field untouched.
            if (d == null || map == null) return;
            Func<string, double> val = k => map.TryGetValue(k, out double v) ? v : 0;
            string suf = isBaseline ? "0" : "1";

            double tons = val("steel" + suf);
            double kg = val("steelKgPerM2_" + suf);
            double price = val("steelPriceKg");
            if (price <= 0) price = ParsePrice(_tbSteel, 105000);

            // 80 t at 105,000 per kilogram gives 8,400,000,000, that is SuperCostM 8400. Concrete
            // is zeroed for steel designs.
            if (tons > 1e-6)
            {
                d.Steel = tons;
                d.Conc = 0;
                // Foundation cost is divided by a million like the superstructure cost and added
                // only to CostM.
                double fndTon = val("fndCost" + suf);
                double superCostT = tons * 1000.0 * price;
                d.SuperCostM = superCostT / 1000000.0;
                d.FndCostM = fndTon / 1000000.0;
                d.CostM = (superCostT + fndTon) / 1000000.0;
            }
            if (kg > 1e-6) d.KgPerM2 = kg;

            // Worst-case ratios replace the dashboard's values only when the summary reports them
            // above zero.
            double pmm = val("worstPmm" + suf);
            if (pmm > 1e-6) d.Pmm = pmm;

            double drift = val("worstDrift" + suf);
            if (drift > 1e-6) d.Drift = drift;
            double scwb = val("worstScwb" + suf);
            if (scwb > 1e-6) d.Scwb = scwb;
            double js = val("worstPanelZone" + suf);
            if (js > 1e-6) d.Js = js;
            double comp = val("worstCompact" + suf);
            if (comp > 1e-6) d.Compact = comp;
            double defl = val("worstDefl" + suf);
            if (defl > 1e-6) d.Defl = defl;
        }

        private void BuildKpiCards(string summaryCsv, bool ok)
        {
            // A missing file or unreadable summary returns early, and any exception is swallowed.
            // In every such case _kpiHost keeps whatever content it had.
            if (!File.Exists(summaryCsv)) return;
            try
            {
                Dictionary<string, double>? map = ReadSummaryCsv(summaryCsv, out string mode);
                if (map == null) return;

                Func<string, double> val = k => map.TryGetValue(k, out double v) ? v : 0.0;

                bool isSteel = string.Equals(mode, "steel", StringComparison.OrdinalIgnoreCase) || _shell.SelectedIsSteel;

                // Five columns: three equal cards separated by two 10-pixel gaps.
                Grid kpiGrid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Border kpi1, kpi2, kpi3;

                if (isSteel)
                {
                    // مسیر فولاد: کاهش وزن اسکلت و صرفهٔ برآوردی بر پایهٔ قیمت فولاد
                    System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                    double stB = val("steel0"), uniB = val("steel1"), colsU = val("steelCols1"), beamsU = val("steelBeams1"), brU = val("steelBraces1");
                    double kgMB = val("steelKgPerM2_0"), kgMU = val("steelKgPerM2_1");
                    double steelPriceKg = val("steelPriceKg");
                    if (steelPriceKg <= 0) steelPriceKg = ParsePrice(_tbSteel, 105000);
                    // With stB 120 t and uniB 108 t, savedTon is 12, savedPct is 10.0 and
                    // savedCost is 12 × 1000 × 105,000 = 1,260,000,000. A heavier result gives a
                    // negative saving and shows the structural-fix text instead of an amount.
                    double savedTon = stB - uniB;
                    double savedCost = savedTon * 1000.0 * steelPriceKg;
                    double savedPct = stB > 1e-6 ? (savedTon / stB) * 100.0 : 0;
                    string kpiSavedVal = savedCost > 0 ? Math.Round(savedCost).ToString("#,0", ci) + " تومان" : savedCost < 0 ? "اصلاح ایراد سازه" : "—";
                    // The percentage line is omitted when there is no baseline weight, which
                    // avoids dividing by zero.
                    string? kpiSavedSub = stB > 1e-6
                        ? (savedTon >= 0 ? "کاهش " : "افزایش ") + Math.Abs(savedPct).ToString("0.0", ci) + "٪ وزن (" + (savedTon >= 0 ? "−" : "+") + Math.Abs(savedTon).ToString("0.00", ci) + " تن)"
                        : null;
                    kpi1 = MakeKpi("صرفه‌جویی برآوردی فولاد", kpiSavedVal, savedCost > 0, kpiSavedSub);
                    // Left-to-right marks keep the numbers and arrow in reading order inside
                    // right-to-left text.
                    string sS = "\u200E" + stB.ToString("0.00", ci) + " → " + uniB.ToString("0.00", ci) + "\u200E تن";
                    List<string> subS = new List<string>();
                    // kg/m² shows "before → after" only when both values exist, otherwise only the
                    // result.
                    if (kgMU > 1e-4) subS.Add(kgMB > 1e-4 ? "\u200E" + kgMB.ToString("0.0", ci) + " → " + kgMU.ToString("0.0", ci) + " kg/m²\u200E" : "\u200E" + kgMU.ToString("0.0", ci) + " kg/m²\u200E");
                    var broken = new List<string>();
                    if (colsU > 1e-4) broken.Add("ستون " + colsU.ToString("0.0", ci));
                    if (beamsU > 1e-4) broken.Add("تیر " + beamsU.ToString("0.0", ci));
                    if (brU > 1e-4) broken.Add("مهاربند " + brU.ToString("0.0", ci));
                    if (broken.Count > 0) subS.Add(string.Join(" · ", broken) + " تن");
                    // The weight card is marked good when the result is not heavier than the
                    // baseline, within 1e-6 t.
                    kpi2 = MakeKpi("وزن اسکلت فولادی", sS, uniB <= stB + 1e-6, subS.Count > 0 ? string.Join(" | ", subS) : null);

                    double pmmU = val("worstPmm1"), driftU = val("worstDrift1"), scwbU = val("worstScwb1"),
                           compU = val("worstCompact1"), js1U = val("worstPanelZone1"), deflU = val("worstDefl1");
                    double failsU = val("steelFails1");
                    // Checks pass only when the run's verdict is ok and the summary reports no
                    // failing members. A positive count is shown rounded.
                    bool defAllOk = ok && failsU <= 0;
                    string defSt = defAllOk ? "قبول ✓" : (failsU > 0 ? "نیازمند بررسی (" + (int)Math.Round(failsU) + " مورد)" : "نیازمند بررسی");
                    var checkS = new List<string>();
                    // Only ratios above zero are listed, so missing checks are left out instead of
                    // printed as 0.00.
                    if (pmmU > 1e-4) checkS.Add("PMM " + pmmU.ToString("0.00", ci));
                    if (driftU > 1e-4) checkS.Add("Drift " + driftU.ToString("0.00", ci));
                    if (scwbU > 1e-4) checkS.Add("SCWB " + scwbU.ToString("0.00", ci));
                    if (compU > 1e-4) checkS.Add("فشردگی " + compU.ToString("0.00", ci));
                    if (js1U > 1e-4) checkS.Add("چشمه " + js1U.ToString("0.00", ci));
                    if (deflU > 1e-4) checkS.Add("خیز " + deflU.ToString("0.00", ci));
                    kpi3 = MakeKpi("وضعیت کنترل‌های مبحث ۱۰ و ۲۸۰۰", defSt, defAllOk,
                        checkS.Count > 0 ? string.Join(" · ", checkS) : null);
                }
                else
                {
                    // مسیر بتن: هزینهٔ روسازه + پی
                    double baseCost = (val("concrete0") + val("walls0")) * (val("concretePriceM3") > 0 ? val("concretePriceM3") : ParsePrice(_tbConc, 5000000))
                                    + (val("steel0") + val("ties0") + val("beamties0") + val("wallsteel0")) * 1000.0 * (val("steelPriceKg") > 0 ? val("steelPriceKg") : ParsePrice(_tbSteel, 105000))
                                    + val("fndCost0");
                    // Both totals are concrete plus wall volume times the concrete price, plus
                    // four steel quantities in tons times 1000 times the price per kilogram, plus
                    // foundation cost. Unlike FinishRun, zero quantities are not skipped.
                    double unifiedCost = (val("concrete1") + val("walls1")) * (val("concretePriceM3") > 0 ? val("concretePriceM3") : ParsePrice(_tbConc, 5000000))
                                     + (val("steel1") + val("ties1") + val("beamties1") + val("wallsteel1")) * 1000.0 * (val("steelPriceKg") > 0 ? val("steelPriceKg") : ParsePrice(_tbSteel, 105000))
                                     + val("fndCost1");
                    double fndBase = val("fndCost0");
                    double fndUnified = val("fndCost1");

                    double savedCost = baseCost - unifiedCost;
                    // Differences within ±1000 count as no change. A saving of 500 shows the
                    // no-change text, 2500 shows "2,500", and −2500 shows the fix text with
                    // +2,500.
                    string kpiSavedVal = savedCost > 1000 ? Math.Round(savedCost).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " تومان" : savedCost < -1000 ? "اصلاح ایراد (+" + Math.Round(-savedCost).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + ")" : "بدون تغییر (مرز غلبه)";
                    // The percentage is taken against baseCost, and "0.0" is shown when there is
                    // no positive baseline cost.
                    string savedPct = baseCost > 0.001 ? (savedCost / baseCost * 100.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "0.0";
                    // Foundation wording is used only when both designs report a positive
                    // foundation cost.
                    bool blHasFooting = fndBase > 0 && fndUnified > 0;
                    string kpiSub = savedCost > 1000 ? savedPct + "٪ کاهش هزینه" + (blHasFooting ? " (روسازه + پی)" : "")
                                              : Math.Abs(savedCost) <= 1000 ? "مدل اولیه در حالت سخت‌گیرانه قابل سبک‌سازی نبود"
                                              : blHasFooting ? "برای رفع ایراد آیین‌نامه (روسازه + پی)" : "برای رفع ایراد آیین‌نامه";
                    kpi1 = MakeKpi(blHasFooting ? "صرفه‌جویی کل (روسازه + پی)" : "صرفه‌جویی برآوردی مصالح",
                        kpiSavedVal, savedCost > 1000, kpiSub);

                    double totSteelBase = val("steel0") + val("ties0") + val("beamties0") + val("wallsteel0");
                    double totSteelUnified = val("steel1") + val("ties1") + val("beamties1") + val("wallsteel1");
                    // The steel delta includes foundation steel on both sides. A magnitude below
                    // 0.005 t reads as no change, and only a decrease marks the card good.
                    double totSteelDelta = totSteelUnified + val("fndSteel1") - totSteelBase - val("fndSteel0");
                    string kpiSteelVal = Math.Abs(totSteelDelta) < 0.005 ? "0.00 تن (بدون تغییر)" : (totSteelDelta < 0 ? "−" : "+") + Math.Abs(totSteelDelta).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " تن";
                    kpi2 = MakeKpi(blHasFooting ? "تغییر کل فولاد (روسازه + پی)" : "تغییر مصرف فولاد", kpiSteelVal, totSteelDelta < -0.005);
                    // The wording depends on whether the summary mode is exactly "dominance". The
                    // colour follows ok in both wordings.
                    kpi3 = MakeKpi("وضعیت نهایی", string.Equals(mode, "dominance", StringComparison.OrdinalIgnoreCase) ? (ok ? "غلبه تأیید شد ✓" : "نیازمند بررسی") : (ok ? "کنترل‌ها تأیید شد ✓" : "نیازمند بررسی"), ok);
                }

                Grid.SetColumn(kpi1, 0); Grid.SetColumn(kpi2, 2); Grid.SetColumn(kpi3, 4);
                kpiGrid.Children.Add(kpi1); kpiGrid.Children.Add(kpi2); kpiGrid.Children.Add(kpi3);

                _kpiHost.Content = kpiGrid;
            }
            catch { }
        }

        /// <summary>
        /// good switches the value colour, background and border to the success palette. The sub
        /// line is added only when it is not blank.
        /// </summary>
        private static Border MakeKpi(string label, string val, bool good, string? sub = null)
        {
            StackPanel s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            s.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Theme.B(Theme.Muted), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            s.Children.Add(new TextBlock { Text = val, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = Theme.B(good ? Theme.Ok : Theme.Ink), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(sub))
                s.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = Theme.B(Theme.Muted), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            return new Border { Background = Theme.B(good ? Theme.OkSoft : Theme.Bg), BorderBrush = Theme.B(good ? Theme.Hex("#A8D5B5") : Theme.Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Child = s };
        }

        /// <summary>
        /// Toggles the page inputs and the shell-wide Running flag together. With hideResultButtons
        /// false, result buttons stay visible during the foundation step so the report and model
        /// can be opened meanwhile.
        /// </summary>
        private void SetBusy(bool busy, bool hideResultButtons = true)
        {
            _shell.Running = busy;
            _back.IsEnabled = !busy;
            _start.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            _btnPickPack.IsEnabled = !busy;
            _btnPickDom.IsEnabled = !busy;
            _cbDomScratch.IsEnabled = !busy;
            _tbConc.IsEnabled = !busy;
            _tbSteel.IsEnabled = !busy;
            _stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _stop.IsEnabled = busy;
            // Hiding result buttons on entry means a stale report or model cannot be opened during
            // a new run.
            if (busy && hideResultButtons)
            {
                _open.Visibility = Visibility.Collapsed;
                _savePdf.Visibility = Visibility.Collapsed;
                _saveWord.Visibility = Visibility.Collapsed;
                _saveModel.Visibility = Visibility.Collapsed;
                _saveSafe.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Marks failedStep red with all earlier steps ticked: ShowFail(msg, 4) ticks 1–3 and flags
        /// 4, while failedStep 1 ticks nothing. The message goes to the verdict note, and the sub
        /// status quotes the tracking code when one exists.
        /// </summary>
        private void ShowFail(string text, int failedStep)
        {
            PaintStepper(Math.Max(0, failedStep - 1), failedStep, true);
            _status.Text = "فرآیند بهینه‌سازی متوقف یا با خطا مواجه شد";
            _subStatus.Text = string.IsNullOrWhiteSpace(_lastTrackCode) ? "لطفاً دوباره تلاش کنید." : "در صورت نیاز، کد پیگیری «" + _lastTrackCode + "» را به پشتیبانی ارسال کنید.";
            _verdict.Content = Ui.Note(text, Theme.Warn, Theme.WarnSoft);
        }

        /// <summary>
        /// Maps run phases to stepper positions: 1 makes step 1 active, 2 ticks 1–2 with 3 active,
        /// 3 ticks 1–3 with 4 active and turns off the dashboard's live state, and 4 or more makes
        /// step 5 active. Other values change nothing.
        /// </summary>
        private void OnPhase(int i)
        {
            if (i == 1)
            { PaintStepper(0, 1, false); _progress.Value = 15; _status.Text = "در حال آماده‌سازی مدل…"; _subStatus.Text = "مدل در پس‌زمینه (بدون باز شدن پنجرهٔ ایتبس) در حال آماده‌سازی است؛ لطفاً کمی صبر کنید."; }
            else if (i == 2)
            { PaintStepper(2, 3, false); _progress.Value = 45; _status.Text = "در حال پردازش و بهینه‌سازی روی سرور ابری…"; _subStatus.Text = "لطفاً تا پایان پردازش سرور صبر کنید."; }
            else if (i == 3)
            { _heeds.SetLiveRunning(false); PaintStepper(3, 4, false); _progress.Value = 82; _status.Text = "در حال اعمال تغییرات روی کپی مدل در ETABS…"; _subStatus.Text = "پنجرهٔ ETABS برای اعمال مقاطع جدید و تحلیل نهایی باز می‌شود؛ لطفاً تا پایان کار آن را نبندید."; }
            else if (i >= 4)
            { PaintStepper(4, 5, false); _progress.Value = 92; _status.Text = "در حال نهایی‌سازی گزارش…"; }
        }

        // فقط پیام‌های «سرور:» و «دلتا:» نمایش داده می‌شوند؛ مسیرها و جزئیات فنی پنهان می‌مانند.
        private void AddCleanEvent(string raw)
        {
            // Both accepted prefixes are five characters long, which is why Substring(5) removes
            // exactly the prefix.
            if (string.IsNullOrWhiteSpace(raw)) return;
            string line = raw.Trim();
            if (!line.StartsWith("سرور:") && !line.StartsWith("دلتا:")) return;
            // Lines about bundles, the export tool or paths on the C: drive are dropped even when
            // correctly prefixed.
            if (line.IndexOf("bundle ready", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("deltaexport", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("C:\\", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("بسته آماده است:", StringComparison.OrdinalIgnoreCase) >= 0) return;

            string text = line.Substring(5).Trim();
            if (text.Length == 0) return;

            // Server lines also become the main status and nudge progress up by 2, never past 80.
            // For example, 78 becomes 80 and then stays.
            if (line.StartsWith("سرور:"))
            {
                _status.Text = text;
                if (_progress.Value < 80) _progress.Value = Math.Min(80, _progress.Value + 2);
            }
            // Keeps five entries by dropping the oldest before a sixth is added. Each entry is
            // stamped with local hours and minutes.
            if (_events.Children.Count >= 5) _events.Children.RemoveAt(0);
            _events.Children.Add(new TextBlock
            {
                Text = "•  " + DateTime.Now.ToString("HH:mm") + " — " + text,
                FontSize = 12, Foreground = Theme.B(Theme.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        // =============================================================== اعمال گام انتخابی
        private async Task ApplyChosenStepAsync(int step)
        {
            // A positive step and a server job id from this session are required. Both early
            // failures flag step 4 without touching _running.
            if (_running) return;
            if (string.IsNullOrWhiteSpace(_lastJobId) || step <= 0)
            {
                ShowFail("شناسهٔ اجرای سرور برای دریافت این گام موجود نیست.", 4);
                return;
            }
            string model = CurrentModelPath();
            if (string.IsNullOrWhiteSpace(model) || !File.Exists(model))
            {
                ShowFail("فایل مدل اصلی پیدا نشد.", 4);
                return;
            }

            // Reuses the last run's work folder while it exists, so step files sit beside that
            // run's results. Otherwise it creates a new timestamped folder.
            string work = (!string.IsNullOrWhiteSpace(_lastWorkDir) && Directory.Exists(_lastWorkDir)) ? _lastWorkDir! : Path.Combine(AppPaths.Data, "delta", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(work);

            _running = true;
            SetBusy(true);
            _heeds.SetCanApplyStep(false);
            ETABS.Desktop.Platform.PluginRunner.CancelRequested = false;
            PaintStepper(3, 4, false);
            _progress.Value = 80;
            _status.Text = "در حال دریافت مقطع‌های گام انتخابی (" + step + ") از سرور…";
            _subStatus.Text = "پس از دانلود مقطع‌های گام " + step + "، پنجرهٔ ETABS برای اعمال آن‌ها روی کپی مدل باز می‌شود.";

            try
            {
                // Step files use two-digit numbering: step 7 becomes chosen-step-07.csv, with
                // -report.html and -summary.csv beside it.
                string traceCsv = Path.Combine(work, "chosen-step-" + step.ToString("00") + ".csv");
                bool ok = await DeltaServerClient.DownloadAsync(_lastJobId, "trace/" + step, traceCsv);
                // A failed trace download restores the idle state and re-enables step application
                // before flagging step 4.
                if (!ok || !File.Exists(traceCsv))
                {
                    _running = false;
                    SetBusy(false);
                    _heeds.SetCanApplyStep(true);
                    ShowFail("فایل مقطع‌های گام " + step + " روی سرور پیدا نشد.", 4);
                    return;
                }

                // دانلود گزارش تفصیلی و خلاصهٔ این گام از سرور
                _status.Text = "در حال تولید و دریافت گزارش تفصیلی گام " + step + " از سرور…";
                string stepReportHtml = Path.Combine(work, "chosen-step-" + step.ToString("00") + "-report.html");
                string stepSummaryCsv = Path.Combine(work, "chosen-step-" + step.ToString("00") + "-summary.csv");
                // Report and summary are optional. Their download errors are ignored, and later
                // File.Exists checks decide whether they are used.
                try
                {
                    await DeltaServerClient.DownloadAsync(_lastJobId, "trace/" + step + "/report", stepReportHtml);
                    await DeltaServerClient.DownloadAsync(_lastJobId, "trace/" + step + "/summary", stepSummaryCsv);
                }
                catch { }

                ProjectState? p = _shell.Project;
                ControlManifest? pack = _shell.Settings.Pack(ChainStep.ForMaterial(_shell.SelectedIsSteel)[2].PackId);
                IDictionary<string, object?>? form = pack != null ? _shell.Settings.ValuesFor(pack, p) : null;

                _status.Text = "در حال اعمال مقطع‌های گام " + step + " روی کپی مدل در ETABS…";
                var connector = new DeltaConnector(work, line => Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
                // Runs the connector on the original model with the step's CSV, tagged with
                // "apply-step-" plus the step number.
                DeltaStepResult res = await connector.ExportAsync(model, form, traceCsv, false, "apply-step-" + step, true);

                // Idle state is restored before the result is inspected, so every return below
                // leaves the page usable.
                _running = false;
                SetBusy(false);
                _heeds.SetCanApplyStep(true);

                if (res.Cancelled)
                {
                    _status.Text = "اعمال طرح انتخابی متوقف شد.";
                    return;
                }
                if (!res.Ok)
                {
                    ShowFail(res.Reason ?? "اعمال طرح انتخابی در ETABS کامل نشد.", 4);
                    return;
                }

                // The applied model becomes the save and rebuild target only if model/model.EDB
                // exists in the connector's result folder.
                string synthesized = Path.Combine(res.Dir ?? "", "model", "model.EDB");
                if (File.Exists(synthesized)) _finalModel = synthesized;

                // افزودن این گام به گزارش مقایسه‌ای تجمیعی
                DeltaComparedDesign? stepDesign = _heeds.GetStepDesign(step, traceCsv, Math.Max(0, _comparedDesigns.Count - 2));
                // When the dashboard returns no design for the step, the report and KPI update are
                // skipped, but the dashboard selection and buttons still refresh.
                if (stepDesign != null)
                {
                    if (File.Exists(stepReportHtml)) stepDesign.DetailReportPath = stepReportHtml;

                    // مقادیر این گام از خلاصهٔ سمت سرور خوانده می‌شود
                    if (File.Exists(stepSummaryCsv))
                    {
                        Dictionary<string, double>? map = ReadSummaryCsv(stepSummaryCsv, out string mode);
                        if (map != null)
                        {
                            // The steel path uses EnrichSteelDesignFromSummary with suffix 1,
                            // because a step summary describes the step as the tuned design.
                            if (string.Equals(mode, "steel", StringComparison.OrdinalIgnoreCase) || _shell.SelectedIsSteel)
                            {
                                EnrichSteelDesignFromSummary(stepDesign, map, isBaseline: false);
                            }
                            else
                            {
                                // Same calculation as FinishRun's concrete path with suffix 1.
                                // Quantities are replaced only when positive, and missing prices
                                // fall back to the boxes.
                                map.TryGetValue("concrete1", out double fb);
                                map.TryGetValue("walls1", out double fw);
                                map.TryGetValue("steel1", out double lb);
                                map.TryGetValue("ties1", out double lt);
                                map.TryGetValue("beamties1", out double lbt);
                                map.TryGetValue("wallsteel1", out double lw);
                                map.TryGetValue("fndCost1", out double fccU);

                                if (fb + fw > 1e-6) stepDesign.Conc = fb + fw;
                                if (lb + lt + lbt + lw > 1e-6) stepDesign.Steel = lb + lt + lbt + lw;
                                if (!map.TryGetValue("concretePriceM3", out double cp) || cp <= 0) cp = ParsePrice(_tbConc, 5000000);
                                if (!map.TryGetValue("steelPriceKg", out double sp) || sp <= 0) sp = ParsePrice(_tbSteel, 105000);
                                double superCostT = stepDesign.Conc * cp + stepDesign.Steel * 1000.0 * sp;
                                stepDesign.SuperCostM = superCostT / 1000000.0;
                                stepDesign.FndCostM = fccU / 1000000.0;
                                stepDesign.CostM = (superCostT + fccU) / 1000000.0;
                            }
                        }
                    }

                    // Removes any earlier entry with the same key (case-insensitive), so
                    // re-applying a step moves it to the end instead of duplicating it.
                    _comparedDesigns.RemoveAll(x => string.Equals(x.Key, stepDesign.Key, StringComparison.OrdinalIgnoreCase));
                    _comparedDesigns.Add(stepDesign);
                    RegenerateComparisonReport();

                    // به‌روزرسانی کارت‌های شاخص با داده‌های این گام
                    DeltaComparedDesign? bDesign = (_comparedDesigns.Count > 0) ? _comparedDesigns[0] : null;
                    // KPIs compare against the first compared design, the baseline when FinishRun
                    // added one. CostM 1550 against 1400 gives a saving of 150 × 1,000,000 =
                    // 150,000,000.
                    if (bDesign != null)
                    {
                        double kpiSavedCost = (bDesign.CostM - stepDesign.CostM) * 1000000.0;
                        double kpiDelta = stepDesign.Steel - bDesign.Steel;
                        RenderKpiCards(kpiSavedCost, kpiDelta, stepDesign.Feasible, "طرح جایگزین (گام " + step + ")");
                    }
                }
                // The dashboard is told which step is now applied.
                _heeds.SelectServerStep(step);

                bool hasReport = !string.IsNullOrWhiteSpace(_report) && File.Exists(_report);
                _open.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
                _savePdf.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
                _saveWord.Visibility = (_comparedDesigns.Count >= 2) ? Visibility.Visible : Visibility.Collapsed;
                _saveModel.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!)) ? Visibility.Visible : Visibility.Collapsed;
                _saveSafe.Visibility = (!string.IsNullOrWhiteSpace(_finalSafeModel) && File.Exists(_finalSafeModel!)) ? Visibility.Visible : Visibility.Collapsed;

                // Rebuild is offered whenever a final model exists, since the foundation is not
                // rebuilt automatically here.
                _rebuildSafeStep.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!))
                    ? Visibility.Visible : Visibility.Collapsed;

                // Steps 1–5 are ticked and none is active, because step 6 is left to the rebuild
                // button.
                PaintStepper(5, 0, false);
                _progress.Value = 100;
                _status.Text = "طرح انتخابی شما (گام " + step + ") با موفقیت روی کپی مدل اعمال شد!";
                _subStatus.Text = "گزارش مقایسه‌ای تجمیعی (شامل فایل اولیه، طرح طلایی و همهٔ طرح‌های جایگزین‌شده) به‌روز شد؛ می‌توانید HTML / PDF / Word یا فایل نهایی ETABS را ذخیره کنید.";
            }
            catch (Exception ex)
            {
                // Any exception restores the same idle and button state as the success path, then
                // reports the error at step 4.
                _running = false;
                SetBusy(false);
                _heeds.SetCanApplyStep(true);

                bool hasReport = !string.IsNullOrWhiteSpace(_report) && File.Exists(_report);
                _open.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
                _savePdf.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
                _saveWord.Visibility = (_comparedDesigns.Count >= 2) ? Visibility.Visible : Visibility.Collapsed;
                _saveModel.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!)) ? Visibility.Visible : Visibility.Collapsed;
                _saveSafe.Visibility = (!string.IsNullOrWhiteSpace(_finalSafeModel) && File.Exists(_finalSafeModel!)) ? Visibility.Visible : Visibility.Collapsed;

                _rebuildSafeStep.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!))
                    ? Visibility.Visible : Visibility.Collapsed;

                ShowFail("خطا در اعمال طرح انتخابی: " + ex.Message, 4);
            }
        }

        /// <summary>
        /// Rewrites comparison-report.html in the last work folder, or the shared delta folder,
        /// from all compared designs and the current box prices. The file is overwritten each call
        /// and _report points to it. An empty list leaves everything unchanged.
        /// </summary>
        private void RegenerateComparisonReport()
        {
            if (_comparedDesigns.Count == 0) return;
            string dir = !string.IsNullOrWhiteSpace(_lastWorkDir) ? _lastWorkDir! : Path.Combine(AppPaths.Data, "delta");
            Directory.CreateDirectory(dir);
            string outHtml = Path.Combine(dir, "comparison-report.html");
            string mdl = Path.GetFileName(CurrentModelPath() ?? "model.EDB");
            string modeText = _isDom ? "سبک‌سازی بر مبنای فایل کاربر" : "بهینه‌سازی کامل آیین‌نامه‌ای";
            // Concrete price is forced to 0 for steel runs, as in RunAsync.
            double conc = _lastRunIsSteel ? 0 : ParsePrice(_tbConc, 5000000);
            double steel = ParsePrice(_tbSteel, 105000);

            DeltaComparisonReport.WriteHtml(outHtml, mdl, modeText, conc, steel, _comparedDesigns, _origGoldReport, _lastRunIsSteel);
            _report = outHtml;
        }

        /// <summary>
        /// Simpler KPI set used after a step is applied: savings in currency, steel change in tons
        /// and a status with the given suffix. Zero saving shows a dash and a negative one shows
        /// the increase. A dSteel of exactly 0 prints as −0.00 and counts as good.
        /// </summary>
        private void RenderKpiCards(double savedToman, double dSteel, bool ok, string statusSuffix)
        {
            Grid kpiGrid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border kpi1 = MakeKpi(_lastRunIsSteel ? "صرفه‌جویی برآوردی فولاد" : "صرفه‌جویی برآوردی مصالح", savedToman > 0 ? Math.Round(savedToman).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " تومان" : (savedToman < 0 ? "افزایش هزینه (" + Math.Round(Math.Abs(savedToman)).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + ")" : "—"), savedToman > 0);
            Border kpi2 = MakeKpi(_lastRunIsSteel ? "تغییر وزن اسکلت فولادی" : "تغییر مصرف فولاد", (dSteel <= 0 ? "−" : "+") + Math.Abs(dSteel).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " تن", dSteel <= 0);
            Border kpi3 = MakeKpi(_lastRunIsSteel ? "وضعیت کنترل‌های مبحث ۱۰ و ۲۸۰۰" : "وضعیت نهایی", (ok ? "تأیید ✓ — " : "نیازمند بررسی — ") + statusSuffix, ok);

            Grid.SetColumn(kpi1, 0); Grid.SetColumn(kpi2, 2); Grid.SetColumn(kpi3, 4);
            kpiGrid.Children.Add(kpi1); kpiGrid.Children.Add(kpi2); kpiGrid.Children.Add(kpi3);
            _kpiHost.Content = kpiGrid;
        }

        /// <summary>
        /// Converts the current HTML report to a chosen PDF path and opens it. When
        /// WritePdfFromHtml returns false, the user is told to print from the browser and the HTML
        /// is opened. A cancelled dialog does nothing.
        /// </summary>
        private void SavePdfReport()
        {
            if (string.IsNullOrWhiteSpace(_report) || !File.Exists(_report)) return;
            var dlg = new SaveFileDialog { Filter = "فایل PDF (*.pdf)|*.pdf", FileName = "delta-comparison-report.pdf", InitialDirectory = Path.GetDirectoryName(_report) };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            if (DeltaComparisonReport.WritePdfFromHtml(_report!, dlg.FileName))
            {
                // Failure to open the finished PDF is ignored; the file is already saved.
                try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
            else
            {
                Ui.Say(Window.GetWindow(this), "تولید خودکار PDF نیاز به مرورگر Edge یا Chrome دارد؛ فایل HTML گزارش باز می‌شود و می‌توانید با Ctrl+P آن را به‌صورت PDF ذخیره کنید.");
                OpenReport();
            }
        }

        /// <summary>
        /// Needs at least two compared designs. Builds the document with the same inputs as
        /// RegenerateComparisonReport and opens it, and any write or open error is passed to Ui.Say
        /// with its message.
        /// </summary>
        private void SaveWordReport()
        {
            if (_comparedDesigns.Count < 2) return;
            var dlg = new SaveFileDialog { Filter = "سند Word (*.docx)|*.docx", FileName = "delta-comparison-report.docx", InitialDirectory = !string.IsNullOrWhiteSpace(_lastWorkDir) ? _lastWorkDir! : Path.GetDirectoryName(_report ?? "") };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                string mdl = Path.GetFileName(CurrentModelPath() ?? "model.EDB");
                string modeText = _isDom ? "سبک‌سازی بر مبنای فایل کاربر" : "بهینه‌سازی کامل آیین‌نامه‌ای";
                double conc = _lastRunIsSteel ? 0 : ParsePrice(_tbConc, 5000000);
                double steel = ParsePrice(_tbSteel, 105000);

                DeltaComparisonReport.WriteWord(dlg.FileName, mdl, modeText, conc, steel, _comparedDesigns, _origGoldReport, _lastRunIsSteel);
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            } catch (Exception ex) { Ui.Say(Window.GetWindow(this), "ذخیرهٔ فایل Word انجام نشد: " + ex.Message); }
        }

        /// <summary>
        /// Only requests cancellation through the shared PluginRunner flag and disables the button.
        /// The awaited operation must notice the flag itself. RunAsync and ApplyChosenStepAsync
        /// reset the flag when they start.
        /// </summary>
        private void Stop()
        {
            ETABS.Desktop.Platform.PluginRunner.CancelRequested = true;
            _status.Text = "در حال توقف…";
            _stop.IsEnabled = false;
        }

        // =============================================================== فایل SAFE
        private void PickUserSafeFile()
        {
            // Accepts .FDB or .F2K, or any file through the second filter. A cancelled dialog
            // keeps the previous choice.
            var dlg = new OpenFileDialog
            {
                Filter = "فایل پی SAFE (*.FDB;*.F2K)|*.FDB;*.F2K|همه فایل‌ها (*.*)|*.*",
                Title = "انتخاب فایل پی SAFE فعلی (اختیاری)"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            _userSafeModel = dlg.FileName;
            _lblSafeFile.Text = Path.GetFileName(_userSafeModel);
        }

        /// <summary>
        /// Adds foundation pack values to form without overwriting keys it already has. Then it
        /// always overwrites the soil, mode, column-type and baseline keys from the page and saves
        /// the soil inputs back to settings. A null form is ignored, and an exception stops the
        /// merge after whatever was written so far.
        /// </summary>
        private void MergeFoundationSettings(IDictionary<string, object?> form, ProjectState? p)
        {
            if (form == null) return;
            try
            {
                if (_shell.Settings != null)
                {
                    var foundPack = _shell.Settings.Pack("eldafen.pack.foundation");
                    if (foundPack != null)
                    {
                        var vals = _shell.Settings.ValuesFor(foundPack, p);
                        if (vals != null)
                        {
                            foreach (var kv in vals)
                            {
                                // Keys already in the form, such as those from the solver pack,
                                // win over foundation pack values.
                                if (!form.ContainsKey(kv.Key)) form[kv.Key] = kv.Value;
                            }
                        }
                    }
                }

                // همچنین پارامترهای خاک را ضمیمه کنید
                double qa = ParseDoubleBox(_tbQa, 1.5);
                double ks = ParseDoubleBox(_tbKs, 1.8);
                string soil = (_cbSoil.SelectedIndex == 1) ? "خاک چسبنده (رس/لای)" : "خاک دانه‌ای (ماسه/شن)";
                // With the defaults, qa 1.5 gives 147.1 kPa and ks 1.8 gives 17652 kN/m³ after
                // rounding.
                form["AllowableBearing"] = Math.Round(qa * 98.0665, 1);       // kg/cm² → kPa  (1 kg/cm² ≈ 98.0665 kPa)
                form["SubgradeModulus"] = Math.Round(ks * 9806.65, 0);   // kg/cm³ → kN/m³ (1 kg/cm³ ≈ 9806.65 kN/m³)
                form["SoilType"] = soil;
                // Only "optimize" or "dominance" is written here. The scratch variant travels in
                // DeltaVerify's Mode, not in this key.
                form["OptimizationMode"] = _isDom ? "dominance" : "optimize";

                // ---------- حداکثر تیپ ستون در هر طبقه (۰ = بدون محدودیت) ----------
                int maxTypes = 5;
                if (_tbMaxColTypes != null)
                {
                    int parsed;
                    // Negative or unparsable text keeps 5, and 0 passes through unchanged.
                    if (int.TryParse((_tbMaxColTypes.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed >= 0)
                        maxTypes = parsed;
                }
                form["MaxColTypesPerStory"] = maxTypes;

                if (!string.IsNullOrWhiteSpace(_userSafeModel) && File.Exists(_userSafeModel))
                {
                    form["UserBaselineFdb"] = _userSafeModel;
                }

                // ذخیره در تنظیمات کاربر
                if (_shell.Settings != null)
                {
                    // These are the keys the constructor reads, so the boxes refill with these
                    // values next time the page is built.
                    _shell.Settings.Values["_QaKgPerCm2"] = qa;
                    _shell.Settings.Values["_KsKgPerCm3"] = ks;
                    _shell.Settings.Values["SoilType"] = soil;
                    _shell.Settings.Values["MaxColTypesPerStory"] = maxTypes;
                    _shell.Settings.ApplySynthetic();
                }
            }
            catch { }
        }

        /// <summary>
        /// Persian decimal signs, slashes and commas are all read as decimal points, so "1/5" or
        /// "1,5" both parse as 1.5. Non-positive or unparsable input returns the fallback. Unlike
        /// ParsePrice, a comma here is a decimal point, not a thousands separator.
        /// </summary>
        private static double ParseDoubleBox(TextBox tb, double fallback)
        {
            if (tb == null) return fallback;
            if (double.TryParse((tb.Text ?? "").Trim().Replace("٫", ".").Replace("/", ".").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0) return v;
            return fallback;
        }

        /// <summary>
        /// Runs the foundation step again on the current _finalModel, typically after a chosen step
        /// was applied. It is ignored while busy or when that model is missing, and the form is
        /// rebuilt from settings and page inputs.
        /// </summary>
        private async Task RebuildSafeForAppliedStepAsync()
        {
            if (_running || string.IsNullOrWhiteSpace(_finalModel) || !File.Exists(_finalModel!)) return;

            ProjectState? p = _shell.Project;
            ControlManifest? foundPack = _shell.Settings != null ? _shell.Settings.Pack(ChainStep.ForMaterial(_shell.SelectedIsSteel)[2].PackId) : null;
            IDictionary<string, object?>? form = (foundPack != null && _shell.Settings != null)
                ? _shell.Settings.ValuesFor(foundPack, p)
                : new Dictionary<string, object?>();
            MergeFoundationSettings(form, p);

            await RunAutoSafeAsync(_finalModel!, form);
        }

        /// <summary>
        /// Finds the foundation pack step whose control id contains "foundationdesign", runs it on
        /// the given model, then searches for the newest .FDB it produced. Missing settings, pack
        /// or step return quietly, and the finally block restores the idle state and result
        /// buttons.
        /// </summary>
        private async Task RunAutoSafeAsync(string optimizedEdb, IDictionary<string, object?>? form)
        {
            try
            {
                if (_shell.Settings == null) return;
                var foundPack = _shell.Settings.Pack("eldafen.pack.foundation");
                if (foundPack == null || foundPack.Pack == null || foundPack.Pack.Steps == null) return;

                ControlManifest? fCtrl = null;
                foreach (var s in foundPack.Pack.Steps)
                {
                    if (s != null && !string.IsNullOrWhiteSpace(s.ControlId) && s.ControlId.IndexOf("foundationdesign", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try
                        {
                            // A load failure ends the search with no control, so the method
                            // returns before any UI change.
                            fCtrl = PackStore.LoadStep(foundPack, s);
                            break;
                        }
                        catch { fCtrl = null; break; }
                    }
                }
                if (fCtrl == null) return;

                _running = true;
                // Busy, but result buttons stay visible while the foundation is built.
                SetBusy(true, false);
                PaintStepper(5, 6, false);
                _progress.Value = 88;
                _status.Text = "گزارش و فایل ایتبس آماده است — در حال ساخت فایل پی در SAFE…";
                _subStatus.Text = "هم‌اکنون می‌توانید گزارش مقایسه‌ای یا فایل ETABS را ببینید؛ هم‌زمان فایل پی (.FDB) در SAFE در حال ساخت و کنترل مبحث ۷ و ۹ است.";
                AddCleanEvent("شروع طراحی و کنترل خودکار پی در SAFE (فایل .FDB)…");

                // Copies the form into a new case-insensitive dictionary, so the keys added here
                // do not change the caller's form.
                var fForm = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (form != null)
                {
                    foreach (var kv in form) fForm[kv.Key] = kv.Value;
                }
                fForm["RunAnalysis"] = false;

                // نوع و ضخامت پی از خلاصهٔ بهینه‌سازی همین دور خوانده می‌شود
                try
                {
                    // Prefers design1/summary.csv in the last work folder, then
                    // design/summary.csv. fndType1 is copied as text, and fndH1 is used only when
                    // at least 30, multiplied by 10, so 60 becomes 600 in DeltaFndHMm.
                    string curSummary = Path.Combine(_lastWorkDir ?? "", "design1", "summary.csv");
                    if (!File.Exists(curSummary)) curSummary = Path.Combine(_lastWorkDir ?? "", "design", "summary.csv");
                    if (File.Exists(curSummary))
                    {
                        foreach (string rawSum in File.ReadAllLines(curSummary))
                        {
                            string[] parts = rawSum.Split(new char[] { ',' }, 2);
                            if (parts.Length < 2) continue;
                            string k = parts[0].Trim();
                            string vs = parts[1].Trim();
                            if (string.Equals(k, "fndType1", StringComparison.OrdinalIgnoreCase)) fForm["DeltaFndType"] = vs;
                            else if (string.Equals(k, "fndH1", StringComparison.OrdinalIgnoreCase) &&
                                         double.TryParse(vs, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fh) && fh >= 30)
                                fForm["DeltaFndHMm"] = fh * 10.0;
                        }
                    }
                }
                catch { }

                // The start time is taken 5 seconds early so a run folder written right at launch
                // still counts as new.
                DateTime safeStartUtc = DateTime.UtcNow.AddSeconds(-5);
                var res = await PluginRunner.RunAsync(fCtrl, fForm, optimizedEdb,
                    line => { if (!string.IsNullOrWhiteSpace(line)) Dispatcher.BeginInvoke(new Action(() => AddCleanEvent("SAFE: " + line))); });

                string? safeFdb = null;
                // Candidate folders in search order: the run's reported output folder, the model's
                // folder, and the newest foundationdesign run folder written since the start time.
                var runFolders = new List<string>();
                if (res != null && !string.IsNullOrWhiteSpace(res.OutputFolder) && Directory.Exists(res.OutputFolder)) runFolders.Add(res.OutputFolder);
                string modelDir = Path.GetDirectoryName(optimizedEdb) ?? "";
                if (!string.IsNullOrWhiteSpace(modelDir) && Directory.Exists(modelDir)) runFolders.Add(modelDir);
                try
                {
                    // Personal maps to the user's Documents folder on Windows, under which the run
                    // folders are looked up.
                    string globalRuns = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BraroVel", "Runs", "foundationdesign");
                    if (Directory.Exists(globalRuns))
                    {
                        var dirs = Directory.GetDirectories(globalRuns);
                        DateTime bestTime = DateTime.MinValue;
                        string? bestDir = null;
                        for (int idx = 0; idx < dirs.Length; idx++)
                        {
                            DateTime wt = Directory.GetLastWriteTimeUtc(dirs[idx]);
                            // Using >= lets a later folder with an equal time replace an earlier
                            // one.
                            if (wt >= safeStartUtc && wt >= bestTime)
                            {
                                bestTime = wt;
                                bestDir = dirs[idx];
                            }
                        }
                        if (bestDir != null && !runFolders.Contains(bestDir)) runFolders.Add(bestDir);
                    }
                }
                catch { }

                // Each folder is searched recursively and its most recently written .FDB is kept.
                // The first folder with any .FDB ends the search, so the reported output folder
                // takes precedence over the model folder.
                foreach (string rf in runFolders)
                {
                    string[] fdbs = Directory.GetFiles(rf, "*.FDB", System.IO.SearchOption.AllDirectories);
                    DateTime foundTime = DateTime.MinValue;
                    for (int idx = 0; idx < fdbs.Length; idx++)
                    {
                        DateTime ft = File.GetLastWriteTimeUtc(fdbs[idx]);
                        if (ft >= foundTime)
                        {
                            foundTime = ft;
                            safeFdb = fdbs[idx];
                        }
                    }
                    if (safeFdb != null) break;
                }

                // A found file counts as built. The status reports full success only when the run
                // result is both ok and passed.
                if (safeFdb != null && File.Exists(safeFdb))
                {
                    _finalSafeModel = safeFdb;
                    PaintStepper(6, 0, false);
                    _progress.Value = 100;
                    _status.Text = (res != null && res.Ok && res.Passed) ? "بهینه‌سازی ایتبس و طراحی/کنترل پی در SAFE با موفقیت انجام شد!" : "بهینه‌سازی ایتبس و ساخت فایل پی در SAFE انجام شد (چند مورد نیازمند بررسی مهندس)";
                    _subStatus.Text = "هم فایل بهینهٔ ایتبس (.EDB) و هم فایل پی SAFE (.FDB) آمادهٔ ذخیره هستند.";
                    AddCleanEvent("فایل پی SAFE ساخته شد: " + Path.GetFileName(safeFdb));
                }
                else
                {
                    // No file was found: step 6 is flagged red at 100 percent, while the optimized
                    // model and report stay available.
                    PaintStepper(5, 6, true);
                    _progress.Value = 100;
                    AddCleanEvent("ساخت خودکار پی در SAFE تکمیل نشد (مدل بهینهٔ ایتبس و گزارش آماده هستند).");
                }
            }
            catch (Exception ex)
            {
                AddCleanEvent("توقف مرحلهٔ خودکار SAFE: " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including early returns before _running was set, so buttons
                // always match the files that exist.
                _running = false;
                SetBusy(false);
                bool hasRep = !string.IsNullOrWhiteSpace(_report) && File.Exists(_report);
                _open.Visibility = hasRep ? Visibility.Visible : Visibility.Collapsed;
                _savePdf.Visibility = hasRep ? Visibility.Visible : Visibility.Collapsed;
                _saveWord.Visibility = (_comparedDesigns.Count >= 2 && hasRep) ? Visibility.Visible : Visibility.Collapsed;
                _saveModel.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!)) ? Visibility.Visible : Visibility.Collapsed;
                _saveSafe.Visibility = (!string.IsNullOrWhiteSpace(_finalSafeModel) && File.Exists(_finalSafeModel!)) ? Visibility.Visible : Visibility.Collapsed;
                _rebuildSafeStep.Visibility = (!string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel!)) ? Visibility.Visible : Visibility.Collapsed;
                _saveSafe.Visibility = (!string.IsNullOrWhiteSpace(_finalSafeModel) && File.Exists(_finalSafeModel!)) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the built .FDB to a chosen path, overwriting an existing file, then passes the
        /// path to Ui.Reveal. Copy errors go to Ui.Say.
        /// </summary>
        private void SaveSafeModel()
        {
            if (string.IsNullOrWhiteSpace(_finalSafeModel) || !File.Exists(_finalSafeModel)) return;
            var dlg = new SaveFileDialog { Filter = "فایل پی SAFE (*.FDB)|*.FDB", FileName = Path.GetFileName(_finalSafeModel), InitialDirectory = Path.GetDirectoryName(_finalSafeModel) };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try { File.Copy(_finalSafeModel, dlg.FileName, true); Ui.Reveal(dlg.FileName); }
            catch (Exception ex) { Ui.Say(Window.GetWindow(this), "ذخیرهٔ فایل SAFE انجام نشد: " + ex.Message); }
        }

        /// <summary>
        /// Same flow as SaveSafeModel for the final model, with optimized.EDB as the suggested
        /// name.
        /// </summary>
        private void SaveModel()
        {
            if (string.IsNullOrWhiteSpace(_finalModel) || !File.Exists(_finalModel)) return;
            var dlg = new SaveFileDialog { Filter = "مدل ایتبس (*.EDB)|*.EDB", FileName = "optimized.EDB", InitialDirectory = Path.GetDirectoryName(_finalModel) };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try { File.Copy(_finalModel, dlg.FileName, true); Ui.Reveal(dlg.FileName); }
            catch (Exception ex) { Ui.Say(Window.GetWindow(this), "ذخیره نشد: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing unless the current report file exists.
        /// </summary>
        private void OpenReport()
        {
            if (!string.IsNullOrWhiteSpace(_report) && File.Exists(_report)) Ui.Open(_report);
        }
    }
}
