using System.IO;

namespace ETABS.Core.Services
{
    /// <summary>مسیرِ ETABS.exe برای اجرای پنهان؛ مقدارِ «تنظیمات» (Override) و در غیرِ این صورت CsiInstall.</summary>
    public static class EtabsPath
    {
        static readonly object _lock = new object();
        static string _resolved;

        /// <summary>مسیری که کاربر در تنظیمات داده است.</summary>
        public static string Override { get; set; }

        /// <summary>مسیرِ ETABS.exe، یا null وقتی پیدا نشد. نتیجه تا Forget نگه داشته می‌شود.</summary>
        public static string Resolve()
        {
            lock (_lock)
            {
                string o = string.IsNullOrWhiteSpace(Override) ? null : Override.Trim().Trim('"');
                if (o != null && File.Exists(o)) return o;
                if (_resolved == null || !File.Exists(_resolved)) _resolved = CsiInstall.ResolveEtabs().Path;
                return _resolved;
            }
        }

        /// <summary>تشخیصِ دوباره در درخواستِ بعدی.</summary>
        public static void Forget()
        {
            lock (_lock) _resolved = null;
        }
    }
}
