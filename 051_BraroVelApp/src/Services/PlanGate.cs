using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>What the plan gate answered before a run.</summary>
    public class GateResult
    {
        public bool Allowed;
        public string Message;
        public bool TrialEnded;
        public bool QuotaEnded;
        public bool FastBlocked;
    }

    /// <summary>
    /// The plan rules of the licence: paid plans, the free trial (its days count from the first run)
    /// and the free quota (units per chain, pack or single control). Runs are recorded here and
    /// handed to the server on the next sync; until then at most OfflineUnits may be spent.
    /// </summary>
    public static class PlanGate
    {
        public static event Action Changed;

        public static void RaiseChanged() { var h = Changed; if (h != null) h(); }

        private static readonly object Gate = new object();
        private static string UsesPath { get { return Path.Combine(AppPaths.SharedData, "plan-uses.json"); } }

        /// <summary>A run that was counted and not yet handed to the server.</summary>
        public class Use
        {
            public string Kind, Project, Pack, Control, RunId, ChainRun;
            public double Units;
            public DateTime AtUtc;
        }

        // ─── time and text ───

        /// <summary>The server's clock: the time of the last sync moved on by the local clock since.</summary>
        public static DateTime ServerNow(LicenseInfo l)
        {
            if (l == null || !l.ServerUtcAtSync.HasValue || !l.LocalUtcAtSync.HasValue) return DateTime.UtcNow;
            return l.ServerUtcAtSync.Value + (DateTime.UtcNow - l.LocalUtcAtSync.Value);
        }

        /// <summary>A number in Persian digits, with at most two decimals: 2.5 → "۲٫۵".</summary>
        public static string Units(double n)
        {
            var sb = new StringBuilder();
            foreach (var c in n.ToString("0.##", CultureInfo.InvariantCulture))
                sb.Append(c >= '0' && c <= '9' ? (char)('۰' + (c - '0')) : c == '.' ? '٫' : c);
            return sb.ToString();
        }

        public static string Million(double? amount) { return Units(amount ?? 0) + " میلیون تومان"; }

        /// <summary>A UTC time as a Persian-calendar local date, "۱۴۰۳/۰۲/۰۵".</summary>
        public static string FaDate(DateTime utc)
        {
            var t = utc.ToLocalTime();
            var pc = new PersianCalendar();
            return Units(pc.GetYear(t)) + "/" + Units(pc.GetMonth(t)).PadLeft(2, '۰') + "/" + Units(pc.GetDayOfMonth(t)).PadLeft(2, '۰');
        }

        public static double Remaining(LicenseInfo l) { return l == null ? 0 : Math.Max(0, l.QuotaLimit - l.QuotaUsed); }

        // ─── trial ───

        /// <summary>The trial as the server sends it: {days, startUtc, endsUtc}; none when absent.</summary>
        public static void ApplyTrial(LicenseInfo l, JObject trial)
        {
            l.TrialDays = trial == null ? 0 : (int?)trial["days"] ?? 0;
            l.TrialStartUtc = trial == null ? null : EpServer.Utc(trial["startUtc"]);
            l.TrialEndsUtc = trial == null ? null : EpServer.Utc(trial["endsUtc"])
                ?? (l.TrialStartUtc.HasValue ? l.TrialStartUtc.Value.AddDays(l.TrialDays) : (DateTime?)null);
        }

        public static bool TrialEnded(LicenseInfo l)
        {
            return l != null && l.TrialMode && l.TrialEndsUtc.HasValue && ServerNow(l) >= l.TrialEndsUtc.Value;
        }

        /// <summary>Whole days left, rounded up; all of them before the first run.</summary>
        public static int TrialDaysLeft(LicenseInfo l)
        {
            if (l == null || !l.TrialMode) return 0;
            if (!l.TrialEndsUtc.HasValue) return l.TrialDays;
            return (int)Math.Max(0, Math.Ceiling((l.TrialEndsUtc.Value - ServerNow(l)).TotalDays));
        }

        public static string TrialLine(LicenseInfo l)
        {
            if (TrialEnded(l)) return "دورهٔ رایگان تمام شده است";
            if (l == null || !l.TrialStartUtc.HasValue) return Units(l == null ? 0 : l.TrialDays) + " روز رایگان";
            return Units(TrialDaysLeft(l)) + " روز رایگان باقی مانده";
        }

        public static string TrialEndedMessage(LicenseInfo l)
        {
            return "دورهٔ " + Units(l == null ? 0 : l.TrialDays) + " روزهٔ رایگان تمام شده است. برای اجرای تازه یکی از پلن\u200Cها را انتخاب کنید؛ پروژه\u200Cها و نتیجه\u200Cهای قبلی همچنان باز می\u200Cشوند.";
        }

        // ─── the gate ───

        /// <summary>Units a run of this kind costs on the free plan: chain, pack or single control.</summary>
        private static double Cost(LicenseInfo l, string kind)
        {
            return kind == "chain" ? l.CostChain : kind == "pack" ? l.CostPack : l.CostControl;
        }

        /// <summary>
        /// Before a chain, a pack or a single control. A chain already counted (same chainRun) costs
        /// nothing again; single controls stay open after the free quota ends.
        /// </summary>
        public static async Task<GateResult> CheckAsync(string kind, string project, string pack, string control,
            string runId, string chainRun, bool fast, bool single = false)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return Refuse("ابتدا ثبت\u200Cنام کنید.");
            if (l.Banned) return Refuse(string.IsNullOrWhiteSpace(l.BanMessage) ? "دسترسی شما بسته شده است." : l.BanMessage);
            if (l.IsPaid)
            {
                if (fast && !l.IsPro) return FastRefused();
                if (l.LocalUtcAtSync.HasValue && (DateTime.UtcNow - l.LocalUtcAtSync.Value).TotalDays > l.ProOfflineDays)
                    return Refuse("پلن شما " + Units(l.ProOfflineDays) + " روز است که با سرور هماهنگ نشده است. به اینترنت وصل شوید و برنامه را دوباره باز کنید.");
                return new GateResult { Allowed = true };
            }
            if (l.TrialMode)
            {
                if (TrialEnded(l)) return new GateResult { TrialEnded = true, Message = TrialEndedMessage(l) };
                if (!l.TrialStartUtc.HasValue)
                {
                    // The days count from the first run, not from the install.
                    l.TrialStartUtc = ServerNow(l);
                    l.TrialEndsUtc = l.TrialStartUtc.Value.AddDays(l.TrialDays);
                    SaveLicense(l);
                }
                return new GateResult { Allowed = true };
            }
            // Quick start runs Delta, which is kept to pro and an active trial.
            if (fast) return FastRefused();
            if (kind == "control" || single) return new GateResult { Allowed = true };
            // A licence that no server issued (LocalLicenseClient) opens single controls only.
            if (!l.LocalUtcAtSync.HasValue) return Refuse("این مجوز را سرور صادر نکرده است؛ با آن فقط کنترل\u200Cهای تکی اجرا می\u200Cشوند. برای اجرای زنجیره و بسته\u200Cها به سرور وصل شوید.");
            double cost = Charged(chainRun) ? 0 : Cost(l, kind);
            if (cost > Remaining(l) + 1e-9)
                return new GateResult { QuotaEnded = true, Message = "سهم پلن رایگان تمام شده است (" + Units(Remaining(l)) + " واحد مانده، این اجرا " + Units(cost) + " واحد). برای ادامه یکی از پلن\u200Cها را انتخاب کنید." };
            await SyncAsync();
            if (cost > 0 && Pending().Sum(u => u.Units) + cost > l.OfflineUnits + 1e-9)
                return Refuse("اجراهای قبلی هنوز به سرور نرسیده\u200Cاند. به اینترنت وصل شوید و دوباره تلاش کنید.");
            return new GateResult { Allowed = true };
        }

        /// <summary>Delta (optimisation) is for the pro plan and for the free trial.</summary>
        public static Task<GateResult> CheckOptimizeAsync(string siteId, string nonce)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return Task.FromResult(Refuse("ابتدا ثبت\u200Cنام کنید."));
            if (l.Banned) return Task.FromResult(Refuse("دسترسی شما بسته شده است."));
            if ((l.IsPro && !l.DeviceMismatch) || (l.TrialMode && !TrialEnded(l)))
                return Task.FromResult(new GateResult { Allowed = true });
            if (TrialEnded(l)) return Task.FromResult(new GateResult { TrialEnded = true, Message = TrialEndedMessage(l) });
            return Task.FromResult(Refuse("بهینه\u200Cسازی هوشمند (دلتا) در پلن حرفه\u200Cای است (از «حساب ← پلن\u200Cها»)."));
        }

        private static GateResult Refuse(string message) { return new GateResult { Message = message }; }

        private static GateResult FastRefused()
        {
            return new GateResult { FastBlocked = true, Message = "«شروع سریع» در پلن پایه نیست؛ در پلن حرفه\u200Cای در دسترس است. «شروع» معمولی همان نتیجه را می\u200Cدهد." };
        }

        /// <summary>After a successful run: the free plan's units are counted and the run waits for the next sync.</summary>
        public static void Completed(string kind, string project, string pack, string control, string runId, string chainRun)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return;
            double units = l.IsPaid || l.TrialMode || Charged(chainRun) ? 0 : Cost(l, kind);
            var use = new Use { Kind = kind, Project = project, Pack = pack, Control = control, RunId = runId, ChainRun = chainRun, Units = units, AtUtc = DateTime.UtcNow };
            lock (Gate)
            {
                var all = Pending();
                all.Add(use);
                Write(all);
            }
            if (units > 0) { l.QuotaUsed += units; SaveLicense(l); }
            RaiseChanged();
            var _ = SyncAsync();
        }

        private static bool Charged(string chainRun)
        {
            return !string.IsNullOrEmpty(chainRun) && Pending().Any(u => u.ChainRun == chainRun && u.Units > 0);
        }

        private static List<Use> Pending()
        {
            lock (Gate)
            {
                try { if (File.Exists(UsesPath)) return JsonConvert.DeserializeObject<List<Use>>(File.ReadAllText(UsesPath, Encoding.UTF8)) ?? new List<Use>(); }
                catch (Exception ex) { AppLog.Write("plan uses: " + ex.Message); }
                return new List<Use>();
            }
        }

        private static void Write(List<Use> uses)
        {
            Directory.CreateDirectory(AppPaths.SharedData);
            File.WriteAllText(UsesPath, JsonConvert.SerializeObject(uses), new UTF8Encoding(false));
        }

        /// <summary>Hands the recorded runs to the server; its answer (quota) replaces the local count.</summary>
        public static async Task SyncAsync()
        {
            var l = AppServices.CurrentLicense;
            var uses = Pending();
            if (l == null || uses.Count == 0) return;
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/plan/uses",
                new { installId = l.InstallId, licenseKey = l.LicenseKey, deviceId = DeviceId.Value, uses }, 2, false);
            if (!resp.Success) return;
            lock (Gate)
            {
                // Runs recorded while the request was out stay for the next sync.
                var left = Pending().Where(u => !uses.Any(s => s.RunId == u.RunId && s.AtUtc == u.AtUtc && s.Kind == u.Kind)).ToList();
                Write(left);
            }
            var q = resp.Json["quota"] as JObject;
            if (q != null)
            {
                l.QuotaLimit = (double?)q["limit"] ?? l.QuotaLimit;
                l.QuotaUsed = (double?)q["used"] ?? l.QuotaUsed;
                SaveLicense(l);
            }
            RaiseChanged();
        }

        public static void SaveLicense(LicenseInfo l)
        {
            try { LicenseStore.Save(l); }
            catch (Exception ex) { AppLog.Write("license save: " + ex.Message); }
            RaiseChanged();
        }

        /// <summary>A payment receipt for a plan; the admin decides later (payment status "pending").</summary>
        public static async Task<Tuple<bool, string>> RequestPaymentAsync(string period, double amountMillion, string receipt,
            string tracking, string date, string plan)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return Tuple.Create(false, "ابتدا ثبت\u200Cنام کنید.");
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/payment", new
            {
                installId = l.InstallId, licenseKey = l.LicenseKey, deviceId = DeviceId.Value,
                plan, period, amountMillion, receipt, tracking, date
            }, 1, true);
            if (!resp.Success) return Tuple.Create(false, resp.Message);
            l.Payment = HttpLicenseClient.ParsePayment(resp.Json["payment"] as JObject) ?? l.Payment;
            SaveLicense(l);
            return Tuple.Create(true, (string)resp.Json["message"] ?? "درخواست شما ثبت شد و پس از بررسی، پلن فعال می\u200Cشود.");
        }
    }
}
