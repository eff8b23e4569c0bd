/*
 * Start launches a background thread that hides each visible top-level window owned by a process
 * named ETABS, sweeping every 250 ms until the time runs out or the returned handle is disposed.
 * Off Windows it returns the same handle without starting a thread, so callers can always wrap a
 * launch in a using block.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ETABS.Core.Services
{
    /// <summary>
    /// تا پایانِ مهلت (یا Dispose) پنجره‌های قابلِ دیدِ فرایندهای ETABS را در پس‌زمینه پنهان می‌کند،
    /// تا راه‌اندازیِ پنهانِ ایتبس پنجره‌ای جلوی کاربر باز نگذارد. بیرون از ویندوز پنجره‌ای نیست و کاری نمی‌کند.
    /// </summary>
    public static class EtabsWindowHider
    {
        public static IDisposable Start(int milliseconds)
        {
            var watch = new Watch();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return watch;
            // IsBackground keeps this thread from holding the process open if the caller never
            // disposes the handle.
            var t = new Thread(() => watch.Run(milliseconds)) { IsBackground = true, Name = "EtabsWindowHider" };
            t.Start();
            return watch;
        }

        sealed class Watch : IDisposable
        {
            readonly ManualResetEvent _stop = new ManualResetEvent(false);

            public void Run(int milliseconds)
            {
                var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
                try
                {
                    while (DateTime.UtcNow < until)
                    {
                        HideAll();
                        // WaitOne returns true as soon as Dispose sets the event, which ends the
                        // loop early. Otherwise it returns after 250 ms for another sweep.
                        if (_stop.WaitOne(250)) return;
                    }
                }
                catch { }
            }

            public void Dispose() { try { _stop.Set(); } catch { } }
        }

        static void HideAll()
        {
            foreach (var p in Process.GetProcessesByName("ETABS"))
            {
                uint pid = (uint)p.Id;
                // EnumWindows walks top-level windows only. The callback returns true to keep
                // enumerating, and it hides a window only when its owning process id matches.
                Win.EnumWindows((h, l) =>
                {
                    uint owner;
                    Win.GetWindowThreadProcessId(h, out owner);
                    if (owner == pid && Win.IsWindowVisible(h)) Win.ShowWindow(h, 0); // SW_HIDE
                    return true;
                }, IntPtr.Zero);
                p.Dispose();
            }
        }

        static class Win
        {
            public delegate bool EnumProc(IntPtr h, IntPtr l);
            [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc f, IntPtr l);
            [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
            [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
            [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        }
    }
}
