/*
 * Drives .epp project files from the File menu. Pick opens a file chooser and passes the chosen
 * file to Open. Save asks what to include, writes through ProjectFile.Save and reports the
 * outcome. Open either restarts in the file's code profile, or opens the file in place after
 * keeping a snapshot of the current project. Both Save and Open-in-place require
 * shell.EnsureSettings first and stop if it fails.
 */
using System;
using System.IO;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>The File menu's project files (.epp): choose, save and open, with their questions and messages.</summary>
    public static class ProjectFileUi
    {
        public static void Pick(ShellWindow shell)
        {
            var dlg = new OpenFileDialog { Filter = "پروژهٔ brarovel (*.epp)|*.epp", Title = "باز کردن پروژه" };
            if (dlg.ShowDialog(shell) == true) Open(shell, dlg.FileName);
        }

        public static void Save(ShellWindow shell)
        {
            if (!shell.EnsureSettings()) return;
            var p = shell.Project;
            var model = ProjectFile.ModelOf(p);
            // The drawing is included only if the project's drawing path exists on disk. A null
            // path becomes "" and counts as missing.
            bool withDrawing = p != null && File.Exists(p.Drawing ?? "");
            // The question is asked only when there is a model, thanks to short-circuiting. Its
            // size in megabytes is shown with at most one decimal, e.g. "12.3 MB".
            bool withModel = model != null && Ui.Ask(shell, "مدل ایتبس این پروژه (" + Ui.Ltr(ProjectFile.ModelMegabytes(model).ToString("0.#") + " MB") + ") هم در فایل ذخیره شود؟");
            var dlg = new SaveFileDialog { Filter = "پروژهٔ brarovel (*.epp)|*.epp", FileName = ProjectFile.DefaultFileName(p), Title = "ذخیرهٔ پروژه" };
            if (dlg.ShowDialog(shell) != true) return;
            try
            {
                // Unsaved control values are included only when the settings page is the page
                // currently shown.
                var page = shell.CurrentPage as SettingsPage;
                var license = AppServices.CurrentLicense;
                ProjectFile.Save(dlg.FileName, shell.Settings, p, page == null ? null : page.PendingControls(), withDrawing, withModel,
                    license == null ? null : license.FullName);
                Ui.Say(shell, "پروژه ذخیره شد:\n" + Ui.Ltr(dlg.FileName));
            }
            catch (Exception ex)
            {
                AppLog.Write("epp save: " + ex);
                Ui.Say(shell, "پروژه ذخیره نشد: " + ex.Message);
            }
        }

        /// <summary>A file of another code profile restarts the program in that profile; the current project is kept as a snapshot first.</summary>
        public static void Open(ShellWindow shell, string file)
        {
            var profile = CodeProfile.OfProjectFile(file);
            // A file of another available profile is handed off before EnsureSettings runs. An
            // unknown or unavailable profile falls through and opens under the current one.
            if (profile != null && profile != CodeProfile.Current && CodeProfile.IsAvailable(profile)) { shell.SwitchCode(profile, file); return; }
            if (!shell.EnsureSettings()) return;
            try
            {
                // The file is checked before any snapshot is taken, so a bad file leaves the
                // current project untouched.
                ProjectFile.Check(file);
                var previous = shell.Project;
                string snapshot = null;
                // Only a project that isn't single is snapshotted. The snapshot travels with the
                // result along with the previous name.
                if (previous != null && !previous.IsSingle)
                {
                    var page = shell.CurrentPage as SettingsPage;
                    var license = AppServices.CurrentLicense;
                    snapshot = ProjectFile.SaveSnapshot(shell.Settings, previous, page == null ? null : page.PendingControls(), license == null ? null : license.FullName);
                }
                var result = ProjectFile.Open(file, shell.Settings);
                result.Snapshot = snapshot;
                result.PreviousName = previous == null ? null : previous.Name;
                // The shell's state is set before ShowSettings so the settings page is built from
                // the newly opened project.
                shell.Opened = result;
                shell.Project = result.Project;
                shell.SelectedIsSteel = result.Project.IsSteel;
                shell.ShowSettings();
            }
            catch (ProjectFile.Problem ex) { Ui.Say(shell, ex.Message); }
            catch (Exception ex)
            {
                AppLog.Write("epp open: " + ex);
                Ui.Say(shell, "فایل پروژه باز نشد: " + ex.Message);
            }
        }
    }
}
