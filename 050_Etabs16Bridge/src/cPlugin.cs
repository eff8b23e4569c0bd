/*
 * Applies design changes from a package file to the ETABS 2016 model that is open in the host,
 * through the ETABS2016 API. Main finds the package path in an environment variable or from a file
 * dialog run on an STA thread. ReadPackageJson turns the file into JSON text, either by AES
 * decryption and GZip decompression or by reading it as plain UTF-8, and ParsePackageEntries turns
 * that text into one or more entries. Each entry's batch goes to ApplyBatch, which runs its
 * commands in a fixed order behind a progress window that can be cancelled, restores the model's
 * units and saves if the batch asks for it. Main then shows ShowFinalGuideDialog with the saved
 * paths and the manual notes, and in every case calls Finish on the host callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Drawing;
using ETABS2016;

namespace Etabs16Bridge
{
    /// <summary>
    /// Marked COM-visible so the host can create this class and call Info and Main through COM; the
    /// public nested command classes are the shapes that the package JSON is deserialized into.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class cPlugin
    {
        public const string DefaultCommandFile = @"C:\Temp\etabs16_commands.json";

        /// <summary>
        /// Fills Text with a one-line description of the plugin for the host and returns 0, the
        /// success code that the API calls in this class also use.
        /// </summary>
        public int Info(ref string Text)
        {
            Text = "ETABS 2016 Bridge — Applies final design changes directly to ETABS 2016 (.EDB) without e2k conversion.";
            return 0;
        }

        // ---------- پنجرهٔ انتخاب بسته ----------
        private static string PickPackageFile(string initDir)
        {
            // Written by the worker thread below and read only after Join returns, so the caller
            // sees the path the dialog returned, or null.
            string selected = null;
            // ETABS16_PACKAGE, when it names an existing file, is taken without the dialog.
            string preset = Environment.GetEnvironmentVariable("ETABS16_PACKAGE");
            if (!string.IsNullOrEmpty(preset) && File.Exists(preset)) return preset;
            // Builds, shows and disposes the dialog in one call, so it can run either on the
            // current thread or on a new STA thread; it returns the chosen path, or null when the
            // user cancels or closes the dialog.
            Func<string> show = () =>
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "فایل بسته ETABS 2016 (*.ep16) را انتخاب کنید";
                    dlg.Filter = "بسته ETABS 2016 (*.ep16)|*.ep16|همه فایل‌ها (*.*)|*.*";
                    dlg.Multiselect = false;
                    // A missing or empty start folder is ignored, and the dialog then opens in its
                    // own default folder.
                    if (!string.IsNullOrEmpty(initDir) && Directory.Exists(initDir))
                    {
                        dlg.InitialDirectory = initDir;
                    }

                    return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
                }
            };

            // Windows Forms file dialogs need a single-threaded apartment, so the dialog is shown
            // directly only when the calling thread already is one.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return show();
            }
            // Otherwise a dedicated STA thread shows the dialog, and Join blocks the caller until
            // it closes, so the method still returns synchronously.
            var t = new Thread(() =>
            {
                selected = show();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return selected;
        }

        // ---------- قالب باینری بسته ----------
        // JSON بسته فشرده و رمزنگاری می‌شود تا محتوا در فایل قابل خواندن نباشد.
        private static string ReadPackageJson(string filePath)
        {
            // The whole file is read into memory, and the first four bytes pick the format: binary
            // package or plain JSON text.
            byte[] bytes = File.ReadAllBytes(filePath);

            // هدر: "EP16" (4) + IV (16) + Ciphertext
            if (bytes.Length > 20 && bytes[0] == 'E' && bytes[1] == 'P' && bytes[2] == '1' && bytes[3] == '6')
            {
                // The 16 bytes after the four-byte marker are the CBC initialization vector; in a
                // 100-byte file, bytes 4 to 19 are the IV and bytes 20 to 99 (80 bytes) are
                // ciphertext.
                byte[] iv = new byte[16];
                Buffer.BlockCopy(bytes, 4, iv, 0, 16);

                byte[] key;
                // Hashing a fixed built-in string with SHA-256 gives 32 bytes, the exact length a
                // 256-bit AES key needs.
                using (SHA256 sha = SHA256.Create())
                {
                    key = sha.ComputeHash(Encoding.UTF8.GetBytes("PACKAGE_KEY_PLACEHOLDER"));
                }

                using (Aes aes = Aes.Create())
                {
                    // Mode, padding, key and IV must match the settings used when the package was
                    // written; any mismatch makes decryption or the GZip step below throw, and
                    // Main's catch reports the exception.
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;

                    // Decryption reads the ciphertext in place, from offset 20 to the end of the
                    // array, through a CryptoStream that strips the PKCS7 padding.
                    using (MemoryStream inputStream = new MemoryStream(bytes, 20, bytes.Length - 20))
                    using (CryptoStream cryptoStream = new CryptoStream(inputStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (MemoryStream decrypted = new MemoryStream())
                    {
                        cryptoStream.CopyTo(decrypted);
                        // The decrypted bytes are a GZip stream, not JSON yet.
                        byte[] compressed = decrypted.ToArray();

                        // Decompressing the GZip data and decoding it as UTF-8 gives the JSON text
                        // of the package.
                        using (MemoryStream compressedStream = new MemoryStream(compressed))
                        using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Decompress))
                        using (StreamReader reader = new StreamReader(gzipStream, Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }

            // سازگاری با فایل‌های قدیمی متنی ساده
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Entry point the host calls with the open model and a callback. It picks a package,
        /// applies every entry in it to the model in turn, collects the saved file paths and the
        /// manual notes, and shows them in one final dialog. Early returns and exceptions all pass
        /// through the finally block, so the host is told the plugin has ended on every path.
        /// </summary>
        public void Main(ref cSapModel SapModel, ref cPluginCallback ISapPlugin)
        {
            // Timer handed to ApplyBatch, which stops it when a batch ends.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Without a model nothing can be applied; the user is told, and the finally block
                // still reports completion to the host.
                if (SapModel == null)
                {
                    MessageBox.Show("مدل ETABS در دسترس نیست.", "ETABS 2016", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // نمایشگر «انتخاب بسته ETABS 2016 (*.ep16)».
                string modelPath = "";
                // Any exception while reading the model path is swallowed and leaves an empty
                // string, for example when the model has not been saved yet.
                try { modelPath = SapModel.GetModelFilename(true); } catch { }
                // Start folder for the dialog: the model's folder when it exists, else C:\Temp
                // when that exists, else null. An unsaved model gives "" and then C:\Temp.
                string initDir = !string.IsNullOrEmpty(modelPath) ? Path.GetDirectoryName(modelPath) : null;
                if (string.IsNullOrEmpty(initDir) || !Directory.Exists(initDir))
                {
                    initDir = Directory.Exists(@"C:\Temp") ? @"C:\Temp" : null;
                }

                // A cancelled dialog, or a path that no longer exists, ends the plugin quietly
                // with no message.
                string pkgPath = PickPackageFile(initDir);
                if (string.IsNullOrWhiteSpace(pkgPath) || !File.Exists(pkgPath))
                {
                    return;
                }

                // Malformed JSON or a decryption error throws here and reaches the outer catch; a
                // package with no usable entry gets only a warning.
                var entries = ParsePackageEntries(pkgPath);
                if (entries == null || entries.Count == 0)
                {
                    MessageBox.Show("فایل انتخاب‌شده معتبر نیست:\n" + Path.GetFileName(pkgPath),
                        "ETABS 2016", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // اعمال یکایک تمام بسته‌های انتخاب‌شده در نسخهٔ 2016.
                var savedOutputs = new List<string>();
                // Each pair holds a display title and that entry's note list, in the order the
                // entries were applied, for the final dialog.
                var allManualNotes = new List<KeyValuePair<string, List<string>>>();
                bool cancelled = false;

                // Entries run in package order, and a cancel in one entry stops all the entries
                // after it.
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    // A null entry or an entry without a batch is skipped with no reopen, but the
                    // next real entry still reopens, because it has i > 0.
                    if (entry == null || entry.batch == null) continue;

                    // هر آیتم روی فایل اصلی و خام اولیه اعمال می‌شود
                    if (i > 0)
                    {
                        // From the second entry on, the file at modelPath is reopened first. If
                        // there is no path, the file is missing, OpenFile returns non-zero or
                        // throws, the remaining entries are dropped, and the dialog still shows
                        // the results so far.
                        bool reopened = false;
                        if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
                        {
                            try { reopened = SapModel.File.OpenFile(modelPath) == 0; } catch { }
                        }
                        if (!reopened)
                        {
                            MessageBox.Show("بازگشایی فایل اصلی مدل ممکن نشد؛ موارد باقی‌مانده بسته اعمال نشدند.",
                                "ETABS 2016", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        }
                    }

                    // Label that tells entries apart in the progress window; for the second of
                    // three entries titled "B" it gives "[2 از 3] B — ", and for a single entry it
                    // is empty.
                    string prefix = entries.Count > 1
                        ? ("[" + (i + 1) + " از " + entries.Count + "] " + (entry.title ?? "") + " — ")
                        : "";

                    // ApplyBatch returns a saved path only when its batch asked to save and the
                    // save succeeded.
                    ApplyOutcome outcome = ApplyBatch(SapModel, entry.batch, sw, prefix);

                    if (!string.IsNullOrEmpty(outcome.SavedPath))
                    {
                        savedOutputs.Add(outcome.SavedPath);
                    }
                    // Notes are kept even when the batch saved nothing. The title falls back to
                    // the saved file's name, or else to the package file's name, both without
                    // extension.
                    if (entry.batch.manualNotes != null && entry.batch.manualNotes.Count > 0)
                    {
                        string title = !string.IsNullOrEmpty(entry.title)
                            ? entry.title
                            : Path.GetFileNameWithoutExtension(!string.IsNullOrEmpty(outcome.SavedPath) ? outcome.SavedPath : pkgPath);
                        allManualNotes.Add(new KeyValuePair<string, List<string>>(title, entry.batch.manualNotes));
                    }

                    // The notes of the cancelled entry are already collected at this point, so
                    // they still appear in the final dialog.
                    if (outcome.Cancelled)
                    {
                        cancelled = true;
                        break;
                    }
                }

                ShowFinalGuideDialog(savedOutputs, allManualNotes, cancelled);
            }
            catch (Exception ex)
            {
                // Any unhandled exception from reading, parsing or applying ends up here. The
                // final dialog is then skipped, and changes already made to the open model stay in
                // it.
                MessageBox.Show("خطا در اجرای تبدیل:\n\n" + ex.Message, "ETABS 2016",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Finish is wrapped in its own try, so a failing callback cannot hide the outcome
                // above; a null callback is skipped.
                try
                {
                    if (ISapPlugin != null) ISapPlugin.Finish(0);
                }
                catch { }
            }
        }

        /// <summary>
        /// Result of one ApplyBatch call: SavedPath stays null unless a save succeeded, and
        /// Cancelled is true when the user stopped the batch.
        /// </summary>
        private sealed class ApplyOutcome
        {
            public string SavedPath;
            public bool Cancelled;
        }

        /// <summary>
        /// فرم پیشرفت سبک و بدون تایمر.
        /// </summary>
        private sealed class ProgressForm : Form
        {
            /// <summary>
            /// Set only by the cancel button. ApplyBatch reads it between commands, and since the
            /// form is modeless, clicks are only processed while Step runs DoEvents.
            /// </summary>
            public bool IsCancelled { get; private set; }

            private readonly ProgressBar _bar;
            private readonly Label _lblStage;
            private readonly Label _lblStats;
            /// <summary>
            /// Divisor for the percentage in Step, never below 1.
            /// </summary>
            private readonly int _total;

            /// <summary>
            /// Total is clamped to at least 1, so a batch with no commands cannot cause a division
            /// by zero in Step.
            /// </summary>
            public ProgressForm(int total)
            {
                _total = Math.Max(1, total);
                Text = "ETABS 2016 — در حال اعمال تغییرات";
                Width = 460;
                Height = 165;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                // With the control box hidden, the window has no close button; the cancel button
                // is the only way to stop a running batch.
                ControlBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                TopMost = true;
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
                Font = new Font("Tahoma", 9.0f);

                _lblStage = new Label { Text = "در حال آماده‌سازی...", Left = 16, Top = 14, Width = 416, Height = 22 };
                _bar = new ProgressBar { Left = 16, Top = 42, Width = 416, Height = 22, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
                _lblStats = new Label { Text = "0%", Left = 16, Top = 72, Width = 310, Height = 22 };

                var btnCancel = new Button { Text = "لغو", Left = 342, Top = 86, Width = 90, Height = 28 };
                // A click only asks for a stop: the command in progress finishes, and the loop
                // ends when it next reads IsCancelled.
                btnCancel.Click += (s, e) =>
                {
                    IsCancelled = true;
                    btnCancel.Enabled = false;
                    _lblStage.Text = "در حال توقف...";
                };

                Controls.Add(_lblStage);
                Controls.Add(_bar);
                Controls.Add(_lblStats);
                Controls.Add(btnCancel);
            }

            /// <summary>
            /// Updates the stage text and the bar, then pumps pending window messages so the form
            /// repaints and a cancel click can register during the long run of API calls.
            /// </summary>
            public void Step(string stage, int done, int applied, int skipped)
            {
                // Uses long arithmetic and clamps to the 0 to 100 range the bar accepts; done = 7
                // of _total = 20 gives 700 / 20 = 35%.
                int pct = (int)Math.Min(100, Math.Max(0, (done * 100L) / _total));
                _lblStage.Text = stage;
                _bar.Value = pct;
                _lblStats.Text = pct + "%";
                Application.DoEvents();
            }
        }

        /// <summary>
        /// یکی از بسته‌ها را روی مدل فعال اعمال می‌کند.
        /// </summary>
        private static ApplyOutcome ApplyBatch(cSapModel model, CommandBatch batch, Stopwatch sw, string titlePrefix)
        {
            // Applies one batch in a fixed order: rectangular, wall and slab sections; then frame
            // sections and modifiers; area sections and modifiers; frame loads and area loads;
            // combos; the design code; and last the save. Commands whose current model value
            // already matches are counted as skipped. API errors go into the log with their return
            // codes, and the loop moves on.
            var log = new StringBuilder();
            int applied = 0, skipped = 0, failed = 0;

            // A dry-run batch returns at once: no window, no model change, no saved path, not
            // cancelled.
            if (batch.dryRun)
            {
                return new ApplyOutcome();
            }

            // Each list item is one progress unit. The two extra units leave room for the
            // design-code step and the save step, which reports totalCommands directly. For
            // example, 3 rectangular sections and 5 frame assignments give 10.
            int totalCommands =
                CountOf(batch.defineRectSections) +
                CountOf(batch.defineWallSections) +
                CountOf(batch.defineSlabSections) +
                CountOf(batch.setFrameSections) +
                CountOf(batch.setFrameModifiers) +
                CountOf(batch.setAreaSections) +
                CountOf(batch.setAreaModifiers) +
                CountOf(batch.setFrameLoads) +
                CountOf(batch.setAreaLoads) +
                CountOf(batch.addCombos) + 2;

            // Counts visited items, including invalid and skipped ones, so the bar still moves
            // when nothing is applied.
            int done = 0;
            bool cancelled = false;

            // The progress window is modeless and is disposed when this block ends, after the
            // save.
            using (var form = new ProgressForm(totalCommands))
            {
                if (!string.IsNullOrEmpty(titlePrefix))
                {
                    form.Text = titlePrefix + "در حال آماده‌سازی ETABS 2016";
                }
                form.Show();
                form.Step("در حال آماده‌سازی...", 0, applied, skipped);

                // Unlocking before any edit lets a model locked by earlier analysis accept the set
                // calls below.
                if (batch.unlock)
                {
                    model.SetModelIsLocked(false);
                }

                // All values in the batch are read in the units it names. The model switches only
                // when those units parse and differ from the current ones, and changedUnits
                // records a successful switch so the units can be restored later.
                var orgUnits = model.GetPresentUnits();
                bool changedUnits = false;
                if (TryParseUnits(batch.units, out eUnits wantUnits))
                {
                    if (wantUnits != orgUnits)
                    {
                        if (model.SetPresentUnits(wantUnits) == 0)
                        {
                            changedUnits = true;
                        }
                    }
                }

                // ---- Prefetch Model Lists to avoid redundant lookups (Boost I/O performance) ----
                var frameNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Section property names already in the model are loaded once. Lookups ignore
                // case, and a failed API call leaves the set empty, so every definition is then
                // treated as new.
                try
                {
                    int n = 0; string[] arr = null;
                    if (model.PropFrame.GetNameList(ref n, ref arr) == 0 && arr != null)
                    {
                        foreach (var x in arr) frameNames.Add(x);
                    }
                }
                catch { }

                // Area property names, used to skip wall and slab definitions that already exist.
                var areaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    int n = 0; string[] arr = null;
                    if (model.PropArea.GetNameList(ref n, ref arr) == 0 && arr != null)
                    {
                        foreach (var x in arr) areaNames.Add(x);
                    }
                }
                catch { }

                // Existing combo names, used to skip combos that are not marked replace.
                var comboNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    int n = 0; string[] arr = null;
                    if (model.RespCombo.GetNameList(ref n, ref arr) == 0 && arr != null)
                    {
                        foreach (var x in arr) comboNames.Add(x);
                    }
                }
                catch { }

                // Cache label to unique name mapping for frames and areas
                var frameLabelMap = BuildFrameLabelMap(model);
                // Both maps take keys of the form label@story and give the object's unique name;
                // the Resolve*Cached helpers use them.
                var areaLabelMap = BuildAreaLabelMap(model);

                // The finally block below restores the original units even when an API call
                // throws; the exception then goes on to Main.
                try
                {
                    // ----------------- ۱. تعریف / اصلاح مقاطع -----------------
                    if (!cancelled && batch.defineRectSections != null)
                    {
                        // Rectangular frame sections come before the assignments below, so frames
                        // can be given a section defined in the same batch.
                        foreach (var rs in batch.defineRectSections)
                        {
                            // Cancel is checked before each item; once it is set, the !cancelled
                            // guards skip every later group.
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;

                            // An item without a name or material is dropped silently, counted
                            // neither as skipped nor as failed.
                            if (string.IsNullOrWhiteSpace(rs.name) || string.IsNullOrWhiteSpace(rs.material)) continue;

                            // Only depth and width are compared, within 0.01 in the batch units,
                            // so a 0.505 by 0.30 request for an existing 0.50 by 0.30 section is
                            // skipped even if its material or rebar differ. If GetRectangle fails,
                            // the section is set anyway.
                            if (frameNames.Contains(rs.name))
                            {
                                string fFile = "", fMat = "", fNotes = "", fGuid = "";
                                double fDepth = 0, fWidth = 0;
                                int fColor = 0;
                                int ret0 = model.PropFrame.GetRectangle(rs.name, ref fFile, ref fMat, ref fDepth, ref fWidth, ref fColor, ref fNotes, ref fGuid);
                                if (ret0 == 0 && Math.Abs(fDepth - rs.depth) < 0.01 && Math.Abs(fWidth - rs.width) < 0.01)
                                {
                                    skipped++;
                                    // On the skip path the window updates only on every tenth
                                    // item, to limit the cost of redrawing.
                                    if (done % 10 == 0) form.Step("بررسی مقاطع بتنی...", done, applied, skipped);
                                    continue;
                                }
                            }

                            form.Step($"تعریف مقطع {rs.name}...", done, applied, skipped);
                            // SetRectangle creates the property or overwrites the one with the
                            // same name.
                            int ret = model.PropFrame.SetRectangle(rs.name, rs.material, rs.depth, rs.width);
                            if (ret == 0)
                            {
                                applied++;
                                // Adding the name means a later item with the same name in this
                                // batch goes through the dimension check.
                                frameNames.Add(rs.name);

                                // فولادگذاری تیر
                                if (rs.beamRebar != null)
                                {
                                    // Beam rebar wins: column rebar is used only when no beam
                                    // rebar is given. Null bar materials default to "AIII" and
                                    // "AII". A rebar failure is only logged and leaves the applied
                                    // and failed counts alone.
                                    var br = rs.beamRebar;
                                    int retRb = model.PropFrame.SetRebarBeam(
                                        rs.name,
                                        br.longBarMat ?? "AIII", br.confineBarMat ?? "AII",
                                        br.coverTop, br.coverBot,
                                        br.topLeftArea, br.topRightArea, br.botLeftArea, br.botRightArea);
                                    if (retRb != 0) log.AppendLine($"⚠ هشدار SetRebarBeam({rs.name}) ret={retRb}");
                                }
                                // فولادگذاری ستون
                                else if (rs.columnRebar != null)
                                {
                                    var cr = rs.columnRebar;
                                    // Column rebar takes its bar counts, pattern and tie data as
                                    // given. A null bar size or tie size defaults to "20" or "10",
                                    // and null materials get the same defaults as beams.
                                    int retRc = model.PropFrame.SetRebarColumn(
                                        rs.name,
                                        cr.longBarMat ?? "AIII", cr.confineBarMat ?? "AII",
                                        cr.pattern, cr.confineType,
                                        cr.cover,
                                        cr.numberCBars, cr.numberR3Bars, cr.numberR2Bars,
                                        cr.rebarSize ?? "20", cr.tieSize ?? "10",
                                        cr.tieSpacing, cr.number2DirTieBars, cr.number3DirTieBars,
                                        cr.toBeDesigned);
                                    if (retRc != 0) log.AppendLine($"⚠ هشدار SetRebarColumn({rs.name}) ret={retRc}");
                                }
                            }
                            else
                            {
                                // A failed SetRectangle also skips the rebar step for that
                                // section.
                                failed++;
                                log.AppendLine($"✖ خطا در SetRectangle({rs.name}) ret={ret}");
                            }
                        }
                    }

                    // A wall whose name already exists as an area property is skipped without
                    // comparing thickness or material.
                    if (!cancelled && batch.defineWallSections != null)
                    {
                        foreach (var ws in batch.defineWallSections)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            form.Step("بررسی مقاطع دیوار...", done, applied, skipped);

                            if (string.IsNullOrWhiteSpace(ws.name) || string.IsNullOrWhiteSpace(ws.material)) continue;

                            if (areaNames.Contains(ws.name))
                            {
                                skipped++;
                                continue;
                            }

                            // The shellThick flag picks the thick or thin shell formulation; the
                            // wall type is always Specified.
                            eShellType shellType = ws.shellThick ? eShellType.ShellThick : eShellType.ShellThin;
                            int ret = model.PropArea.SetWall(ws.name, eWallPropType.Specified, shellType, ws.material, ws.thickness);
                            if (ret == 0)
                            {
                                applied++;
                                areaNames.Add(ws.name);
                            }
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetWall({ws.name}) ret={ret}");
                            }
                        }
                    }

                    // Slabs follow the same skip-if-named rule as walls and are set as the plain
                    // Slab type.
                    if (!cancelled && batch.defineSlabSections != null)
                    {
                        foreach (var ss in batch.defineSlabSections)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            form.Step("بررسی مقاطع دال...", done, applied, skipped);

                            if (string.IsNullOrWhiteSpace(ss.name) || string.IsNullOrWhiteSpace(ss.material)) continue;

                            if (areaNames.Contains(ss.name))
                            {
                                skipped++;
                                continue;
                            }

                            eShellType shellType = ss.shellThick ? eShellType.ShellThick : eShellType.ShellThin;
                            int ret = model.PropArea.SetSlab(ss.name, eSlabType.Slab, shellType, ss.material, ss.thickness);
                            if (ret == 0)
                            {
                                applied++;
                                areaNames.Add(ss.name);
                            }
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetSlab({ss.name}) ret={ret}");
                            }
                        }
                    }

                    // ----------------- ۲. اختصاص مقطع به تیرها و ستون‌ها -----------------
                    if (!cancelled && batch.setFrameSections != null)
                    {
                        // Assigns existing sections to frame objects, resolving each target by its
                        // unique name or by label and story.
                        foreach (var fs in batch.setFrameSections)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 10 == 0) form.Step("بررسی و اعمال مقاطع تیر و ستون...", done, applied, skipped);

                            // A unique name is used as given; otherwise label@story is looked up
                            // in the prebuilt map.
                            string frameName = ResolveFrameNameCached(model, frameLabelMap, fs.frame, fs.label, fs.story);
                            // An object that cannot be resolved counts as failed, and the log
                            // names it by its unique name or by label@story.
                            if (string.IsNullOrEmpty(frameName)) { failed++; log.AppendLine("✖ المان Frame پیدا نشد: " + (fs.frame ?? (fs.label + "@" + fs.story))); continue; }

                            // Check current property
                            string currSection = "", sectionAuto = "";
                            // The object's current section is read first, and a case-insensitive
                            // match skips the call; the auto-select value is read but not
                            // compared.
                            int retCur = model.FrameObj.GetSection(frameName, ref currSection, ref sectionAuto);
                            if (retCur == 0 && string.Equals(currSection, fs.section, StringComparison.OrdinalIgnoreCase))
                            {
                                skipped++;
                                continue;
                            }

                            form.Step("اعمال مقطع تیر/ستون...", done, applied, skipped);
                            // Objects as the item type applies the section to this single named
                            // object only.
                            int ret = model.FrameObj.SetSection(frameName, fs.section, eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetSection({frameName}, {fs.section}) ret={ret}");
                            }
                        }
                    }

                    // ----------------- ۳. اختصاص ضرایب ترک‌خوردگی -----------------
                    if (!cancelled && batch.setFrameModifiers != null)
                    {
                        // Frame modifiers need exactly eight values; any other length, or an
                        // unresolved frame, counts as failed.
                        foreach (var fm in batch.setFrameModifiers)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 10 == 0) form.Step("بررسی و اعمال ضرایب ترک‌خوردگی...", done, applied, skipped);

                            string frameName = ResolveFrameNameCached(model, frameLabelMap, fm.frame, fm.label, fm.story);
                            if (string.IsNullOrEmpty(frameName) || fm.modifiers == null || fm.modifiers.Length != 8) { failed++; log.AppendLine($"✖ خطا در پارامتر SetModifiers برای: {fm.frame ?? fm.label}"); continue; }

                            // Check current value
                            double[] currVals = new double[8];
                            // The array is pre-sized to eight because GetModifiers fills it by
                            // reference.
                            int retCur = model.FrameObj.GetModifiers(frameName, ref currVals);
                            // Values within 0.0001 of each other count as equal, so a match skips
                            // the call.
                            if (retCur == 0 && SameArray(currVals, fm.modifiers))
                            {
                                skipped++;
                                continue;
                            }

                            form.Step("اعمال ضرایب ترک‌خوردگی...", done, applied, skipped);
                            // The array is cloned because it is passed by reference, and the batch
                            // data should stay unchanged whatever the API writes back.
                            double[] mods = (double[])fm.modifiers.Clone();
                            int ret = model.FrameObj.SetModifiers(frameName, ref mods, eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetModifiers({frameName}) ret={ret}");
                            }
                        }
                    }

                    if (!cancelled && batch.setAreaSections != null)
                    {
                        // Area sections follow the same pattern as frame sections, with a progress
                        // update on every fifth item.
                        foreach (var asec in batch.setAreaSections)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 5 == 0) form.Step("بررسی مقاطع دیوار و دال...", done, applied, skipped);

                            string areaName = ResolveAreaNameCached(model, areaLabelMap, asec.area, asec.label, asec.story);
                            if (string.IsNullOrEmpty(areaName)) { failed++; log.AppendLine("✖ المان Area پیدا نشد: " + (asec.area ?? (asec.label + "@" + asec.story))); continue; }

                            // Check current property
                            string currSection = "";
                            // A case-insensitive match with the current property skips the call.
                            int retCur = model.AreaObj.GetProperty(areaName, ref currSection);
                            if (retCur == 0 && string.Equals(currSection, asec.section, StringComparison.OrdinalIgnoreCase))
                            {
                                skipped++;
                                continue;
                            }

                            int ret = model.AreaObj.SetProperty(areaName, asec.section, eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در Area.SetProperty({areaName}, {asec.section}) ret={ret}");
                            }
                        }
                    }

                    if (!cancelled && batch.setAreaModifiers != null)
                    {
                        // Area modifiers need exactly ten values. They are not compared with the
                        // current values, so every valid item is set, and this loop itself never
                        // updates the progress window.
                        foreach (var am in batch.setAreaModifiers)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            string areaName = ResolveAreaNameCached(model, areaLabelMap, am.area, am.label, am.story);
                            if (string.IsNullOrEmpty(areaName) || am.modifiers == null || am.modifiers.Length != 10) { failed++; log.AppendLine($"✖ خطا در Area.SetModifiers برای: {am.area ?? am.label}"); continue; }

                            double[] mods = (double[])am.modifiers.Clone();
                            int ret = model.AreaObj.SetModifiers(areaName, ref mods, eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در Area.SetModifiers({areaName}) ret={ret}");
                            }
                        }
                    }

                    // Distributed frame loads need a resolved frame and a non-blank load pattern.
                    if (!cancelled && batch.setFrameLoads != null)
                    {
                        foreach (var fl in batch.setFrameLoads)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 5 == 0) form.Step("اعمال بارهای گسترده تیرها...", done, applied, skipped);

                            string frameName = ResolveFrameNameCached(model, frameLabelMap, fl.frame, fl.label, fl.story);
                            if (string.IsNullOrEmpty(frameName) || string.IsNullOrWhiteSpace(fl.loadPattern)) { failed++; log.AppendLine($"✖ خطا در FrameLoad برای: {fl.frame ?? fl.label}"); continue; }

                            // A zero or negative number means "not given" and gets a default: dir
                            // 10, myType 1, dist2 1.0. dist1 is used as given, so it stays 0 when
                            // absent.
                            int dir = fl.dir > 0 ? fl.dir : 10;
                            int myType = fl.myType > 0 ? fl.myType : 1;
                            double dist1 = fl.dist1;
                            double dist2 = fl.dist2 > 0 ? fl.dist2 : 1.0;

                            form.Step("اعمال بار گسترده...", done, applied, skipped);
                            // The load is set in the Global coordinate system with relative
                            // distances (the true argument), so 0 to 1 covers the full length.
                            // replace decides whether existing loads of that pattern are replaced.
                            int ret = model.FrameObj.SetLoadDistributed(
                                frameName, fl.loadPattern, myType, dir,
                                dist1, dist2, fl.val1, fl.val2, "Global", true, fl.replace, eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetLoadDistributed({frameName}, {fl.loadPattern}) ret={ret}");
                            }
                        }
                    }

                    // Uniform area loads need a resolved area and a non-blank load pattern.
                    if (!cancelled && batch.setAreaLoads != null)
                    {
                        foreach (var al in batch.setAreaLoads)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 5 == 0) form.Step("اعمال بارهای سطحی...", done, applied, skipped);

                            string areaName = ResolveAreaNameCached(model, areaLabelMap, al.area, al.label, al.story);
                            if (string.IsNullOrEmpty(areaName) || string.IsNullOrWhiteSpace(al.loadPattern)) { failed++; log.AppendLine($"✖ خطا در AreaLoad برای: {al.area ?? al.label}"); continue; }

                            // A zero or negative dir falls back to 6.
                            int dir = al.dir > 0 ? al.dir : 6;

                            // In this call replace comes before the coordinate system name, which
                            // is the reverse of the distributed frame load call.
                            int ret = model.AreaObj.SetLoadUniform(
                                areaName, al.loadPattern, al.value, dir,
                                al.replace, "Global", eItemType.Objects);
                            if (ret == 0) applied++;
                            else
                            {
                                failed++;
                                log.AppendLine($"✖ خطا در SetLoadUniform({areaName}, {al.loadPattern}) ret={ret}");
                            }
                        }
                    }

                    // ----------------- ۴. ایجاد ترکیب بارها -----------------
                    if (!cancelled && batch.addCombos != null)
                    {
                        // Combos are handled per name. Without replace, an existing name is
                        // skipped. With replace, the old combo is deleted, ignoring any error, and
                        // recreated. Each case is then added on its own.
                        foreach (var cb in batch.addCombos)
                        {
                            if (form.IsCancelled) { cancelled = true; break; }
                            done++;
                            if (done % 5 == 0) form.Step("بررسی و اعمال ترکیب بارها...", done, applied, skipped);

                            // Combos without a name are dropped with no count.
                            if (string.IsNullOrEmpty(cb.name)) continue;
                            if (!cb.replace && comboNames.Contains(cb.name))
                            {
                                skipped++;
                                continue;
                            }

                            form.Step($"اعمال ترکیب بار {cb.name}...", done, applied, skipped);

                            if (cb.replace)
                            {
                                try { model.RespCombo.Delete(cb.name); } catch { }
                            }

                            // The name is added to the set right after Add, so a later combo with
                            // the same name in this batch is skipped unless it also sets replace.
                            model.RespCombo.Add(cb.name, cb.type);
                            comboNames.Add(cb.name);

                            if (cb.cases != null)
                            {
                                foreach (var cs in cb.cases)
                                {
                                    // The flag picks whether the case name is a load combo or a
                                    // load case; the enum is passed by reference.
                                    eCNameType itemType = cs.isCombo ? eCNameType.LoadCombo : eCNameType.LoadCase;
                                    int ret = model.RespCombo.SetCaseList(cb.name, ref itemType, cs.name, cs.sf);
                                    // applied grows once per case, so a combo with three cases
                                    // adds three.
                                    if (ret == 0) applied++;
                                    else
                                    {
                                        failed++;
                                        log.AppendLine($"✖ خطا در Combo {cb.name}/{cs.name} ret={ret}");
                                    }
                                }
                            }
                        }
                    }

                    // ----------------- ۵. تنظیم آیین‌نامه طراحی -----------------
                    if (!cancelled && !string.IsNullOrWhiteSpace(batch.setDesignCode))
                    {
                        // The concrete design code is set only when the batch names one, and it
                        // takes one progress unit.
                        done++;
                        form.Step("تنظیم آیین‌نامه طراحی...", done, applied, skipped);
                        int ret = model.DesignConcrete.SetCode(batch.setDesignCode);
                        if (ret == 0) applied++;
                        else
                        {
                            failed++;
                            log.AppendLine($"✖ خطا در SetCode({batch.setDesignCode}) ret={ret}");
                        }
                    }
                }
                finally
                {
                    // ---- بازگرداندن واحد اصلی مدل ----
                    if (changedUnits)
                    {
                        // The original units come back only if this method changed them; errors
                        // while restoring are ignored.
                        try { model.SetPresentUnits(orgUnits); } catch { }
                    }
                }

                // ----------------- ۶. ذخیره فایل -----------------
                string savedAs = null;
                // A cancelled batch saves nothing, so the changes made so far stay only in the
                // open model.
                if (!cancelled)
                {
                    // The window is forced to 100% before the save.
                    form.Step("ذخیره فایل نهایی نسخه ۲۰۱۶...", totalCommands, applied, skipped);
                    // The view refresh is cosmetic, and its failure is ignored.
                    try { model.View.RefreshView(0, false); } catch { }

                    // saveAs takes priority over save. A missing target folder is created first,
                    // and the path is returned only when Save returns 0.
                    if (!string.IsNullOrWhiteSpace(batch.saveAs))
                    {
                        string outDir = Path.GetDirectoryName(batch.saveAs);
                        if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                        {
                            Directory.CreateDirectory(outDir);
                        }
                        int ret = model.File.Save(batch.saveAs);
                        if (ret == 0)
                        {
                            savedAs = batch.saveAs;
                        }
                        else
                        {
                            failed++;
                            log.AppendLine($"✖ خطا در Save({batch.saveAs}) ret={ret}");
                        }
                    }
                    else if (batch.save)
                    {
                        // Save with an empty name writes to the model's current file, and the path
                        // reported back is the one the model gives afterwards.
                        int ret = model.File.Save("");
                        if (ret == 0)
                        {
                            savedAs = model.GetModelFilename(true);
                        }
                        else
                        {
                            failed++;
                            log.AppendLine($"✖ خطا در Save() ret={ret}");
                        }
                    }
                }

                sw.Stop();

                // The path is null when nothing was saved or the save failed.
                return new ApplyOutcome
                {
                    SavedPath = savedAs,
                    Cancelled = cancelled
                };
            }
        }

        /// <summary>
        /// A null list counts as zero, so command lists missing from the JSON add nothing to the
        /// total.
        /// </summary>
        private static int CountOf<T>(List<T> list)
        {
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// Maps a unit string to an eUnits value after trimming it, removing spaces and
        /// upper-casing it; " kN, m, C " becomes "KN,M,C" and maps to kN_m_C. Hyphens are accepted
        /// only for N-MM-C and KN-M-C. The output value is N_mm_C whenever false is returned.
        /// </summary>
        private static bool TryParseUnits(string u, out eUnits units)
        {
            units = eUnits.N_mm_C;
            if (string.IsNullOrWhiteSpace(u)) return false;
            string s = u.Trim().ToUpperInvariant().Replace(" ", "");
            if (s == "N_MM_C" || s == "N,MM,C" || s == "N-MM-C") { units = eUnits.N_mm_C; return true; }
            if (s == "KN_M_C" || s == "KN,M,C" || s == "KN-M-C") { units = eUnits.kN_m_C; return true; }
            if (s == "KN_MM_C" || s == "KN,MM,C") { units = eUnits.kN_mm_C; return true; }
            if (s == "KN_CM_C" || s == "KN,CM,C") { units = eUnits.kN_cm_C; return true; }
            if (s == "TON_M_C" || s == "TON,M,C" || s == "TONF,M,C") { units = eUnits.Ton_m_C; return true; }
            if (s == "TON_CM_C" || s == "TON,CM,C") { units = eUnits.Ton_cm_C; return true; }
            if (s == "KGF_M_C" || s == "KGF,M,C") { units = eUnits.kgf_m_C; return true; }
            if (s == "KGF_CM_C" || s == "KGF,CM,C") { units = eUnits.kgf_cm_C; return true; }
            if (s == "KGF_MM_C" || s == "KGF,MM,C") { units = eUnits.kgf_mm_C; return true; }
            if (s == "LB_IN_F" || s == "LB,IN,F") { units = eUnits.lb_in_F; return true; }
            if (s == "LB_FT_F" || s == "LB,FT,F") { units = eUnits.lb_ft_F; return true; }
            if (s == "KIP_IN_F" || s == "KIP,IN,F") { units = eUnits.kip_in_F; return true; }
            if (s == "KIP_FT_F" || s == "KIP,FT,F") { units = eUnits.kip_ft_F; return true; }
            return false; // هر واحد دیگر همان واحد فعلی مدل را نگه می‌دارد.
        }

        /// <summary>
        /// Returns true only when both arrays are non-null, have the same length and every pair
        /// differs by at most 0.0001; for example 0.35 and 0.35005 match.
        /// </summary>
        private static bool SameArray(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (Math.Abs(a[i] - b[i]) > 0.0001) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a case-insensitive map from label@story to each frame's unique name. Labels that
        /// start with a letter are stored as they are. Other labels are also stored with a C, B or
        /// D prefix from their design orientation. Any exception ends the build and keeps what was
        /// collected, possibly nothing.
        /// </summary>
        private static Dictionary<string, string> BuildFrameLabelMap(cSapModel model)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int numRes = 0; string[] names = null, labels = null, stories = null;
                if (model.FrameObj.GetLabelNameList(ref numRes, ref names, ref labels, ref stories) == 0 && names != null)
                {
                    // The loop runs to numRes and indexes all three arrays with it, so they must
                    // each hold at least numRes items.
                    for (int i = 0; i < numRes; i++)
                    {
                        string uname = names[i];
                        string label = labels[i];
                        string story = stories[i];
                        if (!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(story))
                        {
                            // The first character decides: "C12" is stored as "C12@Story3", while
                            // "12" gets the orientation prefix and the plain fallback below.
                            if (char.IsLetter(label[0]))
                            {
                                // Story-level label (physical member)
                                map[label + "@" + story] = uname;
                            }
                            else
                            {
                                // Local naming convention column label (e.g. "1" -> Ex. C1, B1, D1)
                                eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;
                                string prefix = "";
                                if (model.FrameObj.GetDesignOrientation(uname, ref orientation) == 0)
                                {
                                    if (orientation == eFrameDesignOrientation.Column)
                                    {
                                        prefix = "C";
                                    }
                                    else if (orientation == eFrameDesignOrientation.Beam)
                                    {
                                        prefix = "B";
                                    }
                                    else if (orientation == eFrameDesignOrientation.Brace)
                                    {
                                        prefix = "D";
                                    }
                                }

                                // For a column labelled "12" on Story3 this adds "C12@Story3"; if
                                // several objects produce the same prefixed key, the last one
                                // wins.
                                if (prefix.Length > 0)
                                {
                                    map[prefix + label + "@" + story] = uname;
                                }

                                // Fallback plain mapping if no prefix matched or as alternative lookup
                                if (!map.ContainsKey(label + "@" + story))
                                {
                                    map[label + "@" + story] = uname;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Same map as for frames, but for area objects: labels without a leading letter get a W
        /// prefix for walls or an F prefix for floors, plus the plain fallback key.
        /// </summary>
        private static Dictionary<string, string> BuildAreaLabelMap(cSapModel model)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int numRes = 0; string[] names = null, labels = null, stories = null;
                if (model.AreaObj.GetLabelNameList(ref numRes, ref names, ref labels, ref stories) == 0 && names != null)
                {
                    for (int i = 0; i < numRes; i++)
                    {
                        string uname = names[i];
                        string label = labels[i];
                        string story = stories[i];
                        if (!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(story))
                        {
                            if (char.IsLetter(label[0]))
                            {
                                // Story-level label (physical member)
                                map[label + "@" + story] = uname;
                            }
                            else
                            {
                                // Local naming convention area label
                                eAreaDesignOrientation orientation = eAreaDesignOrientation.Null;
                                string prefix = "";
                                // Any other orientation, or a failed query, leaves only the plain
                                // label@story key.
                                if (model.AreaObj.GetDesignOrientation(uname, ref orientation) == 0)
                                {
                                    if (orientation == eAreaDesignOrientation.Wall)
                                    {
                                        prefix = "W";
                                    }
                                    else if (orientation == eAreaDesignOrientation.Floor)
                                    {
                                        prefix = "F";
                                    }
                                }

                                if (prefix.Length > 0)
                                {
                                    map[prefix + label + "@" + story] = uname;
                                }

                                // Fallback plain mapping if no prefix matched or as alternative lookup
                                if (!map.ContainsKey(label + "@" + story))
                                {
                                    map[label + "@" + story] = uname;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Resolution order: a given unique name is returned unchecked; otherwise label@story is
        /// looked up in the map. Once the map has any entries, a miss returns null without asking
        /// the model. The model's GetNameFromLabel is tried only when the map is empty. Example:
        /// label "C12" on "Story3" resolves through the prefixed key.
        /// </summary>
        private static string ResolveFrameNameCached(cSapModel model, Dictionary<string, string> cache, string uniqueName, string label, string story)
        {
            if (!string.IsNullOrWhiteSpace(uniqueName)) return uniqueName;
            
            if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(story))
            {
                string key = label + "@" + story;
                string cached;
                if (cache.TryGetValue(key, out cached)) return cached;

                // If cache is populated but this label not found, return null (skip)
                if (cache.Count > 0) return null;

                // Fallback only if cache was not built or model failed
                string resName = "";
                if (model.FrameObj.GetNameFromLabel(label, story, ref resName) == 0 && !string.IsNullOrEmpty(resName))
                {
                    return resName;
                }
            }
            return null;
        }

        /// <summary>
        /// Same order as the frame resolver, using the area map and the area label query.
        /// </summary>
        private static string ResolveAreaNameCached(cSapModel model, Dictionary<string, string> cache, string uniqueName, string label, string story)
        {
            if (!string.IsNullOrWhiteSpace(uniqueName)) return uniqueName;
            
            if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(story))
            {
                string key = label + "@" + story;
                string cached;
                if (cache.TryGetValue(key, out cached)) return cached;

                // If cache is populated but this label not found, return null (skip)
                if (cache.Count > 0) return null;

                // Fallback only if cache was not built or model failed
                string resName = "";
                if (model.AreaObj.GetNameFromLabel(label, story, ref resName) == 0 && !string.IsNullOrEmpty(resName))
                {
                    return resName;
                }
            }
            return null;
        }

        /// <summary>
        /// Direct lookup with no map: a unique name wins, otherwise the model's label query, and
        /// null when both are missing or the query fails.
        /// </summary>
        private static string ResolveFrameName(cSapModel model, string uniqueName, string label, string story)
        {
            if (!string.IsNullOrWhiteSpace(uniqueName)) return uniqueName;
            if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(story))
            {
                string resName = "";
                if (model.FrameObj.GetNameFromLabel(label, story, ref resName) == 0 && !string.IsNullOrEmpty(resName))
                {
                    return resName;
                }
            }
            return null;
        }

        /// <summary>
        /// Area version of the direct lookup, with the same precedence and null result.
        /// </summary>
        private static string ResolveAreaName(cSapModel model, string uniqueName, string label, string story)
        {
            if (!string.IsNullOrWhiteSpace(uniqueName)) return uniqueName;
            if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(story))
            {
                string resName = "";
                if (model.AreaObj.GetNameFromLabel(label, story, ref resName) == 0 && !string.IsNullOrEmpty(resName))
                {
                    return resName;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one text summary and shows it in a modal window with buttons to close, copy the
        /// text, or save it as a text file. The heading depends only on the cancelled flag. Saved
        /// paths come next, then the manual notes, numbered per entry.
        /// </summary>
        private static void ShowFinalGuideDialog(List<string> savedOutputs, List<KeyValuePair<string, List<string>>> allManualNotes, bool cancelled)
        {
            var sb = new StringBuilder();
            if (cancelled)
            {
                sb.AppendLine("عملیات توسط کاربر متوقف شد.");
            }
            else
            {
                sb.AppendLine("✔ عملیات با موفقیت انجام شد.");
            }

            // Paths are listed in the order the entries saved them, with a singular or plural
            // heading.
            if (savedOutputs != null && savedOutputs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(savedOutputs.Count == 1 ? "فایل نهایی نسخه ETABS 2016:" : "فایل‌های نهایی نسخه ETABS 2016:");
                foreach (var path in savedOutputs)
                {
                    sb.AppendLine("  • " + path);
                }
            }

            // Note lists are scanned first, so the notes section and the "nothing to do" line
            // never both appear.
            bool hasAnyNotes = false;
            if (allManualNotes != null)
            {
                foreach (var pair in allManualNotes)
                {
                    if (pair.Value != null && pair.Value.Count > 0)
                    {
                        hasAnyNotes = true;
                        break;
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("════════════════════════════════════════");
            if (hasAnyNotes)
            {
                sb.AppendLine("مواردی که باید در ETABS 2016 به‌صورت دستی اصلاح کنید:");
                sb.AppendLine("(می‌توانید این متن را کپی یا ذخیره کنید و مرحله‌به‌مرحله اعمال نمایید)");
                sb.AppendLine();

                foreach (var pair in allManualNotes)
                {
                    if (pair.Value == null || pair.Value.Count == 0) continue;

                    // Entry headings appear only when more than one entry contributed notes; with
                    // a single one, the steps are listed directly.
                    if (allManualNotes.Count > 1)
                    {
                        sb.AppendLine("▶ " + pair.Key + ":");
                    }

                    // Step numbers restart at 1 for each entry.
                    int stepIndex = 1;
                    foreach (var step in pair.Value)
                    {
                        sb.AppendLine("  " + stepIndex + ". " + step);
                        stepIndex++;
                    }
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("همه موارد به‌صورت کامل اعمال شد و نیاز به تنظیم دستی اضافی ندارد.");
            }

            // The same text is shown in the box, copied to the clipboard and written to the file,
            // so all three always match.
            string finalText = sb.ToString();

            using (var form = new System.Windows.Forms.Form())
            {
                form.Text = "ETABS 2016 — نتیجه نهایی";
                form.Width = 580;
                form.Height = 430;
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                form.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                form.RightToLeftLayout = true;

                // The read-only text box fills the window above the button strip, with vertical
                // scrolling for long note lists.
                var txtNotes = new System.Windows.Forms.TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Font = new System.Drawing.Font("Tahoma", 9.5f),
                    Text = finalText
                };

                // Buttons flow right to left, so Close, added first, sits at the right edge.
                var flpBottom = new System.Windows.Forms.FlowLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Bottom,
                    Height = 46,
                    FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                    Padding = new System.Windows.Forms.Padding(8, 7, 8, 7)
                };

                // Its OK result closes the modal window when it is clicked.
                var btnClose = new System.Windows.Forms.Button
                {
                    Text = "بستن",
                    Width = 90,
                    Height = 30,
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };

                var btnCopy = new System.Windows.Forms.Button
                {
                    Text = "کپی متن",
                    Width = 105,
                    Height = 30
                };
                // Clipboard errors are ignored; on success the button text confirms the copy.
                btnCopy.Click += (sender, e) =>
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(finalText);
                        btnCopy.Text = "کپی شد ✓";
                    }
                    catch { }
                };

                var btnSaveTxt = new System.Windows.Forms.Button
                {
                    Text = "ذخیره فایل متنی (.txt)",
                    Width = 145,
                    Height = 30
                };
                // The save dialog opens in the first saved model's folder when there is one. The
                // file is written as UTF-8 with a byte-order mark, and errors are shown in a
                // warning box.
                btnSaveTxt.Click += (sender, e) =>
                {
                    try
                    {
                        using (var sfd = new System.Windows.Forms.SaveFileDialog())
                        {
                            sfd.Title = "ذخیره راهنمای تنظیمات دستی ETABS 2016";
                            sfd.Filter = "Text File (*.txt)|*.txt";
                            sfd.FileName = "ETABS2016_ManualSteps.txt";
                            if (savedOutputs != null && savedOutputs.Count > 0)
                            {
                                string dir = System.IO.Path.GetDirectoryName(savedOutputs[0]);
                                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                                {
                                    sfd.InitialDirectory = dir;
                                }
                            }
                            if (sfd.ShowDialog(form) == System.Windows.Forms.DialogResult.OK)
                            {
                                System.IO.File.WriteAllText(sfd.FileName, finalText, new System.Text.UTF8Encoding(true));
                                btnSaveTxt.Text = "ذخیره شد ✓";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("خطا در ذخیره فایل:\n" + ex.Message, "ETABS 2016", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                };

                flpBottom.Controls.Add(btnClose);
                flpBottom.Controls.Add(btnCopy);
                flpBottom.Controls.Add(btnSaveTxt);

                form.Controls.Add(txtNotes);
                form.Controls.Add(flpBottom);

                // Enter also triggers Close.
                form.AcceptButton = btnClose;
                // Blocks until the user closes the window, and Main returns after that.
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Accepts two JSON shapes. A bundle with a non-empty entries list is returned as it is.
        /// Otherwise the same text is read as a single batch, titled with the package's file name
        /// without extension. JavaScriptSerializer ignores unknown properties, so any JSON object
        /// passes the second step as a batch with default values.
        /// </summary>
        private static List<BundleEntry> ParsePackageEntries(string pkgPath)
        {
            string json = ReadPackageJson(pkgPath);
            // The length limit is raised to 64 MiB (67108864 bytes) so large packages can be
            // deserialized.
            var ser = new JavaScriptSerializer { MaxJsonLength = 67108864 };

            PackageBundle bundle = ser.Deserialize<PackageBundle>(json);
            if (bundle != null && bundle.entries != null && bundle.entries.Count > 0)
            {
                return bundle.entries;
            }

            CommandBatch single = ser.Deserialize<CommandBatch>(json);
            if (single != null)
            {
                return new List<BundleEntry>
                {
                    new BundleEntry { title = Path.GetFileNameWithoutExtension(pkgPath), batch = single }
                };
            }
            return null;
        }

        /// <summary>
        /// Shape of a multi-entry package; only entries decides whether the text is treated as a
        /// bundle.
        /// </summary>
        public class PackageBundle
        {
            public int bundleVersion { get; set; }
            public List<BundleEntry> entries { get; set; }
        }

        /// <summary>
        /// One entry: a display title and the batch to apply.
        /// </summary>
        public class BundleEntry
        {
            public string title { get; set; }
            public CommandBatch batch { get; set; }
        }

        /// <summary>
        /// The JSON for one batch is matched to these properties by name; a missing list stays null
        /// and its step is skipped.
        /// </summary>
        public class CommandBatch
        {
            /// <summary>
            /// When true, ApplyBatch returns without opening the window or touching the model.
            /// </summary>
            public bool dryRun { get; set; }
            public bool unlock { get; set; }
            /// <summary>
            /// save writes to the current model file; it applies only when saveAs is blank.
            /// </summary>
            public bool save { get; set; }
            public string saveAs { get; set; }
            /// <summary>
            /// Parsed by TryParseUnits; blank or unknown text keeps the model's current units.
            /// </summary>
            public string units { get; set; }
            public string setDesignCode { get; set; }

            public List<RectSectionCmd> defineRectSections { get; set; }
            public List<WallSectionCmd> defineWallSections { get; set; }
            public List<SlabSectionCmd> defineSlabSections { get; set; }
            public List<FrameSectionCmd> setFrameSections { get; set; }
            public List<FrameModifierCmd> setFrameModifiers { get; set; }
            public List<AreaSectionCmd> setAreaSections { get; set; }
            public List<AreaModifierCmd> setAreaModifiers { get; set; }
            public List<FrameLoadCmd> setFrameLoads { get; set; }
            public List<AreaLoadCmd> setAreaLoads { get; set; }
            public List<ComboCmd> addCombos { get; set; }
            /// <summary>
            /// Text shown in the final dialog for the user to carry out by hand; nothing in it is
            /// applied to the model.
            /// </summary>
            public List<string> manualNotes { get; set; }
        }

        /// <summary>
        /// Rectangular frame section: depth and width are in the batch units and are the only
        /// fields checked against an existing section; at most one rebar block is used, with beam
        /// before column.
        /// </summary>
        public class RectSectionCmd
        {
            public string name { get; set; }
            public string material { get; set; }
            public double depth { get; set; }
            public double width { get; set; }

            public BeamRebarCmd beamRebar { get; set; }
            public ColumnRebarCmd columnRebar { get; set; }
        }

        /// <summary>
        /// Cover and reinforcement areas for the four corners, passed in order to SetRebarBeam.
        /// </summary>
        public class BeamRebarCmd
        {
            public string longBarMat { get; set; }
            public string confineBarMat { get; set; }
            public double coverTop { get; set; }
            public double coverBot { get; set; }
            public double topLeftArea { get; set; }
            public double topRightArea { get; set; }
            public double botLeftArea { get; set; }
            public double botRightArea { get; set; }
        }

        /// <summary>
        /// Column reinforcement passed to SetRebarColumn as given, except that null materials and
        /// sizes get the defaults in ApplyBatch.
        /// </summary>
        public class ColumnRebarCmd
        {
            public string longBarMat { get; set; }
            public string confineBarMat { get; set; }
            public int pattern { get; set; }
            public int confineType { get; set; }
            public double cover { get; set; }
            public int numberCBars { get; set; }
            public int numberR3Bars { get; set; }
            public int numberR2Bars { get; set; }
            public string rebarSize { get; set; }
            public string tieSize { get; set; }
            public double tieSpacing { get; set; }
            public int number2DirTieBars { get; set; }
            public int number3DirTieBars { get; set; }
            public bool toBeDesigned { get; set; }
        }

        /// <summary>
        /// Wall property; thickness is in the batch units, and shellThick picks the thick shell
        /// formulation.
        /// </summary>
        public class WallSectionCmd
        {
            public string name { get; set; }
            public string material { get; set; }
            public double thickness { get; set; }
            public bool shellThick { get; set; }
        }

        /// <summary>
        /// Slab property with the same fields and rules as a wall.
        /// </summary>
        public class SlabSectionCmd
        {
            public string name { get; set; }
            public string material { get; set; }
            public double thickness { get; set; }
            public bool shellThick { get; set; }
        }

        /// <summary>
        /// Target is either frame, a unique name taking priority, or label plus story, which must
        /// both be non-blank.
        /// </summary>
        public class FrameSectionCmd
        {
            public string frame { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public string section { get; set; }
        }

        /// <summary>
        /// modifiers must hold exactly eight values, or the item fails.
        /// </summary>
        public class FrameModifierCmd
        {
            public string frame { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public double[] modifiers { get; set; }
        }

        /// <summary>
        /// Area target addressed like a frame target: unique name first, then label plus story.
        /// </summary>
        public class AreaSectionCmd
        {
            public string area { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public string section { get; set; }
        }

        /// <summary>
        /// modifiers must hold exactly ten values, or the item fails.
        /// </summary>
        public class AreaModifierCmd
        {
            public string area { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public double[] modifiers { get; set; }
        }

        /// <summary>
        /// type is passed unchanged to RespCombo.Add; replace deletes and rebuilds an existing
        /// combo of the same name.
        /// </summary>
        public class ComboCmd
        {
            public string name { get; set; }
            public int type { get; set; }
            public bool replace { get; set; }
            public List<ComboCaseItem> cases { get; set; }
        }

        /// <summary>
        /// One combo member with its scale factor; isCombo marks a member that is itself a combo
        /// rather than a load case.
        /// </summary>
        public class ComboCaseItem
        {
            public string name { get; set; }
            public double sf { get; set; }
            public bool isCombo { get; set; }
        }

        /// <summary>
        /// Zero or negative myType, dir and dist2 take the defaults in ApplyBatch; distances are
        /// relative, from 0 to 1 along the frame.
        /// </summary>
        public class FrameLoadCmd
        {
            public string frame { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public string loadPattern { get; set; }
            public int myType { get; set; }
            public int dir { get; set; }
            public double dist1 { get; set; }
            public double dist2 { get; set; }
            public double val1 { get; set; }
            public double val2 { get; set; }
            public bool replace { get; set; }
        }

        /// <summary>
        /// A zero or negative dir falls back to 6; value is applied uniformly over the area.
        /// </summary>
        public class AreaLoadCmd
        {
            public string area { get; set; }
            public string label { get; set; }
            public string story { get; set; }
            public string loadPattern { get; set; }
            public int dir { get; set; }
            public double value { get; set; }
            public bool replace { get; set; }
        }
    }
}
