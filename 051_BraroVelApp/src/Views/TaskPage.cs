/*
 * A WPF page that lets the user pick a structure material (concrete or steel), one task card and a
 * run scope for a model file, then starts a project from those choices. The material radio buttons
 * rebuild the task cards and register each one in _cards under its key. Clicking a card stores
 * that key in _choice, and Paint recolours every card so only the chosen one is highlighted. Next
 * checks that the model still exists and sends the control choice to the control picker. For other
 * choices it maps the card to a step number, replaces the shell's project, copies some details
 * from the previous project when it used the same model, and opens settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroVel.App;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public class TaskPage : ScrollViewer
    {
        /// <summary>
        /// Key of the single-control card; Next routes it to the control picker instead of creating
        /// a project.
        /// </summary>
        public const string ControlChoice = "control";

        readonly ShellWindow _shell;
        readonly string _model;
        bool _isSteel;
        /// <summary>
        /// Cleared and refilled on every rebuild, so Paint only ever touches the cards of the
        /// current material.
        /// </summary>
        readonly Dictionary<string, Border> _cards = new Dictionary<string, Border>();
        readonly StackPanel _optionsHost = new StackPanel();
        /// <summary>
        /// Both materials use the same five keys, so the selection survives a material switch and
        /// stays highlighted.
        /// </summary>
        string _choice = "analysis";
        RadioButton _toEnd, _rbConcrete, _rbSteel;

        public TaskPage(ShellWindow shell, string model)
        {
            _shell = shell; _model = model;
            _isSteel = false; _shell.SelectedIsSteel = false;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var pageFlow = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
            pageFlow.Children.Add(Ui.H1("روی مدل " + Path.GetFileName(model) + " چه کاری انجام شود؟"));
            pageFlow.Children.Add(Ui.Muted("مدل شما تغییری نمی‌کند؛ کار روی کپی آن در پوشهٔ خروجی انجام می‌شود.", 13.5));
            _rbConcrete = new RadioButton { Content = "سازهٔ بتنی", GroupName = "material", IsChecked = true, Margin = new Thickness(0, 10, 0, 2) };
            _rbSteel = new RadioButton { Content = "سازهٔ فولادی", GroupName = "material", Margin = new Thickness(0, 2, 0, 10) };
            // The handlers are attached after IsChecked is set in the initializer, so the initial
            // check does not fire OnConcreteChecked. That is why RebuildOptions is called
            // explicitly below.
            _rbConcrete.Checked += OnConcreteChecked; _rbSteel.Checked += OnSteelChecked;
            pageFlow.Children.Add(_rbConcrete); pageFlow.Children.Add(_rbSteel);
            pageFlow.Children.Add(_optionsHost);
            RebuildOptions();
            // Kept as a field because Next reads it; the partial-scope button needs no field since
            // both share the taskscope group.
            _toEnd = new RadioButton { Content = "شروع جامع — از این‌جا تا آخر (پی، نقشه‌ها و دفترچه هم خودکار)", GroupName = "taskscope", IsChecked = true, Margin = new Thickness(0, 6, 0, 2) };
            pageFlow.Children.Add(_toEnd);
            pageFlow.Children.Add(new RadioButton { Content = "شروع جزئی — فقط همین بخش", GroupName = "taskscope", Margin = new Thickness(0, 2, 0, 0) });

            pageFlow.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () => shell.ShowDrawing()), Ui.Primary("بعدی", Next)));
            this.Content = pageFlow;
            Paint();
        }

        void RebuildOptions()
        {
            _optionsHost.Children.Clear();
            _cards.Clear();
            // The chain is indexed by step position: entries 1, 2 and 4 give the titles for the
            // analysis, design and drawings cards. The foundation and control cards use fixed
            // titles.
            var chain = ChainStep.ForMaterial(_isSteel);
            if (_isSteel)
            {
                _optionsHost.Children.Add(Option("analysis", chain[1].Title, "دورهٔ تناوب، Aj و همپایه‌سازی طیف، ضریب نامعینی ρ فولادی، پایداری P-Δ و تحلیل مستقیم"));
                _optionsHost.Children.Add(Option("design", chain[2].Title, "دریفت، PMM/Ω0، فشردگی، SCWB، چشمه اتصال، مهار جانبی، SCBF/EBF/BRBF/SPSW، دوگانه ۲۵٪، خیز — تا همگرایی"));
                _optionsHost.Children.Add(Option("foundation", "طراحی پی", "پی در SAFE و دیوار حائل زیرزمین · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option("drawings", chain[4].Title, "طراحی اتصالات (WFP/RBS/End-Plate/گاست‌پلیت/کف‌ستون) + ۴ شیت DXF اتوکد و لیستوفر فولاد"));
                _optionsHost.Children.Add(Option(ControlChoice, "فقط یک کنترل فولادی…", "انتخاب یکی از ۱۷ کنترل تخصصی سازه فولادی با فرم اختصاصی خودش"));
            }
            else
            {
                _optionsHost.Children.Add(Option("analysis", chain[1].Short, "دورهٔ تناوب، Aj و همپایه‌سازی طیف، ضریب نامعینی ρ · چند دقیقه"));
                _optionsHost.Children.Add(Option("design", chain[2].Title, "دریفت، PMM، ستون قوی/تیر ضعیف، تیرها، دیوارها — تا همگرایی · چند ساعت"));
                _optionsHost.Children.Add(Option("foundation", "طراحی پی", "پی در SAFE و دیوار حائل زیرزمین · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option("drawings", chain[4].Title, "پی، ستون، دیوار، تیر و سقف در اتوکد · حدود نیم ساعت"));
                _optionsHost.Children.Add(Option(ControlChoice, "فقط یک کنترل…", "مثلاً فقط دریفت یا فقط PMM — با فرم و تنظیمات ذخیره‌شدهٔ خود همان کنترل"));
            }
            Paint();
        }

        /// <summary>
        /// Builds a bordered card, registers it in _cards (a repeated key overwrites the earlier
        /// card) and wraps it in a button styled by the application resource LinkButtonStyle;
        /// FindResource throws if that resource is absent.
        /// </summary>
        UIElement Option(string key, string title, string text)
        {
            var card = Ui.Card(new StackPanel { Children = {
                new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 15.5 },
                Ui.Muted(text, 13.5) } });
            card.BorderThickness = new Thickness(2);
            card.Margin = new Thickness(0);
            _cards[key] = card;
            var btn = new Button { Content = card,
                Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                Margin = new Thickness(0, 0, 0, 10), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Gives assistive technology the card title as the button's name, since the content is
            // a nested panel.
            System.Windows.Automation.AutomationProperties.SetName(btn, title);
            // The lambda captures this card's key, so each button selects only its own option.
            btn.Click += (s, e) => { _choice = key; Paint(); };
            return btn;
        }

        void Paint()
        {
            foreach (var kv in _cards)
            {
                // For example, with _choice "design" only the design card gets the Pri border and
                // PriSoft fill; the others get Line and Win.
                bool sel = kv.Key == _choice;
                kv.Value.BorderBrush = Theme.B(sel ? Theme.Pri : Theme.Line);
                kv.Value.Background = Theme.B(sel ? Theme.PriSoft : Theme.Win);
            }
        }

        void Next()
        {
            if (!File.Exists(_model)) { Ui.Say(_shell, "مدل پیدا نشد: " + _model); return; }
            if (_choice == ControlChoice) { _shell.ShowControlPick(_model, backToNew: false); return; }
            // The analysis choice, or any key not listed, stays at step 1; design, foundation and
            // drawings map to 2, 3 and 4, matching the chain indices used for the card titles.
            int to = 1;
            switch (_choice)
            {
                case "design":     to = 2; break;
                case "foundation": to = 3; break;
                case "drawings":   to = 4; break;
            }
            // The old project is held so its details can be copied after the new one replaces it
            // on the shell.
            var prev = _shell.Project;
            _shell.Project = ProjectState.CreateOwn(_model, to, _toEnd.IsChecked == true);
            _shell.Project.IsSteel = _isSteel;
            // Details carry over only when a previous project exists and its packaged model path
            // equals this model, ignoring case; otherwise the new project keeps its defaults.
            if (prev != null && string.Equals(prev.PackagedModel, _model, StringComparison.OrdinalIgnoreCase))
            {
                _shell.Project.Name = prev.Name; _shell.Project.City = prev.City; _shell.Project.Province = prev.Province; _shell.Project.Locality = prev.Locality;
                _shell.Project.Basements = prev.Basements; _shell.Project.StoryHeights = prev.StoryHeights; _shell.Project.BasementHeights = prev.BasementHeights;
                _shell.Project.SsSource = prev.SsSource; _shell.Project.SnowSource = prev.SnowSource; _shell.Project.PackagedModel = prev.PackagedModel;
            }
            // Settings must exist before prefill; the result of reading values from the model is
            // recorded on the settings.
            _shell.EnsureSettings();
            _shell.Settings.PrefilledFromModel = _shell.Settings.PrefillFromModel(_model);
            _shell.ShowSettings();
        }
        private void OnConcreteChecked(object sender, RoutedEventArgs e)
        {
            // Rebuilding also repaints, so the current _choice is highlighted on the new cards.
            _isSteel = false; _shell.SelectedIsSteel = false; RebuildOptions();
        }

      
        private void OnSteelChecked(object sender, RoutedEventArgs e) {
            _isSteel = true; _shell.SelectedIsSteel = true; RebuildOptions();
        }
    }
}
