/*
 * Implements IEtabs on top of the ETABSv1 COM API for one working copy of a model. Opening is
 * lazy: every model-facing member calls EnsureOpen. On first use, that method either starts ETABS
 * normally or, in fast mode or when AttachPid is set, attaches or launches through FastEtabs with
 * a call counter. It then opens the file chosen by ModelVersion.PickOpenable. Opening failures
 * become EtabsOpenException whenever EtabsErrorText.Explain returns a text. Tables are exported to
 * CSV files in the work folder and parsed back. Dispose closes ETABS unless KeepOpen is set.
 * LaunchSpare is a separate static entry point that starts a hidden instance and publishes its pid
 * and start time in a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Etabs.Sdk;
using ETABS.Core.Services;

namespace Etabs.PluginHost
{
    /// <summary>دسترسی خودکار به ایتبس — IEtabs سمت ETABSv1. همهٔ فرمان‌ها از همین کلاس می‌خوانند.</summary>
    class EtabsAccess : IEtabs, IDisposable
    {
        readonly string _modelCopyPath;
        readonly string _workFolder;
        readonly Action<string> _log;

        ETABSv1.cOAPI _app;
        ETABSv1.cSapModel _sap;
        /// <summary>
        /// Set only after OpenFile returns 0, and cleared by Dispose. A failed open leaves it
        /// false, so the next call tries to open again.
        /// </summary>
        bool _opened;

        /// <summary>
        /// The counter and both proxies exist only in fast mode. Each proxy is created on first
        /// access and reused afterwards.
        /// </summary>
        FastEtabs.Counter _counter;
        object _sapProxy;
        object _appProxy;

        public EtabsAccess(string modelCopyPath, string workFolder, Action<string> log)
        {
            _modelCopyPath = modelCopyPath;
            _workFolder = workFolder;
            _log = log ?? delegate(string s) { };
            // Visible defaults to true. It is read only when ETABS is started or attached, so it
            // must be set before the first model access.
            Visible = true;
        }

        public string ModelPath { get { return _modelCopyPath; } }

        /// <summary>ایتبس در این اجرا باز شده است (میزبان پس از کار، کپیِ مدل را ذخیره می‌کند).</summary>
        internal bool IsOpen { get { return _opened; } }

        public bool Visible { get; set; }
        public bool KeepOpen { get; set; }
        public string ExePath { get; set; }
        public bool Fast { get; set; }

        /// <summary>شناسهٔ فرایندِ ایتبسِ آماده‌ای که باید به آن وصل شد؛ صفر یعنی ایتبس تازه باز می‌شود.</summary>
        public int AttachPid { get; set; }

        public object SapModel
        {
            get
            {
                EnsureOpen();
                if (!Fast) return _sap;
                // The raw model is wrapped once per instance, and the same wrapper is returned on
                // every later read.
                return _sapProxy ?? (_sapProxy = FastEtabs.WrapModel(_sap, _counter, _log));
            }
        }

        /// <summary>شیءِ برنامهٔ ایتبس؛ در حالتِ سریع، پوشیده در FastEtabs.</summary>
        public object Application
        {
            get
            {
                EnsureOpen();
                if (!Fast) return _app;
                // The app wrapper is built around SapModel, the fast-mode model wrapper, cast to
                // cSapModel. Reading SapModel also creates that wrapper if it does not exist yet.
                return _appProxy ?? (_appProxy = FastEtabs.WrapApp(_app, (ETABSv1.cSapModel)SapModel));
            }
        }

        void EnsureOpen()
        {
            if (_opened) return;
            try
            {
                OpenModel();
            }
            catch (EtabsOpenException)
            {
                // Errors that are already EtabsOpenException pass through unchanged.
                throw;
            }
            catch (Exception ex)
            {
                string kind = EtabsErrorText.Classify(ex.Message);
                bool newer = kind == "etabs_missing"
                    || kind == "model_newer";
                // An InvalidOperationException whose message classifies as etabs_missing or
                // model_newer keeps its own message as the user-facing text.
                if (ex is System.InvalidOperationException && newer) throw new EtabsOpenException(ex.Message, ex);
                string explanation = EtabsErrorText.Explain(ex);
                // When no explanation is available, the original exception is rethrown with its
                // stack intact.
                if (explanation == null) throw;
                // The raw exception type and message are logged before the explained exception
                // replaces them.
                _log("⚠ ایتبس: " + ex.GetType().Name + ": " + ex.Message);
                throw new EtabsOpenException(explanation, ex);
            }
        }

        void OpenModel()
        {
            // This check runs before any ETABS launch, so a missing working copy fails without
            // starting the program.
            if (string.IsNullOrWhiteSpace(_modelCopyPath) || !File.Exists(_modelCopyPath))
                throw new EtabsOpenException("فایلِ مدل برای اجرا آماده نشد: یا مدلی انتخاب نشده، یا کپیِ کاریِ آن ساخته نشد (جزئیات در گزارشِ فنی، خطِ «کپی مدل»). اگر مدل روی OneDrive، فلش یا پوشهٔ شبکه است یا برنامهٔ دیگری بازش کرده، آن را در پوشه‌ای روی همین دستگاه (مثلاً Documents) کپی کنید و دوباره انتخابش کنید.");

            string exe = FindEtabsExe(ExePath);
            // OpenFile receives the path returned here, not necessarily _modelCopyPath.
            string open = ModelVersion.PickOpenable(_modelCopyPath, exe, "ETABS", new[] { ".$et", ".e2k" },
                "در همان نسخهٔ ایتبس از File > Export > ETABS .e2k Text File خروجی بگیرید و فایلِ e2k را کنارِ مدل بگذارید.", _log);
            // Both the fast path and the attach path bypass the standard startup below.
            if (Fast || AttachPid > 0) { OpenFast(exe, open); return; }
            _log("در حال باز کردن ETABS...");

            // An instance left over from an earlier failed attempt is exited first, so a retry
            // does not leave a second ETABS running.
            if (_app != null) { try { _app.ApplicationExit(false); } catch { } _sap = null; _app = null; }
            ETABSv1.cHelper helper = new ETABSv1.Helper();
            _app = helper.CreateObject(exe);
            _app.ApplicationStart();

            if (Visible)
            {
                try { _app.Unhide(); } catch { }
            }
            else
            {
                try { _app.Hide(); } catch { }
            }

            _sap = _app.SapModel;
            // A fixed 1.5-second pause separates taking SapModel from the first model call. The
            // fast path has no such pause.
            System.Threading.Thread.Sleep(1500);
            _sap.InitializeNewModel(ETABSv1.eUnits.kip_in_F);

            int ret = _sap.File.OpenFile(open);
            if (ret != 0)
                throw new EtabsOpenException(EtabsErrorText.OpenFailed(ret));

            _opened = true;
            _log("مدل باز شد.");
        }

        /// <summary>
        /// مسیرِ سریع: اگر AttachPid داده شده به ایتبسِ آماده وصل می‌شود، وگرنه ایتبس را با FastEtabs
        /// اجرا می‌کند؛ سپس مدل را باز می‌کند و شمارشِ فراخوانی‌ها را آغاز می‌کند.
        /// </summary>
        void OpenFast(string exe, string open)
        {
            if (AttachPid > 0)
            {
                // If attaching returns null, the code below falls back to launching a fresh
                // instance.
                _app = FastEtabs.Attach(AttachPid, _log);
                if (_app != null) _log("ایتبسِ آماده (pid " + AttachPid + ") — بی‌انتظارِ بالا آمدن.");
            }
            if (_app == null)
            {
                _log("در حال باز کردن ETABS...");
                _app = FastEtabs.Launch(exe, Visible, _log);
                _sap = _app.SapModel;
                // Only a freshly launched instance is initialized here. A spare started by
                // LaunchSpare has already run InitializeNewModel.
                _sap.InitializeNewModel(ETABSv1.eUnits.kip_in_F);
            }
            else
            {
                // Spares are started hidden, because LaunchSpare passes false, so they are
                // unhidden here when Visible is set.
                if (Visible) { try { _app.Unhide(); } catch { } }
                _sap = _app.SapModel;
            }

            // A new counter is created on every successful connection. RunAnalysis and the model
            // wrapper both use it.
            _counter = new FastEtabs.Counter();

            int ret = _sap.File.OpenFile(open);
            if (ret != 0)
                throw new EtabsOpenException(EtabsErrorText.OpenFailed(ret));
            _opened = true;
            _log("مدل باز شد.");
        }

        static string FindEtabsExe(string wanted)
        {
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                // Surrounding spaces and quotes are trimmed, so a pasted quoted path still works.
                // A given path that does not exist throws rather than falling back to the
                // installed copy.
                string w = wanted.Trim().Trim('"');
                if (File.Exists(w)) return w;
                throw new InvalidOperationException("مسیری که برای ETABS دادید پیدا نشد: " + w);
            }
            var c = CsiInstall.ResolveEtabs();
            if (c.Path != null) return c.Path;
            // When lookup finds no path, its Problem text becomes the exception message.
            throw new InvalidOperationException(c.Problem);
        }

        public Table GetTable(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("نام جدول خالی است.");
            EnsureOpen();

            // The CSV name comes from the table name, so exporting the same table again overwrites
            // the earlier file.
            string csv = Path.Combine(_workFolder, "table_" + SafeName(tableName) + ".csv");
            string[] fields = new string[0];
            int tableVersion = 0;
            // The call fills fields and tableVersion by reference and writes the table to the csv
            // path with a comma separator.
            int ret = _sap.DatabaseTables.GetTableForDisplayCSVFile(tableName, ref fields, "", ref tableVersion, csv, ",");
            if (ret != 0)
                throw new InvalidOperationException(
                    "جدول «" + tableName + "» خوانده نشد (کد " + ret + "). شاید نام جدول اشتباه است یا مدل هنوز تحلیل نشده. برای دیدن نام جدول‌های موجود از GetTableNames استفاده کنید.");

            Table t = Csv.Read(csv, ',');
            t.Name = tableName;
            _log("جدول «" + tableName + "» خوانده شد — " + t.RowCount + " ردیف.");
            return t;
        }

        /// <summary>
        /// نام جدول‌های موجود در مدل. امضای این متدها در نسخه‌های مختلفِ ایتبس فرق دارد،
        /// پس با بازتاب و آرگومان‌های پیش‌فرض فراخوانی می‌شوند.
        /// </summary>
        public IList<string> GetTableNames()
        {
            EnsureOpen();
            ETABSv1.cDatabaseTables db = _sap.DatabaseTables;

            foreach (string name in new[] { "GetAvailableTables", "GetAllTables" })
            {
                System.Reflection.MethodInfo m = typeof(ETABSv1.cDatabaseTables).GetMethod(name);
                if (m == null) continue;
                try
                {
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    object[] args = new object[ps.Length];
                    // Every parameter, including ref outputs, gets a default: an empty array, an
                    // empty string, a zero value type, or null.
                    for (int i = 0; i < ps.Length; i++) args[i] = MakeDefault(ps[i].ParameterType);

                    m.Invoke(db, args);

                    // MethodInfo.Invoke copies ref and out results back into args, so the returned
                    // arrays are read from there.
                    IList<string> found = PickTableKeys(args);
                    // An empty result, like an exception, moves on to the next method name.
                    if (found.Count > 0) return found;
                }
                catch (Exception ex) { _log("خواندن نام جدول‌ها با " + name + " نشد: " + Unwrap(ex).Message); }
            }

            _log("نام جدول‌ها خوانده نشد. از GetTable با نام مستقیم جدول استفاده کنید.");
            return new List<string>();
        }

        static object MakeDefault(Type type)
        {
            if (type.IsByRef) type = type.GetElementType();
            // For example, ref string[] becomes new string[0] and ref int becomes 0.
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type == typeof(string)) return "";
            if (type.IsValueType) return Activator.CreateInstance(type);
            return null;
        }

        /// <summary>
        /// نخستین آرایهٔ رشته‌ایِ ناخالی در خروجی‌ها = نام جدول‌ها؛ خروجی‌های عددی کنار گذاشته می‌شوند.
        /// </summary>
        static IList<string> PickTableKeys(object[] args)
        {
            var keys = new List<string>();
            foreach (object arg in args)
            {
                // Numeric arrays fail the string[] cast and are skipped. For args {3, new[] {"",
                // "Story Forces"}}, the result is ["Story Forces"].
                string[] arr = arg as string[];
                if (arr == null || arr.Length == 0) continue;
                foreach (string s in arr) if (!string.IsNullOrWhiteSpace(s)) keys.Add(s);
                if (keys.Count > 0) return keys;
            }
            return keys;
        }

        static Exception Unwrap(Exception ex)
        {
            System.Reflection.TargetInvocationException t = ex as System.Reflection.TargetInvocationException;
            return t != null && t.InnerException != null ? t.InnerException : ex;
        }

        public IList<string> GetStories()
        {
            EnsureOpen();
            int count = 0;
            string[] names = null;
            // count and names are filled by reference. ToList returns an empty list when ret is
            // nonzero.
            int ret = _sap.Story.GetNameList(ref count, ref names);
            return ToList(ret, names);
        }

        public IList<string> GetLoadCases()
        {
            EnsureOpen();
            int count = 0;
            string[] names = null;
            int ret = _sap.LoadCases.GetNameList(ref count, ref names);
            return ToList(ret, names);
        }

        public IList<string> GetLoadCombos()
        {
            EnsureOpen();
            int count = 0;
            string[] names = null;
            int ret = _sap.RespCombo.GetNameList(ref count, ref names);
            return ToList(ret, names);
        }

        public void RunAnalysis()
        {
            EnsureOpen();
            _log("در حال اجرای تحلیل... (ممکن است طول بکشد)");
            // In fast mode, analysis runs through FastEtabs with the shared counter instead of
            // calling Analyze directly.
            int ret = Fast ? FastEtabs.RunAnalysis(_sap, _counter, _log)
                           : _sap.Analyze.RunAnalysis();
            if (ret != 0)
                throw new InvalidOperationException("اجرای تحلیل ناموفق بود. کد خطا: " + ret);
            _log("تحلیل تمام شد.");
        }

        public void Save()
        {
            EnsureOpen();
            // The model is always saved to the working-copy path, whichever file PickOpenable
            // returned.
            int ret = _sap.File.Save(_modelCopyPath);
            if (ret != 0)
                throw new InvalidOperationException("ذخیرهٔ مدل ناموفق بود. کد خطا: " + ret);
            _log("مدل ذخیره شد.");
        }

        static IList<string> ToList(int ret, string[] names)
        {
            List<string> list = new List<string>();
            // A nonzero return or a null array gives an empty list, and blank names are dropped.
            if (ret != 0 || names == null) return list;
            foreach (string n in names) if (!string.IsNullOrWhiteSpace(n)) list.Add(n);
            return list;
        }

        static string SafeName(string name)
        {
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
            string safe = new string(chars);
            return safe.Length <= 60 ? safe : safe.Substring(0, 60);
        }

        public void Dispose()
        {
            // Nothing happens if ETABS was never started or attached.
            if (_app == null) return;
            // Call statistics are logged before ETABS is closed or released.
            if (Fast && _counter != null) _log(_counter.Describe());
            if (KeepOpen)
            {
                _log("ایتبس باز ماند. بستنش با خودتان.");
                // Only the references are dropped, so ETABS keeps running for the user.
                _sap = null; _app = null; _opened = false;
                return;
            }
            try { _app.ApplicationExit(false); } catch { }
            _sap = null; _app = null; _opened = false;
        }

        /// <summary>
        /// ایتبسِ آماده را پنهان اجرا می‌کند و پس از InitializeNewModel شناسهٔ فرایند و زمانِ شروعش را
        /// در readyFile می‌نویسد؛ اگر نشد، متنِ خطا را همان‌جا می‌نویسد.
        /// </summary>
        public static int LaunchSpare(string readyFile, string etabsPath)
        {
            ETABSv1.cOAPI app = null;
            try
            {
                int pid;
                // The spare is launched hidden, and its log lines go to standard output prefixed
                // with "LOG ".
                app = FastEtabs.Launch(FindEtabsExe(etabsPath), false,
                    delegate(string l) { Console.WriteLine("LOG " + l); }, out pid);
                // If the pid cannot be found, the instance is exited and an "error|" line is
                // written so the waiting reader gets an answer. The method returns 1.
                if (pid <= 0) { try { app.ApplicationExit(false); } catch { } File.WriteAllText(readyFile, "error|PID ِ ایتبسِ تازه پیدا نشد", Encoding.UTF8); return 1; }

                app.SapModel.InitializeNewModel(ETABSv1.eUnits.kip_in_F);
                // Start time is stored as UTC ticks.
                long ticks = System.Diagnostics.Process.GetProcessById(pid).StartTime.ToUniversalTime().Ticks;
                string tmp = readyFile + ".tmp";
                // The text is written to a .tmp file and then moved, so a reader watching
                // readyFile sees only complete "pid|ticks" content.
                File.WriteAllText(tmp, pid + "|" + ticks, Encoding.ASCII);
                File.Move(tmp, readyFile);
                return 0;
            }
            catch (Exception ex)
            {
                // On any failure, an instance that did start is exited, "error|" plus the message
                // is written in UTF-8, and the method returns 1.
                if (app != null) { try { app.ApplicationExit(false); } catch { } }
                try { File.WriteAllText(readyFile, "error|" + ex.Message, Encoding.UTF8); } catch { }
                return 1;
            }
        }
    }
}
