/*
 * A settings panel that lets the user pick an ETABS .EDB as the project's own template. It
 * inspects the pick off the UI thread with TemplateInspector and, when the report is usable,
 * adopts the file into ProjectState and saves. Refresh redraws the file box, the reset link and
 * the caller's one-line summary from ProjectState. Check runs the inspection and renders the
 * resulting Report with Card. Reset clears the user template so the program's own template applies
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The user's own ETABS template: picked, inspected and adopted into the project.
    /// </summary>
    public class UserTemplatePanel : StackPanel
    {
        readonly ShellWindow _shell;
        readonly ProjectState _p;
        /// <summary>
        /// An optional callback that receives a one-line description of the current choice on every
        /// Refresh. When it is null, the call is skipped.
        /// </summary>
        readonly Action<string> _summary;
        readonly Button _reset;
        readonly TextBox _file = new TextBox
        {
            IsReadOnly = true,
            VerticalContentAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
            MinHeight = 32,
        };
        readonly ContentControl _result = new ContentControl { Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>
        /// Incremented on every Check. A finished inspection is shown only if its id still equals
        /// this value.
        /// </summary>
        int _checkId;

        public UserTemplatePanel(ShellWindow shell, ProjectState project, Action<string> summary)
        {
            _shell = shell;
            _p = project;
            _summary = summary;

            Children.Add(Ui.Muted(
                "برنامه مدل را در کپیِ یک فایلِ ایتبس می‌سازد و مقطع‌ها، مصالح و سقف‌ها را از همان فایل برمی‌دارد. "
                + "اگر قالب خودتان را با مقطع‌ها و مصالح دلخواه دارید، انتخابش کنید؛ فایل شما تغییر نمی‌کند. "
                + "خالی = قالب برنامه.", 13));

            var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(_file);
            var pick = Ui.Outline("انتخاب…", Pick);
            pick.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(pick, 1);
            row.Children.Add(pick);
            Children.Add(row);

            _reset = Ui.Link("برگشت به قالب برنامه", Reset);
            _reset.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(_reset);
            Children.Add(_result);

            // Refresh runs before any re-check so the file box and summary are filled immediately.
            Refresh();

            // Already adopted and re-opened: show it again without making anyone choose twice.
            if (_p.HasUserTemplate) Check(_p.UserTemplate, adopt: false);
        }

        void Refresh()
        {
            bool has = _p.HasUserTemplate;
            // Shows the stored display name, falling back to the file name of the stored path.
            _file.Text = has ? (_p.UserTemplateName ?? System.IO.Path.GetFileName(_p.UserTemplate)) : "";
            _reset.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // When a template is set, _result is left alone so the card from Check stays visible.
            if (!has)
                _result.Content = Ui.Muted(
                    "قالب برنامه (" + Ui.Ltr(System.IO.Path.GetFileName(AppPaths.TemplateModel))
                    + ") به کار می‌رود.", 12.5);
            if (_summary != null)
                _summary(has ? "قالب خودم: " + Ui.Ltr(_file.Text) : "قالب برنامه (پیش‌فرض)");
        }

        void Pick()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "مدل ایتبس (*.EDB)|*.EDB",
                Title = "قالب ایتبس",
            };
            if (dlg.ShowDialog(_shell) != true) return;
            // This is the only call with adopt: true, so only a fresh pick from the dialog can
            // change the project's template.
            Check(dlg.FileName, adopt: true);
        }

        void Reset()
        {
            _p.ClearUserTemplate();
            // A failed save is only logged. The template has already been cleared in memory, and
            // the panel refreshes either way.
            try { _p.Save(); } catch (Exception ex) { AppLog.Write("template reset: " + ex.Message); }
            Refresh();
        }

        void Check(string file, bool adopt)
        {
            // The id is taken before the task starts. If the user picks twice quickly, the first
            // result arrives holding id 1 while _checkId is 2, and it is dropped.
            int id = ++_checkId;
            _result.Content = Ui.Muted("در حال وارسی قالب…", 12.5);
            // Inspect runs on a pool thread, and the continuation is not tied to the UI thread.
            // Dispatcher.BeginInvoke therefore moves the result handling onto the UI thread before
            // any control is touched.
            Task.Run(() => TemplateInspector.Inspect(file)).ContinueWith(t =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (id != _checkId) return; // a newer pick superseded this one
                    // A faulted or cancelled inspection becomes a Report whose Problem holds the
                    // base exception's message. A cancellation has no exception, so the message is
                    // empty.
                    var r = t.Status == TaskStatus.RanToCompletion ? t.Result
                        : new TemplateInspector.Report
                        {
                            Problem = "وارسی انجام نشد: " + (t.Exception == null ? ""
                                      : t.Exception.GetBaseException().Message),
                        };
                    // Adoption is attempted only for a fresh pick that inspected as usable. If the
                    // copy fails, r is replaced, so the lines below treat the pick as rejected.
                    if (adopt && r.Usable)
                    {
                        try
                        {
                            _p.UseUserTemplate(file);      // copies it into the project folder
                            try { _p.Save(); } catch (Exception ex) { AppLog.Write("template save state: " + ex.Message); }
                        }
                        catch (Exception ex)
                        {
                            r = new TemplateInspector.Report
                            {
                                Problem = "کپی قالب در پوشهٔ پروژه انجام نشد: " + ex.Message,
                            }; // rejected like any other unusable template
                        }
                    }
                    // Refresh runs only after a successful adoption, so the file box and summary
                    // show the new template.
                    if (adopt && r.Usable) Refresh();
                    // The rejected file name is passed only for a failed fresh pick. A stored
                    // template that fails on re-open shows no "unchanged" line.
                    _result.Content = Card(r, rejected: adopt && !r.Usable ? System.IO.Path.GetFileName(file) : null);
                })));
        }

        static UIElement Card(TemplateInspector.Report r, string rejected)
        {
            var p = new StackPanel();
            if (!r.Usable)
            {
                if (rejected != null) p.Children.Add(Ui.Muted(Ui.Ltr(rejected), 12.5));
                p.Children.Add(new TextBlock { Text = "✖  " + r.Problem, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                if (rejected != null)
                    p.Children.Add(Ui.Muted("قالب این پروژه تغییر نکرد.", 12.5));
                return Ui.Card(p, Theme.WarnSoft, Theme.Hex("#EAD9A6"));
            }

            p.Children.Add(new TextBlock
            {
                Text = r.Headline + " — ✓ قابل استفاده",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Theme.B(Theme.Ok),
            });
            foreach (var n in r.Notes)
            {
                // Notes beginning with ↻ or ✓ are drawn in the muted colour; all other notes use
                // the normal ink colour.
                bool muted = n.StartsWith("↻") || n.StartsWith("✓");
                p.Children.Add(new TextBlock
                {
                    Text = n, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = Theme.B(muted ? Theme.Muted : Theme.Ink),
                });
            }
            // A single note beginning with ⚠ switches the whole card from the success colours to
            // the warning colours.
            bool warn = r.Notes.Any(n => n.StartsWith("⚠"));
            return Ui.Card(p, warn ? Theme.WarnSoft : Theme.OkSoft,
                               warn ? Theme.Hex("#EAD9A6") : Theme.Hex("#A8D5B5"));
        }
    }
}
