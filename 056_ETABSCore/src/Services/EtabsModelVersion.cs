using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ETABS.Core.Services
{
    /// <summary>
    /// مشخصات نسخهٔ یک فایل مدل ایتبس (تشخیص ارتقای نسخهٔ قدیمی به نسخهٔ جدید).
    /// مدل‌های متنی، نسخه‌های قدیمی‌تر از ۲۱ و مدل‌هایی که سابقهٔ نسخهٔ قدیمی دارند باید در نسخهٔ هدف بازسازی تمیز شوند.
    /// </summary>
    public class EtabsModelVersionInfo
    {
        public string FilePath;
        public int MajorVersion;       // مثلاً 13, 16, 21 (0 = در هیچ یک از منابع خوانده نشد)
        public string VersionText;     // متن نسخه‌ای که از فایل خوانده شد، مثلاً "13.0.1" یا "16 (2016)"
        public bool IsTextModel;       // .e2k یا .$et
        public bool OriginatedFromLegacy;  // فایل نسخهٔ جدید است ولی سابقهٔ ذخیرهٔ پیشین آن به نسخهٔ قدیمی برمی‌گردد
        public string LegacyOriginText;    // مثلاً "ETABS 13 (13.0.1)"
        public string CompanionTextPath;   // در صورت وجود نسخهٔ متنی هم‌نام (.$et یا .e2k)

        /// <summary>آیا پیش از اجرا نیاز به تبدیل/بازسازی به نسخهٔ هدف (ایتبس ۲۱) دارد یا نه.</summary>
        public bool NeedsRebuild
        {
            get
            {
                // The checks are ordered like SummaryFa. A text model always needs a rebuild,
                // whatever its version.
                if (IsTextModel) return true;
                if (MajorVersion > 0 && MajorVersion < 21) return true;
                if (OriginatedFromLegacy) return true;
                return false;
            }
        }

        public string SummaryFa
        {
            get
            {
                if (IsTextModel)
                {
                    string v = string.IsNullOrWhiteSpace(VersionText) ? "متنی" : "ETABS " + VersionText;
                    return "فایل متنی (" + v + ") — پیش از اجرا به‌صورت خودکار به مدل تمیز ETABS 21 تبدیل می‌شود.";
                }
                if (MajorVersion > 0 && MajorVersion < 21)
                {
                    return "نسخهٔ ETABS " + (string.IsNullOrWhiteSpace(VersionText) ? MajorVersion.ToString() : VersionText) +
                           " (نسخهٔ قدیمی) — پیش از اجرا به‌صورت خودکار به مدل تمیز ETABS 21 تبدیل می‌شود.";
                }
                if (OriginatedFromLegacy)
                {
                    return "ذخیره‌شده در ETABS " + (string.IsNullOrWhiteSpace(VersionText) ? "21" : VersionText) +
                           " با سابقهٔ " + (string.IsNullOrWhiteSpace(LegacyOriginText) ? "نسخهٔ قدیمی" : LegacyOriginText) +
                           " — پیش از اجرا به‌صورت خودکار در ETABS 21 بازسازی تمیز می‌شود.";
                }
                // Reached only when the model is binary, not below 21, and has no legacy history.
                if (MajorVersion >= 21)
                    return "نسخهٔ ETABS " + (string.IsNullOrWhiteSpace(VersionText) ? MajorVersion.ToString() : VersionText) +
                           " (سازگار با ETABS 21 — آمادهٔ اجرا).";
                return "مدل ایتبس آمادهٔ اجرا.";
            }
        }
    }

    public static class EtabsModelVersion
    {
        /// <summary>
        /// Lazy, and limited to 40 characters with no line break or NUL, so it takes the nearest
        /// number after "ETABS". The third part is optional, so "ETABS 16.2" also matches.
        /// </summary>
        private static readonly Regex HeaderVerRx  = new Regex(@"ETABS[^\r\n\x00]{0,40}?\b(\d{1,2})\.(\d{1,2})(?:\.(\d{1,2}))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TextProgramVerRx = new Regex("PROGRAM\\s+\"ETABS\"\\s+VERSION\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The trailing \b stops "20" from matching the start of "2021". For example, "ETABS 2021"
        /// gives no match, while "ETABS 2016 ..." matches with group 1 = "2016".
        /// </summary>
        private static readonly Regex LegacyLogRx  = new Regex(@"ETABS\s+(2013|2015|2016|13|15|16|17|18|19|20)\b[^\r\n]{0,40}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// تشخیص خودکار نسخهٔ یک فایل ETABS (باینری یا متنی، مستقل از اینکه فایل فعلاً باز یا بسته باشد).
        /// برای فایل باینری: سرآیند داخلی در ۲۵۶ بایت ابتدای فایل.
        /// برای فایل متنی: سطر «PROGRAM "ETABS" VERSION "…"» و سپس بخش LOG در انتهای فایل.
        /// اگر کنار فایل باینری نسخهٔ متنی هم‌نام (.$et یا .e2k) باشد، آن هم برای تکمیل نسخه و یافتن سابقهٔ نسخهٔ قدیمی بررسی می‌شود.
        /// </summary>
        public static EtabsModelVersionInfo Inspect(string path)
        {
            var info = new EtabsModelVersionInfo { FilePath = path };
            // A missing file leaves MajorVersion at 0 and IsTextModel false. NeedsRebuild is then
            // false, and the summary reports the model as ready.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return info;

            // Lowercased so that ".E2K" and ".$ET" are recognized too.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            info.IsTextModel = (ext == ".e2k" || ext == ".$et");

            if (info.IsTextModel)
            {
                info.CompanionTextPath = path;
                InspectTextFile(path, info, primaryVersion: true);
                return info;
            }

            // فایل باینری: خواندن یک تکهٔ ۲۵۶ بایتی از ابتدای فایل و پیدا کردن الگوی نسخه
            try
            {
                byte[] buf = new byte[256];
                int n;
                // ReadWrite sharing lets the file be read while another process holds it open for
                // writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    n = fs.Read(buf, 0, buf.Length);
                // Only the bytes actually read are decoded. A file shorter than 256 bytes gives a
                // shorter header.
                string head = Encoding.ASCII.GetString(buf, 0, n);
                // A three-part number such as 13.0.1 is tried first, anywhere in the header. The
                // looser pattern is only a fallback.
                var mFull = Regex.Match(head, @"\b(\d{1,2})\.(\d{1,2})\.(\d{1,2})\b");
                if (mFull.Success)
                {
                    int maj;
                    if (int.TryParse(mFull.Groups[1].Value, out maj)) info.MajorVersion = maj;
                    info.VersionText = mFull.Value;
                }
                else
                {
                    var m = HeaderVerRx.Match(head);
                    if (m.Success)
                    {
                        int maj;
                        if (int.TryParse(m.Groups[1].Value, out maj)) info.MajorVersion = maj;
                        info.VersionText = m.Groups[1].Value + "." + m.Groups[2].Value + (m.Groups[3].Success ? "." + m.Groups[3].Value : "");
                    }
                    else if (head.IndexOf("ETABS 2016", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        info.MajorVersion = 16; info.VersionText = "16 (2016)";
                    }
                    else if (head.IndexOf("ETABS 2015", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        info.MajorVersion = 15; info.VersionText = "15 (2015)";
                    }
                }
            }
            catch { /* نادیده: عدم قطعیت نسخه باعث خطای اصلی نمی‌شود */ }

            // اگر نسخهٔ متنی هم‌نام با فایل باینری وجود دارد، آن را هم بررسی می‌کنیم (اول .$et و سپس .e2k)
            string candidateText = Path.ChangeExtension(path, ".$et");
            // .$et takes precedence; .e2k is used only when no .$et file exists.
            if (!File.Exists(candidateText)) candidateText = Path.ChangeExtension(path, ".e2k");
            if (File.Exists(candidateText))
            {
                info.CompanionTextPath = candidateText;
                InspectTextFile(candidateText, info, primaryVersion: false);
            }

            return info;
        }

        /// <summary>
        /// خواندن چهل خط اول فایل متنی برای نسخهٔ برنامه، و در صورت نسخهٔ ۲۱ یا بالاتر، جستجوی آخرین بلوک «$ LOG» در انتهای فایل؛
        /// اگر در آن اثری از ذخیره در نسخهٔ قدیمی باشد، فایل دارای سابقهٔ نسخهٔ قدیمی علامت می‌خورد.
        /// </summary>
        private static void InspectTextFile(string textPath, EtabsModelVersionInfo info, bool primaryVersion)
        {
            try
            {
                var fi = new FileInfo(textPath);
                if (!fi.Exists || fi.Length <= 0) return;

                // خوانش خط‌به‌خط - پیدا کردن PROGRAM VERSION در سرآیند
                using (var sr = new StreamReader(new FileStream(textPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8, true))
                {
                    string line;
                    int lines = 0;
                    while (lines < 40 && (line = sr.ReadLine()) != null)
                    {
                        lines++;
                        var mTxt = TextProgramVerRx.Match(line);
                        if (mTxt.Success)
                        {
                            string txt = mTxt.Groups[1].Value.Trim();
                            int maj = 0;
                            // شمارهٔ اصلی نسخه از ابتدای متن نسخه (مثلاً "13.0.1")
                            var mDigits = Regex.Match(txt, @"^(\d{1,2})");
                            // If the version text does not start with digits, maj stays 0.
                            if (mDigits.Success) int.TryParse(mDigits.Groups[1].Value, out maj);

                            // The primary text file always sets the version. A companion file only
                            // fills it when the binary header yielded nothing.
                            if (primaryVersion || info.MajorVersion == 0)
                            {
                                info.MajorVersion = maj;
                                info.VersionText = txt;
                            }
                            else if (maj > 0 && maj < 21 && info.MajorVersion >= 21)
                            {
                                // فایل باینری در ETABS 21 است، اما نسخهٔ متنی هم‌نام آن از نسخهٔ قدیمی‌تر است
                                info.OriginatedFromLegacy = true;
                                info.LegacyOriginText = "ETABS " + txt;
                            }
                            // Only the first PROGRAM line within the first 40 lines counts.
                            break;
                        }
                    }
                }

                // اگر نسخه ۲۱ یا بالاتر است، کارنامهٔ LOG (۱۲۸KB انتهای فایل) را هم بررسی می‌کنیم
                if (info.MajorVersion >= 21 && !info.OriginatedFromLegacy)
                {
                    // Capped at 128 * 1024 = 131072, so the cast to int cannot overflow.
                    int tailBytes = (int)Math.Min(fi.Length, 128L * 1024);
                    byte[] tail = new byte[tailBytes];
                    using (var fs = new FileStream(textPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // tailBytes never exceeds the file length, so this seek stays inside the
                        // file. For example, a 40 KB file is read whole.
                        fs.Seek(-tailBytes, SeekOrigin.End);
                        fs.Read(tail, 0, tailBytes);
                    }
                    // The tail may start in the middle of a multi-byte character. The patterns
                    // searched are ASCII, so a damaged first character does not matter.
                    string tailText = Encoding.UTF8.GetString(tail);
                    int p = tailText.LastIndexOf("$ LOG", StringComparison.OrdinalIgnoreCase);
                    // Without a "$ LOG" marker, the whole tail is searched instead.
                    string logSnippet = p >= 0 ? tailText.Substring(p) : tailText;
                    var mLog = LegacyLogRx.Match(logSnippet);
                    if (mLog.Success)
                    {
                        // مثلاً "13.0.1" یا "19.3.0" یا "15.1.0" در کنار سطر LOG
                        info.OriginatedFromLegacy = true;
                        string legVer = mLog.Groups[1].Value;
                        var mBuild = Regex.Match(mLog.Value, @"\b(\d{1,2}\.\d{1,2}(?:\.\d{1,2})?)\b");
                        info.LegacyOriginText = "ETABS " + legVer + (mBuild.Success ? " (" + mBuild.Value + ")" : "");
                    }
                }
            }
            catch { /* نادیده: ناتوانی در خواندن فایل متنی نباید مانع باز شدن مدل شود */ }
        }
    }

    /// <summary>
    /// نتیجهٔ تضمین/تبدیل نسخهٔ مدل به ایتبس ۲۱ (برای نمایش در نوار وضعیت و گزارش پایان کار).
    /// </summary>
    public class Etabs21ConvertResult
    {
        public bool Ok;
        public bool Converted;       // true = بازسازی تمیز انجام شد
        public bool FromCache;       // خروجی از کش بازگردانده شد
        public string ModelPath;     // مسیر فایل مدل در ایتبس ۲۱
        public EtabsModelVersionInfo VersionInfo;
        public string Message;
        public double ElapsedSeconds;
    }
}
