using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ETABS.Core.Services
{
    /// <summary>
    /// خطاهای شناخته‌شدهٔ کار با ETABS: دسته‌بندی (Classify) و جملهٔ خوانا برای کاربر.
    /// </summary>
    public static class EtabsErrorText
    {
        static readonly Dictionary<string, string> Sentences = new Dictionary<string, string>
        {
            { "etabs_missing", "ایتبس روی این سیستم پیدا نشد. مسیرِ ETABS.exe را در تنظیمات بدهید یا متغیرِ محیطیِ ETABS_EXE را به آن اشاره دهید." },
            { "model_newer", "این مدل با نسخهٔ تازه\u200cتری از ایتبس ذخیره شده و ایتبسِ نصب\u200cشده آن را باز نمی\u200cکند." },
            { "open_failed", "باز کردن مدل ناموفق بود." },
            { "etabs_not_registered", "ایتبس برای API روی این سیستم ثبت نشده است. ایتبس را ببندید و RegisterETABS.exe را از پوشهٔ نصبِ آن یک بار با Run as administrator اجرا کنید." },
            { "etabs_disconnected", "ارتباط با ایتبس وسطِ کار قطع شد (ایتبس بسته شد یا از کار افتاد). ایتبس\u200cهای باز را در Task Manager ببندید و دوباره اجرا کنید." },
        };

        // نشانه‌های هر دسته؛ به ترتیب بررسی می‌شوند. نیم‌فاصله پیش از مقایسه حذف می‌شود.
        static readonly string[][] Markers =
        {
            new[] { "open_failed", "باز کردن مدل ناموفق" },
            new[] { "model_newer", "تازهتر را باز نمی", "نسخهٔ تازهتری از ایتبس" },
            new[] { "etabs_missing", "ایتبس روی این سیستم پیدا نشد", "برای ETABS دادید پیدا نشد", "برای ETABS داده شده پیدا نشد" },
            new[] { "etabs_not_registered", "REGDB_E_CLASSNOTREG", "0x80040154", "Class not registered", "not registered for the API" },
            new[] { "etabs_disconnected", "RPC_E_", "0x800706BA", "0x800706BE", "0x80010108", "RPC server", "IPC Port", "pipe has been ended", "وسطِ کار قطع شد" },
        };

        /// <summary>کلیدِ دستهٔ خطا برای یک متن، یا null وقتی شناخته نیست.</summary>
        public static string Classify(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return null;
            string text = message.Replace("\u200c", "");
            foreach (var m in Markers)
                for (int i = 1; i < m.Length; i++)
                    if (text.IndexOf(m[i], StringComparison.OrdinalIgnoreCase) >= 0) return m[0];
            return null;
        }

        /// <summary>جملهٔ یک کلید، یا null برای کلیدِ ناشناخته.</summary>
        public static string Sentence(string key)
        {
            string s;
            return key != null && Sentences.TryGetValue(key, out s) ? s : null;
        }

        /// <summary>توضیحِ خوانا برای خطایی شناخته‌شده (با خطاهای درونی)، یا null.</summary>
        public static string Explain(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                string kind = Classify(e.Message + " 0x" + e.HResult.ToString("X8"));
                if (kind == null) continue;
                // پیام‌های خودِ برنامه از پیش خوانا هستند.
                if (kind == "etabs_missing" || kind == "model_newer" || kind == "open_failed") return e.Message;
                return Sentence(kind);
            }
            return null;
        }

        /// <summary>پیام برای کدِ غیرصفرِ File.OpenFile.</summary>
        public static string OpenFailed(int ret)
        {
            return "باز کردن مدل ناموفق بود (کد " + ret + "). فایل شاید خراب است، برنامهٔ دیگری آن را قفل کرده یا با نسخهٔ تازه\u200cتری از ایتبس ذخیره شده است؛ "
                + "مدل را در پوشه\u200cای روی همین دستگاه کپی کنید و دوباره امتحان کنید.";
        }

        /// <summary>
        /// وقتی مدل با ETABSِ تازه‌تری از exe ذخیره شده پیام برمی‌گرداند، وگرنه (یا وقتی نسخه‌ای معلوم نیست) null.
        /// </summary>
        public static string NewerModel(string modelPath, string exePath)
        {
            var info = EtabsModelVersion.Inspect(modelPath);
            if (info.IsTextModel || info.MajorVersion == 0) return null;
            int exe = 0;
            try { if (!string.IsNullOrWhiteSpace(exePath)) exe = FileVersionInfo.GetVersionInfo(exePath).FileMajorPart; }
            catch { }
            if (exe == 0 || info.MajorVersion <= exe) return null;
            return "این مدل با ETABS " + info.MajorVersion + " ذخیره شده ولی ایتبسِ این سیستم نسخهٔ " + exe
                + " است و فایلِ نسخهٔ تازه\u200cتر را باز نمی\u200cکند. در همان نسخهٔ ایتبس از File > Export > ETABS .e2k Text File خروجی بگیرید و فایلِ e2k را کنارِ مدل بگذارید.";
        }
    }
}
