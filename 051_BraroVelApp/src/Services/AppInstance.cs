using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BraroVel.App.Services
{
    /// <summary>
    /// یک نسخهٔ واحد در هر حسابِ کاربری و هر مسیرِ نصب. نسخهٔ دوم فایلِ
    /// ورودی را از راهِ named pipe به نسخهٔ اول می‌دهد.
    ///
    /// کلیدِ نام از مسیرِ نصب و نامِ کاربر ساخته می‌شود.
    /// </summary>
    public static class AppInstance
    {
        static Mutex _mutex;

        /// <summary>
        /// True only after this process owns the mutex. The static field keeps the handle open for
        /// the life of the process.
        /// </summary>
        public static bool IsPrimary { get { return _mutex != null; } }

        static string Tag
        {
            get
            {
                // The first 8 bytes of SHA-256 over the lowercased install path and user name,
                // written as 16 lowercase hex characters. The same install and user always give
                // the same mutex and pipe names.
                using (SHA256 sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(
                        Encoding.UTF8.GetBytes(AppPaths.InstallDir.ToLowerInvariant() + "|" + Environment.UserName.ToLowerInvariant())),
                        0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        static string PipeName { get { return "brarovel-open-" + Tag; } }

        public static bool TryBecomePrimary(int waitMs = 0)
        {
            try
            {
                bool created;
                // The "Local\" prefix limits the mutex to the current session; initiallyOwned
                // makes the creator its owner.
                Mutex m = new Mutex(true, "Local\\brarovel-" + Tag, out created);
                if (created) { _mutex = m; return true; }
                if (waitMs > 0)
                {
                    try { if (m.WaitOne(waitMs)) { _mutex = m; return true; } }
                    // نسخهٔ قبلی بی‌آن‌که mutex را رها کند بسته شده است
                    catch (AbandonedMutexException) { _mutex = m; return true; }
                }
                // Only a mutex this process did not acquire is released here.
                m.Dispose();
            }
            catch (Exception ex) { AppLog.Write("instance mutex: " + ex.Message); }
            return false;
        }

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// true یعنی فایل به نسخهٔ اول رسید؛ false یعنی کسی آن را تحویل
        /// نگرفت. اجازهٔ پیش‌زمینه‌شدن پیش از نوشتن داده می‌شود تا نسخهٔ
        /// اول بتواند پنجره‌اش را جلو بیاورد.
        /// </summary>
        public static bool SendToPrimary(string file)
        {
            // -1 lets any process take the foreground.
            try { AllowSetForegroundWindow(-1); } catch { }
            byte[] data = Encoding.UTF8.GetBytes(file);
            // A try that times out costs a 500 ms connect wait plus a 250 ms sleep.
            for (int i = 0; i < 12; i++)                 // ~3s: نسخهٔ اول ممکن است هنوز در حال بالا آمدن باشد
            {
                try
                {
                    using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    {
                        c.Connect(500);
                        c.Write(data, 0, data.Length);
                        c.Flush();
                        // No reply is read; true only means the bytes were written.
                        return true;
                    }
                }
                catch (Exception) { Thread.Sleep(250); }
            }
            return false;
        }

        public static void Listen(Action<string> onFile)
        {
            if (!IsPrimary) return;
            new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        // With maxInstances 1 and a new server for each connection, senders are
                        // served one at a time.
                        using (NamedPipeServerStream s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                        {
                            s.WaitForConnection();
                            using (MemoryStream ms = new MemoryStream())
                            {
                                byte[] buf = new byte[4096];
                                int n;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0 && ms.Length < 65536) ms.Write(buf, 0, n);
                                string f = Encoding.UTF8.GetString(ms.ToArray()).Trim();
                                // onFile runs on this background thread, so any UI work must be
                                // marshalled by the caller.
                                if (f.Length > 0) onFile(f);
                            }
                        }
                    }
                    catch (Exception ex) { AppLog.Write("instance pipe: " + ex.Message); Thread.Sleep(1000); }
                }
            }) { IsBackground = true, Name = "brarovel-open" }.Start();
        }

        /// <summary>فایلِ ورودی از خطِ فرمان، یا null.</summary>
        public static string FileArgument(string[] args)
        {
            if (args == null) return null;
            foreach (string raw in args)
            {
                try
                {
                    // Returns the full path of the first argument that is an existing .epp file,
                    // with surrounding quotes removed.
                    string a = (raw ?? "").Trim().Trim('"');
                    if (a.EndsWith(".epp", StringComparison.OrdinalIgnoreCase) && File.Exists(a)) return Path.GetFullPath(a);
                }
                catch { }
            }
            return null;
        }
    }
}
