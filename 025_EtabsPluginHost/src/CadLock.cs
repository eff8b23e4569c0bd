/*
 * Lets only one run at a time drive AutoCAD, using a named mutex that all processes in the same
 * logon session share. Acquire waits on the mutex in slices so it can log progress. Once it owns
 * the mutex, it writes a small holder file in the temp folder so later waiters can say who holds
 * the lock. Dispose deletes that file and releases the mutex. If the mutex cannot be created,
 * Acquire returns a CadLock with no mutex and the caller goes on without serialization.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Etabs.PluginHost
{
    /// <summary>
    /// قفل نام‌دار تا در هر زمان فقط یک اجرا با اتوکد کار کند.
    /// نگه‌دارندهٔ قفل در فایلی کنار پوشهٔ موقت ثبت می‌شود تا پیام انتظار بگوید چه کسی آن را دارد.
    /// </summary>
    internal sealed class CadLock : IDisposable
    {
        /// <summary>
        /// The Local\ prefix puts the mutex in the current session's namespace, so runs in other
        /// logon sessions do not wait on it.
        /// </summary>
        private const string MutexName = "Local\\Eldafen.PluginHost.AutoCad";
        private Mutex _mutex;
        private CadLock(Mutex mutex) { _mutex = mutex; }

        public static CadLock Acquire(string owner, Action<string> log) =>
            Acquire(owner, log, DefaultMaxWait);

        /// <summary>
        /// Returns only after the mutex is owned, or throws InvalidOperationException once maxWait
        /// has passed. Dispose must be called on the same thread, because a mutex belongs to the
        /// thread that acquired it.
        /// </summary>
        public static CadLock Acquire(string owner, Action<string> log, TimeSpan maxWait)
        {
            log = log ?? (_ => { });

            Mutex mutex;
            try { mutex = new Mutex(false, MutexName); }
            catch (Exception ex)
            {
                log("قفلِ اتوکد ساخته نشد؛ بدونِ آن ادامه می‌دهیم (" + ex.Message + ")");
                return new CadLock(null);
            }

            var started = DateTime.UtcNow;
            var announced = false;

            while (true)
            {
                // وضعیت را دائماً چاپ نمی‌کنیم: هر بار تا LogEvery صبر می‌کنیم
                var remaining = maxWait - (DateTime.UtcNow - started);
                // The first pass waits zero time, so a free lock is taken at once and a busy one
                // is announced straight away. Later passes wait LogEvery or the remaining time,
                // whichever is shorter; with 10 s left, the slice is 10 s.
                var slice = !announced ? TimeSpan.Zero
                                       : (remaining < LogEvery ? remaining : LogEvery);
                // Remaining goes negative once the loop overruns maxWait. WaitOne throws on such a
                // timeout, except -1 ms, which would mean waiting forever.
                if (slice < TimeSpan.Zero) slice = TimeSpan.Zero;

                bool got;
                var abandoned = false;

                // An AbandonedMutexException still hands ownership to this thread, so it counts as
                // acquired.
                try { got = mutex.WaitOne(slice); }
                catch (AbandonedMutexException)
                {
                    // اجرای قبلی بی‌آنکه قفل را آزاد کند تمام شد؛ قفل حالا مال ماست
                    got = abandoned = true;
                }

                if (got)
                {
                    // A throwing log delegate is swallowed here, so it cannot leave the mutex
                    // owned with no CadLock to release it.
                    try
                    {
                        if (abandoned)
                            log("اجرای قبلی روی اتوکد نیمه‌کاره بسته شده بود؛ اتوکد حالا آزاد است.");
                        else if (announced)
                            log("اتوکد آزاد شد؛ ادامه می‌دهیم.");
                    }
                    catch { }

                    WriteHolder(owner);
                    return new CadLock(mutex);
                }

                var waited = DateTime.UtcNow - started;
                if (waited >= maxWait)
                {
                    // The mutex was never owned on this path, so it is only disposed and not
                    // released.
                    mutex.Dispose();
                    throw new InvalidOperationException(
                        "اتوکد " + (int)maxWait.TotalMinutes + " دقیقه در اختیارِ اجرای دیگری ماند" +
                        Describe(ReadHolder()) + ". وقتی آن اجرا تمام شد، دوباره اجرا کنید.");
                }

                if (!announced)
                    log("اتوکد در اختیارِ اجرای دیگری است" + Describe(ReadHolder()) +
                        " — صبر می‌کنم تا تمام شود، بعد خودکار ادامه می‌دهیم.");
                else
                    log("هنوز منتظرِ آزاد شدنِ اتوکد (" +
                        (waited.TotalMinutes >= 1 ? (int)waited.TotalMinutes + " دقیقه" : (int)waited.TotalSeconds + " ثانیه") + ")...");

                announced = true;
            }
        }

        public void Dispose()
        {
            if (_mutex == null) return;
            ClearHolder();
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }   // قفل در دست این رشته نیست
            _mutex.Dispose();
            _mutex = null;
        }

        private static string HolderPath
        {
            get { return Path.Combine(Path.GetTempPath(), "NezamCheck", "autocad-lock.txt"); }
        }

        /// <summary>
        /// The file has three lines: process id, local time as HH:mm, and owner. Errors are ignored
        /// because the file only feeds messages.
        /// </summary>
        private static void WriteHolder(string owner)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HolderPath));
                File.WriteAllText(HolderPath,
                    Process.GetCurrentProcess().Id + "\n" + DateTime.Now.ToString("HH:mm") + "\n" + owner,
                    Encoding.UTF8);
            }
            catch { }
        }

        private static void ClearHolder()
        {
            try
            {
                var body = File.ReadAllLines(HolderPath);
                // The file is deleted only if its first line is this process's id, so a file
                // already rewritten by another holder is left alone.
                if (body.Length > 0 && body[0] == Process.GetCurrentProcess().Id.ToString())
                    File.Delete(HolderPath);
            }
            catch { }
        }

        private static string[] ReadHolder()
        {
            try
            {
                var body = File.ReadAllLines(HolderPath, Encoding.UTF8);
                // The process id and time are required; the owner line is optional.
                if (body.Length < 2) return null;

                int pid;
                if (!int.TryParse(body[0], out pid)) return null;

                // اگر پردازهٔ نگه‌دارنده دیگر زنده نیست، نامش را نمی‌آوریم
                try { Process.GetProcessById(pid).Dispose(); }
                catch { return null; }
                return body;
            }
            catch { return null; }
        }

        private static string Describe(string[] holder)
        {
            if (holder == null) return "";
            var owner = holder.Length > 2 ? holder[2].Trim() : "";
            // For holder {"123","14:05","A"}, the result names A and 14:05; a missing or blank
            // owner gives only the time.
            return owner.Length > 0 ? " («" + owner + "»، از ساعت " + holder[1] + ")" : " (از ساعت " + holder[1] + ")";
        }

        private static readonly TimeSpan DefaultMaxWait = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan LogEvery = TimeSpan.FromSeconds(30);
    }
}
