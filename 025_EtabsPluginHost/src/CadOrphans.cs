/*
 * Tracks which drawings this program opened in a CAD application by keeping a tab-separated ledger
 * in the user temp folder, with one row per drawing: owning process id, that process's start-time
 * ticks, and full path. Remember and Forget keep the ledger in step as drawings are opened and
 * closed. CloseOrphans takes a live COM application object and finds rows whose owner is no longer
 * running. It closes only the open documents whose full name matches one of those rows, then
 * rewrites the ledger with live-owner rows only. All COM access is late-bound through reflection
 * and retried while the application reports it is busy. Ledger and COM failures are swallowed, so
 * the caller's work continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Etabs.PluginHost
{
    /// <summary>
    /// نقشه‌هایی که اجرای قبلیِ مُرده در اتوکد باز گذاشته است را می‌بندد — فقط همان‌ها.
    ///
    /// هر نقشه‌ای که باز می‌شود با شناسه و زمانِ شروعِ فرایندِ خودش در دفترچه‌ای ثبت می‌شود.
    /// فقط نقشه‌ای بسته می‌شود که مسیرش در دفترچه به فرایندی تعلق دارد که دیگر زنده نیست.
    /// </summary>
    internal static class CadOrphans
    {
        static string LedgerPath
        {
            // Every process run by the same user resolves the same file, so all runs share one
            // ledger.
            get { return Path.Combine(Path.GetTempPath(), "NezamCheck", "autocad-docs.txt"); }
        }

        public static void Remember(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var me = Process.GetCurrentProcess();
                // Rows for the same file are dropped first, compared as case-insensitive full
                // paths. A path therefore has at most one owner, and the newest opener takes it
                // over.
                var all = Read().Where(e => !Same(e.Path, path)).ToList();
                // The start-time ticks are stored alongside the pid so that Alive can tell a
                // reused pid from the original owner.
                all.Add(new Entry { Pid = me.Id, Started = me.StartTime.Ticks, Path = Full(path) });
                Write(all);
            }
            catch { }
        }

        public static void Forget(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var all = Read();
                var kept = all.Where(e => !Same(e.Path, path)).ToList();
                // The file is rewritten only when at least one row was actually removed.
                if (kept.Count != all.Count) Write(kept);
            }
            catch { }
        }

        /// <summary>فقط روی اتوکدی که داده شده کار می‌کند؛ اتوکد را اجرا نمی‌کند.</summary>
        public static void CloseOrphans(object app, Action<string> log)
        {
            if (app == null) return;
            if (log == null) log = delegate(string s) { };

            List<Entry> books;
            // If the ledger cannot be read, no owner can be judged dead, so no document is
            // touched.
            try { books = Read(); } catch { return; }
            var dead = books.Where(e => !Alive(e)).ToList();
            if (dead.Count == 0) return;

            int closed = 0;
            try
            {
                var docs = Get(app, "Documents");
                int n = Convert.ToInt32(Get(docs, "Count"));
                // The loop walks backwards from Count - 1, so closing a document does not shift
                // the indexes that are still to be visited.
                for (int i = n - 1; i >= 0; i--)
                {
                    try
                    {
                        var doc = Call(docs, "Item", i);
                        string full = Convert.ToString(Get(doc, "FullName"));
                        if (string.IsNullOrWhiteSpace(full)) continue;
                        // Documents opened by hand, or by runs that are still alive, never match a
                        // dead row and stay open.
                        if (!dead.Any(e => Same(e.Path, full))) continue;
                        // Close is invoked with a single false argument. If this fails, the
                        // surrounding catch skips only this document.
                        Call(doc, "Close", false);
                        closed++;
                        log("نقشهٔ نیمه‌کارهٔ اجرای قبلی در اتوکد بسته شد: " + Path.GetFileName(full));
                    }
                    catch { }
                }
            }
            catch { return; }

            try
            {
                // Dead rows are dropped even when their drawing was not open or failed to close.
                Write(books.Where(e => Alive(e)).ToList());
            }
            catch { }
        }

        static List<Entry> Read()
        {
            var list = new List<Entry>();
            if (!File.Exists(LedgerPath)) return list;
            // Each line must read pid TAB ticks TAB path, for example "1234\t5678\tC:\a.dwg".
            // Lines with fewer fields, non-numeric ids or a blank path are skipped silently.
            foreach (string line in File.ReadAllLines(LedgerPath, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                int pid; long ticks;
                if (f.Length >= 3 && int.TryParse(f[0], out pid) && long.TryParse(f[1], out ticks)
                    && f[2].Trim().Length > 0)
                    list.Add(new Entry { Pid = pid, Started = ticks, Path = f[2].Trim() });
            }
            return list;
        }

        static void Write(List<Entry> entries)
        {
            // The subfolder may not exist before the first write. WriteAllLines then replaces the
            // whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(LedgerPath));
            File.WriteAllLines(LedgerPath,
                entries.Select(e => e.Pid + "\t" + e.Started + "\t" + e.Path).ToArray(), Encoding.UTF8);
        }

        static bool Alive(Entry e)
        {
            try
            {
                // A row counts as alive only if its pid exists, has not exited, and has a start
                // time equal to the stored ticks. A reused pid has a different start time and
                // counts as dead, and any exception also counts as dead.
                using (var p = Process.GetProcessById(e.Pid))
                    return !p.HasExited && p.StartTime.Ticks == e.Started;
            }
            catch { return false; }
        }

        static string Full(string path)
        {
            // A path that GetFullPath rejects is returned unchanged, so the comparison falls back
            // to the raw text.
            try { return Path.GetFullPath(path); } catch { return path; }
        }

        static bool Same(string a, string b)
        {
            // For example, "C:\x\..\a.DWG" and "c:\a.dwg" compare equal.
            return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
        }

        static object Get(object o, string name)
        {
            return Busy(delegate
            {
                return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
            });
        }

        static object Call(object o, string name, params object[] args)
        {
            return Busy(delegate
            {
                return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
            });
        }

        /// <summary>
        /// اتوکد که سرگرم است فراخوانی را رد می‌کند؛ پس نیم ثانیه صبر می‌کنیم و دوباره می‌کوشیم.
        /// </summary>
        static object Busy(Func<object> f)
        {
            int tries = 0;
            for (;;)
            {
                try { return f(); }
                catch (Exception ex)
                {
                    // Reflection wraps COM failures in TargetInvocationException, so the inner
                    // exception is unwrapped before its error code is checked.
                    Exception e = ex is TargetInvocationException && ex.InnerException != null
                        ? ex.InnerException : ex;
                    var com = e as COMException;
                    bool isBusy = com != null && (com.ErrorCode == unchecked((int)0x8001010A)
                        || com.ErrorCode == unchecked((int)0x80010001));
                    // Errors other than the two busy codes are rethrown at once. Busy errors allow
                    // 61 attempts with 60 half-second sleeps, about 30 seconds in all, before the
                    // unwrapped exception is rethrown.
                    if (!isBusy || tries >= 60) throw e;
                    Thread.Sleep(500);
                }
                tries++;
            }
        }

        /// <summary>
        /// Holds one ledger row.
        /// </summary>
        sealed class Entry
        {
            public int Pid;
            public long Started;
            public string Path;
        }
    }
}
