using System;

namespace ETABS.Core.Services
{
    /// <summary>
    /// یک نشست مخفی ETABS را برای آخرین فایل مدل نگه می‌دارد و تا وقتی زنده است دوباره از آن استفاده می‌کند.
    /// </summary>
    public static class EtabsSessionCache
    {
        private static readonly object _lock = new object();
        private static HiddenEtabsSession _session;
        private static string _filePath;
        private static StructureGeometry _geometry;

        /// <summary>
        /// هندسهٔ مدل را برمی‌گرداند؛ اگر همین فایل قبلاً بارگذاری شده و نشست زنده است، از همان استفاده می‌شود،
        /// وگرنه ETABS به‌صورت مخفی (حداکثر دو بار) راه‌اندازی و مدل باز می‌شود.
        /// </summary>
        public static StructureGeometry GetGeometry(string edbFilePath, Action<int, string> progress)
        {
            // One lock serializes every use of the shared session.
            lock (_lock)
            {
                // Reuse needs the same path string (compared case-insensitively), cached geometry
                // and a live probe. The same file given once as a relative path and once as a full
                // path opens a new session.
                if (_session != null
                    && string.Equals(_filePath, edbFilePath, StringComparison.OrdinalIgnoreCase)
                    && _geometry != null && _session.IsAlive())
                {
                    if (progress != null) progress(100, "استفاده از سازه بارگذاری‌شده قبلی");
                    return _geometry;
                }

                // Only one hidden instance is kept, so the previous one is closed before any new
                // start.
                CloseCurrentInternal();

                string exePath = HiddenEtabsSession.EtabsExePath;
                // A null path is checked as "" and fails the existence test.
                if (!System.IO.File.Exists(exePath ?? ""))
                    throw new Exception(EtabsErrorText.Sentence("etabs_missing"));
                // A non-null result is the error text, while null lets loading go ahead.
                string tooNew = EtabsErrorText.NewerModel(edbFilePath, exePath);
                if (tooNew != null) throw new Exception(tooNew);

                Exception last = null;
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    _session = new HiddenEtabsSession();
                    try
                    {
                        _session.StartHidden(edbFilePath, progress);
                        _geometry = _session.ReadGeometry(progress);
                        // The path is recorded only after success, so a failed load never
                        // satisfies the reuse check.
                        _filePath = edbFilePath;
                        return _geometry;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        // Each failed attempt disposes its own session, and a 1.2 s pause follows
                        // before the next try. After the second failure the loop ends.
                        CloseCurrentInternal();
                        if (attempt == 1 && progress != null)
                            progress(5, "اتصال به ETABS برقرار نشد — تلاش مجدد...");
                        System.Threading.Thread.Sleep(1200);
                    }
                }

                // برای خطاهای شناخته‌شده پیام دقیق می‌دهیم
                string known = last == null ? null
                    : last.Message.StartsWith("باز کردن مدل ناموفق بود")
                        ? last.Message
                        : EtabsErrorText.Explain(last);
                if (known != null) throw new Exception(known, last);

                throw new Exception(
                    "اتصال به ETABS برقرار نشد. مطمئن شوید نسخهٔ نصب‌شده با مسیر تنظیم‌شده هم‌خوانی دارد "
                    + "و نمونهٔ معلقی از ETABS در Task Manager باقی نمانده است.\n"
                    + (last != null ? last.Message : ""), last);
            }
        }

        /// <summary>
        /// کاتالوگ الگوهای بار و کیس‌های بار مدل؛ از نشست مشترک استفاده می‌کند.
        /// </summary>
        public static LoadCaseCatalog GetLoadCases(string edbFilePath, Action<int, string> progress)
        {
            lock (_lock)
            {
                if (_session != null
                    && string.Equals(_filePath, edbFilePath, StringComparison.OrdinalIgnoreCase)
                    && _session != null)
                {
                    _session.IsAlive();
                }
            }

            lock (_lock)
            {
                // بارگذاری مدل یا استفادهٔ مجدد از نشست موجود
                GetGeometry(edbFilePath, progress);
                // The lock is held from loading to reading, so this reads the session just loaded.
                return _session.ReadLoadCases();
            }
        }

        public static void CloseCurrent()
        {
            lock (_lock)
            {
                CloseCurrentInternal();
            }
        }

        private static void CloseCurrentInternal()
        {
            if (_session != null)
            {
                // Dispose errors are ignored, and the cached state is cleared regardless.
                try { _session.Dispose(); } catch { }
            }
            _session = null;
            _geometry = null;
            _filePath = null;
        }
    }
}
