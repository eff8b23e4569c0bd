/*
 * Drives the external Delta tools as child processes, one pipeline step per method. ExportAsync
 * copies the ETABS model into the work folder and runs deltaexport to build a bundle with a
 * manifest. DesignAsync runs "delta design" on that bundle and expects summary.csv. VerdictAsync
 * needs a verification bundle plus that design output. ReportAsync renders HTML from the design
 * output. Each step checks its input files first and returns a DeltaStepResult with Reason set on
 * failure. Every run goes through RunAsync, which streams process output through the say callback
 * (also appended to work/run.log) and polls for user cancellation. Tool locations are searched
 * once per file name and cached statically until Forget is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ETABS.Core.Services;

namespace BraroVel.App.Services
{
    /// <summary>نتیجهٔ یک گام خط لولهٔ دلتا.</summary>
    public class DeltaStepResult
    {
        /// <summary>
        /// Dir holds the step's output folder. On failure only ExportAsync fills it (when the
        /// bundle was attempted), so the caller can inspect a partial bundle.
        /// </summary>
        public string Dir;
        /// <summary>علت شکست (خالی = موفق).</summary>
        public string Reason;
        /// <summary>کاربر با «توقف» قطع کرد (نه خطا).</summary>
        public bool Cancelled;
        /// <summary>کد خروجی پردازش.</summary>
        public int Code;

        /// <summary>
        /// Ok needs both a null Reason and no cancellation. Stopped sets both fields, so a
        /// cancelled step is never Ok.
        /// </summary>
        public bool Ok { get { return Reason == null && !Cancelled; } }
    }

    /// <summary>پل به موتور دلتا (delta / deltaexport): ساختِ بسته از مدل و، در مرحلهٔ بعد، طراحی/حکم — همه با فراخوانیِ موتور.</summary>
    public class DeltaConnector
    {
        /// <summary>نام فایلِ فهرستِ بسته.</summary>
        public const string Manifest = "manifest.json";

        /// <summary>نام فایلِ مقادیرِ پیمان‌ها که کنار مدل نوشته می‌شود.</summary>
        public const string PackValuesFile = "_pack_values.json";

        /// <summary>
        /// Root for the bundle, in and design folders and for run.log. It is created on demand, not
        /// in the constructor.
        /// </summary>
        private readonly string _work;
        private readonly Action<string> _say;
        /// <summary>
        /// Set only after a successful export, to the model.EDB that deltaexport writes inside the
        /// bundle.
        /// </summary>
        private string _lastModel;
        private string _lastBundleDir;
        /// <summary>
        /// Only ExportAsync updates this. The other steps return their code in the result instead.
        /// </summary>
        private int _lastExitCode;

        /// <summary>مرحلهٔ جاریِ پردازش (۱ ساخت، ۲ بهینه‌سازی، ۳ حکم).</summary>
        public event Action<int> Phase;

        /// <summary>مسیر مدلِ آماده‌شدهٔ گام آخر.</summary>
        public string LastModel { get { return _lastModel; } }

        /// <summary>پوشهٔ بستهٔ دلتا.</summary>
        public string LastBundleDir { get { return _lastBundleDir; } }

        /// <summary>کدِ خروجیِ واقعیِ آخرین فرمان.</summary>
        public int LastExitCode { get { return _lastExitCode; } }

        /// <summary>مسیر فایلِ گزارشِ خامِ همین اجرا (work/run.log).</summary>
        public string RunLogPath { get { return Path.Combine(_work, "run.log"); } }

        public DeltaConnector(string workFolder, Action<string> say)
        {
            _work = workFolder;
            // A null callback becomes a no-op, so _say can always be invoked.
            Action<string> userSay = say ?? (s => { });
            // Each message is written to run.log first and then passed to the caller's callback.
            _say = s =>
            {
                AppendRunLog(s);
                userSay(s);
            };
        }

        /// <summary>
        /// This lock serialises appends, because RunAsync's stdout and stderr handlers can fire on
        /// different threads at the same time.
        /// </summary>
        private readonly object _logLock = new object();

        private void AppendRunLog(string line)
        {
            // Empty lines are skipped, and any I/O error is swallowed, so a log write never breaks
            // a pipeline step.
            if (string.IsNullOrEmpty(line)) return;
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(_work);
                    // The timestamp is time of day only, and the encoding writes UTF-8 without a
                    // BOM.
                    File.AppendAllText(RunLogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>آیا هر دو ابزار در دسترس‌اند؟</summary>
        public static bool Installed
        {
            // Both tools must be found. Each property read goes through the static cache.
            get { return ExportExe != null && DesignExe != null; }
        }

        /// <summary>مسیر deltaexport.exe یا خالی.</summary>
        public static string ExportExe { get { return Exe("deltaexport.exe"); } }

        /// <summary>مسیر delta.exe یا خالی.</summary>
        public static string DesignExe { get { return Exe("delta.exe"); } }

        /// <summary>پیام یکدست برای نبودن ابزار (در همهٔ خطوط دلتا یکسان است).</summary>
        public static string MissingMessage
        {
            get
            {
                // Only the tools that were not found are listed.
                List<string> missing = new List<string>();
                if (ExportExe == null) missing.Add("deltaexport.exe");
                if (DesignExe == null) missing.Add("delta.exe");
                return "دلتا در دسترس نیست (" + string.Join("، ", missing.ToArray()) +
                    "). دلتا همراهِ برنامه نصب نمی‌شود؛ پوشهٔ آن را در تنظیمات بدهید (یا متغیرِ محیطیِ DELTA_HOME را ست کنید).";
            }
        }

        /// <summary>نگاشت نام هر فایل دلتا به مسیر کامل — پس از جست‌وجو، کش می‌شود.</summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>پیدا کردن یک فایلِ دلتا: آدرسِ دستیِ کاربر، متغیرِ محیطی و پوشه‌های نصبیِ شناخته‌شده.</summary>
        public static string Exe(string name)
        {
            // The search runs outside the lock, so a slow disk scan does not block other lookups.
            // Two threads may search the same name; the later write simply replaces the earlier
            // one.
            lock (Cache)
            {
                string hit;
                if (Cache.TryGetValue(name, out hit)) return hit;
            }
            string found = Find(name);
            lock (Cache)
            {
                // A null (not found) result is cached too, so a missing tool is not searched again
                // until Forget clears the cache.
                Cache[name] = found;
            }
            return found;
        }

        /// <summary>فراموشِ نتیجهٔ کش — وقتی کاربر آدرسِ دلتا را در تنظیمات عوض می‌کند.</summary>
        public static void Forget()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }

        /// <summary>همهٔ پوشه‌هایی که باید گشت.</summary>
        private static List<string> Dirs()
        {
            // The order of the list is the search priority: configured setting, DELTA_HOME, the
            // install's Delta folder, then ancestor folders. Find returns the first folder that
            // contains the file.
            List<string> dirs = new List<string>();
            Action<string> add = d =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(d)) return;
                    string full = Path.GetFullPath(d.Trim().Trim('"'));
                    // Paths are normalised to full form and de-duplicated case-insensitively.
                    // Invalid paths throw and are dropped by the catch.
                    if (!dirs.Contains(full, StringComparer.OrdinalIgnoreCase)) dirs.Add(full);
                }
                catch { }
            };
            string configured = ProgramPaths.Delta;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                string c = configured.Trim().Trim('"');
                // The setting may name either the executable itself or its folder. An existing
                // file contributes its directory; anything else is added as a folder.
                try { if (File.Exists(c)) add(Path.GetDirectoryName(c)); else add(c); } catch { }
            }
            try { add(Environment.GetEnvironmentVariable("DELTA_HOME")); } catch { }
            add(Path.Combine(AppPaths.InstallDir, "Delta"));
            DirectoryInfo up = new DirectoryInfo(AppPaths.InstallDir);
            // Walks the install folder and up to six parents, stopping early at the drive root
            // when Parent is null. For example, C:\a\b\bin yields C:\a\b\bin, C:\a\b, C:\a and
            // C:\, with three candidate subfolders for each.
            for (int i = 0; up != null && i < 7; i++, up = up.Parent)
            {
                add(Path.Combine(up.FullName, "Delta"));
                add(Path.Combine(up.FullName, "ETABS.Delta.Export", "bin"));
                add(Path.Combine(up.FullName, "ETABS.Delta", "bin"));
            }
            return dirs;
        }

        private static string Find(string name)
        {
            foreach (string d in Dirs())
            {
                try
                {
                    string p = Path.Combine(d, name);
                    // Per-folder errors are ignored, and null is returned when no folder holds the
                    // file.
                    if (File.Exists(p)) return p;
                }
                catch { }
            }
            return null;
        }

        /// <summary>گام یک: ساختِ بستهٔ دلتا از مدلِ باز، با همان پیمان‌هایی که کاربر ساخته است.</summary>
        public async Task<DeltaStepResult> ExportAsync(string model, IDictionary<string, object> form, string changes = null,
            bool design = false, string name = "bundle", bool visible = false, string seismic = null)
        {
            // Each of these failures returns before any folder is deleted or created.
            string exe = ExportExe;
            if (exe == null) return Fail(MissingMessage);
            if (string.IsNullOrWhiteSpace(model) || !File.Exists(model))
                return Fail("فایلِ مدلِ ایتبس پیدا نشد: " + model);
            // مدلی که بازسازی لازم دارد، پیش از ساختِ بسته به فایلِ آمادهٔ ایتبس 21 تبدیل می‌شود.
            if (string.IsNullOrWhiteSpace(changes))
            {
                // The inspection and conversion run only when no changes file is given. Conversion
                // runs on the thread pool and caches its output under Data\converted21.
                EtabsModelVersionInfo vinfo = EtabsModelVersion.Inspect(model);
                if (vinfo.NeedsRebuild)
                {
                    string srcModel = model;
                    string cacheDir = Path.Combine(AppPaths.Data, "converted21");
                    Etabs21ConvertResult cv = await Task.Run(() => Etabs21ModelConverter.EnsureCleanEtabs21(srcModel, cacheDir, _say));
                    // A usable converted file replaces the model. If conversion fails for a
                    // non-text model, the original file is used as is; only a text model stops the
                    // export.
                    if (cv != null && cv.Ok && !string.IsNullOrWhiteSpace(cv.ModelPath) && File.Exists(cv.ModelPath))
                    {
                        model = cv.ModelPath;
                    }
                    else if (vinfo.IsTextModel)
                    {
                        return Fail("آماده\u200Cسازی فایل متنی پروژه ناموفق بود: " + (cv == null ? "" : cv.Message));
                    }
                }
            }
            // An empty name falls back to "bundle". The old folder is deleted first so a stale
            // manifest cannot pass the check below; if deletion fails, this is logged and the run
            // continues.
            string bundle = Path.Combine(_work, string.IsNullOrWhiteSpace(name) ? "bundle" : name);
            _lastBundleDir = bundle;
            try { if (Directory.Exists(bundle)) Directory.Delete(bundle, true); }
            catch (Exception ex) { _say("دلتا: پوشهٔ بستهٔ قبلی پاک نشد: " + ex.Message); }
            Directory.CreateDirectory(bundle);
            // کپیِ مدل با نامِ لاتین در پوشهٔ ورودیِ دلتا
            string inDir = Path.Combine(_work, "in");
            Directory.CreateDirectory(inDir);
            // The copy gets a Latin-only name from ProjectState.LatinName and always the .EDB
            // extension, whatever the source extension.
            string copy = Path.Combine(inDir, ProjectState.LatinName(Path.GetFileNameWithoutExtension(model)) + ".EDB");
            // Shared-mode copying lets the file be read while ETABS still holds it open.
            CopyShared(model, copy);
            // فایلِ همراهِ ایتبس (*.$et)
            string et = Path.ChangeExtension(model, ".$et");
            // The companion $et file, when present, is copied under the same base name as the
            // copy.
            if (File.Exists(et)) CopyShared(et, Path.ChangeExtension(copy, ".$et"));
            // مقادیرِ پیمان‌ها کنار مدل و در پوشهٔ ورودی نوشته می‌شود
            PackValues.Write(Path.Combine(Path.GetDirectoryName(model) ?? "", PackValuesFile), form, Path.Combine(inDir, PackValuesFile), _say);
            RaisePhase(1);
            _say(visible
                ? "دلتا: ایتبس نمایان است و تغییرها را می‌نشاند، تحلیل و طراحی می‌کند — تا پایان دست نزنید و پنجره را نبندید."
                : "دلتا: ساختِ بسته از مدل (deltaexport)…");
            // The two positional arguments come first. Each optional flag is added only when its
            // file exists, so a wrong path is dropped rather than failing the step.
            List<string> args = new List<string> { copy, bundle };
            // --etabs is passed only when the resolved ETABS executable exists on disk.
            ETABS.Core.Services.CsiInstall.Choice ec = ETABS.Core.Services.CsiInstall.ResolveEtabs();
            if (ec != null && !string.IsNullOrWhiteSpace(ec.Path) && File.Exists(ec.Path))
            {
                args.Add("--etabs"); args.Add(ec.Path);
            }
            if (!string.IsNullOrWhiteSpace(changes) && File.Exists(changes))
            {
                args.Add("--changes"); args.Add(changes);
            }
            if (!string.IsNullOrWhiteSpace(seismic) && File.Exists(seismic))
            {
                args.Add("--seismic"); args.Add(seismic);
            }
            if (design) args.Add("--design");
            if (visible) args.Add("--show");
            int code = await RunAsync(exe, args.ToArray());
            _lastExitCode = code;
            // Cancellation is checked before the exit code, so a killed run (code -1) reports
            // Stopped rather than a failure.
            if (ETABS.Desktop.Platform.PluginRunner.CancelRequested) return Stopped();
            // Code and Dir are filled on this failure so the caller can see the exit code and
            // inspect the partial bundle.
            if (code != 0) { DeltaStepResult f = Fail("ساختِ بستهٔ دلتا کامل نشد (کد " + code + ")."); f.Code = code; f.Dir = bundle; return f; }
            // Exit code 0 alone is not enough; the bundle must also contain its manifest.
            if (!File.Exists(Path.Combine(bundle, Manifest)))
                { DeltaStepResult f = Fail("بستهٔ دلتا ناقص است (manifest.json نیست)."); f.Code = code; f.Dir = bundle; return f; }
            _lastModel = Path.Combine(bundle, "model", "model.EDB");
            _say("دلتا: بسته آماده است: " + bundle);
            return new DeltaStepResult { Dir = bundle, Code = code };
        }

        /// <summary>گام دو: بهینه‌سازی/کنترلِ روی بسته (delta design).</summary>
        public async Task<DeltaStepResult> DesignAsync(string bundle, string prior, string name = "design",
            string mode = null, double steelPriceKg = 0, double concretePriceM3 = 0)
        {
            string exe = DesignExe;
            if (exe == null) return Fail(MissingMessage);
            // A null bundle is treated as an empty path, so the check fails with the "not found"
            // message.
            if (!File.Exists(Path.Combine(bundle ?? "", Manifest)))
                return Fail("بستهٔ دلتا پیدا نشد: " + bundle);
            // The output folder is cleared like the bundle folder so an old summary.csv cannot be
            // mistaken for new output.
            string outDir = Path.Combine(_work, string.IsNullOrWhiteSpace(name) ? "design" : name);
            try { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); }
            catch (Exception ex) { _say("دلتا: پوشهٔ طرحِ قبلی پاک نشد: " + ex.Message); }
            Directory.CreateDirectory(outDir);
            List<string> args = new List<string> { "design", bundle, outDir };
            if (!string.IsNullOrWhiteSpace(prior) && File.Exists(prior)) { args.Add("--prior"); args.Add(prior); }
            // Mode matching ignores case: "dominance-scratch" maps to --dominance=scratch and
            // "dominance" to --dominance=strict. Any other value adds no flag.
            if (string.Equals(mode, "dominance-scratch", StringComparison.OrdinalIgnoreCase)) { args.Add("--dominance=scratch"); }
            else if (string.Equals(mode, "dominance", StringComparison.OrdinalIgnoreCase)) { args.Add("--dominance=strict"); }
            // Prices are passed only when positive. They are formatted with the invariant culture,
            // so 12.5 is always written "12.5", even under a culture that uses a decimal comma.
            if (steelPriceKg > 0) { args.Add("--steel-price"); args.Add(steelPriceKg.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            if (concretePriceM3 > 0) { args.Add("--concrete-price"); args.Add(concretePriceM3.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            RaisePhase(2);
            _say("دلتا: بهینه‌سازی روی بسته (delta design)…");
            int code = await RunAsync(exe, args.ToArray());
            if (ETABS.Desktop.Platform.PluginRunner.CancelRequested) return Stopped();
            if (code != 0) return Fail("بهینه‌سازیِ دلتا کامل نشد (کد " + code + ").");
            // A zero exit code still needs summary.csv to count as success.
            if (!File.Exists(Path.Combine(outDir, "summary.csv")))
                return Fail("خروجیِ بهینه‌سازی ناقص است (summary.csv نیست).");
            _say("دلتا: طرحِ بهینه آماده است: " + outDir);
            return new DeltaStepResult { Dir = outDir, Code = code };
        }


        /// <summary>گام سه: حکمِ روی بستهٔ حکم (delta verdict).</summary>
        public async Task<DeltaStepResult> VerdictAsync(string verifyBundle, string designOut)
        {
            string exe = DesignExe;
            if (exe == null) return Fail(MissingMessage);
            if (!File.Exists(Path.Combine(verifyBundle ?? "", Manifest)))
                return Fail("بستهٔ حکم پیدا نشد: " + verifyBundle);
            if (!File.Exists(Path.Combine(designOut ?? "", "summary.csv")))
                return Fail("خروجیِ طرح پیدا نشد: " + designOut);
            RaisePhase(3);
            _say("دلتا: حکمِ ایتبس (delta verdict)…");
            // A non-zero exit code does not fail this step. Success depends only on
            // verify-report.md existing in the verification bundle, and the code is passed back in
            // the result.
            int code = await RunAsync(exe, new[] { "verdict", verifyBundle, designOut });
            if (ETABS.Desktop.Platform.PluginRunner.CancelRequested) return Stopped();
            string report = Path.Combine(verifyBundle, "verify-report.md");
            if (!File.Exists(report))
                return Fail("حکمِ ایتبس نوشته نشد (verify-report.md نیست، کد " + code + ").");
            _say("دلتا: حکم: " + report);
            return new DeltaStepResult { Dir = verifyBundle, Code = code };
        }

        /// <summary>گام چهار: گزارشِ HTML از خروجیِ طرح (delta report).</summary>
        public async Task<DeltaStepResult> ReportAsync(string designOut)
        {
            string exe = DesignExe;
            if (exe == null) return Fail(MissingMessage);
            if (!File.Exists(Path.Combine(designOut ?? "", "summary.csv")))
                return Fail("خروجیِ طرح پیدا نشد: " + designOut);
            // No phase is raised for the report. Success needs both exit code 0 and report.html.
            int code = await RunAsync(exe, new[] { "report", designOut });
            if (ETABS.Desktop.Platform.PluginRunner.CancelRequested) return Stopped();
            string html = Path.Combine(designOut, "report.html");
            if (code != 0 || !File.Exists(html))
                return Fail("گزارشِ دلتا ساخته نشد (کد " + code + ").");
            return new DeltaStepResult { Dir = designOut, Code = code };
        }

        /// <summary>نتیجهٔ بهینه‌سازی از سطرِ pass در summary.csv؛ نامعلوم = null.</summary>
        public static bool? Passed(string designOut)
        {
            // Only the first line that starts with "pass," counts. For example, "pass,1" gives
            // true and "pass, 0" gives false. A missing file, no such line or a read error gives
            // null.
            try
            {
                string csv = Path.Combine(designOut, "summary.csv");
                if (!File.Exists(csv)) return null;
                foreach (string l in File.ReadAllLines(csv))
                    if (l.StartsWith("pass,", StringComparison.Ordinal))
                        return l.Substring(5).Trim() == "1";
            }
            catch { }
            return null;
        }

        /// <summary>اجرای یک فرمان دلتا و پخشِ خروجی زنده — همهٔ فرمان‌ها یک راه دارند.</summary>
        private Task<int> RunAsync(string exe, string[] args)
        {
            // The whole run happens on the thread pool, so the blocking waits below do not hold
            // the caller's thread.
            return Task.Run(() =>
            {
                // ETABS process ids are recorded before launch so that cancellation kills only
                // ETABS instances started during this run.
                HashSet<int> before = new HashSet<int>(Process.GetProcessesByName("ETABS").Select(p => p.Id));
                // Arguments are joined with single spaces after quoting. The tool runs with its
                // own folder as working directory.
                ProcessStartInfo psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                // The echoed command line also lands in run.log through _say.
                _say("> " + Path.GetFileName(exe) + " " + psi.Arguments);
                using (Process p = new Process { StartInfo = psi })
                {
                    // A null Data marks the end of a stream and is not logged.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) _say(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) _say(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // توقف به‌موقع: با لغو، پردازش و ایتبس‌های تازهٔ همین اجرا بسته می‌شوند
                    while (!p.WaitForExit(500))
                    {
                        // The process is polled every 500 ms. On cancellation the tool and any
                        // newly started ETABS are killed, and -1 is returned without waiting for
                        // output.
                        if (ETABS.Desktop.Platform.PluginRunner.CancelRequested)
                        {
                            try { p.Kill(); } catch { }
                            foreach (Process et in Process.GetProcessesByName("ETABS").Where(q => !before.Contains(q.Id)))
                                try { et.Kill(); } catch { }
                            return -1;
                        }
                    }
                    // The untimed WaitForExit lets the redirected output handlers finish before
                    // the exit code is read.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            });
        }

        /// <summary>نقل‌قول فقط وقتی فاصله یا نقل‌قول وجود دارد.</summary>
        private static string Quote(string a)
        {
            // Only arguments containing a space or a quote are wrapped, with inner quotes
            // backslash-escaped. For example, C:\My Files\a.EDB becomes "C:\My Files\a.EDB" and
            // a"b becomes "a\"b".
            return a.IndexOf(' ') < 0 && a.IndexOf('"') < 0
                ? a
                : "\"" + a.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>کپی فایل با اشتراک‌گذاریِ کامل — فایلِ باز در ایتبس هم خوانده می‌شود.</summary>
        private static void CopyShared(string source, string target)
        {
            // The source opens with ReadWrite and Delete sharing, so another process holding it
            // does not block the read. The target is created or truncated.
            using (FileStream s = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (FileStream t = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                s.CopyTo(t);
            }
        }

        private void RaisePhase(int i)
        {
            // The handler is copied to a local first, so an unsubscribe between the check and the
            // call cannot produce a null call.
            Action<int> h = Phase;
            if (h != null) h(i);
        }

        private DeltaStepResult Fail(string reason)
        {
            // Failures are logged through _say and therefore also reach run.log.
            _say("دلتا: " + reason);
            return new DeltaStepResult { Reason = reason };
        }

        private static DeltaStepResult Stopped()
        {
            // Reason is filled as well, so a caller that checks only Reason still sees a cancelled
            // step as unsuccessful; Cancelled tells it apart from an error.
            return new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" };
        }
    }
}
