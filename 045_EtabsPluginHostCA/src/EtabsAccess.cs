using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Etabs.Sdk;
using ETABSv1;

namespace Etabs.PluginHost.CA
{
    // Opens ETABS from the running host, against a COPY of the .edb — the user's
    // real model is never touched or modified.
    internal class EtabsAccess : IEtabs, IDisposable
    {
        private readonly string _modelCopyPath;
        private readonly string _workFolder;
        private readonly Action<string> _log;
        private ETABSv1.cOAPI _app;
        private ETABSv1.cSapModel _sap;
        private bool _opened;

        // Leave ETABS open after the run instead of closing it when the plugin is done.
        public bool KeepOpen { get; set; }

        /// <summary>
        /// A null log becomes a no-op, so every _log call below can skip the null check. Visible
        /// starts true, so ETABS is shown unless a caller turns it off.
        /// </summary>
        public EtabsAccess(string modelCopyPath, string workFolder, Action<string> log)
        {
            _modelCopyPath = modelCopyPath;
            _workFolder = workFolder;
            _log = log ?? delegate { };
            Visible = true;
        }

        public string ModelPath { get { return _modelCopyPath; } }
        internal bool IsOpen { get { return _opened; } }
        public bool Visible { get; set; }

        // A specific ETABS.exe to open instead of the newest one registered on this
        // machine — so a plugin can be made to run against a version other than the
        // newest. Empty means: pick the newest.
        public string ExePath { get; set; }

        /// <summary>
        /// Reading either property opens ETABS and the model on first use, and throws whatever
        /// EnsureOpen throws.
        /// </summary>
        public object SapModel { get { EnsureOpen(); return _sap; } }
        public object Application { get { EnsureOpen(); return _app; } }

        // ------------------------------------------------------------------
        // ETABS process
        // ------------------------------------------------------------------

        private void EnsureOpen()
        {
            // _opened is set only after OpenFile succeeds. A failure part-way leaves it false, and
            // the next call runs the whole start again.
            if (_opened) return;

            if (string.IsNullOrWhiteSpace(_modelCopyPath) || !File.Exists(_modelCopyPath))
                throw new InvalidOperationException(
                    "مدلی انتخاب نشده است. قبل از اجرای این کنترل، یک فایل مدل باز کنید.");

            // The executable is resolved before the version check because PickOpenable compares
            // the model against this exact executable's version.
            string exe = FindEtabsExe(ExePath);
            // Open what this ETABS can open. A model written by a newer ETABS has no
            // importer here at all — report that instead of asking the user to do a
            // conversion they cannot do.
            string guts = ModelVersion.PickOpenable(
                _modelCopyPath, exe, "ETABS", new[] { ".$et", ".e2k" },
                "در همان نسخهٔ ایتبس از File > Export > ETABS .e2k Text File خروجی بگیرید و فایلِ e2k را کنارِ مدل بگذارید.", _log);

            _log("در حال باز کردن ETABS...");

            // Refuse up front if the registered API object points at a different ETABS.
            string server = RegisteredServer();
            // A null server means the registration could not be read, and that is not a refusal.
            // Otherwise the exe's folder must appear, case-insensitively, somewhere in the joined
            // server string.
            if (server != null && server.IndexOf(Path.GetDirectoryName(exe), StringComparison.OrdinalIgnoreCase) < 0)
            {
                _log("ETABS API registration points to: " + server);
                throw NotRegistered(exe);
            }

            // A start that failed after ETABS came up left it running; close it before starting again.
            if (_app != null) { try { _app.ApplicationExit(false); } catch { } _sap = null; _app = null; }
            var helper = new ETABSv1.Helper();
            // This snapshot is taken before the start, so CloseOrphans can only ever kill
            // processes that appeared after it.
            HashSet<int> before = RunningEtabs();

            // The path overload means a failed start cannot quietly attach to an
            // ETABS opened by hand. A handle that did not connect surfaces at
            // ApplicationStart as a NullReferenceException.
            try { _app = helper.CreateObject(exe); _app.ApplicationStart(); }
            catch (NullReferenceException) { _app = null; CloseOrphans(before, exe); throw NotRegistered(exe); }

            // Show and hide failures are swallowed and do not stop the model from opening.
            if (Visible) { try { _app.Unhide(); } catch { } }
            else { try { _app.Hide(); } catch { } }
            _sap = _app.SapModel;

            // ETABS can answer the first call before its model is ready; give it a
            // moment before the first model operation.
            Thread.Sleep(1500);

            // Swap in an empty model, then open the .edb copy.
            _sap.InitializeNewModel(eUnits.kip_in_F);
            // guts is either the .edb copy or a text export copied beside it, as chosen by
            // PickOpenable.
            int ret = _sap.File.OpenFile(guts);
            if (ret != 0)
                throw new InvalidOperationException("باز کردن مدل ناموفق بود. کد خطا: " + ret);

            _opened = true;
            _log("مدل باز شد.");
        }

        // Which ETABS.exe to drive. An explicit request is honoured exactly;
        // otherwise the installation resolver names the newest install and
        // refuses outright when it cannot be sure.
        private static string FindEtabsExe(string wanted)
        {
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                // Outer spaces are trimmed first and then quotes. For example `  "x.exe" ` becomes
                // x.exe, but spaces inside the quotes stay.
                string exact = wanted.Trim().Trim('"');
                if (File.Exists(exact)) return exact;
                throw new InvalidOperationException("مسیری که برای ETABS دادید پیدا نشد: " + exact);
            }
            ETABS.Core.Services.CsiInstall.Choice choice = ETABS.Core.Services.CsiInstall.ResolveEtabs();
            // A null Path means the resolver could not choose, and its Problem text becomes the
            // error.
            if (choice.Path != null) return choice.Path;
            throw new InvalidOperationException(choice.Problem);
        }

        // The registration points at an install that is not there. A new start
        // must never attach to another ETABS — refuse, and fix the registration.
        private static InvalidOperationException NotRegistered(string exe)
        {
            return new InvalidOperationException(
                "ETABS 22 is installed but not registered for the API on this computer, so the program cannot " +
                "connect to it. Close ETABS, then run this once as administrator: \"" +
                Path.Combine(Path.GetDirectoryName(exe), "RegisterETABS.exe") + "\" (right-click > Run as administrator).");
        }

        // Where the ETABS API object is registered to run — its local and
        // in-process servers and the code base they name.
        private static string RegisteredServer()
        {
            try
            {
                // This follows the ProgID to its CLSID, then reads the default value and CodeBase
                // of each server key.
                using (Microsoft.Win32.RegistryKey clsid = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CSI.ETABS.API.ETABSObject\\CLSID"))
                {
                    string id = clsid == null ? null : clsid.GetValue("") as string;
                    if (string.IsNullOrEmpty(id)) return null;
                    string seen = "";
                    foreach (string kind in new[] { "LocalServer32", "InprocServer32" })
                    {
                        using (Microsoft.Win32.RegistryKey srv = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID\\" + id + "\\" + kind))
                        {
                            if (srv == null) continue;
                            foreach (string valueName in new[] { "", "CodeBase" })
                            {
                                string hit = srv.GetValue(valueName) as string;
                                if (!string.IsNullOrEmpty(hit))
                                    seen += hit.Replace("file:///", "").Replace('/', '\\') + " | ";
                            }
                        }
                    }
                    return seen.Length == 0 ? null : seen;
                }
            }
            catch { return null; }
        }

        private static HashSet<int> RunningEtabs()
        {
            HashSet<int> ids = new HashSet<int>();
            // If the processes cannot be listed, the result is an empty set.
            try { foreach (var p in System.Diagnostics.Process.GetProcessesByName("ETABS")) ids.Add(p.Id); }
            catch { }
            return ids;
        }

        // A failed start can still leave an ETABS 22 behind; one started from the
        // same executable after the attempt began is closed here once it has had time.
        private void CloseOrphans(HashSet<int> before, string exe)
        {
            try
            {
                // The wait gives the failed start time to show up. A process is killed only when
                // it is new since the snapshot and its main module path equals exe exactly. An
                // unreadable path stays "" and never matches.
                Thread.Sleep(3000);
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("ETABS"))
                {
                    if (before.Contains(p.Id)) continue;
                    string path = ""; try { path = p.MainModule.FileName; } catch { }
                    if (!string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    try { p.Kill(); _log("ETABS 22 opened by the failed connection was closed."); } catch { }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Table access
        // ------------------------------------------------------------------

        public Table GetTable(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentException("نام جدول خالی است.");
            EnsureOpen();

            // One CSV per table name, overwritten on each read. Different names can share a file:
            // "A-B" and "A B" both become table_A_B.csv.
            string file = Path.Combine(_workFolder, "table_" + SafeName(tableName) + ".csv");
            string[] fields = new string[0];
            int numRec = 0;
            // The field list goes in empty and the group is "". The "," separator must match the
            // one passed to Csv.Read below.
            int ret = _sap.DatabaseTables.GetTableForDisplayCSVFile(
                tableName, ref fields, "", ref numRec, file, ",");

            if (ret != 0)
                throw new InvalidOperationException(
                    "جدول «" + tableName + "» خوانده نشد (کد " + ret + "). " +
                    "شاید نام جدول اشتباه است یا مدل هنوز تحلیل نشده. " +
                    "برای دیدن نام جدول‌های موجود از GetTableNames استفاده کنید.");

            Table t = Csv.Read(file, ',');
            t.Name = tableName;
            _log("جدول «" + tableName + "» خوانده شد — " + t.RowCount + " ردیف.");
            return t;
        }

        public IList<string> GetTableNames()
        {
            EnsureOpen();
            cDatabaseTables db = _sap.DatabaseTables;
            // The methods are found by name, so a missing one is just skipped. An exception or an
            // empty result moves on to the next method. If both fail, an empty list is returned
            // and nothing is thrown.
            foreach (string method in new[] { "GetAvailableTables", "GetAllTables" })
            {
                MethodInfo m = typeof(cDatabaseTables).GetMethod(method);
                if (m == null) continue;
                try
                {
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = new object[ps.Length];
                    // Invoke writes out/ref results back into args, which is where PickTableKeys
                    // reads them.
                    for (int i = 0; i < ps.Length; i++) args[i] = MakeDefault(ps[i].ParameterType);
                    m.Invoke(db, args);
                    IList<string> names = PickTableKeys(args);
                    if (names.Count > 0) return names;
                }
                catch (Exception ex)
                {
                    _log("خواندن نام جدول\u200Cها با " + method + " نشد: " + Unwrap(ex).Message);
                }
            }
            _log("نام جدول\u200Cها خوانده نشد. از GetTable با نام مستقیم جدول استفاده کنید.");
            return new List<string>();
        }

        private static object MakeDefault(Type type)
        {
            // By-ref parameters are filled with a default of their element type. Arrays start
            // empty, strings start as "", and value types start at zero.
            if (type.IsByRef) type = type.GetElementType();
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type == typeof(string)) return "";
            if (type.IsValueType) return Activator.CreateInstance(type);
            return null;
        }

        // Among the out/ref string arrays the call filled in, the table names are
        // the first array that actually has entries in it.
        private static IList<string> PickTableKeys(object[] args)
        {
            List<string> found = new List<string>();
            foreach (object o in args)
            {
                // Blank entries are dropped, so an array holding only blanks counts as empty and
                // the next array is tried.
                string[] arr = o as string[];
                if (arr == null || arr.Length == 0) continue;
                foreach (string s in arr)
                    if (!string.IsNullOrWhiteSpace(s)) found.Add(s);
                if (found.Count > 0) return found;
            }
            return found;
        }

        private static Exception Unwrap(Exception ex)
        {
            TargetInvocationException tie = ex as TargetInvocationException;
            // Only one level of TargetInvocationException is unwrapped.
            return (tie != null && tie.InnerException != null) ? tie.InnerException : ex;
        }

        public IList<string> GetStories()
        {
            EnsureOpen();
            int n = 0; string[] names = null;
            return ToList(_sap.Story.GetNameList(ref n, ref names), names);
        }

        public IList<string> GetLoadCases()
        {
            EnsureOpen();
            int n = 0; string[] names = null;
            // The enum's zero value is passed as the case-type argument.
            return ToList(_sap.LoadCases.GetNameList(ref n, ref names, default(eLoadCaseType)), names);
        }

        public IList<string> GetLoadCombos()
        {
            EnsureOpen();
            int n = 0; string[] names = null;
            return ToList(_sap.RespCombo.GetNameList(ref n, ref names), names);
        }

        public void RunAnalysis()
        {
            EnsureOpen();
            _log("در حال اجرای تحلیل... (ممکن است طول بکشد)");
            int ret = _sap.Analyze.RunAnalysis();
            if (ret != 0)
                throw new InvalidOperationException("اجرای تحلیل ناموفق بود. کد خطا: " + ret);
            _log("تحلیل تمام شد.");
        }

        public void Save()
        {
            EnsureOpen();
            // This writes to the copy path, so the model the copy came from is not written.
            int ret = _sap.File.Save(_modelCopyPath);
            if (ret != 0)
                throw new InvalidOperationException("ذخیرهٔ مدل ناموفق بود. کد خطا: " + ret);
            _log("مدل ذخیره شد.");
        }

        private static IList<string> ToList(int ret, string[] names)
        {
            List<string> list = new List<string>();
            // A nonzero return or a null array gives an empty list instead of an error. Blank
            // names are dropped.
            if (ret != 0 || names == null) return list;
            foreach (string n in names) if (!string.IsNullOrWhiteSpace(n)) list.Add(n);
            return list;
        }

        private static string SafeName(string name)
        {
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
            string s = new string(chars);
            // File names have a length limit; stay well under it.
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        // ------------------------------------------------------------------
        // Cleanup
        // ------------------------------------------------------------------

        public void Dispose()
        {
            // If ETABS was never started there is nothing to close. A second call also returns
            // here, because _app is cleared below.
            if (_app == null) return;
            // We opened this ETABS process — close it again. But never save: the
            // copy no longer matters and the user's .edb is untouched anyway.
            // KeepOpen leaves the copy open for the user instead — closing it later
            // is their call, and they may have saved by then.
            if (KeepOpen)
            {
                // Only the references are dropped and the process keeps running. A later
                // EnsureOpen on this object would start a new ETABS.
                _log("ایتبس باز ماند. بستنش با خودتان.");
                _sap = null;
                _app = null;
                _opened = false;
                return;
            }
            // false means exit without saving. Errors are swallowed so that Dispose itself never
            // throws.
            try { _app.ApplicationExit(false); } catch { }
            _sap = null;
            _app = null;
            _opened = false;
        }
    }
}
