/*
 * Opens a non-modal pick window that hosts one of three editor pages, and hands the chosen value
 * back through a callback. Install points PluginForm.MapPicker at Open and stores the shell, which
 * later gives the default owner and the model path. For structural plan picks, CurrentModel finds
 * the model file and ReadOnlyCopy serves a cached copy under the app data folder, so the plan page
 * is given only the copy. The cached ETABS session is closed when the shell closes and before any
 * cached copy is replaced.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using ETABS.Desktop.Views;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public class PlanPickWindow : Window
    {
        /// <summary>
        /// Set by Install and null until then, so Open has no fallback owner and CurrentModel goes
        /// straight to ProjectSession.CurrentModelPath.
        /// </summary>
        private static ShellWindow _shell;

        /// <summary>
        /// Must run before any picker is requested, because it is what makes PluginForm.MapPicker
        /// point at Open; the Closed handler tears down the cached ETABS session when the shell
        /// goes away.
        /// </summary>
        public static void Install(ShellWindow shell)
        {
            _shell = shell;
            PluginForm.MapPicker = Open;
            shell.Closed += (_, __) => CloseHiddenEtabs();
        }

        /// <summary>
        /// Failures while closing are only logged, so shutdown and ReadOnlyCopy can call this
        /// without it throwing.
        /// </summary>
        public static void CloseHiddenEtabs()
        {
            try { EtabsSessionCache.CloseCurrent(); }
            catch (Exception ex) { AppLog.Write("pick close: " + ex.Message); }
        }

        /// <summary>
        /// pick chooses the page: a value starting with archplan or structfix in any case opens the
        /// matching editor, with the text after the first '|' as its state. For example,
        /// "structfix|a|b" gives state "a|b", and a value with no '|' gives "". Any other value
        /// opens the structure plan on a copy of the current model. onPicked runs only on confirm;
        /// cancel, a missing model or a failed copy never call it.
        /// </summary>
        private static void Open(FrameworkElement source, string pick, string existing, Action<string> onPicked)
        {
            Func<string> result;
            Action<EventHandler> confirmed, cancelled;
            var owner = (source == null ? null : Window.GetWindow(source)) ?? _shell;

            pick = pick ?? "";
            UserControl page;

            if (pick.StartsWith("archplan", StringComparison.OrdinalIgnoreCase) || pick.StartsWith("structfix", StringComparison.OrdinalIgnoreCase))
            {
                var p = pick.IndexOf('|');
                var state = p >= 0 ? pick.Substring(p + 1) : "";
                if (pick.StartsWith("archplan", StringComparison.OrdinalIgnoreCase))
                {
                    var editor = new ArchPlanEditorPage(state, existing);
                    page = editor; result = () => editor.Result; confirmed = h => editor.Confirmed += h; cancelled = h => editor.Cancelled += h;
                }
                else
                {
                    var fixer = new StructFixEditorPage(state, existing);
                    page = fixer; result = () => fixer.Result; confirmed = h => fixer.Confirmed += h; cancelled = h => fixer.Cancelled += h;
                }
            }
            else
            {
                var model = CurrentModel();
                // A blank path, or a file that no longer exists, ends here with an explanation and
                // no window.
                if (string.IsNullOrWhiteSpace(model) || !File.Exists(model))
                {
                    Ui.Say(owner, "هنوز مدل ایتبسی برای نمایش روی نقشه وجود ندارد.\n\n«انتخاب از نقشه» تیرها و ستون‌های یک مدل ایتبس را نمایش می‌دهد. در مسیر «مدل ایتبس آماده دارم» مدل خودتان نمایش داده می‌شود و در اجرای کامل، پس از مرحلهٔ «ساخت مدل»، مدل ساخته‌شده.");
                    return;
                }

                string readOnlyModel;
                // Copy failures such as IO errors are logged with the full exception and reported
                // to the user, and no window opens.
                try { readOnlyModel = ReadOnlyCopy(model); }
                catch (Exception ex)
                {
                    AppLog.Write("pick copy: " + ex);
                    Ui.Say(owner, "کپی مدل برای نمایش روی نقشه ساخته نشد:\n" + ex.Message);
                    return;
                }

                var plan = new StructurePlanPage(readOnlyModel, existing, MapPickerHelper.PurposeOf(pick));
                var loading = plan.FindName("loadingText") as TextBlock;
                if (loading != null) loading.Foreground = Brushes.White;
                page = plan; result = () => plan.SelectedLabels; confirmed = h => plan.Confirmed += h; cancelled = h => plan.Cancelled += h;
            }

            // در پنجرهٔ واقعی، ارتفاع ثابت را برمی‌دارد تا به پنجره برسد
            page.ClearValue(FrameworkElement.HeightProperty);
            var win = new PlanPickWindow(page, owner);
            // done lets the callback fire at most once, so a second confirm or a confirm after
            // cancel is ignored.
            bool done = false;
            confirmed((_, __) =>
            {
                if (done) return;
                done = true;
                var value = result();
                // The window closes before onPicked runs, so the callback sees the picker already
                // gone.
                win.Close();
                if (onPicked != null) onPicked(value);
            });
            cancelled((_, __) => { done = true; win.Close(); });
            // Show rather than ShowDialog, so Open returns at once and the result arrives later
            // through onPicked.
            win.Show();
        }

        private PlanPickWindow(UserControl page, Window owner)
        {
            Title = "انتخاب از نقشه — brarovel";
            FlowDirection = FlowDirection.RightToLeft;
            Background = Theme.B(Theme.Bg);
            Content = page;
            ShowInTaskbar = true;
            // Activating the owner on closing brings the shell back to the front when the
            // non-modal picker goes away.
            Closing += (_, __) =>
            {
                if (Owner != null) Owner.Activate();
            };

            // A visible owner gives a window 40 units smaller than the owner, with floors of 1000
            // by 680. For example, a 1400×900 owner gives 1360×860, and a 900-wide owner still
            // gives 1000. A missing or hidden owner gives a fixed 1200×800 centred on screen.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Width = Math.Max(1000, owner.ActualWidth - 40);
                Height = Math.Max(680, owner.ActualHeight - 40);
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Width = 1200; Height = 800;
            }
        }

        /// <summary>
        /// Tries the model of the shell's current SingleControlPage if that file exists, then the
        /// project's models, and falls back to ProjectSession.CurrentModelPath only when there is
        /// no shell or no project.
        /// </summary>
        private static string CurrentModel()
        {
            if (_shell != null)
            {
                if (_shell.CurrentPage is SingleControlPage single)
                {
                    if (File.Exists(single.Model ?? "")) return single.Model;
                }

                var project = _shell.Project;
                if (project != null)
                {
                    // A single-model project, or one with OwnModel set, returns OwnModel without
                    // checking that it exists; Open does that check. Otherwise the finished step
                    // with the highest Index whose model file exists wins, and the result is null
                    // when there is none.
                    if (project.IsSingle || !string.IsNullOrWhiteSpace(project.OwnModel)) return project.OwnModel;
                    var last = project.Done
                        .Where(d => !string.IsNullOrWhiteSpace(d.Model) && File.Exists(d.Model))
                        .OrderByDescending(d => d.Index).FirstOrDefault();
                    if (last != null) return last.Model;
                    return null;
                }
            }
            return ProjectSession.CurrentModelPath;
        }

        /// <summary>
        /// The copy lives in a folder named by the first 16 hex digits of the MD5 of the lowercased
        /// full path, so paths that differ only in case or relative form share one copy. A
        /// signature of last-write ticks and byte length decides reuse: a matching stamp returns
        /// the existing copy untouched.
        /// </summary>
        private static string ReadOnlyCopy(string model)
        {
            string key;
            using (var md5 = MD5.Create())
                key = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(model).ToLowerInvariant())))
                    .Replace("-", "").Substring(0, 16);

            var folder = Path.Combine(AppPaths.Data, "pick", key);
            var target = Path.Combine(folder, "model.EDB");
            var stamp = Path.Combine(folder, "source.txt");
            var signature = File.GetLastWriteTimeUtc(model).Ticks + "|" + new FileInfo(model).Length;

            if (File.Exists(target) && File.Exists(stamp) && File.ReadAllText(stamp) == signature)
                return target;

            // The cached session is closed first because the files below are about to be deleted
            // and overwritten; delete failures are ignored, and File.Copy overwrites the target
            // anyway.
            CloseHiddenEtabs();
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder))
                    try { File.Delete(file); } catch { }
            Directory.CreateDirectory(folder);
            File.Copy(model, target, true);
            // The stamp is written only after the copy succeeds, so a failed copy is never taken
            // for a cache hit on a later call.
            File.WriteAllText(stamp, signature);
            return target;
        }
    }
}
