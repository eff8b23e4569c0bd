/*
 * Builds the start page, where the user chooses what to work from: an ETABS or SAFE model, an
 * AutoCAD drawing (picked, dropped, or exported from the visual plan designer), a saved .epp
 * project, or the parametric industrial track. The constructor stacks the cards into one column,
 * then restores the drawing or model remembered by the shell window. A drawing goes through
 * Choose, which records it, shows it as chosen, enables the continue button and starts a
 * background check whose late results are dropped by a counter. Next then reuses or replaces the
 * shell's ProjectState and opens settings. A model goes through SelectOwnModel, and every model
 * action shares it through EnsureSelectedModel, which asks for a file only when none is remembered
 * and validates it with OwnModelProblem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BraroVel.App.Services;
using Microsoft.Win32;

namespace BraroVel.App.Views
{
    /// <summary>
    /// A vertically scrolling page whose whole content is the single column _col filled in the
    /// constructor.
    /// </summary>
    public class DrawingPage : ScrollViewer
    {
        /// <summary>
        /// Host window: this page reads and writes its SelectedIsSteel, Project and LastOwnModel,
        /// and navigates away through its Show* methods.
        /// </summary>
        private readonly ShellWindow _shell;
        /// <summary>
        /// The one column holding every card, capped at 900 wide and pinned to the left so wide
        /// windows do not stretch the cards.
        /// </summary>
        private readonly StackPanel _col = new StackPanel { Margin = new Thickness(32, 22, 32, 28), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Slot inside the AutoCAD card; Choose replaces its content with the chosen-drawing card
        /// and the slot that receives the drawing check.
        /// </summary>
        private readonly ContentControl _chosen = new ContentControl();
        /// <summary>
        /// Continue button for the drawing path; collapsed and disabled until Choose runs.
        /// </summary>
        private readonly Button _next;

        /// <summary>
        /// The single-control button in the model card. Its caption follows the track and switches
        /// to a foundation-plan caption when the selected model is a SAFE file. It is null until
        /// OwnModelCard has run, so every writer checks it first.
        /// </summary>
        private Button _bCtrl;
        /// <summary>
        /// Slot in the model card that SelectOwnModel fills with the selected-model card.
        /// </summary>
        private ContentControl _chosenModel = new ContentControl();

        // ---- Concrete / steel / industrial track selector ----
        private Border _concreteTab, _steelTab;
        /// <summary>
        /// One-line description of the active track under the tabs; it exists only after
        /// MaterialSwitcher has run, so PaintMaterialTabs checks it for null.
        /// </summary>
        private TextBlock _modeHint;
        /// <summary>
        /// The grid holding the model and drawing cards, kept so PaintMaterialTabs can hide it for
        /// the industrial track.
        /// </summary>
        private UIElement _twoCols;

        // ---- Feature 3: Steel Industrial Hall & Truss track ----
        private Border _industrialTab;
        /// <summary>
        /// Action panel of the industrial track; shown instead of _twoCols while that track is
        /// active.
        /// </summary>
        private UIElement _industrialPanel;
        /// <summary>
        /// Set by the tab clicks; together with the shell's SelectedIsSteel it decides which of the
        /// three tabs is active, and it takes priority over the steel flag.
        /// </summary>
        private bool _isIndustrial;

        /// <summary>
        /// Path of the chosen drawing, read by Next.
        /// </summary>
        private string _drawing;
        /// <summary>
        /// Path of the model shared by every model action; also written to the shell as
        /// LastOwnModel.
        /// </summary>
        private string _selectedModel;
        /// <summary>
        /// True when the chosen drawing is the bundled sample; Next uses it for the project name
        /// and the project's IsSample flag.
        /// </summary>
        private bool _sample;
        /// <summary>
        /// Incremented for each drawing check so a result from an earlier drawing can recognise
        /// that it is stale and be ignored.
        /// </summary>
        private int _checkId;

        /// <summary>
        /// Cards are added in display order: optional warning, resume card, heading, ETABS switch,
        /// the two side-by-side cards, the industrial panel, the first-time card and the
        /// project-file card. Restoring the previous drawing or model happens last, because it
        /// writes into slots that the cards create.
        /// </summary>
        public DrawingPage(ShellWindow shell)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            // The warning is only added on top of the page; the rest of the page is still built
            // below it.
            if (CodeProfile.Current.IsCanada && !CodeProfile.ControlsReady)
            {
                _col.Children.Add(Ui.Note(
                    "Canadian checks are not ready yet.\n\nThis mode (English · Canada) keeps its settings, projects and runs separate from the Iranian mode. The NBC / CSA checks will appear here as soon as they are installed.\n\nTo work with the Iranian codes, choose “فارسی · ایران” from the language button at the top of the window.",
                    Theme.Warn, Theme.WarnSoft));
            }

            // LatestUnfinished can return null, in which case no resume card is shown.
            ProjectState latest = ProjectState.LatestUnfinished();
            if (latest != null) _col.Children.Add(ResumeCard(latest));

            // Page heading, followed by a reassurance that the user's original file is never
            // modified.
            _col.Children.Add(Ui.H1("شروع کار با brarovel"));
            _col.Children.Add(Ui.Muted("فایل اصلی شما هیچ تغییری نمی\u200cکند؛ همهٔ کنترل\u200cها، بهینه\u200cسازی و نقشه\u200cها روی کپی امن انجام می\u200cشود.", 13.2));

            // The page always opens on the concrete track.
            _shell.SelectedIsSteel = false;

            // The hidden-ETABS switch sits at the top, aligned to the right.
            _col.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { HideEtabsToggleChip() }
            });

            // The continue button has to exist before AutoCadCard runs (below), because that card
            // places this same button inside itself.
            _next = Ui.Primary("ادامه به تنظیمات و ساخت مدل ←", Next);
            _next.IsEnabled = false;
            _next.Visibility = Visibility.Collapsed;

            // Two side-by-side cards: an existing model, or an AutoCAD drawing.
            Grid twoCols = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Three columns: two equal star columns for the cards with a fixed 14-unit gutter
            // between them; the cards go in columns 0 and 2.
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Built before the AutoCAD card; OwnModelCard is where _bCtrl gets assigned.
            UIElement leftCard = OwnModelCard();
            UIElement rightCard = AutoCadCard();
            Grid.SetColumn(leftCard, 0);
            Grid.SetColumn(rightCard, 2);
            twoCols.Children.Add(leftCard);
            twoCols.Children.Add(rightCard);
            _twoCols = twoCols;   // hidden when the industrial track is selected
            _col.Children.Add(twoCols);

            // Third, opt-in track. Building this panel is cheap; it is only SHOWN when the
            // user picks the industrial tab. No plugin is loaded until they press a button.
            _industrialPanel = IndustrialActionPanel();
            // Starts collapsed because the page always opens on the concrete track.
            _industrialPanel.Visibility = Visibility.Collapsed;
            _col.Children.Add(_industrialPanel);

            _col.Children.Add(FirstTimeCard());
            _col.Children.Add(ProjectFileCard());

            // The column becomes the scroll viewer's content only after every card has been added
            // to it.
            Content = _col;
            // A project that already carries a drawing but has not run any step comes back
            // showing that drawing as chosen.
            if (shell.Project != null && File.Exists(shell.Project.Drawing ?? "") && shell.Project.Done.Count == 0)
                Choose(shell.Project.Drawing, shell.Project.IsSample);

            // The model opened last time is still there to be worked on again.
            if (!string.IsNullOrWhiteSpace(shell.LastOwnModel) && File.Exists(shell.LastOwnModel))
                SelectOwnModel(shell.LastOwnModel, false);
        }

        // Concrete / Steel-structural tab selector (right card)
        private UIElement MaterialSwitcher()
        {
            // Builds the three-tab segmented selector with an ETABS switch to its right and the
            // hint line below. PaintMaterialTabs is called at the end so the tabs and hint match
            // the current track from the start.
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 14, 0, 14) };
            StackPanel inner = new StackPanel { Orientation = Orientation.Horizontal };
            // The last two arguments are isSteel and isIndustrial. The industrial tab passes
            // isSteel true, so choosing it also moves the shell onto the steel track.
            _concreteTab = MakeSegTab("🏢 سازه بتنی (مبحث ۹ و ۲۸۰۰)", null, Theme.Pri, false, false);
            _steelTab = MakeSegTab("🏗️ سازه فولادی ساختمانی", "آزمایشی", Theme.Warn, true, false);
            _industrialTab = MakeSegTab("🏭 سوله و خرپا (صنعتی)", "جدید", Theme.Ok, true, true);
            inner.Children.Add(_concreteTab);
            inner.Children.Add(_steelTab);
            inner.Children.Add(_industrialTab);
            Border seg = new Border
            {
                Background = Theme.B(Theme.Hex("#E9EEF3")),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = inner
            };

            // Three columns: the tab strip sized to content on the left, a star spacer, and the
            // ETABS chip sized to content on the right.
            Grid stage = new Grid();
            stage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(seg, 0);
            stage.Children.Add(seg);
            // Each call builds its own chip, initialised from ProgramPaths.HideEtabs as it stands
            // at that moment.
            Border etabsChip = HideEtabsToggleChip();
            etabsChip.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(etabsChip, 2);
            stage.Children.Add(etabsChip);
            sp.Children.Add(stage);

            // Left empty here; PaintMaterialTabs fills it in once the tabs and this field are
            // assigned.
            _modeHint = Ui.Muted("", 12.6);
            _modeHint.Margin = new Thickness(2, 7, 2, 0);
            sp.Children.Add(_modeHint);

            PaintMaterialTabs();
            return sp;
        }

        // A pill with a checkbox that switches running ETABS hidden in the background on or
        // off; the choice is saved through ProgramPaths.SaveHideEtabs.
        private Border HideEtabsToggleChip()
        {
            // The checkbox starts from the saved setting, so the pill reflects the stored choice
            // when the page opens.
            CheckBox chk = new CheckBox
            {
                IsChecked = ProgramPaths.HideEtabs,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand
            };

            TextBlock title = new TextBlock
            {
                Text = "اجرای پنهان ایتبس",
                FontSize = 12.4,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Theme.Ink),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Small grey badge beside the title noting that shear-wall files are excluded from the
            // hidden mode.
            Border scope = new Border
            {
                Background = Theme.B(Theme.Hex("#F3F4F6")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "جز دیوار برشی", FontSize = 11.0, Foreground = Theme.B(Theme.Muted) }
            };

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(chk);
            row.Children.Add(title);
            row.Children.Add(scope);

            Border chip = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "با فعال کردن این گزینه، فایل\u200cهای ایتبس در پس\u200cزمینه (پنهان) اجرا می\u200cشوند. فایل\u200cهای دیوار برشی در هیچ حالتی پنهان نمی\u200cشوند.",
                Child = row
            };

            // Recolours the pill and its title from the checkbox state: the primary colours when
            // on, the plain window and line colours when off.
            Action paint = () =>
            {
                bool on = chk.IsChecked == true;
                chip.Background = Theme.B(on ? Theme.PriSoft : Theme.Win);
                chip.BorderBrush = Theme.B(on ? Theme.Pri : Theme.Line);
                title.Foreground = Theme.B(on ? Theme.Pri : Theme.Ink);
            };
            // Run once before any event is wired, so the first appearance already matches the
            // saved value.
            paint();

            // Every change is saved right away, including changes caused by the pill click below,
            // because setting IsChecked raises these same events.
            chk.Checked += (_, __) => { ProgramPaths.SaveHideEtabs(true); paint(); };
            chk.Unchecked += (_, __) => { ProgramPaths.SaveHideEtabs(false); paint(); };
            chip.MouseLeftButtonUp += (_, e) =>
            {
                // The checkbox toggles itself; only a click on the empty part of the pill
                // needs the manual flip.
                if (e.OriginalSource == chk) return;
                // Setting IsChecked raises Checked or Unchecked, which saves the choice and
                // repaints the pill.
                chk.IsChecked = chk.IsChecked != true;
            };
            return chip;
        }

        /// <summary>
        /// One tab of the segmented selector. When badgeText is not blank, it is appended in
        /// parentheses as a smaller, normal-weight Run in badgeColor. Clicking the tab switches the
        /// track that the flags passed in describe.
        /// </summary>
        private Border MakeSegTab(string title, string badgeText, Color badgeColor, bool isSteel, bool isIndustrial)
        {
            TextBlock core = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 13.2, VerticalAlignment = VerticalAlignment.Center };
            core.Inlines.Add(new Run(title));
            if (!string.IsNullOrWhiteSpace(badgeText))
            {
                core.Inlines.Add(new Run("  (" + badgeText + ")") { FontWeight = FontWeights.Normal, FontSize = 11.2, Foreground = Theme.B(badgeColor) });
            }

            Border b = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(2, 0, 2, 0),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = core
            };
            // Sets both flags before repainting, because PaintMaterialTabs reads _isIndustrial and
            // the shell's SelectedIsSteel together.
            b.MouseLeftButtonDown += (s, e) =>
            {
                _isIndustrial = isIndustrial;
                _shell.SelectedIsSteel = isSteel;
                PaintMaterialTabs();
                // The caption is left alone for the industrial tab, and when a SAFE model is
                // selected its foundation caption is kept. IsSafeModel(null) is false, so with no
                // model selected the caption still follows the track.
                if (!isIndustrial && _bCtrl != null && !IsSafeModel(_selectedModel))
                    _bCtrl.Content = isSteel ? "🎛️ ۱۸ کنترل تکی فولادی" : "🎛️ ۲۳ کنترل تکی";
                _shell.PaintSide(0);
            };
            return b;
        }

        // The third track's own action panel — every button opens its plugin by id.
        private UIElement IndustrialActionPanel()
        {
            // Intro text, one large button for the full parametric hall/truss workflow, and a
            // two-column row of smaller steel tools; each button passes its plugin id to
            // OpenPluginById.
            StackPanel sp = new StackPanel();
            sp.Children.Add(Ui.H2("🏭 طراحی و کنترل سوله و خرپا (در ETABS)"));
            sp.Children.Add(Ui.Muted(
                "ورودی سوله و خرپا به\u200cصورت پارامتریک (دهانه، طول، ارتفاع، شیب، باد/مکش، برف نامتقارن و جرثقیل) است و نیازی به نقشهٔ اتوکد ندارد. برنامه مدل کامل را در ETABS می\u200cسازد، تحلیل و بهینه\u200cسازی می\u200cکند، صفحه پلیت\u200cها را طراحی کرده و ۴ شیت نقشه اجرایی + مدل ۳بعدی صادر می\u200cکند.",
                12.8));
            sp.Children.Add(new Border { Height = 12 });

            // Stretched, taller and in a larger font, so it reads as the primary action of this
            // track.
            Button big = Ui.Primary("🏭 شروع طراحی پارامتریک سوله و خرپا (مدل\u200cسازی + تحلیل + صفحه پلیت + نقشه اجرایی)", () => OpenPluginById("eldafen.steel.industrial"));
            big.HorizontalAlignment = HorizontalAlignment.Stretch;
            big.MinHeight = 46;
            big.FontSize = 14.5;
            sp.Children.Add(big);

            // Same layout as the other button rows: two star columns with a 10-unit gutter, using
            // columns 0 and 2.
            Grid row2 = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Button sectionB = Ui.Outline("🔩 سازنده مقطع مرکب / تقویتی (بدون Section Designer)", () => OpenPluginById("eldafen.steel.sectionbuilder"));
            sectionB.HorizontalAlignment = HorizontalAlignment.Stretch;
            sectionB.MinHeight = 38;
            Button loaderB = Ui.Outline("⚖️ بارگذاری سریع طبقات روی مدل باز ETABS", () => OpenPluginById("eldafen.steel.storyloader"));
            loaderB.HorizontalAlignment = HorizontalAlignment.Stretch;
            loaderB.MinHeight = 38;
            Grid.SetColumn(sectionB, 0);
            Grid.SetColumn(loaderB, 2);
            row2.Children.Add(sectionB);
            row2.Children.Add(loaderB);
            sp.Children.Add(row2);

            Border card = Ui.Card(sp, Theme.Win, Theme.Hex("#A8D5B5"));
            card.Margin = new Thickness(0, 0, 0, 12);
            return card;
        }

        // Route one track-specific action through the same registry as every other run.
        private void OpenPluginById(string pluginId)
        {
            // The registry is reloaded before each lookup, so plugins placed in the folder after
            // start-up are found.
            ETABS.Desktop.Platform.ControlRegistry.Reload();
            if (ETABS.Desktop.Platform.ControlRegistry.TryGetById(pluginId, out ETABS.Desktop.Platform.ControlManifest ctrl) && ctrl != null)
            {
                _shell.SelectedIsSteel = true;   // these tools live on the steel track
                // The model handed over is the shared selection when that file still exists.
                // Otherwise it is the bundled steel template, then the bundled sample, and an
                // empty string when neither file is present.
                string model = _selectedModel;
                if (string.IsNullOrWhiteSpace(model) || !File.Exists(model))
                {
                    // Fall back to the bundled steel template so standalone tools remain usable.
                    string tplBase = AppDomain.CurrentDomain.BaseDirectory;
                    string tpl = Path.Combine(tplBase, "Template", "brarovel-steel-template.EDB");
                    string sample = Path.Combine(tplBase, "Samples", "brarovel-sample-model.EDB");
                    model = File.Exists(tpl) ? tpl : (File.Exists(sample) ? sample : "");
                }
                _shell.ShowSingleControl(ctrl, model);
                return;
            }
            // Reached only when the id is not registered or resolves to a null manifest.
            Ui.Say(_shell, "پلاگین «" + pluginId + "» در پوشه Plugins یافت نشد.");
        }

        private void PaintMaterialTabs()
        {
            // Exactly one tab is styled active: industrial whenever _isIndustrial is set,
            // otherwise steel or concrete by the shell flag. The hint text follows the same
            // three-way choice.
            bool steel = _shell.SelectedIsSteel;
            StyleSegTab(_concreteTab, !_isIndustrial && !steel);
            StyleSegTab(_steelTab, !_isIndustrial && steel);
            StyleSegTab(_industrialTab, _isIndustrial);
            if (_modeHint != null)
            {
                if (_isIndustrial)
                    _modeHint.Text = "ساخت پارامتریک سوله ورق\u200cتیر Tapered و خرپا با باد و برف نامتقارن، جرثقیل، صفحه پلیت و ۴ شیت نقشه اجرایی.";
                else if (steel)
                    _modeHint.Text = "مدل\u200cسازی، ۱۸ کنترل مبحث ۱۰، اتصالات، نقشه ۲بعدی و مدل سه\u200cبعدی DWG + ابزارهای سریع.";
                else
                    _modeHint.Text = "مدل\u200cسازی، ۲۳ کنترل مبحث ۹ و ۲۸۰۰، دیوار برشی، بهینه\u200cسازی دلتا، پی و نقشه\u200cهای بتنی.";
            }

            // The industrial track swaps the two file cards for its own panel; the other two
            // tracks show the cards.
            if (_twoCols != null)
                _twoCols.Visibility = _isIndustrial ? Visibility.Collapsed : Visibility.Visible;
            if (_industrialPanel != null)
                _industrialPanel.Visibility = _isIndustrial ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void StyleSegTab(Border tab, bool active)
        {
            // Tabs exist only after MaterialSwitcher has run, so a null tab is skipped rather than
            // styled.
            if (tab == null) return;
            tab.Background = active ? Theme.B(Theme.Win) : Brushes.Transparent;
            tab.BorderBrush = active ? Theme.B(Theme.Line) : Brushes.Transparent;
            // Only the text colour and weight of a TextBlock child change; any other child is left
            // unstyled.
            TextBlock core = tab.Child as TextBlock;
            if (core != null)
            {
                core.Foreground = Theme.B(active ? Theme.Pri : Theme.Muted);
                core.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
        }

        private UIElement AutoCadCard()
        {
            // Card layout from top to bottom: heading, hint, drop zone, visual-designer button,
            // chosen-drawing slot and continue button.
            StackPanel sp = new StackPanel();
            sp.Children.Add(Ui.H2("نقشهٔ اتوکد دارم (.dwg / .dxf)"));
            sp.Children.Add(Ui.Muted("فایل اتوکد روی لایه\u200cهای S- را بدهید تا برنامه خودش مدل ایتبس بسازد و کنترل\u200cها را خودکار انجام دهد.", 12.6));
            sp.Children.Add(new Border { Height = 8 });
            sp.Children.Add(DropZone());
            Button visualDesignBtn = Ui.Primary("🎨 طراحی گرافیکی پلان (بدون نیاز به اتوکد)", OpenVisualDesigner);
            visualDesignBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            visualDesignBtn.Margin = new Thickness(0, 0, 0, 8);
            sp.Children.Add(visualDesignBtn);
            // _chosen and _next are fields placed into this card, so Choose can update them later
            // without any reference to the card itself.
            sp.Children.Add(_chosen);
            _next.Margin = new Thickness(0, 6, 0, 0);
            _next.HorizontalAlignment = HorizontalAlignment.Stretch;
            sp.Children.Add(_next);

            Border card = Ui.Card(sp, Theme.Win, Theme.Hex("#A8D5B5"));
            card.Margin = new Thickness(0, 0, 0, 0);
            return card;
        }

        private void OpenVisualDesigner()
        {
            // Opened modally, owned by the shell so it stays in front of the main window.
            VisualPlanDesignerWindow win = new VisualPlanDesignerWindow { Owner = _shell };
            bool? result = win.ShowDialog();
            // Only a confirmed dialog with a non-blank export path that exists on disk counts; the
            // result is handled like a user-picked drawing (sample false).
            if (result == true && !string.IsNullOrWhiteSpace(win.ExportedDxfPath) && File.Exists(win.ExportedDxfPath))
            {
                Choose(win.ExportedDxfPath, false);
            }
        }

        private UIElement DropZone()
        {
            // The drop area: a caption plus a picker button inside a dashed border that accepts
            // file drops.
            StackPanel inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new TextBlock
            {
                Text = "نقشهٔ اتوکد (.dwg / .dxf) را اینجا بکشید",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            Button pick = Ui.Outline("انتخاب نقشهٔ اتوکد…", Pick);
            pick.HorizontalAlignment = HorizontalAlignment.Center;
            pick.Margin = new Thickness(0, 8, 0, 0);
            inner.Children.Add(pick);

            Border b = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 16, 14, 16),
                Margin = new Thickness(0, 0, 0, 8),
                Background = Brushes.Transparent,
                AllowDrop = true,
                Child = inner
            };
            // The tiled checker brush from DashBrush gives the border its dashed look.
            b.BorderBrush = DashBrush();
            b.BorderThickness = new Thickness(1.5);
            b.DragOver += (s, e) =>
            {
                // The cursor shows Copy when the drag holds a drawing or a project package, and no
                // drop otherwise.
                e.Effects = DroppedFile(e) != null || DroppedProject(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            b.Drop += (s, e) =>
            {
                // A project package dropped here opens the project, not an empty model.
                string proj = DroppedProject(e);
                // A package takes priority: if the drop holds both an .epp and a drawing, only the
                // project is opened.
                if (proj != null) { _shell.OpenProjectFile(proj); return; }
                string file = DroppedFile(e);
                // Files with other extensions are ignored silently.
                if (file != null) Choose(file, false);
            };
            return b;
        }

        private static string DroppedProject(DragEventArgs e)
        {
            // Returns the first .epp path in a file drop, matched case-insensitively, or null when
            // the drag holds no files or no package.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            return files?.FirstOrDefault(f => f.EndsWith(".epp", StringComparison.OrdinalIgnoreCase));
        }

        // A saved project package is opened here. The card also accepts a drop of the .epp itself.
        private UIElement ProjectFileCard()
        {
            // A text column and a button column sized to content; both the grid and the card
            // accept drops.
            Grid g = new Grid { AllowDrop = true };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel words = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            words.Children.Add(Ui.H2("فایل پروژهٔ brarovel دارم (پسوند epp)"));
            words.Children.Add(Ui.Muted("پروژه\u200cای که قبلاً ذخیره کرده\u200cاید یا پشتیبانی برایتان فرستاده است، با همهٔ تنظیمات و نقشه باز می\u200cشود. می\u200cتوانید فایل را به اینجا هم بکشید.", 13.5));
            g.Children.Add(words);

            Button pick = Ui.Outline("باز کردن فایل پروژه…", () => ProjectFileUi.Pick(_shell));
            pick.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(pick, 1);
            g.Children.Add(pick);

            Border card = Ui.Card(g);
            card.AllowDrop = true;
            // Only a project package shows the Copy cursor here; drawings are not accepted by this
            // card.
            card.DragOver += (o, e) =>
            {
                e.Effects = DroppedProject(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            // Drops without an .epp do nothing.
            card.Drop += (o, e) =>
            {
                string proj = DroppedProject(e);
                if (proj != null) _shell.OpenProjectFile(proj);
            };
            return card;
        }

        private static Brush DashBrush()
        {
            // A 12×12 tile with two 6×6 squares on the diagonal, one filled with the line colour
            // and one transparent, so the repeated tiles alternate into a dashed border.
            DrawingBrush b = new DrawingBrush(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Theme.B(Theme.Line), null, new RectangleGeometry(new Rect(0, 0, 6, 6))),
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(6, 6, 6, 6)))
                }
            });
            // Absolute units keep each tile 12 device-independent pixels wide whatever the size of
            // the border.
            b.TileMode = TileMode.Tile;
            b.Viewport = new Rect(0, 0, 12, 12);
            b.ViewportUnits = BrushMappingMode.Absolute;
            // Frozen, so the brush is immutable once it is handed out.
            b.Freeze();
            return b;
        }

        private static string DroppedFile(DragEventArgs e)
        {
            // Returns the first .dwg or .dxf path in a file drop, case-insensitive, or null when
            // there is none.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return null;
            return files.FirstOrDefault(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                                          || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase));
        }

        private void Pick()
        {
            // The filter allows only .dwg and .dxf files.
            OpenFileDialog dlg = new OpenFileDialog { Filter = "نقشهٔ اتوکد (*.dwg;*.dxf)|*.dwg;*.dxf", Title = "نقشهٔ سازه" };
            bool? ok = dlg.ShowDialog(_shell);
            // A cancelled dialog changes nothing; a picked file is never treated as the sample.
            if (ok == true) Choose(dlg.FileName, false);
        }

        /// <summary>
        /// Records the drawing, replaces the chosen slot with a confirmation card and an empty
        /// check slot, reveals the continue button and starts the background check. It is reached
        /// from picking, dropping, the visual designer, the sample, or the constructor restoring a
        /// project.
        /// </summary>
        private void Choose(string file, bool sample)
        {
            // These two fields are what Next reads later; nothing is validated here beyond what
            // the callers already checked.
            _drawing = file;
            _sample = sample;

            // Text and the "change" button share one grid cell; the button is right-aligned over
            // the text rather than placed in a column of its own.
            Grid g = new Grid();
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = "✔  " + Path.GetFileName(file), FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.RightToLeft });
            text.Children.Add(Ui.Muted(sample ? "نقشهٔ نمونهٔ برنامه: یک ساختمان کامل با ستون، دیوار، تیر و سقف." : "نقشه انتخاب شد.", 12.5));
            g.Children.Add(text);
            // "Change" reopens the same picker, so a new choice simply goes through Choose again.
            Button change = Ui.Outline("تغییر", Pick);
            change.HorizontalAlignment = HorizontalAlignment.Right;
            change.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(change);

            StackPanel stack = new StackPanel();
            stack.Children.Add(Ui.Card(g, Theme.OkSoft, Theme.Hex("#A8D5B5")));
            // Empty placeholder for the drawing check; StartCheck writes its progress text and
            // then its result into it.
            ContentControl slot = new ContentControl();
            stack.Children.Add(slot);
            _chosen.Content = stack;

            // The continue button becomes usable right away, before the check finishes.
            _next.IsEnabled = true;
            _next.Visibility = Visibility.Visible;
            ScrollToTop();
            // Called last so the check result lands in the slot that this call just installed.
            StartCheck(file, slot);
        }

        // The drawing is read in the background. The "continue" button stays available
        // throughout so the user is never stuck waiting.
        private void StartCheck(string file, ContentControl host)
        {
            // The id captured here is compared with _checkId when the result arrives; choosing
            // another drawing first raises the counter, so the older result is ignored.
            int id = ++_checkId;
            // Only .dwg files get the AutoCAD wording in the progress text; .dxf files get the
            // plain reading text.
            bool autocad = file.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
            host.Content = new TextBlock
            {
                Text = autocad ? "در حال خواندن نقشه با اتوکد… (می\u200cتوانید ادامه دهید)" : "در حال خواندن نقشه…",
                Foreground = Theme.B(Theme.Muted), FontSize = 12.5, Margin = new Thickness(4, 0, 4, 12)
            };

            // The continuation runs off the UI thread, so all UI work is posted back through the
            // dispatcher.
            DrawingCheckRunner.RunAsync(file).ContinueWith(t =>
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (id != _checkId) return;   // a newer file was chosen meanwhile
                    // A faulted or cancelled task counts as no result, and so does an empty array;
                    // in both cases the slot is cleared instead of showing a card.
                    string[] lines = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    host.Content = (lines == null || lines.Length == 0) ? null : CheckCard(lines);
                })));
        }

        // Summarises the drawing check: the first line is the verdict, the rest are warnings.
        private static UIElement CheckCard(string[] lines)
        {
            // Needs at least one line, which StartCheck guarantees. A first line starting with ✖
            // marks a failure; anything else is taken as a success verdict.
            bool error = lines[0].StartsWith("✖");
            // Warnings are every line after the first, with leading ⚠ marks and spaces removed;
            // for example {"✖ bad", "⚠ a"} gives error true and warnings ["a"].
            List<string> warnings = lines.Skip(1).Select(l => l.TrimStart('⚠', ' ')).ToList();

            StackPanel content = new StackPanel();
            // On failure the verdict is shown without its ✖. On success the ready suffix and the
            // green colour are added only when there are no warnings.
            if (error)
                content.Children.Add(new TextBlock { Text = lines[0].TrimStart('✖', ' '), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            else
                content.Children.Add(new TextBlock
                {
                    Text = lines[0] + (warnings.Count == 0 ? " — ✓ آماده" : ""),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.B(warnings.Count == 0 ? Theme.Ok : Theme.Ink)
                });

            // At most five warnings are listed.
            foreach (string w in warnings.Take(5))
                content.Children.Add(new TextBlock
                {
                    Text = "⚠  " + w,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            // With 8 warnings, five are shown followed by a note about the 3 others. With 1 to 5
            // warnings and no error, a note explains that the user can fix the drawing or
            // continue.
            if (warnings.Count > 5)
                content.Children.Add(Ui.Muted("و " + (warnings.Count - 5) + " مورد دیگر — همه در گزارشِ «ساخت مدل» هم می\u200cآیند.", 12.5));
            else if (warnings.Count > 0 && !error)
                content.Children.Add(Ui.Muted("می\u200cتوانید همین حالا نقشه را اصلاح کنید و دوباره انتخابش کنید، یا ادامه دهید؛ این موارد در گزارشِ «ساخت مدل» هم می\u200cآیند.", 12.5));

            // The card is green only for a success with no warnings; otherwise it uses the warning
            // colours.
            bool ok = !error && warnings.Count == 0;
            return Ui.Card(content, ok ? Theme.OkSoft : Theme.WarnSoft, ok ? Theme.Hex("#A8D5B5") : Theme.Hex("#EAD9A6"));
        }

        // Three quick steps that show a first-time user how the program works.
        private static UIElement HowItWorksStrip()
        {
            // The loop adds a 10-unit gutter before every column except the first, giving
            // star,10,star,10,star; the step cards then go in columns 0, 2 and 4 (i * 2).
            Grid g = new Grid { Margin = new Thickness(0, 10, 0, 14) };
            for (int c = 0; c < 3; c++)
            {
                if (c > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // Each step is {number, title, caption}.
            string[][] steps =
            {
                new[] { "۱", "فایل را انتخاب کنید", "مدل ایتبس (.EDB) یا نقشه اتوکد (.DWG)" },
                new[] { "۲", "کار مورد نظر را بزنید", "بهینه\u200cسازی ابری، کنترل ۲۸۰۰ یا نقشه" },
                new[] { "۳", "نتیجه را تحویل بگیرید", "گزارش مقایسه\u200cای + فایل نهایی آماده" }
            };
            for (int i = 0; i < 3; i++)
            {
                DockPanel dp = new DockPanel();
                Border num = new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Background = Theme.B(Theme.PriSoft),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = steps[i][0],
                        Foreground = Theme.B(Theme.Pri),
                        FontWeight = FontWeights.Bold,
                        FontSize = 12.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // The number badge docks to the right, and the text fills the rest of the row.
                DockPanel.SetDock(num, Dock.Right);
                dp.Children.Add(num);

                StackPanel txt = new StackPanel();
                txt.Children.Add(new TextBlock { Text = steps[i][1], FontWeight = FontWeights.SemiBold, FontSize = 13 });
                txt.Children.Add(Ui.Muted(steps[i][2], 11.5));
                dp.Children.Add(txt);

                Border b = new Border
                {
                    Background = Theme.B(Theme.Win),
                    BorderBrush = Theme.B(Theme.Line),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 9, 12, 9),
                    Child = dp
                };
                Grid.SetColumn(b, i * 2);
                g.Children.Add(b);
            }
            return g;
        }

        // The card for a user who already has an ETABS or SAFE model.
        private UIElement OwnModelCard()
        {
            // Heading, hint, picker, selected-model slot, the optimisation button, then a row with
            // the tasks button and the single-control button.
            StackPanel sp = new StackPanel();
            sp.Children.Add(Ui.H2("مدل ایتبس یا سیف آماده دارم (.EDB / .e2k / .FDB)"));
            sp.Children.Add(Ui.Muted("فایل ایتبس (۲۰۱۶ تا ۲۱) یا فایل فونداسیون سیف (.FDB / .F2K) را انتخاب کنید و کار مورد نظرتان را بزنید.", 12.6));
            sp.Children.Add(new Border { Height = 8 });
            // The picker only selects a model; no action runs until one of the buttons below is
            // pressed.
            Button pickBtn = Ui.Outline("📂 انتخاب فایل ایتبس یا سیف (.EDB / .e2k / .FDB)…", PickOwnModelOnly);
            pickBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            pickBtn.Margin = new Thickness(0, 0, 0, 8);
            sp.Children.Add(pickBtn);
            sp.Children.Add(_chosenModel);

            // Every action button below goes through EnsureSelectedModel, so pressing one without
            // a selection first opens the file dialog.
            Button opt = Ui.Primary("⚡ بهینه\u200cسازی سازه (دلتا)", RunOptimize);
            opt.HorizontalAlignment = HorizontalAlignment.Stretch;
            opt.Margin = new Thickness(0, 2, 0, 6);
            sp.Children.Add(opt);

            Grid row2 = new Grid();
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Button task = Ui.Outline("🛡️ کنترل\u200cها و مراحل", RunTask);
            // The caption follows the track selected when the card is built; tab clicks and
            // SelectOwnModel change it later.
            _bCtrl = Ui.Outline(_shell.SelectedIsSteel ? "🎛️ ۱۷ کنترل تکی فولادی" : "🎛️ ۲۳ کنترل تکی", RunSingleControl);
            task.HorizontalAlignment = HorizontalAlignment.Stretch;
            _bCtrl.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(task, 0);
            Grid.SetColumn(_bCtrl, 2);
            row2.Children.Add(task);
            row2.Children.Add(_bCtrl);
            sp.Children.Add(row2);

            Border card = Ui.Card(sp, Theme.Win, Theme.Hex("#93C5FD"));
            card.Margin = new Thickness(0, 0, 0, 0);
            return card;
        }

        /// <summary>
        /// Null-safe check, by extension only, for SAFE files: "a.FDB" or "b.f2k" is true, anything
        /// else (including null) is false.
        /// </summary>
        private static bool IsSafeModel(string path)
        {
            string e = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            return e == ".fdb" || e == ".f2k";
        }

        /// <summary>
        /// Three dialog filter entries: all supported model types together, ETABS files only, and
        /// SAFE files only.
        /// </summary>
        private const string ModelFileFilter =
            "مدل ایتبس و سیف (*.EDB;*.e2k;*.$et;*.FDB;*.F2K)|*.EDB;*.e2k;*.$et;*.FDB;*.F2K|" +
            "فایل ایتبس (*.EDB;*.e2k;*.$et)|*.EDB;*.e2k;*.$et|" +
            "فایل فونداسیون سیف (*.FDB;*.F2K)|*.FDB;*.F2K";

        // The one working model every concrete/steel action shares. If the page did not
        // remember one, ask for it once, here — later actions reuse it without a second dialog.
        private string EnsureSelectedModel(string title)
        {
            // A remembered model that still exists is reused with no dialog at all.
            if (!string.IsNullOrWhiteSpace(_selectedModel) && File.Exists(_selectedModel))
                return _selectedModel;
            OpenFileDialog dlg = new OpenFileDialog { Filter = ModelFileFilter, Title = title };
            // A cancelled dialog returns null, and every caller stops on null.
            if (dlg.ShowDialog(_shell) != true) return null;
            string problem = OwnModelProblem(dlg.FileName);
            // An invalid file is explained to the user and not selected, so _selectedModel keeps
            // its previous value.
            if (problem != null) { Ui.Say(_shell, problem); return null; }
            // SelectOwnModel stores the file in _selectedModel, which is then returned.
            SelectOwnModel(dlg.FileName, false);
            return _selectedModel;
        }

        // The user picks a model; nothing runs until an action button is pressed.
        private void PickOwnModelOnly()
        {
            // Same dialog and validation as EnsureSelectedModel, but it always asks and replaces
            // any earlier selection.
            OpenFileDialog dlg = new OpenFileDialog { Filter = ModelFileFilter, Title = "انتخاب مدل ایتبس یا سیف" };
            if (dlg.ShowDialog(_shell) != true) return;
            string pick = dlg.FileName;
            string problem = OwnModelProblem(pick);
            if (problem != null) { Ui.Say(_shell, problem); return; }
            SelectOwnModel(pick, false);
        }

        /// <summary>
        /// Makes a file the shared working model: it updates the field and the shell, shows its
        /// card, and sets the single-control caption to the SAFE or track wording.
        /// </summary>
        private void SelectOwnModel(string edb, bool isSample)
        {
            _selectedModel = edb;
            // Stored on the shell so the constructor can select it again the next time this page
            // is built.
            _shell.LastOwnModel = edb;

            bool safe = IsSafeModel(edb);

            StackPanel info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = "✔  " + Path.GetFileName(edb) + (isSample ? " (نمونه)" : ""),
                FontWeight = FontWeights.SemiBold, FontSize = 12.8, TextWrapping = TextWrapping.Wrap
            });
            info.Children.Add(Ui.Muted(safe ? "فایل فونداسیون SAFE — آماده ترسیم نقشه فونداسیون" : "فایل آماده اجراست", 11.8));
            _chosenModel.Content = Ui.Card(info, Theme.OkSoft, Theme.Hex("#A8D5B5"));

            // The SAFE caption wins over the track caption whenever the file is a SAFE model.
            if (_bCtrl != null)
            {
                _bCtrl.Content = safe ? "📐 نقشه فونداسیون (SAFE)"
                                       : (_shell.SelectedIsSteel ? "🎛️ ۱۷ کنترل تکی فولادی" : "🎛️ ۲۳ کنترل تکی");
            }
            // Scrolls back to the top after the selection card is shown.
            ScrollToTop();
        }

        // The main button: sends the selected ETABS model to the optimisation screen.
        // A SAFE foundation file cannot be optimised.
        private void RunOptimize()
        {
            // Can open the model dialog when nothing is selected yet; returns quietly if the user
            // cancels or the file is rejected.
            string edb = EnsureSelectedModel("مدل ایتبس برای بهینه\u200cسازی");
            if (edb == null) return;
            if (IsSafeModel(edb))
            {
                Ui.Say(_shell, "فایل انتخاب\u200cشده، فایل فونداسیون SAFE است. برای ترسیم نقشه فونداسیون از این فایل، دکمه «📐 نقشه فونداسیون (SAFE)» را بزنید؛ بهینه\u200cسازی سازه نیازمند فایل ایتبس (.EDB) است.");
                return;
            }
            // Only an ETABS model reaches the optimisation screen.
            _shell.ShowOptimize(edb);
        }

        // The compact secondary actions keep the same model and go straight to their result.
        private void RunTask()
        {
            // Same model sharing and the same SAFE refusal as RunOptimize; only the destination
            // screen differs.
            string edb = EnsureSelectedModel("مدل ایتبس برای کنترل\u200cها و مراحل");
            if (edb == null) return;
            if (IsSafeModel(edb))
            {
                Ui.Say(_shell, "فایل انتخاب\u200cشده، فایل فونداسیون SAFE است. برای ترسیم نقشه فونداسیون از این فایل، دکمه «📐 نقشه فونداسیون (SAFE)» را بزنید؛ کنترل\u200cهای سازه\u200cای نیازمند فایل ایتبس (.EDB) هستند.");
                return;
            }
            _shell.ShowTask(edb);
        }

        // Runs one control on the selected model.
        private void RunSingleControl()
        {
            // SAFE files are accepted here, unlike the other two actions.
            string edb = EnsureSelectedModel("مدل ایتبس یا سیف برای اجرای کنترل تکی");
            if (edb == null) return;
            // A SAFE foundation file goes straight to the foundation plan control.
            if (IsSafeModel(edb)
                && ETABS.Desktop.Platform.ControlRegistry.TryGetById("eldafen.foundationplan", out ETABS.Desktop.Platform.ControlManifest fpM)
                && fpM != null)
            {
                // The foundation-plan plugin receives the SAFE file directly, skipping the control
                // picker.
                _shell.ShowSingleControl(fpM, edb);
                return;
            }
            // ETABS models, and SAFE files when the foundation-plan plugin is not registered, go
            // to the control picker.
            _shell.ShowControlPick(edb, true);
        }

        // A file that is not a working model is stopped here, in words, instead of letting
        // ETABS freeze or the plugin throw somewhere deep. Covers a Word/PDF delivered as .EDB
        // by mistake, a .FDB sent to the wrong button, and an OneDrive placeholder.
        private static string OwnModelProblem(string edb)
        {
            // Returns null for a usable file, or a user-facing message; the check applied depends
            // on the extension, and any unknown extension falls through to the binary ETABS check.
            string ext = (Path.GetExtension(edb) ?? "").ToLowerInvariant();

            // .FDB = SAFE foundation binary model. We only check if it exists and has byte
            // content — the plugin reads it by name, a full binary header analysis is not needed.
            if (ext == ".fdb" || ext == ".f2k")
            {
                // SAFE files are only opened and measured: anything shorter than 16 bytes is
                // rejected. FileShare.ReadWrite allows the open even while another program has the
                // file open for writing.
                try
                {
                    using (FileStream s = new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    { if (s.Length < 16) return "فایل SAFE انتخاب\u200cشده خالی یا ناقص است."; }
                    return null;
                }
                catch (Exception ex) { return "فایل SAFE خوانده نشد (شاید برنامهٔ دیگری قفلش کرده است).\n(" + ex.Message + ")"; }
            }

            // .e2k / .$et = ETABS text model.
            if (ext == ".e2k" || ext == ".$et")
            {
                // Reads up to the first 4096 characters and accepts the file when either marker
                // text appears anywhere in them, ignoring case.
                try
                {
                    string head;
                    using (StreamReader r = new StreamReader(new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    { char[] b = new char[4096]; int n = r.Read(b, 0, b.Length); head = new string(b, 0, n); }
                    if (head.IndexOf("ETABS", StringComparison.OrdinalIgnoreCase) < 0
                        && head.IndexOf("$ STORIES", StringComparison.OrdinalIgnoreCase) < 0)
                        return "این فایل متنی ساختار استاندارد ایتبس (.e2k / .$et) را ندارد.";
                    return null;
                }
                catch (Exception ex) { return "فایل متنی خوانده نشد (" + ex.Message + ")."; }
            }

            // .EDB = native ETABS database (binary).
            string head2;
            // Reads up to the first 64 bytes as ASCII; a file shorter than that yields a shorter
            // header string.
            try
            {
                byte[] b = new byte[64];
                int n;
                using (FileStream s = new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) n = s.Read(b, 0, b.Length);
                head2 = System.Text.Encoding.ASCII.GetString(b, 0, n);
            }
            catch (Exception ex)
            {
                return "فایلِ مدل خوانده نشد (شاید برنامهٔ دیگری قفلش کرده یا روی OneDrive هنوز دانلود نشده است). آن را در پوشه\u200cای روی همین دستگاه کپی کنید و دوباره انتخاب کنید.\n(" + ex.Message + ")";
            }
            // The header must start with "ETABS"; if it starts with "SAFE" instead, the message
            // says so.
            if (!head2.StartsWith("ETABS", StringComparison.OrdinalIgnoreCase))
                return "این فایل مدلِ ایتبس نیست" + (head2.StartsWith("SAFE", StringComparison.OrdinalIgnoreCase) ? " (فایلِ SAFE است)." : ".")
                       + " یک فایلِ \u200E.EDB\u200E ِ ذخیره\u200cشده با ایتبس را انتخاب کنید.";
            // Passes the model and the path of the ETABS install that CsiInstall resolves; a
            // non-null result is a message about the model.
            string newer = ETABS.Core.Services.EtabsErrorText.NewerModel(
                edb, ETABS.Core.Services.CsiInstall.ResolveEtabs().Path);
            // That message is returned only when no .$et or .e2k file with the same name sits
            // beside the model.
            if (newer != null
                && !File.Exists(Path.ChangeExtension(edb, ".$et")) && !File.Exists(Path.ChangeExtension(edb, ".e2k")))
                return newer;
            return null;
        }

        // Sample model download, template download, and a button that tries the program on
        // the bundled sample model.
        private UIElement FirstTimeCard()
        {
            // A disclosure, not a wall: a first-time user lands straight on the file
            // choice, and the downloads stay one click away for the moment they are wanted.
            TextBlock arrow = new TextBlock { Text = "▾  باز کردن", FontSize = 12.2, Foreground = Theme.B(Theme.Muted), VerticalAlignment = VerticalAlignment.Center };
            // Header row: the title takes the star column and the open/close indicator sits in an
            // auto column at the right.
            TextBlock title = new TextBlock { Text = "🎓 اولین بار است؟ فایل\u200cهای نمونه و قالب ایتبس", FontWeight = FontWeights.SemiBold, FontSize = 13.4, Foreground = Theme.B(Theme.Ink), VerticalAlignment = VerticalAlignment.Center };

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(title, 0);
            Grid.SetColumn(arrow, 1);
            head.Children.Add(title);
            head.Children.Add(arrow);

            // The whole header is the click target, shown with a hand cursor.
            Border header = new Border { Padding = new Thickness(16, 12, 16, 12), Background = Theme.B(Theme.Win), Cursor = Cursors.Hand, Child = head };

            StackPanel body = new StackPanel();
            body.Children.Add(Ui.Muted("برای آشنایی سریع یا تست برنامه پیش از شروع روی پروژهٔ واقعی، می\u200cتوانید از مدل نمونه و قالب ایتبس استفاده کنید:", 12.5));
            // Two downloads handled by SampleDownloads, plus a button that selects the bundled
            // sample model directly.
            body.Children.Add(Ui.Buttons(
                Ui.Outline("⬇ دانلود مدل نمونهٔ ایتبس (.EDB)", () => SampleDownloads.SampleModel(_shell)),
                Ui.Outline("⬇ دانلود قالب ایتبس", () => SampleDownloads.Template(_shell)),
                Ui.Outline("▶ امتحان با مدل نمونهٔ ایتبس", UseSampleModel)));
            body.Children.Add(Ui.Muted(SampleDownloads.VersionNote, 11.8));

            // The body starts collapsed, and its top border separates it from the header when
            // open.
            Border bodyBorder = new Border { Padding = new Thickness(16, 12, 16, 14), Background = Theme.B(Theme.WarnSoft), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 1, 0, 0), Visibility = Visibility.Collapsed, Child = body };

            // Each click flips the body's visibility and the arrow text together, so the two
            // always agree.
            header.MouseLeftButtonDown += (_, __) =>
            {
                bool open = bodyBorder.Visibility != Visibility.Visible;
                bodyBorder.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                arrow.Text = open ? "▴  بستن" : "▾  باز کردن";
            };

            StackPanel wrap = new StackPanel();
            wrap.Children.Add(header);
            wrap.Children.Add(bodyBorder);
            // ClipToBounds keeps the square-cornered header and body inside the rounded outer
            // border.
            return new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderBrush = Theme.B(Theme.Line),
                BorderThickness = new Thickness(1),
                Background = Theme.B(Theme.Win),
                Margin = new Thickness(0, 0, 0, 12),
                ClipToBounds = true,
                Child = wrap
            };
        }

        private void UseSampleModel()
        {
            // Any failure, whether copying or creating the folder, is reported in a message
            // instead of propagating.
            try
            {
                // The bundled sample is copied to the user's documents so the model is not
                // opened from inside the program install folder.
                string source = Path.Combine(AppPaths.Samples, "brarovel-sample-model.EDB");
                // Checked first so a missing sample gives a clear message rather than a copy
                // exception.
                if (!File.Exists(source)) { Ui.Say(_shell, "مدل نمونهٔ ایتبس در پوشهٔ برنامه پیدا نشد."); return; }

                // The copy always goes under a fixed name, so repeated use reuses the same file.
                string edb = CopyToDocuments(source, "brarovel-sample-model.EDB");

                // If a matching .$et sidecar exists, copy it too so the model opens cleanly.
                string sidecar = Path.ChangeExtension(source, ".$et");
                // The sidecar copy gets the same base name as the model copy, so the two stay
                // paired.
                if (File.Exists(sidecar)) CopyToDocuments(sidecar, "brarovel-sample-model.$et");

                // isSample true only adds the sample tag to the selection card.
                SelectOwnModel(edb, true);
            }
            catch (Exception ex) { Ui.Say(_shell, "مدل نمونه باز نشد: " + ex.Message); }
        }

        // The copy always lands on the same name; an existing copy is kept.
        private string CopyToDocuments(string source, string name)
        {
            // Creates the Samples folder under the user documents; CreateDirectory does nothing if
            // the folder already exists.
            string folder = Path.Combine(AppPaths.UserDocuments, "Samples");
            Directory.CreateDirectory(folder);
            string dest = Path.Combine(folder, name);
            // Copy errors are not caught here; every caller wraps this in its own try block.
            if (!File.Exists(dest)) File.Copy(source, dest);
            return dest;
        }

        // Opens the layer guide as PDF; falls back to the other guide file if the PDF
        // cannot be shown.
        private void OpenGuide()
        {
            // The PDF is tried only when it exists and Ui.Open reports success; otherwise the
            // second guide file is tried, and a message appears only if that fails too.
            if (File.Exists(AppPaths.LayerGuidePdf) && Ui.Open(AppPaths.LayerGuidePdf)) return;
            if (!Ui.Open(AppPaths.LayerGuide)) Ui.Say(_shell, "راهنما پیدا نشد.");
        }

        private void UseSample()
        {
            // The copied sample drawing is chosen with sample true, which names the project
            // "Sample" in Next.
            try { Choose(CopyToDocuments(AppPaths.SampleDrawing, "brarovel-sample.dxf"), true); }
            catch (Exception ex) { Ui.Say(_shell, "نقشهٔ نمونه باز نشد: " + ex.Message); }
        }

        // Opens a copy of the blank layer template; if it cannot be opened, its folder is shown.
        private void OpenTemplate()
        {
            try
            {
                // Ui.Reveal is used only when the copy cannot be opened.
                string path = CopyToDocuments(AppPaths.LayerTemplate, "brarovel-layers.dxf");
                if (!Ui.Open(path)) Ui.Reveal(path);
            }
            catch (Exception ex) { Ui.Say(_shell, "قالب باز نشد: " + ex.Message); }
        }

        private void Next()
        {
            // Does nothing if the drawing was never chosen or has disappeared since.
            if (string.IsNullOrWhiteSpace(_drawing) || !File.Exists(_drawing)) return;

            // Project name: "Sample" for the bundled drawing, otherwise the file name without its
            // extension.
            string name = _sample ? "Sample" : Path.GetFileNameWithoutExtension(_drawing);

            // An untouched project without a drawing takes this drawing. A project that has
            // already run steps, has none, or belongs to another drawing is replaced by a
            // fresh project for THIS drawing. A single-control project is never reused.
            ProjectState cur = _shell.Project;
            // A project that is not single-control, has no completed steps and no drawing yet
            // adopts this drawing in place, keeping its other settings.
            if (cur != null && !cur.IsSingle && cur.Done.Count == 0 && string.IsNullOrWhiteSpace(cur.Drawing))
            {
                cur.Drawing = _drawing;
                cur.IsSample = _sample;
            }
            else if (cur == null || cur.Done.Count > 0 || !string.Equals(cur.Drawing, _drawing, StringComparison.OrdinalIgnoreCase))
            {
                // A fresh project is created when there is none, when steps have run, or when the
                // drawing path differs (compared ignoring case). An untouched project already on
                // this same drawing matches neither branch and is kept as it is.
                _shell.Project = ProjectState.Create(name, _drawing, _sample);
            }

            // The current track is written onto whichever project survives the branches above.
            _shell.Project.IsSteel = _shell.SelectedIsSteel;

            // Opens the settings screen for the project.
            _shell.ShowSettings();
        }

        private UIElement ResumeCard(ProjectState p)
        {
            // The step chain depends on the project's material, so the names shown here match the
            // track the project was run on.
            ChainStep[] chain = ChainStep.ForMaterial(p.IsSteel);
            // The index is clamped to the last step, so a NextIndex past the end (for example 7 in
            // a six-step chain) shows step 5.
            ChainStep next = chain[Math.Min(p.NextIndex, chain.Length - 1)];
            StackPanel sp = new StackPanel();
            sp.Children.Add(Ui.H2("پروژهٔ نیمه\u200cتمام: " + p.Name));
            // Completed steps are listed in chain order by their Index and joined as quoted short
            // names, followed by the step the run will continue from.
            sp.Children.Add(Ui.Muted((p.Done.Count > 0 ? "«" + string.Join("»، «", p.Done.OrderBy(d => d.Index).Select(d => chain[d.Index].Short)) + "» به پایان رسیده است. " : "") + "اجرا از «" + next.Title + "» ادامه می\u200cیابد؛ مراحل انجام\u200cشده تکرار نمی\u200cشوند.", 13.5));
            // The resume button puts the shell on the project's track, makes the project current
            // and starts running at the project's NextIndex.
            sp.Children.Add(Ui.Buttons(
                Ui.Primary("ادامه از «" + next.Short + "»", () => { _shell.SelectedIsSteel = p.IsSteel; _shell.Project = p; _shell.ShowRunning(p.NextIndex); }),
                Ui.Outline("تنظیمات همین پروژه", () => { _shell.Project = p; _shell.ShowSettings(); })));
            // Uses the warning colours so an unfinished project stands out at the top of the page.
            return Ui.Card(sp, Theme.WarnSoft, Theme.Hex("#EAD9A6"));
        }
    }
}
