/*
 * Two WPF pages let the user pick one control for a model and then run it on its own.
 * ControlPickPage draws a tile for each registered control, grouped under workflow step headings.
 * A material radio group and a search box narrow the list, and every change rebuilds all the tiles
 * through one filter delegate. A tile click stores the choice and Paint restyles the cards; Next
 * passes that choice and the model path to the shell's ShowSingleControl. SingleControlPage hosts
 * the control's generated form, pre-filled from a values file beside the model and from beam-role
 * defaults, and sets the shell's SingleRunning flag while a run is active so its back and home
 * buttons do nothing until the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    /// <summary>
    /// A scrolling page whose tile area is thrown away and rebuilt on each filter change, so card
    /// and button state lives in fields that every rebuild clears.
    /// </summary>
    public class ControlPickPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        private readonly string _model;
        /// <summary>
        /// Kept across rebuilds: if a search hides the chosen tile, no card is highlighted, but
        /// Next still moves on with this choice.
        /// </summary>
        private ControlManifest _choice;
        /// <summary>
        /// Maps each shown manifest to its card border so Paint can restyle it. Tile fills it, and
        /// applyFilter empties it at the start of every rebuild.
        /// </summary>
        private readonly Dictionary<ControlManifest, Border> _cards = new Dictionary<ControlManifest, Border>();
        /// <summary>
        /// Pairs each tile's title, key and id text with its button. Tile adds to it, and every
        /// rebuild clears it together with _cards.
        /// </summary>
        private readonly List<Tuple<string, Button>> _tileButtons = new List<Tuple<string, Button>>();
        /// <summary>
        /// Shown only by Next when nothing is chosen. Paint hides it again, so any click on a tile
        /// or any filter change clears the message.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Theme.Hex("#B3261E")),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0)
        };

        public ControlPickPage(ShellWindow shell, string model, bool fromHome = false)
        {
            _shell = shell;
            _model = model;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var root = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
            root.Children.Add(Ui.H1("کدام کنترل؟"));
            root.Children.Add(Ui.Muted(
                "مدل: " + System.IO.Path.GetFileName(model) + ". صفحهٔ بعد فرم همان کنترل است؛ تنظیمی که آنجا انجام دهید برای اجراهای بعدی و برای پک‌ها نیز حفظ می‌شود.",
                13.5));

            // With steel turned off, the shell's SelectedIsSteel flag is forced to concrete, so
            // the radio defaults below and later pages cannot stay on steel.
            if (!AppServices.ShowSteel) _shell.SelectedIsSteel = false;
            var segments = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
            var rbAll = new RadioButton
            {
                Content = "همه کنترل‌ها", GroupName = "ctrlmat",
                Margin = new Thickness(0, 0, 14, 0), FontWeight = FontWeights.SemiBold
            };
            // Concrete is checked when steel is off or not selected, and steel is checked only
            // when both hold, so exactly one of the two starts checked. "All" never starts
            // checked.
            var rbConc = new RadioButton
            {
                Content = "🧱 سازه بتنی", GroupName = "ctrlmat",
                IsChecked = !AppServices.ShowSteel || !shell.SelectedIsSteel,
                Margin = new Thickness(0, 0, 14, 0), FontWeight = FontWeights.SemiBold
            };
            var steelLabel = new TextBlock { FontWeight = FontWeights.SemiBold };
            steelLabel.Inlines.Add(new System.Windows.Documents.Run("🏗️ سازه فولادی"));
            steelLabel.Inlines.Add(new System.Windows.Documents.Run(" (آزمایشی)")
            {
                FontWeight = FontWeights.Normal, FontSize = 11.5, Foreground = Theme.B(Theme.Warn)
            });
            var rbSteel = new RadioButton
            {
                // Experimental: the steel portal-frame tiles remain visible but only explicitly selected.
                Content = steelLabel, GroupName = "ctrlmat", IsChecked = AppServices.ShowSteel && shell.SelectedIsSteel
            };
            // The radios always exist, but they are added to the page only when steel is on. With
            // steel off, applyFilter treats concrete as shown whatever the radios hold.
            if (AppServices.ShowSteel)
            {
                segments.Children.Add(rbConc);
                segments.Children.Add(rbSteel);
                segments.Children.Add(rbAll);
                root.Children.Add(segments);
            }
            var searchBox = new TextBox
            {
                FontSize = 13.5,
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 6, 0, 6)
            };
            // The hint text follows the code profile: Canada in French or English, India in
            // English, and otherwise Persian, with example terms that depend on whether steel is
            // on.
            var searchLabel = new TextBlock
            {
                Text = CodeProfile.Current.IsCanada
                    ? (CodeProfile.Current.IsFrench
                        ? "🔎 Rechercher un contrôle (ex. : drift, PMM, SCWB, 21.11, mur, fondation, plans…)"
                        : "🔎 Search controls (e.g. drift, PMM, SCWB, 21.11, shear wall, foundation, drawings…)")
                    : CodeProfile.Current.IsIndia
                        ? "🔎 Search controls (e.g. drift, PMM, SCWB, IS 13920, IS 16700, shear wall, pile cap, BBS, DBR…)"
                        : AppServices.ShowSteel
                            ? "🔎 جستجو بین کنترل‌ها (مثلاً: دریفت، PMM، SCWB، چشمه، مهاربند، اتصالات، کف‌ستون…)"
                            : "🔎 جستجو بین کنترل‌ها (مثلاً: دریفت، PMM، SCWB، پیچش، خیز، برش چشمه، دیوار برشی…)",
                Foreground = Theme.B(Theme.Muted),
                FontSize = 12.5,
                Margin = new Thickness(0, 6, 0, 3)
            };
            var sectionsHost = new StackPanel();
            // Rebuilds every section from the current radio state and search text. Steel steps are
            // added before concrete ones, and the shared emitted set keeps each control id to its
            // first section. For example, with "all" checked, a control listed under both a steel
            // step and a concrete step appears only under the steel heading.
            Action applyFilter = () =>
            {
                string query = (searchBox.Text ?? "").Trim();
                // Example: with ShowSteel false, concreteShown is true and steelShown is false
                // whatever the radios hold. With ShowSteel true and "all" checked, both are true.
                bool concreteShown = !AppServices.ShowSteel || rbAll.IsChecked == true || rbConc.IsChecked == true;
                bool steelShown = AppServices.ShowSteel && (rbAll.IsChecked == true || rbSteel.IsChecked == true);
                sectionsHost.Children.Clear();
                _tileButtons.Clear();
                _cards.Clear();
                var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var steps = new List<ChainStep>();
                if (steelShown)
                {
                    // Booklet steps are left out of the steel list. Concrete steps are kept only
                    // when they name a pack.
                    steps.AddRange(ChainStep.SteelAll.Where(s => !s.IsBooklet));
                }
                if (concreteShown)
                {
                    steps.AddRange(ChainStep.ForMaterial(false).Where(s => !string.IsNullOrWhiteSpace(s.PackId)));
                }
                foreach (var step in steps)
                {
                    // A step whose pack manifest, pack or step list is null adds no section.
                    var manifest = shell.Settings.Pack(step.PackId);
                    if (manifest == null || manifest.Pack == null || manifest.Pack.Steps == null) continue;
                    var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var sub in manifest.Pack.Steps)
                    {
                        if (sub == null || string.IsNullOrWhiteSpace(sub.ControlId)) continue;
                        // A NotAlone control is skipped before it reaches the emitted set, so it
                        // is dropped from every section.
                        if (NotAlone.Contains(sub.ControlId)) continue;
                        // HashSet.Add returns false for an id already placed, case-insensitively,
                        // so a control shared by several packs gets one tile.
                        if (!emitted.Add(sub.ControlId)) continue;
                        ControlManifest control;
                        // Ids the registry does not know, and manifests that are themselves packs,
                        // are skipped, so only leaf controls become tiles.
                        if (!ControlRegistry.TryGetById(sub.ControlId, out control) || control == null || control.IsPack) continue;
                        // The search is a case-insensitive substring test over title, key and id.
                        // For example, "pmm" matches a title containing "PMM". An empty query
                        // keeps everything.
                        string haystack = control.Title + " " + control.Key + " " + control.Id;
                        if (query.Length > 0 &&
                            haystack.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        grid.Children.Add(Tile(control));
                    }
                    // A section whose controls were all filtered out gets neither a heading nor a
                    // grid.
                    if (grid.Children.Count == 0) continue;
                    sectionsHost.Children.Add(new TextBlock
                    {
                        Text = step.Short,
                        FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Theme.B(Theme.Muted),
                        Margin = new Thickness(0, 14, 0, 6)
                    });
                    sectionsHost.Children.Add(grid);
                }
                if (steelShown)
                {
                    // The portal-shed controls are registered but belong to no
                    // workflow section, so they would otherwise never be reachable.
                    string[] shedIds = { "eldafen.steel.sectionbuilder", "eldafen.steel.storyloader", "eldafen.steel.industrial" };
                    var shedGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 4) };
                    foreach (string shedId in shedIds)
                    {
                        ControlManifest shed;
                        // The id goes into emitted before the registry lookup. A shed tool already
                        // placed in a workflow section is not repeated here, and unlike the loop
                        // above there is no pack check.
                        if (!emitted.Add(shedId)) continue;
                        if (!ControlRegistry.TryGetById(shedId, out shed) || shed == null) continue;
                        string haystack = shed.Title + " " + shed.Key + " " + shed.Id;
                        if (query.Length > 0 && haystack.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        shedGrid.Children.Add(Tile(shed));
                    }
                    if (shedGrid.Children.Count > 0)
                    {
                        sectionsHost.Children.Add(new TextBlock
                        {
                            Text = "⚡ ابزارهای سریع فولادی و سوله/خرپا (جدید)",
                            FontSize = 12.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Theme.B(Theme.Pri),
                            Margin = new Thickness(0, 14, 0, 6)
                        });
                        sectionsHost.Children.Add(shedGrid);
                    }
                }
                // Restyles the new cards so the kept choice is highlighted again if it survived
                // the filter, and hides any error.
                Paint();
            };
            // Only Checked is handled: the radios share a group, so checking one unchecks the
            // others and fires exactly one of these handlers.
            rbAll.Checked += (a, b) => applyFilter();
            rbConc.Checked += (a, b) =>
            {
                // The material choice is stored on the shell, so the radio defaults above restore
                // it when the picker is opened again. "All" leaves the stored flag as it is.
                _shell.SelectedIsSteel = false;
                applyFilter();
            };
            rbSteel.Checked += (a, b) =>
            {
                _shell.SelectedIsSteel = true;
                applyFilter();
            };
            // Every keystroke rebuilds all the sections.
            searchBox.TextChanged += (a, b) => applyFilter();
            root.Children.Add(searchLabel);
            root.Children.Add(searchBox);
            root.Children.Add(sectionsHost);
            // The radio IsChecked values were set before these handlers were attached, so no event
            // has fired yet. This explicit call fills the initial list.
            applyFilter();
            root.Children.Add(_error);
            // Back goes to the drawing page when the picker was opened from home, and otherwise to
            // the task page for this model.
            root.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () => { if (fromHome) _shell.ShowDrawing(); else _shell.ShowTask(_model); }),
                Ui.Primary("بعدی", Next)));
            Content = root;
        }

        /// <summary>
        /// Builds one selectable card and registers it in _cards and _tileButtons. A single click
        /// selects it, and a double click selects it and calls Next.
        /// </summary>
        private UIElement Tile(ControlManifest m)
        {
            // Falls back to the key when the title is null, then removes the leading word with
            // Clean.
            var title = new TextBlock { Text = Clean(m.Title ?? m.Key), TextWrapping = TextWrapping.Wrap, FontSize = 13.5 };
            var card = Ui.Card(title, null, null);
            card.BorderThickness = new Thickness(1.5);
            card.Margin = new Thickness(0);
            card.Padding = new Thickness(12, 10, 12, 10);
            card.MinHeight = 54;
            _cards[m] = card;
            var tile = new Button
            {
                Content = card,
                Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // Gives screen readers the same cleaned text as the visible title.
            System.Windows.Automation.AutomationProperties.SetName(tile, title.Text);
            tile.Click += (a, b) => { _choice = m; Paint(); };
            tile.MouseDoubleClick += (a, b) => { _choice = m; Next(); };
            _tileButtons.Add(Tuple.Create(m.Title + " " + m.Key + " " + m.Id, tile));
            return tile;
        }

        // Manifest titles are Persian ("کنترل ایجاد / ترمیم مدل‌های سازه‌ای"); the tile
        // already sits in a section and a picker toggle, so the prefix is pure noise.
        private static string Clean(string title)
        {
            // A null title becomes empty. When the leading word and its space are present, exactly
            // those six characters are removed and the rest is trimmed again; any other title is
            // left unchanged.
            string t = (title ?? "").Trim();
            if (t.StartsWith("کنترل ", StringComparison.Ordinal)) t = t.Substring(6).Trim();
            return t;
        }

        private void Paint()
        {
            foreach (KeyValuePair<ControlManifest, Border> kv in _cards)
            {
                // Selection is decided by object identity, so the highlight follows only the same
                // manifest instance that the tile was built from.
                bool sel = ReferenceEquals(kv.Key, _choice);
                kv.Value.BorderBrush = Theme.B(sel ? Theme.Pri : Theme.Line);
                kv.Value.Background = Theme.B(sel ? Theme.PriSoft : Theme.Win);
            }
            _error.Visibility = Visibility.Collapsed;
        }

        // Surfaced in the picker (for the toggle) but never used alone: they hand their output
        // to the single control that follows, and without it the model is left half-built.
        private static readonly HashSet<string> NotAlone = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "eldafen.automodel"
        };

        private void Next()
        {
            // With nothing chosen, the page shows the error and stays; otherwise the shell takes
            // over with the chosen control and model.
            if (_choice == null) { _error.Text = "یک کنترل را انتخاب کنید."; _error.Visibility = Visibility.Visible; return; }
            _shell.ShowSingleControl(_choice, _model);
        }
    }

    /// <summary>
    /// Two rows: an auto-height header with the model pill, navigation and pre-fill notes, and a
    /// star row holding the generated control form.
    /// </summary>
    public class SingleControlPage : Grid
    {
        private readonly ControlManifest _control;
        public string Model { get; private set; }
        /// <summary>
        /// The first 12 hex characters of a new GUID. RunStarted replaces it on every run, so each
        /// run's start and end events share their own id.
        /// </summary>
        private string _runId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Null until the first run starts; a pack_end event sent before that reports zero seconds.
        /// </summary>
        private System.Diagnostics.Stopwatch _watch;

        public SingleControlPage(ShellWindow shell, ControlManifest control, string model)
        {
            _control = control;
            Model = model;
            // Remember the user's ORIGINAL model the moment a control page opens, so a run that
            // safety-copies it (run-on-model-copy) can still be turned into ONE combined package.
            ETABS.Desktop.Services.ProjectSession.SetOriginalModel(model);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var header = new StackPanel { Margin = new Thickness(30, 14, 30, 4) };
            var dock = new DockPanel();
            var status = Ui.Pill("مدل فعال: " + Path.GetFileName(model), Theme.Pri, Theme.PriSoft);
            DockPanel.SetDock(status, Dock.Left);
            dock.Children.Add(status);
            // A model given as .fdb / .f2k goes back to the file drop, not the control list.
            // Computed once here, not on every click.
            string modelExtension = (Path.GetExtension(model ?? "") ?? "").ToLowerInvariant();
            bool isSafeFile = modelExtension == ".fdb" || modelExtension == ".f2k";
            var back = Ui.Outline("→ بازگشت", () =>
            {
                // While the control is running, the shell must not be taken away: the run
                // still reports into this page.
                if (shell.SingleRunning) return;
                // The browsed .fdb / .f2k stays the working model — the file drop is where
                // it comes from; control list only when one was selected elsewhere.
                if (isSafeFile) shell.ShowDrawing();
                else shell.ShowControlPick(model, false);
            });
            // Like back, home is ignored while SingleRunning is set.
            var home = Ui.Outline("صفحه اصلی", () => { if (!shell.SingleRunning) shell.ShowDrawing(); });
            dock.Children.Add(Ui.Buttons(back, home));
            header.Children.Add(dock);
            Children.Add(header);
            var host = new ETABS.Desktop.Views.Controls.GeneratedControlView(control) { FlowDirection = FlowDirection.RightToLeft };
            // The model is fixed by this page, so the form's own file picker is hidden.
            host.HideFilePicker();
            // Pre-fill from the values stored beside the model when they exist.
            var modelValues = ModelValues(model) ?? new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            int roleBeams;
            // Must run before Prefill because it writes the beam-role keys into modelValues.
            var roleDeclared = BeamRoleDefaults(control, model, modelValues, out roleBeams);
            // Takes away the role keys that BeamRoleDefaults injected, so the note counts only
            // values read from the model. For example, if Prefill returns 7 and 2 role keys were
            // injected, the note reports 5.
            int read = host.Prefill(modelValues) - roleBeams;
            if (read > 0)
            {
                header.Children.Add(Ui.Note(
                    "✔ " + ChainRunner.Num(read) + " مقدار (مثل تراز پایه، خرپشته، تعداد طبقه و پارامترهای ۲۸۰۰) از خود این مدل خوانده شد؛ لطفاً بررسی کنید.",
                    Theme.Ok, Theme.OkSoft));
            }
            if (roleDeclared.Count > 0)
            {
                header.Children.Add(Ui.Note(
                    "✔ " + string.Join("، ", roleDeclared) + " بر اساس نقش تیرهای همین مدل پر شد (تشخیص خودکار هنگام ساخت مدل). می‌توانید آن را تغییر دهید یا از نقشه انتخاب کنید؛ کادر خالی هنگام اجرا از خود مدل تشخیص داده می‌شود و «-» به معنای هیچ‌کدام است.",
                    Theme.Ok, Theme.OkSoft));
            }
            // Marks the shell busy, starts a fresh run id and stopwatch, then logs the start
            // event.
            host.RunStarted += () =>
            {
                shell.SingleRunning = true;
                PlanPickWindow.CloseHiddenEtabs();
                _runId = Guid.NewGuid().ToString("N").Substring(0, 12);
                _watch = System.Diagnostics.Stopwatch.StartNew();
                AppServices.Usage.Track(Event("pack_start"));
            };
            // Clears the busy flag whatever the outcome. A null result counts as a failure, and
            // PlanGate is told only about runs that finished Ok.
            host.RunFinished += r =>
            {
                shell.SingleRunning = false;
                AppServices.Usage.Track(Event("pack_end", r));
                if (r != null && r.Ok)
                {
                    PlanGate.Completed("control", null, "control", PackSettingsLayout.Short(_control.Id), _runId, null);
                }
            };
            Grid.SetRow(host, 1);
            Children.Add(host);
        }

        /// <summary>
        /// Each row gives the form field key, the key of the auto-detected value in the model
        /// values, and the Persian label used in the header note.
        /// </summary>
        private static readonly string[][] RoleKeys = new[]
        {
            new[] { "PerimeterBeamLabels", "AutoPerimeterBeamLabels", "تیرهای پیرامونی" },
            new[] { "ExcludedBeamLabels", "AutoExcludedBeamLabels", "تیرهای کنارگذاشتنی" },
            new[] { "IgnoredBeamLabels", "AutoIgnoredBeamLabels", "تیرهای مستثنا" },
            new[] { "EquilibriumBeams", "AutoEquilibriumBeams", "تیرهای پیچش تعادلی" },
        };

        /// <summary>
        /// For each role whose key is a field on this control's form, the auto-detected value, or
        /// an empty string, is copied into values under the form key. This replaces any value
        /// already stored under that key, except where the user saved a non-empty value for this
        /// same model. Assigned counts the keys written, and only non-empty values add a label. For
        /// example, perimeter "B1,B2" plus a missing excluded value gives assigned 2 and one label.
        /// </summary>
        private static List<string> BeamRoleDefaults(ControlManifest control, string model,
            System.Collections.Generic.Dictionary<string, object> values, out int assigned)
        {
            var declared = new List<string>();
            assigned = 0;
            if (control == null || control.Form == null) return declared;
            var settings = ControlSettingsStore.Load(control.Id);
            object recorded;
            // Saved settings apply only when their recorded model key equals this model's key,
            // compared case-insensitively.
            bool sameModel = settings.TryGetValue("_ModelKey", out recorded)
                && string.Equals(Convert.ToString(recorded), ControlSettingsStore.ModelKey(model), StringComparison.OrdinalIgnoreCase);
            foreach (string[] role in RoleKeys)
            {
                bool columnControl = control.Form.Any(f => f != null && string.Equals(f.Key, role[0], StringComparison.OrdinalIgnoreCase));
                if (!columnControl) continue;
                // A non-empty value the user saved for this same model wins.
                object recordedValue;
                if (sameModel && settings.TryGetValue(role[0], out recordedValue)
                    && !string.IsNullOrWhiteSpace(Convert.ToString(recordedValue)))
                {
                    continue;
                }
                object b;
                string resulting = values.TryGetValue(role[1], out b) && b != null ? Convert.ToString(b) : "";
                values[role[0]] = resulting;
                assigned++;
                // Empty is not a datum: it tells the user that the column control detects
                // this group from the model, so nothing may count it.
                if (resulting.Length > 0) declared.Add(role[2]);
            }
            return declared;
        }

        /// <summary>
        /// Reads _pack_values.json from the model's folder as a string-to-object dictionary. A
        /// missing file or any read or parse error returns null.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> ModelValues(string model)
        {
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(model) ?? "", "_pack_values.json");
                if (!File.Exists(path)) return null;
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            }
            catch { return null; }
        }

        // A single control is its own run.
        private UsageEvent Event(string kind, PluginRunResult result = null)
        {
            // Every event from this page is tagged as a single-mode run of pack "control", with
            // the control's short id and the current run id.
            var ev = new UsageEvent { Kind = kind, Pack = "control", Control = PackSettingsLayout.Short(_control.Id), RunId = _runId, Mode = "single" };
            if (kind == "pack_end")
            {
                // The seconds are whole seconds, truncated. For example, a result that is Ok but
                // not Passed gives Success true, AllPassed false and no error code.
                ev.Seconds = _watch == null ? 0 : (int)_watch.Elapsed.TotalSeconds;
                ev.Success = result != null && result.Ok;
                ev.AllPassed = result != null && result.Ok && result.Passed;
                if (result == null || !result.Ok) ev.ErrorCode = "step_failed";
            }
            return ev;
        }
    }
}
