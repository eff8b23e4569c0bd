/*
 * Builds a scrolling page that asks which stage of work to start on a chosen model file, then
 * hands a new project state to the shell window. When AppServices.ShowSteel is on, a material
 * choice sets _isSteel, writes it back to the shell and calls RebuildOptions. RebuildOptions fills
 * five option cards whose text depends on the material and on CodeProfile.Current. Clicking a card
 * stores its key in _choice, and Paint recolors the cards in _cards to mark it. Next checks that
 * the file exists, then either opens the control picker or maps the key to a step number, creates
 * the project, copies site data from the previous project if it packaged the same model, and opens
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// What to do to the model: one of the five start points.
    /// </summary>
    public class TaskPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        private readonly string _model;
        /// <summary>
        /// Maps each option key to its card border so Paint can recolor it; it is cleared and
        /// refilled on every rebuild, so it holds only the cards currently shown.
        /// </summary>
        private readonly Dictionary<string, Border> _cards = new Dictionary<string, Border>();
        /// <summary>
        /// Created along with the page so RebuildOptions can clear and refill it in place while its
        /// position in the page stays fixed.
        /// </summary>
        private readonly StackPanel _optionsHost = new StackPanel();
        /// <summary>
        /// Starts true only when steel is enabled app-wide and the shell already had steel
        /// selected; the material radio buttons keep this flag and shell.SelectedIsSteel in step.
        /// </summary>
        private bool _isSteel;
        /// <summary>
        /// Selected card key. Every branch of RebuildOptions creates cards with the same five keys,
        /// so the highlighted stage survives a change of material.
        /// </summary>
        private string _choice = "analysis";
        /// <summary>
        /// Key of the card that opens the single-control picker instead of a chain step; Next tests
        /// for it before mapping keys to step numbers.
        /// </summary>
        public const string ControlChoice = "control";
        /// <summary>
        /// Scope button read by Next; its checked state is passed as the last argument to
        /// ProjectState.CreateOwn.
        /// </summary>
        private RadioButton _toEnd;
        private RadioButton _rbConcrete;
        private RadioButton _rbSteel;

        public TaskPage(ShellWindow shell, string model)
        {
            _shell = shell;
            _model = model;
            // Because of the ShowSteel gate, a leftover SelectedIsSteel on the shell is ignored
            // when steel is disabled.
            _isSteel = AppServices.ShowSteel && shell.SelectedIsSteel;
            if (!AppServices.ShowSteel) _shell.SelectedIsSteel = false; // no steel controls offered at all
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var stack = new StackPanel
            {
                Margin = new Thickness(36, 28, 36, 28),
                MaxWidth = 780,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            stack.Children.Add(Ui.H1("روی مدل " + System.IO.Path.GetFileName(model) + " چه کاری انجام شود؟"));
            stack.Children.Add(Ui.Muted(
                "مدل شما تغییری نمی‌کند؛ کار روی کپی آن در پوشهٔ خروجی انجام می‌شود.", 13.5));

            // The material row is built only when steel is offered; otherwise _rbConcrete and
            // _rbSteel stay null and the page uses the concrete or regional option set.
            if (AppServices.ShowSteel)
            {
                var mat = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 10),
                };
                _rbConcrete = new RadioButton
                {
                    Content = "🧱 سازه بتنی (مبحث ۹)",
                    GroupName = "taskmat",
                    IsChecked = !_isSteel,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 18, 0),
                };
                // The steel label is made from two Runs so the trailing tag can use a smaller size
                // and the warning color.
                var steelLabel = new TextBlock { FontWeight = FontWeights.SemiBold };
                steelLabel.Inlines.Add(new Run("🏗️ سازه فولادی"));
                steelLabel.Inlines.Add(new Run(" (آزمایشی)")
                {
                    FontWeight = FontWeights.Normal,
                    FontSize = 11.5,
                    Foreground = Theme.B(Theme.Warn),
                });
                _rbSteel = new RadioButton
                {
                    Content = steelLabel,
                    GroupName = "taskmat",
                    IsChecked = _isSteel,
                };
                // The handlers are attached after IsChecked is set in the initializers, so
                // building the page does not trigger them; the single RebuildOptions call below
                // fills the cards.
                _rbConcrete.Checked += (a, b) => { _isSteel = false; _shell.SelectedIsSteel = false; RebuildOptions(); };
                _rbSteel.Checked += (a, b) => { _isSteel = true; _shell.SelectedIsSteel = true; RebuildOptions(); };
                mat.Children.Add(_rbConcrete);
                mat.Children.Add(_rbSteel);
                stack.Children.Add(mat);
            }

            // The host is added before the scope buttons, so rebuilt cards always appear above
            // them.
            stack.Children.Add(_optionsHost);
            RebuildOptions();

            // The scope buttons use group "taskscope", separate from "taskmat", so picking a
            // material does not clear the scope. The partial button is not stored, because Next
            // reads only _toEnd.
            _toEnd = new RadioButton
            {
                Content = "شروع جامع — از این‌جا تا آخر (پی، نقشه‌ها و دفترچه هم خودکار)",
                GroupName = "taskscope",
                IsChecked = true,
                Margin = new Thickness(0, 6, 0, 2),
            };
            var only = new RadioButton
            {
                Content = "شروع جزئی — فقط همین بخش",
                GroupName = "taskscope",
                Margin = new Thickness(0, 2, 0, 0),
            };
            stack.Children.Add(_toEnd);
            stack.Children.Add(only);

            // Back returns to the shell's drawing view; the primary button runs Next.
            stack.Children.Add(Ui.Footer(
                Ui.Outline("→ بازگشت", () => _shell.ShowDrawing()),
                Ui.Primary("بعدی", Next)));
            Content = stack;
            Paint();
        }

        /// <summary>
        /// Replaces all cards with the set for the current material and code profile. Steel is
        /// checked before the India and Canada profiles, so it wins over them. Each branch adds the
        /// same keys in the same order.
        /// </summary>
        private void RebuildOptions()
        {
            _optionsHost.Children.Clear();
            _cards.Clear();
            // Only entries 1, 2 and 4 of the steps list are used for titles, so the list must have
            // at least five entries; the foundation card uses a fixed title.
            var steps = ChainStep.ForMaterial(_isSteel);
            if (_isSteel)
            {
                _optionsHost.Children.Add(Option("analysis", steps[1].Title,
                    "دورهٔ تناوب، Aj و همپایه‌سازی طیف، ضریب نامعینی ρ فولادی، پایداری P-Δ و تحلیل مستقیم"));
                _optionsHost.Children.Add(Option("design", steps[2].Title,
                    "دریفت، PMM/Ω0، فشردگی، SCWB، چشمه اتصال، مهار جانبی، SCBF/EBF/BRBF/SPSW، دوگانه ۲۵٪، خیز — تا همگرایی"));
                _optionsHost.Children.Add(Option("foundation", "طراحی پی",
                    "پی در SAFE و دیوار حائل زیرزمین · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option("drawings", steps[4].Title,
                    "طراحی اتصالات (WFP/RBS/End-Plate/گاست‌پلیت/کف‌ستون) + ۴ شیت DXF اتوکد و لیستوفر فولاد"));
                _optionsHost.Children.Add(Option(ControlChoice, "فقط یک کنترل فولادی…",
                    "انتخاب یکی از ۱۷ کنترل تخصصی سازه فولادی با فرم اختصاصی خودش"));
            }
            else if (CodeProfile.Current.IsIndia)
            {
                // The India and Canada branches use fixed titles instead of ChainStep titles.
                _optionsHost.Children.Add(Option("analysis", "Analysis Checks (IS 1893:2016 & IS 16700:2023)",
                    "Period Ta, 100% Vbar/Vb scaling, Table 5 & 6 irregularities & Stilt soft storey, 0.004h drift & tall-building checks"));
                _optionsHost.Children.Add(Option("design", "Concrete Design & Ductile Checks (IS 456 & IS 13920:2016)",
                    "PMM, beam/column rebar, SCWB (1.4), joint shear (Cl. 9), capacity shear, shear walls & boundary elements (0.20/0.15 fck)"));
                _optionsHost.Children.Add(Option("foundation", "Foundation, Pile Cap & Retaining Wall (IS 456 / IS 2911)",
                    "Isolated, Combined, Strap, Raft & Pile Cap (IS 2911) with SBC +25% seismic check (IS 1893 Table 1) & SAFE handoff"));
                _optionsHost.Children.Add(Option("drawings", "GFC Drawings (SP 34) & BBS (IS 2502)",
                    "6 DXF sheets (S001–S105) + printable HTML schedules, Bar Bending Schedule (IS 2502) & Concrete/Steel BOQ (kg/sq.ft)"));
                _optionsHost.Children.Add(Option(ControlChoice, "Single Indian control…",
                    "Pick any of the 20 BIS (IS 456 / IS 1893 / IS 13920 / IS 16700 / IS 2911) controls with its own form"));
            }
            else if (CodeProfile.Current.IsCanada)
            {
                // fr chooses between French and English text for each card; only this branch is
                // bilingual.
                bool fr = CodeProfile.Current.IsFrench;
                _optionsHost.Children.Add(Option("analysis", fr ? "Vérifications d'analyse (CNB 2020)" : "Analysis Checks (NBC 2020)",
                    fr ? "Période Ta, recalage Vd/V, 10 irrégularités & sensibilité torsionnelle B, déplacement inter-étage" : "Period Ta, Vd/V scaling, 10 irregularities & torsional sensitivity B, interstorey drift"));
                _optionsHost.Children.Add(Option("design", fr ? "Calcul et vérifications béton (CSA A23.3-19)" : "Concrete Design & Checks (CSA A23.3-19)",
                    fr ? "PMM, armatures poutres/poteaux, SCWB, cisaillement nœud, ossatures gravitaires (21.11), murs (21.5) et zones de rive (21.5.7)" : "PMM, rebar layout, SCWB, joint shear, capacity shear, gravity frames (21.11), shear walls (21.5) & boundary zones (21.5.7)"));
                _optionsHost.Children.Add(Option("foundation", fr ? "Fondations et mur de soutènement (CNB 4.2)" : "Foundation & Retaining Wall (NBC 4.2)",
                    fr ? "États limites géotechniques ELU/ELS, fondations protégées en capacité (21.10), poinçonnement et export SAFE 20" : "ULS/SLS geotechnical limit states, capacity-protected foundation (21.10), punching shear & SAFE 20 handoff"));
                _optionsHost.Children.Add(Option("drawings", fr ? "Plans de structure et tableaux (EOR)" : "EOR Structural Drawings & Schedules",
                    fr ? "5 feuilles DXF (S001–S104) + tableaux imprimables HTML conformes aux conventions canadiennes" : "5 DXF sheets (S001–S104) + printable HTML schedule package per Canadian EOR practice"));
                _optionsHost.Children.Add(Option(ControlChoice, fr ? "Un seul contrôle canadien…" : "Single Canadian control…",
                    fr ? "Choisissez l'un des 20 contrôles CNB 2020 / CSA A23.3-19 avec son formulaire dédié" : "Pick any of the 20 NBC 2020 / CSA A23.3-19 controls with its own form"));
            }
            else
            {
                // The default branch takes the analysis title from steps[1].Short, not Title.
                _optionsHost.Children.Add(Option("analysis", steps[1].Short, "دورهٔ تناوب، Aj و همپایه‌سازی طیف، ضریب نامعینی ρ · چند دقیقه"));
                _optionsHost.Children.Add(Option("design", steps[2].Title, "دریفت، PMM، ستون قوی/تیر ضعیف، تیرها، دیوارها — تا همگرایی · چند ساعت"));
                _optionsHost.Children.Add(Option("foundation", "طراحی پی", "پی در SAFE و دیوار حائل زیرزمین · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option("drawings", steps[4].Title, "پی، ستون، دیوار، تیر و سقف در اتوکد · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option(ControlChoice, "فقط یک کنترل…", "مثلاً فقط دریفت یا فقط PMM — با فرم و تنظیمات ذخیره‌شدهٔ خود همان کنترل"));
            }
            // Repaints so the kept _choice is highlighted on the newly created cards.
            Paint();
        }

        /// <summary>
        /// Wraps a card in a link-styled button and registers the card in _cards under key; a
        /// second card with the same key would replace the entry.
        /// </summary>
        private UIElement Option(string key, string title, string text)
        {
            var card = Ui.Card(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 15.5 },
                    Ui.Muted(text, 13.5),
                },
            });
            card.BorderThickness = new Thickness(2);
            card.Margin = new Thickness(0);
            _cards[key] = card;
            var button = new Button
            {
                Content = card,
                Style = (System.Windows.Style)Application.Current.FindResource("LinkButtonStyle"),
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // Gives the button an accessible name equal to the card title, since its content is a
            // panel rather than a string.
            System.Windows.Automation.AutomationProperties.SetName(button, title);
            // A click only records the key and repaints; nothing starts until Next.
            button.Click += (a, b) => { _choice = key; Paint(); };
            return button;
        }

        /// <summary>
        /// The chosen card gets the Pri border and PriSoft background, and every other card gets
        /// Line and Win; if _choice matches no key, all cards stay plain.
        /// </summary>
        private void Paint()
        {
            foreach (var pair in _cards)
            {
                bool chosen = pair.Key == _choice;
                pair.Value.BorderBrush = Theme.B(chosen ? Theme.Pri : Theme.Line);
                pair.Value.Background = Theme.B(chosen ? Theme.PriSoft : Theme.Win);
            }
        }

        private void Next()
        {
            // Checks the file again at click time; if it is gone, a message with the path is shown
            // and the page stays open.
            if (!System.IO.File.Exists(_model))
            {
                Ui.Say(_shell, "مدل پیدا نشد: " + _model);
                return;
            }
            // The control card skips project creation entirely and passes false to
            // ShowControlPick.
            if (_choice == ControlChoice)
            {
                _shell.ShowControlPick(_model, false);
                return;
            }
            // For example, "foundation" gives 3, and "analysis" or any unknown key falls through
            // to 1. These numbers match the step indices used for the titles above, such as
            // steps[2] for design and steps[4] for drawings.
            int step = _choice == "design" ? 2
                     : _choice == "foundation" ? 3
                     : _choice == "drawings" ? 4
                     : 1;
            // The previous project is kept so its fields can be copied after it is replaced.
            var before = _shell.Project;
            _shell.Project = ProjectState.CreateOwn(_model, step, _toEnd.IsChecked == true);
            _shell.Project.IsSteel = _isSteel;
            // Copying happens only when the old PackagedModel equals this path ignoring case, so
            // "Model.EDB" and "model.edb" match. With no earlier project or a different model, the
            // values from CreateOwn stand.
            if (before != null && string.Equals(before.PackagedModel, _model, StringComparison.OrdinalIgnoreCase))
            {
                _shell.Project.Name = before.Name;
                _shell.Project.City = before.City;
                _shell.Project.Province = before.Province;
                _shell.Project.Locality = before.Locality;
                _shell.Project.Basements = before.Basements;
                _shell.Project.StoryHeights = before.StoryHeights;
                _shell.Project.BasementHeights = before.BasementHeights;
                _shell.Project.SsSource = before.SsSource;
                _shell.Project.SnowSource = before.SnowSource;
                _shell.Project.PackagedModel = before.PackagedModel;
            }
            // EnsureSettings must run before Settings is read. The result of PrefillFromModel is
            // stored in PrefilledFromModel, and then the settings page opens.
            _shell.EnsureSettings();
            _shell.Settings.PrefilledFromModel = _shell.Settings.PrefillFromModel(_model);
            _shell.ShowSettings();
        }
    }
}
