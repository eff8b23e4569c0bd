/*
 * Keeps a small pool of pre-launched spare instances of the analysis program so a step can attach
 * to one instead of starting its own. The constructor records which matching processes already
 * exist, starts a 15-second dialog watcher and asks Ensure for one spare. Ensure starts a helper
 * executable with a ready-file path, and Take polls those files for the pid the helper writes.
 * Prepare passes a taken pid to the step through the settings dictionary and calls Ensure again so
 * a replacement starts. StepEnded, the watcher and Dispose close instances that were handed out
 * hidden, were left behind, or are stuck on a dialog; the spare list, the hidden-pid set and the
 * deferred queue are guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ETABS.Desktop.Platform
{
    // ══════════════════════════════════════════════════════════════════
    // ایتبسِ آماده — وصلِ آنی
    //
    // یک ایتبسِ آماده بالا می\u200cآید و می\u200cماند. مرحله که ایتبس می\u200cخواهد،
    // همین یکی را می\u200cبرد؛ و کنارِ آن یک ایتبسِ تازه بالا می\u200cآید تا مرحلهٔ
    // بعدی هم آماده داشته باشد.
    // ══════════════════════════════════════════════════════════════════
    public sealed class FastSession : IDisposable
    {
        /// <summary>
        /// Available physical memory in megabytes below which Ensure won't launch a spare; it is
        /// static, so one setting applies to every instance.
        /// </summary>
        public static long MinFreeMb = 2500;

        private readonly Action<string> _log;
        private readonly string _folder;
        /// <summary>
        /// Spares not yet handed out; each starts with Pid 0 until Read parses its ready file, and
        /// gets -1 if the first field isn't an integer.
        /// </summary>
        private readonly List<Spare> _spares = new List<Spare>();
        /// <summary>
        /// Pids handed to steps in hidden mode; StepEnded, WatchDialogs and Dispose treat these as
        /// owned and may kill them.
        /// </summary>
        private readonly HashSet<int> _hiddenTaken = new HashSet<int>();
        /// <summary>
        /// Matching processes present at construction; the final sweep in Dispose never kills
        /// these.
        /// </summary>
        private readonly HashSet<int> _before = new HashSet<int>();
        private readonly DateTime _startedAt = DateTime.Now;
        /// <summary>
        /// Dialog handle mapped to the time the watcher first saw it; entries go once the handle
        /// stops appearing.
        /// </summary>
        private readonly Dictionary<IntPtr, DateTime> _dialogs = new Dictionary<IntPtr, DateTime>();
        private readonly Timer _watch;
        /// <summary>
        /// Actions queued by Defer and run in one batch by RunDeferred.
        /// </summary>
        private readonly List<Action> _deferred = new List<Action>();
        private int _launched;
        private int _attached;
        /// <summary>
        /// Counts Prepare calls that wanted a spare but got none; Describe reports it.
        /// </summary>
        private int _missed;
        private bool _disposed;
        private readonly object _gate = new object();

        /// <summary>
        /// One spare, pending or ready: its helper process, its ready file, the parsed pid, and the
        /// launch time Take uses for its three-minute give-up.
        /// </summary>
        private class Spare
        {
            public Process Launcher;
            public string ReadyFile;
            public int Pid;
            public DateTime Asked;
        }

        public FastSession(Action<string> log, string folder)
        {
            _log = log ?? new Action<string>(a => { });
            _folder = folder;
            try { Directory.CreateDirectory(folder); } catch { }
            // Taking this snapshot before anything is launched lets Dispose tell instances opened
            // elsewhere from ones this session started.
            foreach (var p in SafeProcesses()) _before.Add(p.Id);
            // First tick after 15 seconds, then every 15; the callback runs on a thread-pool
            // thread, concurrently with Take and Prepare.
            _watch = new Timer(_ => WatchDialogs(), null,
                TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
            // Starts one spare at once so the first step has a chance to find it ready.
            Ensure(1);
        }

        public async Task<bool> Prepare(ControlManifest manifest,
                                        Dictionary<string, object> settings,
                                        bool attach, bool fast, bool hidden)
        {
            if (manifest == null || settings == null) return false;
            var host = (manifest.Host ?? "").ToLowerInvariant();
            // A null or empty host is accepted; only a non-empty host without the expected name is
            // rejected.
            if (host.Length > 0 && host.Contains("etabs") == false) return false;

            // The fastMode flag follows the argument even when attach is false and the method then
            // returns false.
            if (fast) settings["fastMode"] = true; else settings.Remove("fastMode");
            if (!attach) return false;

            // Hidden steps wait up to 100 seconds, visible ones 60; Take returns sooner if no
            // spare is still starting.
            int pid = await Take(hidden ? TimeSpan.FromSeconds(100)
                                        : TimeSpan.FromSeconds(60));
            // Runs whether or not Take succeeded: after a take the list is one short, so this
            // launches the replacement for the next step.
            Ensure(1); // همیشه یکی آماده بماند
            if (pid <= 0) { _missed++; return false; }

            // The step finds its instance through this key, and StepEnded reads it back to decide
            // cleanup.
            settings["etabsAttachPid"] = pid;
            _attached++;
            if (hidden)
            {
                settings["showEtabs"] = false;
                settings["hideEtabs"] = true;
                // Recording the pid as hidden makes StepEnded kill it without waiting and puts it
                // under WatchDialogs and Dispose.
                lock (_gate) _hiddenTaken.Add(pid);
            }
            return true;
        }

        /// <summary>پاکسازیِ ایتبسِ پنهانی که در آن مرحله به کار رفته است.</summary>
        public void StepEnded(Dictionary<string, object> settings)
        {
            object v;
            int pid;
            // The value is parsed from its string form, so a stored int or numeric string both
            // work; a missing or non-numeric value means nothing was attached.
            if (settings == null || !settings.TryGetValue("etabsAttachPid", out v)
                || !int.TryParse(Convert.ToString(v), out pid)) return;

            bool hidden;
            lock (_gate) hidden = _hiddenTaken.Contains(pid);
            if (!hidden)
            {
                // A non-hidden instance gets up to 15 seconds, checked once a second, to exit by
                // itself; the calling thread blocks meanwhile.
                for (int t = 0; t < 15 && Alive(pid); t++) System.Threading.Thread.Sleep(1000);
                // Only an instance still running with no visible, titled window is killed, so one
                // a user can see is left open.
                if (Alive(pid) && !HasVisibleWindow(pid))
                    Kill(pid, "ایتبسِ پنهانی که بعد از مرحله باز مانده بود");
                return;
            }
            // Hidden instances are killed without waiting and then forgotten, so Dispose won't
            // kill them again.
            Kill(pid, "ایتبسِ پنهانِ مرحلهٔ تمام\u200Cشده");
            lock (_gate) _hiddenTaken.Remove(pid);
        }

        // ──────────────────────────── نتیجهٔ مرحلهٔ موازی ────────────────
        public void Defer(Action a)
        {
            lock (_gate) _deferred.Add(a);
        }

        public void RunDeferred(Action<string> log)
        {
            List<Action> todo;
            // The queue is copied and cleared under the lock and run outside it, so an action may
            // call Defer without blocking; anything it queues waits for the next RunDeferred.
            lock (_gate) { todo = _deferred.ToList(); _deferred.Clear(); }
            foreach (var a in todo)
            {
                // Each action's exception is logged and swallowed so the rest still run; with a
                // null log it is dropped silently.
                try { a(); }
                catch (Exception ex)
                {
                    if (log != null) log("   ⚠ کپیِ خروجیِ مرحلهٔ موازی: " + ex.Message);
                }
            }
        }

        public string Describe()
        {
            // Totals since construction: launches by Ensure, successful attaches, and Prepare
            // calls that found no spare.
            return "⚡ ایتبسِ آماده: " + _launched + " بار بالا آمد، " + _attached
                 + " مرحله به آن وصل شد، " + _missed + " مرحله خودش باز کرد.";
        }

        // ──────────────────────────── ساز و کار داخلی ───────────────────
        private void Ensure(int count)
        {
            // The whole top-up, including process start, runs under _gate, so Take and
            // WatchDialogs wait while a helper launches.
            lock (_gate)
            {
                if (_disposed) return;
                // Drops spares that never got a pid and whose helper exited without writing a
                // ready file; spares still starting or with a pid are left for Take to judge.
                _spares.RemoveAll(s => s.Pid <= 0 && s.Launcher != null && Exited(s.Launcher)
                                       && File.Exists(s.ReadyFile) == false);
                // Pending spares count toward the target, so a spare that is still starting
                // doesn't trigger a second launch.
                while (_spares.Count < count)
                {
                    // On low memory it logs and stops; the next Ensure call checks again. If the
                    // memory query fails, FreeMb reports no limit and the launch goes ahead.
                    if (FreeMb() < MinFreeMb)
                    {
                        _log("   ⚡ رمِ آزاد کم است ("+FreeMb()+" MB) — ایتبسِ آماده بالا نیامد؛ مرحله خودش باز می\u200cکند.");
                        return;
                    }
                    // Each spare gets its own randomly named file in the session folder; Read
                    // takes the first '|'-separated field of its contents as the pid.
                    var file = Path.Combine(_folder, "spare-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
                    try
                    {
                        // The helper is the executable at PluginRunner.HostPath, given the spare
                        // flag and the quoted ready-file path so folders with spaces survive.
                        var p = Process.Start(new ProcessStartInfo
                        {
                            FileName = PluginRunner.HostPath,
                            Arguments = "--spare-etabs \"" + file + "\"",
                            UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardOutput = true, RedirectStandardError = true,
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                        });
                        // Both streams are redirected and drained by empty handlers so the helper
                        // never blocks on a full output pipe.
                        p.OutputDataReceived += (a, b) => { };
                        p.ErrorDataReceived += (a, b) => { };
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                        // Asked is stamped here for the three-minute timeout in Take.
                        _spares.Add(new Spare { Launcher = p, ReadyFile = file, Asked = DateTime.Now });
                        _launched++;
                    }
                    catch (Exception ex) { _log("   ⚡ ایتبسِ آماده بالا نیامد: " + ex.Message); return; }
                }
            }
        }

        /// <summary>
        /// Polls once a second and returns a live spare's pid, removing it from the list; returns 0
        /// when disposed, when no spare is still starting, when the wait runs out, or when
        /// cancellation is requested.
        /// </summary>
        private async Task<int> Take(TimeSpan wait)
        {
            var until = DateTime.Now + wait;
            while (true)
            {
                Spare pick = null;
                bool starting = false;
                lock (_gate)
                {
                    if (_disposed) return 0;
                    // Scans a copy because dead and timed-out entries are removed during the loop.
                    foreach (var s in _spares.ToList())
                    {
                        // Entries without a positive pid re-read their ready file on every pass.
                        if (s.Pid <= 0) Read(s);
                        if (s.Pid > 0)
                        {
                            // A reported pid is taken only if it still runs under the expected
                            // name; otherwise the entry is discarded.
                            if (Alive(s.Pid)) { pick = s; break; }
                            _spares.Remove(s);
                        }
                        else if (s.Launcher != null && Exited(s.Launcher)) _spares.Remove(s);
                        else if ((DateTime.Now - s.Asked).TotalMinutes > 3) { KillLauncher(s); _spares.Remove(s); }
                        else starting = true;
                    }
                    if (pick != null)
                    {
                        _spares.Remove(pick);
                        return pick.Pid;
                    }
                }
                // Waiting goes on only while some spare is still starting; with an empty list the
                // first pass returns 0 at once and Prepare records a miss.
                if (!starting || DateTime.Now >= until || PluginRunner.CancelRequested) return 0;
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Leaves Pid unchanged when the file is absent or unreadable; otherwise sets it to the
        /// first '|' field, or -1 if that isn't an integer, so contents "4120|x" give 4120.
        /// </summary>
        private static void Read(Spare s)
        {
            try
            {
                if (!File.Exists(s.ReadyFile)) return;
                var p = File.ReadAllText(s.ReadyFile).Trim().Split('|');
                int pid;
                if (p.Length >= 1 && int.TryParse(p[0], out pid)) s.Pid = pid; else s.Pid = -1;
            }
            catch { }
        }

        public void Dispose()
        {
            List<Spare> spares;
            lock (_gate)
            {
                // Later calls return here, so cleanup runs once.
                if (_disposed) return;
                _disposed = true;
                // Emptying the list under the lock means Take and Ensure see a disposed, empty
                // session while the slow cleanup below runs unlocked.
                spares = _spares.ToList();
                _spares.Clear();
            }
            try { _watch.Dispose(); } catch { }
            // ایتبسِ هنوز در حالِ بالا آمدن گذاشته نمی\u200cشود بماند.
            var limit = DateTime.Now.AddSeconds(90);
            foreach (var s in spares)
            {
                // A spare whose helper still runs without reporting is polled each second, for 90
                // seconds shared by all spares, so its instance can be found and killed rather
                // than left behind.
                while (s.Pid == 0 && s.Launcher != null && !Exited(s.Launcher) && DateTime.Now < limit)
                {
                    System.Threading.Thread.Sleep(1000);
                    Read(s);
                }
                // One last read catches a file written just as the helper exited.
                if (s.Pid == 0) Read(s);
                if (s.Pid > 0) Kill(s.Pid, "ایتبسِ آمادهٔ استفاده\u200Cنشده");
                KillLauncher(s);
            }
            List<int> taken;
            lock (_gate) taken = _hiddenTaken.ToList();
            // Instances still recorded as hidden are killed.
            foreach (var pid in taken) Kill(pid, "ایتبسِ پنهانِ مرحلهٔ موازی");

            // دستِ آخر: هر ایتبسی که در طولِ کار بالا آمده و هنوز زنده است و
            // پنجرهٔ پیدایی ندارد، بسته می\u200cشود.
            foreach (var p in SafeProcesses())
            {
                try
                {
                    // Instances present at construction or started before it are skipped;
                    // StartTime can throw for an inaccessible process, which the catch skips.
                    if (_before.Contains(p.Id) || p.StartTime < _startedAt) continue;
                    if (HasVisibleWindow(p.Id)) continue;
                    Kill(p.Id, "ایتبسِ پنهانِ جامانده");
                }
                catch { }
            }
        }

        /// <summary>
        /// Confirms the pid still belongs to a live process of the expected name, so a reused pid
        /// is left alone; any failure is swallowed and only a successful kill is logged.
        /// </summary>
        private void Kill(int pid, string what)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                if (p.HasExited || !string.Equals(p.ProcessName, "ETABS", StringComparison.OrdinalIgnoreCase)) return;
                p.Kill();
                _log("   ⚡ " + what + " بسته شد (pid " + pid + ").");
            }
            catch { }
        }

        /// <summary>
        /// Kills only the helper, never the instance it reported.
        /// </summary>
        private static void KillLauncher(Spare s)
        {
            try { if (s.Launcher != null && !s.Launcher.HasExited) s.Launcher.Kill(); } catch { }
        }

        /// <summary>
        /// A process whose state can't be read is treated as exited.
        /// </summary>
        private static bool Exited(Process p) { try { return p.HasExited; } catch { return true; } }

        /// <summary>
        /// False for a vanished pid or one now held by a differently named process.
        /// </summary>
        private static bool Alive(int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                return !p.HasExited && string.Equals(p.ProcessName, "ETABS", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static Process[] SafeProcesses()
        {
            // An empty array on failure lets callers loop without a check.
            try { return Process.GetProcessesByName("ETABS"); } catch { return new Process[0]; }
        }

        /// <summary>
        /// دیالوگِ بازِ یک ایتبسِ از ما که کسی جوابش را نمی\u200cدهد: پس از ۴۵ ثانیه
        /// دکمهٔ پیش\u200cفرض زده می\u200cشود و پس از ۴ دقیقه آن ایتبس بسته می\u200cشود.
        /// </summary>
        private void WatchDialogs()
        {
            try
            {
                HashSet<int> pids;
                lock (_gate)
                {
                    if (_disposed) return;
                    // Watches handed-out hidden instances and spares that have reported a pid.
                    pids = new HashSet<int>(_hiddenTaken);
                    foreach (var s in _spares) if (s.Pid > 0) pids.Add(s.Pid);
                }
                if (pids.Count == 0) return;
                var seen = new HashSet<IntPtr>();
                Win.EnumWindows((h, l) =>
                {
                    uint pid;
                    Win.GetWindowThreadProcessId(h, out pid);
                    // Only visible top-level windows of the standard dialog class belonging to
                    // watched pids are considered.
                    if (!pids.Contains((int)pid) || !Win.IsWindowVisible(h)) return true;
                    if (Win.ClassOf(h) != "#32770") return true;
                    seen.Add(h);
                    DateTime first;
                    // The first sighting only records the time, so action starts on a later tick.
                    if (!_dialogs.TryGetValue(h, out first)) { _dialogs[h] = DateTime.Now; return true; }
                    var age = DateTime.Now - first;
                    // With 15-second ticks, a dialog first seen at 0 s reaches age 45 on the third
                    // tick and is pressed; the next tick, at age 60, falls outside the range.
                    if (age.TotalSeconds >= 45 && age.TotalSeconds < 60)
                    {
                        _log("   ⚡ دیالوگِ ایتبسِ پنهان (pid " + pid + "): «" + Win.TextOf(h) + "» — دکمهٔ پیش\u200Cفرض زده شد.");
                        Win.PressDefault(h);
                    }
                    else if (age.TotalMinutes >= 4)
                    {
                        _log("   ⚡ دیالوگِ ایتبسِ پنهان (pid " + pid + ") بسته نشد — آن ایتبس بسته می\u200cشود.");
                        Kill((int)pid, "ایتبسِ پنهانِ گیرکرده");
                    }
                    return true;
                }, IntPtr.Zero);
                // Handles absent this pass are forgotten, so a reused handle starts its age again;
                // the outer catch keeps the timer callback from ever throwing.
                foreach (var h in _dialogs.Keys.ToList()) if (!seen.Contains(h)) _dialogs.Remove(h);
            }
            catch { }
        }

        /// <summary>
        /// True if any visible top-level window of the pid has text, its own title or that of a
        /// Static child as gathered by TextOf; enumeration stops at the first match.
        /// </summary>
        private static bool HasVisibleWindow(int pid)
        {
            bool found = false;
            Win.EnumWindows((h, l) =>
            {
                uint p;
                Win.GetWindowThreadProcessId(h, out p);
                if ((int)p == pid && Win.IsWindowVisible(h) && Win.TextOf(h).Length > 0) { found = true; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Whole megabytes of available physical memory; the struct's Length must be set before the
        /// call, and a failed call yields long.MaxValue so the check never blocks a launch.
        /// </summary>
        private static long FreeMb()
        {
            Win.MemoryStatus m = default(Win.MemoryStatus);
            m.Length = (uint)Marshal.SizeOf(typeof(Win.MemoryStatus));
            if (!Win.GlobalMemoryStatusEx(ref m)) return long.MaxValue;
            return (long)(m.AvailPhys / (1024 * 1024));
        }

        // USER32 — بدون هیچ وابستگی به فریمورک رابط کاربری
        private static class Win
        {
            public delegate bool EnumProc(IntPtr h, IntPtr l);
            [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc f, IntPtr l);
            [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr h, EnumProc f, IntPtr l);
            [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
            [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder s, int n);
            [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w, IntPtr l);

            public static string ClassOf(IntPtr h)
            {
                var sb = new StringBuilder(64);
                GetClassName(h, sb, 64);
                return sb.ToString();
            }

            /// <summary>
            /// Joins the title with each Static child's text, line breaks turned into spaces and
            /// pieces separated by dashes, for log messages.
            /// </summary>
            public static string TextOf(IntPtr h)
            {
                var sb = new StringBuilder(512);
                GetWindowText(h, sb, 512);
                var all = new StringBuilder(sb.ToString());
                EnumChildWindows(h, (c, l) =>
                {
                    var t = new StringBuilder(512);
                    GetWindowText(c, t, 512);
                    if (t.Length > 0 && ClassOf(c) == "Static") all.Append(" — ").Append(t.ToString().Replace("\r", " ").Replace("\n", " "));
                    return true;
                }, IntPtr.Zero);
                return all.ToString().Trim();
            }

            /// <summary>
            /// Ranks buttons by caption, ignoring '&amp;' and case: ok, then yes, close, cancel;
            /// other captions never qualify. The best is clicked, and with none the dialog gets
            /// WM_CLOSE.
            /// </summary>
            public static void PressDefault(IntPtr h)
            {
                var best = IntPtr.Zero; var rank = 99;
                EnumChildWindows(h, (c, l) =>
                {
                    if (ClassOf(c) != "Button") return true;
                    var t = new StringBuilder(64);
                    GetWindowText(c, t, 64);
                    var s = t.ToString().Replace("&", "").Trim().ToLowerInvariant();
                    int r = s == "ok" ? 0 : s == "yes" ? 1 : s == "close" ? 2 : s == "cancel" ? 3 : 99;
                    if (r < rank) { rank = r; best = c; }
                    return true;
                }, IntPtr.Zero);
                const uint BM_CLICK = 0x00F5, WM_CLOSE = 0x0010;
                if (best != IntPtr.Zero) SendMessage(best, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                else SendMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }

            /// <summary>
            /// Field order and widths follow the native memory-status layout that
            /// GlobalMemoryStatusEx fills.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct MemoryStatus
            {
                public uint Length, MemoryLoad;
                public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
            }
            [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MemoryStatus m);
        }
    }
}
