/*
 * Handles licensing and usage telemetry against the plugin server. EpResponse wraps each reply
 * from EpServer.SendAsync, and its Success, Transient, Error and Message properties sort the
 * outcome for callers. HttpLicenseClient registers, refreshes and reads the tier catalog, turning
 * replies into LicenseResult objects. On refresh, Parse lays the server JSON over the LicenseInfo
 * already held, so fields the server leaves out keep their old values. HttpUsageReporter hands
 * events to LocalUsageQueue and delays uploads with a timer. It then sends batches read from the
 * queue file and deletes only the lines the server has dealt with, reading and rewriting that file
 * under LocalUsageQueue.Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>
    /// پاسخ HTTP → مدل UI. تبدیل پاسخ به نتیجه‌ی روشن.
    /// </summary>
    public class EpResponse
    {
        /// <summary>
        /// HTTP status of the reply; it stays 0 for a reply built by Offline, which also has no
        /// Json.
        /// </summary>
        public int Status { get; set; }
        public JObject Json { get; set; }
        public bool IsOffline { get; set; }
        public string OfflineReason { get; set; }

        public static EpResponse Offline(string reason)
        {
            return new EpResponse { IsOffline = true, OfflineReason = reason };
        }

        public bool Success
        {
            // All three conditions must hold, so a 200 whose body has success false or no success
            // field still counts as a failure.
            get { return Status == 200 && Json != null && (bool?)Json["success"] == true; }
        }

        /// <summary>
        /// خطای گذرا: نبودِ اینترنت (جز پیکربندی‌نشده بودنِ سرور)
        /// یا پاسخ ۵۰۲/۵۰۳/۵۰۴ بدون جسم.
        /// </summary>
        public bool Transient
        {
            get
            {
                // Example: offline with reason "not_configured" is not transient, and a 503 that
                // carries a JSON body is not transient either, because the server answered with
                // content.
                return (IsOffline && OfflineReason != "not_configured") ||
                    (Json == null && (Status == 502 || Status == 503 || Status == 504));
            }
        }

        public string Error
        {
            get { return Json == null ? null : (string)Json["error"]; }
        }

        public string Message
        {
            get
            {
                // A server-supplied message always wins; the fallbacks below only pick a generic
                // text by category.
                string m = Json == null ? null : (string)Json["message"];
                if (!string.IsNullOrWhiteSpace(m)) return m;
                // An Offline reply has status 0, so it reaches this branch through IsOffline; 400,
                // 401, 403, or a 200 without success, fall through to the last text.
                if (IsOffline || Status >= 500)
                    return "اتصال به سرور برقرار نشد؛ احتمالاً اینترنت قطع است یا سرور موقتاً در دسترس نیست. کمی بعد دوباره تلاش کنید.";
                if (Status == 404)
                    return "سرور این درخواست را نشناخت. کمی بعد دوباره تلاش کنید؛ کار طراحی بدون آن نیز ادامه می‌یابد.";
                return "سرور درخواست را نپذیرفت. کمی بعد دوباره تلاش کنید.";
            }
        }
    }

    /// <summary>
    /// کلاینت مجوز روی سرور افزونه — ثبت‌نام، تمدید و کاتالوگ پلن.
    /// </summary>
    public class HttpLicenseClient : ILicenseClient
    {
        /// <summary>
        /// Reports only whether the server is configured, not whether it can be reached.
        /// </summary>
        public bool IsConnected { get { return EpServer.Configured; } }

        public async Task<LicenseResult> RegisterAsync(RegistrationRequest r)
        {
            // Optional fields become empty strings so the body always carries every key;
            // appVersion falls back to a fixed literal.
            EpResponse resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/register", new
            {
                installId = r.InstallId,
                hwid = r.Hwid ?? "",
                deviceId = r.DeviceId ?? "",
                fullName = r.FullName,
                phone = r.Phone,
                email = r.Email ?? "",
                machineName = r.MachineName ?? "",
                osVersion = r.OsVersion ?? "",
                appVersion = r.AppVersion ?? "5.9.2.13"
            }, 3, false);

            // Checked before Success because an offline reply has no status, which would otherwise
            // produce the error code "http_0".
            if (resp.IsOffline)
                return new LicenseResult { Ok = false, Offline = true, ErrorCode = "offline",
                    Message = "اتصال به سرور برقرار نشد. ثبت‌نام نخست فقط یک بار به اینترنت نیاز دارد؛ اتصال اینترنت را بررسی کنید و دوباره «ثبت‌نام و ورود» را انتخاب کنید." };
            if (!resp.Success)
            {
                EpServer.Log("register → " + resp.Status + " " + resp.Error);
                // With no error field in the body the code is built from the status, e.g.
                // "http_500".
                LicenseResult fail = LicenseResult.Fail(resp.Message, resp.Error ?? ("http_" + resp.Status));
                fail.Banned = resp.Status == 403;
                return fail;
            }

            // With a null current license every field comes from the server or a default, and
            // IssuedAtUtc comes from the server time or the local clock.
            LicenseInfo info = Parse(resp.Json, null);
            info.FullName = string.IsNullOrWhiteSpace(info.FullName) ? r.FullName : info.FullName;
            info.Phone = r.Phone; // تا از سرور نرسد، همان ورودی همتراز می‌ماند
            info.Email = r.Email;
            // Keeps the locally known install id when the server reply omits it.
            if (string.IsNullOrWhiteSpace(info.InstallId)) info.InstallId = r.InstallId;

            return new LicenseResult { Ok = true, License = info, Message = (string)resp.Json["message"] };
        }

        public async Task<LicenseResult> RefreshAsync(LicenseInfo current)
        {
            // Without a stored license no request is made and the caller is told the session is
            // unauthorized.
            if (current == null) return new LicenseResult { Ok = false, Unauthorized = true };

            // The device id is read fresh from DeviceId.Value rather than taken from the stored
            // license.
            EpResponse resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/license", new
            {
                installId = current.InstallId,
                licenseKey = current.LicenseKey,
                deviceId = DeviceId.Value,
                appVersion = "5.9.2.13"
            }, 3, false);

            // Example: a 404 with an empty body keeps the current license as Ok and Offline; a
            // bodiless 401 skips this branch and is handled as Unauthorized below.
            if (resp.IsOffline || resp.Status >= 500 || (resp.Json == null && resp.Status != 401))
                // آفلاین کوتاه: دسترسی داخل محافظت می‌ماند
                return new LicenseResult { Ok = true, Offline = true, License = current, Message = resp.Message };

            // A ban still returns the current license, with Ok false.
            if (resp.Status == 403)
                return new LicenseResult { Ok = false, Banned = true, ErrorCode = resp.Error, License = current, Message = resp.Message };
            // Unlike the ban case, no license is returned here.
            if (resp.Status == 401)
                return new LicenseResult { Ok = false, Unauthorized = true, ErrorCode = resp.Error, Message = resp.Message };
            // Remaining failures that do carry JSON, such as a 400 or a 200 with success false,
            // keep access on the current license.
            if (!resp.Success)
                return new LicenseResult { Ok = true, Offline = true, License = current, ErrorCode = resp.Error, Message = resp.Message };

            // Parse merges the fresh reply over the current license.
            return new LicenseResult { Ok = true, License = Parse(resp.Json, current) };
        }

        public async Task<TierCatalog> GetTiersAsync()
        {
            // Any failure, offline included, yields null rather than an empty catalog.
            EpResponse r = await EpServer.SendAsync(HttpMethod.Get, "/api/ep/tiers", null, 2, false);
            if (!r.Success) return null;
            var cat = new TierCatalog();
            // A missing or non-array "tiers" value gives an empty catalog; a tier is Available
            // only when the flag is explicitly true.
            JArray list = r.Json["tiers"] as JArray ?? new JArray();
            foreach (JToken x in list)
                cat.Tiers.Add(new TierOffer
                {
                    Id = (string)x["id"],
                    Title = (string)x["title"],
                    Available = (bool?)x["available"] == true,
                    PriceToman = (double?)x["priceToman"]
                });
            return cat;
        }

        /// <summary>اشتراک آخرین پرداخت از شکلِ json به مدل</summary>
        public static PaymentInfo ParsePayment(JObject p)
        {
            // Null in, null out; Id and AmountMillion default to 0, and any plan other than
            // "basic", including a missing one, becomes "pro".
            if (p == null) return null;
            return new PaymentInfo
            {
                Id = (int?)p["id"] ?? 0,
                Status = (string)p["status"],
                Plan = (string)p["plan"] == "basic" ? "basic" : "pro",
                Period = (string)p["period"],
                AmountMillion = (double?)p["amountMillion"] ?? 0,
                FirstTime = (bool?)p["firstTime"] == true,
                Reason = (string)p["reason"],
                ProUntilUtc = EpServer.Utc(p["proUntilUtc"]),
                DecidedUtc = EpServer.Utc(p["decidedUtc"])
            };
        }

        /// <summary>پاسخ JSON سرور → مدل داخلی</summary>
        private static LicenseInfo Parse(JObject j, LicenseInfo current)
        {
            // Identity fields prefer the server value, then the current license, then null or 0;
            // Tier is Fast only for "fast", compared case-insensitively.
            var info = new LicenseInfo
            {
                InstallId = (string)j["installId"] ?? (current == null ? null : current.InstallId),
                LicenseKey = (string)j["licenseKey"] ?? (current == null ? null : current.LicenseKey),
                Number = (int?)j["number"] ?? (current == null ? 0 : current.Number),
                FullName = (string)j["fullName"] ?? (current == null ? null : current.FullName),
                Phone = current == null ? null : current.Phone,
                Email = current == null ? null : current.Email,
                Tier = string.Equals((string)j["tier"], "fast", StringComparison.OrdinalIgnoreCase) ? LicenseTier.Fast : LicenseTier.Free,
                TierUntilUtc = EpServer.Utc(j["tierUntilUtc"]),
                // زمان موضوعِ گواهیِ فعال ثابت می‌ماند؛ برای گواهیِ تازه
                // زمانِ خودِ سرور تاریخ صدور را می‌سازد.
                IssuedAtUtc = current != null && current.IssuedAtUtc != default(DateTime)
                    ? current.IssuedAtUtc
                    : EpServer.Utc(j["serverTimeUtc"]) ?? DateTime.UtcNow
            };

            // Example with planSet 2: plan "basic" becomes "free", and a missing plan with tier
            // "fast" becomes "pro"; with planSet 3 or more, a missing plan gives "free" whatever
            // the tier.
            string plan = (string)j["plan"];
            info.PlanSet = (int?)j["planSet"] ?? 0;
            if (info.PlanSet >= 3)
                // از planSet ۳ به بعد basic هم پلن معتبر است؛ مقدار ناشناخته free می‌شود.
                info.Plan = plan == "pro" || plan == "basic" ? plan : "free";
            else
            {
                info.Plan = plan == "pro" ? "pro" : plan == "basic" ? "free"
                    : info.Tier == LicenseTier.Fast ? "pro" : "free";
            }
            // An explicit "pro" plan forces the Fast tier even if the tier field said otherwise.
            if (plan == "pro") info.Tier = LicenseTier.Fast;
            info.DeviceMismatch = (bool?)j["deviceMismatch"] == true;
            info.DeviceMessage = (string)j["deviceMessage"];
            // Server and local clocks are captured at the same sync; ServerUtcAtSync is null when
            // serverTimeUtc is absent.
            info.ServerUtcAtSync = EpServer.Utc(j["serverTimeUtc"]);
            info.LocalUtcAtSync = DateTime.UtcNow;

            // A present quota block fills each missing field with its default (limit 0, used 0,
            // chain 1, pack 0.3, control 0.1, offline units 2); an absent block copies the current
            // values; with neither, LicenseInfo defaults stay.
            JObject q = j["quota"] as JObject;
            if (q != null)
            {
                info.QuotaLimit = (double?)q["limit"] ?? 0;
                info.QuotaUsed = (double?)q["used"] ?? 0;
                info.CostChain = (double?)q["costChain"] ?? 1;
                info.CostPack = (double?)q["costPack"] ?? 0.3;
                info.CostControl = (double?)q["costControl"] ?? 0.1;
                info.OfflineUnits = (double?)q["offlineUnits"] ?? 2;
            }
            else if (current != null)
            {
                info.QuotaLimit = current.QuotaLimit;
                info.QuotaUsed = current.QuotaUsed;
                info.CostChain = current.CostChain;
                info.CostPack = current.CostPack;
                info.CostControl = current.CostControl;
                info.OfflineUnits = current.OfflineUnits;
            }

            // آزمایشی همیشه از سرور می‌آید
            PlanGate.ApplyTrial(info, j["trial"] as JObject);
            // The default is true only for planSet exactly 3, so planSet 4 without the flag gives
            // false.
            info.BasicEnabled = (bool?)j["basicEnabled"] ?? (info.PlanSet == 3);

            JObject pro = j["pro"] as JObject;
            // Both defaults apply whether the pro block or just its field is missing.
            info.ProOfflineDays = pro != null ? (int?)pro["offlineDays"] ?? 7 : 7;
            info.ProRemindDays = pro != null ? (int?)pro["remindDays"] ?? 5 : 5;

            JObject assistant = j["assistant"] as JObject;
            // An absent assistant block means enabled, but a present block needs enabled
            // explicitly true.
            info.AssistantEnabled = assistant != null ? (bool?)assistant["enabled"] == true : true;
            info.AssistantDailyMessages = assistant != null ? (int?)assistant["dailyMessages"] ?? 0 : 0;

            JObject prices = j["prices"] as JObject;
            // Prices are set only when the reply has them; otherwise they are not copied from the
            // current license.
            if (prices != null)
            {
                info.Prices = new PlanPrices
                {
                    Monthly = (double?)prices["monthly"],
                    Yearly = (double?)prices["yearly"],
                    MonthlyFirst = (double?)prices["monthlyFirst"],
                    YearlyFirst = (double?)prices["yearlyFirst"],
                    BasicMonthly = (double?)prices["basicMonthly"],
                    BasicYearly = (double?)prices["basicYearly"],
                    BasicMonthlyFirst = (double?)prices["basicMonthlyFirst"],
                    BasicYearlyFirst = (double?)prices["basicYearlyFirst"],
                    FirstEligible = (bool?)prices["firstEligible"] == true,
                    PayEnabled = (bool?)prices["payEnabled"] ?? true,
                    PayInfo = (string)prices["payInfo"]
                };
                JObject used = prices["firstUsed"] as JObject;
                if (used != null)
                {
                    info.Prices.FirstUsedOwn = (bool?)used["own"] == true;
                    info.Prices.FirstUsedPeriod = (string)used["period"];
                    info.Prices.FirstUsedUtc = EpServer.Utc(used["dateUtc"]);
                }
            }

            // Payment reflects only this reply and is null when the block is absent.
            info.Payment = ParsePayment(j["payment"] as JObject);
            // The credit block goes to CreditApi.Parse; nothing on info is set from it here.
            CreditApi.Parse(j["credit"] as JObject);

            JObject token = j["token"] as JObject;
            info.TokenPayload = token == null ? null : (string)token["payload"];
            info.TokenSig = token == null ? null : (string)token["sig"];
            // A non-blank key already held is kept; the server's publicKey is used only when none
            // is stored.
            info.PublicKey = current != null && !string.IsNullOrWhiteSpace(current.PublicKey) ? current.PublicKey : (string)j["publicKey"];
            return info;
        }
    }

    /// <summary>
    /// صف آپلودِ رخداد.
    /// قفل فقط تا پایان خواندن و بازنویسیِ فایل نگه داشته می‌شود.
    /// </summary>
    public class HttpUsageReporter : IUsageReporter
    {
        /// <summary>
        /// Used only to record events; reading and trimming work on LocalUsageQueue.QueuePath
        /// directly.
        /// </summary>
        private readonly LocalUsageQueue _queue = new LocalUsageQueue();

        public void Track(UsageEvent e)
        {
            _queue.Track(e);
            // با تأخیر دو ثانیه‌ای، رخدادهای پشت‌سرهم در یک درخواست می‌روند
            Flush(2000);
        }

        /// <summary>
        /// 0 or 1, swapped with Interlocked so only one upload loop runs; a call made during a
        /// flush returns at once and its events wait for a later flush.
        /// </summary>
        int _flushing;
        System.Threading.Timer _debounce;

        public void Flush()
        {
            Flush(0);
        }

        /// <summary>
        /// Each call replaces the pending one-shot timer and disposes the previous one, so three
        /// Track calls 500 ms apart produce one flush two seconds after the last.
        /// </summary>
        void Flush(int delayMs)
        {
            try
            {
                // An Infinite period makes the timer fire once.
                var nt = new System.Threading.Timer(_ => FlushAsync(), null, delayMs,
                    System.Threading.Timeout.Infinite);
                var old = System.Threading.Interlocked.Exchange(ref _debounce, nt);
                if (old != null) old.Dispose();
            }
            catch { }
        }

        public async Task FlushAsync()
        {
            // Whatever happens, the finally block clears the flag.
            if (System.Threading.Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                int round = 0;
                // At most 50 rounds per flush, i.e. up to 5000 events at 100 per batch.
                while (round++ < 50)
                {
                    // The license is looked up every round, so a registration mid-flush takes
                    // effect on the next batch.
                    LicenseInfo license = AppServices.CurrentLicense ?? LicenseStore.Load();
                    // رخداد install پیش از ثبت‌نام هم فرستاده می‌شود
                    List<Line> batch = TakeBatch(license != null);
                    if (batch.Count == 0) return;

                    var arr = new JArray(batch.Select(b => (object)b.Json));
                    var body = license == null
                        ? (object)new { installId = AppPaths.InstallId, events = arr }
                        : (object)new { installId = AppPaths.InstallId, licenseKey = license.LicenseKey, events = arr };

                    EpResponse resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/events", body, 2, false).ConfigureAwait(false);

                    // Any other status, or an offline reply, leaves the batch in the file and ends
                    // this flush; e.g. a 500 waits for the next one.
                    if (resp.Status == 200 || resp.Status == 400 || resp.Status == 413)
                    {
                        // ۴۰۰/۴۱۳ یعنی سرور این محموله را هرگز نمی‌پذیرد؛
                        // نگه‌داشتنش صف را تا سقف پر می‌کرد.
                        if (resp.Status != 200)
                            EpServer.Log("events dropped: " + resp.Status + " " + resp.Error);
                        else
                            EpServer.Log("events sent: " + batch.Count + ", accepted " +
                                (resp.Json == null ? "?" : (string)resp.Json["accepted"]) +
                                ", dropped " + (resp.Json == null ? "?" : (string)resp.Json["dropped"]));
                        Remove(batch);
                        // تا خالی شدنِ صف ادامه می‌دهد
                        continue;
                    }
                    if (!resp.IsOffline) EpServer.Log("events kept: " + resp.Status + " " + resp.Error);
                    return;
                }
            }
            catch (Exception ex) { EpServer.Log("events: " + ex); }
            finally { System.Threading.Interlocked.Exchange(ref _flushing, 0); }
        }

        /// <summary>یک خطِ صف: متنِ خام و JSON آن</summary>
        private sealed class Line
        {
            /// <summary>
            /// Raw is the exact line text used to find and delete the line later; a null Json marks
            /// a line that could not be parsed.
            /// </summary>
            public string Raw;
            public JObject Json;
        }

        private const int MaxBatch = 100;
        private const int MaxBytes = 60 * 1024;
        private const int MaxQueueLines = 5000;

        /// <summary>
        /// Reads the whole file under the lock; non-install lines skipped for lack of a key stay in
        /// the file, and corrupt lines count toward MaxBatch but not toward the byte limit.
        /// </summary>
        private static List<Line> TakeBatch(bool haveKey)
        {
            var batch = new List<Line>();
            lock (LocalUsageQueue.Gate)
            {
                if (!System.IO.File.Exists(LocalUsageQueue.QueuePath)) return batch;
                int bytes = 0;
                foreach (string line in System.IO.File.ReadAllLines(LocalUsageQueue.QueuePath, System.Text.Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    JObject json;
                    try { json = JObject.Parse(line); }
                    // خطِ خراب کنار گذاشته می‌شود تا کلِ صف را نبندد
                    catch { batch.Add(new Line { Raw = line }); continue; }
                    if (!haveKey && !string.Equals((string)json["kind"], "install", StringComparison.Ordinal))
                        continue;

                    // The +1 accounts for the newline; with 1300-byte lines, 47 fit (61,147 bytes)
                    // and the 48th would exceed 61,440.
                    int b = System.Text.Encoding.UTF8.GetByteCount(line) + 1;
                    if (batch.Count >= MaxBatch) break;
                    if (bytes + b > MaxBytes) break;
                    bytes += b;
                    batch.Add(new Line { Raw = line, Json = json });
                }
            }

            // Corrupt lines are deleted from the file here and never returned; Remove takes the
            // lock itself.
            var toPark = batch.Where(b => b.Json == null).ToList();
            if (toPark.Count > 0)
            {
                Remove(toPark);
                batch.RemoveAll(b => b.Json == null);
            }
            return batch;
        }

        /// <summary>
        /// Subtracts sent lines as a multiset: with a queue of A, B, A and A sent once, B and the
        /// second A remain; lines added since the batch was read survive.
        /// </summary>
        private static void Remove(List<Line> sent)
        {
            lock (LocalUsageQueue.Gate)
            {
                if (!System.IO.File.Exists(LocalUsageQueue.QueuePath)) return;
                // فقط به تعدادِ فرستاده‌شده کم می‌کند؛ خطِ هم‌متنِ نرسیده
                // که حذفِ یکدست هر دو را یکجا می‌برد.
                var owed = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Line s in sent)
                {
                    int c; owed.TryGetValue(s.Raw, out c); owed[s.Raw] = c + 1;
                }
                var remain = new List<string>();
                foreach (string line in System.IO.File.ReadAllLines(LocalUsageQueue.QueuePath, System.Text.Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int c;
                    if (owed.TryGetValue(line, out c) && c > 0) owed[line] = c - 1;
                    else remain.Add(line);
                }
                // Keeps only the newest 5000 lines, dropping the oldest from the front.
                if (remain.Count > MaxQueueLines)
                    remain = remain.Skip(remain.Count - MaxQueueLines).ToList();
                // فایل ممکن است لحظه‌ای در دستِ نویسنده‌ی دیگری باشد؛
                // تا دو بار دوباره تلاش می‌شود
                string joined = remain.Count == 0 ? "" : string.Join("\n", remain) + "\n";
                // Attempts 0 and 1 sleep 300 ms after an IOException; a third failure propagates
                // to the caller, where FlushAsync logs it.
                for (int i = 0; ; i++)
                {
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    try { System.IO.File.WriteAllText(LocalUsageQueue.QueuePath, joined, new System.Text.UTF8Encoding(false)); break; }
                    catch (System.IO.IOException) when (i < 2) { System.Threading.Thread.Sleep(300); }
                }
            }
        }
    }
}
