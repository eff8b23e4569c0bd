/*
 * Builds the two scrolling WPF pages of a step-by-step run: ReviewPage, shown after one chain
 * step, and ResultPage, shown when the run ends. Each page stacks its elements in a left-aligned
 * StackPanel capped at 780 wide, and its buttons call back into ShellWindow to navigate
 * (ShowRunning, ShowSettings, ShowTask, ShowDrawing). ReviewPage reads a StepOutcome and its
 * record, lists checks that failed or do not apply, and picks its buttons by step index.
 * ResultPage reads ProjectState and calls MainOutputs.Collect and then Save before it reads any
 * MainOutputs path. A one-step project goes to Single instead. Both pages set shell.Project to
 * null before ShowTask or ShowDrawing, so the next screen starts without the finished project.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>Shown after every step. Says it directly, offers what to open, and on the step
    /// that's meant to be checked, how to fix the model.</summary>
    public class ReviewPage : ScrollViewer
    {
        /// <summary>
        /// Kept so the button lambdas can show messages and navigate after the constructor has
        /// returned.
        /// </summary>
        private readonly ShellWindow _shell;

        public ReviewPage(ShellWindow shell, ChainStep step, StepOutcome outcome)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var rec = outcome.Record;
            // Reads the step after this one from the material's step list, so the constructor
            // needs a following step to exist. A null project counts as not steel.
            var next = ChainStep.ForMaterial(shell.Project != null && shell.Project.IsSteel)[step.Index + 1];
            // Only the first step gets the model-editing guidance and the rebuild button. Every
            // later step gets the lighter review block.
            bool first = step.Index == 0;

            var col = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };

            col.Children.Add(Ui.H1(step.Short + " تمام شد"));

            // The conclusion, plainly.
            bool ok = outcome.NotPassed.Count == 0;
            // The outcome counts as passed only when NotPassed is empty. A pass gets a check mark
            // and the Ok colours, and anything else gets the Warn colours with the same headline.
            col.Children.Add(Ui.Note((ok ? "✔ " : "") + outcome.Headline, ok ? Theme.Ok : Theme.Warn, ok ? Theme.OkSoft : Theme.WarnSoft));

            if (!ok)
            {
                col.Children.Add(Ui.H2("پیش از ادامه، به این نکته توجه کنید:"));
                // Each failed check becomes its own bullet line, in the order the outcome lists
                // them.
                foreach (string f in outcome.NotPassed)
                    col.Children.Add(Ui.P("• " + f, 13.5));
                col.Children.Add(Ui.Muted("جزئیات در گزارش این مرحله آمده است. اگر باید تنظیمی تغییر کند، «برگشت و تغییر تنظیمات» را انتخاب کنید و این مرحله را دوباره اجرا کنید.", 12.5));
            }

            // Not-applicable items are listed even when every check passed, and they are shown
            // muted because they are neither passes nor failures.
            if (outcome.NotApplicable.Count > 0)
            {
                col.Children.Add(Ui.H2("موضوعیت ندارد"));
                foreach (string a in outcome.NotApplicable)
                    col.Children.Add(Ui.Muted("• " + a, 13));
            }

            // With no record, model and folder stay null, and the buttons below capture these
            // values as they are now.
            string model = rec == null ? null : rec.Model;
            string folder = rec == null ? null : rec.OutputFolder;

            if (first)
            {
                // The place where editing the model can't be avoided.
                col.Children.Add(Ui.P("پیش از کنترل دورهٔ تناوب، Aj و ρ، مدل را بررسی کنید. اگر معماری یا نقشه ایراد دارد:", 14.5));
                col.Children.Add(Ui.P("• نقشه را در اتوکد اصلاح و ذخیره کنید و «ساخت دوبارهٔ مدل» را انتخاب کنید؛ یا", 13.5));
                col.Children.Add(Ui.P("• مدل را در ایتبس اصلاح و ذخیره (Save) کنید و «ادامه» را انتخاب کنید؛ مرحلهٔ بعد از همان فایل ذخیره‌شده آغاز می‌شود.", 13.5));
                string drawing = shell.Project == null ? null : shell.Project.Drawing;
                // The rebuild button reruns from step index 0, so a changed drawing produces a new
                // model before any later step.
                col.Children.Add(Ui.Buttons(
                    Ui.Outline("باز کردن مدل در ایتبس", () => { if (!Ui.Open(model)) Ui.Say(_shell, "مدل پیدا نشد: " + model); }),
                    Ui.Outline("باز کردن نقشه", () => { if (!Ui.Open(drawing)) Ui.Say(_shell, "نقشه پیدا نشد: " + drawing); }),
                    Ui.Outline("ساخت دوبارهٔ مدل", () => _shell.ShowRunning(0))));
                col.Children.Add(Ui.Note("پیش از «ادامه»، ایتبس را ببندید یا دست‌کم مدل را ذخیره کنید؛ تغییرات ذخیره‌نشده به مرحلهٔ بعد منتقل نمی‌شود.", Theme.Ink, Theme.Side));
            }
            else
            {
                // Index 4 is handled as the drawings step: its text points to checking drawings
                // before the booklet, and its first button opens the drawings instead of the
                // model.
                col.Children.Add(Ui.P(step.Index == 4 ? "اگر مایلید، پیش از ساخت دفترچه نقشه‌ها را بررسی کنید." : "پیش از رفتن به «" + next.Short + "»، در صورت تمایل مدل را بررسی کنید.", 14.5));
                col.Children.Add(Ui.Buttons(
                    step.Index == 4 ? Ui.Outline("باز کردن نقشه‌ها", () => OpenDrawings(folder))
                                    : Ui.Outline("باز کردن مدل در ایتبس", () => { if (!Ui.Open(model)) Ui.Say(_shell, "مدل پیدا نشد: " + model); }),
                    Ui.Outline("دیدن گزارش این مرحله", () => { if (!Ui.Open(folder)) Ui.Say(_shell, "پوشهٔ خروجی پیدا نشد."); })));

                // Editing Etabs at this point means the next step starts from the saved file — say so.
                if (step.Index <= 2)
                    col.Children.Add(Ui.Note("اگر در ایتبس تغییری دستی داده‌اید، فایل را ذخیره کنید. مرحلهٔ بعد از همان فایل ذخیره‌شده آغاز می‌شود.", Theme.Ink, Theme.Side));
            }

            // The footer always offers a way back to settings and a primary button that starts the
            // next step at its own index.
            col.Children.Add(Ui.Footer(Ui.Outline("برگشت و تغییر تنظیمات", () => _shell.ShowSettings()),
                                       Ui.Primary("ادامه: " + next.Short, () => _shell.ShowRunning(next.Index))));
            Content = col;
        }

        /// <summary>
        /// Opens the drawings for the drawings step in the review screen.
        /// </summary>
        private void OpenDrawings(string folder)
        {
            // A blank or missing folder shows a message and stops here, so GetFiles is never
            // called on a path that does not exist.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { Ui.Say(_shell, "پوشهٔ نقشه‌ها پیدا نشد."); return; }
            // Searches subfolders too and takes the first .dwg in the order the enumeration
            // returns. For example, a folder holding only sub/a.dwg reveals sub/a.dwg.
            string f = Directory.GetFiles(folder, "*.dwg", SearchOption.AllDirectories).FirstOrDefault();
            // With no drawing found, the folder itself is opened.
            if (f != null) Ui.Reveal(f); else Ui.Open(folder);
        }
    }

    /// <summary>The final screen: what ran, what did not pass, and where the outputs are.</summary>
    public class ResultPage : ScrollViewer
    {
        private readonly ShellWindow _shell;

        /// <summary>
        /// The shell's Project is dereferenced straight away, so this page needs a project to be
        /// set.
        /// </summary>
        public ResultPage(ShellWindow shell)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var p = shell.Project;
            var col = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };

            col.Children.Add(Ui.H1("تمام شد"));

            // A single-action project gets its own layout from Single and returns before any of
            // the chain summary is built.
            if (p.IsSingle)
            {
                Single(col, p);
                Content = col;
                return;
            }

            // Only finished steps that have a PackId can count as failed, so a step without one is
            // never reported as failing.
            var failed = p.Done.Where(d => d.PackId != null && !d.AllPassed).ToList();
            // Total time is the sum of Minutes over every finished step.
            double minutes = p.Done.Sum(d => d.Minutes);

            col.Children.Add(Ui.P((failed.Count == 0 ? "همهٔ کنترل‌ها قبول شد. " : "") + "زمان کل: " + Ui.Minutes(minutes) + ".", 14.5));

            var steps = p.Steps;
            // The run is partial when it did not cover the whole range 0 to 5. For example,
            // FirstIndex 1 with LastIndex 5 is partial.
            bool partial = p.FirstIndex > 0 || p.LastIndex < 5;
            if (partial)
            {
                // Saying exactly which steps ran, and which did not, is what stops this from
                // reading as a mistake.
                string ran = steps.Length > 1 ? "از «" + steps[0].Title + "» تا «" + steps[steps.Length - 1].Title + "»" : "«" + steps[0].Title + "»";
                // Steps that did not run are the material's steps missing from p.Steps, shown by
                // their short names.
                string[] ignored = ChainStep.ForMaterial(p.IsSteel).Where(s => !steps.Contains(s)).Select(s => s.Short).ToArray();
                // On the user's own model, the file name is added with a note that the model
                // itself was left unchanged.
                string see = p.IsOwn ? " روی " + Path.GetFileName(p.OwnModel) + " (مدل شما تغییری نکرد)" : "";
                col.Children.Add(Ui.Muted(ran + see + ". در این اجرا نبود: " + string.Join("، ", ignored) + ".", 13.5));
            }

            // The booklet and drawings entries appear only when a step that produces them was part
            // of this run.
            bool booklet = steps.Any(s => s.IsBooklet);
            bool drawings = steps.Any(s => s.Index == 4);
            // Records for step 2 and step 4 drive the model entry and the drawings fallback.
            var sized = p.Record(2);
            var drawn = p.Record(4);

            // The newest model any finished step wrote, else the user's own model.
            string lastModel = p.Done.Where(d => !string.IsNullOrWhiteSpace(d.Model))
                                     .OrderByDescending(d => d.Index).Select(d => d.Model).FirstOrDefault() ?? p.OwnModel;

            // Gather the main outputs in one place, clean to hand over.
            MainOutputs.Collect(p);
            // Collect runs before the paths below are read from MainOutputs. A failing Save is
            // ignored so the page still builds.
            try { p.Save(); } catch { }
            string main = MainOutputs.Main(p);

            col.Children.Add(Ui.Note(
                "مدل ایتبس، مدل SAFE، نقشه‌های اتوکد و دفترچه همگی در پوشهٔ «خروجی‌های اصلی» این پروژه قرار دارند.",
                Theme.Ink, Theme.PriSoft));
            // The main output folder path is shown right under the note that names it.
            col.Children.Add(PathLine(main));

            // One clear entry per thing, each with an Open button.
            if (booklet)
                col.Children.Add(Item("دفترچهٔ محاسبات",
                                      p.BookletPdf != null ? "Word و PDF" : "Word",
                                      () => { if (!Ui.Open(First(MainOutputs.BookletPdf(p), MainOutputs.BookletWord(p), p.BookletPdf, p.BookletWord)))
                                                  Ui.Say(_shell, "دفترچه پیدا نشد."); }));

            // Prefers the collected drawings folder and falls back to step 4's own output folder,
            // revealing its first .dwg there.
            if (drawings)
                col.Children.Add(Item("نقشه‌های اجرایی", "نقشه‌های اتوکد (dwg)",
                                      () => { if (Directory.Exists(MainOutputs.Drawings(p))) Ui.Open(MainOutputs.Drawings(p)); else OpenFolderOf(drawn == null ? null : drawn.OutputFolder, "*.dwg"); }));

            // One Etabs entry.
            string finalEtabs = First(MainOutputs.EtabsModel(p), sized == null ? null : sized.Model, lastModel);
            // The model path is the first existing file among the collected model, step 2's model
            // and lastModel. The entry is titled as the final model when step 2 has a record or
            // the whole chain ran.
            col.Children.Add(Item(sized != null || !partial ? "مدل نهایی ایتبس" : "مدل ایتبس",
                                  Path.GetFileName(finalEtabs) ?? "",
                                  () => { if (!Ui.Open(finalEtabs)) Ui.Say(_shell, "مدل پیدا نشد."); }));

            // The 2016 export is offered only when the chosen model file actually exists.
            if (!string.IsNullOrWhiteSpace(finalEtabs) && File.Exists(finalEtabs))
                col.Children.Add(Item("دریافت ورژن 2016", "تبدیل سریع تغییرات به فایل ایتبس ۱۶ (Etabs16Bridge یا .e2k)",
                                      () => ExportToEtabs16(p.OwnModel, finalEtabs),
                                      "دریافت 2016"));

            // The foundation model entry appears only if the collected file exists.
            if (File.Exists(MainOutputs.SafeModel(p)))
                col.Children.Add(Item("مدل SAFE پی", Path.GetFileName(MainOutputs.SafeModel(p)),
                                      () => { if (!Ui.Open(MainOutputs.SafeModel(p))) Ui.Say(_shell, "مدل پیدا نشد."); }));

            // Points at the details folder, which keeps reports, logs, CSV tables and helper
            // models out of the main folder.
            col.Children.Add(Item("جزئیات هر مرحله", "گزارش‌ها، لاگ، جدول‌های CSV و مدل‌های کمکی",
                                  () => { if (!Ui.Open(MainOutputs.Details(p))) Ui.Say(_shell, "پوشه پیدا نشد."); }));

            // Adds one warning per failed step with its count of failed checks, Total minus
            // Passed. For example, 12 total and 9 passed gives 3.
            foreach (var d in failed)
                col.Children.Add(Ui.Note("«" + ChainStep.ForMaterial(p.IsSteel)[d.Index].Title + "»: " + (d.Total - d.Passed) + " کنترل قبول نشد. گزارش همان مرحله، عضو مربوط و علت را مشخص می‌کند؛ مقطع را بزرگ‌تر کنید یا تنظیمات را بررسی کنید و همان مرحله را دوباره اجرا کنید.", Theme.Warn, Theme.WarnSoft));

            // Items the code says do not apply — say so, so a user does not hunt for them.
            var na = p.Done.Where(d => d.NotApplicable != null).SelectMany(d => d.NotApplicable).Distinct().ToList();
            // Not-applicable items are merged across all steps with duplicates removed, then
            // joined into a single muted line.
            if (na.Count > 0)
                col.Children.Add(Ui.Muted("موضوعیت ندارد (نه قبول و نه رد): " + string.Join("؛ ", na), 12.5));

            var open = Ui.Primary("باز کردن پوشهٔ خروجی", () => { if (!Ui.Open(main)) Ui.Say(_shell, "پوشه پیدا نشد."); });
            // Continuing is offered only when the run stopped before step 5 and lastModel exists
            // on disk. It clears the project and opens the task screen on that model.
            Button next = p.LastIndex < 5 && lastModel != null && File.Exists(lastModel)
                ? Ui.Outline("ادامه روی این مدل…", () => { _shell.Project = null; _shell.ShowTask(lastModel); }) : null;
            // When there is no continue button, the footer's second slot holds the open-folder
            // button alone.
            col.Children.Add(Ui.Footer(Ui.Outline("پروژهٔ جدید", () => { _shell.Project = null; _shell.ShowDrawing(); }),
                                       next == null ? (UIElement)open : Ui.Buttons(open, next)));
            Content = col;
        }

        /// <summary>
        /// Returns the first argument that is non-blank and names an existing file, or null. For
        /// example, (null, missing.edb, b.edb) gives b.edb.
        /// </summary>
        private static string First(params string[] files)
        {
            return files.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f));
        }

        /// <summary>One action → only the files that action changed.</summary>
        private void Single(StackPanel col, ProjectState p)
        {
            // Reads OnlyStep.Value, so a single-action project must have OnlyStep set.
            var step = ChainStep.ForMaterial(p.IsSteel)[p.OnlyStep.Value];
            var rec = p.Record(step.Index);

            col.Children.Add(Ui.P("«" + step.Title + "» روی " + Path.GetFileName(p.OwnModel) + " اجرا شد. مدل شما تغییری نکرد؛ نتیجه در پوشهٔ خروجی است.", 14.5));
            // With no record, neither the pass note nor the failure note is added.
            if (rec != null && rec.AllPassed)
                col.Children.Add(Ui.Note("✔ همهٔ کنترل‌های این مرحله قبول شد (" + ChainRunner.Num(rec.Passed) + " از " + ChainRunner.Num(rec.Total) + ").", Theme.Ok, Theme.OkSoft));
            else if (rec != null)
                col.Children.Add(Ui.Note(ChainRunner.Num(rec.Total - rec.Passed) + " کنترل قبول نشد. گزارش این مرحله در پوشهٔ خروجی، عضو مربوط و علت را مشخص می‌کند.", Theme.Warn, Theme.WarnSoft));
            if (rec != null && rec.NotApplicable != null && rec.NotApplicable.Count > 0)
                col.Children.Add(Ui.Muted("موضوعیت ندارد (نه قبول و نه رد): " + string.Join("؛ ", rec.NotApplicable), 12.5));

            string folder = rec == null ? null : rec.OutputFolder;
            // The drawings step offers its drawings. Otherwise a model entry is shown only for
            // step indexes up to 2 that produced a model.
            if (step.Index == 4)
                col.Children.Add(Item("نقشه‌های اجرایی", "در اتوکد", () => OpenFolderOf(folder, "*.dwg")));
            else if (rec != null && !string.IsNullOrWhiteSpace(rec.Model) && step.Index <= 2)
            {
                col.Children.Add(Item("مدل خروجی", Path.GetFileName(rec.Model),
                                      () => { if (!Ui.Open(rec.Model)) Ui.Say(_shell, "مدل پیدا نشد."); }));
                // The export entry needs the output model to exist on disk, just as in the chain
                // summary.
                if (File.Exists(rec.Model))
                    col.Children.Add(Item("دریافت ورژن 2016", "تبدیل سریع تغییرات به فایل ایتبس ۱۶ (Etabs16Bridge یا .e2k)",
                                          () => ExportToEtabs16(p.OwnModel, rec.Model),
                                          "دریافت 2016"));
            }

            // Gather what a single action chose to keep, into the tidy folder, so the same screen
            // offers a clean folder before anything else.
            MainOutputs.Collect(p);
            // The tidy folder is collected and a failing Save is ignored, the same as in the chain
            // summary.
            try { p.Save(); } catch { }

            col.Children.Add(Item("خروجی‌های اصلی (تمیز و تحویلی)",
                                  "فقط مدل نهایی، مدل‌های کنترل (پریود/۲۵٪/۵۰٪)، فایل آخر SAFE، نقشه‌های DWG و گزارش‌ها",
                                  () => { if (!Ui.Open(MainOutputs.Main(p))) Ui.Say(_shell, "پوشه پیدا نشد."); }));

            col.Children.Add(Item("جزئیات و فایل‌های میانی", "جدول‌های CSV، لاگ و فایل‌های کمکی این اجرا",
                                  () => { if (!Ui.Open(folder)) Ui.Say(_shell, "پوشه پیدا نشد."); }));

            // The follow-up action works on this step's output model when it exists, and on the
            // user's own model otherwise.
            string next = rec != null && !string.IsNullOrWhiteSpace(rec.Model) && File.Exists(rec.Model) ? rec.Model : p.OwnModel;
            col.Children.Add(Ui.Footer(Ui.Outline("پروژهٔ جدید", () => { _shell.Project = null; _shell.ShowDrawing(); }),
                                       Ui.Primary("کار دیگری روی این مدل", () => { _shell.Project = null; _shell.ShowTask(next); })));
        }

        /// <summary>
        /// Shows the export window modally, owned by the shell, so the page waits until the window
        /// closes.
        /// </summary>
        private void ExportToEtabs16(string originalModel, string finalModel)
        {
            var win = new ETABS.Desktop.Views.Etabs16ExportWindow(finalModel, originalModel)
            {
                Owner = _shell
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Builds a card: a star-width column holds the wrapping title and muted subtitle, and an
        /// auto-width column holds the button, centred vertically and spaced 12 to the left.
        /// </summary>
        private static UIElement Item(string title, string sub, Action open, string buttonText = "باز کردن")
        {
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            var st = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
            st.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            st.Children.Add(Ui.Muted(sub, 12.5));
            grid.Children.Add(st);
            var button = Ui.Outline(buttonText, open);
            button.Margin = new Thickness(12, 0, 0, 0);
            button.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
            return Ui.Card(grid);
        }

        private static UIElement PathLine(string path)
        {
            // A path inside a right-to-left sentence is shown reading right to left otherwise.
            var t = Ui.Muted(path, 12);
            // Forcing left-to-right keeps the path's separators in order, and right alignment
            // keeps it in line with the right-to-left text around it.
            t.FlowDirection = FlowDirection.LeftToRight;
            t.TextAlignment = TextAlignment.Right;
            // The negative top margin pulls the path up under the note above it.
            t.Margin = new Thickness(0, -4, 0, 12);
            return t;
        }

        /// <summary>Reveal the first file of a kind in a folder, or open the folder.</summary>
        private void OpenFolderOf(string folder, string pattern)
        {
            // A blank or missing folder shows a message and returns before any search.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { Ui.Say(_shell, "پوشه پیدا نشد."); return; }
            // The pattern is matched in every subfolder, and only the first match is used.
            string f = Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).FirstOrDefault();
            // Reveals the matched file, or opens the folder when nothing matches.
            if (f != null) Ui.Reveal(f); else Ui.Open(folder);
        }
    }
}
