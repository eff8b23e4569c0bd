/*
 * Builds the WPF project-settings page on top of the shell's shared SettingsModel. The constructor
 * lays out a main card, collapsible advanced folders and per-control category folders, and each
 * folder body is created only the first time it is expanded. Every PluginForm made here is
 * registered in _forms, and its Changed callback runs Sync. Sync copies all form answers into the
 * model, re-evaluates visibility rules, refreshes folder summaries and the time estimate, then
 * watches the city, province and edition fields so snow zone, wind speed and hazard zone can be
 * filled from code tables. Commit validates, saves the model and per-control values, and copies
 * key values onto the project before Start or Next moves the shell on, while the assistant column
 * and support calls write values back through ApplyProposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ETABS.Core;
using BraroVel.App.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    /// <summary>
    /// Project settings in three levels: the main questions form a standing card, the
    /// optional advanced settings sit in folders, and every control's own settings are
    /// grouped by phase below them. Each folder builds its content the first time it opens.
    /// </summary>
    public class SettingsPage : Grid
    {
        private readonly ShellWindow _shell;
        /// <summary>
        /// The shell's settings model. Forms write into its Values only through Collect, so code
        /// that reads the model must call Collect first or it sees stale answers.
        /// </summary>
        private readonly SettingsModel _m;
        private readonly Border _errorBox;
        private readonly TextBlock _error = new TextBlock { Foreground = Theme.B(Theme.Hex("#B3261E")), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Every form made by MakeForm, in creation order. OuterValue, Collect, ApplyProposal and
        /// the auto-fill lookups scan this list in order, so when two forms hold the same key, the
        /// first one found is the one read or written.
        /// </summary>
        private readonly List<PluginForm> _forms = new List<PluginForm>();
        /// <summary>
        /// The keys each form was built for, kept so FocusProblem can find which row a validation
        /// message refers to.
        /// </summary>
        private readonly Dictionary<PluginForm, List<string>> _keysOf = new Dictionary<PluginForm, List<string>>();
        /// <summary>
        /// Refreshers for the level-two folder subtitles. They run on every Sync so each subtitle
        /// follows the current values.
        /// </summary>
        private readonly List<Action> _summaries = new List<Action>();
        /// <summary>
        /// The assistant's grid column. A width of 0 means closed, and ToggleAssistant reads this
        /// width to decide whether the call opens or closes it.
        /// </summary>
        private readonly ColumnDefinition _aiColumn = new ColumnDefinition { Width = new GridLength(0) };
        private readonly Border _siteNote = Ui.Note("", Theme.Ink, Theme.PriSoft);
        private readonly Border _drawingDiffNote = Ui.Note("", Theme.Warn, Theme.WarnSoft);
        private readonly List<AutoField> _auto = new List<AutoField>();
        /// <summary>
        /// Debounce for city typing. WatchSite restarts the timer on each new city, and
        /// FillFromCity runs only when 900 ms pass without another change or when the city field
        /// loses focus.
        /// </summary>
        private readonly DispatcherTimer _cityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        /// <summary>
        /// One block per control id across all packs shown. Only blocks whose folder has been
        /// opened report Built, and only those contribute values, validation and stored settings.
        /// </summary>
        private readonly List<PackControlSettings.ControlBlock> _blocks = new List<PackControlSettings.ControlBlock>();
        /// <summary>
        /// The folder row that holds each block, recorded by AddCategory so FocusSeismic can expand
        /// the right folder.
        /// </summary>
        private readonly Dictionary<PackControlSettings.ControlBlock, Expander> _folderOf = new Dictionary<PackControlSettings.ControlBlock, Expander>();
        /// <summary>
        /// Control id mapped to every pack id that declares it, so Commit can hand one control's
        /// answers to each of those packs even though only one block is shown.
        /// </summary>
        private readonly Dictionary<string, List<string>> _packsOfControl = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the assistant last proposed each key. The auto-fill leaves a value alone if its
        /// proposal is recent compared with the city change (FillFromCity) or with the current time
        /// (Offer).
        /// </summary>
        private readonly Dictionary<string, DateTime> _proposedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only when the project runs on its own model; it holds the pack of that run's first
        /// step. Null means the full run, and many branches below test this.
        /// </summary>
        private readonly ControlManifest _only;
        /// <summary>
        /// Keys this run may show; null means every key (see Shown). _onlyPacks likewise limits
        /// which packs feed level three.
        /// </summary>
        private readonly HashSet<string> _onlyKeys;
        private readonly List<ControlManifest> _onlyPacks;
        private AssistantPanel _assistant;
        private StackPanel _col;
        /// <summary>
        /// Re-entry guard for Sync. Reevaluate and SetValues can fire a form's Changed callback,
        /// which would otherwise start Sync again inside itself.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Last observed normalized city and province and the raw edition text. WatchSite compares
        /// against these to detect a change.
        /// </summary>
        private string _lastCity, _lastProvince, _lastEdition;
        /// <summary>
        /// True while Fill or Undo writes a value, so the nested Sync's WatchSite does not mistake
        /// the program's own write for the engineer's.
        /// </summary>
        private bool _autoFilling;
        /// <summary>
        /// True while ApplyProposal writes, so WatchSite does not strip the highlight that
        /// ApplyProposal has just put on the row.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Time of the last detected city change. WatchSite sets it before starting the timer, so
        /// FillFromCity, which only runs after that, always reads a real time.
        /// </summary>
        private DateTime _cityChangedAt = DateTime.MinValue;

        /// <summary>
        /// Builds the whole page in one pass, in display order. The order matters: LoadSite and
        /// LoadFromDrawing fill the model before Level1 and the folders create forms that copy its
        /// values, InitAutoSite needs every form to exist so it can find rows in them, and the
        /// final Sync applies visibility rules and summaries for the first time.
        /// </summary>
        public SettingsPage(ShellWindow shell)
        {
            _shell = shell;
            _m = shell.Settings;
            var errorPanel = new StackPanel { Children = {
                new TextBlock { Text = "پیش از ادامه، این موارد را درست کنید:", FontWeight = FontWeights.SemiBold,
                    Foreground = Theme.B(Theme.Hex("#B3261E")), Margin = new Thickness(0, 0, 0, 4) },
                _error } };
            // The error card stays collapsed until Commit finds problems. It is appended near the
            // end of the column, after all folders.
            _errorBox = Ui.Card(errorPanel, Theme.Hex("#FCE8E6"), Theme.Hex("#F2B8B5"));
            _errorBox.Margin = new Thickness(0, 14, 0, 0);
            _errorBox.Visibility = Visibility.Collapsed;

            // For a run on the project's own model, ForMaterial gives the step list for the
            // project's material and FirstIndex picks the run's first step, whose pack becomes
            // _only. The run's packs and keys then filter everything shown below.
            if (shell.Project != null && shell.Project.IsOwn)
            {
                _only = _m.Pack(ChainStep.ForMaterial(shell.Project.IsSteel)[shell.Project.FirstIndex].PackId);
                _onlyPacks = _m.PacksOf(shell.Project);
                _onlyKeys = _m.KeysOfRun(shell.Project);
            }

            // The AI card opens a second column that pushes the content over instead of
            // covering it, with the assistant sitting at the far edge of the screen.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(_aiColumn);

            // Kept in a field so ToggleAssistant can tighten the margins while the assistant
            // column is open.
            _col = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
            var col = _col;
            // The scroll viewer has no column set, so it sits in the star column; the assistant is
            // placed in column 1 later.
            Children.Add(new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            if (_only == null)
            {
                col.Children.Add(Ui.H1("مشخصات ساختمان"));
                col.Children.Add(Ui.Muted("فقط همین چند مورد را بررسی کنید؛ بقیهٔ تنظیمات با پیش\u200Cفرض آیین\u200Cنامه پر شده است.", 13.5));
                col.Children.Add(new Border { Height = 8 });
            }
            else
            {
                var steps = shell.Project.Steps;
                // With steps whose Short names run A, B, C the title names A to C; with a single
                // step it names only that step.
                col.Children.Add(Ui.H1(steps.Length > 1 ? "تنظیمات «" + steps[0].Short + "» تا «" + steps[steps.Length - 1].Short + "»" : "تنظیمات «" + steps[0].Short + "»"));
                // A null OwnModel gives an empty file name. The note about prefilled values is
                // added only when PrefilledFromModel is above zero.
                col.Children.Add(Ui.Muted("روی مدل " + Path.GetFileName(shell.Project.OwnModel ?? "") + (_m.PrefilledFromModel > 0 ? " — مقادیری که همراه این مدل ذخیره شده بود، خودکار وارد شد؛ لطفاً بررسی کنید." : ""), 13.5));
                foreach (var warning in SettingsModel.EntryWarnings(shell.Project))
                    col.Children.Add(Ui.Note("⚠ " + warning, Theme.Warn, Theme.WarnSoft));
                col.Children.Add(new Border { Height = 10 });
            }
            // The project-file notes sit above every form, right under the title.
            AddProjectFileNotes(col);

            // Site values must be in the model before any form is created, because MakeForm copies
            // the model's values into each new form.
            LoadSite();

            // Only the full run reads the drawing; a single pack only ever sees its own model.
            if (_only == null)
            {
                // Drawing values also go into the model before the forms are built. FromDrawing,
                // when set, is a message that is shown as a success note.
                _m.LoadFromDrawing(shell.Project);
                if (_m.FromDrawing != null) col.Children.Add(Ui.Note("✔ " + _m.FromDrawing, Theme.Ok, Theme.OkSoft));
            }

            var level1 = Level1();
            if (level1 != null) col.Children.Add(level1);
            col.Children.Add(_siteNote);
            // Shows a site note kept on the project from an earlier OnSiteTable answer. A null
            // project or a null note keeps the note hidden.
            ShowSiteNote(shell.Project == null ? null : shell.Project.SiteNote);
            _drawingDiffNote.Visibility = Visibility.Collapsed;
            col.Children.Add(_drawingDiffNote);
            col.Children.Add(AiCard());

            // Group returns the collapsed body and an action that opens it; that action is stored
            // so Commit and FocusSeismic can reveal level two.
            var level2 = Group(col, "تنظیمات پیشرفته — اختیاری؛ همه با پیش\u200Cفرض درست پر شده\u200Cاند", out _level2Open);
            // Each level-two section becomes a folder, and AddLevel2 skips a section none of whose
            // keys are shown. In a single-pack run the summary is null, so those folders get no
            // subtitle.
            foreach (var section in SettingsModel.Level2)
                AddLevel2(level2, section.Title, Shown(section.Keys), _only == null ? section.Summary : null);
            // Keys that belong to no level go to a final "other" folder, still limited to what
            // this run shows.
            var rest = Shown(_m.Unplaced());
            if (rest.Count > 0) AddLevel2(level2, "سایر", rest, null);
            if (_only == null && shell.Project != null)
            {
                // The template folder is offered only in the full run.
                var sub = new TextBlock { FontSize = 12.5, Foreground = Theme.B(Theme.Muted), TextTrimming = TextTrimming.CharacterEllipsis };
                // The template panel is created now, but the folder shows it only when opened. Its
                // callback writes its one-line state into the folder subtitle.
                var panel = new UserTemplatePanel(shell, shell.Project, s => sub.Text = s);
                level2.Children.Add(Folder("قالب ایتبس", sub, () => panel));
            }

            _level2Box = level2;
            // Level three is nested inside level two's body, so opening it alone would leave it
            // hidden; _level3Open therefore opens level two first.
            var level3 = Group(level2, "تنظیمات هر کنترل، برای حرفه\u200Cای\u200Cها", out Action open3);
            _level3Open = () => { _level2Open(); open3(); }; // the nested one starts collapsed
            level3.Children.Add(Ui.Muted("همهٔ تنظیمات هر کنترل، همان تنظیماتی که در اجرای تکی آن کنترل وجود دارد (هر دو از یک حافظه استفاده می\u200Cکنند و برای پروژه\u200Cهای بعدی نیز حفظ می\u200Cشوند). در هر بخش، ابتدا مواردی آمده است که در هر پروژه تغییر می\u200Cکنند؛ سایر موارد زیر «تنظیمات بیشتر» قرار دارند. اگر موردی برایتان آشنا نیست، آن را تغییر ندهید؛ مقادیر پیش\u200Cفرض درست\u200Cاند.", 13.0));
            level3.Children.Add(new Border { Height = 8 });
            BuildLevel3(level3);
            // Group adds the header button and then the box, so the button is the child just
            // before level3 in level2's children.
            if (_blocks.Count == 0)
            {
                // Nothing to hide, and a header with no folder under it is just noise.
                level2.Children.RemoveAt(level2.Children.IndexOf(level3) - 1);
                level2.Children.Remove(level3);
            }
            // If level two ended up empty, the header button that Group added just before its box
            // is removed; the box itself stays collapsed and empty.
            if (level2.Children.Count == 0)
                col.Children.RemoveAt(col.Children.IndexOf(level2) - 1);

            // Must follow all form creation, since the auto-fill lines are inserted under rows
            // found in existing forms.
            InitAutoSite();

            col.Children.Add(_errorBox);

            // Three footers are possible. A fresh full run (NextIndex 0) gets the run-mode box
            // with Start and quick Start. A full run already under way gets Next, which goes to
            // the run-mode page. An own-model run gets Start bound to Next, plus a quick Start
            // only when one of its steps has Index 2.
            if (_only == null && shell.Project != null && shell.Project.NextIndex == 0)
            {
                // Until this run has done anything the two choices are equals: go through
                // every stage without stopping, or see and correct after each one.
                col.Children.Add(RunBox());
                // Start(false) and Start(true) differ only in the value written to project.Fast
                // after a successful Commit.
                var start = Ui.Primary("شروع", () => Start(false));
                start.FontSize = 17; start.MinWidth = 220; start.MinHeight = 48;
                var fast = FastButton(() => Start(true)); fast.MinHeight = 48;
                col.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () => _shell.ShowDrawing()),
                    Ui.Buttons(start, fast)));
            }
            else if (_only == null)
                col.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () => _shell.ShowDrawing()),
                    Ui.Primary("بعدی", Next)));
            else col.Children.Add(Ui.Footer(
                Ui.Outline("→ بازگشت", () => _shell.ShowTask(_shell.Project.OwnModel)),
                shell.Project.Steps.Any(s => s.Index == 2)
                    ? Ui.Buttons(Ui.Primary("شروع", Next), FastButton(() => Next(true)))
                    : (UIElement)Ui.Primary("شروع", Next)));
            // The first Sync applies visibility rules, summaries, the time estimate and the
            // drawing-mismatch note to the initial values.
            Sync();
        }

        /// <summary>The quick start next to the ordinary Start; disabled where the licence does not allow it.</summary>
        private static Button FastButton(Action start)
        {
            // The tooltip is chosen from three texts: allowed with FastEngine enabled, allowed
            // without it, or not allowed under the current plan.
            var b = Ui.Outline("شروع سریع", start);
            b.IsEnabled = FastAllowed();
            b.ToolTip = b.IsEnabled
                ? (FastEngine.Enabled
                    ? "در مرحلهٔ طراحی، موتور فورجینیر مقطع\u200Cها را بیرون از ایتبس طراحی می\u200Cکند؛ سپس «طراحی و کنترل\u200Cها» همان مدل را با روش کامل بررسی می\u200Cکند، پس حکم نهایی همان «شروع» است."
                    : "نتیجهٔ نهایی همان «شروع» است، چون دور آخر طراحی با روش کامل کنترل می\u200Cشود؛ دورهای میانی سریع\u200Cترند.")
                : "«شروع سریع» در پلن پایه نیست؛ در پلن حرفه\u200Cای در دسترس است (از «حساب ← پلن\u200Cها»). «شروع» معمولی همان نتیجه را می\u200Cدهد.";
            // WPF shows no tooltip on a disabled control by default; this keeps the plan
            // explanation visible when the button is greyed out.
            ToolTipService.SetShowOnDisabled(b, true);
            return b;
        }

        /// <summary>
        /// Three radio buttons in one group set the run mode. Their initial state comes from the
        /// project: Mode "step" checks step-by-step, StopAfter 0 checks model-only, and otherwise
        /// all-stages is checked. Start reads them back through the fields.
        /// </summary>
        private UIElement RunBox()
        {
            var project = _shell.Project;
            var panel = new StackPanel { Children = {
                new TextBlock { Text = "نحوهٔ اجرا", FontWeight = FontWeights.Bold, FontSize = 15, Margin = new Thickness(0, 0, 0, 6) } } };
            // This text is filled by UpdateEstimate, which returns early until it exists, so pages
            // without the run box skip the estimate.
            _allText = Ui.Muted("", 13);
            _modeAll = ModeOption("همهٔ مراحل پشت سر هم", _allText, project.Mode != "step");
            _modeStep = ModeOption("مرحله\u200Cبه\u200Cمرحله", Ui.Muted("پس از هر مرحله می\u200Cایستد تا نتیجه را در ایتبس یا اتوکد ببینید و «ادامه» را بزنید؛ پس از ساخت مدل هم، تا اگر نقشه ایراد دارد پیش از کنترل دوره، Aj و ρ اصلاحش کنید.", 13), project.Mode == "step");
            _modeModel = ModeOption("فقط ساخت مدل", Ui.Muted("فقط مدل ایتبس از نقشه ساخته می\u200Cشود. بعداً می\u200Cتوانید با «مدل ایتبس آماده دارم» از هر بخش ادامه دهید.", 13), project.StopAfter == 0);
            // When StopAfter is 0 and Mode is not "step", both all-stages and model-only would
            // start checked; clearing all-stages leaves model-only as the single choice.
            if (project.StopAfter == 0) _modeAll.IsChecked = false;
            panel.Children.Add(_modeAll);
            panel.Children.Add(_modeStep);
            panel.Children.Add(_modeModel);
            var hint = Ui.Muted("در طول اجرا ایتبس و اتوکد را نبندید. اگر برق قطع شود یا برنامه بسته شود، در اجرای بعدی از همان مرحله ادامه می\u200Cیابد.", 12.5);
            hint.Foreground = Theme.B(Theme.Warn);
            hint.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(hint);
            var box = Ui.Card(panel);
            box.Margin = new Thickness(0, 16, 0, 0);
            return box;
        }

        private static RadioButton ModeOption(string title, TextBlock text, bool on)
        {
            var panel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14 });
            panel.Children.Add(text);
            var radio = new RadioButton { Content = panel, GroupName = "runmode", IsChecked = on, Margin = new Thickness(0, 4, 0, 4), VerticalContentAlignment = VerticalAlignment.Top };
            // The content is a panel rather than text, so the title is given to automation
            // separately for screen readers.
            AutomationProperties.SetName(radio, title);
            return radio;
        }

        /// <summary>How long the chosen run is likely to take on a machine of unknown speed.</summary>
        private void UpdateEstimate()
        {
            // The story count is clamped to at least 1 before each step's estimate is summed. For
            // example, if the steps estimate 10, 20 and 5 minutes for 4 stories, the text names 4
            // levels and 35 minutes.
            if (_allText == null) return;
            var stories = Math.Max(1, _m.Stories);
            var minutes = ChainStep.ForMaterial(_shell.Project != null && _shell.Project.IsSteel)
                .Sum(s => s.EstimateMinutes(stories));
            _allText.Text = "ساخت مدل، کنترل\u200Cهای تحلیل، طراحی، پی، نقشه\u200Cها و دفترچه، بدون توقف — برای " + ChainRunner.Num(stories) + " تراز حدود " + Ui.Minutes(minutes) + ". در این مدت نیازی به حضور شما نیست.";
        }

        private RadioButton _modeAll, _modeStep, _modeModel;
        private TextBlock _allText;

        /// <summary>Whether the licence allows the quick start; without a licence it is allowed.</summary>
        private static bool FastAllowed()
        {
            var l = AppServices.CurrentLicense;
            // A null licence is treated as allowing the quick start.
            return l == null || l.FastStartAllowed;
        }

        private void Start(bool fast)
        {
            var project = _shell.Project;
            // Without a project there is nothing to start, so the shell returns to the drawing
            // page.
            if (project == null) { _shell.ShowDrawing(); return; }
            // StopAfter is written before Commit because NeedsSoil reads it. A model-only run (0)
            // skips the soil check, while any other choice clears the limit.
            project.StopAfter = _modeModel != null && _modeModel.IsChecked == true ? (int?)0 : null;
            if (!Commit()) return;
            // Mode and Fast are written only after a successful Commit. A failed save is ignored,
            // and the run still starts at index 0.
            project.Mode = _modeStep != null && _modeStep.IsChecked == true ? "step" : "all";
            project.Fast = fast;
            try { project.Save(); } catch { }
            _shell.ShowRunning(0);
        }

        private StackPanel _level2Box;
        private Action _level2Open, _level3Open;

        /// <summary>
        /// What the project file did when it was just opened: how many values it set, which
        /// ones it could not use, where the previous project's settings were kept, and the
        /// ready model it carries.
        /// </summary>
        private void AddProjectFileNotes(Panel col)
        {
            // Shell.Opened is set when a project file has just been opened. It is cleared once
            // shown, so returning to this page does not repeat the notes.
            var p = _shell.Project;
            if (p == null) return;
            var opened = _shell.Opened;
            if (opened != null && opened.Project == p) // a brand-new or freshly opened project only
            {
                _shell.Opened = null;
                col.Children.Add(Ui.Note("✔ پروژهٔ «" + p.Name + "» با " + ChainRunner.Num(opened.Applied) + " مقدار باز شد. لطفاً تنظیمات را بررسی کنید.", Theme.Ok, Theme.OkSoft));
                // Unknown and rejected names are counted together. For example, 2 unknown and 1
                // rejected give a count of 3, and the tooltip lists all three names.
                var dropped = opened.Unknown.Count + opened.Rejected.Count;
                if (dropped > 0)
                {
                    var skipped = Ui.Muted(ChainRunner.Num(dropped)
                        + " مقدار از فایل با این نسخهٔ برنامه سازگار نبود و کنار گذاشته شد؛ به\u200Cجای آن مقدار پیش\u200Cفرض قرار گرفت.", 12.5);
                    skipped.ToolTip = string.Join("، ", opened.Unknown.Concat(opened.Rejected)); // the names themselves
                    col.Children.Add(skipped);
                }
                if (opened.Snapshot != null)
                {
                    var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
                    row.Children.Add(Ui.Muted("تنظیمات پروژهٔ قبلی «" + opened.PreviousName + "» در پوشهٔ همان پروژه ذخیره شد.", 12.5));
                    var show = Ui.Link("نمایش فایل", () => Ui.Reveal(opened.Snapshot));
                    show.FontSize = 12.5;
                    show.Margin = new Thickness(8, 0, 0, 0);
                    row.Children.Add(show);
                    col.Children.Add(row);
                }
                // A project with neither a drawing nor a packaged model cannot build or reuse a
                // model, so the engineer is pointed to the drawing page.
                if (p.Drawing == null && p.PackagedModel == null)
                    col.Children.Add(Ui.Note("این فایل نقشه ندارد. پیش از اجرا، نقشهٔ سازه را در صفحهٔ «نقشه» انتخاب کنید.", Theme.Ink, Theme.WarnSoft));
                col.Children.Add(new Border { Height = 8 });
            }

            // A project that carries a ready model can run a single stage on it instead.
            if (_only == null && File.Exists(p.PackagedModel ?? ""))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var note = Ui.Muted("این پروژه مدل ایتبس آماده (" + Ui.Ltr(Path.GetFileName(p.PackagedModel)) + ") هم دارد. می\u200Cتوانید به\u200Cجای ساخت مدل از نقشه، فقط یک مرحله یا یک کنترل را روی همین مدل اجرا کنید.", 13.5);
                note.Margin = new Thickness(0, 0, 14, 0);
                note.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(note);
                var model = p.PackagedModel;
                // The values on screen are collected and saved without validation, then the shell
                // moves to the task page with the packaged model.
                var use = Ui.Outline("اجرا روی همین مدل…", () => { Collect(); _m.Save(); _shell.ShowTask(model); });
                use.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(use, 1);
                grid.Children.Add(use);
                col.Children.Add(Ui.Card(grid));
            }
        }

        /// <summary>The values of every control folder that has been opened, by control ID.</summary>
        public Dictionary<string, Dictionary<string, object>> PendingControls()
        {
            // Collect refreshes the model, but only built blocks are returned; controls whose
            // folder was never opened are absent from the result.
            Collect();
            var pending = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _blocks.Where(x => x.Built))
                pending[c.Id] = c.Values();
            return pending;
        }

        /// <summary>The keys this run shows; a single pack's run shows only its own.</summary>
        private List<string> Shown(IEnumerable<string> keys)
        {
            // Keeps the order of the keys given. With _onlyKeys null every key passes.
            return keys.Where(k => _onlyKeys == null || _onlyKeys.Contains(k)).ToList();
        }

        /// <summary>A heading that opens and closes the panel under it.</summary>
        private static StackPanel Group(Panel col, string title, out Action open)
        {
            // Returns the body collapsed. The header button toggles it, while the out action only
            // opens it, so calling open twice is harmless.
            var arrow = new TextBlock { Text = "◀", FontSize = 11, Foreground = Theme.B(Theme.Pri), Width = 16, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(arrow);
            line.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var face = new Border { Child = line, Background = Theme.B(Theme.PriSoft), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 12, 8) };
            var button = new Button
            {
                Content = face,
                Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 14, 0, 6),
                Cursor = Cursors.Hand,
            };
            AutomationProperties.SetName(button, title);
            var box = new StackPanel { Visibility = Visibility.Collapsed };
            Action<bool> set = on =>
            {
                box.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                arrow.Text = on ? "▼" : "◀";
            };
            // The click toggles based on the body's current visibility, and the arrow follows
            // through set.
            button.Click += (a, b) => set(box.Visibility != Visibility.Visible);
            col.Children.Add(button);
            col.Children.Add(box);
            open = () => set(true);
            return box;
        }

        private UIElement AiCard()
        {
            // A card with the prompt text in the stretching column and the assistant button in the
            // auto-width column.
            var grid = new Grid { ColumnDefinitions = {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto } } };
            var text = Ui.Muted("مطمئن نیستید چه عددی بدهید؟ دستیار هوش مصنوعی چند پرسش می\u200Cکند و فرم را پر می\u200Cکند؛ شما فقط تأیید می\u200Cکنید.", 13);
            text.Foreground = Theme.B(Theme.Ink);
            text.Margin = new Thickness(0, 0, 14, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);
            var ask = Ui.Primary("کمک از هوش مصنوعی", ToggleAssistant);
            ask.Background = Theme.B(Theme.Ai);
            ask.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(ask, 1);
            grid.Children.Add(ask);
            var card = Ui.Card(grid, Theme.AiSoft, Theme.Hex("#F0D6B8"));
            card.Padding = new Thickness(14, 8, 14, 8);
            card.Margin = new Thickness(0, 12, 0, 0);
            return card;
        }

        /// <summary>Opens or closes the assistant column; on a narrow shell the side bar is hidden while it is open.</summary>
        private void ToggleAssistant()
        {
            // The panel is created once, on first use, and kept. Its close callback calls this
            // method again, which closes the column because its width is then non-zero.
            if (_assistant == null)
            {
                _assistant = new AssistantPanel(this, () => ToggleAssistant());
                Grid.SetColumn(_assistant, 1);
                Children.Add(_assistant);
            }
            // A width below 1 means the column is closed, so this call opens it.
            bool opening = _aiColumn.Width.Value < 1;
            bool narrow = _shell.ActualWidth < 1150;
            _shell.SetSideHidden(opening && narrow);
            // For example, a shell 1000 wide is narrow (below 1150) but not below 900, so the
            // column is 290 and the side bar is hidden; at 1200 the column is 320 and the side bar
            // stays.
            _aiColumn.Width = new GridLength(opening ? (_shell.ActualWidth < 900 ? 260 : narrow ? 290 : 320) : 0);
            _col.Margin = opening ? new Thickness(20, 24, 20, 24) : new Thickness(36, 28, 36, 28);
            _assistant.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
        }

        public List<AssistantField> FieldsForAssistant()
        {
            // Collect runs first so each field's Value reflects what is on screen rather than the
            // last saved model.
            Collect();
            return BuildFields(_m, Shown);
        }

        public static List<AssistantField> FieldsFromModel(SettingsModel m)
        {
            // A null model gives an empty list. Unlike FieldsForAssistant, keys here are not
            // limited by the run's filter.
            if (m == null) return new List<AssistantField>();
            return BuildFields(m, keys => keys.ToList());
        }

        /// <summary>A value set by support; the row says who filled it.</summary>
        public bool ApplySupport(string key, string value, string agentName)
        {
            // Passing highlight true validates the value, so support input obeys the same rules as
            // assistant proposals. The tooltip goes on the first form that has the row.
            if (!ApplyProposal(key, value, true)) return false;
            foreach (var f in _forms)
            {
                var row = f.RowOf(key);
                if (row == null) continue;
                row.ToolTip = "پشتیبان پر کرد" + (string.IsNullOrWhiteSpace(agentName) ? "" : " (" + agentName + ")");
                break;
            }
            return true;
        }

        public bool UndoSupport(string key, string old)
        {
            // Highlight false skips validation and removes the highlight. A null old value is
            // written as an empty string.
            if (!ApplyProposal(key, old ?? "", false)) return false;
            foreach (var f in _forms)
            {
                var row = f.RowOf(key);
                if (row == null) continue;
                row.ToolTip = null;
                break;
            }
            return true;
        }

        /// <summary>
        /// Fields are grouped in a fixed order: main questions, then each level-two section, then
        /// the remaining keys. Keys missing from the model's fields are skipped.
        /// </summary>
        private static List<AssistantField> BuildFields(SettingsModel m, Func<IEnumerable<string>, List<string>> shown)
        {
            var list = new List<AssistantField>();
            Action<string, IEnumerable<string>> add = (group, keys) =>
            {
                foreach (var key in keys)
                {
                    ControlFormField f;
                    if (!m.Fields.TryGetValue(key, out f)) continue;
                    // Maps form types onto the assistant's four kinds. For example, "switch"
                    // becomes "bool", a text field with options becomes "select", and a field with
                    // no options stays "text".
                    var type = ControlFormField.NormalizeType(f.Type);
                    list.Add(new AssistantField
                    {
                        Key = f.Key,
                        Label = PackControlSettings.Label(f),
                        Type = type == "number" ? "number"
                            : type == "switch" || type == "check" || type == "checkbox" ? "bool"
                            : f.Options != null && f.Options.Count > 0 ? "select" : "text",
                        Unit = f.Unit,
                        Min = f.Min,
                        Max = f.Max,
                        Options = f.Options,
                        Default = f.Default == null ? null : Convert.ToString(f.Default, CultureInfo.InvariantCulture),
                        Value = m.Text(f.Key),
                        Group = group,
                        Help = type == "storyheights"
                            ? "Value format: \"*=3.2;Story1=4.5;Story3,Story4=3.6\" (first row is always \"*\" = every level not named in a later row; later rows set named levels, each level in at most one later row; basements: Basement1 = topmost). " + f.Hint
                            : f.Hint,
                    });
                }
            };
            add("سؤال\u200Cهای اصلی", shown(SettingsModel.Level1));
            foreach (var section in SettingsModel.Level2)
                add(section.Title, shown(section.Keys));
            add("سایر", shown(m.Unplaced()));
            return list;
        }

        /// <summary>Writes a value into the form that shows its key; a proposal is validated and highlighted.</summary>
        public bool ApplyProposal(string key, object value, bool highlight = true)
        {
            // Only highlighted proposals are validated; an unknown key or an invalid value returns
            // false. The value goes into the first form that shows the key, and it returns false
            // when no form does.
            if (highlight && !ValidFor(key, value)) return false;
            foreach (var form in _forms)
            {
                var row = form.RowOf(key);
                if (row == null) continue;
                if (highlight) _proposedAt[key] = DateTime.Now;
                // The guard keeps the Sync below from having WatchSite clear the highlight that is
                // being set here.
                _applying = true;
                try
                {
                    form.SetValues(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { key, value } });
                    Highlight(row, highlight);
                    Sync();
                }
                finally
                {
                    _applying = false;
                }
                return true;
            }
            return false;
        }

        public string CurrentText(string key) => OuterValue(key);

        private bool ValidFor(string key, object value)
        {
            ControlFormField f;
            if (string.IsNullOrWhiteSpace(key) || !_m.Fields.TryGetValue(key, out f)) return false;
            return SettingsModel.IsValid(f, value);
        }

        /// <summary>
        /// A row may be a panel, a border or a control, so the background is set on whichever it
        /// is. A border also gets the accent border brush when on, and that brush is not reset when
        /// off.
        /// </summary>
        private static void Highlight(FrameworkElement row, bool on = true)
        {
            var panel = row as Panel;
            if (panel != null)
            {
                panel.Background = on ? Theme.B(Theme.AiSoft) : null;
                return;
            }
            var border = row as Border;
            if (border != null)
            {
                border.Background = on ? Theme.B(Theme.AiSoft) : null;
                if (on) border.BorderBrush = Theme.B(Theme.Ai);
                return;
            }
            var control = row as Control;
            if (control != null) control.Background = on ? Theme.B(Theme.AiSoft) : null;
        }

        private UIElement Level1()
        {
            // Returns null when none of the main keys is shown and known to the model, so no empty
            // card is added.
            var form = MakeForm(Shown(SettingsModel.Level1));
            return form == null ? null : Ui.Card(form.Root);
        }

        private void AddLevel2(Panel col, string title, IList<string> keys, Func<SettingsModel, string> summary)
        {
            var form = MakeForm(keys);
            if (form == null) return;
            var sub = new TextBlock { FontSize = 12.5, Foreground = Theme.B(Theme.Muted), TextTrimming = TextTrimming.CharacterEllipsis };
            // A failing summary shows an empty subtitle instead of breaking Sync.
            if (summary != null) _summaries.Add(() => { try { sub.Text = summary(_m); } catch { sub.Text = ""; } });
            col.Children.Add(Folder(title, sub, () => form.Root));
        }

        /// <summary>A disclosure row with its heading and its one-line summary, whose body is
        /// built the first time it opens. <paramref name="made"/> receives the row itself.</summary>
        private static UIElement Folder(string title, TextBlock subtitle, Func<UIElement> content, Action<Expander> made = null)
        {
            // The built flag is captured per folder, so content runs once, on the first Expanded
            // event. If building throws, the message is shown in place, and because built stays
            // true it is not retried.
            var header = new StackPanel { Margin = new Thickness(6, 2, 0, 2) };
            header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14.5 });
            header.Children.Add(subtitle);
            var ex = new Expander { Header = header, FlowDirection = FlowDirection.RightToLeft };
            bool built = false;
            ex.Expanded += (a, b) =>
            {
                if (built) return;
                built = true;
                try { ex.Content = new Border { Padding = new Thickness(4, 10, 4, 4), Child = content() }; }
                catch (Exception ex2) { ex.Content = Ui.Muted("این بخش نمایش داده نشد: " + ex2.Message, 13); }
            };
            // The made callback receives the expander before it is wrapped in its card;
            // AddCategory uses it to record the folder of each block.
            if (made != null) made(ex);
            var card = Ui.Card(ex);
            card.Padding = new Thickness(14, 10, 14, 10);
            card.Margin = new Thickness(0, 0, 0, 8);
            return card;
        }

        /// <summary>A desktop form built for exactly these keys. Its answers are read last,
        /// at run or save time.</summary>
        private PluginForm MakeForm(IEnumerable<string> keys)
        {
            // Keys the model has no field for are skipped, and null is returned when none remain,
            // which callers use to add nothing.
            var fields = new List<ControlFormField>();
            foreach (var key in keys)
            {
                ControlFormField f;
                if (_m.Fields.TryGetValue(key, out f)) fields.Add(f);
            }
            if (fields.Count == 0) return null;
            var form = new PluginForm(fields, 1, AppPaths.Plugins)
            {
                OuterValue = OuterValue,
            };
            // The form is seeded from the model's full value set, and its Changed callback runs
            // Sync unless a Sync is already under way.
            form.SetValues(_m.Values);
            form.Changed = () => { if (!_syncing) Sync(); };
            // Clicks on the map buttons are watched, even when the form handles them itself.
            form.Root.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
                MapOpened(form, e.OriginalSource as Button)), true);
            _forms.Add(form);
            _keysOf[form] = fields.Select(f => f.Key).ToList();
            return form;
        }

        /// <summary>Records that a value came from the map: Ss and S1 from their row's map
        /// button, the snow zone from its own.</summary>
        private void MapOpened(PluginForm form, Button button)
        {
            var p = _shell.Project;
            // Only buttons whose content is exactly the map glyph count. A row owns the button
            // when it is one of its ancestors, and the recorded source is later sent by SendSite.
            if (p == null || button == null || !("🗺".Equals(button.Content as string))) return;
            Func<string, bool> belongs = key =>
            {
                var row = form.RowOf(key);
                return row != null && row.IsAncestorOf(button);
            };
            if (belongs("Ss") || belongs("S1")) p.SsSource = "map";
            if (belongs("SnowZone")) p.SnowSource = "map";
        }

        /// <summary>The value another plugin's field currently holds.</summary>
        private string OuterValue(string key)
        {
            // Forms are read before the model because they may hold answers that Collect has not
            // copied yet; the model answers only when no form has the key.
            foreach (var f in _forms) { var s = f.Text(key); if (s != null) return s; }
            return _m.Text(key);
        }

        /// <summary>Re-evaluates everything: visibility rules and the folders' summaries.</summary>
        private void Sync()
        {
            // Collect runs first so every Reevaluate sees current values. The drawing-mismatch
            // note is checked only in the full run, since a single pack never reads the drawing.
            if (_syncing) return;
            _syncing = true;
            try
            {
                Collect();
                foreach (var f in _forms) f.Reevaluate();
                foreach (var block in _blocks) block.Reevaluate();
                if (_only == null)
                {
                    var differs = _m.DrawingMismatchNote();
                    ((TextBlock)_drawingDiffNote.Child).Text = differs ?? "";
                    _drawingDiffNote.Visibility = string.IsNullOrWhiteSpace(differs) ? Visibility.Collapsed : Visibility.Visible;
                }
                foreach (var action in _summaries) action();
                UpdateEstimate();
            }
            finally
            {
                _syncing = false;
            }
            // WatchSite runs after the guard is released. During Fill and Undo it returns at once
            // because _autoFilling is set.
            WatchSite();
        }

        private void Collect()
        {
            // Forms are copied in order, so for a key two forms share, the later form's value ends
            // up in the model.
            foreach (var f in _forms)
                foreach (var kv in f.GetValues()) _m.Values[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Every pack's control settings, shown as forms and arranged into categories. A
        /// control that several packs declare has one block, the first one found.
        /// </summary>
        private void BuildLevel3(Panel col)
        {
            // taken holds keys already claimed by packs processed earlier. It is passed to
            // Classify and grows after each pack with KeysLeftFor.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byId = new Dictionary<string, PackControlSettings.ControlBlock>(StringComparer.OrdinalIgnoreCase);
            // A single-pack run includes only the packs of its own steps.
            foreach (var p in _m.Packs.Where(p => _only == null || _onlyPacks.Contains(p)))
            {
                // The keys of this pack's own form.
                var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (p.Form != null)
                    foreach (var f in p.Form)
                        if (f != null && !string.IsNullOrWhiteSpace(f.Key)) owned.Add(f.Key);
                List<PackControlSettings.ControlBlock> made;
                try
                {
                    // A pack that fails to classify is logged and contributes no blocks; the other
                    // packs still build.
                    made = PackControlSettings.Classify(p, owned, null, taken);
                }
                catch (Exception ex)
                {
                    AppLog.Write("classify " + p.Id + ": " + ex.Message);
                    made = new List<PackControlSettings.ControlBlock>();
                }
                foreach (var block in made)
                {
                    List<string> packs;
                    if (!_packsOfControl.TryGetValue(block.Id, out packs))
                        _packsOfControl[block.Id] = packs = new List<string>();
                    if (!packs.Contains(p.Id)) packs.Add(p.Id);
                    // A duplicate control id still records this pack in _packsOfControl, so its
                    // values reach every declaring pack, but only the first block found is shown.
                    if (byId.ContainsKey(block.Id)) continue;
                    byId[block.Id] = block;
                    _blocks.Add(block);
                }
                taken.UnionWith(PackControlSettings.KeysLeftFor(p));
            }

            // One folder per category, so the page reads the way the chain does; each is
            // built only when opened.
            var placed = new HashSet<PackControlSettings.ControlBlock>();
            // Each block is placed in the first category whose ids include its short id. For
            // example, a block listed in two categories appears only in the earlier one, and
            // blocks no category lists go to the final "other" folder.
            foreach (var phase in PackSettingsLayout.Categories)
            {
                var members = phase.Ids
                    .SelectMany(s => _blocks.Where(c => string.Equals(PackSettingsLayout.Short(c.Id), s, StringComparison.OrdinalIgnoreCase)))
                    .Where(c => !placed.Contains(c)).ToList();
                foreach (var m in members) placed.Add(m);
                AddCategory(col, phase.Title, members);
            }
            AddCategory(col, "سایر", _blocks.Where(c => !placed.Contains(c)).ToList());
        }

        private void AddCategory(Panel col, string title, List<PackControlSettings.ControlBlock> members)
        {
            // An empty category adds no folder.
            if (members.Count == 0) return;
            // For example, two blocks with 3 and 4 top fields and 5 more fields, one of them a
            // header, give 7 up front and 4 more.
            var shown = members.Sum(c => c.TopFields.Count);
            var hidden = members.Sum(c => c.MoreFields.Count(f => ControlFormField.NormalizeType(f.Type) != "header"));
            var summary = new TextBlock
            {
                // How many settings show up front and how many wait under "more".
                Text = ChainRunner.Num(shown) + " برای این پروژه · " + ChainRunner.Num(hidden) + " بیشتر",
                FontSize = 12.5, Foreground = Theme.B(Theme.Muted),
            };
            col.Children.Add(Folder(title, summary, () => RenderCategory(members),
                ex => { foreach (var m in members) _folderOf[m] = ex; }));
        }

        /// <summary>A category's controls. Built only when its folder is opened, with the
        /// values remembered for this model.</summary>
        private UIElement RenderCategory(List<PackControlSettings.ControlBlock> members)
        {
            // Each block is built with OuterValue and this model's key, so it can read other
            // forms' values and the settings remembered for this model.
            var model = ModelKey();
            Func<string, string> outer = OuterValue;
            foreach (var c in members) c.Build(outer, null, model);

            var col = new StackPanel();
            foreach (var c in members.Where(x => x.Top != null))
            {
                col.Children.Add(new TextBlock { Text = c.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 8, 0, 2) });
                col.Children.Add(c.Top.Root);
            }
            // A block goes under the "more" checkbox when it has hidden fields or notes about
            // values set by packs or read from the chain.
            var more = members.Where(x => x.More != null || x.ByPack.Count > 0 || x.FromChain.Count > 0).ToList();
            if (more.Count > 0)
            {
                var showMore = new CheckBox { Content = "تنظیمات بیشتر", Margin = new Thickness(0, 12, 0, 2) };
                var inner = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
                showMore.Checked += (a, b) => inner.Visibility = Visibility.Visible;
                showMore.Unchecked += (a, b) => inner.Visibility = Visibility.Collapsed;
                foreach (var block in more)
                {
                    var body = new StackPanel { Margin = new Thickness(18, 4, 0, 6) };
                    if (block.More != null) body.Children.Add(block.More.Root);
                    if (block.ByPack.Count > 0)
                        body.Children.Add(Ui.Muted("در اجرا خودکار تعیین می\u200Cشود: " + string.Join("، ", block.ByPack.Distinct()), 11.5));
                    if (block.FromChain.Count > 0)
                        body.Children.Add(Ui.Muted("از مرحلهٔ قبل همین پروژه خوانده می\u200Cشود: " + string.Join("، ", block.FromChain.Distinct()), 11.5));
                    inner.Children.Add(new Expander { Header = block.Title, Content = body, Margin = new Thickness(0, 3, 0, 3), FlowDirection = FlowDirection.RightToLeft });
                }
                col.Children.Add(showMore);
                col.Children.Add(inner);
            }
            return col;
        }

        private string ModelKey()
        {
            // The key combines the project's own model and drawing; both are null without a
            // project.
            var path = _shell.Project == null ? null : _shell.Project.Drawing;
            return ControlSettingsStore.ModelKey(_shell.Project == null ? null : _shell.Project.OwnModel, path);
        }

        private void Next() => Next(false);

        private void Next(bool fast)
        {
            // In an own-model run the quick-start choice is stored on the project, saved, and the
            // run starts at its first step; the full run goes on to the run-mode page.
            if (!Commit()) return;
            if (_only != null)
            {
                // Carried to the run by the project file like every other choice.
                _shell.Project.Fast = fast;
                try { _shell.Project.Save(); } catch { }
                _shell.ShowRunning(_shell.Project.FirstIndex);
            }
            else _shell.ShowRunMode();
        }

        /// <summary>Gathers, validates and remembers what is on screen. On failure the
        /// first problem is brought into view in the card it belongs to.</summary>
        private bool Commit()
        {
            // The order matters: zero seismic values are checked first and can stop everything,
            // then form and control problems, then the story count and drawing, then soil. Saving
            // happens only after all of these pass.
            Collect();
            // Seismic values left at zero are shown first and can stop the run.
            if (ETABS.Desktop.Views.SeismicReminder.Stop(Window.GetWindow(this), ZeroSeismic(), FocusSeismic)) return false;
            var problems = new List<string>();
            Action focus = null;
            // Every form is validated and each problem collected. A form inside level two opens
            // it, and only the first problem gets a focus action.
            foreach (var f in _forms)
            {
                var problem = f.Validate();
                if (problem == null) continue;
                problems.Add(problem);
                if (_level2Box != null && _level2Box.IsAncestorOf(f.Root)) _level2Open();
                if (focus == null)
                {
                    // Copies taken for the closure, so it refers to this form and message rather
                    // than the loop's last values.
                    PluginForm form = f;
                    string message = problem;
                    focus = () => FocusProblem(form, message);
                }
            }

            // And the control folders that have been opened.
            foreach (var c in _blocks.Where(x => x.Built))
            {
                var problem = c.Validate();
                if (problem == null) continue;
                problems.Add(problem);
                _level3Open();
            }
            // The story-count check is added only when nothing else failed and the field is shown.
            // For example, Stories 0 with StoryCount on screen stops the commit and focuses that
            // field.
            if (_m.Stories < 1 && Shown(new[] { "StoryCount" }).Count > 0 && problems.Count == 0)
            {
                problems.Add("«تعداد ترازها» خالی است — عددی از ۱ به بالا بدهید (سه طبقه + بام = ۴).");
                if (focus == null) focus = () =>
                {
                    foreach (var g in _forms) if (g.FocusField("StoryCount")) return;
                };
            }
            // The full run needs a drawing. The message also suggests the packaged model when the
            // project carries one.
            if (_only == null && _shell.Project != null && string.IsNullOrWhiteSpace(_shell.Project.Drawing))
                problems.Add("نقشهٔ سازه انتخاب نشده است. با «قبلی» به صفحهٔ «نقشه» بروید و نقشه را انتخاب کنید" + (_shell.Project.PackagedModel != null ? "، یا «اجرا روی همین مدل» را انتخاب کنید." : "."));
            if (problems.Count > 0)
            {
                _error.Text = string.Join(Environment.NewLine, problems.Select(p => "•  " + p));
                _errorBox.Visibility = Visibility.Visible;
                // Laid out first, so the focus finds the rows that were just shown.
                UpdateLayout();
                if (focus != null) focus();
                else _errorBox.BringIntoView();
                return false;
            }
            _errorBox.Visibility = Visibility.Collapsed;

            // The foundation stage cannot run without qa and ks.
            if (NeedsSoil() && (_m.Number("_QaKgPerCm2") <= 0 || _m.Number("_KsKgPerCm3") <= 0))
            {
                if (_only != null && _shell.Project.FirstIndex == 3)
                {
                    // The foundation-only run needs them now, so this is a block rather than
                    // an offer.
                    _error.Text = "•  تنش مجاز خاک (qa) و ضریب بستر (ks) را وارد کنید؛ طراحی پی بدون این دو عدد اجرا نمی\u200Cشود. اگر هنوز گزارش ژئوتکنیک ندارید، عدد تقریبی بدهید و «عددهای خاک آزمایشی\u200Cاند» را علامت بزنید.";
                    _errorBox.Visibility = Visibility.Visible;
                    // Focuses qa when it is missing, otherwise ks.
                    string missing = _m.Number("_QaKgPerCm2") <= 0 ? "_QaKgPerCm2" : "_KsKgPerCm3";
                    foreach (var f in _forms) if (f.FocusField(missing)) break;
                    return false;
                }
                // The full run asks, and lets the engineer continue without them.
                if (Choose.Ask(Window.GetWindow(this),
                    "تنش مجاز خاک (qa) و ضریب بستر (ks) وارد نشده است.\n\nمرحلهٔ «پی» بدون این دو عدد اجرا نمی\u200Cشود و پس از طراحی (چند ساعت بعد) با خطا می\u200Cایستد. اگر هنوز گزارش ژئوتکنیک ندارید، عدد تقریبی بدهید و «عددهای خاک آزمایشی\u200Cاند» را علامت بزنید.",
                    new[] { "وارد کردن مقدار", "ادامه؛ پی را بعداً اجرا می\u200Cکنم" }) != 1)
                {
                    string missing = _m.Number("_QaKgPerCm2") <= 0 ? "_QaKgPerCm2" : "_KsKgPerCm3";
                    foreach (var f in _forms) if (f.FocusField(missing)) break;
                    return false;
                }
            }

            // The model is saved before control values are merged, so a later failure still keeps
            // the main answers.
            _m.Save();

            // Each control's answers go to its own memory under this model's key, and
            // to every pack that declares that control.
            var controlsByPack = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            var model = ModelKey();
            // Each opened control's values are merged into its store under this model's key, and
            // the same dictionary is placed under every pack that declares the control.
            foreach (var c in _blocks.Where(x => x.Built))
            {
                var vals = c.Values();
                ControlSettingsStore.Merge(c.Id, vals, model);
                foreach (var pid in _packsOfControl[c.Id])
                {
                    Dictionary<string, Dictionary<string, object>> pack;
                    if (!controlsByPack.TryGetValue(pid, out pack))
                        controlsByPack[pid] = pack = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                    pack[c.Id] = vals;
                }
            }
            // Replaces the whole per-pack map, so controls never opened in this session are not
            // included.
            _m.ControlsByPack = controlsByPack;
            if (_shell.Project != null)
            {
                _shell.Project.Stories = _m.Stories;
                if (Shown(new[] { "BasementCount" }).Count > 0 && _m.Fields.ContainsKey("BasementCount"))
                    _shell.Project.Basements = (int)Math.Round(_m.Number("BasementCount"));
                if (_m.Fields.ContainsKey("StoryHeights")) _shell.Project.StoryHeights = _m.Text("StoryHeights");
                if (_m.Fields.ContainsKey("BasementHeights")) _shell.Project.BasementHeights = _m.Text("BasementHeights");
                _shell.Project.SystemX = _m.Text("LateralSystemX");
                _shell.Project.SystemY = _m.Text("LateralSystemY");
                // Sent last, once the project holds the committed place and site values.
                SendSite(_shell.Project);
            }
            return true;
        }

        /// <summary>Whether the foundation stage is part of what this run will do and its
        /// soil fields are shown.</summary>
        private bool NeedsSoil()
        {
            // No project or no soil field on screen means no soil check. An own-model run needs
            // soil when its steps include index 3.
            var project = _shell.Project;
            if (project == null) return false;
            if (Shown(new[] { "_QaKgPerCm2" }).Count == 0) return false;
            if (_only != null) return project.Steps.Any(s => s.Index == 3);
            // For example, a full run with StopAfter 0 returns false, and one with NextIndex 5
            // that is not finished returns false because the foundation stage is already behind
            // it.
            if (project.StopAfter.HasValue && project.StopAfter.Value < 3) return false;
            return project.Finished || project.NextIndex <= 3;
        }

        /// <summary>Finds the visible control behind a message and brings it into view.</summary>
        private void FocusProblem(PluginForm form, string message)
        {
            // A field title up to its first parenthesis is matched against the message. For
            // example, "Soil pressure (kg/cm2)" is matched as "Soil pressure". Titles of two
            // characters or fewer are ignored.
            List<string> keys;
            if (_keysOf.TryGetValue(form, out keys))
            {
                foreach (var key in keys)
                {
                    ControlFormField f;
                    if (!_m.Fields.TryGetValue(key, out f) || string.IsNullOrWhiteSpace(f.Title)) continue;
                    var title = f.Title.Split('(')[0].Trim();
                    if (title.Length > 2 && message.Contains(title) && form.FocusField(key)) return;
                }
            }
            // When no title matches or focusing fails, the form itself is scrolled into view.
            form.Root.BringIntoView();
        }

        private void LoadSite()
        {
            _m.LoadSite(_shell.Project);
        }

        /// <summary>Reports the project's place and site values, and compares the answer
        /// with the code tables when it comes back.</summary>
        private void SendSite(ProjectState p)
        {
            // The place is always written onto the project. The report is sent only for a city of
            // at least two characters.
            p.City = _m.Text("_City");
            p.Province = _m.Text("_Province");
            p.Locality = _m.Text("_Locality");
            if (p.City == null || p.City.Length < 2) return;

            // The report carries the place, the Ss source (defaulting to "other") and whether the
            // site class is assumed from trial soil or taken from a report.
            var body = new JObject
            {
                ["city"] = p.City,
                ["province"] = p.Province ?? "",
                ["locality"] = p.Locality ?? "",
                ["ssSource"] = p.SsSource ?? "other",
                ["siteClassSource"] = _m.Bool("SoilTrial") ? "assumed" : "report",
            };
            // Seismic values are sent only when positive, rounded to four decimals.
            if (_m.Number("Ss") > 0) body["ss"] = Math.Round(_m.Number("Ss"), 4);
            if (_m.Number("S1") > 0) body["s1"] = Math.Round(_m.Number("S1"), 4);
            var siteClass = (_m.Text("SiteClass") ?? "").Split('—')[0].Trim();
            if (new[] { "I", "II", "III", "IV" }.Contains(siteClass)) body["siteClass"] = siteClass;
            var zone = SnowZoneOf(_m.Text("SnowZone"));
            if (zone != null)
            {
                body["snowZone"] = zone.Value;
                // "table" is sent only while the field still holds the table-filled value;
                // otherwise the map source recorded by MapOpened, or "other", is used.
                body["snowSource"] = FromTable("SnowZone") ? "table" : (p.SnowSource ?? "other");
            }
            int? wind = null;
            // Wind is sent only when wind is included and the speed is positive, rounded to a
            // whole number.
            if (_m.Bool("IncludeWind") && _m.Number("WindSpeed") > 0)
            {
                wind = (int)Math.Round(_m.Number("WindSpeed"));
                body["windSpeed"] = wind.Value;
                body["windSource"] = FromTable("WindSpeed") ? "table" : "other";
            }

            // The shell, project and sent values are captured, and the answer is marshalled to the
            // UI thread through BeginInvoke. The zone and wind compared later are those sent, not
            // what the form holds when the answer arrives.
            var shell = _shell;
            var dispatcher = Dispatcher;
            SiteReporter.Send(p.EnsureSiteId(), body, table => dispatcher.BeginInvoke((Action)(() => OnSiteTable(shell, p, zone, wind, table))));
        }

        /// <summary>The leading digit of a snow-zone option, 1 to 6; anything else gives none.</summary>
        private static int? SnowZoneOf(string option)
        {
            // Takes the first character after NormalizeDigits. For example, "3 — ..." gives 3,
            // while "7", text that does not start with a digit, or an empty string gives null.
            var head = PluginForm.NormalizeDigits(option ?? "").Trim();
            return head.Length > 0 && int.TryParse(head.Substring(0, 1), out int n) && n >= 1 && n <= 6 ? n : (int?)null;
        }

        /// <summary>States where the entered snow zone or wind speed differs from the code
        /// table's row for the city; nothing is changed. Raised later, so the note goes to
        /// whichever page is showing then.</summary>
        private static void OnSiteTable(ShellWindow shell, ProjectState p, int? zone, int? wind, SiteTable t)
        {
            // Static so the answer does not depend on this page still being shown. Each note is
            // added only where both the table and the entry have a value and they differ; for
            // example, table zone 2 with zone 3 entered gives a snow note.
            var notes = new List<string>();
            if (t.SnowZone != null && zone != null && t.SnowZone.Value != zone.Value)
                notes.Add("طبق جدول ۶-۷-۱ مبحث ششم، ردیف " + ChainRunner.Num(t.SnowRow ?? 0)
                    + "، منطقهٔ برف " + (t.SnowName ?? p.City) + " " + ChainRunner.Num(t.SnowZone.Value) + " است؛ شما " + ChainRunner.Num(zone.Value) + " وارد کرده\u200Cاید.");
            if (t.WindSpeed != null && wind != null && t.WindSpeed.Value != wind.Value)
                notes.Add("طبق جدول ۶-۱۰-۱ مبحث ششم، ردیف " + ChainRunner.Num(t.WindRow ?? 0)
                    + "، سرعت مبنای باد " + (t.WindName ?? p.City) + " " + ChainRunner.Num(t.WindSpeed.Value) + " km/h است؛ شما " + ChainRunner.Num(wind.Value) + " وارد کرده\u200Cاید.");
            // No difference sets the note to null, which hides it on either page.
            p.SiteNote = notes.Count == 0 ? (string)null :
                string.Join(" ", notes) + " اگر عدد شما از منبع دیگری است، همان حفظ می\u200Cشود؛ برنامه چیزی را تغییر نمی\u200Cدهد.";
            (shell.CurrentPage as SettingsPage)?.ShowSiteNote(p.SiteNote);
            (shell.CurrentPage as RunModePage)?.ShowSiteNote(p.SiteNote);
        }

        // ---------- values filled from the code tables by city ----------

        private void InitAutoSite()
        {
            // Each entry is created only if its key is shown and some form has its row. The hazard
            // lookup reads the current province each time it runs.
            AddAuto("SnowZone", "۶-۷-۱", CodeTables.FindSnow);
            AddAuto("WindSpeed", "۶-۱۰-۱", CodeTables.FindWind);
            AddAuto("HazardZone", "پیوست ۱", city => CodeTables.FindHazard(city, OuterValue("_Province")));
            foreach (var a in _auto)
            {
                // Seen records the starting value, so later edits can be told apart from this
                // baseline.
                a.Ed4Only = a.Key == "HazardZone";
                a.Seen = a.Form.Text(a.Key);
            }
            // Without any auto field there is nothing to watch, so no timer or focus handlers are
            // attached.
            if (_auto.Count == 0) return;
            _lastEdition = OuterValue("_Code2800Edition");
            _lastProvince = CodeTables.Normalize(OuterValue("_Province"));
            _cityTimer.Tick += (s, e) => { _cityTimer.Stop(); FillFromCity(); };
            foreach (var form in _forms)
            {
                var row = form.RowOf("_City");
                if (row == null) continue;
                // Leaving the city field fills at once instead of waiting for the timer.
                row.AddHandler(LostKeyboardFocusEvent, new RoutedEventHandler((s, e) =>
                {
                    // Acts only when a lookup is pending, that is, when the timer is running.
                    if (!_cityTimer.IsEnabled) return;
                    _cityTimer.Stop();
                    FillFromCity();
                }), true);
            }
            // The timer is stopped on unload so no lookup runs against a page that has left the
            // screen.
            Unloaded += (s, e) => _cityTimer.Stop();
            var city = OuterValue("_City") ?? "";
            _lastCity = CodeTables.Normalize(city);
            // At start the current state is only described, never overwritten: a value equal to
            // the table row is marked as filled, and other values just get an explanatory line.
            foreach (var a in _auto)
                if (Active(a)) Describe(a, city.Trim());
        }

        /// <summary>The hazard zone is looked up only for the fourth edition.</summary>
        private bool Active(AutoField a)
        {
            // Compared against an exact edition string, so any other edition value leaves the
            // hazard zone inactive.
            return !a.Ed4Only || OuterValue("_Code2800Edition") == "ویرایش ۴";
        }

        private void AddAuto(string key, string table, Func<string, CodeMatch> find)
        {
            // Only the first form with the row gets an auto field. If the row's parent is not a
            // panel, the line is not inserted but the field is still tracked.
            if (Shown(new[] { key }).Count == 0) return;
            foreach (var form in _forms)
            {
                var row = form.RowOf(key);
                if (row == null) continue;
                var a = new AutoField { Key = key, Table = table, Find = find, Form = form, Row = row };
                a.Line = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
                var holder = new Border { Child = a.Line };
                // The line below the row is shown and hidden with the row.
                holder.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = row });
                var parent = row.Parent as Panel;
                if (parent != null) parent.Children.Insert(parent.Children.IndexOf(row) + 1, holder);
                _auto.Add(a);
                return;
            }
        }

        private void WatchSite()
        {
            // Returns at once while the program itself is writing, and when there is no auto
            // field.
            if (_autoFilling || _auto.Count == 0) return;
            foreach (var a in _auto)
            {
                var now = a.Form.Text(a.Key);
                // Any change from the last seen value, including one made by ApplyProposal, counts
                // as set by the engineer, which keeps Offer from refilling the field.
                if (now != a.Seen) { a.Seen = now; a.UserSet = true; }
                // Once the engineer has a different value, the highlight and the note are dropped.
                if (a.Filled != null && now != a.Filled)
                {
                    a.Filled = null;
                    if (!_applying) Highlight(a.Row, false);
                    if (Equals(a.Row.ToolTip, a.Tip)) a.Row.ToolTip = null;
                    SetLine(a, null);
                }
            }

            var edition = OuterValue("_Code2800Edition");
            var province = CodeTables.Normalize(OuterValue("_Province"));
            // After an edition change the hazard zone is offered again in every case; after a
            // province change only if it is not already filled.
            if (edition != _lastEdition || province != _lastProvince)
            {
                bool editionChanged = edition != _lastEdition;
                _lastEdition = edition;
                _lastProvince = province;
                foreach (var a in _auto)
                    if (a.Ed4Only && Active(a) && (editionChanged || a.Filled == null)) Offer(a);
            }

            // A new city is looked up once typing pauses.
            var city = CodeTables.Normalize(OuterValue("_City"));
            if (city == _lastCity) return;
            _lastCity = city;
            // Each new city restarts the 900 ms wait, so a lookup runs only after typing stops.
            _cityChangedAt = DateTime.Now;
            _cityTimer.Stop();
            _cityTimer.Start();
        }

        private void FillFromCity()
        {
            // Each active field with a single table row is filled even over the engineer's value,
            // since the city has changed. Otherwise any fill mark is dropped and the field is
            // described. An inactive field has its line cleared.
            var city = (OuterValue("_City") ?? "").Trim();
            foreach (var a in _auto)
            {
                if (!Active(a)) { SetLine(a, null); continue; }
                var match = city.Length >= 2 ? a.Find(city) : null;
                // A value the assistant just proposed is not overwritten.
                DateTime proposed;
                // For example, a city change at 10:00:05 and a proposal at 10:00:03 gives 10:00:03
                // >= 10:00:02, so the proposal is kept.
                bool byAssistant = _proposedAt.TryGetValue(a.Key, out proposed) && proposed >= _cityChangedAt.AddSeconds(-3);
                if (match != null && match.Row != null && !byAssistant)
                {
                    Fill(a, match.Row, null);
                }
                else
                {
                    if (a.Filled != null)
                    {
                        a.Filled = null;
                        Highlight(a.Row, false);
                        if (Equals(a.Row.ToolTip, a.Tip)) a.Row.ToolTip = null;
                    }
                    Describe(a, city);
                }
            }
        }

        /// <summary>Fills a field the engineer has left at its default; otherwise only describes it.</summary>
        private void Offer(AutoField a)
        {
            // A field is filled only when it is untouched: not set by the engineer, not just
            // proposed, and still showing its default text. It must also differ from the table
            // row; anything else is only described.
            var city = (OuterValue("_City") ?? "").Trim();
            var match = city.Length >= 2 ? a.Find(city) : null;
            DateTime proposed;
            bool byAssistant = _proposedAt.TryGetValue(a.Key, out proposed) && proposed >= DateTime.Now.AddSeconds(-3);
            ControlFormField f;
            bool untouched = !a.UserSet && !byAssistant && _m.Fields.TryGetValue(a.Key, out f)
                && a.Form.Text(a.Key) == Convert.ToString(f.Default, CultureInfo.InvariantCulture);
            if (match != null && match.Row != null && untouched && !Matches(a, a.Form.Text(a.Key), match.Row.Value))
            {
                Fill(a, match.Row, null);
                return;
            }
            Describe(a, city);
        }

        private void Describe(AutoField a, string city)
        {
            // The line is cleared first. A city shorter than two characters leaves it empty.
            SetLine(a, null);
            if (city.Length < 2) return;
            var match = a.Find(city);
            // A value already equal to the row is marked as filled with Before equal to it, so no
            // undo link appears. A differing value is left alone, and only the hazard zone offers
            // an apply link.
            if (match.Row != null)
            {
                if (!Matches(a, a.Form.Text(a.Key), match.Row.Value))
                {
                    // The hazard zone is offered with a link; the current value stays.
                    if (a.Ed4Only)
                    {
                        var row = match.Row;
                        var apply = Ui.Link("اعمال", () => Fill(a, row, null));
                        apply.Margin = new Thickness(10, 0, 0, 0);
                        apply.FontSize = 12;
                        // The Source text minus its leading word is reused after "according to".
                        SetLine(a, "طبق " + Source(a, row).Substring("از ".Length) + " پهنه «" + ValueText(a, row.Value) + "» است؛ مقدارِ فعلی حفظ شد.", apply);
                    }
                    return;
                }
                a.Filled = a.Before = a.Form.Text(a.Key);
                Mark(a, match.Row);
                SetLine(a, Source(a, match.Row));
                return;
            }
            // Several candidate rows give a chooser; otherwise the field is reported missing, with
            // similar names when there are any.
            if (match.Choices.Count > 1)
            {
                SetLine(a, Many(a, city), Chooser(a, match.Choices));
                return;
            }
            SetLine(a, Missing(a, match.Similar));
        }

        private void Fill(AutoField a, CodeRow row, ComboBox chooser)
        {
            // The value depends on the field: the matching snow option text, the matching hazard
            // option text, or the row value as a number for wind. If no option matches, nothing is
            // written.
            object value = a.Key == "SnowZone"
                ? SnowOption(row.Value)
                : a.Ed4Only ? HazardOption(row.Value) : (object)(double)row.Value;
            if (value == null) return;
            // The value from before the first fill is kept across later fills, so undo returns to
            // what the engineer had rather than an earlier table value.
            var before = a.Filled != null ? a.Before : a.Form.Text(a.Key);
            _autoFilling = true;
            try
            {
                a.Form.SetValues(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { a.Key, value } });
                Sync();
            }
            finally
            {
                _autoFilling = false;
            }
            a.Before = before;
            // Filled and Seen both take the written text, so WatchSite does not treat the write as
            // the engineer's change.
            a.Filled = a.Seen = a.Form.Text(a.Key);
            a.UserSet = false;
            Mark(a, row);
            var extra = new List<UIElement>();
            if (chooser != null) extra.Add(chooser);
            // An undo link appears only when the fill changed the value.
            if (a.Before != null && a.Before != a.Filled)
            {
                var undo = Ui.Link("برگرداندن", () => Undo(a));
                undo.Margin = new Thickness(10, 0, 0, 0);
                undo.FontSize = 12;
                extra.Add(undo);
            }
            SetLine(a, Source(a, row), extra.ToArray());
        }

        private void Undo(AutoField a)
        {
            _autoFilling = true;
            try
            {
                // A null Before is written as an empty string. UserSet is then set so Offer does
                // not fill the field again.
                a.Form.SetValues(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { a.Key, a.Before ?? "" } });
                Sync();
            }
            finally
            {
                _autoFilling = false;
            }
            a.Filled = null;
            a.Seen = a.Form.Text(a.Key);
            a.UserSet = true;
            Highlight(a.Row, false);
            if (Equals(a.Row.ToolTip, a.Tip)) a.Row.ToolTip = null;
            SetLine(a, null);
        }

        private void Mark(AutoField a, CodeRow row)
        {
            Highlight(a.Row, true);
            // The tip is kept on the field so later code removes the tooltip only while it is
            // still this one.
            a.Tip = (a.Ed4Only
                    ? "خودکار " + Source(a, row)
                    : "خودکار از جدول " + a.Table + " مبحث ششم، ردیف " + ChainRunner.Num(row.Row) + " (" + row.Name + ")")
                + ": " + ValueText(a, row.Value) + ". اگر از منبع دیگری عدد دارید، خودتان تغییر دهید؛ تا شهر عوض نشود، دوباره پر نمی\u200Cشود.";
            a.Row.ToolTip = a.Tip;
        }

        private static string Source(AutoField a, CodeRow row)
        {
            // Hazard rows are cited with page and province, and the table rows with their row
            // number and name.
            if (a.Ed4Only)
                return "از پیوست ۱ ۲۸۰۰ ویرایش ۴، ص " + ChainRunner.Num(row.Page) + "، ردیف " + ChainRunner.Num(row.Row) + " (" + row.Name + "، " + row.Province + ")";
            return "از جدول " + a.Table + " مبحث ششم، ردیف " + ChainRunner.Num(row.Row) + " (" + row.Name + ")";
        }

        private static string Many(AutoField a, string city)
        {
            if (a.Ed4Only)
                return "«" + city + "» در پیوست ۱ ویرایش ۴ در چند استان آمده است؛ یکی را انتخاب کنید (یا «استان» را در «محل پروژه» بنویسید):";
            return "«" + city + "» در جدول " + a.Table + " چند ردیف دارد؛ یکی را انتخاب کنید:";
        }

        private static string Missing(AutoField a, List<string> similar)
        {
            // The text is chosen by field: hazard, snow or wind. Similar names from the table are
            // appended when there are any.
            var text = a.Ed4Only
                ? "این شهر در پیوست ۱ ویرایش ۴ نیست؛ پهنه را از نقشهٔ پهنه\u200Cبندی یا نزدیک\u200Cترین مرکزِ جمعیتیِ فهرست تعیین کنید."
                : a.Key == "SnowZone"
                    ? "این شهر در جدول ۶-۷-۱ نیست؛ منطقه را از نقشهٔ برف (🗺) یا منابع دیگر تعیین کنید."
                    : "این شهر در جدول ۶-۱۰-۱ نیست؛ طبق بند ۶-۱۰-۲ سرعت نزدیک\u200Cترین ایستگاه جدول را وارد کنید (نه کمتر از ۸۰ km/h).";
            if (similar != null && similar.Count > 0)
                text += " نام\u200Cهای نزدیک در جدول: " + string.Join("، ", similar) + ".";
            return text;
        }

        private ComboBox Chooser(AutoField a, List<CodeRow> rows)
        {
            // Each item keeps its CodeRow in Tag. Selecting one fills the field and passes the
            // combo box along, so it stays on the line; SetLine first detaches it from the line it
            // is on.
            var combo = new ComboBox { MinWidth = 220, FontSize = 12.5, Margin = new Thickness(8, 2, 0, 2) };
            foreach (var r in rows)
            {
                combo.Items.Add(new ComboBoxItem
                {
                    Content = "ردیف " + ChainRunner.Num(r.Row) + " — " + r.Name + (r.Province != null ? " (" + r.Province + ")" : "") + ": " + ValueText(a, r.Value),
                    Tag = r,
                });
            }
            combo.SelectionChanged += (s, e) =>
            {
                var item = combo.SelectedItem as ComboBoxItem;
                if (item != null) Fill(a, (CodeRow)item.Tag, combo);
            };
            return combo;
        }

        private string ValueText(AutoField a, int value)
        {
            // The hazard value is shown as its option text, or as an acceleration. For example, 35
            // gives "A = 0.35" when no option matches.
            if (a.Ed4Only)
                return HazardOption(value) ?? "A = " + (value / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
            if (a.Key != "SnowZone") return ChainRunner.Num(value) + " km/h";
            return "منطقهٔ " + ChainRunner.Num(value);
        }

        private void SetLine(AutoField a, string text, params UIElement[] extra)
        {
            // An element that sits on another line has to leave it first.
            foreach (var e in extra)
            {
                var parent = VisualTreeHelper.GetParent(e) as Panel;
                if (parent != null) parent.Children.Remove(e);
            }
            // An empty or null text collapses the line after clearing it.
            a.Line.Children.Clear();
            if (string.IsNullOrEmpty(text))
            {
                a.Line.Visibility = Visibility.Collapsed;
                return;
            }
            a.Line.Children.Add(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.B(Theme.Muted), MaxWidth = 640 });
            foreach (var e in extra) a.Line.Children.Add(e);
            a.Line.Visibility = Visibility.Visible;
        }

        private static bool Matches(AutoField a, string current, int value)
        {
            // Snow and hazard compare parsed option numbers. Wind parses the text after
            // NormalizeDigits, with the alternate decimal separator turned into a dot; for
            // example, "120" matches 120, and a difference below 0.01 still counts as equal.
            if (a.Key == "SnowZone") return SnowZoneOf(current) == value;
            if (a.Ed4Only) return HazardOf(current) == value;
            double d;
            return double.TryParse(PluginForm.NormalizeDigits(current ?? "").Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                && Math.Abs(d - value) < 0.01;
        }

        private string SnowOption(int zone)
        {
            ControlFormField f;
            // Returns the first option whose leading digit equals the zone, or null when the field
            // or its options are missing.
            if (!_m.Fields.TryGetValue("SnowZone", out f) || f.Options == null) return null;
            return f.Options.FirstOrDefault(o => SnowZoneOf(o) == zone);
        }

        /// <summary>The acceleration of a hazard-zone option ("A = 0.35"), in hundredths.</summary>
        private static int? HazardOf(string option)
        {
            // Reads the number after "A =", trimming a closing parenthesis. For example, "... (A =
            // 0.35)" gives 35; text without "A =" or with an unparsable number gives null.
            var text = PluginForm.NormalizeDigits(option ?? "").Replace('٫', '.');
            int at = text.IndexOf("A =", StringComparison.Ordinal);
            double a;
            if (at < 0 || !double.TryParse(text.Substring(at + 3).Trim().TrimEnd(')').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out a))
                return null;
            return (int)Math.Round(a * 100);
        }

        private string HazardOption(int value)
        {
            ControlFormField f;
            // Returns the first option whose acceleration in hundredths equals the value, or null
            // when the field or its options are missing.
            if (!_m.Fields.TryGetValue("HazardZone", out f) || f.Options == null) return null;
            return f.Options.FirstOrDefault(o => HazardOf(o) == value);
        }

        /// <summary>Whether the field still holds the value the table filled in.</summary>
        private bool FromTable(string key)
        {
            // False when the key has no auto field, was never filled, or now holds something else.
            var a = _auto.FirstOrDefault(x => x.Key == key);
            return a != null && a.Filled != null && a.Form.Text(key) == a.Filled;
        }

        public void ShowSiteNote(string text)
        {
            ((TextBlock)_siteNote.Child).Text = text ?? "";
            _siteNote.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The seismic keys that are zero or empty, in the forms on screen and in
        /// the remembered values of control folders not yet opened.</summary>
        private List<string> ZeroSeismic()
        {
            // Forms on screen report their own zeros. A built block reports from its top and more
            // forms, and an unopened block is judged from the values remembered for this model,
            // falling back to field defaults.
            var zero = new List<string>();
            foreach (var form in _forms) zero.AddRange(form.ZeroSeismic());
            var model = ModelKey();
            foreach (var block in _blocks)
            {
                if (block.Built)
                {
                    if (block.Top != null) zero.AddRange(block.Top.ZeroSeismic());
                    if (block.More != null) zero.AddRange(block.More.ZeroSeismic());
                    continue;
                }
                var fields = block.TopFields.Concat(block.MoreFields)
                    .Where(x => x != null && PluginForm.SeismicKeys.Contains(x.Key, StringComparer.OrdinalIgnoreCase)).ToList();
                if (fields.Count == 0) continue;
                Dictionary<string, object> remembered;
                // A failing store read falls back to field defaults rather than stopping the
                // check.
                try { remembered = ControlSettingsStore.Remembered(block.Manifest, model); }
                catch { remembered = new Dictionary<string, object>(); }
                foreach (var field in fields)
                {
                    object value;
                    if (remembered == null || !remembered.TryGetValue(field.Key, out value)) value = field.Default;
                    if (PluginForm.IsZeroOrEmpty(value)) zero.Add(field.Key);
                }
            }
            // The result follows the order of SeismicKeys and drops duplicates, since each seismic
            // key appears at most once.
            return PluginForm.SeismicKeys.Where(k => zero.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Opens whatever holds a seismic key and puts the focus on it.</summary>
        private bool FocusSeismic(string key)
        {
            // A form inside level two opens it, and layout is updated so IsVisible is true before
            // focusing; a form that is still not visible is skipped.
            foreach (var form in _forms)
            {
                if (form.RowOf(key) == null) continue;
                if (_level2Box != null && _level2Box.IsAncestorOf(form.Root))
                {
                    _level2Open();
                    UpdateLayout();
                }
                if (form.Root.IsVisible && form.FocusField(key)) return true;
            }
            foreach (var block in _blocks)
            {
                Expander folder;
                if (block.TopFields.Concat(block.MoreFields).Any(x => x != null && string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))
                    && _folderOf.TryGetValue(block, out folder))
                {
                    // The block's folder is opened with level three, and focus is deferred to
                    // Loaded priority because the folder builds its content in the Expanded
                    // handler. The method returns true once that is queued, even if the later
                    // focus finds no field.
                    _level3Open();
                    folder.IsExpanded = true;
                    folder.BringIntoView();
                    var target = block;
                    // The folder's fields are focused once they have been laid out.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                    {
                        if (target.Top == null || !target.Top.FocusField(key))
                            if (target.More != null) target.More.FocusField(key);
                    }));
                    return true;
                }
            }
            return false;
        }

        public string ProjectTitle => _shell.Project != null ? _shell.Project.Name : "";

        /// <summary>A field filled from a code table, with the line shown under its row.</summary>
        private class AutoField
        {
            /// <summary>
            /// Ties one table-filled key to its form, its row and the line shown under that row.
            /// The string fields hold display text, compared as text by WatchSite, FillFromCity and
            /// Undo.
            /// </summary>
            public string Key;
            public string Table;    // the table's number, used in what is said
            public Func<string, CodeMatch> Find;
            public PluginForm Form;
            public FrameworkElement Row;
            public WrapPanel Line;
            public string Filled;   // the value the field was filled with, null when not filled
            public string Before;   // the value it held before
            public string Tip;
            public bool Ed4Only;    // looked up only for the fourth edition
            public string Seen;     // the value last observed
            public bool UserSet;    // set by the engineer
        }
    }
}
