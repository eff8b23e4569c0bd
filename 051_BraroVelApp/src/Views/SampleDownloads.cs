/*
 * Copies bundled sample files out of the install folder to a location the user picks in a save
 * dialog. Drawing, Template and SampleModel each choose their source files. They then hand off
 * either to Save, which copies one file plus an optional companion, or to SaveZip, which packs a
 * version-21 model and a version-16 model into one archive through AddPair. Text finds the .$et
 * text beside a model so it travels with the model. A missing source or a failed copy is reported
 * through Ui.Say, and a successful save offers to reveal the file through Ui.Ask.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The shipped sample drawing and ETABS template, saved on demand to wherever
    /// the user asks.
    /// </summary>
    public static class SampleDownloads
    {
        /// <summary>
        /// This is recomputed on each access, so it follows the current CodeProfile. Its non-Canada
        /// wording describes the ZIP that Template and SampleModel build whenever a version-16 file
        /// is present.
        /// </summary>
        public static string VersionNote =>
            CodeProfile.Current.IsCanada
                ? "فایل‌های ایتبس با نسخهٔ " + CodeProfile.Current.EtabsMajor + " ذخیره شده‌اند و در همین نسخه یا جدیدتر باز می‌شوند."
                : "فایل‌های ایتبس در هر دو نسخهٔ " + CodeProfile.Current.EtabsMajor + " و 16.2.1 (داخل فایل ZIP) در اختیار شما قرار می‌گیرند.";

        public static void Drawing(System.Windows.Window owner)
        {
            // Prefer the AutoCAD-native .dwg sample; fall back to the
            // always-bundled .dxf if the .dwg isn't shipped.
            var nativeDwg = System.IO.Path.Combine(AppPaths.Samples, "brarovel-sample.dwg");
            var nativeExists = System.IO.File.Exists(nativeDwg);
            // When the .dwg exists, the .dxf becomes its companion and is saved beside it under
            // the same base name. Otherwise the .dxf is saved alone, with no companion.
            string src = nativeExists ? nativeDwg : AppPaths.SampleDrawing;
            string companion = nativeExists ? AppPaths.SampleDrawing : null;
            Save(owner, src, companion, "نقشهٔ نمونهٔ اتوکد",
                 nativeExists ? "نقشهٔ اتوکد (*.dwg)|*.dwg" : "نقشهٔ اتوکد (*.dxf)|*.dxf");
        }

        public static void Template(System.Windows.Window owner)
        {
            var edb21 = AppPaths.TemplateModel;                                // .EDB
            var dir = System.IO.Path.GetDirectoryName(edb21) ?? "";
            var edb16 = System.IO.Path.Combine(dir, "brarovel-template-v16.EDB");
            var e2k16 = System.IO.Path.Combine(dir, "brarovel-template-v16.e2k");
            // Prefers the version-16 .EDB and falls back to the .e2k. When neither exists the
            // result is null, which forces the single-file Save below.
            var has16 = System.IO.File.Exists(edb16) ? edb16
                      : (System.IO.File.Exists(e2k16) ? e2k16 : null);
            // The Canada profile never zips, even when a version-16 file exists.
            if (!CodeProfile.Current.IsCanada && has16 != null)
            {
                SaveZip(owner, "brarovel-template.zip",
                        "قالب ایتبس (نسخه ۲۱ و ۱۶.۲.۱)", edb21, has16);
                return;
            }
            // The template's .$et text, when present, is passed as the companion, so it is saved
            // under the name the user picks but keeps its own extension.
            Save(owner, edb21, Text(edb21), "قالب ایتبس", "مدل ایتبس (*.EDB)|*.EDB");
        }

        // Same pairing for the sample model.
        public static void SampleModel(System.Windows.Window owner)
        {
            var edb21 = System.IO.Path.Combine(AppPaths.Samples, "brarovel-sample-model.EDB");
            var edb16 = System.IO.Path.Combine(AppPaths.Samples, "brarovel-sample-model-v16.EDB");
            var e2k16 = System.IO.Path.Combine(AppPaths.Samples, "brarovel-sample-model-v16.e2k");
            var has16 = System.IO.File.Exists(edb16) ? edb16
                      : (System.IO.File.Exists(e2k16) ? e2k16 : null);
            if (!CodeProfile.Current.IsCanada && has16 != null)
            {
                SaveZip(owner, "brarovel-sample-model.zip",
                        "مدل نمونهٔ ایتبس (نسخه ۲۱ و ۱۶.۲.۱)", edb21, has16);
                return;
            }
            Save(owner, edb21, Text(edb21), "مدل نمونهٔ ایتبس", "مدل ایتبس (*.EDB)|*.EDB");
        }

        static void SaveZip(System.Windows.Window owner, string defaultZipName,
                            string title, string edbV21, string edbV16)
        {
            // Carries on if at least one of the two models exists. AddPair skips the missing one,
            // so the archive can end up with a single folder.
            if (!System.IO.File.Exists(edbV21 ?? "") && !System.IO.File.Exists(edbV16 ?? ""))
            { Ui.Say(owner, title + " در پوشهٔ برنامه پیدا نشد. برنامه را دوباره نصب کنید."); return; }

            // If the Documents folder is missing, InitialDirectory stays null and the dialog picks
            // its own starting folder.
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var dlg = new SaveFileDialog
            {
                Title = "ذخیرهٔ " + title,
                FileName = defaultZipName,
                Filter = "فایل فشرده (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Directory.Exists(docs) ? docs : null,
            };
            if (dlg.ShowDialog(owner) != true) return;
            string target = dlg.FileName;
            try
            {
                // ZipArchiveMode.Create fails on an existing file, so the target is deleted first;
                // that lets an overwrite the user confirmed in the dialog go through.
                if (File.Exists(target)) File.Delete(target);
                using (var zip = System.IO.Compression.ZipFile.Open(target, ZipArchiveMode.Create))
                {
                    // Each version goes into its own top-level folder, for example
                    // ETABS-21/<model>.EDB plus its .$et, and
                    // ETABS-16.2.1/brarovel-template-v16.EDB.
                    AddPair(zip, "ETABS-21",   edbV21);
                    AddPair(zip, "ETABS-16.2.1", edbV16);
                }
                if (Ui.Ask(owner, title + " ذخیره شد: " + Ui.Ltr(System.IO.Path.GetFileName(target))
                                  + "\n\nپوشهٔ آن باز شود؟"))
                    Ui.Reveal(target);
            }
            catch (Exception ex)
            { Ui.Say(owner, title + " ذخیره نشد: " + ex.Message); }
        }

        /// <summary>One version's model plus its .$et text, if there is one.</summary>
        static void AddPair(ZipArchive zip, string folder, string edb)
        {
            // A null, blank or missing path adds nothing. This is how a version that isn't shipped
            // drops out of the archive.
            if (string.IsNullOrWhiteSpace(edb) || !File.Exists(edb)) return;
            zip.CreateEntryFromFile(edb, folder + "/" + System.IO.Path.GetFileName(edb),
                                    CompressionLevel.Optimal);
            var text = Text(edb);
            if (text != null && File.Exists(text))
                zip.CreateEntryFromFile(text, folder + "/" + System.IO.Path.GetFileName(text),
                                        CompressionLevel.Optimal);
        }

        /// <summary>The .$et text beside a model file, if there is one.</summary>
        static string Text(string edb)
        {
            // Swaps only the extension, so C:\x\model.EDB is looked up as C:\x\model.$et.
            var t = System.IO.Path.ChangeExtension(edb, ".$et");
            return File.Exists(t) ? t : null;
        }

        static void Save(System.Windows.Window owner, string source, string companion,
                         string title, string filter)
        {
            // A null or missing source stops here with a reinstall message, before any dialog
            // opens.
            if (!File.Exists(source ?? ""))
            { Ui.Say(owner, title + " در پوشهٔ برنامه پیدا نشد. برنامه را دوباره نصب کنید."); return; }

            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var dlg = new SaveFileDialog
            {
                Title = "ذخیرهٔ " + title,
                FileName = System.IO.Path.GetFileName(source),
                Filter = filter,
                DefaultExt = System.IO.Path.GetExtension(source),
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Directory.Exists(docs) ? docs : null,
            };
            if (dlg.ShowDialog(owner) != true) return;
            string target = dlg.FileName;
            try
            {
                // Full paths are compared case-insensitively, matching Windows paths. Picking the
                // source file itself returns quietly, with no copy, no companion and no
                // confirmation.
                if (string.Equals(System.IO.Path.GetFullPath(target),
                                  System.IO.Path.GetFullPath(source),
                                  StringComparison.OrdinalIgnoreCase))
                    return; // already sitting where it belongs
                File.Copy(source, target, true);

                // The companion file travels with it.
                string savedAlso = null;
                if (companion != null)
                {
                    // The companion takes the target's base name. Saving the drawing as
                    // D:\work\tower.dwg also writes D:\work\tower.dxf, overwriting any existing
                    // file there without a prompt of its own.
                    savedAlso = System.IO.Path.ChangeExtension(target, System.IO.Path.GetExtension(companion));
                    File.Copy(companion, savedAlso, true);
                }

                // Copied from a read-only install they stay read-only. They are the user's now.
                foreach (var p in new[] { target, savedAlso })
                {
                    if (p == null) continue;
                    // Only the ReadOnly bit is cleared; every other attribute is kept.
                    File.SetAttributes(p, File.GetAttributes(p) & ~FileAttributes.ReadOnly);
                }

                // Each file name is wrapped in Ui.Ltr. When a companion was written, its name is
                // appended after a joining word.
                var what = Ui.Ltr(System.IO.Path.GetFileName(target)) + (savedAlso != null
                    ? " و " + Ui.Ltr(System.IO.Path.GetFileName(savedAlso)) : "");
                if (Ui.Ask(owner, title + " ذخیره شد: " + what + "\n\nپوشهٔ آن باز شود؟"))
                    Ui.Reveal(target);
            }
            catch (Exception ex)
            { Ui.Say(owner, title + " ذخیره نشد: " + ex.Message); }
        }
    }
}
